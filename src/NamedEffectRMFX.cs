using UnityEngine;

public abstract class NamedEffectRMFX : EffectGroupRMFX, IEffectRootRMFX
{	//  v1.0.1	(useful generic point of access for minor generic features, such as sending "Pause" or "Unpause" signals or querying assignment to an effect source or target...)
	//
	//	    NOT: NEAR RUNTIME CONTROL PARAMETERS
	//
	//	Minimum required overrides:
	//		Awake()
	//		Start()
	//
	//	Useful overrides:
	//		PauseEffect()
	//		UnpauseEffect()
	//

	//**********************************************
	// parameters
	//**********************************************

	public GameObject effectSource = null;
	public GameObject effectTarget = null;
	[System.NonSerialized]
	public Transform mountPoint = null;

	//**********************************************
	// code
	//**********************************************

	public string effectName = "Unknown";

	protected override void Awake()
	{
		// Every named effect is its own root; overriding Awake without calling base leaves
		// effectRoot unset.
		effectRoot = this;
	}

	// these don't use sendmessage - there is a simpler interface for effect managers

	public virtual void PauseEffect()
	{
	}

	public virtual void UnpauseEffect()
	{
	}

	public virtual SwappableMaterialImplantRMFX[] GetSwappableMaterials(string actorString, string categoryString)
	{
		EffectResponderImplantRMFX responderImp = null;
		// An actor string other than these three cases selects no implant and returns null; a null
		// actorString throws.
		switch (actorString.ToLower())
		{
			case "default":
				// "default" prefers the target's implant and falls back to the source's.
				responderImp = (effectTarget != null) ? effectTarget.GetComponent<EffectResponderImplantRMFX>() : null;
				if (responderImp == null)
				{
					responderImp = (effectSource != null) ? effectSource.GetComponent<EffectResponderImplantRMFX>() : null;
				}
				break;

			case "target":
				responderImp = (effectTarget != null) ? effectTarget.GetComponent<EffectResponderImplantRMFX>() : null;
				break;

			case "source":
				responderImp = (effectSource != null) ? effectSource.GetComponent<EffectResponderImplantRMFX>() : null;
				break;
		}

		if (responderImp != null)
		{
			return responderImp.GetSwappableMaterials(effectName, categoryString);
		}
		else
		{
			return null;
		}
	}

	public virtual GameObject GetEffectTarget()
	{
		return effectTarget;
	}

	public virtual GameObject GetEffectSource()
	{
		return effectSource;
	}
}
