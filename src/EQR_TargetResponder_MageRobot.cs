/*
 * Adapts the earthquake effect to the mage robot. It supplies the foot and landing anchors, scales
 * the effect's global size by an inspector factor, and sets its voice pitch and grunting flag.
 */
using UnityEngine;

[AddComponentMenu("")]
public class EQR_TargetResponder_MageRobot : MageRobotResponderBase
{
    #region Public Parameters
    /// <summary>
    /// Multiplies the effect's globalScale. Values at or below 0.001, including zero and negatives,
    /// are ignored so the scale stays unchanged.
    /// </summary>
    public float scaleModifier = 1f;

    public float vocalPitch = 1f;
    public bool grunting = true;
    #endregion

    #region IEffectResponder

    public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
    {
        switch (constraintName)
        {
            case "Left Foot Anchor":
                return implant.transform.Find(MageRobotResponderBase.HierarchyPath.LeftFoot);

            case "Right Foot Anchor":
                return implant.transform.Find(MageRobotResponderBase.HierarchyPath.RightFoot);

            case "Landing Anchor":
                // Unlike the foot anchors, landing uses the implant's root transform itself rather
                // than a child.
                return implant.transform;

            default:
                return null;
        }
    }

    public override bool ModifyEffectParameters(
        EffectResponderImplantRMFX implant,
        object paramObject)
    {
        // modify stock prefab setting to scale it by the scale modifier
        //
        // we're also adjusting the player's character's vocalization capabilities:
        // pitch
        // grunting
        EarthquakeRomp.EQR_Parameters eqr_params = paramObject as EarthquakeRomp.EQR_Parameters;
        // A null paramObject or one of another type leaves everything untouched and returns false.
        if (eqr_params != null)
        {
            if (scaleModifier > 0.001f)
            {
                // For example, globalScale 2 with a modifier of 0.5 gives 1. Calling this twice on
                // the same object would compound the factor.
                eqr_params.globalScale *= scaleModifier;
            }

            // Pitch and grunting overwrite the stock values rather than scaling them.
            eqr_params.vocalPitch = vocalPitch;
            eqr_params.grunting = grunting;

            return true;
        }

        return false;
    }

    public override void BeginEffectResponse(EffectResponderImplantRMFX implant, GameObject target, GameObject effect)
    {
        Debug.LogWarning("BeginEffectResponse");
    }
    #endregion
}
