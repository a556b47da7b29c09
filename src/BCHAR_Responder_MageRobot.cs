/*
 * Maps constraint names requested by an effect to named mounts and anchors in the mage robot's
 * hierarchy, searching under the implant's transform on every call.
 */
using UnityEngine;

[AddComponentMenu("")]
public class BCHAR_Responder_MageRobot : MageRobotResponderBase
{
    #region IEffectResponder

    public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
    {
        // Names must match exactly. An unknown name returns null through the default case, and a
        // known name whose path is missing also returns null from Find.
        switch (constraintName)
        {
            case "Base Anchor":
                return implant.transform.Find(MageRobotResponderBase.HierarchyPath.BaseAnchor);

            case "Left Hand Mount":
                return implant.transform.Find(MageRobotResponderBase.HierarchyPath.LeftHandMount);

            case "Right Hand Mount":
                return implant.transform.Find(MageRobotResponderBase.HierarchyPath.RightHandMount);

            case "Left Foot Anchor":
                return implant.transform.Find(MageRobotResponderBase.HierarchyPath.LeftFoot);

            case "Right Foot Anchor":
                return implant.transform.Find(MageRobotResponderBase.HierarchyPath.RightFoot);

            case "Mid Body Anchor":
                return implant.transform.Find(MageRobotResponderBase.HierarchyPath.MidBody);

            default:
                return null;
        }
    }

    #endregion
}
