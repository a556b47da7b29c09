using UnityEngine;
using System.Collections;						//	Used for IEnumerator, coroutine, StartCoroutine()											

[AddComponentMenu("ReadyMade FX/Selection/Basic Selectron")]
public class BasicSelectronRMFX : NamedEffectRMFX
{
	//
	//  These classes minimize maintenance effort while the structure for this effect matures:
	//
	[System.Serializable]
	public class SELE_Parameters
	{
		public bool planarZodiacs = false;
		//  runtime only...
		[System.NonSerialized]
		public BasicSelectronRMFX selectron = null;
		[System.NonSerialized]
		public Transform mountPoint = null;
		[System.NonSerialized]
		public Transform centerMountPoint = null;

		//  Scale multiplier applied to the SelectronGroupRMFX parameters in childEffects.mainPrefab, etc.
		public float globalScale = 1.0f;
		public bool projectorZodiacs = true;
		public bool sounds = true;
		public bool lights = true;
	}
	public SELE_Parameters effectParameters;
	//
	[System.Serializable]
	public class SELE_ChildEffects
	{
		public SelectronGroupRMFX mainPrefab;		//  Optional: If nothing set, nothing happens at selection beginning

		public SelectronGroupRMFX deselectPrefab;	//  Optional: Resonance, pulse effect, etc. to commemorate end of effect

		//  Efficiency hack: This causes children prefabs to not be visible in the hierarchy,
		//  because this geometry for this effect can be intractably dense in large instances.
		public bool hideChildEffects = false;
	}
	public SELE_ChildEffects childEffects;
	//
	//  Runtime-only data:
	//
	private EffectResponderImplantRMFX smartTarget = null;
	private SelectronGroupRMFX liveMainGroup = null;
	private SelectronGroupRMFX liveDeselectGroup = null;
	private string responderName = null;
	private Transform centerMountPoint = null;
	
	private bool didGroundConform = false;
	private bool groundConformed = false;
	private float groundHeight = 0.0f;
	private Vector3 groundNormal = Vector3.zero;
	private LayerMask walkable;

	//  ────────────────────────────────────────────────────────────────────────────────────
	protected override void Start()
	{
		//
		//  EffectGroupRMFX.Start() computes a count of inactive children, so be
		//      sure this is executed first before applied any changes in this method:
		//
		//  See: EffectGroupRMFX.cs
		//
		base.Start();

		//  This effect manages its own lifetime:
		autoDestroyWhenChildless = false;

		//
		//  Cover the scenario where the implant stuff indicated valid responder, but because 
		//  the effect has to wait for players turn, the target got deactivated in the mean time
		//  (or was invalidated by a script)
		//
		if (effectTarget == null)
		{
      // This can happen when the target was deactivated or invalidated while the effect waited for
      // its turn.
      Debug.LogWarning(this.GetType().Name + ": Required effectTarget is null. => " + this.name);
			Destroy(gameObject);
			return;
		}

		//  Use responder implant if possible:
		smartTarget = ResolveSmartTarget(out responderName);
		if (smartTarget != null)
		{
			// The responder may rewrite effectParameters before they are clamped and handed to
			// child groups.
			smartTarget.ModifyEffectParameters(responderName, effectParameters);

			//  Target substitution ALWAYS treated as the new overall target:
			if (mountPoint == null)
			{
				mountPoint = smartTarget.GetConstraintTransform(responderName, "Anchor");
			}

			if (centerMountPoint == null)
			{
				// May stay null; it is passed to child groups as is and nothing here falls back
				// for it.
				centerMountPoint = smartTarget.GetConstraintTransform(responderName, "CenterAnchor");
			}
		}

		//  Hard restriction on render detail allowances for target transform:
		SanitizeParameters();

		walkable = RMFXCore.GetWalkableLayerMask();

		//  Fall back to the target itself if no mount point was resolved:
		if (mountPoint == null)
		{
			// Only reached with no mount point yet; it must be set before OnContinueEffect, which
			// reads it.
			mountPoint = effectTarget.transform;
		}

		//  EFFECT RESPONDER IMPLANT STUFF:
		if (smartTarget != null)
		{
			//  This does not trigger callback chain until target has acted (RMFX plays in wait state):
			smartTarget.OnBeginEffect(responderName, effectTarget, gameObject);
		}
		else
		{
			// Begin bypasses SmartTargetResponder to let effect play out on its own:
			Invoke("OnContinueEffect", 0);
		}
	}
	
	//  ────────────────────────────────────────────────────────────────────────────────────
	//  Once per frame, after camera has rendered for that frame:
	void OnRenderObject()
	{
		// Clears the per-frame ground cache so the next frame probes again.
		didGroundConform = false;
	}

	//  ────────────────────────────────────────────────────────────────────────────────────
	//  SendMessage System Command Override
	//  Starts prefab deposition into world once turn looping begins
	public void OnContinueEffect()
	{
		StartCoroutine(Selection_Routine());
	}

