/*
 * Base for the fire-ring zodiac projectors: caches the parent's ROF_FireRing on awake and launches
 * only when that ring exists and enables projector zodiacs.
 */
using UnityEngine;

[AddComponentMenu("")]
public class ROF_FireRing_ZodiacBase : ZodiacProjectorRMFX
{
	protected ROF_FireRing		owner;

	//-- MonoBehaviour Functions -------------------------------------------------
	public override void OnAwake()
	{
		base.OnAwake();
		owner	= transform.parent.GetComponent<ROF_FireRing>();
	}
	

	protected override bool PreLaunchCheck()	{return(owner != null && owner.projectorZodiacs && base.PreLaunchCheck());}
}
