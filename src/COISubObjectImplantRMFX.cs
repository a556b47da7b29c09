/*
 * Reports an assigned sub-object's position as the center of interest, or this object's position
 * when unassigned, warning once in Start.
 */
using UnityEngine;

[AddComponentMenu("ReadyMade FX/Implants/COI SubObject Impact")]
public class COISubObjectImplantRMFX : COIImplantBaseRMFX {
	public GameObject subObject;

	void Start()
	{
		if (subObject == null)
		{
			Debug.LogWarning(GetType().Name + ": Sub Object property is unspecified. => " + name);
		}
		enabled = false;
	}

	public override Vector3 GetCOI()
	{
		if (!subObject)
		{
			return transform.position;
		}
		return subObject.transform.position;
	}
}
