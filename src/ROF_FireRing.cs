/*
 * Concrete fire ring group that keeps a copy of the spell's parameters. RingOfFire creates it and
 * fills it through SetParameters, and child effects such as the cluster spawner, the crackle loop
 * and the ring light read these fields from it.
 */
using System;
using UnityEngine;

[AddComponentMenu("")]
public class ROF_FireRing : ROF_FireRingBase {

	[NonSerialized] public GameObject	spellCaster;
	[NonSerialized] public float		ringRadius;
	[NonSerialized] public float		ringDuration;
	[NonSerialized] public ROF_FireCluster	fireClusterPrefab;
	[NonSerialized] public NamedEffectRMFX	burnEffectPrefab;
	[NonSerialized] public bool			projectorZodiacs = true;
	[NonSerialized] public bool			planarZodiacs = true;
	[NonSerialized] public bool			lights = true;
	[NonSerialized] public Vector3		groundNormal = Vector3.up;

	//--------------------------------------
	// Parameter Setters
	//--------------------------------------
	
	public override void SetParameters(RingOfFire.ROF_Parameters parameters)
	{
		// Each field is copied one by one, so later changes to the RingOfFire.ROF_Parameters
		// object do not reach this group. ringCenterOffset is not copied.
		spellCaster = parameters.spellCaster;
		ringRadius = parameters.ringRadius;
		ringDuration = parameters.ringDuration;
		fireClusterPrefab = parameters.fireClusterPrefab;
		burnEffectPrefab = parameters.burnEffectPrefab;
		
		projectorZodiacs = parameters.projectorZodiacs;
		planarZodiacs = parameters.planarZodiacs;
		lights = parameters.lights;
		
		groundNormal = parameters.groundNormal;
	}

}
