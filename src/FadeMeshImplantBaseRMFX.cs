using UnityEngine;

/// <summary>
/// Used to describe the FadeMeshImplantRMFX for base classes so such that user derivatives in code operate in a polymorphic way...
/// </summary>
public abstract class FadeMeshImplantBaseRMFX : MonoBehaviour
{
    /// <summary>
    /// Causes the instance of the script component to apply a fade level to underlying meshes...
    /// </summary>
    /// <param name="fadeLevel">Fade level.</param>
    public abstract void ApplyFadeLevel(float fadeLevel);

    /// <summary>
    /// Causes the instance of the script component to fade in, over time...
    /// </summary>
    /// <param name="fadeCurve">Fade curve.</param>
    public abstract void PerformFadeIn(AnimationCurve fadeCurve, AnimationCurve fadeLoop = null);

    /// <summary>
    /// Causes the instance of the script component to fade out, over time...
    /// </summary>
    /// <param name="fadeCurve">Fade curve.</param>
    public abstract void PerformFadeOut(AnimationCurve fadeCurve);

    /// <summary>
    /// Causes the instance of the script component to fade out over an explicit duration...
    /// </summary>
    /// <param name="fadeCurve">Fade curve.</param>
    public abstract void PerformDurationFade(float duration, AnimationCurve fadeCurve);
}
