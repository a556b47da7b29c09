// Stand-in for the Colorful FX plug-in: the brightness effect.
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("Colorful/Brightness, Contrast, Gamma")]
public class CC_BrightnessContrastGamma : ImageEffectBase
{
    /// <summary>
    /// Brightness offset, -100 to 100.
    /// </summary>
    public float brightness = 0f;

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (material == null)
        {
            Graphics.Blit(source, destination);
            return;
        }
        material.SetFloat("_Brightness", (brightness + 100f) * 0.01f);
        Graphics.Blit(source, destination, material);
    }
}