	//  ────────────────────────────────────────────────────────────────────────────────────
	//  SendMessage System Command Override
	//  Forwards interruption of effect, plays a closure effect and then destroy effect group
	public override void OnInterruptEffect()
	{
		// Both checks are needed: ResolveSmartTarget leaves responderName null when the responder
		// rejects the effect.
		if (smartTarget != null && responderName != null)
		{
			smartTarget.OnEndEffect(responderName, gameObject);
		}

		if (liveMainGroup != null)
		{
			liveMainGroup.BroadcastMessage("OnInterruptEffect", SendMessageOptions.DontRequireReceiver);
		}

		// The deselect group is not parented to this object, so it outlives the Destroy below and
		// plays out on its own.
		if (childEffects.deselectPrefab != null)
		{
			//  PERSIST DESELECT EFFECT PAST SELE AND DESTROY (requiring no calls passed to liveDeselectGroup):

			//  Spawn custom selection prefab instance:
			liveDeselectGroup = Instantiate(childEffects.deselectPrefab, mountPoint.position, mountPoint.rotation);
			if (liveDeselectGroup != null)
			{
				liveDeselectGroup.InitEffectGroupInstance(this, "Selectron (deselect)", childEffects.hideChildEffects);   //    See: EffectGroupRMFX.cs
				liveDeselectGroup.SetParameters(effectParameters);
			}
		}

		Destroy(this.gameObject);


	}

	//  ────────────────────────────────────────────────────────────────────────────────────
	//  Prefab deposition into world
	IEnumerator Selection_Routine()
	{
		//  Move this effect to its mount point ( ...the main Selectron instance just serves as a container for the main selection group )
		transform.position = mountPoint.position;

		//  Supply runtime data to sub-effect creation routine:
		effectParameters.selectron = this;
		// These runtime fields must be filled before SetParameters copies them into the child
		// group.
		effectParameters.mountPoint = mountPoint;
		effectParameters.centerMountPoint = centerMountPoint;

		if (childEffects.mainPrefab != null)
		{
			//  Spawn custom selection prefab instance:
			liveMainGroup = Instantiate(childEffects.mainPrefab, mountPoint.position, mountPoint.rotation);
			if (liveMainGroup != null)
			{
				liveMainGroup.InitEffectGroupInstance(this, "Selectron (main)", childEffects.hideChildEffects);     //    See: EffectGroupRMFX.cs
				liveMainGroup.SetParameters(effectParameters);
			}
		}

		//  TECH: Introduce one frame of delay to allow subclasses to be constructed before following through with initialization:
		yield return null;

		//  TECH: Rely on coroutine for life-cycle control, because we're not guaranteed to get an Update() message
		//      every frame according to Unity reference manual:
		while (true)
		{
			//  TECH: Update effect availability...
			if (mountPoint == null)
			{                                       //  Main observer that causes group destructions
				// Losing the mount point ends the effect; the child groups see the same null and
				// destroy themselves.
				Destroy(this.gameObject);
				break;
			}
			else
			{
				//	Keep the effect engaged to the mountPoint, in case the mountPoint position
				//      changes each frame.
				transform.position = mountPoint.position;
			}

			//  This is merely a typical yield (not in initialization path),
			//      because Selectrons are perpetual:
			yield return null;
		}
	}

	//  ────────────────────────────────────────────────────────────────────────────────────
	//  PURPOSE: Allows multiple effect-groups to share a ground conformer at no wasted
	//      computation
	//
	public bool GetGroundConformedData(out float groundHeight_, out Vector3 groundNormal_)
	{
		// All callers in one frame share a single ground probe; the flag is cleared in
		// OnRenderObject.
		if (didGroundConform)
		{
			//  Cached answer already available for this frame...
			groundHeight_ = groundHeight;
			groundNormal_ = groundNormal;
			return groundConformed;
		}
		else
		{
			//  VALID AFTER RETURN: New answer (or probe result)
			didGroundConform = true;

			//  Going with 0.5m offset instead of 1m -- A touch quicker to ground and away from side of head

			groundConformed = mountPoint != null && RMFXCore.SampleGroundInRange(mountPoint.position, walkable, 0.5f, 0.5f, out groundHeight, out groundNormal);
			if (groundConformed)
			{
				//  Answer: Cache new floor elevation
				groundNormal_ = groundNormal;
				groundHeight_ = groundHeight;
				return true;
			}
			else
			{
				//  Failure: no mount point, or probing failed
				groundHeight_ = groundHeight = 0;
				groundNormal_ = groundNormal = Vector3.zero;
				return false;
			}
		}
	}

	//  ────────────────────────────────────────────────────────────────────────────────────
	EffectResponderImplantRMFX ResolveSmartTarget(out string responderName)
	{
		// Every exit sets responderName, as the out parameter requires.
		if (effectTarget == null)
		{
			responderName = null;
			return null;
		}

		EffectResponderImplantRMFX results = effectTarget.GetComponent<EffectResponderImplantRMFX>();
		if (results == null)
		{
			responderName = null;
			return null;
		}

		responderName = this.effectName;

		//  Some party has requested that the name be overridden...
		if (responderName != null && responderName != "Basic Selectron")
		{
			if (results.IsValidEffectResponder(responderName, effectTarget, gameObject))
			{
				return results;
			}
		}

		//  Otherwise... check in with preprogrammed name as a default :
		responderName = "Basic Selectron";
		if (results.IsValidEffectResponder(responderName, effectTarget, gameObject))
		{
			return results;
		}

		//  Responder rejects this effect:
		responderName = null;
		return null;
	}

	//  ────────────────────────────────────────────────────────────────────────────────────
	void SanitizeParameters()
	{
		// Clamps to 0.01 so zero or negative scales never reach child groups; for example -2
		// becomes 0.01.
		if (effectParameters.globalScale < 0.01f)
		{
			effectParameters.globalScale = 0.01f;
		}
	}
}
