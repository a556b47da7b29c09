/*
 * Moves a sunset scene along with session progress. Clouds and fog slide to their next positions,
 * background alpha moves toward a target, and spark scale and flow speed follow feedback links.
 * Start captures the starting positions and alpha used as lerp origins. Update does nothing until
 * a Feedback instance exists.
 */
using UnityEngine;

public class Sunset : MonoBehaviour
{
    public Transform clouds;
    public Transform fog;
    public SpriteRenderer background;
    public ParticlePlayground.PlaygroundParticlesC sparks;
    public FlowController flow;

	public Feedback.Links linkToSparksSize = Feedback.Links.SessionProgress;
	public Feedback.Links linkToFlowSpeed = Feedback.Links.SessionProgress;

	public float minSparksSize = 0f;
    public float maxSparksSize = 0.8f;

	public float minFlowSpeed = 0.04f;
	public float maxFlowSpeed = 0.24f;

	public Vector3 nextCloudsPosition = Vector3.zero;
    public Vector3 nextFogPosition = Vector3.zero;

    /// <summary>
    /// Alpha on a 0-255 scale; Start divides it by 255, so 128 becomes about 0.5.
    /// </summary>
    public int targetBackgroundAlpha = 255;

    private Vector3 startCloudsPos = Vector3.zero;
    private Vector3 startFogPos = Vector3.zero;

    private float startBackgroundAlpha;
    private float endBackgroundAlpha = 1f;

    private void Start()
    {
        if (clouds != null)
        {
            startCloudsPos = clouds.position;
        }

        if (fog != null)
        {
            startFogPos = fog.position;
        }        

        if (background != null)
        {
            startBackgroundAlpha = background.color.a;
            endBackgroundAlpha = targetBackgroundAlpha / 255f;
        }
    }

    void Update()
    {
        if (Feedback.instance != null)
        {
            if (clouds != null)
            {
                // Scaling progress by 1.15 makes clouds and fog arrive at about 87% of the
                // session; Vector3.Lerp clamps after that.
                clouds.position = Vector3.Lerp(startCloudsPos, nextCloudsPosition, Feedback.instance.GetRatioSessionTimeToDuration() * 1.15f);
            }
            if (fog != null)
            {
                fog.position = Vector3.Lerp(startFogPos, nextFogPosition, Feedback.instance.GetRatioSessionTimeToDuration() * 1.15f);
            }
            if (background != null)
            {
                Color tmpColor;
                tmpColor = background.color;
                // Background alpha reaches its target only at the very end of the session.
                tmpColor.a = Mathf.Lerp(startBackgroundAlpha, endBackgroundAlpha, Feedback.instance.GetRatioSessionTimeToDuration());
                background.color = tmpColor;
            }

            if (sparks != null && linkToSparksSize != Feedback.Links.None)
            {
                sparks.scale = Mathf.Lerp(minSparksSize, maxSparksSize, Feedback.linkValues[(int)linkToSparksSize]);
            }

            if (flow != null && linkToFlowSpeed != Feedback.Links.None)
            {
                flow.speed = Mathf.Lerp(minFlowSpeed, maxFlowSpeed, Feedback.linkValues[(int)linkToFlowSpeed]);
            }
        }
    }
}
