/*
 * Shows a loading message while counting GUI passes, then on the 61st pass fetches the breathing
 * demo instance and opens the coach section recorded as previous.
 */
using UnityEngine;

public class PageBreathingLoading : PageBase
{
	public PageBreathingLoading() : base() { }

	private int i = 0;

	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
	{
	}


	
	public override void LayoutPage()
	{
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(18);
		titleText = "Loading Coach";
		textBoxText = "";
		MainText = "Loading, please wait...";
		
	}

	public override void PassOnGUIPage()
	{
		// Post-increment compares the old count, so the first call sees 0 and the match happens
		// once, on call 61.
		if(i++ == 60) {
			
			BreathingDemo breathingDemo = BreathingDemo.Instance();

			GraphLayoutImpl.instance.PageNav.Open(Nav.instance.GetPrevCoachSection(), PageNav.InitBy.Unknown);
		}
	}
}
