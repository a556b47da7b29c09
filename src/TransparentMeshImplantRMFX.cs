/*
 * Fades a mesh renderer in, out or over a set duration by driving the alpha of one color property
 * from animation curves in coroutines. Each Perform call records the start and end times and the
 * curve, resets the quantized level, stops any running coroutine and starts one routine. Each
 * routine wraps its loop in setup, which can swap in transparentMaterial while saving the current
 * one, and cleanup, which restores that saved material and disables the component. A fade-out
 * cleanup also hides the renderer. Curve values are mapped from INVISIBLE to OPAQUE, and
 * invertFadeLevel swaps those two ends.
 */
using UnityEngine;

/// <summary>
///  This implant is for two-tone billboarded meshes. Switches the materials to transparent shaders
///  and computes fade levels based on animation curves.
/// </summary>
[AddComponentMenu("WelsaLia FX/Implants/Transparent Mesh Implant")]
public class TransparentMeshImplantRMFX : FadeMeshImplantBaseRMFX
{
	public Material  transparentMaterial;

	public bool      invertFadeLevel;
	
	private Material savedMaterial;
	private float    startFadeTime;
	private float    endFadeTime;

	AnimationCurve liveFadeCurve;
	AnimationCurve liveFadeLoopCurve;
	/// <summary>
	/// The Perform calls set this to -1, which differs from the level of any nonnegative t, so the
	/// first frame always writes the color.
	/// </summary>
	int lastQuantizedFadeLevel;
	/// <summary>
	/// Set in Start. Routines compute Lerp(INVISIBLE, OPAQUE, curve), so with invertFadeLevel a
	/// curve value of 0.25 gives t = 0.75.
	/// </summary>
	private float OPAQUE = 1.0f;
	private float INVISIBLE;
	public string colorProperty = "_Color";
	protected Color baseColor;

	// On startup, hide the renderer and cache the base color
	void Start()
	{
		// The renderer stays hidden and the component stays disabled until a fade starts. Reading
		// .material here gives the renderer its own material instance.
		GetComponent<Renderer>().enabled = false;
		OPAQUE = invertFadeLevel ? 0.0f : 1.0f;
		INVISIBLE = invertFadeLevel ? 1.0f : 0.0f;
		baseColor = GetComponent<Renderer>().material.GetColor(colorProperty);
		
		this.enabled = false;
	}

	void OnDestroy()
	{
		DestroyImmediate( GetComponent<Renderer>().material );
	}

	public override void ApplyFadeLevel(float fadeLevel)
	{
		// Color writes are skipped unless the 1/255 step changes: 0.5 gives 127 and 0.502 gives
		// 128. Here fadeLevel is applied as given, not mapped through invertFadeLevel.
		int quantizedFadeLevel = (int)(fadeLevel * 255);
		if( lastQuantizedFadeLevel != quantizedFadeLevel ) {
			
			Color adjustedColor = baseColor;
			adjustedColor.a *= fadeLevel;
			
			GetComponent<Renderer>().material.SetColor( colorProperty, adjustedColor );
			lastQuantizedFadeLevel = quantizedFadeLevel;
		}
	}

	public override void PerformDurationFade(float duration, AnimationCurve fadeCurve)
	{
		if( fadeCurve == null || fadeCurve.length == 0 || GetComponent<Renderer>() == null ) {
			return;
		}
		
		startFadeTime = Time.time;
		// The curve is evaluated in seconds since the start, and the routine ends in fade-out
		// cleanup, which leaves the renderer hidden.
		endFadeTime = startFadeTime + duration;
		
		liveFadeCurve = fadeCurve;
		lastQuantizedFadeLevel = -1;
		StopAllCoroutines();
		StartCoroutine(DurationFade_Routine());
	}
	
