/*
 * Keeps this sprite's color equal to the target sprite's color plus a fixed delta. The new color
 * is written only when the target's color changes.
 */
using UnityEngine;

 public class PESpriteColorFromObject : MonoBehaviour {
    public SpriteRenderer targetSpriteRenderer;
    public Color32 deltaColor32 = new Color32(0,0,0,0);

    SpriteRenderer thisSpriteRenderer;
    private Color deltaColor;

    private Color? prevTargetColor;

    // Use this for initialization
    void Start () {
        thisSpriteRenderer = this.GetComponent<SpriteRenderer>();
        if (thisSpriteRenderer == null) {
            Debug.LogWarning("Object dosn't have SpriteRenderer!");
        }

        if (targetSpriteRenderer == null) {
            Debug.LogWarning("Target Sprite Renderer is Null!");
        }

        // Converts the 0–255 byte channels to the 0–1 floats that Color arithmetic uses, e.g. 51
        // becomes 0.2.
        deltaColor = new Color(deltaColor32.r/255f, deltaColor32.g/255f, deltaColor32.b/255f, deltaColor32.a/255f);
    }
	
	// Update is called once per frame
	void Update () {
        if(thisSpriteRenderer != null && targetSpriteRenderer != null)
        {
            // A null previous color forces the first write. After that, other changes to this
            // renderer's color stay in place until the target's color changes again.
            if(prevTargetColor == null || prevTargetColor != targetSpriteRenderer.color)
            {
                thisSpriteRenderer.color = targetSpriteRenderer.color + deltaColor;
                prevTargetColor = targetSpriteRenderer.color;
            }
            
        }
	}
}
