/*
 * Refuses a target that already runs an effect of this name. It also scales the BasicSelectron
 * parameters' globalScale by an inspector factor.
 */
using UnityEngine;

[AddComponentMenu("")]
public class SELE_TargetResponder_Generic : EffectResponderRMFX
{
    public float scaleModifier = 1f;

    #region IEffectResponder

    public override bool IsValidEffectResponder(EffectResponderImplantRMFX implant, GameObject target)
    {
        return implant.GetActiveEffectCountByName(effectName) == 0;
    }

    public override bool ModifyEffectParameters(
        EffectResponderImplantRMFX implant,
        object paramObject)
    {
        // modify BasicSelectron prefab's base scale (the parent's scale) by the scale modifier
        BasicSelectronRMFX.SELE_Parameters select_params = paramObject as BasicSelectronRMFX.SELE_Parameters;
        if (select_params != null)
        {
            // The factor must exceed 0.001. For example, 1.5 turns a globalScale of 2 into 3,
            // while 0 leaves it unchanged.
            if (scaleModifier > .001f)
            {
                select_params.globalScale *= scaleModifier;
            }

            // Returns true whenever the type matches, even if the scale step was skipped.
            return true;
        }

        return false;
    }

    #endregion
}
