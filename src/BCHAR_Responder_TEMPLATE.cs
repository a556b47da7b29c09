/*
 * Maps a requested constraint name to a bone or anchor transform inside the implant's own
 * hierarchy, so effects can attach to a character's hands, feet, torso or base.
 * GetConstraintTransform picks a relative path from HierarchyPath and resolves it with
 * Transform.Find on every call.
 */
using UnityEngine;

[AddComponentMenu("")]
public class BCHAR_Responder_TEMPLATE : EffectResponderRMFX
{
	//---- HIERARCHY PATHS
	protected class HierarchyPath
	{
		/// <summary>
		/// Paths are relative to the implant's transform and use '/' separators, as Transform.Find
		/// expects.
		/// </summary>
		public static string BaseAnchor = "Base Anchor";
		public static string MidBody = "Bip001/Bip001 Pelvis/Bip001 Spine/Bip001 Spine1";
		public static string LeftFoot = "Bip001/Bip001 Pelvis/Bip001 Spine/Bip001 L Thigh/Bip001 L Calf/Bip001 L Foot";
        public static string RightFoot = "Bip001/Bip001 Pelvis/Bip001 Spine/Bip001 R Thigh/Bip001 R Calf/Bip001 R Foot";
		public static string LeftHandMount = "Bip001/Bip001 Pelvis/Bip001 Spine/Bip001 Spine1/Bip001 Neck/Bip001 L Clavicle/Bip001 L UpperArm/Bip001 L Forearm/Bip001 L Hand";
		public static string RightHandMount = "Bip001/Bip001 Pelvis/Bip001 Spine/Bip001 Spine1/Bip001 Neck/Bip001 R Clavicle/Bip001 R UpperArm/Bip001 R Forearm/Bip001 R Hand";
	}

    public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
    {
        switch (constraintName)
        {
        case "Base Anchor":
            return implant.transform.Find(HierarchyPath.BaseAnchor);

        case "Left Hand Mount":
            return implant.transform.Find(HierarchyPath.LeftHandMount);

        case "Right Hand Mount":
            return implant.transform.Find(HierarchyPath.RightHandMount);

        case "Left Foot Anchor":
            return implant.transform.Find(HierarchyPath.LeftFoot);

        case "Right Foot Anchor":
            return implant.transform.Find(HierarchyPath.RightFoot);

        case "Mid Body Anchor":
            return implant.transform.Find(HierarchyPath.MidBody);
        }

        // Any other name falls through to null. A known name also yields null when its path is
        // absent from the hierarchy.
        return null;
    }
}
