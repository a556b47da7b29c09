using UnityEngine;

// This class modifies all channel of a material, making it just as transparent as it is black.
public class MaterialColorFader_RGBA : MaterialColorFaderRMFX
{
	public MaterialColorFader_RGBA(string colorProperty, Material material, int renderQueue)
	{
		fadableColor = colorProperty;

		myMaterial = new Material(material);
		spawnColor = material.GetColor(colorProperty);
		myMaterial.SetColor( fadableColor, Color.clear );

		if( renderQueue >= 0 ) {
			myMaterial.renderQueue = renderQueue;
		}
	}

	public override void FadeColor(float fadeLevel)
	{
		Color color = spawnColor;
		
		// Every channel is scaled, alpha included; at 0.5 a colour of (1, 0.5, 0, 0.8) becomes
		// (0.5, 0.25, 0, 0.4).
		color *= fadeLevel;
		
		myMaterial.SetColor( fadableColor, color );
	}
}
