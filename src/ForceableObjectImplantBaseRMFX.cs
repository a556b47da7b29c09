using UnityEngine;

/// <summary>
/// Used to describe the ForceableObjectImplantRMFX for base classes in the library, so that control can be shifted between
/// the scripted objects ragdoll as a stand-in for logical control of an animated character...
/// </summary>
public abstract class ForceableObjectImplantBaseRMFX : MonoBehaviour
{
    /// <summary>
    /// Applies explicit force to the GameObject's <code>Rigidbody</code>...
    /// </summary>
    /// <param name="power">Power.</param>
    /// <param name="position">Position.</param>
    /// <param name="radius">Radius.</param>
    /// <param name="upwardsMod">Upwards mod.</param>
    /// <param name="mode">Mode.</param>
    public abstract void AddExplosionForce (float power, Vector3 position, float radius, float upwardsMod, ForceMode mode);

    /// <summary>
    /// Restores logical control of the object.
    /// </summary>
    public abstract void RestoreControl ();
}
