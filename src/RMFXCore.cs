/*
 * Static helpers shared by the effects code: a three-slot on-screen message history, accessors for
 * layer masks and flags held on a scene settings component, ground height and normal sampling by
 * raycast or terrain, hierarchy and layer-mask utilities, and a single object-of-interest
 * listener. Each settings accessor resolves the settings lazily on first use and caches them in a
 * static field. The resolver either finds an existing GlobalSceneSettingsRMFX or creates a hidden
 * one with defaults. ConformToGround chooses between terrain sampling and the raycast sampler
 * according to a GroundConformData, falling back from one to the other in the combined modes.
 */
using System;
using UnityEngine;

public class RMFXCore
{
	public const string VERSION = "1.0.0";


	/// <summary>
	/// Each value is a distinct bit, so several events can be combined with | in one field.
	/// </summary>
	[Flags]
	public enum EventBits
	{
		NONE						= 0,
		LEFT_FOOTSTEP				= (1 << 0),
		RIGHT_FOOTSTEP				= (1 << 1),
		LANDING						= (1 << 2),
		IMPACT						= (1 << 3),
		RELEASE						= (1 << 4),
		ACTION						= (1 << 5)
	}

	public enum GroundConformMethod {
		None,
		TerrainOnly,
		RaycastOnly,
		TerrainThenRaycast,
		RaycastThenTerrain
	}

	[Serializable]
	public class GroundConformData {
		public GroundConformMethod conformMethod = GroundConformMethod.RaycastThenTerrain;
		/// <summary>
		/// A mask of 0 matches no layer in the raycasts, so with this default RaycastThenTerrain
		/// always falls through to the terrain.
		/// </summary>
		public LayerMask raycastLayerMask = 0;
		public float rangeAbove = 10;
		public float rangeBelow = 10;
	}
	
	
	/// <summary>
	/// Stays null until the first accessor calls ResolveGlobalSceneSettings. The settings are a
	/// component, so Unity's overloaded == reports null again once it is destroyed, and the next
	/// accessor resolves it anew.
	/// </summary>
	private static GlobalSceneSettingsRMFX globalSceneSettings = null;

	public struct MessageData {
		public string message;
		public float timestamp;
	}

	/// <summary>
	/// Newest message is at index 0. Unused slots hold a null message and a timestamp of 0.
	/// </summary>
	private static MessageData[] messages = new MessageData[3];

	/// <summary>
	/// Shifts each entry down one slot, dropping the oldest. After posting "A" then "B", the slots
	/// hold B, A, then the empty entry.
	/// </summary>
	public static void DisplayTextMessage(string message) {
		for (int i = messages.Length-1; i > 0; i--) {
			messages[i] = messages[i-1];
		}
		
		messages[0].message = message;
		messages[0].timestamp = Time.realtimeSinceStartup;
	}
	
	/// <summary>
	/// For an unused slot this returns null and elapsed becomes the time since startup. An index of
	/// 3 or more returns null and leaves elapsed unchanged.
	/// </summary>
	public static string GetDisplayMessage(uint index, ref float elapsed) {
		if (index < messages.Length) {
			elapsed = (Time.realtimeSinceStartup - messages[index].timestamp);
			return messages[index].message;
		}
		
		return null;
	}
	
	
	public static bool UseVerboseLogging() {
		if (globalSceneSettings == null) {
			ResolveGlobalSceneSettings();
		}

		return globalSceneSettings.verboseLogging;
	}

	public static void LogVerbose(string message) {
		if (UseVerboseLogging()) {
			// The rich-text colour tag tints the line in the Unity console.
			Debug.Log("<color=#99ffff>"+message+"</color>\n");
		}
	}
	
	
	public static bool DoNotHideEffects() {
		if (globalSceneSettings == null) {
			ResolveGlobalSceneSettings();
		}
		
		return globalSceneSettings.doNotHideEffects;
	}
	
	public static bool GUIGraphicsAreHidden() {
		if (globalSceneSettings == null) {
			ResolveGlobalSceneSettings();
		}
		
		return globalSceneSettings.hideGUIGraphics;
	}
	
