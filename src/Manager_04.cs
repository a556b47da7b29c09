using UnityEngine;
using VacuumShaders.Fragmentum;

public class Manager_04 : MonoBehaviour
{
    public Transform activator;
    public float radius = 1f;
    public FragmentumController[] fragmentumObjects;
    // Start is called before the first frame update
    void Start()
    {
        // Replaces any inspector list with every active controller in the scene at start;
        // controllers created later are not updated.
        fragmentumObjects = GameObject.FindObjectsOfType<FragmentumController>();

    }

    // Update is called once per frame
    void Update()
    {
        Vector4 activatorVector4 = activator.position;
        activatorVector4.w = radius;
        for (int i = 0; i < fragmentumObjects.Length; ++i)
        {
            fragmentumObjects[i].UpdateActivatorSphere(activator.position, radius);
        }

    }
}
