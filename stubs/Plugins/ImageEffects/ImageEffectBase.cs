// Stand-in for the standard image effects: the base of a camera image effect, which makes the effect's material from its shader.
using UnityEngine;

/// <summary>
/// Base of the image effects. The shader is set in the inspector; material is made from it on
/// first use, and is null while there is no shader.
/// </summary>
[RequireComponent(typeof(Camera))]
[AddComponentMenu("")]
public class ImageEffectBase : MonoBehaviour
{
    public Shader shader;

    private Material m_Material;

    protected Material material
    {
        get
        {
            if (m_Material == null && shader != null)
            {
                m_Material = new Material(shader);
                m_Material.hideFlags = HideFlags.HideAndDontSave;
            }
            return m_Material;
        }
    }
}
