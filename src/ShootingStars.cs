/*
 * Drives a night-sky scene from feedback link values. It crossfades day and night backgrounds,
 * scales and fades stars, turns wind objects and shooting-star effects on in stages, and moves a
 * storm and a star-target group. Start records the original star scales, storm position,
 * star-target transform and the staggered activation steps, which later lerps use as starting
 * points. Update does nothing without a Feedback instance; otherwise it applies the background
 * blend, then the wind, star and storm helpers, then shooting-star activation and speed.
 */
using UnityEngine;

public class ShootingStars : MonoBehaviour
{
    public SpriteRenderer day;
    public SpriteRenderer night;
    
    public Transform[] stars;
    public GameObject[] winds;
    public Transform storm;
    public Transform starsTargets;
    public EffectRandomTarget effectRandomTarget;

    public Feedback.Links linkToBackgroundBlending = Feedback.Links.SessionProgress;
    public Feedback.Links linkToStarsScale = Feedback.Links.SessionProgress;
    public Feedback.Links linkToStarsAlpha = Feedback.Links.SessionProgress;
    public Feedback.Links linkToWindActivation = Feedback.Links.SessionProgress;
    public Feedback.Links linkToWindAlpha = Feedback.Links.SessionProgress;
    public Feedback.Links linkToStormPosition = Feedback.Links.SessionProgress;
    public Feedback.Links linkToStarsTargetsPosition = Feedback.Links.SessionProgress;
    public Feedback.Links linkToStarsTargetsScale = Feedback.Links.SessionProgress;
    public Feedback.Links linkToShootingStarsSpeed = Feedback.Links.SessionProgress;

    public float maxBackgroundBlending = 1f;
    public Vector3 minStarsScale = new Vector3(0.1f, 0.1f, 0.1f);
    public float minBackgroundBlending = 0f;
    public float minStarsAlpha = 0f;
    public float maxStarsAlpha = 1f;
    public float minWindAlpha = 0f;
    public float maxWindAlpha = 1f;

    public float minShootingStarsSpeed = 1f;
    public float maxShootingStarsSpeed = 5f;

    public Vector3 targetStormPos;
    public Vector3 targetStormPos2;
    public Vector3 targetStarsTargetsPos;
    public Vector3 targetStarsTargetsScale;

    /// <summary>
    /// Original scale of each star from Start, indexed like stars.
    /// </summary>
    private Vector3[] defaultStarScales;
    
    private Vector3 defaultStormPos;
    private Vector3 defaultStarsTargetsPos;
    private Vector3 defaultStarsTargetsScale;

    private float windActivationInterval;
    private float shootingStarsActivationInterval;

    void Start()
    {
        defaultStarScales = new Vector3[stars.Length];

        for (int i = 0; i < defaultStarScales.Length; i++)
        {
            defaultStarScales[i] = stars[i].localScale;
        }

        // Wind i activates at session progress (i + 1) / (winds.Length + 1), so 3 winds start at
        // 0.25, 0.5 and 0.75.
        windActivationInterval = 1f / (winds.Length + 1);

        if (effectRandomTarget != null)
        {
            // Same staggering for shooting-star effects; it stays zero when no effect holder is
            // assigned.
            shootingStarsActivationInterval = 1f / (effectRandomTarget.effectSettings.Length + 1);
        }

        if (storm != null)
        {
            defaultStormPos = storm.position;
        }

        if (starsTargets != null)
        {
            defaultStarsTargetsPos = starsTargets.position;
            defaultStarsTargetsScale = starsTargets.localScale;
        }
    }

    void Update()
    {
        if (Feedback.instance == null)
            return;

        if (linkToBackgroundBlending != Feedback.Links.None)
        {
            Color tmpColor;

            if (day != null)
            {
                tmpColor = day.color;
                // Day fades out as night fades in; with limits 0 and 1 and a link value of 0.3,
                // day alpha is 0.7 and night alpha 0.3.
                tmpColor.a = Mathf.Lerp(minBackgroundBlending, maxBackgroundBlending, 1f - Feedback.linkValues[(int)linkToBackgroundBlending]);
                day.color = tmpColor;
            }
            if (night != null)
            {
                tmpColor = night.color;
                tmpColor.a = Mathf.Lerp(minBackgroundBlending, maxBackgroundBlending, Feedback.linkValues[(int)linkToBackgroundBlending]);
                night.color = tmpColor;
            }          
        }

        ChangeWindSettings();
        ChangeStarsSettings();

        ChangeStormSettings();

        if (effectRandomTarget != null)
        {
            // i holds the effect count and j is the loop index.
            for (int i = effectRandomTarget.effectSettings.Length, j = 0; j < i; j++)
            {
                float startActivationTime = (j + 1) * shootingStarsActivationInterval;

                // Progress is remapped so that nothing starts before 0.4. With two effects (step
                // 1/3), the first needs progress of about 0.596 and the second about 0.792.
                if (((Feedback.instance.GetRatioSessionTimeToDuration() - 0.4f) * 1.7f) >= startActivationTime)
                {
                    if (!effectRandomTarget.effectSettings[j].gameObject.activeSelf)
                    {
                        effectRandomTarget.effectSettings[j].gameObject.SetActive(true);
                    }
                }
                else
                {
                    if (effectRandomTarget.effectSettings[j].gameObject.activeSelf)
                    {
                        effectRandomTarget.effectSettings[j].gameObject.SetActive(false);
                    }
                }
                // Speed is only pushed to effects that are active after the check above.
                if (effectRandomTarget.effectSettings[j].gameObject.activeSelf)
                {
                    effectRandomTarget.effectSettings[j].MoveSpeed = Mathf.Lerp(minShootingStarsSpeed, maxShootingStarsSpeed, Feedback.linkValues[(int)linkToShootingStarsSpeed]);
                }
            }
        }
    }

