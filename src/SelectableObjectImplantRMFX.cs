using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// This is a very simple implant to allow an object to be selected by mouse-over
/// mechanics in Unity. It is an augmentation implant which you can put on objects with existing
/// animations and programming, interaction and response behaviors.
/// </summary>
[AddComponentMenu("ReadyMade FX/Implants/Selectable Object Implant")]
public class SelectableObjectImplantRMFX : MonoBehaviour
{

    /// <summary>
    /// Whether this object may be selected by proxy...
    /// </summary>
    public bool allowSelectionByProxy = true;

    void Start()
    {
        // Disabling does not stop the OnMouse callbacks, which still fire while disabled.
        enabled = false;
    }

    void OnMouseEnter()
    {
        if (!Application.isPlaying)
            return;

        RolloverSelectionManagerRMFX.SetRolloverObject(gameObject);
    }

    void OnMouseExit()
    {
        if (!Application.isPlaying)
            return;

        RolloverSelectionManagerRMFX.ClearRolloverObject(gameObject);
    }

    bool isHighlighted = false;

    struct SavedLayerData
    {
        public int layer;
        public GameObject gameObject;
    }

    List<SavedLayerData> savedLayers = new List<SavedLayerData>();

    public bool IsHighlighted()
    {
        return isHighlighted;
    }

    public void Highlight(int rolloverLayerId)
    {
        //  No extra work to highlight; we're already highlighted...
        if (isHighlighted || rolloverLayerId < 0)
            return;

	    // Includes the renderers of this object itself.
	    Renderer[] childRenderers = gameObject.GetComponentsInChildren<Renderer>();
	    if (childRenderers.Length > 0) {
		    SavedLayerData savedLayerData;
		    savedLayerData = new SavedLayerData();

		    // Safe to clear here because the early return guarantees nothing is still saved.
		    savedLayers.Clear ();

		    //  Visit all of our children, and...
		    foreach (Renderer childRenderer in childRenderers) {
			    savedLayerData.gameObject = childRenderer.gameObject;
			    savedLayerData.layer = savedLayerData.gameObject.layer;
			    savedLayerData.gameObject.layer = rolloverLayerId;
			    
			    //  Log the saved layer...
			    savedLayers.Add (savedLayerData);
			}
		}

        //  Are there any highlighted objects?
        isHighlighted = savedLayers.Count > 0;
    }

    public void Unhighlight ()
    {
        //  If we're not highlighed...
        if (!isHighlighted)
            return;

        //  Restore all layers back to their originals...
        foreach (SavedLayerData savedLayerData in savedLayers) {
            savedLayerData.gameObject.layer = savedLayerData.layer;
        }

        //  We're completely done here, mister...
        savedLayers.Clear();
        isHighlighted = false;
    }
}
