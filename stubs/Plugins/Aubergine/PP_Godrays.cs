// Stand-in for the Aubergine post-process plug-in: the god-rays effect, rays of the given intensity from a screen-space centre.
using UnityEngine;

namespace Aubergine
{
    [ExecuteInEditMode]
    [AddComponentMenu("Aubergine/Image Effects/Godrays")]
    public sealed class PP_Godrays : PostProcessBase
    {
        public float intensity = 1.0f;
        public float centerX = 0.5f;
        public float centerY = 0.5f;

        void Awake() => shader = Shader.Find("Hidden/Aubergine/ImageEffects/Godrays");

        void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            material.SetFloat("_Intensity", intensity);
            material.SetVector("_Center", new Vector4(centerX, centerY, 0f, 0f));
            Graphics.Blit(source, destination, material);
        }
    }
}
