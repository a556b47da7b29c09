/*
 * Drives a backdrop from session progress: each frame the background sprite's alpha is blended
 * between two values using the ratio reported by Feedback, and that alpha decides which of three
 * objects are shown. While the leaves are shown, a chosen Feedback link value also sets the
 * strength of the leaves' particle attractor. Nothing happens until Feedback.instance exists.
 */
using UnityEngine;
using ParticlePlayground;


public class Awaiting : MonoBehaviour
{
    public SpriteRenderer background;
    public float defaultBackgroundAlpha;
    public float targetBackgroundAlpha;

    public float showSphereThreshold = 100f;
    public GameObject sphere;

    public float showLeavesThreshold = 100f;
    public GameObject leaves;

    public float showStarsThreshold = 100f;
    public GameObject stars;

    public PlaygroundParticlesC leavesParticles;
    public Feedback.Links linkToLeaves = Feedback.Links.Reward;
    public float leavesAttractorMin;
    public float leavesAttractorMax = 1.5f;

    // Start is called before the first frame update
    void Start()
    {
        // Inspector values are entered on a 0–255 scale and converted once to the 0–1 alpha scale,
        // so the thresholds compare directly against color alpha; the default threshold of 100
        // becomes about 0.392.
        defaultBackgroundAlpha /= 255f;
        targetBackgroundAlpha /= 255f;
        showSphereThreshold /= 255f;
        showLeavesThreshold /= 255f;
        showStarsThreshold /= 255f;
    }

    // Update is called once per frame
    void Update()
    {
        if ((background != null) && (Feedback.instance != null))
        {
            Color tempColor = background.color;
            // Mathf.Lerp clamps its t, so scaling the ratio by 1.15 makes the alpha reach its
            // target at a ratio of about 0.87 (1/1.15) and hold it there.
            tempColor.a = Mathf.Lerp(defaultBackgroundAlpha, targetBackgroundAlpha, Feedback.instance.GetRatioSessionTimeToDuration() * 1.15f);
            background.color = tempColor;

            if (sphere != null)
            {
                // SetActive is only called when the state must change, and an object is hidden
                // again if the alpha falls back below its threshold.
                if (tempColor.a >= showSphereThreshold && !sphere.activeSelf)
                {
                    sphere.SetActive(true);
                }
                else if (tempColor.a < showSphereThreshold && sphere.activeSelf)
                {
                    sphere.SetActive(false);
                }
            }
            if (leaves != null)
            {
                if (tempColor.a >= showLeavesThreshold && !leaves.activeSelf)
                {
                    leaves.SetActive(true);
                }
                else if (tempColor.a < showLeavesThreshold && leaves.activeSelf)
                {
                    leaves.SetActive(false);
                }
            }
            if (stars != null)
            {
                if (tempColor.a >= showStarsThreshold && !stars.activeSelf)
                {
                    stars.SetActive(true);
                }
                else if (tempColor.a < showStarsThreshold && stars.activeSelf)
                {
                    stars.SetActive(false);
                }
            }
            if (leavesParticles != null && linkToLeaves != Feedback.Links.None && leaves != null && leaves.activeSelf)
            {
                // A link value of 1 gives leavesAttractorMin and 0 gives leavesAttractorMax;
                // values outside 0–1 are clamped by Lerp. Only the first manipulator is changed.
                leavesParticles.manipulators[0].strength = Mathf.Lerp(leavesAttractorMin, leavesAttractorMax, 1f - Feedback.linkValues[(int)linkToLeaves]);
            }
        }
    }
}
