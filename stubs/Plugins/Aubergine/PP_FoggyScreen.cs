// Stand-in for the Aubergine post-process plug-in: the foggy-screen effect, a fog of the given colour and thickness over the image.
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("Aubergine/Image Effects/FoggyScreen")]
public sealed class PP_FoggyScreen : Aubergine.PostProcessBase
{
    public float fogThickness = 0.5f;
    public Color fogColor = Color.white;

    void Awake() => shader = Shader.Find("Hidden/Aubergine/ImageEffects/FoggyScreen");

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        material.SetFloat("_FogThickness", fogThickness);
        material.SetColor("_FogColor", fogColor);
        Graphics.Blit(source, destination, material);
    }
}