	public static void ToggleGUIGraphicsVisibility() {
		if (globalSceneSettings == null) {
			ResolveGlobalSceneSettings();
		}
		
		globalSceneSettings.hideGUIGraphics = !(globalSceneSettings.hideGUIGraphics);
	}
	
	
	public static LayerMask GetWalkableLayerMask() {
		if (globalSceneSettings == null) {
			ResolveGlobalSceneSettings();
		}
		
		return globalSceneSettings.walkable;
	}

	public static LayerMask GetForceableLayerMask() {
		if (globalSceneSettings == null) {
			ResolveGlobalSceneSettings();
		}
		
		return globalSceneSettings.forceable;
	}

	public static LayerMask GetProjectableLayerMask() {
		if (globalSceneSettings == null) {
			ResolveGlobalSceneSettings();
		}
		
		return globalSceneSettings.projectable;
	}

	public static LayerMask GetNonProjectableLayerMask() {
		if (globalSceneSettings == null) {
			ResolveGlobalSceneSettings();
		}
		
		// Every layer outside the projectable mask. With projectable set to the Default layer (bit
		// 0), all bits but bit 0 are set.
		return ~(globalSceneSettings.projectable);
	}

	public static LayerMask GetCharacterLayerMask() {
		if (globalSceneSettings == null) {
			ResolveGlobalSceneSettings();
		}
		
		return globalSceneSettings.character;
	}

	public static LayerMask GetRolloverLayerMask() {
		if (globalSceneSettings == null) {
			ResolveGlobalSceneSettings();
		}
		
		return globalSceneSettings.rollover;
	}

	public static LayerMask GetRagdollLayerMask() {
		if (globalSceneSettings == null) {
			ResolveGlobalSceneSettings();
		}
		
		return globalSceneSettings.ragdoll;
	}
	
	
	/// <summary>
	/// Returns the time of the last key, not the span from the first key. Keys at 0.5 and 2.0 give
	/// 2.0, and an empty curve gives 0.
	/// </summary>
	public static float CalculateAnimationCurveDuration(AnimationCurve curve) {
		if (curve.length == 0) {
			return 0.0f;
		}
		
		return curve[curve.length-1].time;
	}
	
	
	/// <summary>
	/// Depth-first search that checks the root itself before its children. It returns the first
	/// transform whose name matches, or null when nothing in the subtree matches.
	/// </summary>
	public static Transform SearchForChildOf(Transform root, string kidName) {
		if (root.name == kidName) {
			return root;
		}
		
		foreach (Transform bone in root) {
			Transform target = SearchForChildOf(bone, kidName);
			if (target) {
				return target;
			}
		}
		
		return null;
	}
	
	/// <summary>
	/// Returns the index of the lowest set bit, so only one layer is reported. A mask with layers 2
	/// and 3 set gives 2, and a mask of 0 gives -1.
	/// </summary>
	public static int ExtractLayerFromLayerMask(LayerMask mask) {
		uint bit = 1;
		
		for (int i = 0; i < 32; i++) {
			if ((bit & mask.value) != 0) {
				return i;
			}
			
			bit <<= 1;
		}
		
		return -1;
	}
	
	/// <summary>
	/// The upward ray finds the nearest non-terrain collider overhead. The downward ray then starts
	/// at that collider's underside instead of a full rangeAbove up, so a roof or overhang above
	/// pos is not taken as ground. Example: pos.y 0, ranges 10 and 10, roof at y 3; the ray starts
	/// at y 3, runs 13 units and reaches y -10. On a miss, groundHeight is pos.y and the result is
	/// false.
	/// </summary>
	public static bool SampleGroundInRange(Vector3 pos, LayerMask layerMask, float rangeAbove, float rangeBelow, out float groundHeight) {
		// account for objects layered on top of the terrain
		RaycastHit[] hits = Physics.RaycastAll(pos, Vector3.up, rangeAbove, layerMask);

		float bestDistance = Mathf.Infinity;
		int bestHit = -1;

		for (int i = 0; i < hits.Length; i++) {
			// Terrain hits on the upward ray are skipped, so only objects layered on the terrain
			// can lower the start point.
			if (!(hits[i].collider is TerrainCollider)) {
				if (hits[i].distance < bestDistance) {
					bestDistance = hits[i].distance;
					bestHit = i;
				}
			}
		}
		
		if (bestHit != -1) {
			rangeAbove = hits[bestHit].point.y - pos.y;
		}

		Vector3 ray = pos;
		ray.y += rangeAbove;
		
		RaycastHit hit;
		
		if (Physics.Raycast(ray, Vector3.down, out hit, rangeAbove + rangeBelow, layerMask)) {
			groundHeight = hit.point.y;
			return true;
		}

		groundHeight = pos.y;
		return false;
	}
	
