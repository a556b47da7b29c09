using UnityEngine;
using System.Collections;

[AddComponentMenu("")]	// Hides this script from the Add Component menu
public class DemoEffectLauncherRMFX : DemoActionRMFX {
	// Behavior adapter for launching effects in response to mouse clicks on buttons
	public NamedEffectRMFX launchThisEffect;	// RMFX Named Effect
	public string autoTargetTag = "NPC";		// Tag used to auto-target effects
	public string variantString = "";			// Variant to append to assembled effect name
	public bool sourceResponderRequired = true;	// If enabled, effects can only be launched on responders
	
	public GameObject effectSource = null;		// GameObject (with script) representing effect origin
	public GameObject effectTarget = null;		// GameObject (with script) to receive launch message
	public TargetingMethod targeting;	// Target resolution scheme
	public FreeTargetingParameters freeTargetingParameters;
	
	private GameObject liveEffectSource = null;	// Effect source used for the most recent launch
	private GameObject liveEffectTarget = null;	// Effect target used for the most recent launch
	private string fullEffectName;				// Name of effect key plus variants
	
	void Start () {
		if (launchThisEffect != null)
		{
			// fullEffectName stays null when no effect is assigned. "Fireball" with variant "Blue"
			// gives "Fireball Blue".
			fullEffectName = launchThisEffect.effectName;
			if ((variantString != null) && (variantString != "")) {
				fullEffectName += " " + variantString;	// Append variant
			}
		}
	}

	void Update () {
		// Start has already run by the first Update, so disabling here only stops the per-frame
		// callbacks.
		this.enabled = false;	// Prevent Update() from being called on each frame
	}
	
	public override void Launch () {
		// Called by demo interface manager when corresponding-numbered UI button is pressed.
		// For this particular launcher type, clicking on a UI button causes the script to place an effect.
		
		if (targeting == TargetingMethod.Use_Free_Target) {
			// Send a request to the rollover/selection manager to begin free-target placement mode
			RolloverSelectionManagerRMFX.BeginFreeTargeting (this.gameObject);
			// Free targeting skips tryPreLaunchTests here; the effect is instead created in
			// OnFreeTargetPlacement once the selection manager reports a placement.
			return;	// The rest of the function is deferred until later on
		}
		
		// Run targeting logic and assign targeting variables if applicable
		if (tryPreLaunchTests () == false) {
			// Failed pre-launch tests
			return;
		}
		
		// Instantiate the effect on the specified source & target objects
		NamedEffectRMFX liveInstance = (NamedEffectRMFX) Object.Instantiate(launchThisEffect);
		if (liveInstance == null)
		{
			Debug.LogWarning (this.GetType().Name + ": Named-effect \"" + launchThisEffect.effectName + "\" failed to instantiate. => " + this.name);
			RMFXCore.DisplayTextMessage ("Failed to launch <i>" + launchThisEffect.effectName + "</i>");
			return;
		}
		
		// Assign the full variant name, if required
		if (this.fullEffectName != liveInstance.effectName) {
			liveInstance.effectName = fullEffectName;
		}
			
		if (RMFXCore.DoNotHideEffects() == false) {
			// OR keeps any hide flags the instance already has.
			liveInstance.gameObject.hideFlags = liveInstance.gameObject.hideFlags | HideFlags.HideInHierarchy;
		}
			
		// Launch message based on effect
		liveInstance.effectSource = liveEffectSource;
		liveInstance.effectTarget = liveEffectTarget;
		
		if (liveEffectTarget == null) {
			RMFXCore.DisplayTextMessage ("Launched <i>" + liveInstance.effectName + "</i>");
		} else {
			RMFXCore.DisplayTextMessage ("Launched <i>" + liveInstance.effectName + "</i> targeting <i>" + liveEffectTarget.name + "</i>");
		}
	}
	
