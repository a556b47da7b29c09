using UnityEngine;

/// <summary>
/// This component coordinates effects with important scene attributes like number of lights,
/// walkable surfaces, interactable character layers and floor normal.
/// </summary>
[AddComponentMenu("WelsaLia FX/Misc/Global Scene Settings")]
public class GlobalSceneSettingsRMFX : MonoBehaviour
{
	public bool      verboseLogging = true;
	
	public LayerMask walkable;
	public LayerMask forceable;
	public LayerMask projectable;
	public LayerMask character;
	public LayerMask rollover;
	public LayerMask ragdoll;

	public bool doNotHideEffects;
	/// <summary>
	/// Settings shared by effects in the scene. The camera lookups here only return false or null
	/// and are meant to be overridden.
	/// </summary>
	public bool hideGUIGraphics;

	public virtual bool SceneCameraExists( string cameraName ) { return false; }

	public virtual Camera FindSceneCamera( string cameraName ) { return null; }

	protected virtual void Awake() { }

	protected virtual void Start() { }
}
