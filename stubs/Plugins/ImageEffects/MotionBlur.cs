// Stand-in for the standard image effects: motion blur, blending each frame with the frames before it by blurAmount.
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("Image Effects/Blur/Motion Blur (Color Accumulation)")]
public class MotionBlur : ImageEffectBase
{
    public float blurAmount = 0.8f;

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (material == null)
        {
            Graphics.Blit(source, destination);
            return;
        }
        material.SetFloat("_AccumOrig", 1.0f - Mathf.Clamp(blurAmount, 0.0f, 0.92f));
        Graphics.Blit(source, destination, material);
    }
}
