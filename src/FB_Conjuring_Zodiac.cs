/*
 * Projected zodiac of the conjuring group; PreLaunchCheck passes only with a parent FB_Conjuring
 * whose projectorZodiacs flag is set.
 */
using UnityEngine;

[AddComponentMenu("")]
public class FB_Conjuring_Zodiac : ZodiacProjectorRMFX {

	protected FB_Conjuring owner;

	public override void OnAwake() {

		base.OnAwake();

		owner = transform.parent.GetComponent<FB_Conjuring>();
	}

	protected override bool PreLaunchCheck() {

		return ((null != owner) && owner.projectorZodiacs && base.PreLaunchCheck());
	}
}
