/*
 * Abstract effect group whose subclasses apply SOTT_Parameters through SetParameters.
 */
using UnityEngine;

[AddComponentMenu("")]
public abstract class SOTT_SummoningBase : EffectGroupRMFX {
    public abstract void SetParameters(SparksOfTheTempest.SOTT_Parameters parameters);
}