	void OnFreeTargetPlacement (RolloverSelectionManagerRMFX.OnFreeTargetPlacementArg arg) {
		// Called by rollover/selection manager after free-target placement is successfully completed.
		// Will only happen when this launcher is the last object to request free-targeting mode.
		// The arg packet provides transforms that describe the desired origin & rotation of the new effect.
		
		// Override transforms using the xforms dictated by this launcher
		Vector3 launchPosition = arg.anchor.position;
		Quaternion launchRotation = arg.anchor.rotation;
		
		launchPosition += arg.anchor.rotation * freeTargetingParameters.anchorOffset;	// Move in anchor space
		// A nonzero aimDirection replaces the anchor rotation entirely and rotationOffset is
		// ignored. The zero check also keeps a zero vector from being normalized into a look
		// direction.
		if (freeTargetingParameters.aimDirection.sqrMagnitude > 0) {
			// If aim direction is nonzero
			launchRotation.SetLookRotation(freeTargetingParameters.aimDirection.normalized);
		}
		else {
			// Treat the rotationOffset as a regular rotation offset
			launchRotation *= Quaternion.Euler(freeTargetingParameters.rotationOffset);
		}
		
		// Instantiate the effect on the specified source & target objects
		NamedEffectRMFX liveInstance = (NamedEffectRMFX) Object.Instantiate(
			launchThisEffect, launchPosition, launchRotation);
		
		if (liveInstance == null) {
			Debug.LogWarning (this.GetType().Name + ": Free targeting named-effect \"" +
				launchThisEffect.effectName + "\" failed to instantiate. => " + this.name);
			RMFXCore.DisplayTextMessage ("Failed to launch <i>" + launchThisEffect.effectName + "</i>");
			return;
		}
		
		if (RMFXCore.DoNotHideEffects() == false) {
			liveInstance.gameObject.hideFlags = liveInstance.gameObject.hideFlags | HideFlags.HideInHierarchy;
		}
		
		// Assign responder
		liveEffectSource = (this.effectSource == null) ? getDefaultEffectSource() : effectSource;
		liveInstance.effectSource = liveEffectSource;
		// The anchor object that was picked becomes the target.
		liveInstance.effectTarget = arg.anchor.gameObject;
		
		// Missiles are retargeted to a random tagged object instead of the anchor. If nothing
		// carries the tag, the target becomes null.
		if (liveInstance is MissileEffectRMFX) {
			GameObject newTarget = findRandomTargetWithTag(autoTargetTag);
			liveInstance.effectTarget = newTarget;
		}
	}
	
	IEnumerator Engage_Routine (float delay, MissileEffectRMFX missile) {
		// Temporary kludge: the demo needs a way to select a target for a missile after its been launched
		yield return new WaitForSeconds(delay);
		GameObject tempTarget = findRandomTargetWithTag(autoTargetTag);
		missile.SendMessage("OnMissileEngage", tempTarget, SendMessageOptions.DontRequireReceiver);
	}
	
	#region Effect launch logic
	
	bool tryPreLaunchTests () {
		// Tests involved with launching the effect
		
		// Can only happen if prefab is missing
		if (this.launchThisEffect == null) {
			Debug.LogWarning (this.GetType().Name + ": Launch failed, launchThisEffect is missing. => " + this.name);
			return false;
		}
		
		// Is responder accessible?
		liveEffectSource = (this.effectSource == null) ? getDefaultEffectSource() : effectSource;
		if (liveEffectSource == null) {
			Debug.LogWarning (this.GetType().Name + ": Launch failed, effectSource is missing. => " + this.name);
			return false;
		}
		
		// Does source object have a responder script?
		EffectResponderImplantRMFX sourceResponder = liveEffectSource.GetComponent<EffectResponderImplantRMFX>();
		// A missing responder only blocks the launch when sourceResponderRequired is set;
		// otherwise the responder checks below are skipped.
		if (sourceResponder == null && sourceResponderRequired) {
			Debug.LogWarning (this.GetType().Name + ": Launch failed, effectSource lacks an EffectResponderImplantRMFX component. => " + this.name);
			return false;
		}
		
		// Is there a matching responder?
		if (sourceResponder != null) {
			if (sourceResponder.HasMatchingEffectResponder (this.fullEffectName) == false) {
				// Fall back to vanilla prefab name
				this.fullEffectName = launchThisEffect.effectName;
				if (sourceResponder.HasMatchingEffectResponder (this.fullEffectName) == false) {
					// When a responder is not required, the launch continues with the plain name
					// even though no matching responder exists.
					if (sourceResponderRequired) {
						Debug.LogWarning (this.GetType().Name + ": Launch failed, effectSource lacks a matching responder for \"" + this.fullEffectName + "\". => " + this.name);
						RMFXCore.DisplayTextMessage ("Launch failed: effectSource lacks a matching responder for \"" + this.fullEffectName + "\".");
						return false;
					}
				}
			}
			
			// Is the sourceResponder busy with another effect?
			if (sourceResponder.InWarmupPhase () == true) {
				RMFXCore.DisplayTextMessage ("Launch failed: EffectSource is already launching another effect.");
				return false;
			}
		}
		
		// Decide how to assign a target
		switch (this.targeting) {
		case TargetingMethod.Target_Nothing:
			liveEffectTarget = null;
			break;
		case TargetingMethod.Target_Self:
			liveEffectTarget = liveEffectSource;
			if (liveEffectTarget == null) {
				RMFXCore.DisplayTextMessage ("Launch failed: effect requires a target but a null EffectSource cannot be used for self-targeting.");
				return false;	// Can't self-target because effectSource is null
			}
			break;
		case TargetingMethod.Use_Selected_Target:
			liveEffectTarget = getSelectedTarget ();
			if (liveEffectTarget == null) {
				RMFXCore.DisplayTextMessage ("Launch failed: effect requires a target but no target is currently selected.");
				return false;	// No target selected
			}
			break;
		case TargetingMethod.Use_Nearest_Target:
			// liveEffectSource is known to be non-null here because the source check above
			// returned false otherwise.
			liveEffectTarget = findNearestTargetWithTag (liveEffectSource.transform, autoTargetTag);
			if (liveEffectTarget == null) {
				RMFXCore.DisplayTextMessage ("Launch failed: effect requires a target but no target with tag \"" + autoTargetTag + "\" was found.");
				return false;	// Could not find a match
			}
			break;
		case TargetingMethod.Pick_Random_Target:
			liveEffectTarget = findRandomTargetWithTag (autoTargetTag);
			if (liveEffectTarget == null) {
				RMFXCore.DisplayTextMessage ("Launch failed: effect requires a target but no target with tag \"" + autoTargetTag + "\" was found.");
				return false;	// Could not find a match				
			}
			break;
		case TargetingMethod.Use_Specified_Target:
			liveEffectTarget = this.effectTarget;
			if (liveEffectTarget == null) {
				RMFXCore.DisplayTextMessage ("Launch failed: required target is missing.");
				return false;	// Specified target is missing
			}
			break;
		case TargetingMethod.Use_Free_Target:
			// This targeting method is executed elsewhere.
			// We never expect to get to this point in the function
			
		default:
			break;
		}
		
		// Passed all tests. Send effect request
		return true;
	}
	
