/*
 * Flat quad zodiac of the conjuring group, used when the parent FB_Conjuring enables planar
 * zodiacs. Each render it takes the parent's heading, tilts onto the owner's ground normal, then
 * turns by liveAngle.
 */
using UnityEngine;

[AddComponentMenu("")]
public class FB_Conjuring_ZodiacQuad : ZodiacQuadRMFX {

	public float orthographicSize = 1.0f;

	protected FB_Conjuring owner;

	public override void OnAwake() {

		// Only the owner is looked up here; base.OnAwake is not called.
		owner = transform.parent.GetComponent<FB_Conjuring>();
	}

	protected override bool PreLaunchCheck() {

		return ((null != owner) && owner.planarZodiacs && base.PreLaunchCheck());
	}

	void OnWillRenderObject() {

		// your facing is my facing
		var planarForward = transform.parent.forward;
		// Zeroing y keeps the heading horizontal before the ground tilt is applied.
		planarForward.y = 0.0f;
		transform.forward = planarForward.normalized;

		// conform to the landscape
		var planeTilt = Vector3.Angle(transform.up, owner.groundNormal);
		// The cross product is the axis that turns the current up onto the ground normal by
		// planeTilt degrees.
		var axisRotate = Vector3.Cross(transform.up, owner.groundNormal);
		transform.RotateAround(transform.position, axisRotate, planeTilt);

		// adjust for loft
		transform.rotation = transform.rotation * Quaternion.Euler(new Vector3(0, liveAngle, 0));
	}

	protected override void InitParameters() {

		// orthographicSize is doubled like a half-extent, so 1.0 gives a scale of 2.
		transform.localScale = Vector3.one * 2.0f * orthographicSize;

		grounding.groundNormal = owner.groundNormal;
		grounding.groundPosition = owner.transform.position;
	}
}
