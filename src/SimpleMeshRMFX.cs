/*
 * Fades one mesh on this object through its fade implant. The fade level starts at zero at wake
 * and then follows the timing's fade level each time it changes.
 */
using UnityEngine;


[AddComponentMenu("ReadyMade FX/Tech Effects/Simple Mesh")]
public class SimpleMeshRMFX : TechEffectRMFX
{
	protected FadeMeshImplantBaseRMFX fadingMesh;

	public override void OnAwake()
	{
		base.OnAwake();

		fadingMesh = GetComponent<FadeMeshImplantBaseRMFX>();

		if (fadingMesh != null)
			fadingMesh.ApplyFadeLevel(0.0f);
	}

	protected override bool PreLaunchCheck()
	{
		return fadingMesh != null;
	}

	public override void OnActivate()
	{
		// The renderer is turned on at activation and off at deactivation, which brackets the time
		// the mesh can be seen.
		fadingMesh.GetComponent<Renderer>().enabled = true;
	}

	public override void OnUpdate()
	{
		if (timing.fadeChanged)
			fadingMesh.ApplyFadeLevel(timing.fadeLevel);
	}

	public override void OnDeactivate()
	{
		fadingMesh.GetComponent<Renderer>().enabled = false;
		Destroy(gameObject);
	}
}
