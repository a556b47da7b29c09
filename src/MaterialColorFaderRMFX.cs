using UnityEngine;

/// <summary>
/// Assigns to elements of the UI class to describe specific behavior for various fadable colors.
/// Note that there are two types of behavior that can be fundamentally different from each other.
///  1 - fade just the alpha channel.
///  2 - fade all three color channels.
/// Type 1. is by far the most common because it keeps the effect color spectrum consistent.
/// Type 2. is an effect where the spectrum becomes blacked out.
/// </summary>
public abstract class MaterialColorFaderRMFX
{
	protected string   fadableColor = "_Color";

	protected Material myMaterial;
	protected Color    spawnColor;

	protected MaterialColorFaderRMFX( ) { }

	public abstract void FadeColor(float fadeLevel);

	public Material GetUniqueMaterial()
	{
		return myMaterial;
	}

	public void ClearColor()
	{
		// The copy starts out cleared so nothing shows until FadeColor is first called.
		myMaterial.SetColor( fadableColor, Color.clear );
	}

	public void ReleaseMaterials()
	{
		if( myMaterial != null ) {
			// The material copy is owned by this fader and must be released here, or it leaks.
			Object.Destroy( myMaterial );
		}
	}
	
	public static MaterialColorFaderRMFX Create(string colorProperty, Material material, bool fadeFullColor, int renderQueue)
	{
		// Returns null when the material has no such colour property, so callers must check the
		// result.
		if( !material.HasProperty(colorProperty) ) {
			return null;
		}
		
		if( fadeFullColor ) {
			return new MaterialColorFader_RGBA( colorProperty, material, renderQueue );
		}
		else {
			return new MaterialColorFader_A( colorProperty, material, renderQueue );
		}
	}
}
