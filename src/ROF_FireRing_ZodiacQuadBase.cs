using UnityEngine;

[AddComponentMenu("")]
public class ROF_FireRing_ZodiacQuadBase : ZodiacQuadRMFX
{
	public float				orthographicSize = 1.0f;

	protected ROF_FireRing		owner;

	//-- MonoBehaviour Functions -------------------------------------------------
	public override void OnAwake()
	{
		// base.OnAwake is not called here, unlike the projector base.
		owner	= transform.parent.GetComponent<ROF_FireRing>();
	}


	protected override bool PreLaunchCheck()	{return(owner != null && owner.planarZodiacs && base.PreLaunchCheck());}

	/// <summary>
	/// Reapplies the full orientation every render so the quad stays aligned however the parent
	/// moves.
	/// </summary>
	void OnWillRenderObject()
	{
		// Planar Zodiacs are not handled by the projector's OnPreRender function and instead use a backup mechanism.  The zodiac quad
		// is placed relative to the ring wiz at start, and then moved into position as part of the render loop.  Because this is not part
		// of another transform hierarchy we manually handle the rotation to match the spell caster as things move around.

		// Start out at 'North' (aka z-forwards)
		Vector3		northForward		= transform.parent.forward;

		// Rotate to face north so that template will match what we computed above.  This reduces
		// code complexity elsewhere, and could also be done just once at start after initial placement.
		northForward.y				= 0.0f;
		// Flattening first makes the ground tilt below start from a level, north-facing quad.
		transform.forward			= northForward.normalized;

		// Compute rotation to move from north alignment -> ground alignment
		float		rotAngle		= Vector3.Angle(transform.up, owner.groundNormal);
		// If transform.up already equals the ground normal, the angle is zero and the turn does
		// nothing.
		Vector3		rotAxis			= Vector3.Cross(transform.up, owner.groundNormal);	// so the pivot is around spell caster's right/left axis
		transform.RotateAround(transform.position, rotAxis, rotAngle);

		// Rotate about the ground normal so that the template pieces fit the ring they are emulating.
		transform.rotation	= transform.rotation * Quaternion.Euler(new Vector3(0.0f, startAngle, 0.0f));
	}

	
	protected override void InitParameters()
	{
		// A quad of unit size spans twice orthographicSize, matching a projector's width.
		transform.localScale		= Vector3.one * 2.0f * orthographicSize;
		grounding.groundNormal		= owner.groundNormal;
		grounding.groundPosition	= owner.transform.position;
	}
}
