/*
 * Selects a dust effect for an impact on terrain, but only when the impact speed reaches
 * minImpactMagnitude. With the default 2.0, a speed of 1.9 yields null and 2.0 yields the dust.
 */
using UnityEngine;

[AddComponentMenu("")]
public class TerrainEjectaImplant : EjectaImplantBaseRMFX
{
    //---- PUBLIC VARIABLES
    public EffectGroupRMFX ejectaDustEffect;
    public float minImpactMagnitude = 2.0f;
    
    
    //---- GENERAL FUNCTIONS
    public override EffectGroupRMFX GetEjectaEffect(Vector3 position, Vector3 normal, Vector3 impactVelocity, GameObject otherObject)
    {
        if (impactVelocity.magnitude >= minImpactMagnitude)
        {
            return ejectaDustEffect;
        }

        return null;
    }
}
