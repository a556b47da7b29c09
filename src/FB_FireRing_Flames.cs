/*
 * Particle flames orbiting the fire ring. Their owner FB_FireRing sits two levels up. Each update
 * the local offset is restored, the parent is spun to the current angle, and the flames are
 * snapped onto the ground. On deactivation the parent object holding the particle system is
 * destroyed.
 */
using UnityEngine;

[AddComponentMenu("")]
public class FB_FireRing_Flames : ParticleSystemRMFX {

	public float startAngle;
	public float rotationRate;
	public RMFXCore.GroundConformData groundConform;

	protected FB_FireRing owner;
	private Vector3 localPos;

	public override void OnAwake() {

		base.OnAwake();

		// The grandparent is used because the direct parent is the pivot rotated in OnUpdate.
		owner = transform.parent.parent.GetComponent<FB_FireRing>();

		// A zero mask is treated as unset and replaced with the walkable layers.
		if (groundConform.raycastLayerMask == 0) {
			groundConform.raycastLayerMask = RMFXCore.GetWalkableLayerMask();
		}
	}

	public override void OnStart() {

		base.OnStart();

		// Saved after start so OnUpdate can undo the ground snap of the previous frame before
		// rotating.
		localPos = transform.localPosition;
	}


	protected override bool PreLaunchCheck() {

		return ((null != owner) && base.PreLaunchCheck());
	}

	public override void OnUpdate() {

		base.OnUpdate();

		transform.localPosition = localPos;

		// Angle wraps into 0..360; startAngle 90, rate 30 and 10 s elapsed give 390, repeated to
		// 30.
		float relAngle = Mathf.Repeat(startAngle + timing.elapsedTime * rotationRate, 360.0f);
		transform.parent.localEulerAngles = new Vector3(0, relAngle, 0);

		Vector3 conformPos;
		Vector3 groundNormal;
		RMFXCore.ConformToGround(groundConform, transform.position, out conformPos, out groundNormal);
		// A small lift of 0.1 keeps the flames just above the conformed surface.
		conformPos.y += 0.1f;
		transform.position = conformPos;
	}

	public override void OnDeactivate() {

		// The particle system is on this object, so psInst is the parent pivot object.
		var psInst = GetComponent<ParticleSystem>().transform.parent.gameObject;

		var psParent = psInst.transform.parent;
		if (null != psParent) {
			// The pivot inherits HideInHierarchy from its own parent before it is destroyed.
			if (psParent.hideFlags == HideFlags.HideInHierarchy) {
				psInst.hideFlags = HideFlags.HideInHierarchy;
			}
		}

		base.OnDeactivate();
		Destroy(psInst);
	}
}
