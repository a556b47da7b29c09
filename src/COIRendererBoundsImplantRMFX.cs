/*
 * Reports the world-space bounds center of the first renderer on this object or its children, or
 * its own position without one.
 */
using UnityEngine;

[AddComponentMenu("ReadyMade FX/Implants/COI RendererBounds Impact")]
public class COIRendererBoundsImplantRMFX : COIImplantBaseRMFX {
	private Renderer targetRenderer;

	void Start()
	{
		targetRenderer = GetComponentInChildren<Renderer>();

		enabled = false;
	}

	public override Vector3 GetCOI()
	{
		if (!targetRenderer) {
			return transform.position;
		}
		return targetRenderer.bounds.center;
	}
}
