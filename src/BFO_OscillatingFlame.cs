/*
 * Drives a flame particle system whose position wobbles and whose particle size pulses. At each
 * activation it picks new random sway ranges, speeds, phases and a size curve. Each update then
 * moves the flame along three sine waves and sizes new particles from that curve.
 */
using UnityEngine;

[AddComponentMenu("")]
public class BFO_OscillatingFlame : ParticleSystemRMFX
{
	public Vector2 oscillateMin_range_x = Vector2.zero;

	public Vector2 oscillateMin_range_y = Vector2.zero;

	public Vector2 oscillateMin_range_z = Vector2.zero;

	public Vector2 oscillateMax_range_x = Vector2.zero;

	public Vector2 oscillateMax_range_y = Vector2.zero;

	public Vector2 oscillateMax_range_z = Vector2.zero;

	public Vector3 oscillateSpeed_min = Vector3.one;

	public Vector3 oscillateSpeed_max = Vector3.one;

	public AnimationCurve sizeMult = new AnimationCurve();

	private Vector3 oscillateOffset = Vector3.zero;

	private Vector3 oscillateMin;

	private Vector3 oscillateMax;

	private Vector3 oscillateSpeed;

	private Vector3 random_time_offsets;

	/// <summary>
	/// Draws new random values at each activation, so each flame moves on its own path.
	/// </summary>
	public override void OnActivate()
	{
		base.OnActivate();
		oscillateMin.x = Random.Range(oscillateMin_range_x.x, oscillateMin_range_x.y);
		oscillateMin.y = Random.Range(oscillateMin_range_y.x, oscillateMin_range_y.y);
		oscillateMin.z = Random.Range(oscillateMin_range_z.x, oscillateMin_range_z.y);
		oscillateMax.x = Random.Range(oscillateMax_range_x.x, oscillateMax_range_x.y);
		oscillateMax.y = Random.Range(oscillateMax_range_y.x, oscillateMax_range_y.y);
		oscillateMax.z = Random.Range(oscillateMax_range_z.x, oscillateMax_range_z.y);
		oscillateSpeed.x = Random.Range(oscillateSpeed_min.x, oscillateSpeed_max.x);
		oscillateSpeed.y = Random.Range(oscillateSpeed_min.y, oscillateSpeed_max.y);
		oscillateSpeed.z = Random.Range(oscillateSpeed_min.z, oscillateSpeed_max.z);
		// A random phase from 0 to 2π per axis keeps flames with the same speed from moving in
		// step.
		random_time_offsets.x = Random.value * 2f * Mathf.PI;
		random_time_offsets.y = Random.value * 2f * Mathf.PI;
		random_time_offsets.z = Random.value * 2f * Mathf.PI;
		float num = 0f;
		// Builds seven keys at times near 0 through 6, each moved by up to ±0.5. Their values
		// alternate between a high band (0.7 to 1.3) and a low band (0.3 to 0.5), and a coin flip
		// picks which band comes first.
		Keyframe[] array = new Keyframe[7];
		bool flag = true;
		if (Random.value < 0.5f)
		{
			flag = false;
		}
		for (int i = 0; i < 7; i++)
		{
			// Because each time stays within its own ±0.5 window around i, the keys stay in time
			// order.
			num = (float)i * 1f;
			num += Random.Range(-0.5f, 0.5f);
			float value = ((!flag) ? Random.Range(0.3f, 0.5f) : Random.Range(0.7f, 1.3f));
			flag = !flag;
			Keyframe keyframe = new Keyframe(num, value);
			array[i] = keyframe;
		}
		sizeMult = new AnimationCurve(array);
	}

	public override void OnUpdate()
	{
		base.OnUpdate();
		// Mathf.Lerp clamps its t to the range 0 to 1, so while the sine is negative the offset
		// stays at the minimum. A sine of 0.5 gives the halfway point between the minimum and the
		// maximum.
		oscillateOffset.x = Mathf.Lerp(oscillateMin.x, oscillateMax.x, Mathf.Sin(oscillateSpeed.x * (timing.elapsedTime + random_time_offsets.x)));
		oscillateOffset.y = Mathf.Lerp(oscillateMin.y, oscillateMax.y, Mathf.Sin(oscillateSpeed.y * (timing.elapsedTime + random_time_offsets.y)));
		oscillateOffset.z = Mathf.Lerp(oscillateMin.z, oscillateMax.z, Mathf.Sin(oscillateSpeed.z * (timing.elapsedTime + random_time_offsets.z)));
		base.transform.localPosition = oscillateOffset;
		// Looks up the curve at the particle system's own playback time. Past the last key, near
		// time 6, the curve holds its end value.
		float num = sizeMult.Evaluate(GetComponent<ParticleSystem>().time);
		// For example, a curve value of 1.0 gives a start size of 3.
		GetComponent<ParticleSystem>().startSize = num * 3f;
	}
}
