/*
 * Fades a mesh in and out by driving a float shader property on its renderer's material,
 * optionally swapping in a dissolve material while fading. Each Perform method records start and
 * end times and the active curve in shared fields, stops any running coroutine, and starts one
 * routine that evaluates the curve each frame, maps it between the invisible and opaque levels,
 * and writes it through a 1/255 quantization gate. Setup methods swap materials and show the
 * renderer; cleanup methods restore the saved material and disable the component, and fade-out
 * cleanup also hides the renderer.
 */
using UnityEngine;
using System.Collections;

[AddComponentMenu("ReadyMade FX/Implants/Dissolve Mesh Implant")]
public class DissolveMeshImplantRMFX : FadeMeshImplantBaseRMFX {
	public string shaderProperty = "_DissolveAmount";
	public Material dissolveMaterial;
	public bool invertFadeLevel = true;

	private Material savedMaterial;
	/// <summary>
	/// -1 matches no level quantized from a fade between 0 and 1, so the next write always goes
	/// through.
	/// </summary>
	private int lastQuantizedFadeLevel = -1;

	private float startFadeTime;
	private float endFadeTime;

	private AnimationCurve liveFadeCurve;
	private AnimationCurve liveFadeLoopCurve;

	/// <summary>
	/// With invertFadeLevel true the shader sees 0 as opaque and 1 as invisible; both values are
	/// only set in Start, so before it OPAQUE is 1 and INVISIBLE 0.
	/// </summary>
	private float OPAQUE = 1f;
	private float INVISIBLE;

	void Start()
	{
		// The renderer stays hidden until fade-in setup shows it; disabling the component does not
		// stop its coroutines, which do the fading.
		GetComponent<Renderer>().enabled = false;
		OPAQUE = invertFadeLevel ? 0f : 1f;
		INVISIBLE = invertFadeLevel ? 1f : 0f;

		enabled = false;
	}

	void OnDestroy()
	{
		// Renderer.material returns the renderer's own material instance, so this destroys that
		// copy rather than a shared asset.
		DestroyImmediate(GetComponent<Renderer>().material);
	}

	public override void ApplyFadeLevel(float fadeLevel)
	{
		//this quantization-gate massively reduces CPU/GPU load, while having virtually no effect on the perceived fading
		int quantizedFadeLevel = (int)(fadeLevel * 255f);
		// Fade levels 0.500 and 0.501 both quantize to 127, so the second call skips SetFloat.
		if (lastQuantizedFadeLevel != quantizedFadeLevel)
		{
			GetComponent<Renderer>().material.SetFloat(shaderProperty, fadeLevel);
			lastQuantizedFadeLevel = quantizedFadeLevel;
		}
	}

	public override void PerformDurationFade(float duration, AnimationCurve fadeCurve)
	{
		// Returns without fading on a null or keyless curve or a missing renderer; here the
		// duration, not the curve's last key, sets the end time.
		if (fadeCurve == null || fadeCurve.length == 0 || GetComponent<Renderer>() == null)
		{
			return;
		}

		startFadeTime = Time.time;
		endFadeTime = startFadeTime + duration;
		liveFadeCurve = fadeCurve;

		// Forces the first frame's value to be written even when it matches the level left by a
		// previous fade.
		lastQuantizedFadeLevel = -1;
		// Stopping first keeps a single routine writing the shared timing fields and the shader
		// property.
		StopAllCoroutines();
		StartCoroutine(DurationFade_Routine());
	}

