/*
 * Projected zodiac of the fire ring group; PreLaunchCheck passes only with a parent FB_FireRing
 * whose projectorZodiacs flag is set.
 */
using UnityEngine;

[AddComponentMenu("")]
public class FB_FireRing_Zodiac : ZodiacProjectorRMFX {

	protected FB_FireRing owner;

	public override void OnAwake() {

		base.OnAwake();

		owner = transform.parent.GetComponent<FB_FireRing>();
	}

	protected override bool PreLaunchCheck() {

		return ((null != owner) && owner.projectorZodiacs && base.PreLaunchCheck());
	}
}
