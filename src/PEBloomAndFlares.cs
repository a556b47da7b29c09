/*
 * Each frame, drives bloom intensity, bloom threshold and lens flare intensity on the assigned
 * BloomCS from feedback values, interpolating each between its own minimum and maximum.
 */
using UnityEngine;

public class PEBloomAndFlares : MonoBehaviour
{
    public Feedback.Links linkToBloomIntensity;
    public Feedback.Links linkToBloomThreshold;
    public Feedback.Links linkToLensflareIntensity;

    public float bloomIntensityMin = 0;
    public float bloomIntensityMax = 1;

    public float bloomThresholdMin = 0;
    public float bloomThresholdMax = 0.5f;

    public float lensflareIntensityMin = 0;
    public float lensflareIntensityMax = 1;

    public Feedback.LerpWeighting lerpWeight;
    /// <summary>
    /// When set, feedbackLow and feedbackHigh are passed to GetWeightedLinkValue along with the
    /// weighting.
    /// </summary>
    public bool useFeedbackLowHigh = false;
    public float feedbackLow;
    public float feedbackHigh = 1;

    public BloomCS bloom;

    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        if (bloom != null)
        {
            BloomCS settings = bloom as BloomCS;

            // A link of None leaves that setting untouched; the enum value indexes
            // Feedback.linkValues, and the weighted value becomes the interpolation factor, which
            // Mathf.Lerp clamps to 0..1.
            if (linkToBloomIntensity != Feedback.Links.None)
            {
                settings.bloomIntensity = Mathf.Lerp(bloomIntensityMin, bloomIntensityMax, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToBloomIntensity], lerpWeight, useFeedbackLowHigh, feedbackLow, feedbackHigh));
            }

            if (linkToBloomThreshold != Feedback.Links.None)
            {
                // E.g. a weighted value of 0.4 with the default range 0 to 0.5 gives a threshold
                // of 0.2.
                settings.bloomThreshhold = Mathf.Lerp(bloomThresholdMin, bloomThresholdMax, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToBloomThreshold], lerpWeight, useFeedbackLowHigh, feedbackLow, feedbackHigh));
            }

            if (linkToLensflareIntensity != Feedback.Links.None)
            {
                settings.lensflareIntensity = Mathf.Lerp(lensflareIntensityMin, lensflareIntensityMax, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToLensflareIntensity], lerpWeight, useFeedbackLowHigh, feedbackLow, feedbackHigh));
            }
        }
    }
}
