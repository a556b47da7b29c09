/*
 * Extends the material swap by writing the timing's fade level into each swapped material's float
 * shader property whenever the level changes.
 */
using UnityEngine;


[AddComponentMenu("ReadyMade FX/Tech Effects/Materials Swap+Fade")]
public class MaterialsSwapAndFadeRMFX : MaterialsSwapRMFX
{
	public override void OnUpdate()
	{
		// liveMaterialBlocks stays null until OnActivate has swapped materials.
		if (timing.fadeChanged)
			foreach (MaterialSwapAgentRMFX.MaterialsToModify target in materialsToModify)
				if (target.liveMaterialBlocks != null)
					for (int i = 0; i < target.liveMaterialBlocks.Length; i++)
						target.liveMaterialBlocks[i].material.SetFloat(target.liveMaterialBlocks[i].shaderProperty, timing.fadeLevel);
	}
}
