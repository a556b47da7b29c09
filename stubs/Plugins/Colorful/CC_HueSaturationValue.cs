// Stand-in for the Colorful FX plug-in: the hue shift effect.
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("Colorful/Hue, Saturation, Value")]
public class CC_HueSaturationValue : ImageEffectBase
{
    /// <summary>
    /// Hue shift in degrees, -180 to 180.
    /// </summary>
    public float hue = 0f;

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (material == null)
        {
            Graphics.Blit(source, destination);
            return;
        }
        material.SetFloat("_Hue", hue / 360f);
        Graphics.Blit(source, destination, material);
    }
}
