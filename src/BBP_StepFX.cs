/*
 * Receives a footstep's settings from the bootprint effect that spawns it, and keeps them for the
 * print and sound child effects to read from their parent. The spawner calls SetParameters once,
 * right after instancing this group.
 */
using System;
using UnityEngine;

[AddComponentMenu("")]
public class BBP_StepFX : EffectGroupRMFX
{
	/// <summary>
	/// Read by the flat quad print child; it launches only when this is true.
	/// </summary>
	[NonSerialized]
	public bool planarZodiacs;

	/// <summary>
	/// Base size of the print before the global scale is applied.
	/// </summary>
	public float stepScale = 1f;

	/// <summary>
	/// Read by the projector print child; it launches only when this is true.
	/// </summary>
	[NonSerialized]
	public bool projectorZodiacs = true;

	[NonSerialized]
	public bool sounds = true;

	/// <summary>
	/// Picks which foot's print to show; the left foot mirrors the same print art.
	/// </summary>
	internal bool rightFoot = true;

	/// <summary>
	/// Copied into the quad print's grounding so it lies flat on the sampled surface.
	/// </summary>
	internal Vector3 groundNormal = Vector3.up;

	internal Vector3 groundPosition = Vector3.zero;

	internal float angle;

	/// <summary>
	/// Each call multiplies stepScale again, so it must run only once per instance; for example, a
	/// prefab value of 1 with a globalScale of 2 gives 2.
	/// </summary>
	public void SetParameters(BasicBootprints.BBP_Parameters parameters)
	{
		stepScale *= parameters.globalScale;
		projectorZodiacs = parameters.projectorZodiacs;
		planarZodiacs = parameters.planarZodiacs;
		sounds = parameters.sounds;
		groundNormal = parameters.groundNormal;
		// Takes x and z from where the step was spawned and y from the sampled ground height, so
		// the print sits on the ground and not at foot height.
		groundPosition = base.transform.position;
		groundPosition.y = parameters.groundHeight;
		rightFoot = parameters.isRightFoot;
		angle = parameters.angle;
	}
}
