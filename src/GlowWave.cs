/*
 * Maps Feedback.linkValues[3] to god-ray intensity through a piecewise-linear envelope with five
 * breakpoints. By default it rises from 0 to 2 over 0–0.1, falls to 0.5 by 0.2, holds until 0.6
 * and fades to 0 by 1.0.
 */
using UnityEngine;

public class GlowWave : MonoBehaviour
{
    public Aubergine.PP_Godrays godray;
    public float stage1 = 0.0f;
    public float stage2 = 0.1f;
    public float stage3 = 0.2f;
    public float stage4 = 0.6f;
    public float stage5 = 1.0f;
    public float intensity1 = 0.0f;
    public float intensity2 = 2.0f;
    public float intensity3 = 0.5f;
    public float intensity4 = 0.5f;
    public float intensity5 = 0.0f;
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        float value = Feedback.linkValues[3];
        float lerpValue = 0.0f;
        // Values outside stage1..stage5 fall back to intensity5.
        float intensity = intensity5;
        if (value >= stage1 && value <= stage2)
        {
            // Example: 0.05 gives a lerp value of 0.5 and an intensity of 1.0. A value exactly at
            // a breakpoint is handled by the lower segment.
            lerpValue = Mathf.InverseLerp(stage1, stage2, value);
            intensity = Mathf.Lerp(intensity1, intensity2, lerpValue);
        }
        else if(value > stage2 && value <= stage3)
        {
            lerpValue = Mathf.InverseLerp(stage2, stage3, value);
            intensity = Mathf.Lerp(intensity2, intensity3, lerpValue);
        }
        else if (value > stage3 && value <= stage4)
        {
            lerpValue = Mathf.InverseLerp(stage3, stage4, value);
            intensity = Mathf.Lerp(intensity3, intensity4, lerpValue);
        }
        else if (value > stage4 && value <= stage5)
        {
            lerpValue = Mathf.InverseLerp(stage4, stage5, value);
            intensity = Mathf.Lerp(intensity4, intensity5, lerpValue);
        }
            
        godray.intensity = intensity;
    }
}
