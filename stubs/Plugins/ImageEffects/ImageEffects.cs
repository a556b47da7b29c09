// Stand-in for the standard image effects: the shared helper that renders a swirl distortion.
using UnityEngine;

public static class ImageEffects
{
    /// <summary>
    /// Blits source to destination through the distortion material: angle in degrees, and centre
    /// and radius in screen fractions (0..1).
    /// </summary>
    public static void RenderDistortion(Material material, RenderTexture source, RenderTexture destination, float angle, Vector2 center, Vector2 radius)
    {
        Matrix4x4 rotationMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, angle), Vector3.one);
        material.SetMatrix("_RotationMatrix", rotationMatrix);
        material.SetVector("_CenterRadius", new Vector4(center.x, center.y, radius.x, radius.y));
        Graphics.Blit(source, destination, material);
    }
}
