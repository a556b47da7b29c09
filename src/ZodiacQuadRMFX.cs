/*
 * Builds a quad mesh with a fading material and, on activation, orients it against a supplied
 * ground normal and position. PreLaunchCheck stores the authored local position as an offset.
 * OnStart sets up a colour fader with its own material and builds the mesh. OnActivate applies
 * heading, tilt, height and startAngle. Updates fade the colour and keep a wrapped spin angle in
 * liveAngle, and OnDestroy releases the fader's materials.
 */
using UnityEngine;
using System;


[AddComponentMenu("ReadyMade FX/Tech Effects/Zodiac Quad")]
[RequireComponent(typeof(MeshRenderer))]
[RequireComponent(typeof(MeshFilter))]
public class ZodiacQuadRMFX : QuadBaseRMFX
{
	/// <summary>
	/// Ground data read by OnActivate; by default the normal points straight up and the position is
	/// the origin.
	/// </summary>
	[Serializable]
	public class GroundAdaptation
	{
		public bool conformNormal = true;
		public bool conformHeight = true;
		public Vector3 groundNormal = Vector3.up;
		public Vector3 groundPosition = Vector3.zero;
	}

	protected float liveAngle;

	protected MaterialColorFaderRMFX colorFader;

	public float startAngle = 0.0f;
	public float rotationRate = 0.0f;
	public int renderQueue = 3000;

	public ZodiacQuadRMFX.GroundAdaptation grounding;

	public string fadableColor = "_TintColor";
	public bool fadeFullColor = true;

	/// <summary>
	/// Authored local position, kept so it can be reapplied relative to the ground point after
	/// activation moves the object.
	/// </summary>
	protected Vector3 offset;

	public override void OnStart()
	{
		// The shared material serves as the template, and the fader's own material is assigned
		// only if creation succeeded.
		colorFader = MaterialColorFaderRMFX.Create(fadableColor, GetComponent<Renderer>().sharedMaterial, fadeFullColor, renderQueue);
		if (colorFader != null)
			GetComponent<Renderer>().material = colorFader.GetUniqueMaterial();

		GetComponent<MeshFilter>().mesh = BuildQuadrangleMesh();
	}

	protected override bool PreLaunchCheck()
	{
		// Captured here because OnActivate later overwrites the position.
		if (grounding.conformHeight)
			offset = transform.localPosition;

		return GetComponent<Renderer>() != null;
	}

	public override void OnActivate()
	{
			if (grounding.conformNormal)    // tilt pointer up along with terrain normal
		{            
			if (transform.parent != null)
			{
				Vector3 direction = transform.parent.forward;
				direction.y = 0.0f;
				transform.forward = direction.normalized;  // only ground-parallel direction

				// Rotates about the cross product of current up and groundNormal by the angle
				// between them, so up matches the normal while heading changes as little as
				// possible. For example, a 10° slope tilts the quad by 10°.
				float angle = Vector3.Angle(transform.up, grounding.groundNormal);
				Vector3 axis = Vector3.Cross(transform.up, grounding.groundNormal);
				transform.RotateAround(transform.position, axis, angle);

				// startAngle is applied as a local yaw after tilting, so it turns the quad about
				// the ground normal.
				transform.rotation = transform.rotation * Quaternion.Euler(new Vector3(0.0f, startAngle, 0.0f));
			}
			else
				transform.up = grounding.groundNormal;
            
			if (grounding.conformHeight)
			{
				transform.position = grounding.groundPosition;
				// Translate works in local space by default, so the offset follows the new
				// orientation.
				transform.Translate(offset);
			}         
		}
		else if (grounding.conformNormal == false)  // keep pointer original up, but may conform to the height of terrain normal
		{
			if (transform.parent != null)
				{
					Vector3 direction = transform.parent.forward;
					direction.y = 0.0f;
					transform.forward = direction.normalized;   // only ground-parallel direction
				}

			if (grounding.conformHeight)
			{
				transform.position = grounding.groundPosition;
				transform.Translate(offset);
			}

			// Without conforming to the normal, startAngle is a yaw about the unchanged up axis.
			transform.rotation = transform.rotation * Quaternion.Euler(new Vector3(0.0f, startAngle, 0.0f));
		}
	}

	public override void OnUpdate()
	{
		if (timing.fadeChanged && colorFader != null)
			colorFader.FadeColor(timing.fadeLevel);

		if (rotationRate != 0.0f)
		{
			// For example, start 0 with rate 45 at 10 s elapsed gives 450, which wraps to 90.
			liveAngle = startAngle + timing.elapsedTime * rotationRate;
			liveAngle = Mathf.Repeat(liveAngle, 360.0f);            
		}
	}

	public override void OnDeactivate()
	{
		if (colorFader != null)
			colorFader.ClearColor();

		Destroy(gameObject);
	}

	void OnDestroy()
	{
		// Releases the fader's materials when the object is destroyed, including after
		// OnDeactivate.
		if (colorFader != null)
			colorFader.ReleaseMaterials();
	}
}
