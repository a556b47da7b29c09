// Stand-in for the Aubergine post-process plug-in: the desaturate effect, 0 keeps the colours and 1 turns the image grey.
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("Aubergine/Image Effects/Desaturate")]
public sealed class PP_Desaturate : Aubergine.PostProcessBase
{
    public float desaturate = 0.0f;

    void Awake() => shader = Shader.Find("Hidden/Aubergine/ImageEffects/Desaturate");

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        material.SetFloat("_Desaturate", desaturate);
        Graphics.Blit(source, destination, material);
    }
}
