/*
 * Paced breathing page built on PageBreathing with the Paced section name and a "Paced Breathing"
 * session subtype. LayoutPage runs the base layout first, then replaces its text and title and
 * shows all graph elements. NavNext always returns false.
 */
using UnityEngine;

public class PagePacedBreathing : PageBreathing
{
    public PagePacedBreathing()
        : base(Section.Paced.ToString())
    {
        sessionSubtype = "Paced Breathing";
    }

    public override void LayoutPage()
    {
        base.LayoutPage();
        textBoxText = "Notice how slowly the person is breathing. See if you can breathe at this pace.\n\n" +
                            "Remember to breathe in to your belly and out through pursed lips.\n\n" +
                            "Breathe gently, without breathing too deeply or trying too hard.";
        if (pGraphLayout)
        {
            pGraphLayout.ShowAllElements(true);
        }
        titleText = "Paced Breathing";
    }
    public override bool NavNext()
    {
        return false;
    }
}
