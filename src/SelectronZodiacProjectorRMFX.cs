/*
 * Projector zodiac that finds the nearest ancestor group owner on awake and launches only when
 * that owner has projector zodiacs enabled and the base check passes.
 */
using UnityEngine;

[AddComponentMenu("")]
public class SelectronZodiacProjectorRMFX : ZodiacProjectorRMFX
{
	protected SelectronGroupRMFX owner;

	public override void OnAwake()
	{
		base.OnAwake();

		var ancestor = base.transform.parent;
		while (ancestor != null)
		{
			this.owner = ancestor.GetComponent<SelectronGroupRMFX>();
			if (this.owner != null)
			{
				break;
			}
			ancestor = ancestor.parent;
		}
	}

    protected override bool PreLaunchCheck()
    {
		return this.owner != null && this.owner.projectorZodiacs
			&& base.PreLaunchCheck();
    }
}
