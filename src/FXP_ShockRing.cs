/*
 * Projected shock ring of a FieryExplosion. It needs active terrain and the shockring and
 * projector flags. InitParameters drops it onto the terrain height and OnUpdate widens the
 * projector over time.
 */
using UnityEngine;

[AddComponentMenu("")]
public class FXP_ShockRing : ZodiacProjectorRMFX {

	protected FieryExplosion owner;

	const float ORTHO_SIZE_BIAS = 24.0f;

	public override void OnAwake() {

		base.OnAwake();

		owner = transform.parent.GetComponent<FieryExplosion>();
	}

	protected override bool PreLaunchCheck() {

		return ((null != Terrain.activeTerrain)
			&& (null != owner)
			&& owner.explosionParameters.enableShockRing
			&& owner.explosionParameters.projectorZodiacs
			&& base.PreLaunchCheck());
	}

	/// <summary>
	/// Base OnUpdate is replaced: only the color fade and size are driven here.
	/// </summary>
	public override void OnUpdate() {

		if (timing.fadeChanged && (null != colorFader)) {
			colorFader.FadeColor(timing.fadeLevel);
		}

		// Size grows linearly from 1: after 0.5 s it is 13, after 1 s 25.
		projector.orthographicSize = 1.0f + ORTHO_SIZE_BIAS * timing.elapsedTime;
	}

	protected override void InitParameters() {

		float terrainHeight;
		// The sampled height is relative to the terrain, so the terrain's own y is added.
		if(RMFXCore.SampleTerrain(transform.position, out terrainHeight)) {

			var adjustedPos = transform.position;
			adjustedPos.y = Terrain.activeTerrain.transform.position.y + terrainHeight;
			transform.position = adjustedPos;
		}
	}
}
