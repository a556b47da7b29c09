/*
 * Lightning strike effect. It notifies a responder on its target at start, as FieryExplosion does.
 * For its duration it scales itself along strikeCurve and publishes the curve value in
 * runtimeScale, which LIM_Hit_Zode reads. After the duration the base LateUpdate runs, and it can
 * keep facing the main camera.
 */
using UnityEngine;

[AddComponentMenu("")]
public class LightningImpact : NamedEffectRMFX {

	[System.Serializable]
	public class LIM_Parameters {

		public bool planarZodiacs;
		public bool enableShockRing = true;
		public bool scorchedEarth = true;
		public bool projectorZodiacs = true;
		public bool explosionForce = true;
	}

	public float duration;
	public AnimationCurve strikeCurve;
	public Vector3 strikeScale = new Vector3(1.0f, 1.0f, 1.0f);
	public bool faceCamera;
	public Vector2 flickerScaleRange;
	public int flickerCount = 1;
	public float sparkProbability = 1.0f;
	public bool scorchedEarth;
	public bool impactForce;
	public LIM_Parameters impactParameters;

	// these unorthodoxies are necessary to allow a single effect group
	// and behavior to manage multiple copies of the same prefab independantly
	public float runtimeScale = 1.0f;
	/// <summary>
	/// Start time is kept so LateUpdate can measure elapsed time.
	/// </summary>
	private float startTime;

	protected override void Start() {

		base.Start();

		startTime = Time.time;

		var damageTarget = ResolveImpactTarget();
		if (null != damageTarget) {
			damageTarget.OnBeginEffect(effectName, effectTarget, gameObject);
		}
	}

	protected override void LateUpdate() {

		float elapsedTime = Time.time - startTime;
		// Base LateUpdate is skipped during the strike and runs only afterward.
		if (elapsedTime > duration) {
			base.LateUpdate();
		} else {
			float normTime = 0f;
			// A zero duration leaves normTime at 0, avoiding division by zero.
			if (duration > 0f) {
				// For example, 0.5 s into a 2 s strike gives 0.25 on the curve.
				normTime = elapsedTime / duration;
			}
			runtimeScale = strikeCurve.Evaluate(normTime);
			transform.localScale = strikeScale * runtimeScale;
		}

		if (faceCamera) {
			// Facing is applied every frame, during and after the strike.
			transform.LookAt(Camera.main.transform);
		}
	}

	/// <summary>
	/// Same lookup as the explosion: the exact effect name first, with the parameters passed for
	/// modification, then the "Generic Explosion" name, otherwise null.
	/// </summary>
	private EffectResponderImplantRMFX ResolveImpactTarget() {

		if (null == effectTarget) {
			return null;
		} else {
			var damageTarget = effectTarget.GetComponent<EffectResponderImplantRMFX>();
			if (null == damageTarget) {
				return null;
			} else if (damageTarget.IsValidEffectResponder(effectName, effectTarget, gameObject)) {
				damageTarget.ModifyEffectParameters(effectName, impactParameters);
				return damageTarget;
			} else if (damageTarget.IsValidEffectResponder("Generic Explosion", effectTarget, gameObject)) {
				return damageTarget;
			} else {
				return null;
			}
		}
	}
} // LightningImpact Class
