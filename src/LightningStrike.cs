using UnityEngine;

/// <summary>
/// A lightning shaft: a LightningImpact whose model hangs along its local down axis from an apex
/// onto this object's position (SSB_LightningStrikeBarrage turns it to come in at an angle and
/// sets its scale). With detectImpact on, the shaft is traced from the apex down, and impactEffect
/// is launched where it first meets a collider, at whatever it met.
/// </summary>
[AddComponentMenu("")]
public class LightningStrike : LightningImpact {

	public bool detectImpact = true;
	public NamedEffectRMFX impactEffect;
	public float shaftLength = 10.0f;	// model units from the strike point up to the apex, before strikeScale.y

	protected override void Start() {

		base.Start();

		if (detectImpact && impactEffect != null) {
			LaunchImpact();
		}
	}

	private void LaunchImpact() {

		Vector3 down = -transform.up;
		float length = shaftLength * strikeScale.y;
		Vector3 apex = transform.position - down * length;

		RaycastHit hit;
		// A little past the strike point, so ground at the point itself still counts.
		if (Physics.Raycast(apex, down, out hit, length + 0.5f)) {
			NamedEffectRMFX instance = Object.Instantiate(impactEffect, hit.point, Quaternion.identity) as NamedEffectRMFX;
			if (instance != null) {
				instance.effectSource = effectSource;
				instance.effectTarget = hit.collider.gameObject;
			}
		}
	}
} // LightningStrike Class
