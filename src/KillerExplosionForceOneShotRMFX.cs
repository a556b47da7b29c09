/*
 * One-shot effect that waits for an optional delay, then pushes rigidbodies inside a sphere with
 * an explosion impulse and turns any hit ragdoll implant into a dead ragdoll before pushing its
 * parts. OnContinue runs the base start checks, fills in a default layer mask and starts the delay
 * coroutine. That coroutine calls OnActivate and then destroys the object.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;


[AddComponentMenu("ReadyMade FX/Tech Effects/Killer Explosion Force (oneshot)")]
public class KillerExplosionForceOneShotRMFX : TechEffectOneShotRMFX
{
	public float radius = 2.0f;
	public float power = 50.0f;
	public float upwardsForce = 10.0f;
	public float delay = 0.0f;
	public LayerMask forceable;

	protected bool autoDestroy = true;

	public override void OnContinue()
	{
		OnStartBase();

		// A zero mask (Nothing) counts as unset and is replaced by the core's forceable layers.
		if (forceable == 0)
			forceable = RMFXCore.GetForceableLayerMask();

		StartCoroutine(Delay_Routine());
	}

	public override void OnActivate()
	{
		// determine ragdolls that will lose RigidBody.isKinematic property
		List<Transform> ragdolls = new List<Transform>();
		Vector3 explosionPosition = transform.position;

		// activate ragdolls
		Collider[] colliders = Physics.OverlapSphere(explosionPosition, radius, forceable);
		// Trigger colliders are skipped. For a ragdoll hit, only its root is collected here, and
		// its parts are pushed in the second pass rather than through this collider.
		foreach (Collider hit in colliders)
			if (!hit.isTrigger)
			{
				RagdollImplantRMFX ragdoll = hit.GetComponent<RagdollImplantRMFX>();
				if (ragdoll != null)
				{
					Transform ragdollRoot = ragdoll.SwapToRagdollAndDie();
					ragdolls.Add(ragdollRoot);
					continue;
				}
				// Kinematic bodies do not respond to forces, so only dynamic ones get the impulse.
				if (hit.GetComponent<Rigidbody>() != null)
					if (!hit.GetComponent<Rigidbody>().isKinematic)      
						hit.GetComponent<Rigidbody>().AddExplosionForce(power, explosionPosition, radius, upwardsForce, ForceMode.Impulse);

				continue;
			}
					   
        // apply forces to all parts of the new ragdoll
		for (int i = 0; i < ragdolls.Count; i++)
		{
			// Every collider under each ragdoll root is revisited, including parts the sphere did
			// not overlap, and each dynamic part gets the same explosion parameters.
			Collider[] childColliders = ragdolls[i].GetComponentsInChildren<Collider>();            
			foreach (Collider childHit in childColliders)
			{                
				Rigidbody childRB = childHit.GetComponent<Rigidbody>();
				if (childRB != null)
					if (!childRB.isKinematic)
						childRB.AddExplosionForce(power, explosionPosition, radius, upwardsForce, ForceMode.Impulse);
			}
		}
	}

	private IEnumerator Delay_Routine()
	{
		yield return new WaitForSeconds(delay);

		OnActivate();

		// autoDestroy defaults to true; a subclass can clear it to keep the object after the
		// blast.
		if (autoDestroy)
			Destroy(gameObject);
	}
}
