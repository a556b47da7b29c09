/*
 * Drives float properties on this renderer's material from Feedback link values: distortion power,
 * background and distortion scales, and two background fades. Start records the material's initial
 * scales. Update then interpolates each linked property between its Min and Max, using the link
 * value after Feedback.GetWeightedLinkValue has applied the chosen weighting.
 */
using UnityEngine;

public class Refract2DFeedback : MonoBehaviour
{
    public Feedback.Links linkToDistortionPower;
    public float DistortionPowerMin = 0.05f;
    public float DistortionPowerMax = 1.0f;

    public Feedback.Links linkToScaleAll;
    public float ScaleAllMin = 1.0f;
    public float ScaleAllMax =5.0f;

    public Feedback.Links linkToBackgroundFade2;
    public Feedback.Links linkToBackgroundFade3;
    public float backgroundFade2Min;
    public float backgroundFade2Max;
    public float backgroundFade3Min;
    public float backgroundFade3Max;

    /// <summary>
    /// Baseline scales read in Start. The ScaleAll range multiplies these, so relative sizes
    /// between the layers are kept.
    /// </summary>
    float startingBackgroundScaleX = 1f;
    float startingBackgroundScaleY = 1f;
    float startingBackgroundScaleX2 = 1f;
    float startingBackgroundScaleY2 = 1f;
    float startingBackgroundScaleX3 = 1f;
    float startingBackgroundScaleY3 = 1f;

    float startingDistortionScaleX = 1f;
    float startingDistortionScaleY = 1f;

    public Feedback.LerpWeighting DistortionPowerLerpWeight;
    public Feedback.LerpWeighting ScaleAllLerpWeight;
    public Feedback.LerpWeighting BackgroundFadeLerpWeight;

    // Use this for initialization
    void Start()
    {
        // Reading Renderer.material gives this renderer its own material instance, so these
        // changes do not touch the shared material asset.
        startingBackgroundScaleX = GetComponent<Renderer>().material.GetFloat("_BackgroundScaleX");
        startingBackgroundScaleY = GetComponent<Renderer>().material.GetFloat("_BackgroundScaleY");
        startingBackgroundScaleX2 = GetComponent<Renderer>().material.GetFloat("_BackgroundScaleX2");
        startingBackgroundScaleY2 = GetComponent<Renderer>().material.GetFloat("_BackgroundScaleY2");
        // The third background layer is optional; its baselines stay at 1 when the shader lacks
        // the property.
        if (GetComponent<Renderer>().material.HasProperty("_BackgroundScaleX3")) {
            startingBackgroundScaleX3 = GetComponent<Renderer>().material.GetFloat("_BackgroundScaleX3");
            startingBackgroundScaleY3 = GetComponent<Renderer>().material.GetFloat("_BackgroundScaleY3");
        }

        startingDistortionScaleX = GetComponent<Renderer>().material.GetFloat("_DistortionScaleX");
        startingDistortionScaleY = GetComponent<Renderer>().material.GetFloat("_DistortionScaleY");
    }

    // Update is called once per frame
    void Update() {
        if (linkToDistortionPower != Feedback.Links.None) {
            // Mathf.Lerp clamps the weighted value to 0..1, so the power never leaves
            // [DistortionPowerMin, DistortionPowerMax].
            GetComponent<Renderer>().material.SetFloat("_DistortionPower", Mathf.Lerp(DistortionPowerMin, DistortionPowerMax, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToDistortionPower], DistortionPowerLerpWeight)));
        }

        if(linkToScaleAll != Feedback.Links.None){
            // Each scale runs from Min to Max times its baseline. For example, ScaleAll 1–5 with a
            // baseline of 2 and a weighted value of 0.5 gives Lerp(2, 10, 0.5) = 6.
            GetComponent<Renderer>().material.SetFloat("_BackgroundScaleX", Mathf.Lerp(ScaleAllMin*startingBackgroundScaleX, ScaleAllMax*startingBackgroundScaleX, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToScaleAll], ScaleAllLerpWeight)));
            GetComponent<Renderer>().material.SetFloat("_BackgroundScaleY", Mathf.Lerp(ScaleAllMin * startingBackgroundScaleY, ScaleAllMax * startingBackgroundScaleY, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToScaleAll], ScaleAllLerpWeight)));

            GetComponent<Renderer>().material.SetFloat("_BackgroundScaleX2", Mathf.Lerp(ScaleAllMin * startingBackgroundScaleX2, ScaleAllMax * startingBackgroundScaleX2, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToScaleAll], ScaleAllLerpWeight)));
            GetComponent<Renderer>().material.SetFloat("_BackgroundScaleY2", Mathf.Lerp(ScaleAllMin * startingBackgroundScaleY2, ScaleAllMax * startingBackgroundScaleY2, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToScaleAll], ScaleAllLerpWeight)));
          
            // Checked each frame so one material setup can be used with or without the third
            // layer.
            if(GetComponent<Renderer>().material.HasProperty("_BackgroundScaleX3")){
                GetComponent<Renderer>().material.SetFloat("_BackgroundScaleX3", Mathf.Lerp(ScaleAllMin * startingBackgroundScaleX3, ScaleAllMax * startingBackgroundScaleX3, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToScaleAll], ScaleAllLerpWeight)));
                GetComponent<Renderer>().material.SetFloat("_BackgroundScaleY3", Mathf.Lerp(ScaleAllMin * startingBackgroundScaleY3, ScaleAllMax * startingBackgroundScaleY3, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToScaleAll], ScaleAllLerpWeight)));
            }
        }


        if (linkToScaleAll != Feedback.Links.None){
            // Distortion scales follow the same ScaleAll link and range, so the distortion keeps
            // pace with the background.
            GetComponent<Renderer>().material.SetFloat("_DistortionScaleX", Mathf.Lerp(ScaleAllMin * startingDistortionScaleX, ScaleAllMax * startingDistortionScaleX, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToScaleAll], ScaleAllLerpWeight)));
            GetComponent<Renderer>().material.SetFloat("_DistortionScaleY", Mathf.Lerp(ScaleAllMin * startingDistortionScaleY, ScaleAllMax * startingDistortionScaleY, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToScaleAll], ScaleAllLerpWeight)));
        }

        if (linkToBackgroundFade2 != Feedback.Links.None){
            GetComponent<Renderer>().material.SetFloat("_BackgroundFade2", Mathf.Lerp (backgroundFade2Min, backgroundFade2Max, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToBackgroundFade2], BackgroundFadeLerpWeight)));
        }
        if (linkToBackgroundFade3 != Feedback.Links.None){
            // The second fade link writes the shader property "_BackgroundFade3b".
            GetComponent<Renderer>().material.SetFloat("_BackgroundFade3b", Mathf.Lerp (backgroundFade3Min, backgroundFade3Max, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToBackgroundFade3], BackgroundFadeLerpWeight)));
        }

    }
}
