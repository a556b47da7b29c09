/*
 * Lets a mage robot respond as a spell target, accepting the effect only while no effect with the
 * same name is active on it. Constraints named Anchor resolve to the ribs, or to the robot's root
 * when there are no ribs.
 */
using UnityEngine;


[AddComponentMenu("")]
public class UIF_TargetResponder_MageRobot : MageRobotResponderBase
{
	public override bool IsValidEffectResponder(EffectResponderImplantRMFX implant, GameObject target) // optional utility method
    {
        // Allows only one active effect of this name at a time.
        int persistentEffectCount = implant.GetActiveEffectCountByName(effectName);
        return ( persistentEffectCount == 0 );
    }

	public override void BeginEffectResponse(EffectResponderImplantRMFX implant, GameObject target, GameObject effect)
    {
        base.BeginEffectResponse(implant, target, effect);
	}

    public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
    {
        switch (constraintName)
        {
            case "Anchor":
                Transform ribs = implant.transform.Find(HierarchyPath.Ribs);
                // Falls back to the root so the constraint is never null for this name.
                return ( ribs != null ? ribs : implant.transform );
        }

        return null;
    }
}
