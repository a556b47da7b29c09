/*
 * Tracks mouse rollover and click selection of objects carrying SelectableObjectImplantRMFX, and
 * runs a free-targeting mode in which an anchor follows the cursor until clicked. Static wrappers
 * forward to the instance that Awake stores in singleton, so a component in the scene must have
 * woken before they are called. Rollover is set from outside through SetRolloverObject and
 * ClearRolloverObject. Update turns a mouse press into a pending object, and a release within half
 * a second into the selection, which gets a selectron effect. In free-targeting mode the cursor is
 * raycast each frame, and a click sends the placement to the receiver given to BeginFreeTargeting.
 */
using UnityEngine;
using System.Collections;

[AddComponentMenu("ReadyMade FX/Selection/Rollover Selection Manager")]
public class RolloverSelectionManagerRMFX : MonoBehaviour
{
	public Light 					rolloverLight;
	public LayerMask 				rolloverLayer;
	public NamedEffectRMFX 			selectronPrefab;
	
	public NamedEffectRMFX			freeTargetingSelectronPrefab;
	public Transform 				freeTargetingAnchor;
	public LayerMask 				freeTargetingLayers;


	/// <summary>
	/// Set in Awake, so the last component to wake wins.
	/// </summary>
	private static RolloverSelectionManagerRMFX singleton;
	
	/// <summary>
	/// Three states: under the cursor, pressed but not released, and confirmed. The selected object
	/// stays highlighted even when rollover or pending state moves away from it.
	/// </summary>
	private GameObject 			rolloverObject;
	private GameObject 			pendingObject;
	private GameObject 			selectedObject;
	
	
	private NamedEffectRMFX 	liveSelectron;
	private float 				pendingTime;
	/// <summary>
	/// Holds -1 until Start runs, and also when neither the rollover mask nor the light's culling
	/// mask has a layer set.
	/// </summary>
	private int 				rolloverLayerID = -1;
	
	
	private NamedEffectRMFX 	liveFreeTargetSelectron;
	private bool 				isFreeTargeting;
	private GameObject 			freeTargetingReceiver;
	
	
	void Awake() {
		singleton = this;
	}
	
	void Start() {
		// A zero mask in the inspector falls back to the global rollover mask.
		if (((int)rolloverLayer) == 0) {
			rolloverLayer = RMFXCore.GetRolloverLayerMask();
		}
		
		rolloverLayerID = RMFXCore.ExtractLayerFromLayerMask(rolloverLayer);
		
		// Without a layer from the mask, the layer is taken from the light's culling mask.
		// Otherwise the light is limited to the rollover mask.
		if (rolloverLight != null) {
			if (rolloverLayerID == -1) {
				rolloverLayerID = RMFXCore.ExtractLayerFromLayerMask(rolloverLight.cullingMask);
			} else {
				rolloverLight.cullingMask = rolloverLayer;
			}
		}
	}

	void Update() {
		if (isFreeTargeting) {
			RaycastHit hit;
			// Casts up to 100 units from Camera.main against freeTargetingLayers. On a miss, the
			// anchor keeps its last position.
			if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit, 100, freeTargetingLayers)) {
				freeTargetingAnchor.position = hit.point;
			}

