/*
 * Target-side responder for the earthquake effect. It exposes foot and landing anchors, and it
 * scales the effect and sets its voice options from inspector fields; its BeginEffectResponse does
 * nothing.
 */
using UnityEngine;

[AddComponentMenu("")]
public class EQR_TargetResponder_Constructor : ConstructorResponderBase
{
	public float scaleModifier = 1.0f;
	public float vocalPitch = 1.0f;
	public bool grunting = true;

	public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
	{
		switch (constraintName)
		{
			case "Left Foot Anchor":	return implant.transform.Find(HierarchyPath.LeftFoot);
			case "Right Foot Anchor":	return implant.transform.Find(HierarchyPath.RightFoot);
			case "Landing Anchor":		return implant.transform.Find(HierarchyPath.BaseAnchor);
			default: 					return null;
		}
	}

	public override bool ModifyEffectParameters(EffectResponderImplantRMFX implant, object paramObject)
	{
		EarthquakeRomp.EQR_Parameters effectParams = paramObject as EarthquakeRomp.EQR_Parameters;

		if (effectParams != null)
		{
			// Values at or below 0.001, including zero and negatives, leave the scale untouched; a
			// modifier of 2.0 on a scale of 1.5 gives 3.0.
			if (scaleModifier > 0.001f) { effectParams.globalScale *= scaleModifier; }
			effectParams.vocalPitch = this.vocalPitch;
			effectParams.grunting = this.grunting;

			return true;
		}

		// False means the parameter object was not EQR_Parameters.
		return false;
	}

	#region Runtime FSM methods

	public override void BeginEffectResponse(EffectResponderImplantRMFX implant, GameObject target, GameObject effect)
	{

	}

	#endregion
}
