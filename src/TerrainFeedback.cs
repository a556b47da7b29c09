/*
 * Maps Feedback link values onto the active terrain's detail draw distance, detail density and
 * grass wind strength. Each value is interpolated between its Min and Max after one shared
 * weighting is applied.
 */
using UnityEngine;

public class TerrainFeedback : MonoBehaviour
{

    public Feedback.Links linkToDetailObjectDistance;
    public Feedback.Links linkToDetailObjectDensity;
    public Feedback.Links linkToWindSpeed;

    public float DetailObjectDistanceMin = 0f;
    public float DetailObjectDistanceMax = 250f;

    public float DetailObjectDensityMin = 0f;
    public float DetailObjectDensityMax = 1f;

    public float WindSpeedMin = 0f;
    public float WindSpeedMax = 1f;

    public Feedback.LerpWeighting lerpWeight;

    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        if (linkToDetailObjectDistance != Feedback.Links.None)
        {
            // Acts on Terrain.activeTerrain, so only the current active terrain is affected. For
            // example, a weighted value of 0.5 with the default range gives a distance of 125.
            Terrain.activeTerrain.detailObjectDistance  = Mathf.Lerp(DetailObjectDistanceMin, DetailObjectDistanceMax, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToDetailObjectDistance], lerpWeight));
        }

        if (linkToDetailObjectDensity != Feedback.Links.None)
        {
            Terrain.activeTerrain.detailObjectDensity = Mathf.Lerp(DetailObjectDensityMin, DetailObjectDensityMax, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToDetailObjectDensity], lerpWeight));
        }

        if (linkToWindSpeed != Feedback.Links.None)
        {
            // Wind strength is set on the terrain's TerrainData rather than on the Terrain
            // component.
            Terrain.activeTerrain.terrainData.wavingGrassStrength = Mathf.Lerp(WindSpeedMin, WindSpeedMax, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToWindSpeed], lerpWeight));
        }
    }
}
