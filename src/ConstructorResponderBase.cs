/*
 * Shared base for constructor effect responders: it holds the bone paths and clip names they look
 * up, and a lift/lower pair that plays the summoning clip on the right upper arm only.
 * LiftRightArm records the implant and the clip's layer. LowerRightArm fades the clip out and
 * schedules a cleanup that restores the layer and clears the record, so a lift needs a later lower
 * on the same responder. The "RightArmLifted" effect data on the implant stops a second lift of
 * the same arm.
 */
using UnityEngine;

public abstract class ConstructorResponderBase : EffectResponderRMFX
{
	/// <summary>
	/// Implant whose arm this responder lifted; it is non-null from a lift until the cleanup
	/// callback runs, and it guards every other arm method.
	/// </summary>
	private EffectResponderImplantRMFX liveImplant;
	/// <summary>
	/// Layer the summoning clip had before the lift raised it by one, put back on cleanup.
	/// </summary>
	private int savedAnimLayer;

	protected bool RightArmIsLifted()
	{
		return liveImplant != null;
	}

	protected void LiftRightArm(EffectResponderImplantRMFX spellCaster, float duration)
	{
		if (liveImplant != null) { return; }

		object isArmLifted;

		// Besides this responder's own state, checks the flag kept on the implant; a missing or
		// false flag allows the lift.
		if (spellCaster.GetEffectData("RightArmLifted", out isArmLifted))
		{
			if ((bool)isArmLifted) { return; }
		}

		liveImplant = spellCaster;

		Transform upperArm = liveImplant.transform.Find(HierarchyPath.RightUpperArm);
		Animation anim = liveImplant.GetComponent<Animation>();

		spellCaster.SetEffectData("RightArmLifted", true);
		savedAnimLayer = anim[ClipNames.IdleSummoning].layer;

		// The mixing transform limits the clip to the upper arm and its children, and the higher
		// layer lets it override lower-layer animation there.
		anim[ClipNames.IdleSummoning].AddMixingTransform(upperArm);
		anim[ClipNames.IdleSummoning].layer += 1;
		anim.Blend(ClipNames.IdleSummoning, 1.0f, duration);
	}

	protected void LowerRightArm(float duration)
	{
		if (liveImplant == null) { return; }

		var liveAnim = liveImplant.GetComponent<Animation>();
		liveAnim.Blend(ClipNames.IdleSummoning, 0, duration);
		// Cleanup waits a quarter second past the fade so the clip reaches zero weight before it
		// is stopped; a 0.2 s lower cleans up after 0.45 s.
		Invoke("CleanupAnimation_CALLBACK", duration + 0.25f);
	}

	void CleanupAnimation_CALLBACK()
	{
		if (liveImplant == null) { return; }

		Transform upperArm = liveImplant.transform.Find(HierarchyPath.RightUpperArm);
		Animation anim = liveImplant.GetComponent<Animation>();

		anim.Stop(ClipNames.IdleSummoning);

		anim[ClipNames.IdleSummoning].RemoveMixingTransform(upperArm);
		anim[ClipNames.IdleSummoning].layer = savedAnimLayer;
		liveImplant.SetEffectData("RightArmLifted", false);

		liveImplant = null;
	}
	
	public override void InterruptEffectResponse(EffectResponderImplantRMFX implant)
	{
		// Even a zero-length lower defers cleanup by 0.25 s.
		if (liveImplant != null) { LowerRightArm(0); }

		// Pause in between because the animation recovery is slow.
		interruptEffectDestroyDelay = 0.3f;
		base.InterruptEffectResponse(implant);
	}

	/// <summary>
	/// Paths are relative to the implant's transform for Transform.Find; MidBody and CenterAnchor
	/// hold the same path.
	/// </summary>
	protected class HierarchyPath
	{
		public static string BaseAnchor = "Base Anchor";
		public static string MidBody = "Bip001/Bip001 Pelvis/Bip001 Spine/Bip001 Spine1";
		public static string CenterAnchor = "Bip001/Bip001 Pelvis/Bip001 Spine/Bip001 Spine1";
		public static string Spine = "Bip001/Bip001 Pelvis/Bip001 Spine";
		public static string LeftFoot = "Bip001/Bip001 Pelvis/Bip001 Spine/Bip001 L Thigh/Bip001 L Calf/Bip001 L Foot";
		public static string LeftFootToe = "Bip001/Bip001 Pelvis/Bip001 Spine/Bip001 L Thigh/Bip001 L Calf/Bip001 L Foot/Bip001 L Toe0";
		public static string LeftHandMount = "Bip001/Bip001 Pelvis/Bip001 Spine/Bip001 Spine1/Bip001 Neck/Bip001 L Clavicle/Bip001 L UpperArm/Bip001 L Forearm/Bip001 L Hand";
		public static string LeftUpperArm = "Bip001/Bip001 Pelvis/Bip001 Spine/Bip001 Spine1/Bip001 Neck/Bip001 L Clavicle/Bip001 L UpperArm";
		public static string RightFoot = "Bip001/Bip001 Pelvis/Bip001 Spine/Bip001 R Thigh/Bip001 R Calf/Bip001 R Foot";
		public static string RightFootToe = "Bip001/Bip001 Pelvis/Bip001 Spine/Bip001 R Thigh/Bip001 R Calf/Bip001 R Foot/Bip001 R Toe0";
		public static string RightHandMount = "Bip001/Bip001 Pelvis/Bip001 Spine/Bip001 Spine1/Bip001 Neck/Bip001 R Clavicle/Bip001 R UpperArm/Bip001 R Forearm/Bip001 R Hand";
		public static string RightUpperArm = "Bip001/Bip001 Pelvis/Bip001 Spine/Bip001 Spine1/Bip001 Neck/Bip001 R Clavicle/Bip001 R UpperArm";
	}

	public class ClipNames
	{
		public static string IdleSummoning = "idle_summoning";
		public static string Idle = "idle";
	}
}
