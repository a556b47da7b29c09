using UnityEngine;

// Base MissileEffect class, inherited by Cannon Blast and Linearoid prefab instances(ones that come with missiles)

public abstract class MissileEffectRMFX : NamedEffectRMFX
{
	[System.NonSerialized]
	public GameObject missileOwner;

	public bool hideChildEffects = false;	//  Warning! This causes precious little console error reporting in Explorer.

	[System.Serializable]
	public class ImpactPrefabs
	{
		public NamedEffectRMFX primary;
		public NamedEffectRMFX secondary;
		public NamedEffectRMFX fizzle;
	};

	public ImpactPrefabs impactPrefabs;

	protected NamedEffectRMFX PickImpactPrefab(GameObject impactedObject)
	{
		//  PickImpactPrefab()
		//      ...conditionally normalize timing and other effect parameters
		//      here, if you have requirements for it.
		NamedEffectRMFX results = impactPrefabs.fizzle;
		// Throws when effectTarget is null. A hit on the target prefers primary; any other hit
		// prefers secondary; each falls back to the other.
		if (impactedObject.GetInstanceID() == effectTarget.GetInstanceID())
		{
			// The fizzle prefab set above is always overwritten, so it is never returned from
			// here.
			results = (impactPrefabs.primary != null) ? impactPrefabs.primary : impactPrefabs.secondary;	//  Moon contacts...
		}
		else
		{
			results = (impactPrefabs.secondary != null) ? impactPrefabs.secondary : impactPrefabs.primary;
		}
		return results;
	}
}
