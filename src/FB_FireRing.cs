/*
 * Effect group for the fire ring stage, holding the FlameBroil options that its child zodiac
 * effects read.
 */
using UnityEngine;

[AddComponentMenu("")]
public class FB_FireRing : EffectGroupRMFX {

	/// <summary>
	/// Not serialized, so these stay at false, false and up until SetParameters copies them from
	/// the spell.
	/// </summary>
	[System.NonSerialized]
	public bool projectorZodiacs;
	[System.NonSerialized]
	public bool planarZodiacs;
	[System.NonSerialized]
	public Vector3 groundNormal = Vector3.up;

	public virtual void SetParameters(FlameBroil.FB_Parameters parameters) {

		this.projectorZodiacs = parameters.projectorZodiacs;
		this.planarZodiacs = parameters.planarZodiacs;
		this.groundNormal = parameters.groundNormal;
	}
}
