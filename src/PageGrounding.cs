/*
 * Builds a static seated-relaxation instruction page. InitPage only picks the main image, and
 * LayoutPage sets a 22-point font, the title and a four-paragraph script joined with blank lines.
 */
using UnityEngine;

/// <summary>
/// Page 'Grounding' 
/// </summary>
public class PageGrounding : PageBase {

	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
		// ShowAllElements and ShowElement are never called here, so this page changes no graph
		// element's visibility.
		mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6331885_X");
	}


	public override void LayoutPage() {
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

		titleText = "Grounding and Melting";
		textBoxText =
			"Establish yourself in a sitting posture, allowing your head and neck to be balanced.\n\n" +

			"Make sure your legs are not crossed, then rest your hands gently on your knees or on your lap, allowing your shoulders to be relaxed and dropped.\n\n" +

			"Now sitting comfortably, stable and grounded, be aware of the sensations of contact with the chair.\n\n" +

			"Now relax and let go of any still tense, tight muscles. Feel all tension dissolving and draining away. Just let yourself \"melt\" into the chair...";
	}


	public override void PassOnGUIPage() {
	}

	public override void PassUpdate() {
	}

}
