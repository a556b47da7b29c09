/*
 * Extends the material swap by colouring every swapped material from a gradient, sampled by how
 * far a duration timing has run.
 */
using UnityEngine;


[AddComponentMenu("ReadyMade FX/Tech Effects/Materials Swap+Gradient (duration)")]
public class MaterialsSwapAndGradientRMFX : MaterialsSwapRMFX
{
	public string shaderProperty = "_Color"; // e.g.: _Color,_TintColor,...

	public Gradient gradient;

	protected DurationTimingRMFX liveTiming = null;

	public override void OnAwake()
	{
		// Only duration timing gives an elapsed fraction to sample, so any other timing logs a
		// warning and removes the effect.
		if (timing.timingType != EffectTimingRMFX.TimingType.Duration)
		{
			Debug.LogWarning(GetType().Name + ": Requires Duration effect-timing. => " + name);
			Destroy(gameObject);
			return;
		}

		liveTiming = timing as DurationTimingRMFX;
	}

	public override void OnUpdate()
	{
		// The gradient position is elapsedTime / duration. For example, 1.5 s into a 3 s duration
		// samples position 0.5.
		Color color = gradient.Evaluate(liveTiming.elapsedTime / liveTiming.duration);

		foreach(MaterialSwapAgentRMFX.MaterialsToModify target in materialsToModify)
			if (target.liveMaterialBlocks != null)
				for (int i = 0; i < target.liveMaterialBlocks.Length; i++)
					target.liveMaterialBlocks[i].material.SetColor(target.liveMaterialBlocks[i].shaderProperty, color);
	}
}
