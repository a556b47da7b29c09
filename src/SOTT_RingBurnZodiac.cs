/*
 * Zodiac projector sized by the radial scale of the SOTT_Summoning on its parent, e.g. radial
 * scale 2 gives orthographic size 3.2.
 */
using UnityEngine;

[AddComponentMenu("")]
public class SOTT_RingBurnZodiac : ZodiacProjectorRMFX {
    private const float ORTHO_SIZE_BIAS = 1.6f;
    private SOTT_Summoning owner;

    //-- from ActiveEffectRMFX -------------------------------

    public override void OnAwake() {
        base.OnAwake();
        owner = transform.parent.GetComponent<SOTT_Summoning>();
    }

    protected override bool PreLaunchCheck() {
        // Refuses launch when no SOTT_Summoning parent was found, since InitParameters reads
        // owner.radialScale.
        return owner != null && base.PreLaunchCheck();
    }

    //-- Local member functions

    protected override void InitParameters() {
        // Size depends on the caster's proportions.
        projector.orthographicSize = ORTHO_SIZE_BIAS * owner.radialScale;
    }
}
