/*
 * Spawns the 14 swirl motors of the fire ring, spaced evenly around a circle. Each motor gets a
 * copy of the owning ring's radius, length, display toggles and cluster prefab, and is then
 * parented here. The spawner destroys itself once all of its children are gone, or right away
 * after passing on an interrupt.
 */
using UnityEngine;

[AddComponentMenu("")]
public class ROF_FireRing_ClusterSpawner : TechEffectRMFX {

	public ROF_SwirlMotor		flameMotorPrefab;
	public bool					hideFireClusters = true;
	
	protected ROF_FireRing		owner;
	/// <summary>
	/// The 14 here must match the loop count and the angle step in OnActivate.
	/// </summary>
	ROF_SwirlMotor[]			motors = new ROF_SwirlMotor[14];
	
	//--------------------------------------
	// Initialization
	//--------------------------------------
	
	public override void OnAwake()
	{
		base.OnAwake();
		
		// The parent must hold a ROF_FireRing; the ring values are read from it in OnActivate.
		owner = transform.parent.GetComponent<ROF_FireRing>();
	}

	//--------------------------------------
	// Start Delegates
	//--------------------------------------
	
	public override void OnActivate()
	{
		float angleOffset = 0.0f;
		for(int i = 0 ; i < 14 ; ++i)
		{
			motors[i] = Instantiate(flameMotorPrefab, transform.position, Quaternion.identity) as ROF_SwirlMotor;
			motors[i].InitEffectGroupInstance(effectRoot, "FireClusterMotor " + i.ToString(), hideFireClusters);
			motors[i].groupIndex = i;
			motors[i].ringRadius = owner.ringRadius;
			motors[i].ringDuration = owner.ringDuration;
			motors[i].angleOffset = angleOffset;
			
			motors[i].projectorZodiacs = owner.projectorZodiacs;
			motors[i].planarZodiacs = owner.planarZodiacs;
			motors[i].lights = owner.lights;
			
			motors[i].fireClusterPrefab = owner.fireClusterPrefab;
	
			// Each motor is 360/14 ≈ 25.71 degrees further on, so motor i starts at about i ×
			// 25.71 degrees and motor 13 at about 334.3.
			angleOffset += 360.0f/14.0f;
			// Motors are parented only after setup, and each later OnPostroll counts them as
			// children.
			motors[i].transform.parent = transform;
			motors[i].hideFireClusters = hideFireClusters;
		}
	}

	public override void OnPostroll()
	{
		if(transform.childCount == 0)
		{
			Destroy(gameObject);
		}
	}
	
	public override void OnInterruptEffect()
	{
		// Array slots whose motors have already been destroyed test as null and are skipped.
		foreach(ROF_SwirlMotor motor in motors)
		{
			if(motor != null)
				motor.BroadcastMessage("OnInterruptEffect");
		}
		Destroy(gameObject);
	}
}
