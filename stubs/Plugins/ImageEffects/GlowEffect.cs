// Stand-in for the standard image effects: glow, a tinted blur of the image added over it.
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("Image Effects/Bloom and Glow/Glow")]
public class GlowEffect : ImageEffectBase
{
    public float glowIntensity = 1.5f;
    public float blurSpread = 0.7f;
    public Color glowTint = new Color(1, 1, 1, 0);

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (material == null)
        {
            Graphics.Blit(source, destination);
            return;
        }
        material.SetFloat("_GlowIntensity", glowIntensity);
        material.SetFloat("_BlurSpread", blurSpread);
        material.SetColor("_Color", glowTint);
        Graphics.Blit(source, destination, material);
    }
}
