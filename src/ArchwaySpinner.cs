/*
 * Spins the object about its local Y axis at degreesPerSecond, wrapping the angle into 0 to 360
 * measured from Start.
 */
using UnityEngine; 

[AddComponentMenu("")] 
public class ArchwaySpinner : MonoBehaviour
{
	public float degreesPerSecond = 30.0f; 

	private float startTime; 

	void Start()
	{
		startTime = Time.time; 
	}

	void Update()
	{
		var angles = transform.localEulerAngles; 

		angles.y = Mathf.Repeat((Time.time - startTime) * degreesPerSecond, 360.0f); 

		transform.localEulerAngles = angles; 
	}
}
