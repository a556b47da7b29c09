/*
 * Starts a dematerialize on a target and holds its child fade effects in a wait state until
 * OnContinueEffect releases them. With a valid responder the effect is announced to it. Without
 * one, the effect continues on its own after a zero-delay Invoke.
 */
using System;
using UnityEngine;

[AddComponentMenu("")]
public class Dematerialize : NamedEffectRMFX
{
	[Serializable]
	public class DMTZ_Parameters
	{
		/// <summary>
		/// Read by the child fade effect, where 0 or less keeps the prefab duration.
		/// </summary>
		public float duration;

		/// <summary>
		/// An empty or null value keeps each material's own setting.
		/// </summary>
		public string flavorString;

		public string shaderProperty;
	}

	public DMTZ_Parameters effectParameters;

	private EffectResponderImplantRMFX smartTarget;

	protected override void Awake()
	{
		base.Awake();
		// Without this the group would not wait for OnContinueEffect.
		groupWillWait = true;
	}

	protected override void Start()
	{
		base.Start();
		if (effectTarget == null)
		{
			Debug.LogWarning(GetType().Name + ": Required effectTarget is missing. => " + base.name);
			UnityEngine.Object.Destroy(base.gameObject);
			return;
		}
		smartTarget = ResolveEffectTarget();
		if (smartTarget != null)
		{
			smartTarget.OnBeginEffect(effectName, effectTarget, base.gameObject);
		}
		else
		{
			// The deferred call lets the wait state start before it is released.
			Invoke("OnContinueEffect", 0f);
		}
	}

	public void OnContinueEffect()
	{
		EndContainerWaitState();
	}

	private EffectResponderImplantRMFX ResolveEffectTarget()
	{
		// A responder that rejects this effect is treated like having none, and the effect
		// continues without it.
		EffectResponderImplantRMFX responder = (effectTarget != null) ? effectTarget.GetComponent<EffectResponderImplantRMFX>() : null;
		if (responder == null)
		{
			return null;
		}
		if (responder.IsValidEffectResponder(effectName, effectTarget, base.gameObject))
		{
			responder.ModifyEffectParameters(effectName, effectParameters);
			return responder;
		}
		return null;
	}
}