	public override void PerformFadeIn(AnimationCurve fadeInCurve, AnimationCurve fadeLoopCurve)
	{
		if( fadeInCurve == null || fadeInCurve.length == 0 || GetComponent<Renderer>() == null ) {
			return;
		}
		
		liveFadeLoopCurve = null;
		// A loop curve is kept only if some key is below 1. A null curve, or one whose keys are
		// all at least 1, ends the fade-in without looping.
		if( !curveIsAlwaysOpaque(fadeLoopCurve) ) {
			liveFadeLoopCurve = fadeLoopCurve;
		}
		
		startFadeTime = Time.time;
		// The fade lasts until the time of the curve's last key.
		endFadeTime = startFadeTime + fadeInCurve[fadeInCurve.length - 1].time;
		
		liveFadeCurve = fadeInCurve;
		lastQuantizedFadeLevel = -1;

		StopAllCoroutines();
		if( liveFadeLoopCurve == null ) {
			StartCoroutine(FadeIn_Routine());
		}
		else {
			StartCoroutine(FadeInAndLoop_Routine());
		}
	}
	
	public override void PerformFadeOut(AnimationCurve fadeCurve)
	{
		if( fadeCurve.length == 0 || GetComponent<Renderer>() == null ) {
			return;
		}

		StopAllCoroutines();
		// A looping fade-in may still hold the saved material, so it is put back before the
		// fade-out setup saves it again.
		if( liveFadeLoopCurve != null ) {
			postFadeInCleanup();
		}
		
		startFadeTime = Time.time;
		endFadeTime = startFadeTime + fadeCurve[fadeCurve.length - 1].time;
		
		liveFadeCurve = fadeCurve;
		lastQuantizedFadeLevel = -1;
		StartCoroutine(FadeOut_Routine());
	}
	
	private System.Collections.IEnumerator DurationFade_Routine()
	{
		preFadeInSetup();
		
		// The do-while runs at least one frame even when the end time has already passed.
		do {
			float currentTime = Time.time - startFadeTime;
			float t = Mathf.Lerp(INVISIBLE, OPAQUE, liveFadeCurve.Evaluate(currentTime));
			
			int quantizedFadeLevel = (int)(t * 255);
			if( lastQuantizedFadeLevel != quantizedFadeLevel ) {
				Color adjustedColor = baseColor;
				adjustedColor.a *= t;
				
				GetComponent<Renderer>().material.SetColor(colorProperty, adjustedColor);
				lastQuantizedFadeLevel = quantizedFadeLevel;
			}
			
			yield return null;
		} while( Time.time < endFadeTime );

		postFadeOutCleanup();
	}
	
	private System.Collections.IEnumerator FadeIn_Routine()
	{
		preFadeInSetup();
		
		do {
			float currentTime = Time.time - startFadeTime;
			float t = Mathf.Lerp(INVISIBLE, OPAQUE, liveFadeCurve.Evaluate(currentTime));
			
			int quantizedFadeLevel = (int)(t * 255);
			if( lastQuantizedFadeLevel != quantizedFadeLevel ) {
				
				Color adjustedColor = baseColor;
				adjustedColor.a *= t;
				
				GetComponent<Renderer>().material.SetColor(colorProperty, adjustedColor);
				lastQuantizedFadeLevel = quantizedFadeLevel;
			}
			
			yield return null;
		} while( Time.time < endFadeTime );
		
		postFadeInCleanup();
	}
	
