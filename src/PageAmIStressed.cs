/*
 * Shows a static list of common stress signs beside a fixed image, with all graph layout elements
 * hidden when the page is initialized and the text built anew on each layout pass.
 */
using System;

using UnityEngine;

using TeldeTix;
using TeldeTix.UnityEngine;


public class PageAmIStressed : PageBase
{
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_407042_X");

		// Every graph layout element is hidden for this page; nothing in this class turns them
		// back on.
		graphLayout.ShowAllElements(false);
	}

	public override void LayoutPage()
	{
        // The font is set on the text box style before the text is assigned, at size 22.
        textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
        titleText = "How do you know when you're stressed?";
        // Blank lines split the indented items into separate groups within one string; the title
        // string is repeated as the first line of the text.
        textBoxText = "How do you know when you're stressed?\n\n" +
            "You might not realize that everyone experiences stress differently.\n\n" +
            "The signs and symptoms of stress overload are numerous. Stress can make you feel angry or agitated, feel withdrawn or depressed, or make you \"freeze\" under pressure.\n\n" +
            "The signs of stress can be emotional, cognitive, physical, or behavioral.\n\n" +
            "Have you experienced any of these signs of stress in yourself?\n\n" +

            "   -  Anxious or racing thoughts\n" +
            "   -  Agitation, inability to relax\n" +
            "   -  Memory problems\n\n" +

            "   -  Feeling overwhelmed\n" +
            "   -  Isolating yourself from others\n\n" +

            "   -  Aches and pains\n" +
            "   -  Diarrhea or constipation\n" +
            "   -  Nausea, dizziness\n\n" +

            "   -  Eating more or less\n\n" +

            "   -  Sleeping too much or too little\n\n" +

            "   -  Procrastinating or neglecting responsibilities\n" +
            "   -  Using alcohol, cigarettes, or drugs to relax\n\n" +


            "   -  Seeking distraction from discomfort with TV, Internet, or talking on the phone";

        MainText = "";
	}

	public override void PassOnGUIPage()
	{
	}
}
