using UnityEngine;

/// <summary>
/// Third-person camera for a player character: it sits on the character and keeps
/// cameraTransform behind and above it, looking at a point at head height. Casting responders
/// read cameraTransform to find the caster's camera (SOTT_CastingResponder_Constructor).
/// </summary>
[AddComponentMenu("")]
public class ThirdPersonCamera_CS_RMFX : MonoBehaviour
{
	public Transform cameraTransform;	// left empty: the main camera
	public float distance = 7.0f;
	public float height = 3.0f;
	public float lookAtHeight = 1.5f;
	public float smoothing = 5.0f;		// 0 snaps behind the character every frame

	private void Awake()
	{
		if (cameraTransform == null && Camera.main != null)
		{
			cameraTransform = Camera.main.transform;
		}
	}

	private void LateUpdate()
	{
		if (cameraTransform == null)
		{
			return;
		}

		Vector3 wanted = transform.position - transform.forward * distance + Vector3.up * height;
		cameraTransform.position = (smoothing > 0f) ? Vector3.Lerp(cameraTransform.position, wanted, Time.deltaTime * smoothing) : wanted;
		cameraTransform.LookAt(transform.position + Vector3.up * lookAtHeight);
	}
}
