/*
 * Flat quad variant of the cluster hotspot, used when the parent cluster has planarZodiacs set. It
 * keeps the same staggered timing as the projector hotspot, lies on the cluster's ground normal,
 * and is reoriented just before each render.
 */
using UnityEngine;

[AddComponentMenu("")]
public class ROF_FireCluster_Hotspot_QZ : ZodiacQuadRMFX {

	protected ROF_FireCluster	owner;
	protected DurationTimingRMFX		liveTiming;

	//--------------------------------------
	// Initialization
	//--------------------------------------

	public override void OnAwake()
	{
		if(timing.timingType != EffectTimingRMFX.TimingType.Duration)
		{
			Debug.LogWarning(GetType().Name + ": Requires Duration effect-timing. => " + name);
			Destroy(gameObject);
			return;
		}
		liveTiming = timing as DurationTimingRMFX;	
		
		base.OnAwake();
		
		if(transform.parent)
		{
			owner = transform.parent.GetComponent<ROF_FireCluster>();
		}
	}

	//--------------------------------------
	// Rendering
	//--------------------------------------

	protected override bool PreLaunchCheck()
	{
		if(owner != null && owner.planarZodiacs)
		{
			liveTiming.delay = 0.5f + 0.1f * owner.groupIndex;
			// For groupIndex 2 the delay is 0.7 s and the duration is 2.28 s.
			liveTiming.duration = 2.0f - 0.1f * owner.groupIndex + 0.48f;
		}
		return owner != null && owner.planarZodiacs && base.PreLaunchCheck();
	}
	
	void OnWillRenderObject()
	{
		// The parent's forward is flattened onto the horizontal plane before the quad is tilted,
		// so the heading does not depend on the parent's pitch.
		Vector3 tempForward = transform.parent.forward;
		tempForward.y = 0.0f;
		transform.forward = tempForward.normalized;

		// This rotates about the cross product of up and groundNormal, by the angle between them,
		// which brings the quad's up onto the ground normal.
		float tempAngle = Vector3.Angle(transform.up, owner.groundNormal);
		Vector3 tempRotAxis = Vector3.Cross(transform.up, owner.groundNormal);
		transform.RotateAround(transform.position, tempRotAxis, tempAngle);

		// The spin by startAngle is applied last and in local space, around the already tilted up
		// axis.
		transform.rotation = transform.rotation * Quaternion.Euler(new Vector3(0.0f, startAngle, 0.0f));
	}

	protected override void InitParameters()
	{
		// Half scale is forced on each launch, whatever scale the prefab has.
		transform.localScale = Vector3.one * 0.5f;
		grounding.groundNormal = owner.groundNormal;
		grounding.groundPosition = owner.transform.position;
	}
}
