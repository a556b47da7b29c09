/*
 * Flat quad zodiac of the fire ring group, used when planar zodiacs are enabled. Each render it
 * faces the parent's horizontal heading, tilts onto the owner's ground normal and turns by
 * liveAngle.
 */
using UnityEngine;

[AddComponentMenu("")]
public class FB_FireRing_ZodiacQuad : ZodiacQuadRMFX {

	public float orthographicSize = 1.0f;

	protected FB_FireRing owner;

	public override void OnAwake() {

		// Only the owner is looked up; base.OnAwake is not called here.
		owner = transform.parent.GetComponent<FB_FireRing>();
	}

	protected override bool PreLaunchCheck() {

		return ((null != owner) && owner.planarZodiacs && base.PreLaunchCheck());
	}

	void OnWillRenderObject() {

		// your facing is my facing
		var planarForward = transform.parent.forward;
		// Dropping y keeps the facing horizontal so the later tilt alone sets slope.
		planarForward.y = 0.0f;
		transform.forward = planarForward.normalized;

		// conform to the landscape
		var planeTilt = Vector3.Angle(transform.up, owner.groundNormal);
		// Axis about which planeTilt degrees bring the quad's up onto the ground normal.
		var axisRotate = Vector3.Cross(transform.up, owner.groundNormal);
		transform.RotateAround(transform.position, axisRotate, planeTilt);

		// adjust for loft
		transform.rotation = transform.rotation * Quaternion.Euler(new Vector3(0, liveAngle, 0));
	}

	protected override void InitParameters() {

		// orthographicSize acts as a half-extent: 1.0 gives a scale of 2.
		transform.localScale = Vector3.one * 2.0f * orthographicSize;

		grounding.groundNormal = owner.groundNormal;
		grounding.groundPosition = owner.transform.position;
	}
}
