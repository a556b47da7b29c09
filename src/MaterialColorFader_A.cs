using UnityEngine;

// This class modifies just the alpha channel of a material, presuming that the color spectrum will be
// normal for the assigned material. Strongly recommended you use this instead of MaterialColorFader_RGBA.
public class MaterialColorFader_A : MaterialColorFaderRMFX
{
	public MaterialColorFader_A(string colorProperty, Material material, int renderQueue)
	{
		fadableColor = colorProperty;
		// The fader works on a copy so that fading never changes the shared material asset.
		myMaterial = new Material(material);
		spawnColor = material.GetColor(colorProperty);
		myMaterial.SetColor( fadableColor, Color.clear );

		// A negative renderQueue keeps the queue of the source material.
		if( renderQueue >= 0 ) {
			myMaterial.renderQueue = renderQueue;
		}
	}

	public override void FadeColor(float fadeLevel)
	{
		Color color = spawnColor;
		// Only alpha is scaled; at 0.5 a colour of (1, 0.5, 0, 0.8) becomes (1, 0.5, 0, 0.4).
		color.a *= fadeLevel;

		myMaterial.SetColor( fadableColor, color );
	}
}
