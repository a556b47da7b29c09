using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// The swappable material implant allows us to change out a standard rendering material to a different
/// material or shader, as controlled by an effect mechanism, with goals towards highlighting selected
/// objects and replacing shaders with custom shaders that have already been authored. Replacement
/// materials are looked up by flavor, and the original material is restored when the owning effect is done.
/// </summary>
[AddComponentMenu("ReadyMade FX/Implants/Swappable Material Implant")]
public class SwappableMaterialImplantRMFX : MonoBehaviour
{
    //-------------------  Public Properties  -------------------//

    /// <summary>
    /// Category used to filter which swappable materials respond to a particular effect...
    /// </summary>
    public string categoryString = "";

    /// <summary>
    /// Flavors of what replacements for this feature binding is available to the implant...
    /// </summary>
    [System.Serializable]
    public class FlavorToMaterialMapping
    {
        public Material flavorMaterial;
        public string shaderProperty;
        public string flavorString = "";
    }

    public FlavorToMaterialMapping[] flavorMappings;

    //--------------------  Private Members  -------------------//

    /// <summary>
    /// This is used to specify the original state of the material and which effect currently owns
    /// the replacement...
    /// </summary>
    int unclaimedID;
    int ownerEffectID;
    private Material savedMaterial;

    /// <summary>
    /// The replacement materials by flavor...
    /// </summary>
    Dictionary<string, MaterialSwapAgentRMFX.MaterialBlock> flavorDict = new Dictionary<string, MaterialSwapAgentRMFX.MaterialBlock>();

    /// <summary>
    /// Called on awakening of the implant class...
    /// </summary>
    protected virtual void Awake()
    {
        // The object's own instance ID marks "no effect owns the material"; an effect ID equal to
        // it would read as unclaimed.
        unclaimedID = gameObject.GetInstanceID();
        ownerEffectID = unclaimedID;

        // Throws if flavorMappings is null; a duplicate flavorString keeps the last mapping.
        foreach (FlavorToMaterialMapping flavorMapping in flavorMappings)
        {
            if (flavorMapping != null)
                flavorDict[flavorMapping.flavorString] = new MaterialSwapAgentRMFX.MaterialBlock() { material = flavorMapping.flavorMaterial, shaderProperty = flavorMapping.shaderProperty };
        }
    }

    /// <summary>
    /// Called on the first frame update cycle to set up the implant state...
    /// </summary>
    protected virtual void Start()
    {
        enabled = false;
    }

    /// <summary>
    /// Called just before dying to maintain book-keeping...
    /// </summary>
    private void OnDestroy()
    {
        // The saved original is only held while an effect owns the swap.
        if (ownerEffectID != unclaimedID)
            DestroyImmediate(savedMaterial);
        // Renderer.material returns a per-renderer instance, which this component destroys itself.
        DestroyImmediate(GetComponent<Renderer>().material);
    }

    public void ReplaceMaterial(Material replacementMaterial, int effectID)
    {
        if (replacementMaterial == null)
            return;

        //  Snapshot the existing material, before reclaimed - to be restored from when the effect
        //  holding the snapshot is done processing its state...
        if (ownerEffectID == unclaimedID)
            savedMaterial = GetComponent<Renderer>().material;

        ownerEffectID = effectID;
        GetComponent<Renderer>().material = replacementMaterial;
    }

    public void RestoreMaterial(int effectID)
    {
        // Only the current owner can restore; calls from an earlier owner that was displaced are
        // ignored.
        if (effectID == ownerEffectID && GetComponent<Renderer>() != null)
        {
            GetComponent<Renderer>().material = savedMaterial;
            ownerEffectID = unclaimedID;
        }
    }

    //-----------------  Source Material Query Support  ----------------//

    public MaterialSwapAgentRMFX.MaterialBlock FindMaterialBlockByFlavor (string flavorString)
    {
        // A null key would make the dictionary throw, so it is handled here and returns null.
        if (flavorString == null)
            return null;

        MaterialSwapAgentRMFX.MaterialBlock replacementMaterial;
        flavorDict.TryGetValue(flavorString, out replacementMaterial);
        return replacementMaterial;
    }
}
