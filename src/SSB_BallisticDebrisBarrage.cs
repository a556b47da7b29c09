using UnityEngine;

[AddComponentMenu("")]
public class SSB_BallisticDebrisBarrage : BarrageRMFX
{
	public float				verticalOffset	= 1.0f;
	
	public RandomFloatInterval	apexRange;
	public RandomFloatInterval	powerRange;
	public RandomFloatInterval	scaleRange;
	
	//-- Local Functions -----------------------------------------------------------
	Vector3	ComputeForceVector(Vector3 origin, Vector3 spawnLocation)
	{
		// The throw direction runs from a point above the origin to the spawn point, so a higher
		// apex gives a flatter, more outward throw.
		Vector3 origpos 	= origin;
		
		// pick a random origin to emulate different hurl angles, but will always be pointed AWAY from origin
		origpos.y			+= Random.Range(apexRange.min, apexRange.max);

		// The extra metre applies even when apexRange is zero.
		origpos.y			+= 1.0f;	// launch at least 1m above the origin

		// point is now relative to point a 1m or so above the origin, gets us a better looking trajectory
		return (spawnLocation - origpos);
	}
	
	
	protected override void InitParameters(EffectGroupRMFX effectInstance)
	{
		SSB_BallisticDebrisUnit	debrisUnit	= effectInstance as SSB_BallisticDebrisUnit;
		
		if(debrisUnit != null)
		{
			debrisUnit.transform.Rotate(Vector3.up, Random.value * 360);							// fully random spawn location around circle
			// Raises the unit before the direction is computed, so the offset also shapes the
			// throw.
			debrisUnit.transform.position		+= Vector3.up * verticalOffset;						// default/zero height

			// random forces to make variations in hurl distance and apex
			debrisUnit.power					= Random.Range(powerRange.min, powerRange.max);
			debrisUnit.direction				= ComputeForceVector(transform.position, debrisUnit.transform.position);

			// size to make representation of multi-mass objects getting thrown
			debrisUnit.scale					= Random.Range(scaleRange.min, scaleRange.max);
			
			debrisUnit.transform.parent			= transform;		// parent everything in this barrage/wrapper
		}
	}
}
