using UnityEngine;

/// <summary>
/// Base class for all demo buttions actions
/// </summary>
public abstract class DemoActionRMFX : MonoBehaviour
{
    /// <summary>
    /// Serializable so the title, description and icon can be edited in the Inspector on each
    /// action component.
    /// </summary>
    [System.Serializable]
    public class EffectInfo
    {
        public string title = "";
        public TextAsset description;
        public Texture iconTexture;
    }
    public EffectInfo effectInfo;                    //All data from effect

    /// <summary>
    /// Each subclass runs its one effect here.
    /// </summary>
    abstract public void Launch();
}
