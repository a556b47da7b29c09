/*
 * Stands in for an effect on its target, acting as both effect root and container; the virtual
 * hooks by default accept every effect and supply no constraints or parameter changes.
 * BeginEffectResponse defers a SendMessage of OnContinueEffect to primaryEffect, while the end and
 * interrupt responses destroy this object after their protected delays, the interrupt first
 * forwarding OnInterruptEffect. Material and source queries defer to the live implant and to the
 * primary effect's NamedEffectRMFX.
 */
using UnityEngine;

[AddComponentMenu("ReadyMade FX/Misc/Effect Responder")]
public class EffectResponderRMFX : MonoBehaviour, IEffectRootRMFX, IEffectContainerRMFX
{
	//  Dynamically switch between effects by unique name:
	public string effectName = "Unknown";

	[System.NonSerialized]
	public GameObject primaryEffect = null;		//  Animation, etc.

	[System.NonSerialized]
	public GameObject primaryTarget = null;

	[System.NonSerialized]
	public EffectResponderImplantRMFX liveResponderImplant = null;

	/// <summary>
	/// Delays in seconds for the Destroy calls in EndEffectResponse and InterruptEffectResponse; at
	/// zero the object is destroyed at the end of the current frame.
	/// </summary>
	protected float endEffectDestroyDelay = 0.0f;
	protected float interruptEffectDestroyDelay = 0.0f;

	//**********************************************
	//  Script Channel (method hooks)
	//**********************************************

	protected virtual void Awake()
	{
	}

	protected virtual void Start()
	{
	}

	public virtual bool IsValidEffectResponder(EffectResponderImplantRMFX implant, GameObject target)
	{
		return true;
	}

	public virtual Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
	{
		return null;
	}

	public virtual UnityEngine.Object GetExtendedConstraintData(EffectResponderImplantRMFX implant, string constraintName)
	{
		return null;
	}


	public virtual bool ModifyEffectParameters(EffectResponderImplantRMFX implant, object paramObject)
	{
		return false;
	}

	public virtual bool SetMissileTransform(EffectResponderImplantRMFX implant, Transform missileTransform)
	{
		return false;
	}

	public virtual SwappableMaterialImplantRMFX[] GetSwappableMaterials(string categoryString)
	{
		if (liveResponderImplant != null)
		{
			return liveResponderImplant.GetSwappableMaterialsGeneric(categoryString);
		}
		else
		{
			return null;
		}
	}

	public virtual void BeginEffectResponse(EffectResponderImplantRMFX implant, GameObject target, GameObject effect)
	{
		// A zero-delay Invoke runs the callback later rather than inside this call, so
		// primaryEffect is messaged only after the caller has returned.
		Invoke("sendContinue_CALLBACK", 0);
	}

	void sendContinue_CALLBACK()
	{
		if (primaryEffect != null)
		{
			// DontRequireReceiver lets a primary effect with no OnContinueEffect handler pass
			// without error.
			primaryEffect.SendMessage("OnContinueEffect", SendMessageOptions.DontRequireReceiver);
		}
	}

	public virtual void EndEffectResponse(EffectResponderImplantRMFX implant)
	{
		Destroy(this.gameObject, endEffectDestroyDelay);                    // Destroy this as well...
	}

	public virtual void InterruptEffectResponse(EffectResponderImplantRMFX implant)
	{
		if (primaryEffect != null)
		{
			primaryEffect.SendMessage("OnInterruptEffect", SendMessageOptions.DontRequireReceiver);
		}

		Destroy(this.gameObject, interruptEffectDestroyDelay);                    // Destroy this as well...
	}

	//**********************************************
	//  Additional queries used by effects on a switch or probe for the target's implant
	//**********************************************

	public virtual SwappableMaterialImplantRMFX[] GetSwappableMaterials(string actorString, string categoryString)
	{
		// The actor string is ignored; the lookup uses only the category, through the live
		// implant.
		return GetSwappableMaterials(categoryString);
	}

	public virtual GameObject GetEffectTarget()
	{
		return primaryTarget;
	}

	public virtual GameObject GetEffectSource()
	{
		if (primaryEffect == null)
			return null;

		// A primary effect with no NamedEffectRMFX component yields no source.
		NamedEffectRMFX pEFx = primaryEffect.GetComponent<NamedEffectRMFX>();
		if (pEFx != null)
		{
			return pEFx.effectSource;
		}
		return null;
	}

	//  ────────────────────────────────────────────────────────────────────────────────────
	public virtual bool StartEffectsInWaitState()
	{
		return false;
	}
}
