/*
 * Zodiac projector whose orthographic size follows the parent ring's radius; launch is refused for
 * radii outside 2 to 50.
 */
using UnityEngine;

[AddComponentMenu("")]
public class ROF_FireRing_Swirl : ROF_FireRing_ZodiacBase
{
	const float				ORTHO_SIZE_BIAS	= 13.0f;
	
	//-- MonoBehaviour Functions -------------------------------------------------

	protected override bool PreLaunchCheck()	{return(owner != null && base.PreLaunchCheck() && owner.ringRadius >= 2.0f && owner.ringRadius <= 50.0f);}		// limiting because FFRing2011 only supports these sizes
	
	
	protected override void InitParameters()
	{
		// E.g. radius 5.815 gives 13 × 0.5 = 6.5.
		projector.orthographicSize = ORTHO_SIZE_BIAS * (owner.ringRadius / 11.63f);
	}
}
