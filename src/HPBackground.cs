/*
 * Moves, spins and recolors the object each frame, depending on three switches read in Update.
 * Start creates the HPWiggle helper and caches the SpriteRenderer, so the wiggle and color
 * features only work if their switches are on before Start runs. Each frame, wiggle offsets the
 * position. Rotation turns the object about the z axis, around a transform or a fixed point. Color
 * cycling blends between neighbouring entries of cycleColors, and both rotation and color speed
 * are scaled by Feedback.Reward.
 */
using UnityEngine;

public class HPBackground : MonoBehaviour
{
    /// <summary>
    /// x becomes the HPWiggle amount and y its time; both are copied into the helper in Start and
    /// again by SetViggleAmountAndDuration.
    /// </summary>
    public Vector2 wiggleAmountAndDuration = new Vector2(.05f, .1f);
	public Vector2 rotateCenter = new Vector3(0, 0, 0);
    private HPWiggle hpWiggle;
    public bool wiggle;
	public bool rotate;
    public float rotateSpeed = 1f;
	public Transform rotateCenterTransform;
    public bool cycleColor;
    public Color[] cycleColors;
    public float colorCycleSpeed = 1f;
    private SpriteRenderer spriteRenderer;
    /// <summary>
    /// Holds the blend fraction from cycleColors[colorCycleIndex] toward
    /// cycleColors[colorCycleNextIndex], kept within 0..1 by the wrap and clamp in Update.
    /// </summary>
    private float colorCyclePercent = 0;
    private int colorCycleIndex = 0;
    private int colorCycleNextIndex = 1;
    void Start()
    {
        if(wiggle)
        {
            hpWiggle = new HPWiggle();
            hpWiggle.wiggleAmount = wiggleAmountAndDuration.x;
            hpWiggle.wiggleTime = wiggleAmountAndDuration.y;
        }
        if(cycleColor)
        {
            spriteRenderer = gameObject.GetComponent<SpriteRenderer>();
        }
    }

    // Update is called once per frame
    void Update()
    {
        if(wiggle)
        {
            gameObject.transform.position = hpWiggle.Wiggle(gameObject.transform.position, Time.deltaTime);
        }
		if(rotate) {
			if(rotateCenterTransform != null) {
				gameObject.transform.RotateAround(rotateCenterTransform.position, new Vector3(0, 0, 1), rotateSpeed * Time.deltaTime * Feedback.Reward);
			} else {
				gameObject.transform.RotateAround(rotateCenter, new Vector3(0, 0, 1), rotateSpeed * Time.deltaTime * Feedback.Reward);
			}
		}
        // Needs at least two colors to blend between.
        if(cycleColor && spriteRenderer != null && cycleColors.Length > 1)
        {
            colorCyclePercent += colorCycleSpeed * Time.deltaTime * Feedback.Reward;
            // Any overshoot carries into the next pair. With three colors at index 2 and a percent
            // of 1.2, the percent becomes 0.2, the index wraps to 0 and the next index becomes 1.
            if(colorCyclePercent > 1)
            {
                colorCyclePercent--;
                colorCycleIndex++;
                if(colorCycleIndex >= cycleColors.Length)
                {
                    colorCycleIndex = 0;
                }
                colorCycleNextIndex = colorCycleIndex + 1;
                if(colorCycleNextIndex >= cycleColors.Length)
                {
                    colorCycleNextIndex = 0;
                }
            }
            colorCyclePercent = Mathf.Clamp01(colorCyclePercent);
            spriteRenderer.color = Color.Lerp(cycleColors[colorCycleIndex], cycleColors[colorCycleNextIndex], colorCyclePercent);
        }
    }

    public void SetViggleAmountAndDuration(Vector2 value)
    {
        // Does nothing before Start or when wiggle was off at Start, since hpWiggle exists only
        // then. Components that are zero or negative keep their old values.
        if(wiggle && hpWiggle != null)
        {
            if(value.x > 0)
            {
                wiggleAmountAndDuration.x = value.x;
            }
            if(value.y > 0)
            {
                wiggleAmountAndDuration.y = value.y;
            }
            hpWiggle.wiggleAmount = wiggleAmountAndDuration.x;
            hpWiggle.wiggleTime = wiggleAmountAndDuration.y;
        }
    }
}
