/*
 * Temporarily replaces materials on renderers tied to the effect root and puts the originals back
 * on deactivation. InitParameters builds one swap agent per entry, picking renderers by the
 * modifyRenderersOf name and the entry's category. OnActivate swaps materials and keeps the
 * returned material blocks. OnDeactivate restores the originals, destroys the blocks' materials
 * and removes the effect object.
 */
using UnityEngine;


[AddComponentMenu("ReadyMade FX/Tech Effects/Materials Swap")]
public class MaterialsSwapRMFX : TechEffectRMFX
{
	public enum RendererSources { Default, Target, Source }

	public MaterialSwapAgentRMFX.MaterialsToModify[] materialsToModify = new MaterialSwapAgentRMFX.MaterialsToModify[1];

	public RendererSources modifyRenderersOf = RendererSources.Default;

	protected override bool PreLaunchCheck()
	{
		// Needs at least one entry and a resolved effect root, because every agent is built from
		// that root.
		return materialsToModify.Length > 0 && effectRoot != null;
	}

	protected override void InitParameters()
	{
		foreach (MaterialSwapAgentRMFX.MaterialsToModify target in materialsToModify)
			target.swapAgent = new MaterialSwapAgentRMFX(effectRoot, modifyRenderersOf.ToString(), target.categoryString);
	}

	public override void OnActivate()
	{
		foreach (MaterialSwapAgentRMFX.MaterialsToModify target in materialsToModify)
			if (target.swapAgent != null)
				target.liveMaterialBlocks = target.swapAgent.ReplaceMaterials(target.flavorString, target.replacementMaterial, target.shaderProperty);
	}

	/// <summary>
	/// Left empty; subclasses add their own per-frame material changes here.
	/// </summary>
	public override void OnUpdate()
	{

	}

	public override void OnDeactivate()
	{
		foreach (MaterialSwapAgentRMFX.MaterialsToModify target in materialsToModify)
			if (target.swapAgent != null)
			{
				target.swapAgent.RestoreMaterial();

				// The replacement materials are destroyed only after RestoreMaterial has put the
				// originals back.
				if (target.liveMaterialBlocks != null)
					foreach (MaterialSwapAgentRMFX.MaterialBlock materialBlock in target.liveMaterialBlocks)
						Destroy(materialBlock.material);
			}

		Destroy(gameObject);
	}
}
