using UnityEngine;

[AddComponentMenu("")]
public class DemoWaypointGroupRMFX : MonoBehaviour
{
	/// <summary>
	/// Not read anywhere in this class.
	/// </summary>
	public GameObject waypointFollower;	// drop an NPC here to test the route
}
