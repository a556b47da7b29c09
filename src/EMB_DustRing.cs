/*
 * Dust-ring particle effect whose PreLaunchCheck passes only when a parent ElectromanticBlast
 * exists and its dust flag is set.
 */
using UnityEngine;

[AddComponentMenu("")]
public class EMB_DustRing : ParticleSystemOneShotRMFX {

	protected ElectromanticBlast owner;

	public override void OnAwake() {

		base.OnAwake();

		owner = transform.parent.GetComponent<ElectromanticBlast>();
	}

	protected override bool PreLaunchCheck() {

		return ((null != owner) && owner.explosionParameters.dust && base.PreLaunchCheck());
	}
}
