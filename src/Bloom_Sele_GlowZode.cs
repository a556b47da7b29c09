/*
 * Projects a glow that grows steadily for as long as it runs. At wake it walks up its parents to
 * find the owning selectron group, and it launches only if that group allows projector prints.
 */
using UnityEngine;

[AddComponentMenu("")]
public class Bloom_Sele_GlowZode : ZodiacProjectorRMFX
{
	protected SelectronGroupRMFX owner;

	public float startOrthoSize = 3.5f;

	public float growthRate = 0.75f;

	public override void OnAwake()
	{
		base.OnAwake();
		Transform transform = base.transform.parent;
		// Searches every ancestor, not only the direct parent, and stops at the nearest match. If
		// none is found, owner stays null and the launch is refused.
		while (transform != null)
		{
			owner = transform.GetComponent<SelectronGroupRMFX>();
			if (owner != null)
			{
				break;
			}
			transform = transform.parent;
		}
	}

	public override void OnUpdate()
	{
		base.OnUpdate();
		if (!(projector == null))
		{
			// The size grows linearly: with the defaults, at 2 seconds it is 3.5 + 0.75 × 2 = 5.0.
			projector.orthographicSize = startOrthoSize + growthRate * timing.elapsedTime;
		}
	}

	protected override bool PreLaunchCheck()
	{
		if (owner != null && owner.projectorZodiacs)
		{
			return base.PreLaunchCheck();
		}
		return false;
	}
}
