/*
 * Hands fade control to every fade-mesh implant under this object, passing curves from either
 * continuous or duration timing. OnActivate starts a fade-in or a timed fade. OnStopEffect starts
 * a fade-out only under continuous timing, and OnDeactivate removes the object.
 */
using UnityEngine;


[AddComponentMenu("ReadyMade FX/Tech Effects/Mesh")]
public class MeshRMFX : TechEffectRMFX
{
	private FadeMeshImplantBaseRMFX[] fadingMeshes;
	private ContinuousTimingRMFX continuousTiming;
	private DurationTimingRMFX durationTiming;

	public override void OnAwake()
	{
		base.OnAwake();

		// Only these two timing kinds supply the curves used below; any other kind removes the
		// effect at wake.
		continuousTiming = timing as ContinuousTimingRMFX;
		durationTiming = timing as DurationTimingRMFX;
		if (continuousTiming == null && durationTiming == null)
		{
			Destroy(gameObject);
			return;
		}
	}

	protected override bool PreLaunchCheck()
	{
		// Inactive children are included, so meshes hidden at launch still receive their fades.
		fadingMeshes = GetComponentsInChildren<FadeMeshImplantBaseRMFX>(true);
		return fadingMeshes != null;
	}

	public override void OnActivate()
	{
		if (continuousTiming != null)
			foreach (FadeMeshImplantBaseRMFX implant in fadingMeshes)
				implant.PerformFadeIn(continuousTiming.fadeInCurve, continuousTiming.fadeCurve);

		if (durationTiming != null)
			foreach (FadeMeshImplantBaseRMFX implant in fadingMeshes)
				implant.PerformDurationFade(durationTiming.duration, durationTiming.fadeCurve);
	}

	/// <summary>
	/// Duration timing gets no fade-out here, since PerformDurationFade was given the full duration
	/// up front.
	/// </summary>
	public override void OnStopEffect()
	{
		base.OnStopEffect();

		if (continuousTiming != null)
			foreach (FadeMeshImplantBaseRMFX implant in fadingMeshes)
				implant.PerformFadeOut(continuousTiming.fadeOutCurve);
	}

	public override void OnDeactivate()
	{
		Destroy(gameObject);
	}
}