	/// <summary>
	/// Same search as the overload above, also reporting the surface normal of the downward hit, or
	/// Vector3.up on a miss.
	/// </summary>
	public static bool SampleGroundInRange(Vector3 pos, LayerMask layerMask, float rangeAbove, float rangeBelow, out float groundHeight, out Vector3 groundNormal) {
		// account for objects layered on top of the terrain
		RaycastHit[] hits = Physics.RaycastAll(pos, Vector3.up, rangeAbove, layerMask);

		float bestDistance = Mathf.Infinity;
		int bestHit = -1;

		for (int i = 0; i < hits.Length; i++) {
			if (!(hits[i].collider is TerrainCollider)) {
				if (hits[i].distance < bestDistance) {
					bestDistance = hits[i].distance;
					bestHit = i;
				}
			}
		}

		if (bestHit != -1) {
			rangeAbove = hits[bestHit].point.y - pos.y;
		}

		Vector3 ray = pos;
		ray.y += rangeAbove;

		RaycastHit hit;

		if (Physics.Raycast(ray, Vector3.down, out hit, rangeAbove + rangeBelow, layerMask)) {
			groundNormal = hit.normal;
			groundHeight = hit.point.y;
			return true;
		}

		groundNormal = Vector3.up;
		groundHeight = pos.y;
		return false;
	}
	
	/// <summary>
	/// Only Terrain.activeTerrain is consulted. SampleHeight is relative to the terrain, so the
	/// terrain's own y is added to give a world height.
	/// </summary>
	public static bool SampleTerrain(Vector3 pos, out float conformedY) {
		Terrain terrain = Terrain.activeTerrain;
		if (terrain == null) {
			conformedY = pos.y;
			return false;
		}
		
		float sample = terrain.SampleHeight(pos);	
		
		conformedY = terrain.transform.position.y + sample;
		
		return true;
	}

	public static bool SampleTerrain(Vector3 pos, out float conformedY, out Vector3 groundNormal) {
		Terrain terrain = Terrain.activeTerrain;
		if (terrain == null) {
			conformedY = pos.y;
			groundNormal = Vector3.up;
			return false;
		}
		
		float sample = terrain.SampleHeight(pos);	
		
		conformedY = terrain.transform.position.y + sample;
		
		// Converts pos to terrain-local coordinates, then to 0..1 across the terrain size. A
		// 500-wide terrain at x 100 maps pos.x 350 to 0.5. InverseLerp clamps, so points outside
		// the terrain take the edge normal.
		Vector3 cpos = pos - terrain.transform.position;

		Vector2 normCoords = new Vector2(
			Mathf.InverseLerp(0, terrain.terrainData.size.x, cpos.x),
			Mathf.InverseLerp(0, terrain.terrainData.size.z, cpos.z)
		);

		groundNormal = terrain.terrainData.GetInterpolatedNormal(normCoords.x, normCoords.y);
		
		return true;
	}
	
	/// <summary>
	/// Only y is conformed, and x and z of pos are kept. In the fallback modes, if both samplers
	/// fail, the second one reports pos.y, so the height is unchanged. None and unknown values
	/// leave pos as it is with an upward normal.
	/// </summary>
	public static void ConformToGround(GroundConformData groundConforming, Vector3 pos, out Vector3 groundPos, out Vector3 groundNormal) {
		groundPos = pos;
		
		float conformLevel;
		
		switch (groundConforming.conformMethod) {
			case GroundConformMethod.TerrainOnly:
				RMFXCore.SampleTerrain(groundPos, out conformLevel, out groundNormal);
				groundPos.y = conformLevel;
				break;
				
			case GroundConformMethod.RaycastOnly:
				ConformToRaycast(groundConforming, groundPos, out conformLevel, out groundNormal);
				groundPos.y = conformLevel;
				break;
				
			case GroundConformMethod.TerrainThenRaycast:
				if (!RMFXCore.SampleTerrain(groundPos, out conformLevel, out groundNormal)) {
					ConformToRaycast(groundConforming, groundPos, out conformLevel, out groundNormal);
				}
				groundPos.y = conformLevel;
				break;
				
			case GroundConformMethod.RaycastThenTerrain:
				if (!ConformToRaycast(groundConforming, groundPos, out conformLevel, out groundNormal)) {
					RMFXCore.SampleTerrain(groundPos, out conformLevel, out groundNormal);
				}
				groundPos.y = conformLevel;
				break;
				
			default:
				groundNormal = Vector3.up;
				break;
		}
	}
	
