/*
 * Projected zodiac for a LightningImpact that only works with Duration timing. It copies the
 * owner's duration at init and each update sizes the projector from the owner's strike scale and
 * runtime scale.
 */
using UnityEngine;

[AddComponentMenu("")]
public class LIM_Hit_Zode : ZodiacProjectorRMFX {

	protected LightningImpact owner;
	private DurationTimingRMFX liveTiming;

	public override void OnAwake() {
		
		// Non-duration timing destroys the object before anything else runs.
		if (EffectTimingRMFX.TimingType.Duration != timing.timingType) {
			Destroy(gameObject);
			return;
		}

		liveTiming = timing as DurationTimingRMFX;

		base.OnAwake();

		if (transform.parent) {
			owner = transform.parent.GetComponent<LightningImpact>();
		}

		zode_proj = GetComponent(typeof(Projector)) as Projector;
	}

	protected override bool PreLaunchCheck() {

		return ((null != owner) && base.PreLaunchCheck());
	}

	Projector zode_proj = null;

	public override void OnUpdate() {

		base.OnUpdate();
		if (zode_proj) {
			// Size is strikeScale.x × runtimeScale × 1.5, so 2 and 0.5 give 1.5.
			zode_proj.orthographicSize = owner.strikeScale.x * owner.runtimeScale * 1.5f;
		}
	}

	protected override void InitParameters() {

		if (null != owner) {
			// The zodiac lasts as long as the strike itself.
			liveTiming.duration = owner.duration;
		}
	}
}
