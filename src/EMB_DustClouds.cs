/*
 * Dust-cloud particle effect tied to an ElectromanticBlast found on the parent at wake.
 * PreLaunchCheck passes only with that owner and its dust flag set, and InitParameters then scales
 * start size, emission rate and transform by globalScale.
 */
using UnityEngine;

[AddComponentMenu("")]
public class EMB_DustClouds : ParticleSystemOneShotRMFX {

	protected ElectromanticBlast owner;

	public override void OnAwake() {

		base.OnAwake();

		owner = transform.parent.GetComponent<ElectromanticBlast>();
	}

	protected override bool PreLaunchCheck() {

		return ((null != owner) && owner.explosionParameters.dust && base.PreLaunchCheck());
	}

	protected override void InitParameters() {

		// The three globalScale multiplies compound: at scale 2, particles are twice as large,
		// twice as many and on a transform twice as big.
		this.GetComponent<ParticleSystem>().startSize *= owner.explosionParameters.globalScale;
		this.GetComponent<ParticleSystem>().emissionRate *= owner.explosionParameters.globalScale;
		this.transform.localScale = this.transform.localScale * owner.explosionParameters.globalScale;
	}
}
