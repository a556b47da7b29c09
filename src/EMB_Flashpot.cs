/*
 * Flash particle effect whose PreLaunchCheck needs a parent ElectromanticBlast, with no dust flag
 * check.
 */
using UnityEngine;

[AddComponentMenu("")]
public class EMB_Flashpot : ParticleSystemOneShotRMFX {

	protected ElectromanticBlast owner;

	public override void OnAwake() {

		base.OnAwake();

		owner = transform.parent.GetComponent<ElectromanticBlast>();
	}

	protected override bool PreLaunchCheck() {

		return ((null != owner) && base.PreLaunchCheck());
	}

	protected override void InitParameters() {

		// Unlike the dust clouds, start size is not scaled here; only emission rate and transform
		// scale follow globalScale.
		this.GetComponent<ParticleSystem>().emissionRate *= owner.explosionParameters.globalScale;
		this.transform.localScale = this.transform.localScale * owner.explosionParameters.globalScale;
	}
}
