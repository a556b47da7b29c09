/*
 * Spins a marker about its local Y axis at a fixed rate and bobs it vertically along a curve, both
 * measured from the time Start ran.
 */
using UnityEngine;

[AddComponentMenu("")]
public class SELE_RedArrow_Motion : MonoBehaviour {

	public float rotationRate = 120.0f;
	public float startAngle;
	
	public float verticalOffsetScale = 0.7f;
	public AnimationCurve verticalOffset;
	
	float startTime;
   
	void Start()
	{
		startTime = Time.time;
		// The curve's value at time 0 is applied at once, so the first frame is already at the
		// right height.
		transform.localPosition = new Vector3(0f, verticalOffset.Evaluate(0f) * verticalOffsetScale, 0f);
	}
   
	void LateUpdate()
	{
		float t_since = Time.time - startTime;
		// With startAngle 30 and rate 120, after 4 s the angle is 30 + 480 = 510, which wraps to
		// 150.
		float t_angle = Mathf.Repeat(startAngle + t_since * rotationRate, 360f);
		// The fixed X of 270 tips the object over before the spin about Y is applied.
		transform.localEulerAngles = new Vector3(270f, t_angle, 0f);
	
		transform.localPosition = new Vector3(0f, verticalOffset.Evaluate(t_since) * verticalOffsetScale, 0f);
	}
   
	/// <summary>
	/// Empty handler so that interrupt messages broadcast to this object have a receiver.
	/// </summary>
	public void OnInterruptEffect()
	{
	}
}
