/*
 * Shows the extended mindfulness technique and records it as a session while a client is
 * connected. InitPage loads the image and, if SVClient exists and is connected, labels and starts
 * a Techniques session and marks the active user as recording. CleanupPage undoes both under the
 * same check. LayoutPage builds its script from the static text of three other technique pages.
 */
using UnityEngine;


public class PageExtendedMindfulness : PageBase
{
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6331885_X");

        // The null check comes first, so IsConnected is only called on an existing instance.
        if (SVClient.instance != null 
            && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Extended Mindfulness");
            SVClient.instance.SVSessionStart();
            ActiveUser.instance.SetRecordingSession(true);
        }
    }
    
	public override void LayoutPage()
	{
		titleText = "Extended Mindfulness";
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
		
		textBoxText = "EXTENDED MINDFULNESS\n\n";
		textBoxText += "Extended mindfulness includes a body scan, mindfulness of the breath and mindfulness of thoughts.\n\n";
		// The body scan, breath and thoughts text come from those pages' static getters, so edits
		// there show up here too.
		textBoxText += PageBodyScan.GetTextBoxText();
		textBoxText += "When you are ready, gently bring this practice to a close.\n\n";
		// Two line breaks are added to separate the breath text from the thoughts text.
		textBoxText += PageMindfulnessOfBreath.GetTextBoxText() + "\n\n";
		textBoxText += PageMindfulnessOfThoughts.GetTextBoxText();
		MainText = string.Empty;
	}

    public override void PassOnGUIPage()
    {
        
    }

    public override void CleanupPage()
    {
        // Base cleanup runs before the session is stopped.
        base.CleanupPage();

        // The connection is checked again at cleanup, so the stop and the flag reset happen only
        // if the client is connected at that moment.
        if (SVClient.instance != null 
            && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSessionStop();
            ActiveUser.instance.SetRecordingSession(false);
        }
    }
}
