/*
 * Swaps the materials on the swappable-material implants that an effect root returns for an actor
 * and category, and can restore them afterwards. ReplaceMaterials chooses, for each implant, its
 * own block for the flavor or else the given replacement. It clones each distinct source material
 * once and returns the clones so the caller can animate them. If the effect root is null, every
 * method does nothing, and ReplaceMaterials returns null.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This is a helper class for manipulating the primary effect material used by a set of MeshRenderers.
/// </summary>
public class MaterialSwapAgentRMFX
{
	/// <summary>
	/// The string and material fields are serialized settings, while swapAgent and
	/// liveMaterialBlocks are filled at runtime only.
	/// </summary>
	[System.Serializable]
	public class MaterialsToModify
	{
		public string   shaderProperty;
		public string   categoryString      = "Any";
		public string   flavorString        = "Default";
		public Material replacementMaterial;

		[System.NonSerialized]
		public MaterialSwapAgentRMFX swapAgent;
		[System.NonSerialized]
		public MaterialBlock[] liveMaterialBlocks;
	}

	public class MaterialBlock
	{
		public Material material;
		public string   shaderProperty;
	}

	private int effectRootID;

	private SwappableMaterialImplantRMFX[] swappableMaterials;

	public MaterialSwapAgentRMFX(IEffectRootRMFX effectRoot, string actorString, string categoryString)
	{
		if( effectRoot == null ) {
			return;
		}

		// The root must be a Unity Object for this cast. Its instance ID tags every replace and
		// restore call to the implants.
		effectRootID = (effectRoot as Object).GetInstanceID();

		swappableMaterials = effectRoot.GetSwappableMaterials( actorString, categoryString );
	}

	public MaterialBlock[] ReplaceMaterials(string flavorString, Material replacementMaterial, string shaderProperty)
	{
		if( swappableMaterials == null ) {
			return null;
		}

		MaterialBlock[] materialOverrides = new MaterialBlock[ swappableMaterials.Length ];

		for( int i = 0; i < swappableMaterials.Length; ++i ) {
			materialOverrides[i] = swappableMaterials[i].FindMaterialBlockByFlavor(flavorString);
			// The implant has no block for this flavor, so the shared replacement material and
			// property are used.
			if( materialOverrides[i] == null ) {
				materialOverrides[i] = new MaterialBlock() {
					material = replacementMaterial,
					shaderProperty = shaderProperty
				};
			}
		}

		var cloneList = new Dictionary<int, MaterialBlock>();

		for( int i = 0; i < swappableMaterials.Length; ++i ) {
			if( materialOverrides[i] != null ) {
			
				// Clones are keyed by the source material's ID. For example, three implants where
				// two share material A and one uses B produce two clones, and the result has
				// length 2.
				int key = materialOverrides[i].material.GetInstanceID();
				if( cloneList.ContainsKey(key) ) {
					swappableMaterials[i].ReplaceMaterial( cloneList[key].material, effectRootID );
				}
				else {
					Material clonedMaterial = new Material(materialOverrides[i].material);
					cloneList[key] = new MaterialBlock() {
						material = clonedMaterial,
						shaderProperty = materialOverrides[i].shaderProperty
					};
					
					swappableMaterials[i].ReplaceMaterial(cloneList[key].material, effectRootID);
				}
			}
		}

		MaterialBlock[] result = new MaterialBlock[cloneList.Count];
		cloneList.Values.CopyTo( result, 0 );
		return result;
	}

	public void RestoreMaterial()
	{
		if( swappableMaterials != null ) {
			foreach( var material in swappableMaterials ) {
				if( material != null ) {
					material.RestoreMaterial( effectRootID );
				}
			}
		}
	}

	public void DisableRenderers()
	{
		if( swappableMaterials != null ) {
			foreach( var material in swappableMaterials ) {
				// Only hides the renderers; materials stay as they are until RestoreMaterial is
				// called.
				if( material != null && material.GetComponent<Renderer>() != null ) {
					material.GetComponent<Renderer>().enabled = false;
				}
			}
		}
	}
}