	private System.Collections.IEnumerator FadeInAndLoop_Routine()
	{
		preFadeInSetup();
		
		do {
			float currentTime = Time.time - startFadeTime;
			float t = Mathf.Lerp(INVISIBLE, OPAQUE, liveFadeCurve.Evaluate(currentTime));
			
			int quantizedFadeLevel = (int)(t * 255);
			if( lastQuantizedFadeLevel != quantizedFadeLevel ) {
				
				Color adjustedColor = baseColor;
				adjustedColor.a *= t;
				
				GetComponent<Renderer>().material.SetColor(colorProperty, adjustedColor);
				lastQuantizedFadeLevel = quantizedFadeLevel;
			}
			
			yield return null;
		} while( Time.time < endFadeTime );
		
		// The loop curve restarts at time zero after the fade-in and runs until another Perform
		// call stops it. Times past its last key follow the curve's wrap mode.
		startFadeTime = Time.time;

		while( true ) {
			float currentTime = Time.time - startFadeTime;
			float t = Mathf.Lerp(INVISIBLE, OPAQUE, liveFadeLoopCurve.Evaluate(currentTime));
			
			int   quantizedFadeLevel = (int)(t * 255);
			if( lastQuantizedFadeLevel != quantizedFadeLevel ) {
				
				Color adjustedColor = baseColor;
				adjustedColor.a *= t;
				
				GetComponent<Renderer>().material.SetColor(colorProperty, adjustedColor);
				lastQuantizedFadeLevel = quantizedFadeLevel;
			}
			
			yield return null;
		}
	}
	
	private System.Collections.IEnumerator FadeOut_Routine()
	{
		preFadeOutSetup();
		
		do {
			float currentTime = Time.time - startFadeTime;
			float t = Mathf.Lerp(INVISIBLE, OPAQUE, liveFadeCurve.Evaluate(currentTime));
			
			int quantizedFadeLevel = (int)(t * 255);
			if( lastQuantizedFadeLevel != quantizedFadeLevel ) {
				
				Color adjustedColor = baseColor;
				adjustedColor.a *= t;
				
				GetComponent<Renderer>().material.SetColor(colorProperty, adjustedColor);
				lastQuantizedFadeLevel = quantizedFadeLevel;
			}
			
			yield return null;
		} while( Time.time < endFadeTime );

		postFadeOutCleanup();
	}
	
	private void preFadeInSetup()
	{
		// Swaps in the transparent material only when no original is saved yet, so the saved
		// material is never overwritten with the transparent one.
		if( transparentMaterial != null && savedMaterial == null ) {
			savedMaterial = GetComponent<Renderer>().material;
			GetComponent<Renderer>().material = transparentMaterial;
		}
		
		// A fade-in starts fully clear.
		GetComponent<Renderer>().material.SetColor(colorProperty, Color.clear);

		this.enabled = true;
		GetComponent<Renderer>().enabled = true;
	}
	
	/// <summary>
	/// The renderer stays visible after a fade-in. The material currently on it is destroyed and
	/// the saved one is put back.
	/// </summary>
	private void postFadeInCleanup()
	{
		this.enabled = false;

		if( savedMaterial != null ) {
			Destroy( GetComponent<Renderer>().material );

			GetComponent<Renderer>().material = savedMaterial;
			savedMaterial = null;
		}
	}
	
	private void preFadeOutSetup()
	{
		if( transparentMaterial != null && savedMaterial == null ) {
			savedMaterial = GetComponent<Renderer>().material;
			GetComponent<Renderer>().material = transparentMaterial;
		}
		
		// A fade-out starts from the full base color.
		GetComponent<Renderer>().material.SetColor(colorProperty, baseColor);
		this.enabled = true;
	}
	
	private void postFadeOutCleanup()
	{
		this.enabled = false;
		GetComponent<Renderer>().enabled = false;
		
		if( savedMaterial != null ) {
			Destroy( GetComponent<Renderer>().material );

			GetComponent<Renderer>().material = savedMaterial;
			savedMaterial = null;
		}
	}
	
	/// <summary>
	/// A null or empty curve counts as always opaque.
	/// </summary>
	private static bool curveIsAlwaysOpaque(AnimationCurve fadeCurve)
	{
		if( fadeCurve != null ) {

			for( int i = 0; i < fadeCurve.length; ++i ) {
				if( fadeCurve[i].value < 1.0f ) {
					return false;
				}
			}
		}

		return true;
	}
}