	public override void PerformFadeIn(AnimationCurve fadeInCurve, AnimationCurve fadeLoopCurve)
	{
		if (fadeInCurve == null || fadeInCurve.length == 0 || GetComponent<Renderer>() == null)
		{
			return;
		}

		liveFadeLoopCurve = null;
		// A loop curve whose keys are all 1 or above would hold the mesh opaque, so it is dropped
		// and the plain fade-in runs instead.
		if (!curveIsAlwaysOpaque(fadeLoopCurve))
		{
			liveFadeLoopCurve = fadeLoopCurve;
		}

		startFadeTime = Time.time;
		// The fade ends at the curve's last key time: a last key at 2 s started at time 10 gives
		// an endFadeTime of 12.
		endFadeTime = startFadeTime + fadeInCurve[fadeInCurve.length - 1].time;
		liveFadeCurve = fadeInCurve;

		lastQuantizedFadeLevel = -1;

		StopAllCoroutines();
		if (liveFadeLoopCurve == null)
		{
			StartCoroutine(FadeIn_Routine());
		}
		else {
			StartCoroutine(FadeInAndLoop_Routine());
		}
	}

	public override void PerformFadeOut(AnimationCurve fadeCurve)
	{
		if (fadeCurve.length == 0 || GetComponent<Renderer>() == null)
		{
			return;
		}

		StopAllCoroutines();
		// A set loop curve means a fade-in may still be looping with the dissolve material, so the
		// original is restored before fade-out setup swaps it again.
		if (liveFadeLoopCurve != null)
		{
			postFadeInCleanup();
		}

		startFadeTime = Time.time;
		endFadeTime = startFadeTime + fadeCurve[fadeCurve.length - 1].time;
		liveFadeCurve = fadeCurve;

		lastQuantizedFadeLevel = -1;

		StartCoroutine(FadeOut_Routine());
	}

	IEnumerator DurationFade_Routine()
	{
		preFadeInSetup();

		// The do-while writes at least one frame, so a zero duration still applies the curve's
		// start value before cleanup.
		do
		{
			float elapsedTime = Time.time - startFadeTime;
			// Lerp clamps the curve value to 0..1; with invertFadeLevel true a curve value of 0.25
			// gives a fade level of 0.75.
			float fadeLevel = Mathf.Lerp(INVISIBLE, OPAQUE, liveFadeCurve.Evaluate(elapsedTime));

			//this quantization-gate massively reduces CPU/GPU load, while having virtually no effect on the perceived fading
			int quantizedFadeLevel = (int)(fadeLevel * 255f);
			if (lastQuantizedFadeLevel != quantizedFadeLevel)
			{
				GetComponent<Renderer>().material.SetFloat(shaderProperty, fadeLevel);
				lastQuantizedFadeLevel = quantizedFadeLevel;
			}
			yield return null;

		} while (Time.time < endFadeTime);

		// Duration fades end hidden, using fade-out cleanup although they begin with fade-in
		// setup.
		postFadeOutCleanup();
	}

	IEnumerator FadeIn_Routine()
	{
		preFadeInSetup();

		do
		{
			float elapsedTime = Time.time - startFadeTime;
			float fadeLevel = Mathf.Lerp(INVISIBLE, OPAQUE, liveFadeCurve.Evaluate(elapsedTime));

			//this quantization-gate massively reduces CPU/GPU load, while having virtually no effect on the perceived fading
			int quantizedFadeLevel = (int)(fadeLevel * 255f);
			if (lastQuantizedFadeLevel != quantizedFadeLevel)
			{
				GetComponent<Renderer>().material.SetFloat(shaderProperty, fadeLevel);
				lastQuantizedFadeLevel = quantizedFadeLevel;
			}
			yield return null;

		} while (Time.time < endFadeTime);

		postFadeInCleanup();
	}

