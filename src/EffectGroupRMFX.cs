using UnityEngine;

//  Base class for the custom code system.  Responsible for collective aggregation of spawned components.

[AddComponentMenu("ReadyMade FX/Misc/Effect Group")]
public class EffectGroupRMFX : MonoBehaviour, IEffectContainerRMFX
{
	/// <summary>
	/// Subclasses that manage their own lifetime set this to false in Start, after base.Start.
	/// </summary>
	protected bool autoDestroyWhenChildless = true;    //  (When 'true' it is purely automatic.  When false, management is delegated to thicker classes and manual destruction)

	[System.NonSerialized]
	public IEffectRootRMFX effectRoot;

	//  Can have 0...n level, because child effect groups can also be used like a barrage:
	[System.NonSerialized]
	public int groupIndex = 0;
	 
	//  PERFORMANCE OPTIMIZATION
	private int inactiveCount = 0;

	//  Multi-effect (e.g. Cast Selectron with <deselect> feature)
	[System.NonSerialized]
	public bool groupWillWait = false;

	//  ────────────────────────────────────────────────────────────────────────────────────
	virtual public bool StartEffectsInWaitState()
	{
		//  The base class implements the variable-based query, with
		//      this being primarily an API use instance
		return groupWillWait;
	}

	//  ────────────────────────────────────────────────────────────────────────────────────
	protected virtual void Awake()
	{
	}
	
	//  ────────────────────────────────────────────────────────────────────────────────────
	// 	TEMPLATE:         [AddComponentMenu("ReadyMade FX/Misc/Effect Group")]	=> "Effect Group"
	protected virtual void Start ()	//  v1.0.1
	{
		//  Pretabulation used in HasActiveChildEffects() method
		inactiveCount = 0;
		// Counted once in Start; children activated or deactivated later are not recounted, so the
		// count can go stale.
		foreach (Transform child in this.transform)
		{
			if (!child.gameObject.activeSelf)
			{
				inactiveCount++;
			}
		}
	}
	
	//  ────────────────────────────────────────────────────────────────────────────────────
	protected virtual void LateUpdate ()	// v1.0.1
	{
		//  This seems to be literally the minimum amount of fence posting that is needed by
		//      an effect group, which becomes a singleton manager for an effect instance in
		//      the event tracker (e.g. Selectron)
		//
		//      ...but there are other MANAGER patterns to consider, such as the Radar.
		//
		if (autoDestroyWhenChildless && !HasActiveChildEffects())
		{
			// Runs every LateUpdate, so the group is removed on the first frame its active-child
			// test fails.
			Destroy(this.gameObject);
		}
	}

	//  ────────────────────────────────────────────────────────────────────────────────────
	public virtual void OnInterruptEffect()	//  v1.0.6
	{
		//  NOTE: Typical subclass will override to forward message down to child effects,
		//  and then delay self-destruction based on duration of a completion effect.
	}
	 
	//  ────────────────────────────────────────────────────────────────────────────────────
	//  PURPOSE: Allow multiple effect groups to predictably end when declared to do so
	protected void EndContainerWaitState()
	{
		//  On sequencing level (magic, cast-animation and sound performance, visual phase ends until player signoff)
		//      ...releases display effect from wait state


		//  RELAY CONTINUE ACROSS ENTIRE EFECT SPEC:
		for (int i = 0; i < transform.childCount; i++)
		{
			// Only direct children are started here; deeper levels are reached through the
			// recursion below.
			TraverseAndCallOnContinue(transform.GetChild(i));
		}
	}

	//  ────────────────────────────────────────────────────────────────────────────────────
	//  PURPOSE:
	//      Continues any component on this gameObject, or a component on any child gameObject that implements
	//      IContinuableRMFX.
	//
	//      Usually (though not always), the child-components were collected by the EffectGroupRMFX.cs limb.
	public static void TraverseAndCallOnContinue(Transform root)
	{
		// Inactive branches are skipped entirely, including their descendants.
		if (!root.gameObject.activeInHierarchy)
		{
			//  Child code components who decline activation during their own activation or group multiplexing code need
			//      not be called
			return;
		}

		// EffectTimingRMFX is preferred; TechEffectOneShotRMFX is tried only when it is absent.
		IContinuableRMFX continuer = root.GetComponent<EffectTimingRMFX>();
		if (continuer == null)
		{
			continuer = root.GetComponent<TechEffectOneShotRMFX>();
		}

		// A node without either component also stops the descent, so continuable components below
		// it are never reached.
		if (continuer == null)
		{
			//  Nothing to continue down this branch...
			return;
		}

		//  Recurse to proceed continuation down the tree:
		if (!continuer.DoNotPropagateOnContinue())
		{
			for (int i = 0; i < root.childCount; i++)
			{
				TraverseAndCallOnContinue(root.GetChild(i));
			}
		}

		// Children are continued before their parent, so a parent never continues before its
		// subtree.
		continuer.OnContinue();
	}

	//  ────────────────────────────────────────────────────────────────────────────────────
	//  PURPOSE: Fence-post cap on processing work for effects that cull
	//      inactive components from effect prefab structure
	protected bool HasActiveChildEffects()
	{
		// Compares the total child count against the inactive count from Start; for example 5
		// children with 2 inactive gives true.
		return (transform.childCount > inactiveCount);
	}

	//  ────────────────────────────────────────────────────────────────────────────────────
	protected static void LogVerbose(string message)
	{
		RMFXCore.LogVerbose(message);
	}

	//  ────────────────────────────────────────────────────────────────────────────────────
	public void InitEffectGroupInstance(IEffectRootRMFX effectRoot, string name, bool hideInHierarchy)
	{
		this.effectRoot = effectRoot;
		if(name != null)
		{
			this.name = name;
		}

		// RMFXCore.DoNotHideEffects can override the request to hide in the hierarchy.
		if (hideInHierarchy && !RMFXCore.DoNotHideEffects())
		{
			gameObject.hideFlags |= HideFlags.HideInHierarchy;
		}

		if (effectRoot == null)
		{
			// Only a warning; the null root is still stored.
			Debug.LogWarning(GetType().Name + ": Effect-group initialized with null effectRoot. => " + name);
		}
	}
}
