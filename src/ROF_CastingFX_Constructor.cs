using UnityEngine;

/// <summary>
/// The Ring of Fire casting effect group for the Constructor character: the casting responder sets
/// the hand mount that its hand-flame particles follow.
/// </summary>
[AddComponentMenu("")]
public class ROF_CastingFX_Constructor : EffectGroupRMFX
{
    [HideInInspector]
    public Transform rightHandMount;
}
