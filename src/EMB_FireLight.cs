/*
 * Light effect whose PreLaunchCheck needs a parent ElectromanticBlast; InitParameters multiplies
 * the light range by the owner's globalScale, so range 10 at scale 2 becomes 20.
 */
using UnityEngine;

[AddComponentMenu("")]
public class EMB_FireLight : LightRMFX {

	protected ElectromanticBlast owner;

	public override void OnAwake() {

		base.OnAwake();

		owner = transform.parent.GetComponent<ElectromanticBlast>();
	}

	protected override bool PreLaunchCheck() {

		return ((null != owner) && base.PreLaunchCheck());
	}

	protected override void InitParameters() {
	
		this.GetComponent<Light>().range *= owner.explosionParameters.globalScale;
	}
}
