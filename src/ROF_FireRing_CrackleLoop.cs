/*
 * Looping fire crackle sound kept on the ring's edge nearest the main camera. The object sits at
 * the ring radius in front of its parent, and each frame the parent is turned to face the camera
 * horizontally and the sound is dropped onto the terrain height. Its length is set from the ring's
 * duration, and destroying it also destroys its parent container.
 */
using System;
using UnityEngine;

[AddComponentMenu("")]
public class ROF_FireRing_CrackleLoop : AudioSourceRMFX {

	protected ROF_FireRing		owner;

	DurationTimingRMFX					liveTiming;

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
		
		// The ROF_FireRing is expected on the grandparent; the direct parent is a pivot that this
		// script rotates.
		owner = transform.parent.parent.GetComponent<ROF_FireRing>();
	}

	protected override bool PreLaunchCheck()
	{
		return owner != null && base.PreLaunchCheck();
	}
	
	public override void OnUpdate()
	{
		base.OnUpdate();
		// Local Z set to the ring radius places the sound on the ring's edge along the pivot's
		// forward.
		transform.localPosition = new Vector3(0.0f, 0.25f, owner.ringRadius);
		
		Vector3 temp = Camera.main.transform.position - transform.parent.position;
		// Y is removed so the pivot only turns about the vertical axis; normalizing then keeps a
		// unit direction for LookRotation.
		temp.y = 0.0f;
		temp.Normalize();
		transform.parent.rotation = Quaternion.LookRotation(temp);
		
		if(Terrain.activeTerrain != null)
		{
			Vector3 outpos = transform.position;
			float height = Terrain.activeTerrain.SampleHeight(outpos);
			// SampleHeight gives a height relative to the terrain, so the terrain's own Y is
			// added.
			outpos.y = Terrain.activeTerrain.transform.position.y + height;
			transform.position = outpos;
		}
	}
	
	public void OnDestroy()
	{
		if (transform.parent != null)
		{	
			GameObject parentContainer = transform.parent.gameObject;
			// The object is detached before its former parent is destroyed.
			transform.parent = null;
			if(parentContainer != null)
				Destroy (parentContainer);
		}
	}

	protected override void InitParameters()
	{
		// With the default ringDuration of 10.6 this gives 8.4 s. At the clamped minimum of 3.3 it
		// is 1.1 s.
		float expectedDuration = owner.ringDuration - 2.2f;
		if (liveTiming.duration != expectedDuration)
		{
			liveTiming.duration = expectedDuration;
			// The visibility curve is rescaled only when the length really changes.
			liveTiming.ScaleVisibilityCurve(expectedDuration);
		}
		transform.localPosition = new Vector3(0.0f, 0.25f, owner.ringRadius);
	}
}
