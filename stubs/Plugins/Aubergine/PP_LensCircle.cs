// Stand-in for the Aubergine post-process plug-in: the lens-circle effect, a vignette with the given horizontal and vertical radius.
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("Aubergine/Image Effects/LensCircle")]
public sealed class PP_LensCircle : Aubergine.PostProcessBase
{
    public float radiusX = 1.0f;
    public float radiusY = 0.8f;

    void Awake() => shader = Shader.Find("Hidden/Aubergine/ImageEffects/LensCircle");

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        material.SetFloat("_RadiusX", radiusX);
        material.SetFloat("_RadiusY", radiusY);
        Graphics.Blit(source, destination, material);
    }
}
