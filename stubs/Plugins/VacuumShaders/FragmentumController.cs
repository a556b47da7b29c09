// Stand-in for the VacuumShaders Fragmentum plug-in: the controller that passes the activator sphere to the object's fragmenting materials.
using UnityEngine;

namespace VacuumShaders.Fragmentum
{
    public class FragmentumController : MonoBehaviour
    {
        /// <summary>
        /// Sets the sphere (world position, radius) inside which the object breaks into fragments.
        /// </summary>
        public void UpdateActivatorSphere(Vector3 position, float radius)
        {
            Renderer renderer = GetComponent<Renderer>();
            if (renderer != null)
            {
                foreach (Material material in renderer.materials)
                {
                    material.SetVector("_ActivatorSphere", new Vector4(position.x, position.y, position.z, radius));
                }
            }
        }
    }
}
