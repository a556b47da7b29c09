using UnityEngine;

/// <summary>
/// A simple ragdoll mechanism that can be triggered, so that our effect response mechanism
/// can collapse animated running characters into ragdolls. The animated character is
/// destroyed and a corpse dummy is spawned in its place with the same pose, which is
/// then destroyed after a delay, optionally along with a corpse disposal effect.
/// </summary>
[AddComponentMenu("ReadyMade FX/Implants/Ragdoll Implant")]
public class RagdollImplantRMFX : MonoBehaviour
{
    /// <summary>
    /// This lies at the root of the corpse hierarchy, which would need to match
    /// the animation rig with all internal actors named the same as the transform
    /// hierarchy of the ACTIVE character...
    /// </summary>
    public Transform corpseDummy;

    /// <summary>
    /// This is an optional element that can supply a means of spawning a disintegration/portal
    /// like exit effect as the character expires (AKA corpse disposal fx)...
    /// </summary>
    public NamedEffectRMFX corpseDisposeFX;

    /// <summary>
    /// This describes the amount of time that the corps will persist after-the-fact of character death...
    /// </summary>
    public float destructionDelay = 5.0f;

    /// <summary>
    /// Use this method to swap out the ACTIVE character model for its corpse and initiate all deletions and any
    /// disposal FX that may be defined to completely disintegrate the remains of the character after a
    /// parameterized delay. Primarily performs transform swaps...
    /// </summary>
    public Transform SwapToRagdollAndDie()
    {
        // Destroy is deferred until the end of the frame, so this transform can still be read
        // below.
        Destroy(gameObject);
        if (corpseDummy == null)
            return null;

        //  Instantiate initiates the ragdoll with all local particle effects and characteristics encoded within.
        Transform swapInstance = Instantiate(corpseDummy, transform.position, transform.rotation) as Transform;

        //  Instantiating the corpse-effect to begin its physics lifecycle, but we still need to copy over the
        //  state of the animation rig's dummy so that we don't drop any pose when switching from visible to logical characters...
        CopyHierarchyPose(transform, swapInstance);

        //  And begin corpse destruction upon the specified delay...
        attach_fadeaway(swapInstance.gameObject, destructionDelay);

        return swapInstance;
    }

    private void attach_fadeaway(GameObject fadingObject, float delay)
    {

        //  Begin corpse deletion in the specified number of seconds, so it has plenty of time to ragdoll around...
        Destroy(fadingObject, delay);

        //  Additionally, if we've configured a corpse disposal FX hook, we instantiate that, spawning the disintegration FX from this point...
        if (corpseDisposeFX != null)
        {
            //  Establish instance, then...
            NamedEffectRMFX fallbackInstance = Instantiate(corpseDisposeFX) as NamedEffectRMFX;

            //  Parametrize prefab, to eliminate singleton requirements...
            if (fallbackInstance != null)
            {
                // The disposal effect targets the corpse instance, not the destroyed character.
                fallbackInstance.effectSource = null; // Not needed here
                fallbackInstance.effectTarget = fadingObject;
            }
        }
    }
    /// <summary>
    /// Copies the pose from the animation rig right to the corpse dummy when switching from
    /// an animated character to a ragdoll. Implemented as a recursive call with children.
    /// </summary>
    /// <param name="from">Animation rig rigid transform hierarchy branch to copy.</param>
    /// <param name="to">Corpse dummy rigid transform hierarchy branch to recieve copy.</param>
    private static void CopyHierarchyPose(Transform from, Transform to)
    {
        // World position and rotation are copied, so differences in parent scale or offset do not
        // move bones.
        to.position = from.position;
        to.rotation = from.rotation;

        //  Walk through corpse dummy and copy the matching children of the animation rig...
        foreach (Transform nextChild in to)
        {
            //  Simple exclusion condition, which skips over the skinned mesh/rigged character onto any children...
            if (nextChild.name != "character")
            {
				// Find only searches direct children, so both hierarchies must share names at each
				// level; unmatched branches keep their prefab pose.
				Transform animationRigChild = from.Find(nextChild.name);
				if (animationRigChild != null)
				{
					CopyHierarchyPose(animationRigChild, nextChild);
				}
			}
        }
    }
}
