/*
 * Effect group for the conjuring stage that holds the FlameBroil options its child zodiac effects
 * read in PreLaunchCheck.
 */
using UnityEngine;

[AddComponentMenu("")]
public class FB_Conjuring : EffectGroupRMFX {

	/// <summary>
	/// These fields are not serialized, so they keep their defaults (false, false, up) until
	/// SetParameters copies them from the spell.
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
