/*
 * Runs a burning effect on a target for a set time, keeping it on the target's body anchor. It
 * makes the group wait until OnContinueEffect is called, then follows the anchor until the time
 * runs out, the anchor is lost, or no children remain. At the end it tells the responder and its
 * children to stop, and destroys itself once the children are gone. A LateUpdate delegate holds
 * the current state.
 */
using System;
using UnityEngine;

[AddComponentMenu("")]
public class BurningFallout : NamedEffectRMFX
{
	[Serializable]
	public class BFO_Parameters
	{
		public float flamesDuration = 3f;
	}

	private delegate void UpdateDelegate();

	public BFO_Parameters effectParameters;

	private float startTime;

	private string responderName;

	private UpdateDelegate updateDelegate;

	protected override void Awake()
	{
		base.Awake();
		// Holds the group in its wait state until OnContinueEffect calls EndContainerWaitState.
		groupWillWait = true;
	}

	protected override void Start()
	{
		base.Start();
		EffectResponderImplantRMFX effectResponderImplantRMFX = ResolveSpellTarget();
		if (effectResponderImplantRMFX == null)
		{
			UnityEngine.Object.Destroy(base.gameObject);
			// Destroy happens at the end of the frame, so LateUpdate can still run. A do-nothing
			// delegate keeps that call from using a null delegate.
			updateDelegate = Update_DoNothing;
			return;
		}
		effectResponderImplantRMFX.OnBeginEffect(responderName, effectTarget, base.gameObject);
		// The clock starts here and not at continue, so time spent waiting counts against
		// flamesDuration.
		startTime = Time.time;
		if (mountPoint != null)
		{
			base.transform.position = mountPoint.position;
		}
		// Keeps a state set before this point, such as Active from an early continue.
		if (updateDelegate == null)
		{
			updateDelegate = Update_WaitForContinue;
		}
	}

	protected override void LateUpdate()
	{
		updateDelegate();
	}

	public void OnContinueEffect()
	{
		EndContainerWaitState();
		updateDelegate = Update_Active;
	}

	private void Update_DoNothing()
	{
	}

	private void Update_WaitForContinue()
	{
	}

	private void Update_Active()
	{
		// For example, with startTime 10 and a duration of 3, it ends at the first frame after
		// time 13.
		if (base.transform.childCount == 0 || mountPoint == null || Time.time - startTime > effectParameters.flamesDuration)
		{
			EffectResponderImplantRMFX effectResponderImplantRMFX = null;
			if (effectTarget != null)
			{
				effectResponderImplantRMFX = effectTarget.GetComponent<EffectResponderImplantRMFX>();
			}
			// Ends the effect under the same responder name it began with, which may be the
			// fallback name.
			if (effectResponderImplantRMFX != null && responderName != null)
			{
				effectResponderImplantRMFX.OnEndEffect(responderName, base.gameObject);
			}
			// Children are asked to stop, and this object is kept until they have removed
			// themselves.
			BroadcastMessage("OnStopEffect");
			updateDelegate = Update_Postroll;
		}
		else
		{
			base.transform.position = mountPoint.position;
		}
	}

	private void Update_Postroll()
	{
		if (base.transform.childCount == 0)
		{
			UnityEngine.Object.Destroy(base.gameObject);
		}
	}

	/// <summary>
	/// Tries this effect's own name first, then the "Basic Character" responder. If both are
	/// rejected, responderName is left null. An anchor set in advance is kept; if there is none,
	/// the body anchor is used, then the general anchor.
	/// </summary>
	private EffectResponderImplantRMFX ResolveSpellTarget()
	{
		EffectResponderImplantRMFX effectResponderImplantRMFX = null;
		if (effectTarget != null)
		{
			effectResponderImplantRMFX = effectTarget.GetComponent<EffectResponderImplantRMFX>();
		}
		if (effectResponderImplantRMFX == null)
		{
			return null;
		}
		responderName = effectName;
		if (!effectResponderImplantRMFX.IsValidEffectResponder(responderName, effectTarget, base.gameObject))
		{
			responderName = "Basic Character";
			if (!effectResponderImplantRMFX.IsValidEffectResponder(responderName, effectTarget, base.gameObject))
			{
				responderName = null;
				return null;
			}
		}
		effectResponderImplantRMFX.ModifyEffectParameters(responderName, effectParameters);
		if (mountPoint == null)
		{
			mountPoint = effectResponderImplantRMFX.GetConstraintTransform(responderName, "Mid Body Anchor");
			if (mountPoint == null)
			{
				mountPoint = effectResponderImplantRMFX.GetConstraintTransform(responderName, "Anchor");
			}
		}
		return effectResponderImplantRMFX;
	}
}