			if (Input.GetMouseButtonDown(0)) {
				if (freeTargetingAnchor != null) {
					_PlaceFreeTarget();
				}
				else {
					_CancelFreeTargeting();
				}
			}
		} else {
			// A nonzero hotControl means an IMGUI control owns the mouse, so clicks on GUI
			// elements do not select anything.
			if (GUIUtility.hotControl == 0) {
				if (Input.GetMouseButtonDown(0)) {
					makePendingSelection();
				} else if (Input.GetMouseButtonUp(0)) {
					finalizeSelection();
				}
			}
		}
		
		if (rolloverLight != null) {
			// Keeps the light pointing along the camera's view direction.
			rolloverLight.transform.rotation = Camera.main.transform.rotation;
		}
	}
	
	
	public static bool IsFreeTargeting() {
		return singleton.isFreeTargeting;
	}
	
	public static GameObject GetSelectedObject() {
		return singleton._GetSelectedObject();
	}
	
	public static void SetRolloverObject(GameObject go) {
		singleton._SetRolloverObject(go);
	}
	
	public static void ClearRolloverObject(GameObject go) {
		singleton._ClearRolloverObject(go);
	}

	public static void ClearSelectedObject(GameObject go) {
		singleton._ClearSelectedObject(go);
	}
	
	public static void BeginFreeTargeting(GameObject receiver) {
		singleton._BeginFreeTargeting(receiver);
	}
	
	public static void CancelFreeTargeting() {
		singleton._CancelFreeTargeting();
	}
	
	public static void ReplaceSelectronPrefab(NamedEffectRMFX selectronPrefab) {
		singleton._ReplaceSelectronPrefab(selectronPrefab);
	}
	
	
	private GameObject _GetSelectedObject() {
		return selectedObject;
	}
	
	/// <summary>
	/// Objects tagged Player are ignored, and setting the same object again does nothing. Every
	/// object passed in must carry SelectableObjectImplantRMFX.
	/// </summary>
	private void _SetRolloverObject(GameObject rolloverObject_) {
		if (rolloverObject_.tag == "Player") {
			return;		// rolling over our own hero
		}
		
		if (rolloverObject != null) {
			if (rolloverObject.GetInstanceID() == rolloverObject_.GetInstanceID()) {
				return;
			}
			
			if (selectedObject == null || rolloverObject.GetInstanceID() != selectedObject.GetInstanceID()) {
				rolloverObject.GetComponent<SelectableObjectImplantRMFX>().Unhighlight();
			}
		}
		
		rolloverObject = rolloverObject_;
		rolloverObject.GetComponent<SelectableObjectImplantRMFX>().Highlight(rolloverLayerID);
	}
	
	private void _ClearRolloverObject(GameObject rolloverObject_) {
		// Ignores clear calls for an object that is no longer the current rollover.
		if (rolloverObject == null || rolloverObject.GetInstanceID() != rolloverObject_.GetInstanceID()) {
			return;
		}
		
		if (selectedObject == null || rolloverObject.GetInstanceID() != selectedObject.GetInstanceID()) {
			rolloverObject.GetComponent<SelectableObjectImplantRMFX>().Unhighlight();
		}
		
		rolloverObject = null;
	}
	
	private void _ClearSelectedObject(GameObject selectedObject_) {
		if (selectedObject == null || selectedObject.GetInstanceID() != selectedObject_.GetInstanceID()) {
			return;
		}

		selectedObject.GetComponent<SelectableObjectImplantRMFX>().Unhighlight();		
		selectedObject = null;
		// Passing null removes the live selectron.
		highlightSelectedObject(null);
	}
	
	
	private void _BeginFreeTargeting(GameObject receiver) {
		if (isFreeTargeting) {
			return;		// already free targeting
		}
		
		// Needs both an anchor and a prefab, otherwise the call does nothing and the mode stays
		// off.
		if (freeTargetingAnchor == null || freeTargetingSelectronPrefab == null) {
			return;		// no freetarget anchor or prefab
		}

		freeTargetingReceiver = receiver;
		isFreeTargeting = true;
		freeTargetingAnchor.gameObject.SetActive(true);

		Transform anchor = freeTargetingAnchor;
		NamedEffectRMFX selectron = (NamedEffectRMFX) Instantiate(freeTargetingSelectronPrefab, anchor.position, anchor.rotation);
		if (selectron == null) {
			string effectName = freeTargetingSelectronPrefab.effectName;
			Debug.LogWarning(GetType().Name + ": Free-targeting selectron effect \"" + effectName + "\" failed to instantiate. => " + name);
			RMFXCore.DisplayTextMessage("Failed to launch <i>" + effectName + "</i>");
			return;
		}
		
		// The effect handles the free-target = freeTargetingAnchor case automatically
		
		selectron.effectSource = null;
		selectron.effectTarget = freeTargetingAnchor.gameObject;
		
		this.liveFreeTargetSelectron = selectron;
	}
	
	private void _CancelFreeTargeting() {
		if (!isFreeTargeting) {
			return;		// not free targeting
		}
		
		isFreeTargeting = false;
		
		if (liveFreeTargetSelectron != null) {
			freeTargetingAnchor.gameObject.SetActive(false);
			liveFreeTargetSelectron.OnInterruptEffect();
			liveFreeTargetSelectron = null;
		}
		
		// The receiver must implement OnFreeTargetCancel, because this SendMessage requires a
		// receiver.
		if (freeTargetingReceiver != null) {
			freeTargetingReceiver.SendMessage("OnFreeTargetCancel");
		}
	}
	
	private void _PlaceFreeTarget() {
		if (!isFreeTargeting) {
			return;		// not free targeting
		}
		
		isFreeTargeting = false;
		
		if (freeTargetingReceiver != null) {
			// The receiver gets the anchor and the selectron while the selectron is still live.
			OnFreeTargetPlacementArg arg = new OnFreeTargetPlacementArg();
			arg.anchor = freeTargetingAnchor.transform;
			arg.selectron = liveFreeTargetSelectron;

			freeTargetingReceiver.SendMessage("OnFreeTargetPlacement", arg);
		}

		if (liveFreeTargetSelectron != null) {
			freeTargetingAnchor.gameObject.SetActive(false);

			// The interrupt runs one frame later, so the selectron handed to the receiver stays
			// usable for the rest of this frame.
			StartCoroutine(InterruptSelectron_Routine(liveFreeTargetSelectron));
			liveFreeTargetSelectron = null;
		}
	}
	
	private IEnumerator InterruptSelectron_Routine(NamedEffectRMFX selectron) {
		yield return null;
		selectron.OnInterruptEffect();
	}
	
	public class OnFreeTargetPlacementArg
	{
		public Transform anchor;
		public NamedEffectRMFX selectron;
	}
	
	
	/// <summary>
	/// Swapping the prefab respawns the selectron on the current selection right away.
	/// </summary>
	private void _ReplaceSelectronPrefab(NamedEffectRMFX _selectronPrefab) {
		selectronPrefab = _selectronPrefab;
		
		if (selectedObject != null) {
			highlightSelectedObject(selectedObject);
		}
	}

	/// <summary>
	/// The parameter hides the field of the same name. Any existing selectron is interrupted first,
	/// so at most one stays live.
	/// </summary>
	private void highlightSelectedObject(GameObject selectedObject) {
		if (liveSelectron != null) {
			liveSelectron.OnInterruptEffect();
			liveSelectron = null;
		}
		
		if (selectedObject != null && selectronPrefab != null) {
			Transform parent = selectedObject.transform;
			NamedEffectRMFX selectron = (NamedEffectRMFX) Instantiate(selectronPrefab, parent.position, parent.rotation);
			if (selectron == null) {
				string effectName = selectronPrefab.effectName;
				Debug.LogWarning(GetType().Name + ": Selectron effect \"" + effectName + "\" failed to instantiate. => " + name);
				RMFXCore.DisplayTextMessage("Failed to launch <i>" + effectName + "</i>");
				return;
			}

			selectron.effectSource = null;
			selectron.effectTarget = selectedObject;
			
			liveSelectron = selectron;
		}
	}

	private void makePendingSelection() {
		// Reset on every press, even when the pending object does not change, so the half-second
		// window counts from the latest press.
		pendingTime = Time.time;

		// This is also true when both are null, so pressing on nothing leaves pendingObject null.
		if (rolloverObject == pendingObject) {
			return;		// same object, keep continuing selection anyway
		}

		if (rolloverObject == null) {
			return;		// no object
		}

		if (pendingObject != null && pendingObject != selectedObject) {
			pendingObject.GetComponent<SelectableObjectImplantRMFX>().Unhighlight();
		}

		pendingObject = rolloverObject;

		if (pendingObject != null) {
			pendingObject.GetComponent<SelectableObjectImplantRMFX>().Highlight(rolloverLayerID);
		}
	}

	private void finalizeSelection() {
		// the selection process will take at most 500ms
		// after that the pending object will be discarded

		if (Screen.lockCursor || (Time.time - pendingTime) >= 0.5f) {
			pendingObject = null;
			return;
		}

		if (pendingObject == selectedObject) {
			pendingObject = null;
			return;
		}

		// With pendingObject null, a quick click on empty space reaches here and clears the
		// selection and its selectron.
		if (selectedObject != null) {
			selectedObject.GetComponent<SelectableObjectImplantRMFX>().Unhighlight();
		}

		selectedObject = pendingObject;

		if (selectedObject != null) {
			pendingObject.GetComponent<SelectableObjectImplantRMFX>().Highlight(rolloverLayerID);
		}

		pendingObject = null;
		
		highlightSelectedObject(selectedObject);
	}
}
