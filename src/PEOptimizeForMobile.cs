using UnityEngine;


/// <summary>
/// Simple component to separate number of particles for particle playground
/// in play time. If you have many Playground instances, than just put 
/// this component below each instance. If you need to control this process
/// than you can simple create drived class from this component
/// and post it instead of this component
/// </summary>
public class PEOptimizeForMobile : MonoBehaviour
{
    /// <summary>
    /// Property marks if need to find particle playground component on the object
    /// where this component is piggy backed on
    /// It search PlaygroundParticlesC component by default. If something differend is needed - than just
    /// post your playground component in slot below this property
    /// </summary>
    public bool findParticlePlaygrounds = true;

    /// <summary>
    /// simple constant denominator of the particle count. this value is used to divide
    /// number of particles to a device
    /// </summary>
    public float particleCountDivider = 2;

    /// <summary>
    /// If you want manually to control Playground in scene than just post particle playground here.
    /// When it is set, findParticlePlaygrounds property does not search for another one
    /// </summary>
    public ParticlePlayground.PlaygroundParticlesC playground;

    void Start()
    {

        // check if need to find component
        if (findParticlePlaygrounds && playground == null)
        {
            // get playground component
            playground = GetComponent<ParticlePlayground.PlaygroundParticlesC>();

            // The search runs only once; a later Start on this instance will not search again.
            findParticlePlaygrounds = false;
        }

        // check if finally we have playground component to optimize
        if (playground != null)
        {
            // update number of the particles just once 
            playground.particleCount = (int)((float)(playground.particleCount) / particleCountDivider);
        }
    }
}
