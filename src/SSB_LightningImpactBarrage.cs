using UnityEngine;

[AddComponentMenu("")]
public class SSB_LightningImpactBarrage : BarrageRMFX
{
	public Vector2				scaleRangeWidth			= Vector2.one;	// entirely horizontal
	public Vector2				scaleRangeHeight		= Vector2.one;	// entirely vertical
	public Vector2				verticalOffsetRange		=  Vector2.zero;
	/// <summary>
	/// Passed through unchanged to each impact.
	/// </summary>
	public float				sparkProbability		= 1.0f;			// Range is [0.0f, 1.0f] where 0.0f means there will definitely be no sparks.
	
	//-- Local Functions -----------------------------------------------------------
	protected override void InitParameters(NamedEffectRMFX effectInstance)
	{
		LightningImpact	lightningImpact	= effectInstance as LightningImpact;
				
		if(lightningImpact != null)
		{
			// Random yaw spreads impacts evenly around the barrage centre.
			lightningImpact.transform.Rotate(Vector3.up, Random.value * 360);
			float verticalOffset		= Random.Range(verticalOffsetRange.x, verticalOffsetRange.y);
			// Translate is in local space after the yaw; only Y is used, so the offset stays
			// vertical.
			lightningImpact.transform.Translate(0.0f, verticalOffset, 0.0f);
			
			float scaleWidth				= Random.Range(scaleRangeWidth.x, scaleRangeWidth.y);
			float scaleHeight				= Random.Range(scaleRangeHeight.x, scaleRangeHeight.y);
			// Width drives both X and Z, so impacts stay round in plan view.
			lightningImpact.strikeScale		= new Vector3(scaleWidth, scaleHeight, scaleWidth);		// scaleRangeWidth is the primary axis(hence the z).

			lightningImpact.sparkProbability	= sparkProbability;
		}
	}
}
