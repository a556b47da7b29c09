/*
 * Swaps and fades a target's materials to make it fade away, using settings from its parent
 * Dematerialize effect. It needs duration timing and removes itself otherwise. Before the swap
 * starts it applies any flavor, shader property or duration the parent gives. If asked, it hides
 * the renderers when it finishes.
 */
using System;
using UnityEngine;

[AddComponentMenu("")]
public class DMTZ_Dematerialize : MaterialsSwapAndFadeRMFX
{
	public bool hideRenderersWhenDone;

	protected Dematerialize owner;

	protected DurationTimingRMFX liveTiming;

	public override void OnAwake()
	{
		// The warning names Duration timing as the requirement; the cast to DurationTimingRMFX
		// below relies on it.
		if (timing.timingType != 0)
		{
			Debug.LogWarning(GetType().Name + ": Requires Duration effect-timing. => " + base.name);
			UnityEngine.Object.Destroy(base.gameObject);
			return;
		}
		liveTiming = (timing as DurationTimingRMFX);
		base.OnAwake();
		owner = base.transform.parent.GetComponent<Dematerialize>();
	}

	protected override bool PreLaunchCheck()
	{
		if (owner != null)
		{
			return base.PreLaunchCheck();
		}
		return false;
	}

	protected override void InitParameters()
	{
		// Empty parent strings keep each material entry's own settings; only non-empty ones
		// override them.
		for (int i = 0; i < materialsToModify.Length; i++)
		{
			if (!string.IsNullOrEmpty(owner.effectParameters.flavorString))
			{
				materialsToModify[i].flavorString = owner.effectParameters.flavorString;
			}
			if (!string.IsNullOrEmpty(owner.effectParameters.shaderProperty))
			{
				materialsToModify[i].shaderProperty = owner.effectParameters.shaderProperty;
			}
		}
		// The overrides are applied before the base setup, so the base uses them.
		base.InitParameters();
		// A duration of 0, the default, keeps the prefab's timing.
		if (owner.effectParameters.duration > 0f)
		{
			liveTiming.duration = owner.effectParameters.duration;
		}
	}

	public override void OnDeactivate()
	{
		// Hides the renderers before the base deactivation, so the target stays invisible after
		// the fade ends.
		if (hideRenderersWhenDone)
		{
			MaterialSwapAgentRMFX.MaterialsToModify[] array = materialsToModify;
			foreach (MaterialSwapAgentRMFX.MaterialsToModify swapTarget in array)
			{
				if (swapTarget.swapAgent != null)
				{
					swapTarget.swapAgent.DisableRenderers();
				}
			}
		}
		base.OnDeactivate();
	}
}
