/*
 * Abstract component base; each subclass returns a Vector3 point from GetCOI.
 */
using UnityEngine;

public abstract class COIImplantBaseRMFX : MonoBehaviour
{
	abstract public Vector3 GetCOI();
}
