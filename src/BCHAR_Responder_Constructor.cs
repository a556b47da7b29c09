/*
 * Maps named constraint slots to bones or anchors under the implant's transform. It finds each one
 * by a fixed hierarchy path from the base class, and unknown names yield null.
 */
using UnityEngine;

[AddComponentMenu("")]
public class BCHAR_Responder_Constructor : ConstructorResponderBase
{
	public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
	{
		switch (constraintName)
		{
			case "Base Anchor": return implant.transform.Find(HierarchyPath.BaseAnchor);
			case "Left Hand Mount": return implant.transform.Find(HierarchyPath.LeftHandMount);
			case "Right Hand Mount": return implant.transform.Find(HierarchyPath.RightHandMount);
			case "Left Foot Anchor": return implant.transform.Find(HierarchyPath.LeftFoot);
			case "Right Foot Anchor": return implant.transform.Find(HierarchyPath.RightFoot);
			case "Mid Body Anchor": return implant.transform.Find(HierarchyPath.MidBody);
			// Switch on a string compares exactly, so any unlisted or differently cased name falls
			// through to null.
			default: return null;
		}
	}
}
