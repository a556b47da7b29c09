/*
 * Spawns an impact effect at a contact point: a derived class chooses the effect prefab through
 * GetEjectaEffect, and SpawnEjectaEffect instantiates it, turns it so its up axis follows the
 * surface normal, and names and initializes it with this component as its effect root. By default
 * the root offers no swappable materials and no target, and reports its own game object as the
 * source.
 */
using UnityEngine;

/// <summary>
/// Used to describe the EjectaImplantRMFX for base classes so that collisions can be resolved with respect to multiple implants...
/// </summary>
public abstract class EjectaImplantBaseRMFX : MonoBehaviour, IEffectRootRMFX
{
    public string ejectaNamePrefix = "";
    public bool hideEjectaEffects = true;

    public abstract EffectGroupRMFX GetEjectaEffect (Vector3 position, Vector3 normal, Vector3 impactVelocity, GameObject otherObject);

    public bool SpawnEjectaEffect (Vector3 position, Vector3 normal, Vector3 impactVelocity, GameObject otherObject)
    {
        EffectGroupRMFX ejectaEffect = GetEjectaEffect (position, normal, impactVelocity, otherObject);
        if (ejectaEffect == null)
            return false;

        // A normal equal to Vector3.up gives the identity rotation.
        Quaternion ejectRotation = Quaternion.FromToRotation (Vector3.up, normal);
        EffectGroupRMFX ejectaInstance = Instantiate (ejectaEffect, position, ejectRotation);

        if (ejectaInstance != null)
        {
            // A null or empty prefix gives "Unknown (ejecta)"; a prefix of "Rock" gives "Rock
            // (ejecta)".
            if (string.IsNullOrEmpty (ejectaNamePrefix))
                ejectaInstance.InitEffectGroupInstance (this, "Unknown (ejecta)", hideEjectaEffects);
            else
                ejectaInstance.InitEffectGroupInstance (this, ejectaNamePrefix + " (ejecta)", hideEjectaEffects);
        }

        // False when no effect was chosen or instantiation returned null.
        return ejectaInstance != null;
    }

    public virtual SwappableMaterialImplantRMFX[] GetSwappableMaterials (string actorString, string categoryString)
    {
        return null;
    }

    public virtual GameObject GetEffectTarget ()
    {
        return null;
    }

    public virtual GameObject GetEffectSource ()
    {
        return gameObject;
    }
}
