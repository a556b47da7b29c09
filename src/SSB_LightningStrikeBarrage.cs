using UnityEngine;

[AddComponentMenu("")]
public class SSB_LightningStrikeBarrage : BarrageRMFX
{
	public RandomFloatInterval	apexRange;
	
	public Vector2				scaleRangeWidth			= Vector2.one;	// entirely horizontal
	public Vector2				scaleRangeHeight		= Vector2.one;	// entirely vertical
	
	//-- Local Functions -----------------------------------------------------------
	protected override void InitParameters(NamedEffectRMFX effectInstance)
	{
		LightningStrike	lightningStrike	= effectInstance as LightningStrike;
				
		if(lightningStrike != null)
		{
			Vector3 origin		= transform.position;

			// pick a random origin to emulate different ray angles, but will never shoot from below
			origin.y			+= Random.Range(apexRange.min, apexRange.max);
				
			// aim the shaft from the origin (around a circular arc) to hit the spell caster
			Vector3 aim			= lightningStrike.transform.position - origin;

			// rotate shaft to point to hit spell caster
			lightningStrike.transform.rotation	= Quaternion.FromToRotation(Vector3.down, aim);
			
			// scale shaft
			float scaleWidth				= Random.Range(scaleRangeWidth.x, scaleRangeWidth.y);
			float scaleHeight				= Random.Range(scaleRangeHeight.x, scaleRangeHeight.y);
			// Width is shared by X and Z, so the shaft keeps a round cross-section.
			lightningStrike.strikeScale		= new Vector3(scaleWidth, scaleHeight, scaleWidth);		// scaleRangeWidth is the primary axis(hence the z).
			
			// defensive measure: turn off impacts because shaft will be obscured by player, yet it can have legs.  Note: hope for the best that the ambient look
			// is no big deal, its a lot of work to try to clean this up in the raycast so lets just not let it happen at all.
			lightningStrike.detectImpact	= false;
		}
	}
}