    void ChangeWindSettings()
    {
        // Either link alone is enough to enter the loop; each part below checks its own link.
        if (linkToWindActivation != Feedback.Links.None ||
        linkToWindAlpha != Feedback.Links.None)
        {
            for (int i = 0; i < winds.Length; i++)
            {
                if (linkToWindActivation != Feedback.Links.None)
                {               
                    float startActivationTime = (i + 1) * windActivationInterval;
                
                    // A wind turns back off if progress falls below its threshold.
                    if (Feedback.instance.GetRatioSessionTimeToDuration() >= startActivationTime)
                    {
                        if (!winds[i].activeSelf)
                        {
                            winds[i].SetActive(true);
                        }
                    }
                    else
                    {
                        if (winds[i].activeSelf)
                        {
                            winds[i].SetActive(false);
                        }
                    }
                }

                if (linkToWindAlpha != Feedback.Links.None)
                {
                    Color tmpColor = winds[i].GetComponent<Renderer>().material.GetColor("_MainColor");
                    // Wind alpha follows the exponentially weighted link value on the material's
                    // _MainColor.
                    tmpColor.a = Mathf.Lerp(minWindAlpha, maxWindAlpha, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToWindAlpha], Feedback.LerpWeighting.Exponential));
                    winds[i].GetComponent<Renderer>().material.SetColor("_MainColor", tmpColor);
                }
            }
        }
    }

    void ChangeStormSettings()
    {
        if (linkToStormPosition != Feedback.Links.None && storm != null)
        {
            float st = Feedback.linkValues[(int)linkToStormPosition];

            // Two-stage path: below 0.33 the storm moves from its start toward targetStormPos,
            // getting 0.99 of the way by 0.33.
            if (st < 0.33f)
            {
                //0 - 0.33f
                storm.position = Vector3.Lerp(defaultStormPos, targetStormPos, st * 3f);
            }
            else
            {
                // Above that it moves from targetStormPos to targetStormPos2; a value of 0.5 gives
                // t = 0.51, t reaches 1 near 0.663, and Vector3.Lerp clamps beyond.
                st -= 0.33f;
                storm.position = Vector3.Lerp(targetStormPos, targetStormPos2, st * 3f);
            }
        }
    }

    void ChangeStarsSettings()
    {
        if (linkToStarsScale != Feedback.Links.None ||
            linkToStarsAlpha != Feedback.Links.None)
        {
            for (int i = 0; i < stars.Length; i++)
            {
                if (linkToStarsScale != Feedback.Links.None)
                {
                    // Stars grow from minStarsScale up to 1.2 times their original scale.
                    stars[i].localScale = Vector3.Lerp(minStarsScale, defaultStarScales[i] * 1.2f, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToStarsScale], Feedback.LerpWeighting.Exponential));
                }
                
                if (linkToStarsAlpha != Feedback.Links.None)
                {
                    float tmpValue = Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToStarsAlpha], Feedback.LerpWeighting.Exponential);
                    Color tmpColor = stars[i].GetComponent<Renderer>().material.GetColor("_MainColor");

                    // Alpha is V-shaped in the weighted value: it falls from max to min between 0
                    // and 0.25, rises back to max at 0.5 and stays there; 0.1 and 0.4 both give t
                    // = 0.6.
                    if (tmpValue < 0.25f)
                    {
                        tmpColor.a = Mathf.Lerp(minStarsAlpha, maxStarsAlpha, 1f - tmpValue * 4f);
                    }
                    else
                    {
                        tmpValue -= 0.25f;
                        tmpColor.a = Mathf.Lerp(minStarsAlpha, maxStarsAlpha, tmpValue * 4f);
                    }
                    stars[i].GetComponent<Renderer>().material.SetColor("_MainColor", tmpColor);
                }
            }
        }

        if (starsTargets != null)
        {
            if (linkToStarsTargetsPosition != Feedback.Links.None)
            {
                // Position and scale start from the values captured in Start and reach the targets
                // at a link value of 1.
                starsTargets.position = Vector3.Lerp(defaultStarsTargetsPos, targetStarsTargetsPos, Feedback.linkValues[(int)linkToStarsTargetsPosition]);
            }

            if (linkToStarsTargetsScale != Feedback.Links.None)
            {
                starsTargets.localScale = Vector3.Lerp(defaultStarsTargetsScale, targetStarsTargetsScale, Feedback.linkValues[(int)linkToStarsTargetsScale]);
            }
        }
    }
}
