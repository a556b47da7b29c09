/*
 * Flat quad shock ring of a FieryExplosion, used when shockring and planar zodiacs are on. It
 * grows each update on the same curve as the projector ring and is placed on the sampled ground at
 * start.
 */
using UnityEngine;

[AddComponentMenu("")]
public class FXP_ShockRing_QZ : ZodiacQuadRMFX {

	protected FieryExplosion owner;

	public override void OnAwake() {

		// base.OnAwake is not called here; only the owner is found.
		owner = transform.parent.GetComponent<FieryExplosion>();
	}

	protected override bool PreLaunchCheck() {

		return ((null != owner)
			&& owner.explosionParameters.enableShockRing
			&& owner.explosionParameters.planarZodiacs
			&& base.PreLaunchCheck());
	}

	public override void OnUpdate() {

		if (timing.fadeChanged && (null != colorFader)) {
			colorFader.FadeColor(timing.fadeLevel);
		}

		// Mirrors the projector ring as a full width: 2 × (1 + 24t), so 26 at t = 0.5 s.
		transform.localScale = Vector3.one * 2.0f * (1.0f + 24.0f * timing.elapsedTime);
	}

	protected override void InitParameters() {

		var ground = RMFXCore.GetWalkableLayerMask();

		float intersectHeight;
		Vector3 groundNormal;
		float castHeight = 0.5f, castRadius = 2.0f;
		// Ground is sampled on walkable layers within 0.5 height and 2.0 radius of the current
		// position.
		RMFXCore.SampleGroundInRange(transform.position, ground, castHeight, castRadius, out intersectHeight, out groundNormal);

		var conformPos = transform.position;
		// Lifted 0.1 above the hit so the quad sits over the surface.
		conformPos.y = intersectHeight + 0.1f;

		grounding.groundNormal = groundNormal;
		grounding.groundPosition = conformPos;

		transform.position = conformPos;
	}
}
