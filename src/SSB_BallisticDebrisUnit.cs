using UnityEngine;

[AddComponentMenu("")]
public class SSB_BallisticDebrisUnit : EffectGroupRMFX
{
	public float								scale			= 1.0f;

	public float								power;
	public Vector3								direction;

	protected override void Start()
	{
		base.Start();
		
		// apply random forces to get debris scattering around surface of origin
		if(GetComponent<Rigidbody>() != null)
		{
			// The direction is normalized so only power sets the force's magnitude.
			direction.Normalize();
			GetComponent<Rigidbody>().AddForce(direction * power);
		}
	}
}
