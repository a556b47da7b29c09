/*
 * Base for effect components that a container drives through a fixed lifecycle. OnAwake checks
 * that a timing component is attached. OnStartBase repeats that check and then runs
 * PreLaunchCheck, InitParameters and OnStart, removing the object if any check fails.
 * WaitForContinue resolves the effect root once, by walking up to the nearest group, responder or
 * one-shot block, and reports whether that owner starts effects waiting. timing is read-only to
 * outside code, while _timing is internal so it can be set from within the assembly.
 */
using UnityEngine;


public abstract class TechEffectRMFX : MonoBehaviour
{
	protected TechEffectRMFX() : base() { }


	// base processing

	public virtual bool WaitForContinue()
	{
		// effectRoot and waitForContinue are only meaningful after this call has resolved them.
		ResolveEffectRoot();

		return waitForContinue;
	}

	public virtual void OnAwake()                   // <<= Awake()
	{
		if (timing == null)
		{
			Debug.LogWarning(GetType().Name + ": Required effect-timing component is missing. => " + name);
			Destroy(gameObject);
			return;
		}
	}

	public virtual void OnStart()   { }
	public virtual void OnActivate() { }

	
	public virtual void OnDeactivate()      { }
	public virtual void OnInterruptEffect() { }
	public virtual void OnStopEffect()      { }


	// derivate processing
	public virtual void OnStartBase()
	{
		if (timing == null)
		{
			Debug.LogWarning(GetType().Name + ": Required effect-timing component is missing. => " + name);
			Destroy(gameObject);
			return;
		}

		// PreLaunchCheck runs before InitParameters, so InitParameters can rely on whatever the
		// check verified.
		if (!PreLaunchCheck())			
		{
			Destroy(gameObject);
			return;
		}

		InitParameters();

		OnStart();
	}

	public virtual void OnPreroll() { }
	public virtual void OnUpdate() { }             // <= LateUpdate()
	public virtual void OnPostroll() { }


	// utility
	protected virtual bool PreLaunchCheck() { return true; }
	protected virtual void InitParameters() { }

	protected void ResolveEffectRoot()
	{
		// Runs at most once; the flag is set before the search, so a failed search is not retried.
		if(effectRootResolved)
			return;

		effectRootResolved = true;

		// assisty in the chain of responsibility 
		IEffectContainerRMFX owner = null;
		// Each ancestor is tested, nearest first, for the three container kinds in this order, and
		// the first match ends the search.
		for (Transform parent = transform.parent; parent != null; parent = parent.parent)
		{
			owner = parent.GetComponent<EffectGroupRMFX>();
			if (owner != null)
				break;
			owner = parent.GetComponent<EffectResponderRMFX>();
			if (owner != null)
				break;
			owner = parent.GetComponent<EffectBlockOneShotRMFX>();
			if (owner != null)
				break;
		}
		// With no container above it, the effect has no root and removes itself.
		if (owner == null) // EffectGroupRMFX, EffectResponderRMFX, EffectBlockOneShotRMFX
		{
			Debug.LogError(GetType().Name + ": Required IEffectContainerRMFX owner is missing. => " + name);
			Destroy(gameObject);
			return;
		}

		// An owner that is also a NamedEffectRMFX becomes the root itself; this is tested before
		// the group case.
		NamedEffectRMFX namedEffectRMFX = owner as NamedEffectRMFX;
		if(namedEffectRMFX != null)
		{
			effectRoot = namedEffectRMFX;
			waitForContinue = namedEffectRMFX.StartEffectsInWaitState();
			return;
		}

		// A group passes on its own effectRoot rather than acting as the root.
		EffectGroupRMFX effectGroupRMFX = owner as EffectGroupRMFX;
		if (effectGroupRMFX != null)
		{
			effectRoot = effectGroupRMFX.effectRoot;
			waitForContinue = effectGroupRMFX.StartEffectsInWaitState();
			return;
		}

		EffectResponderRMFX effectResponderRMFX = owner as EffectResponderRMFX;
		if(effectResponderRMFX != null)
		{
			effectRoot = effectResponderRMFX;
			waitForContinue = effectResponderRMFX.StartEffectsInWaitState();
			return;
		}

		EffectBlockOneShotRMFX effectBlockOneShotRMFX = owner as EffectBlockOneShotRMFX;
		// The one-shot block resolves its own root first, so nested blocks resolve up the chain
		// one level at a time.
		if(effectBlockOneShotRMFX != null)
		{
			effectBlockOneShotRMFX.ResolveEffectRoot();
			effectRoot = effectBlockOneShotRMFX.effectRoot;
			waitForContinue = effectBlockOneShotRMFX.StartEffectsInWaitState();
			return;
		}

		// Reached only when the owner matched none of the casts above.
		Debug.LogWarning(GetType().Name + ": Tech-effect's effectRoot is null. => " + name);
		effectRoot = null;
		waitForContinue = false;
		return;
	}

	protected static void LogVerbose(string message)
	{
		RMFXCore.LogVerbose(message);
	}

	protected IEffectRootRMFX effectRoot;
	protected bool waitForContinue;
	protected bool effectRootResolved;

	internal EffectTimingRMFX _timing;
	/// <summary>
	/// Read-only view of _timing, which OnAwake and OnStartBase require to be set.
	/// </summary>
	public EffectTimingRMFX timing
	{
		get { return _timing; }
	}
}
