/*
 * Puts a bootprint and a footfall effect under a character's feet at each step. At start it finds
 * the target's effect responder and both feet's anchor data, and it removes itself if that fails.
 * In LateUpdate a swappable delegate acts as a small state machine: a preroll step announces the
 * effect, the active step polls the responder's footstep event bits, and pause swaps in a step
 * that does nothing. For each step it samples the ground near the foot and only then spawns a step
 * group. The shared parameters object is filled with that step's ground and foot data before the
 * group copies it.
 */
using System;
using UnityEngine;

[AddComponentMenu("")]
public class BasicBootprints : NamedEffectRMFX
{
	[Serializable]
	public class BBP_Parameters
	{
		/// <summary>
		/// Copied to each step group, where the quad print checks it before launching.
		/// </summary>
		public bool planarZodiacs;

		[NonSerialized]
		public float angle;

		/// <summary>
		/// Rewritten by the ground sample before each step is spawned.
		/// </summary>
		[NonSerialized]
		public float groundHeight;

		public float globalScale = 1f;

		public bool projectorZodiacs = true;

		public bool sounds = true;

		[NonSerialized]
		public bool isRightFoot = true;

		[NonSerialized]
		public Vector3 groundNormal = Vector3.up;
	}

	/// <summary>
	/// Per-foot data the responder supplies: the step prefab to spawn and the offsets to apply to
	/// the foot anchor.
	/// </summary>
	public class ExtendedConstraintData : UnityEngine.Object
	{
		public BBP_StepFX footstepFX;

		public Vector3 footPositionOffset;

		public Quaternion footRotationOffset;

		[NonSerialized]
		public Transform footAnchor;
	}

	private delegate void UpdateDelegate();

	public LayerMask walkable;

	public BBP_Parameters effectParameters;

	private UpdateDelegate updateDelegate;

	private EffectResponderImplantRMFX biped;

	private ExtendedConstraintData leftFoot;

	private ExtendedConstraintData rightFoot;

	public bool hideChildEffects = true;

	protected override void Start()
	{
		base.Start();
		// A mask of 0 means none was set, so it falls back to RMFXCore's walkable layers.
		if (walkable == 0)
		{
			walkable = RMFXCore.GetWalkableLayerMask();
		}
		biped = ResolveBiped();
		if (biped == null)
		{
			UnityEngine.Object.Destroy(base.gameObject);
		}
		else if (updateDelegate == null)
		{
			updateDelegate = Update_Preroll;
		}
	}

	protected override void LateUpdate()
	{
		// The target may be destroyed while the effect runs; this effect is then removed with it.
		if (biped == null)
		{
			UnityEngine.Object.Destroy(base.gameObject);
		}
		else
		{
			updateDelegate();
		}
	}

	/// <summary>
	/// Runs once, on the first LateUpdate, to announce the effect to the responder, then moves on
	/// to polling.
	/// </summary>
	private void Update_Preroll()
	{
		biped.OnBeginEffect(effectName, effectTarget, base.gameObject);
		updateDelegate = Update_Active;
	}

	private void Update_Active()
	{
		// Both bits can be set in the same frame, and then both feet get a step.
		if (!(biped == null) && biped.eventMask != RMFXCore.EventBits.NONE)
		{
			if ((biped.eventMask & RMFXCore.EventBits.LEFT_FOOTSTEP) != 0)
			{
				LaunchStepFX(leftFoot, isRightFoot: false, "LF Footstep FX");
			}
			if ((biped.eventMask & RMFXCore.EventBits.RIGHT_FOOTSTEP) != 0)
			{
				LaunchStepFX(rightFoot, isRightFoot: true, "RT Footstep FX");
			}
		}
	}

	private void Update_Suspended()
	{
	}

	/// <summary>
	/// Pausing works only from the active state. A pause during preroll is ignored, so the
	/// announcement still happens.
	/// </summary>
	public override void PauseEffect()
	{
		if (updateDelegate == Update_Active)
		{
			updateDelegate = Update_Suspended;
		}
	}

	public override void UnpauseEffect()
	{
		if (updateDelegate == Update_Suspended)
		{
			updateDelegate = Update_Active;
		}
	}

	/// <summary>
	/// The position offset is turned into world space by the anchor's rotation, so it moves with
	/// the foot.
	/// </summary>
	private void LaunchStepFX(ExtendedConstraintData foot, bool isRightFoot, string name)
	{
		Vector3 position = foot.footAnchor.position;
		if (foot.footPositionOffset != Vector3.zero)
		{
			position += foot.footAnchor.TransformDirection(foot.footPositionOffset);
		}
		Quaternion quaternion = foot.footAnchor.rotation * foot.footRotationOffset;
		// Clearing pitch and roll keeps only the yaw, so the spawned step stands upright even if
		// the foot tilts.
		Vector3 eulerAngles = quaternion.eulerAngles;
		eulerAngles.x = 0f;
		eulerAngles.z = 0f;
		quaternion.eulerAngles = eulerAngles;
		float rangeXZ = 0.5f;
		float rangeY = 0.5f;
		// Looks within 0.5 on the ground plane and vertically. If no walkable ground is found, no
		// step is spawned at all, and height and normal are written straight into the shared
		// parameters.
		if (RMFXCore.SampleGroundInRange(position, walkable, rangeXZ, rangeY, out effectParameters.groundHeight, out effectParameters.groundNormal))
		{
			effectParameters.isRightFoot = isRightFoot;
			// isRightFoot is set on the shared parameters just before this, since one object
			// serves both feet.
			BBP_StepFX bBP_StepFX = UnityEngine.Object.Instantiate(foot.footstepFX, position, quaternion);
			if (bBP_StepFX != null)
			{
				// Parenting under this effect lets the child effects find their owner through the
				// group.
				bBP_StepFX.transform.parent = base.transform;
				bBP_StepFX.InitEffectGroupInstance(this, name, hideChildEffects);
				// Runs after the group is set up, and copies the shared values into the instance.
				bBP_StepFX.SetParameters(effectParameters);
			}
		}
	}

	/// <summary>
	/// Returns null, after a warning, if there is no target, no responder, or the responder rejects
	/// this effect. On success it lets the responder adjust effectParameters and reads both feet's
	/// data.
	/// </summary>
	private EffectResponderImplantRMFX ResolveBiped()
	{
		EffectResponderImplantRMFX effectResponderImplantRMFX = null;
		if (effectTarget != null)
		{
			effectResponderImplantRMFX = effectTarget.GetComponent<EffectResponderImplantRMFX>();
		}
		if (effectResponderImplantRMFX == null)
		{
			UnityEngine.Debug.LogWarning(GetType().Name + ": Cannot launch, target is missing. => " + base.name);
			return null;
		}
		if (!effectResponderImplantRMFX.IsValidEffectResponder(effectName, effectTarget, base.gameObject))
		{
			UnityEngine.Debug.LogWarning(GetType().Name + ": Cannot launch, target is invalid for this effect. => " + base.name);
			return null;
		}
		effectResponderImplantRMFX.ModifyEffectParameters(effectName, effectParameters);
		// The 'as' cast gives null for a foot whose data isn't ExtendedConstraintData.
		leftFoot = (effectResponderImplantRMFX.GetExtendedConstraintData(effectName, "Left Foot") as ExtendedConstraintData);
		rightFoot = (effectResponderImplantRMFX.GetExtendedConstraintData(effectName, "Right Foot") as ExtendedConstraintData);
		return effectResponderImplantRMFX;
	}
}
