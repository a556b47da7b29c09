/*
 * Lets a target accept an effect only while no effect of the same name is active on it, and
 * anchors that effect to a configurable child path.
 */
using UnityEngine;

[AddComponentMenu("")]
public class UIF_TargetResponder_Generic : EffectResponderRMFX
{
    //---- PUBLIC VARIABLES
    public string transformPath;
    
    //---- EFFECT RESPONDER FUNCTIONS
    public override bool IsValidEffectResponder(EffectResponderImplantRMFX implant, GameObject target)
    {
        // A count of zero is required, so a second copy of the same named effect is refused while
        // the first is active.
        return (implant.GetActiveEffectCountByName(this.effectName) == 0);
    }

    public override void BeginEffectResponse(EffectResponderImplantRMFX implant, GameObject target, GameObject effect)
    {
        //---- Nothing extra to do here.
    }

    public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
    {
        if (constraintName == "Anchor")
        {
            Transform anchor = implant.transform.Find(transformPath);
            if (anchor != null)
            {
                return anchor;
            }

            // An unmatched transformPath falls back to the implant's root, so "Anchor" never
            // yields null. Any other name does.
            return implant.transform;
        }

        return null;
    }
}
