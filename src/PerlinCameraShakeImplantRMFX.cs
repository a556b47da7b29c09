using UnityEngine;

/// <summary>
/// Our camera shake implant using the Perlin noise gimmick to jiggle the little camera.
/// The shake is applied just before rendering and undone right after, so the camera's
/// own transform is left untouched between frames.
/// </summary>
[AddComponentMenu("ReadyMade FX/Implants/Perlin Camera Shake Implant")]
public class PerlinCameraShakeImplantRMFX : MonoBehaviour
{
	//------------------  Public Properties  --------------------//

	/// <summary>
	/// Oscillation frequency...
	/// </summary>
	public float frequencyBias = 20;

	/// <summary>
	/// Listed in meters, how much maximum fluctuation to apply in X, Y and Z when shaking...
	/// </summary>
	public Vector3 offsetBias = Vector3.one * 0.05f;

	/// <summary>
	/// Max rotational angle in X, Y and Z when we're doing a shake jiggle...
	/// </summary>
	public Vector3 angleBias = Vector3.one * 2;

	/// <summary>
	/// Maximum excursion off of the neutral zero offset while we're shaking...
	/// </summary>
	public float amplitude;

	/// <summary>
	/// Shake counter, cleared after each rendered frame...
	/// </summary>
	[System.NonSerialized] public int shakeCount;

	//------------------  Private Members  -----------------------//

	Perlin noise = new Perlin();
	bool didShake = false;
	Vector3 savePosition;
	Quaternion saveRotation;

	/// <summary>
	/// Called just before rendering so that we can apply the shake...
	/// </summary>
	void OnPreRender()
	{
		// Amplitude is reset to zero after every render, so the shake must be requested again each
		// frame.
		if (amplitude == 0)
			return;

		//  shake +35, +70 to improve entropy in the angle shake for reality's sake...
		float x_angle_shake = amplitude * angleBias.x * noise.Noise(frequencyBias * Time.time);
		float y_angle_shake = amplitude * angleBias.y * noise.Noise(frequencyBias * (Time.time + 35));
		float z_angle_shake = amplitude * angleBias.z * noise.Noise(frequencyBias * (Time.time + 70));

		//  shake + 105, +140, +175 to improve entropy in the offsetting shake for reality's sake...
		float x_offset_shake = amplitude * offsetBias.x * noise.Noise(frequencyBias * Time.time + 105);
		float y_offset_shake = amplitude * offsetBias.y * noise.Noise(frequencyBias * (Time.time + 140));
		float z_offset_shake = amplitude * offsetBias.z * noise.Noise(frequencyBias * (Time.time + 175));

		//  Save our rotation and position in the event it is going to be modified for this iteration...
		saveRotation = transform.rotation;
		savePosition = transform.position;

		//  Apply our shake effect on a multiplicative factor...
		transform.rotation *= Quaternion.Euler(x_angle_shake, y_angle_shake, z_angle_shake);

		//  Apply additional positional offset...
		transform.position += new Vector3(x_offset_shake, y_offset_shake, z_offset_shake);

		didShake = true;
	}

	/// <summary>
	/// Called just after rendering - stands down the shake indicator...
	/// </summary>
	void OnPostRender()
	{
		if (didShake)
		{
			//  Undo our adjustment for shake waveforms, by putting this back where we found it...
			transform.rotation = saveRotation;
			transform.position = savePosition;
			didShake = false;
		}

		//  Leave any shake state settings clean for the next iteration
		amplitude = 0;
		shakeCount = 0;
	}
}
