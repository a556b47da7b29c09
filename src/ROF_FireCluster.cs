/*
 * Plain data holder for one fire cluster; its child effects read these toggles, the ring length
 * and the ground normal when they launch.
 */
using System;
using UnityEngine;

[AddComponentMenu("")]
public class ROF_FireCluster : EffectGroupRMFX {

	[NonSerialized] public bool			planarZodiacs = false;
	[NonSerialized] public bool			projectorZodiacs = true;
	[NonSerialized] public bool			lights = true;
	[NonSerialized] public float		ringDuration = 10.6f;
	[NonSerialized] public Vector3		groundNormal = Vector3.up;
}