	IEnumerator FadeInAndLoop_Routine()
	{
		preFadeInSetup();

		do
		{
			float elapsedTime = Time.time - startFadeTime;
			float fadeLevel = Mathf.Lerp(INVISIBLE, OPAQUE, liveFadeCurve.Evaluate(elapsedTime));

			//this quantization-gate massively reduces CPU/GPU load, while having virtually no effect on the perceived fading
			int quantizedFadeLevel = (int)(fadeLevel * 255f);
			if (lastQuantizedFadeLevel != quantizedFadeLevel)
			{
				GetComponent<Renderer>().material.SetFloat(shaderProperty, fadeLevel);
				lastQuantizedFadeLevel = quantizedFadeLevel;
			}
			yield return null;

		} while (Time.time < endFadeTime);

		//perform looping fade forever
		startFadeTime = Time.time;
		// This loop ends only when another Perform call runs StopAllCoroutines or the object is
		// destroyed or deactivated.
		while (true)
		{
			float elapsedTime = Time.time - startFadeTime;
			float fadeLevel = Mathf.Lerp(INVISIBLE, OPAQUE, liveFadeLoopCurve.Evaluate(elapsedTime));

			//this quantization-gate massively reduces CPU/GPU load, while having virtually no effect on the perceived fading
			int quantizedFadeLevel = (int)(fadeLevel * 255f);
			if (lastQuantizedFadeLevel != quantizedFadeLevel)
			{
				GetComponent<Renderer>().material.SetFloat(shaderProperty, fadeLevel);
				lastQuantizedFadeLevel = quantizedFadeLevel;
			}
			yield return null;
		}
	}

	IEnumerator FadeOut_Routine()
	{
		preFadeOutSetup();

		do
		{
			float elapsedTime = Time.time - startFadeTime;
			float fadeLevel = Mathf.Lerp(INVISIBLE, OPAQUE, liveFadeCurve.Evaluate(elapsedTime));

			//this quantization-gate massively reduces CPU/GPU load, while having virtually no effect on the perceived fading
			int quantizedFadeLevel = (int)(fadeLevel * 255f);
			if (lastQuantizedFadeLevel != quantizedFadeLevel)
			{
				GetComponent<Renderer>().material.SetFloat(shaderProperty, fadeLevel);
				lastQuantizedFadeLevel = quantizedFadeLevel;
			}
			yield return null;

		} while (Time.time < endFadeTime);

		postFadeOutCleanup();
	}

	void preFadeInSetup()
	{
		// Swaps in the dissolve material only when no original is saved yet, so the saved
		// material is never overwritten with the dissolve one.
		if (dissolveMaterial != null && savedMaterial == null)
		{
			savedMaterial = GetComponent<Renderer>().material;
			GetComponent<Renderer>().material = dissolveMaterial;
		}
		GetComponent<Renderer>().material.SetFloat(shaderProperty, INVISIBLE);
		enabled = true;
		GetComponent<Renderer>().enabled = true;
	}

	void postFadeInCleanup()
	{
		enabled = false;

		if (savedMaterial != null)
		{
			// Destroys the renderer's current material instance, the one that received the
			// property writes, before restoring the original.
			Destroy(GetComponent<Renderer>().material);
			GetComponent<Renderer>().material = savedMaterial;
			savedMaterial = null;
		}
	}

	void preFadeOutSetup()
	{
		if (dissolveMaterial != null && savedMaterial == null)
		{
			savedMaterial = GetComponent<Renderer>().material;
			GetComponent<Renderer>().material = dissolveMaterial;
		}
		// Starts at OPAQUE, unlike fade-in setup, and leaves the renderer's visibility as it is.
		GetComponent<Renderer>().material.SetFloat(shaderProperty, OPAQUE);
		enabled = true;
	}

	void postFadeOutCleanup()
	{
		enabled = false;
		GetComponent<Renderer>().enabled = false;

		if (savedMaterial != null)
		{
			Destroy(GetComponent<Renderer>().material);
			GetComponent<Renderer>().material = savedMaterial;
			savedMaterial = null;
		}
	}

	static bool curveIsAlwaysOpaque(AnimationCurve fadeCurve)
	{
		// Treats a null or keyless curve as opaque; only keyframe values are checked, not values
		// between keys.
		if (fadeCurve != null)
		{
			for (int i = 0; i < fadeCurve.length; ++i)
			{
				if (fadeCurve[i].value < 1f)
				{
					return false;
				}
			}
		}
		return true;
	}

}
