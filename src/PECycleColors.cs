using UnityEngine;

public class PECycleColors : MonoBehaviour
{
    public bool cycleColor;
    public Color[] cycleColors;
    public Color outputColor = new Color(1, 1, 1, 1);
    SpriteRenderer spriteRenderer;
    int colorCycleNextIndex = 1;
    float colorCyclePercent;
    int colorCycleIndex;
    public float colorCycleSpeed = 1.0f;
    public bool randomStartColor = false;

    // Use this for initialization
    void Start()
    {
        if (randomStartColor == true)
        {
            colorCyclePercent = Random.value;
            colorCycleIndex = Random.Range(0, cycleColors.Length);
        }
    }

    // Update is called once per frame
    void Update()
    {
        //Remember to set these to the colors you want - do it in the inspector so you can see the results live.

        if (cycleColor == true && (cycleColors.Length > 1))
        {
            // The speed is scaled by Feedback.Reward, so a reward of zero holds the colour still.
            colorCyclePercent += (colorCycleSpeed) * Time.deltaTime * (Feedback.Reward);
            if (colorCyclePercent > 1)
            {
                colorCyclePercent -= 1;
                colorCycleIndex += 1;
                if (colorCycleIndex >= cycleColors.Length)
                    colorCycleIndex = 0;

                // The next index wraps to 0, so the last colour blends back into the first.
                colorCycleNextIndex = colorCycleIndex + 1;
                if (colorCycleNextIndex >= cycleColors.Length)
                    colorCycleNextIndex = 0;
            }
            // Clamping keeps the lerp within 0..1 even when a large step is taken.
            colorCyclePercent = Mathf.Clamp01(colorCyclePercent);
            outputColor = Color.Lerp(cycleColors[colorCycleIndex], cycleColors[colorCycleNextIndex], colorCyclePercent);
        }
    }
}
