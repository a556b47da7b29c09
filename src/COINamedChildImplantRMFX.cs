/*
 * Reports a center of interest: the position of a child found once by name in Start, or this
 * object's own position when none is found. The component then disables itself.
 */
using UnityEngine;

[AddComponentMenu("ReadyMade FX/Implants/COI NamedChild Impact")]
public class COINamedChildImplantRMFX : COIImplantBaseRMFX {
	public string childName = "";

	private GameObject subObject;

	void Start() {
		if (subObject == null) {
			if (childName != "") {
				Transform childTransform = RMFXCore.SearchForChildOf(transform, childName);
				if (childTransform) {
					subObject = childTransform.gameObject;
				}
			}  else {
				Debug.LogWarning (GetType ().Name + ": Child Name property is unspecified. => " + name);
			}
		}
		enabled = false;

	}

	public override Vector3 GetCOI()
	{
		if (!subObject) {
			return transform.position;
		}
		return subObject.transform.position;
	}
}
