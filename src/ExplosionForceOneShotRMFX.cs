/*
 * After a delay, pushes non-trigger colliders on the forceable layers within a radius away from
 * this object once, leaving out any collider on excludedObject, then destroys the object. Each
 * collider goes to its forceable implant component if it has one, otherwise to a non-kinematic
 * rigidbody.
 */
using System.Collections;
using UnityEngine;

[AddComponentMenu("ReadyMade FX/Tech Effects/Explosion Force (oneshot)")]
public class ExplosionForceOneShotRMFX : TechEffectOneShotRMFX
{
	public float delay = 0.0f;
	public float radius = 2.0f;
	public float power = 50.0f;
	public float upwardsForce = 10.0f;
	protected float scaleForce = 1.0f;
	protected bool autoDestroy = true;

	public LayerMask forceable;

	protected GameObject excludedObject = null;

	public override void OnContinue()
	{
		OnStartBase();

		if (this.forceable == 0)
		{
			// An empty mask falls back to the one RMFXCore supplies.
			this.forceable = RMFXCore.GetForceableLayerMask();
		}

		StartCoroutine(Delay_Routine());
	}

	IEnumerator Delay_Routine()
	{
		yield return new WaitForSeconds(this.delay);

		OnActivate();

		if (this.autoDestroy)
		{
			Destroy(this.gameObject);
		}
	}

	public override void OnActivate()
	{

		Collider[] colliders = Physics.OverlapSphere(transform.position, radius, ( int ) forceable);

		if (excludedObject != null)
		{
			int excluded = excludedObject.GetInstanceID();
			for (int i = 0; i < colliders.Length; ++i)
			{
				if (colliders[i].isTrigger
					|| excluded == colliders[i].gameObject.GetInstanceID())
				{
					// Filtered entries are nulled rather than removed so the final loop can simply
					// skip them.
					colliders[i] = null;
				}
			}
		}
		else
		{
			for (int i = 0; i < colliders.Length; ++i)
			{
				if (colliders[i].isTrigger)
				{
					colliders[i] = null;
				}
			}
		}

		for (int i = 0; i < colliders.Length; ++i)
		{
			if (colliders[i] != null)
			{
				ApplyForce(colliders[i]);
			}
		}
	}

	virtual protected void ApplyForce(Collider collider)
	{
		var forceable = collider.GetComponent<ForceableObjectImplantBaseRMFX>();
		if (forceable != null)
		{
			// scaleForce multiplies power, radius and upward lift alike; e.g. scale 2 turns the
			// defaults into power 100, radius 4 and lift 20.
			forceable.AddExplosionForce(this.scaleForce * this.power, this.transform.position,
				this.scaleForce * this.radius, this.scaleForce * this.upwardsForce, ForceMode.Impulse);
		}
		else if (collider.GetComponent<Rigidbody>() != null
			&& !collider.GetComponent<Rigidbody>().isKinematic)
		{
			collider.GetComponent<Rigidbody>().AddExplosionForce(this.scaleForce * this.power, transform.position,
				this.scaleForce * this.radius, this.scaleForce * this.upwardsForce, ForceMode.Impulse);
		}
	}
}