	/// <summary>
	/// Searches the scene on every call and returns null when there is no manager or no avatar.
	/// </summary>
	GameObject getDefaultEffectSource () {
		// Returns the player avatar object found in demo interface manager
		DemoInterfaceManagerRMFX interfaceManager = UnityEngine.Object.
			FindObjectOfType(typeof(DemoInterfaceManagerRMFX)) as DemoInterfaceManagerRMFX;
		
		if (interfaceManager != null && interfaceManager.playerAvatar != null) {
			return interfaceManager.playerAvatar.gameObject;
		}
		
		return null;	// Failed to find player avatar in demo interface manager
	}
	
	GameObject getSelectedTarget () {
		// Returns the selected target from the rollover/selection mangager
		return RolloverSelectionManagerRMFX.GetSelectedObject ();
	}
	
	GameObject findNearestTargetWithTag (Transform src, string tag) {
		// Finds the closest gameobject with a given tag and returns its GameObject
		// May return null if a match is not found (i.e. effectTarget)
		Vector3 srcPos = src.position;
		// Unity returns only active objects for the tag.
		GameObject[] matchedTargets = GameObject.FindGameObjectsWithTag (tag);
		// Starting at infinity lets the first match always win. On equal distances the earlier
		// array entry is kept, and an empty array returns null.
		float minDistance = Mathf.Infinity;
		GameObject bestMatch = null;
		
		foreach (GameObject currentMatch in matchedTargets) {
			float distance = Vector3.Distance(srcPos, currentMatch.transform.position);
			if (distance < minDistance) {
				minDistance = distance;
				bestMatch = currentMatch;
			}
		}
		
		return bestMatch;
	}
	
	GameObject findRandomTargetWithTag (string tag) {
		// Returns a random GameObject with a given tag
		GameObject[] matchedTargets = GameObject.FindGameObjectsWithTag (tag);
		// Without this check Random.Range(0, 0) returns 0 and indexing the empty array would
		// throw.
		if (matchedTargets.Length == 0) {
			return null;
		}
		// With 3 matches the index is 0, 1 or 2.
		int randomIndex = Random.Range (0, matchedTargets.Length);	// Min inclusive, max exclusive
		return matchedTargets[randomIndex];
	}
	
	#endregion
	
	#region Template structures
	
	[System.Serializable]
	public class FreeTargetingParameters {
		public Vector3 anchorOffset = Vector3.zero;		// x,y,z offset from anchor along its own r,u,f axes
		/// <summary>
		/// Applied only when aimDirection is zero.
		/// </summary>
		public Vector3 rotationOffset = Vector3.zero;	// x,y,z angle (degrees) added to anchor rotation
		public Vector3 aimDirection = Vector3.zero;		// Nonzero=Omnidirectional effect will face in this direction, zero=omnidirectional effect will face anchor's forward
	}
	
	public enum TargetingMethod {
		Target_Nothing,		// No target is specified
		Target_Self,		// Infer target from effect source
		Use_Selected_Target,	// Use the object currently selected via the rollover/selection manager
		Use_Nearest_Target,	// Find an object with a certain tag that's closest to the effectSource
		Pick_Random_Target,	// Find a random object with a certain tag
		Use_Specified_Target,	// User has already assigned an effectTarget
		Use_Free_Target		// User will select a collision-anchor in the scene view
	}
	#endregion
}
