using UnityEngine;

/// <summary>
/// Demo camera that follows the player avatar: it keeps the offset it had from the avatar at
/// start and looks at it. Cinematic camera copies switch it off (SOTT_CastingResponder_MageRobot)
/// and steer the copy themselves.
/// </summary>
[AddComponentMenu("")]
public class DemoCameraAvatarTracker : MonoBehaviour
{
	public Transform avatar;			// left empty: the first object tagged "Player"
	public float smoothing = 5.0f;		// 0 snaps to the avatar every frame

	private Vector3 offset;

	private void Start()
	{
		if (avatar == null)
		{
			GameObject player = GameObject.FindGameObjectWithTag("Player");
			if (player != null)
			{
				avatar = player.transform;
			}
		}

		if (avatar != null)
		{
			offset = transform.position - avatar.position;
		}
	}

	private void LateUpdate()
	{
		if (avatar == null)
		{
			return;
		}

		Vector3 wanted = avatar.position + offset;
		transform.position = (smoothing > 0f) ? Vector3.Lerp(transform.position, wanted, Time.deltaTime * smoothing) : wanted;
		transform.LookAt(avatar.position);
	}
}
