/*
 * Unity test behaviour for two dialogs. A PromptDialog with five top buttons starts hidden. An
 * on-screen button shows it, and it hides itself once Render returns a string. A DialogWindow is
 * built and shown on the first OnGUI pass and drawn every pass after that.
 */
using TeldeTix;
using UnityEngine;

public class TestSWindow : MonoBehaviour
{
    PromptDialog testSWindow = new PromptDialog();

    string btnText = "Open it!";

    DialogWindow dialogSuggestion;

    bool init = false;

    

    // Use this for initialization
    void Start()
    {
        testSWindow.Title = "Test Super Dialog";
        testSWindow.Text = "Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. ";
        testSWindow.Visible = false;

        testSWindow.AddButton("Click me!", "click", PromptDialog.ButtonAnchor.Top);
        testSWindow.AddButton("Take me!", "take", PromptDialog.ButtonAnchor.Top);
        testSWindow.AddButton("Eat me!", "eat", PromptDialog.ButtonAnchor.Top);
        testSWindow.AddButton("Drink me!", "drink", PromptDialog.ButtonAnchor.Top);
        testSWindow.AddButton("Are You the White Rabbit?", "4", PromptDialog.ButtonAnchor.Top);
    }

    // Update is called once per frame
    void Update()
    {

    }

    void OnGUI()
    {
        // Built once, on the first OnGUI call; init keeps later passes from rebuilding it.
        if (!init)
        {
            dialogSuggestion = new DialogWindow();
            dialogSuggestion.Init(new Rect(0, 0, 800, 600), "MainMenu", "Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. Lots of text. ", true, DialogWindow.Type.OK);
            dialogSuggestion.Build();
            dialogSuggestion.ShowWindow(true);
            init = true;
        }

        // Any string result hides the prompt and changes the opener's label; other results leave
        // it visible.
        object o = testSWindow.Render();
        if (o != null && o.GetType() == typeof(string))
        {
            testSWindow.Visible = false;
            btnText = "Open it Again!";
        }



        if (GUI.Button(new Rect(10, 20, 100, 20), btnText))
        {
            testSWindow.Visible = true;
        }

        // Called every pass, so dialogSuggestion has to be built by the block above first.
        dialogSuggestion.GUIWindow();
    }
}
