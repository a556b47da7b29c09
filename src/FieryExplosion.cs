/*
 * Explosion effect that, after base start, notifies a responder on its target. A responder
 * accepting this effect's name gets explosionParameters to modify first. One accepting only the
 * "Generic Explosion" name is notified with parameters unchanged, and with no match nothing is
 * notified.
 */
using UnityEngine;

[AddComponentMenu("")]
public class FieryExplosion : NamedEffectRMFX {

	[System.Serializable]
	public class FXP_Parameters {

		public bool planarZodiacs;
		public bool enableShockRing = true;
		public bool projectorZodiacs = true;
	}

	public FXP_Parameters explosionParameters;
	
	protected override void Start() {

		base.Start();

		var damageTarget = ResolveExplosionTarget();
		if (null != damageTarget) {
			damageTarget.OnBeginEffect(effectName, effectTarget, gameObject);
		}
	}

	/// <summary>
	/// Returns null when there is no target, no responder on it, or neither name is accepted.
	/// </summary>
	private EffectResponderImplantRMFX ResolveExplosionTarget() {

		if (null == effectTarget) {
			return null;
		} else {
			var damageTarget = effectTarget.GetComponent<EffectResponderImplantRMFX>();
			if (null == damageTarget) {
				return null;
			} else if (damageTarget.IsValidEffectResponder(effectName, effectTarget, gameObject)) {
				damageTarget.ModifyEffectParameters(effectName, explosionParameters);
				return damageTarget;
			} else if (damageTarget.IsValidEffectResponder("Generic Explosion", effectTarget, gameObject)) {
				return damageTarget;
			} else {
				return null;
			}
       	}
	}
}
