/*
 * Particle trail attached to a ballistic debris unit: emission starts off, start size follows the
 * unit's scale, and when the failsafe flag is set the object destroys itself after deactivation.
 */
using System.Collections;
using UnityEngine;

[AddComponentMenu("")]
public class SSB_DebrisTrail : ParticleSystemRMFX
{
	public bool									selfDestructFailsafe;				// true when trail needs to deconstruct when not linked to a ParticleEffectGroupRMFX.

	protected SSB_BallisticDebrisUnit			owner;

	public override void OnAwake()
	{
		base.OnAwake();

		owner	= transform.parent.GetComponent<SSB_BallisticDebrisUnit>();
	}

	/// <summary>
	/// Units with zero or negative scale get no trail.
	/// </summary>
	protected override bool PreLaunchCheck()	{return(owner != null && owner.scale > 0.0f && base.PreLaunchCheck());}
	
	//-- Local Functions -----------------------------------------------------------
	protected override void InitParameters()
	{
		GetComponent<ParticleSystem>().enableEmission	= false;
	}
	
	//-- MonoBehaviour Functions -------------------------------------------------
	public override void OnStart()
	{
		base.OnStart();
		
		GetComponent<ParticleSystem>().startSize			= owner.scale;
	}

	public override void OnDeactivate()
	{
		base.OnDeactivate();

		if (selfDestructFailsafe)
		{
			// Waits the system's duration plus half a second so particles can fade out before the
			// object is destroyed.
			StartCoroutine(SelfDestructFailsafe(GetComponent<ParticleSystem>().duration + 0.5f));		// cleanup after we've died out...
		}
	}

	IEnumerator SelfDestructFailsafe(float delay)
	{
		yield return new WaitForSeconds(delay);
		Destroy(this.gameObject);
	}
}
