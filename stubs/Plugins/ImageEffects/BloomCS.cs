// Stand-in for the standard image effects: bloom with lens flares, brightening what is above the threshold.
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("Image Effects/Bloom and Glow/BloomAndFlares")]
public class BloomCS : ImageEffectBase
{
    public float bloomIntensity = 1.0f;
    public float bloomThreshhold = 0.4f;
    public float lensflareIntensity = 1.0f;

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (material == null)
        {
            Graphics.Blit(source, destination);
            return;
        }
        material.SetFloat("_Intensity", bloomIntensity);
        material.SetFloat("_Threshhold", bloomThreshhold);
        material.SetFloat("_FlareIntensity", lensflareIntensity);
        Graphics.Blit(source, destination, material);
    }
}
