/*
 * Builds a text-only page: InitPage leaves the image and graph layout untouched, and LayoutPage
 * sets a title, two sentences on smooth heart-rate changes and a continue prompt.
 */
using UnityEngine;

/// <summary>
/// Page 'MeaningHRV' 
/// </summary>
public class PageMeaningHRV : PageBase {
	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
	}

	public override void LayoutPage() {
		titleText = "Your Heart Rate Changes";
		textBoxText = "When your heart rate changes are smooth, your nervous system is in balance.\n\n" +

					"This leads to increased mental performance and lower stress levels.";
		MainText = "Click next to continue";
	}


	public override void PassOnGUIPage() {
	}

}
