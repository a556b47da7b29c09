using UnityEngine;

/// <summary>
/// The special effect implant used with items which spawn ejecta on collision, either from
/// their own ejecta implant or from the ejecta implant of the object they collide with.
/// </summary>
[AddComponentMenu("ReadyMade FX/Implants/Meteorite Implant (ejecta)")]
public class MeteoriteImplantRMFX : MonoBehaviour
{
    //-------------------  Unity Methods  -------------------------//

    void OnCollisionEnter(Collision hit)
    {
        EjectaImplantBaseRMFX myEjectaImplant = gameObject.GetComponent<EjectaImplantBaseRMFX>();
        EjectaImplantBaseRMFX otherEjectaImplant = hit.gameObject.GetComponent<EjectaImplantBaseRMFX>();

        if (myEjectaImplant == null && otherEjectaImplant == null)
            return;

        //  Determine contact point and normal by averaging the collision and contact data...
        Vector3 contactPoint = Vector3.zero;
        Vector3 contactNormal = Vector3.zero;

        //  Gather up all contact points and normals...
        for (int i = 0; i < hit.contacts.Length; ++i)
        {
            // Point and normal are summed so they can be averaged below. A collision with no
            // contacts divides by zero.
            contactPoint += hit.contacts[i].point;
            contactNormal += hit.contacts[i].normal;
        }

        //  Compute an average position and normal, which we'll pass to the ejecta collision
        contactPoint /= hit.contacts.Length;
        contactNormal /= hit.contacts.Length;

        // Each side spawns its own ejecta and is passed the other object as the one it hit.
        if (myEjectaImplant != null)
            myEjectaImplant.SpawnEjectaEffect(contactPoint, contactNormal, hit.relativeVelocity, hit.gameObject);
        if (otherEjectaImplant != null)
            otherEjectaImplant.SpawnEjectaEffect(contactPoint, contactNormal, hit.relativeVelocity, this.gameObject);
    }
}
