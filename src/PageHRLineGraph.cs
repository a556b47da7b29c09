/*
 * Explains the heart-rate line graph. InitPage hides every graph element except HRLine and picks
 * the illustration. LayoutPage builds the text from a fixed explanation plus one closing paragraph
 * chosen by device. When SVClient is connected and reports a device named HMD or HM, the closing
 * advice covers ear or finger sensor placement. Otherwise, including when there is no client or no
 * connection, it covers keeping the hand still and warm.
 */
using UnityEngine;
using TeldeTix.Biofeedback.Extensions;

/// <summary>
/// Page 'HRLineGraph' 
/// </summary>
public class PageHRLineGraph : PageBase {
	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
		// Hiding everything first means only HRLine is visible afterwards, whatever the previous
		// page showed.
		graphLayout.ShowAllElements(false);
		graphLayout.ShowElement(GraphLayoutBase.Graph.HRLine, true);
		mainImage = TeldeTix.Resources.Load<Texture>("images/Heart Rate Changes2");
	}


	public override void LayoutPage() {
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);



		titleText = "Seeing your heart rate changes";
		textBoxText =
			"When you breathe in, your heart rate speeds up. When you breathe out, it slows. This is healthy!\n\n" +

			"Look at the changes in your heart rate in the line graph below.\n\n" +

			"In this graph the line rises when your heart beats faster and lowers when your " +
			"heart beats slower.\n\n" +

			"The time between beats is variable.\n\n" +

			"This graph shows the changes in your heart rate over time.\n\n";

		string extraText = string.Empty;


		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			if (SVClient.instance.DeviceExists("HMD") || SVClient.instance.DeviceExists("HM")) {
				extraText = "If you see red segments in the heart rate graph this means you need to keep the " +
				"sensor more still, or try to warm your body to improve your heart " +
				"rate signal. You can also try moving the sensor from your ear to " +
				"your finger to see if you get a better signal.";
			}
		}

		// This test is also the fallback: extraText is still empty here whenever either guard
		// above fails or neither device exists.
		if (extraText == string.Empty) {
			extraText = "If you see red segments in the heart rate graph this means you need to " +
			"keep your hand more still, or try to warm your hand or body to " +
			"improve your heart rate signal.\n\n" +

			"As you learn to relax you will also naturally reduce errors as " +
			"your hands will move less and become warmer due to relaxation.";
		}


		// The closing paragraph is appended with no separator, so the fixed text must keep its
		// trailing blank line.
		textBoxText += extraText;

		MainText = "";
	}


	public override void PassOnGUIPage() {
	}

}
