// Stand-in for a third-party particle effects pack: the component that holds the effects sent toward random targets, and each effect's settings.
using UnityEngine;

/// <summary>
/// Holds the effects it sends off.
/// </summary>
public class EffectRandomTarget : MonoBehaviour
{
    public EffectSettings[] effectSettings = new EffectSettings[0];
}

/// <summary>
/// Settings of one effect; MoveSpeed is how fast it travels to its target.
/// </summary>
public class EffectSettings : MonoBehaviour
{
    public float MoveSpeed = 1f;
}
