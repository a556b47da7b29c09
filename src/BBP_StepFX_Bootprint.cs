/*
 * Projects a bootprint onto the ground for one footstep, sized and mirrored from the settings its
 * parent step group holds. It launches only when the parent exists and has projector prints turned
 * on.
 */
using UnityEngine;

[AddComponentMenu("")]
public class BBP_StepFX_Bootprint : ZodiacProjectorRMFX
{
	protected BBP_StepFX owner;

	private const float ORTHO_SIZE_BIAS = 0.18f;

	public override void OnAwake()
	{
		base.OnAwake();
		// The owner must be the direct parent; the step group instances this effect as its child.
		owner = base.transform.parent.GetComponent<BBP_StepFX>();
	}

	protected override bool PreLaunchCheck()
	{
		if (owner != null && owner.projectorZodiacs)
		{
			return base.PreLaunchCheck();
		}
		return false;
	}

	protected override void InitParameters()
	{
		// Adds the step's yaw to the angle set on the prefab, so the print turns with the foot.
		startAngle += owner.angle;
		// For example, a stepScale of 2 gives an orthographic size of 0.36.
		projector.orthographicSize = ORTHO_SIZE_BIAS * owner.stepScale;
		// The sign tells the foot apart: -1 for the left foot flips the projection sideways, and 1
		// for the right leaves it as authored.
		projector.aspectRatio = ((!owner.rightFoot) ? (-1f) : 1f);
	}
}
