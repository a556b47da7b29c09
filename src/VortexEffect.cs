/*
 * Renders a vortex distortion as an image effect, using radius, angle and center fields that can
 * each follow a Feedback link value.
 */
using static Feedback;
using UnityEngine;

[AddComponentMenu("Image Effects/Displacement/Vortex"), ExecuteInEditMode]
public class VortexEffect : ImageEffectBase
{
    public Vector2 radius = new Vector2(0.4f, 0.4f);
    public float angle = 50.0f;
    public Vector2 center = new Vector2(0.5f, 0.5f);

    public Vector2 RadiusMin = new Vector2(0.0f, 0.0f);
    public Vector2 RadiusMax = new Vector2(1.0f, 1.0f);
    public Links linkToRadius = Links.None;
    public LerpWeighting RadiusLerpWeight = new LerpWeighting();
    public float AngleMin = 0f;
    public float AngleMax = 100f;
    public Links linkToAngle = Links.None;
    public LerpWeighting AngleLerpWeight = new LerpWeighting();
    public Vector2 CenterMin = new Vector2(0.0f, 0.0f);
    public Vector2 CenterMax = new Vector2(1.0f, 1.0f);
    public Links linkToCenter = Links.None;
    public LerpWeighting CenterLerpWeight = new LerpWeighting();


    private void Update()
    {
        // Each linked field is lerped between its min and max by the weighted link value, which
        // Unity's Lerp clamps to 0..1; AngleMin 0, AngleMax 100 and a value of 0.25 give an angle
        // of 25. Unlinked fields keep whatever value they were given.
        if (linkToRadius != Links.None)
        {
            radius = Vector2.Lerp(RadiusMin, RadiusMax, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToRadius], RadiusLerpWeight));
        }
        if (linkToAngle != Links.None)
        {
            angle = Mathf.Lerp(AngleMin, AngleMax, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToAngle], AngleLerpWeight));
        }

        if (linkToCenter != Links.None)
        {
            center = Vector2.Lerp(CenterMin, CenterMax, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToCenter], CenterLerpWeight));
        }
    }
    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        // Runs each time the camera renders and passes the current angle, center and radius to
        // ImageEffects.RenderDistortion along with the material field.
        ImageEffects.RenderDistortion(material, source, destination, angle, center, radius);
    }
}
