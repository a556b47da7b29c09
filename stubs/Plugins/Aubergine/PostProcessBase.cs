// Stand-in for the Aubergine post-process plug-in: the base of its camera image effects, which makes the effect's material from the shader the effect names.
using UnityEngine;

namespace Aubergine
{
    /// <summary>
    /// Base of the post-process effects. A derived effect sets shader (usually in Awake) and passes
    /// its values to material before blitting in OnRenderImage.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public abstract class PostProcessBase : MonoBehaviour
    {
        protected Shader shader;

        private Material mat;

        /// <summary>
        /// The effect's material, made from shader on first use.
        /// </summary>
        protected Material material
        {
            get
            {
                if (mat == null)
                {
                    mat = new Material(shader);
                    mat.hideFlags = HideFlags.HideAndDontSave;
                }
                return mat;
            }
        }
    }
}