	/// <summary>
	/// Maps the data's mask and ranges onto the normal-reporting SampleGroundInRange.
	/// </summary>
	private static bool ConformToRaycast(GroundConformData groundConforming, Vector3 pos, out float conformedY, out Vector3 groundNormal) {
		float groundHeight;
		if (!SampleGroundInRange(pos, groundConforming.raycastLayerMask, groundConforming.rangeAbove, groundConforming.rangeBelow, out groundHeight, out groundNormal)) {
			conformedY = pos.y;
			return false;
		}
		
		conformedY = groundHeight;
		return true;
	}
	
	
	public static bool SceneCameraExists(string cameraName) {
		if (globalSceneSettings == null) {
			ResolveGlobalSceneSettings();
		}

		return globalSceneSettings.SceneCameraExists(cameraName);
	}
	
	public static Camera FindSceneCamera(string cameraName) {
		if (globalSceneSettings == null) {
			ResolveGlobalSceneSettings();
		}
		
		return globalSceneSettings.FindSceneCamera(cameraName);
	}
	
	
	public static GameObject ObjectOfInterest;   // last posted ObjectOfInterest
	
	/// <summary>
	/// ooi must not be null, since its gameObject is read first. DontRequireReceiver lets a
	/// listener without OnObjectOfInterestNotify ignore the Transform silently.
	/// </summary>
	public static void PostObjectOfInterest(Transform ooi) {
		ObjectOfInterest = ooi.gameObject;

		if (objectOfInterestListener != null) {
			objectOfInterestListener.SendMessage("OnObjectOfInterestNotify", ooi, SendMessageOptions.DontRequireReceiver);
		}
	}

	/// <summary>
	/// Only one listener is kept. Registering replaces the previous one, and passing null stops
	/// notifications.
	/// </summary>
	private static GameObject objectOfInterestListener = null;

	public static void RegisterObjectOfInterestListener(GameObject ooiListener) {
		objectOfInterestListener = ooiListener;
	}
	
	
	// internal
	
	
	private static void ResolveGlobalSceneSettings() {
		// FindObjectOfType returns the first active settings component in the scene. A new one is
		// created only when none exists.
		globalSceneSettings = UnityEngine.Object.FindObjectOfType(typeof(GlobalSceneSettingsRMFX)) as GlobalSceneSettingsRMFX;

		if (globalSceneSettings == null) {
			GameObject go = new GameObject("Global Scene Settings");
			globalSceneSettings = go.AddComponent<GlobalSceneSettingsRMFX>();
			globalSceneSettings.hideFlags |= HideFlags.HideInHierarchy;		// hide this shared instance
			
			// NameToLayer yields a layer index, not a bit mask; it is shifted into a mask
			// bit here.
			globalSceneSettings.walkable = 1 << LayerMask.NameToLayer("Default");
			// Each of the six masks starts as the Default layer alone.
			globalSceneSettings.forceable = 1 << LayerMask.NameToLayer("Default");
			globalSceneSettings.projectable = 1 << LayerMask.NameToLayer("Default");
			globalSceneSettings.character = 1 << LayerMask.NameToLayer("Default");
			globalSceneSettings.rollover = 1 << LayerMask.NameToLayer("Default");
			globalSceneSettings.ragdoll = 1 << LayerMask.NameToLayer("Default");
			
			globalSceneSettings.doNotHideEffects = false;
			// A created instance has verbose logging on, so LogVerbose prints until the settings
			// are changed.
			globalSceneSettings.verboseLogging = true;
			globalSceneSettings.hideGUIGraphics = false;
		}
	}
}
