/*
 * Runs a continuous particle system whose material colour follows the timing's fade level, and
 * lets the remaining particles finish after deactivation. OnStart stores the original colour.
 * Activation sets the colour to zero alpha and/or RGB, each update scales it by fadeLevel, and
 * deactivation zeroes it again. OnDeactivate also stops emission and looping and unparents the
 * object, and OnPostroll destroys it once no particles are alive.
 */
using UnityEngine;


[AddComponentMenu("ReadyMade FX/Tech Effects/ParticleSystem")]
public class ParticleSystemRMFX : TechEffectRMFX
{
	public bool fadeAlpha = true;
	public bool fadeRGB = false;
	public string fadableColorProperty = "_TintColor";

	private bool canFade = false;
	private Color originalMaterialColor;

	public override void OnAwake()
	{
		base.OnAwake();

		// Fading is off when neither channel is chosen or when the timing is marked always opaque.
		canFade = (fadeAlpha || fadeRGB) && !timing.isAlwaysOpaque;

		// Emission stays off until OnActivate, so nothing spawns before the effect is launched.
		if (GetComponent<ParticleSystem>() != null)
			GetComponent<ParticleSystem>().enableEmission = false;
	}

	protected override bool PreLaunchCheck()
	{
		if (GetComponent<ParticleSystem>() == null)
			return false;

		// Reading Renderer.material creates the per-renderer material instance that later colour
		// writes use; fading is dropped if its shader lacks the property.
		canFade &= GetComponent<ParticleSystem>().GetComponent<Renderer>().material.HasProperty(fadableColorProperty);

		return true;
	}

	public override void OnPostroll()
	{
		// poll until alive
		if (!GetComponent<ParticleSystem>().IsAlive())
			Destroy(gameObject);
	}

	public override void OnStart()
	{
		if (canFade)
			originalMaterialColor = GetComponent<ParticleSystem>().GetComponent<Renderer>().material.GetColor(fadableColorProperty);
	}

	public override void OnActivate()
	{     
		if (canFade)
		{
			// Activation starts from the faded-out colour, so the first fade update brings it in
			// from zero.
			Color color = originalMaterialColor;
			if (fadeAlpha)
				color.a = 0.0f;
			if (fadeRGB)
			{
				color.r = 0.0f;
				color.g = 0.0f;
				color.b = 0.0f;
			}
			GetComponent<ParticleSystem>().GetComponent<Renderer>().material.SetColor(fadableColorProperty, color);
		}

		GetComponent<ParticleSystem>().enableEmission = true;
		GetComponent<ParticleSystem>().Play();
	}

	public override void OnUpdate()
	{
		if (canFade && timing.fadeChanged)
		{
			// Every update scales from the stored original, so the changes do not compound. For
			// example, alpha 0.8 at fade 0.25 gives 0.2.
			Color color = originalMaterialColor;
			if (fadeAlpha)
				color.a *= timing.fadeLevel;
			if (fadeRGB)
			{
				color.r *= timing.fadeLevel;
				color.g *= timing.fadeLevel;
				color.b *= timing.fadeLevel;
			}
			GetComponent<ParticleSystem>().GetComponent<Renderer>().material.SetColor(fadableColorProperty, color);
		}
	}

	public override void OnDeactivate()
	{
		// polling mode: keep self until all alive
		if (GetComponent<ParticleSystem>().transform.parent != null)
			if (GetComponent<ParticleSystem>().transform.parent.gameObject.hideFlags == HideFlags.HideInHierarchy)
				gameObject.hideFlags = HideFlags.HideInHierarchy;

		GetComponent<ParticleSystem>().enableEmission = false;
		GetComponent<ParticleSystem>().loop = false;
		// Detached from its parent so it can wait on its own until OnPostroll sees no live
		// particles.
		GetComponent<ParticleSystem>().transform.parent = null;

		if (canFade)
		{
			Color color = originalMaterialColor;
			if (fadeAlpha)
				color.a = 0.0f;
			if (fadeRGB)
			{
				color.r = 0.0f;
				color.g = 0.0f;
				color.b = 0.0f;
			}
			GetComponent<ParticleSystem>().GetComponent<Renderer>().material.SetColor(fadableColorProperty, color);
		}
	}

	/// <summary>
	/// Destroys the instanced material that the .material accesses created, right away rather than
	/// at frame end.
	/// </summary>
	void OnDestroy()
	{
		if (GetComponent<ParticleSystem>() != null)
			DestroyImmediate(GetComponent<ParticleSystem>().GetComponent<Renderer>().material);
	}
}
