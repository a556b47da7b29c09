/*
 * Sets the first smoothness goal and runs a session while the page is open. InitPage starts an
 * SVClient session when the client exists and is connected, then shows only HRV and HRLine.
 * CleanupPage stops the session under the same check. LayoutPage builds the title and text around
 * the configured SmoothnessWording.
 */
using UnityEngine;

/// <summary>
/// Page 'IntroHRV3' 
/// </summary>
public class PageIntroHRV3 : PageBase {
	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {

		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			// If the client is missing or disconnected, the page still shows but no session runs.
			SVClient.instance.SVSessionStart();
		}

		graphLayout.ShowAllElements(false);
		graphLayout.ShowElement(GraphLayoutBase.Graph.HRV, true);
		graphLayout.ShowElement(GraphLayoutBase.Graph.HRLine, true);
		mainImage = TeldeTix.Resources.Load<Texture>("images/SMOOTH");
	}


	public override void LayoutPage() {
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

		// The 50% goal is fixed text; only the name of the metric comes from configuration.
		titleText = "Your first goal: average heart rate " + TeldeTix.Project.Config.Current.SmoothnessWording + " above 50%";
		textBoxText =
			"The number below the slider is the current average " + TeldeTix.Project.Config.Current.SmoothnessWording + " of your heart rate. " +
			"This program will teach you how to gradually boost this to above 50%.\n\n" +

			"When the slider moves to the right and your heart rate is " +
			"smoother, this number increases. When the slider moves to " +
			"the left and your heart rate is more uneven, this number decreases.\n\n" +

			"Take a moment to notice how the average " + TeldeTix.Project.Config.Current.SmoothnessWording + " percentage rises and " +
			"lowers based on the " + TeldeTix.Project.Config.Current.SmoothnessWording + " shown in the slider.\n\n" +

			"The average " + TeldeTix.Project.Config.Current.SmoothnessWording + " percentage reflects the entire session, " +
			"so this percentage will change more slowly in longer sessions.";

		MainText = "";
	}


	public override void PassOnGUIPage() {
	}


	public override void CleanupPage() {

		//---------------------------------
		// Base Clean up - Call First
		//---------------------------------
		base.CleanupPage();

		//---------------------------------
		// Local Clean up - Call Second
		//---------------------------------
		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			// The connection is checked anew at cleanup time, not remembered from InitPage, so the
			// stop runs only when the client is connected at that moment.
			SVClient.instance.SVSessionStop();
		}
	}
}
