using UnityEngine;

[AddComponentMenu("ReadyMade FX/Selection/Selectron Group")]
public class SelectronGroupRMFX : EffectGroupRMFX
{
	[System.NonSerialized]
	public float globalScale;

	[System.NonSerialized]
	public bool projectorZodiacs;

	[System.NonSerialized]
	public bool planarZodiacs;

	[System.NonSerialized]
	public Transform mountPoint = null;	//  Owner-communicated runtime data...
	[System.NonSerialized]
	public Transform centerMountPoint = null;
	[System.NonSerialized]
	public BasicSelectronRMFX selectron = null;		// placeholder, for future chaining of generic selectron types

	public virtual void SetParameters(BasicSelectronRMFX.SELE_Parameters parameters)
	{
		projectorZodiacs = parameters.projectorZodiacs;
		planarZodiacs = parameters.planarZodiacs;
		// Copies references, so the group follows the same mount point as the selectron.
		mountPoint = parameters.mountPoint;
		centerMountPoint = parameters.centerMountPoint;
		globalScale = parameters.globalScale;
		selectron = parameters.selectron;
	}

	// *************************************************
	//  COMPOSITION (project into world, from various mount-points etc) INTERRUPTION
	// *************************************************

	protected override void LateUpdate()
	{
		//  VALUABLE IN THIS EFFECT TYPE: 
		//
		//      Once the last effect instance has done its job, or the mount point is gone,
		//      the group is destroyed... else keep the mount point synchronized:
		//

		if (!HasActiveChildEffects() || mountPoint == null)
		{
			Destroy(this.gameObject);
		}
		else
		{
			// Follows the mount point every frame, including movement of the target.
			transform.position = mountPoint.position;
		}
	}

	// *************************************************
	//  SendMessage driven responses:
	// *************************************************

	public override void OnInterruptEffect()	//  v1.0.6
	{
	}
}
