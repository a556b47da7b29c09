/*
 * Drives a scripted scene of backgrounds, fog, planets, a player object and particle and post
 * effects from one session progress value, read each frame from Feedback.instance. Update reads
 * that ratio and cross-fades the backgrounds and fog, and MoveFog sets the current background
 * index. When that index changes, EnableEffects switches on the objects tied to the new
 * background, switches off those of the old one, and snaps the player to that stage's start or end
 * pose depending on ProgressForward. Most other steps map the ratio into a (start, end) window
 * with IsCurTimeInBounds and GetCurTimeRatioInBounds, then lerp a position, alpha, turbulence or
 * scale across it. Rocket trails and cactus needles follow Feedback.Reward instead. Start has to
 * run before Update because it stores the default background alphas, builds the fog windows and
 * derives the reversed planet paths.
 */
using UnityEngine;
using ParticlePlayground;

public class JourneyToTheRedPlanet : MonoBehaviour
{
    /// <summary>
    /// Parallel to backgroundChangeTimes: Start only sets up fading when both arrays have the same
    /// non-zero length, and during window i sprite i cross-fades into sprite i+1.
    /// </summary>
    public SpriteRenderer[] backgroundsSequence;
    public Vector2[] backgroundChangeTimes;
    /// <summary>
    /// Needs one more entry than backgroundChangeTimes, because MoveFog skips all fog work unless
    /// fogs and fogMovementTime have equal lengths; fog 0 belongs to the opening window and fog i
    /// to the switch into background i.
    /// </summary>
    public Transform[] fogs;

    // Planet's local position times (by session progress)
    // First value - start time
    // Second value - finish time
    [System.Serializable]
    public struct MovementInfo
    {
        public Transform objTransform;
        /// <summary>
        /// startPos, targetPos and changePosTime are parallel per segment: during changePosTime[j]
        /// the object is lerped from startPos[j] to targetPos[j], so the position arrays need at
        /// least as many entries as changePosTime.
        /// </summary>
        public Vector3[] startPos;
        public Vector3[] targetPos;
        public Vector2[] changePosTime;
        /// <summary>
        /// Read only for the player, by EnableEffects, as the rotation applied when the background
        /// with this entry's index becomes current.
        /// </summary>
        public Vector3 eulerAngles;
    }
    public MovementInfo[] planetsMovement;
    /// <summary>
    /// Filled in Start as the reverse of planetsMovement: each entry takes the paired entry's
    /// targets as its starts and its starts as its targets, while keeping its own changePosTime
    /// windows.
    /// </summary>
    public MovementInfo[] planetsMovement2;
    public Transform player;
    /// <summary>
    /// Indexed by background: EnableEffects uses entry n when background n becomes current, while
    /// ChangePlayerPosition searches all entries for one whose overall span covers the current
    /// ratio.
    /// </summary>
    public MovementInfo[] playerMovement;
    public PlaygroundParticlesC lightPoints;
    public float lightPointTargetScale = 1.2f;
    public Vector2 lightPointScaleTime = new Vector2(0f, 0.1f); // When light points scale should be changed
    float lightPointStartScale = 0.1f;
    public Transform[] rocketTrailsObjects;
    /// <summary>
    /// Used in two ways: rocketTrailsParticles lerp size and position by the squared reward, while
    /// the purple trail entries use only changeSizeTime and the two local positions, as a time
    /// window for movement.
    /// </summary>
    [System.Serializable]
    public struct RocketTrailInfo
    {
        public ParticleSystem particleSystem;
        public Transform transform;
        public float startSize;
        public float targetSize;
        public Vector2 changeSizeTime;
        public bool compensatePosition;
        public Vector3 startLocalPos;
        public Vector3 targetLocalPos;
    }
    public RocketTrailInfo[] rocketTrailsParticles;
    public GameObject[] whitePlanets;
    public GameObject greenPlanet;
    public PlaygroundParticlesC lightPoints_2;
    /// <summary>
    /// Window over which the turbulence of lightPoints_2 goes from its start value to its target
    /// value.
    /// </summary>
    public Vector2 lightPoints_2_Time = Vector2.zero;
    public float lightPoints_2_StartScale = 1f;
    public float lightPoints_2_StartTurbulence = 0f;
    public float lightPoints_2_TargetScale = 2f;
    public float lightPoints_2_TargetTurbulence = 8f;
    /// <summary>
    /// Parallel to showWindTimes and showWindTimes2; each wind mesh is faded through the _MainColor
    /// alpha of its material.
    /// </summary>
    public MeshRenderer[] wind;
    public Vector2[] showWindTimes;
    public Vector2[] showWindTimes2;
    public RocketTrailInfo purpleRocketTrail;
    public Transform magicCircle;
    public MeshRenderer[] stars;
    public GameObject cactuses;
    public PlaygroundParticlesC tumbleweed;
    public PlaygroundParticlesC[] needles;
    /// <summary>
    /// Parallel to needles; ChangeCactusesNeedlesScale does nothing unless both arrays have the
    /// same length.
    /// </summary>
    public float[] needleTargetScale;
    public float tumbleweedTargetTurbulence = 3f;
    public Vector2 tumbleweedChangeTurbulenceTime = Vector2.zero;
    public Vector2 needleScaleChangeTime = Vector2.zero;
    public ParticleSystem heatWaves;
    public GameObject[] birds;
    public GameObject clouds;
    public PlaygroundParticlesC[] runwayPoints;
    public Vector2 heatWavesShowTime = Vector2.zero;
    /// <summary>
    /// x is the heat waves' start-colour alpha at the start of the window and y the alpha at its
    /// end.
    /// </summary>
    public Vector2 heatWavesAlpha = new Vector2(0f, 1f);
    public Vector2 magicCircleMovementTime = Vector2.zero;
    public Vector3 magicCircleStartPos = Vector3.zero;
    public Vector3 magicCircleTargetPos = Vector3.zero;
    public Vector2 showStarsTime = Vector2.zero;
    public Vector2 cloudsShowTime = Vector2.zero;
    public Vector2 runwayPointsShowTime = Vector2.zero;
    public Aubergine.PP_Bleach bleach;
    /// <summary>
    /// Each entry is a (from, to) opacity pair for the window at the same index in
    /// bleachChangeTime.
    /// </summary>
    public Vector2[] bleachOpacity;
    public Vector2[] bleachChangeTime;
		public RocketTrailInfo purpleRocketTrail2;
    public MotionBlur motionBlur;
		/// <summary>
		/// x is the blur amount at the start of motionBlurChangeTime and y the amount at its end.
		/// </summary>
		public Vector2 motionBlurAmount = new Vector2(0f, 0.5f);
		public Vector2 motionBlurChangeTime = Vector2.zero;
		public PlaygroundParticlesC lightPoints_3;
		public PlaygroundParticlesC lightPoints_4;
		public float lightPoints_3_4_TargetVelocity = 6f;
		/// <summary>
		/// One shared window in which lightPoints_3 and lightPoints_4 raise their lifetime velocity
		/// scale from 1 to the target.
		/// </summary>
		public Vector2 lightPoints_3_4_Time = Vector2.zero;

    /// <summary>
    /// Alpha that each background sprite had in the scene, captured in Start before all of them are
    /// made transparent; each fade treats it as the fully shown level.
    /// </summary>
    float[] defaultBackgroundAlpha;
    int backgroundIndex = 0; // Which background sprite is it and the order of its fading
    /// <summary>
    /// One window per fog: index 0 is the opening window, and index i+1 copies
    /// backgroundChangeTimes[i].
    /// </summary>
    Vector2[] fogMovementTime;
    float curSessionRatio, prevSessionRatio;
    /// <summary>
    /// Current background. Only MoveFog writes it, and Update compares it each frame to decide when
    /// to call EnableEffects.
    /// </summary>
    int curBackgroundIndex;
    /// <summary>
    /// Index of a fog that MoveFog switched on, or -1. Once the ratio is outside every fog window,
    /// that fog is faded to zero and switched off. Only the most recent such fog is remembered.
    /// </summary>
    int fogIndexToDeactivate = -1;
    bool prevProgressForward = true;

    private void Awake()
    {
        // Hidden before the first frame so the cactuses appear only when background 3 is enabled;
        // ChangeCactusesNeedlesScale also works only while they are active.
        if (cactuses != null)
        {
            cactuses.SetActive(false);
        }
    }

    private void Start()
    {
        // If the two background arrays differ in length or are empty, neither
        // defaultBackgroundAlpha nor fogMovementTime is created.
        if (backgroundsSequence.Length > 0 &&
            backgroundsSequence.Length == backgroundChangeTimes.Length)
        {
            defaultBackgroundAlpha = new float[backgroundsSequence.Length];
            Color color = new Color();

            // Records each sprite's own alpha and then hides the sprite, so every background
            // starts invisible.
            for (int i = 0; i < backgroundChangeTimes.Length; i++)
            {
                color = backgroundsSequence[i].color;
                defaultBackgroundAlpha[i] = color.a;
                color.a = 0f;
                backgroundsSequence[i].color = color;
            }

            // Only the first background is restored, matching the starting value 0 of
            // curBackgroundIndex.
            color = backgroundsSequence[0].color;
            color.a = defaultBackgroundAlpha[0];
            backgroundsSequence[0].color = color;

            // fogMovementTime length is greater than backgroundChangeTimes
            // cause we should fade in the fog after the session starts
            // (if the progress is backwards we should fade it at the last background)
            fogMovementTime = new Vector2[backgroundChangeTimes.Length + 1];
            // With the window (0, 0.015), fog 0 stays opaque until 0.0075 and is clear by 0.015,
            // because MoveFog never fades fog 0 in.
            fogMovementTime[0] = new Vector2(0f, 0.015f);

            for (int i = 0; i < backgroundChangeTimes.Length; i++)
            {
                fogMovementTime[i + 1] = new Vector2(backgroundChangeTimes[i].x,
                    backgroundChangeTimes[i].y);
            }
        }
        // The reversed paths are derived only when both planet arrays have the same length;
        // otherwise planetsMovement2 keeps its inspector values and a warning is logged.
        if (planetsMovement2.Length == planetsMovement.Length)
        {
            for (int i = 0; i < planetsMovement2.Length; i++)
            {
                // Array of start positions
                planetsMovement2[i].startPos = new Vector3[planetsMovement[i].targetPos.Length];
                // Assigning the array shares it with planetsMovement[i], so changing a point of
                // one path at run time also changes the other.
                planetsMovement2[i].startPos = planetsMovement[i].targetPos;

                // Array of target positions
                planetsMovement2[i].targetPos = new Vector3[planetsMovement[i].startPos.Length];
                planetsMovement2[i].targetPos = planetsMovement[i].startPos;
            }
        }
        else
        {
            Debug.LogWarning("Wrong planet movement length!");
        }

        if (lightPoints != null)
        {
            lightPointStartScale = lightPoints.scale;
        }
    }

    /// <summary>
    /// The background switch is detected only after MoveFog has run, and the effect steps that
    /// follow see the objects EnableEffects has just toggled.
    /// </summary>
    private void Update()
    {
        // Nothing animates until a Feedback instance exists, since every step reads its session
        // ratio or its progress direction.
        if (Feedback.instance == null)
        {
            return;
        }

        curSessionRatio = Feedback.instance.GetRatioSessionTimeToDuration();

        // Captured before MoveFog can change the index this frame, so ChangeBackground, which runs
        // first, works from the previous frame's index.
        int curBackgroundIndexOld = curBackgroundIndex;

        ChangeBackground();
        MoveFog();

        MovePlanets();
        ChangePlayerPosition();

        // Runs only on frames where MoveFog moved the current background, so each stage's objects
        // are toggled once per switch: the new one on, then the old one off.
        if (curBackgroundIndex != curBackgroundIndexOld)
        {
            EnableEffects(curBackgroundIndex, true);
            EnableEffects(curBackgroundIndexOld, false);
        }

        ShowRocketTrails();
        ChangeLightPointsSettings();
        ShowWind();
        HidePurpleRocketTrail();
        MoveMagicCircle();
        ShowStars();
        ShowClouds();
        ShowRunwayPoints();
        ChangeBleachOpacity();
        ChangeTumbleweedTurbulence();
        ChangeCactusesNeedlesScale();
        ShowHeatWaves();
        ChangeMotionBlurAmount();

        prevSessionRatio = curSessionRatio;
        prevProgressForward = Feedback.instance.ProgressForward;
    }

    /// <summary>
    /// Both ends are inclusive, so at a shared boundary two adjacent windows both match. Callers
    /// write only while the ratio is inside a window, so values outside it keep whatever the last
    /// in-window frame set.
    /// </summary>
    bool IsCurTimeInBounds(Vector2 timeBounds)
    {
        return curSessionRatio >= timeBounds.x && curSessionRatio <= timeBounds.y;
    }

    /// <summary>
    /// Maps the session ratio onto 0..1 across the window. For (0.2, 0.4) and a ratio of 0.3 it
    /// returns (0.3 - 0.2) / 0.2 = 0.5. It clamps to 0 before the start and to 1 past the end. A
    /// zero-width window skips the division and returns its clamped width, about 0.
    /// </summary>
    float GetCurTimeRatioInBounds(Vector2 timeBounds)
    {
        float dt = timeBounds.y - timeBounds.x;

        if (!Mathf.Approximately(dt, 0f))
        {
            dt = (curSessionRatio - timeBounds.x) / dt;
        }

        return Mathf.Clamp01(dt);
    }

    /// <summary>
    /// Cross-fades neighbouring backgrounds inside a change window, and otherwise pins the current
    /// background at full alpha.
    /// </summary>
    void ChangeBackground()
    {
        if (defaultBackgroundAlpha.Length == 0)
        {
            return;
        }

        Color color;
        bool inAChangeTime = false;

        // The last entry of backgroundChangeTimes has no following sprite, so the loop stops one
        // short; that entry still sets the timing of the last fog.
        for (int i = 0; i < backgroundChangeTimes.Length - 1; i++)
        {
            // If curtime is in between of the time when two backgrounds switch their opacities
            if (IsCurTimeInBounds(backgroundChangeTimes[i]))
            {
                // Fading the previous background
                color = backgroundsSequence[i].color;
                // Example: for the window (0.5, 0.6) at a ratio of 0.55, t is 0.5, so sprite i
                // sits at half its default alpha and sprite i+1 at half of its own.
                color.a = Mathf.Lerp(defaultBackgroundAlpha[i], 0f,
                    GetCurTimeRatioInBounds(backgroundChangeTimes[i]));

                backgroundsSequence[i].color = color;

                // Fading the next background
                color = backgroundsSequence[i + 1].color;
                color.a = Mathf.Lerp(0f, defaultBackgroundAlpha[i + 1],
                    GetCurTimeRatioInBounds(backgroundChangeTimes[i]));

                backgroundsSequence[i + 1].color = color;
                inAChangeTime = true;

                // Only the first matching window is faded, so at a shared boundary the earlier
                // window wins.
                break;
            }
        }

        // Between windows the current background is forced to full alpha and the one just left is
        // cleared, which settles fades that the ratio skipped past.
        if (!inAChangeTime)
        {
            color = backgroundsSequence[curBackgroundIndex].color;
            color.a = defaultBackgroundAlpha[curBackgroundIndex];
            backgroundsSequence[curBackgroundIndex].color = color;
            int prevIndex = -1;

            // The background just left lies behind the direction of travel: going forward from 3
            // clears 2, and going backward from 3 clears 4.
            if (Feedback.instance.ProgressForward)
            {
                prevIndex = curBackgroundIndex - 1;
            }
            else
            {
                prevIndex = curBackgroundIndex + 1;
            }

            // Skipped at either end of the sequence; for example, background 0 going forward has
            // no index -1.
            if (prevIndex >= 0 && prevIndex < backgroundsSequence.Length)
            {
                color = backgroundsSequence[prevIndex].color;
                color.a = 0f;
                backgroundsSequence[prevIndex].color = color;
            }
        }
    }

    /// <summary>
    /// Fades each fog in over the first half of its window and out over the second half, and moves
    /// curBackgroundIndex at the fog's peak in the direction of travel.
    /// </summary>
    void MoveFog()
    {
        if (fogMovementTime.Length == 0 || fogs.Length != fogMovementTime.Length)
        {
            return;
        }

        Vector2 time1 = new Vector2();
        Vector2 time2 = new Vector2();
        bool inChangeTime = false;

        for (int i = 0; i < fogMovementTime.Length; i++)
        {
            if (IsCurTimeInBounds(fogMovementTime[i]))
            {
                // Example: the window (0.2, 0.4) has its middle at 0.3. At a ratio of 0.25 the fog
                // alpha is 0.5 on the way up, and at 0.35 it is 0.5 on the way down.
                float middlePoint = (fogMovementTime[i].x + fogMovementTime[i].y) / 2f;
                time1.x = fogMovementTime[i].x;
                time1.y = middlePoint;
                time2.x = time1.y;
                time2.y = fogMovementTime[i].y;

                // Fog 0 takes the fade-out branch even before its middle, where the clamped ratio
                // is still 0 and the alpha stays at 1.
                if (curSessionRatio <= middlePoint && i != 0)
                {
                    Color col = fogs[i].GetComponent<Renderer>().material.GetColor("_TintColor");
                    col.a = Mathf.Lerp(0f, 1f, GetCurTimeRatioInBounds(time1));
                    fogs[i].GetComponent<Renderer>().material.SetColor("_TintColor", col);

                    if (!Feedback.instance.ProgressForward)
                    {
                        // Going backward, the earlier background becomes current once the ratio
                        // drops below the fog's middle, while the fog is at its densest.
                        curBackgroundIndex = i - 1;
                    }
                }
                else
                {
                    Color col = fogs[i].GetComponent<Renderer>().material.GetColor("_TintColor");
                    col.a = Mathf.Lerp(1f, 0f, GetCurTimeRatioInBounds(time2));
                    fogs[i].GetComponent<Renderer>().material.SetColor("_TintColor", col);

                    if (Feedback.instance.ProgressForward)
                    {
                        // Going forward, background i becomes current once the ratio passes the
                        // middle, because fog i covers the switch from background i-1 to i.
                        curBackgroundIndex = i;
                    }
                }

                // Remembers a fog activated here so it can be switched off later; a fog that was
                // already active is not recorded.
                if (!fogs[i].gameObject.activeSelf)
                {
                    fogIndexToDeactivate = i;
                    fogs[i].gameObject.SetActive(true);
                }

                inChangeTime = true;
                break;
            }
        }

        // Outside all windows the remembered fog is cleared and deactivated once, and then
        // forgotten.
        if (!inChangeTime && fogIndexToDeactivate >= 0)
        {
            Color col = fogs[fogIndexToDeactivate].GetComponent<Renderer>().material.GetColor("_TintColor");
            col.a = 0f;
            fogs[fogIndexToDeactivate].GetComponent<Renderer>().material.SetColor("_TintColor", col);
            fogs[fogIndexToDeactivate].gameObject.SetActive(false);
            fogIndexToDeactivate = -1;
        }
    }

    /// <summary>
    /// Every segment whose window contains the ratio is applied in order, so at a shared boundary
    /// the later segment's start position wins. Planets keep their position outside all segments.
    /// </summary>
    void MovePlanets()
    {
        // First type of planets movement
        for (int i = 0; i < planetsMovement.Length; i++)
        {
            int posAmount = planetsMovement[i].changePosTime.Length;

            if (posAmount > 0)
            {
                // Overall span from the first segment's start to the last segment's end; this
                // covers all segments only when they are listed in time order.
                Vector2 startFinishTime = new Vector2(planetsMovement[i].changePosTime[0].x,
                    planetsMovement[i].changePosTime[posAmount - 1].y);

                if (IsCurTimeInBounds(startFinishTime))
                {
                    for (int j = 0; j < posAmount; j++)
                    {
                        if (IsCurTimeInBounds(planetsMovement[i].changePosTime[j]) &&
                        planetsMovement[i].objTransform != null)
                        {
                            planetsMovement[i].objTransform.localPosition =
                                Vector3.Lerp(planetsMovement[i].startPos[j],
                                    planetsMovement[i].targetPos[j],
                                    GetCurTimeRatioInBounds(planetsMovement[i].changePosTime[j]));
                        }
                    }
                }
            }
        }

        // Second type of planets movement
        for (int i = 0; i < planetsMovement2.Length; i++)
        {
            // Same walk over the reversed paths built in Start, using the windows of
            // planetsMovement2 itself.
            int posAmount = planetsMovement2[i].changePosTime.Length;

            if (posAmount > 0)
            {
                Vector2 startFinishTime = new Vector2(planetsMovement2[i].changePosTime[0].x,
                    planetsMovement2[i].changePosTime[posAmount - 1].y);

                if (IsCurTimeInBounds(startFinishTime))
                {
                    for (int j = 0; j < posAmount; j++)
                    {
                        if (IsCurTimeInBounds(planetsMovement2[i].changePosTime[j]) &&
                        planetsMovement2[i].objTransform != null)
                        {
                            planetsMovement2[i].objTransform.localPosition =
                                Vector3.Lerp(planetsMovement2[i].startPos[j],
                                    planetsMovement2[i].targetPos[j],
                                    GetCurTimeRatioInBounds(planetsMovement2[i].changePosTime[j]));
                        }
                    }
                }
            }
        }
        
    }

    /// <summary>
    /// Unlike MovePlanets, this stops at the first entry whose overall span covers the ratio, and
    /// within that entry at the first matching segment, so only one segment moves the player per
    /// frame.
    /// </summary>
    void ChangePlayerPosition()
    {
        if (playerMovement.Length == 0 || player == null)
        {
            return;
        }

        for (int i = 0; i < playerMovement.Length; i++)
        {
            // Each entry needs at least one segment, because its first and last windows are read
            // without a length check.
            int posAmount = playerMovement[i].changePosTime.Length;
            Vector2 startFinishTime = new Vector2(playerMovement[i].changePosTime[0].x,
                playerMovement[i].changePosTime[posAmount - 1].y);

            if (IsCurTimeInBounds(startFinishTime))
            {
                for (int j = 0; j < posAmount; j++)
                {
                    if (IsCurTimeInBounds(playerMovement[i].changePosTime[j]))
                    {
                        player.transform.localPosition =
                            Vector3.Lerp(playerMovement[i].startPos[j],
                                playerMovement[i].targetPos[j],
                                GetCurTimeRatioInBounds(playerMovement[i].changePosTime[j]));

                        return;
                    }
                }

                // When the ratio is inside an entry's span but in a gap between its segments, the
                // player keeps its last position and later entries are not tried.
                return;
            }
        }
    }

    /// <summary>
    /// Turns one stage's objects on or off for background indices 0 to 6; any other index toggles
    /// nothing but still reaches the player snap at the end.
    /// </summary>
    void EnableEffects(int backgroundIndex, bool enable)
    {
        switch (backgroundIndex)
        { 
            case 0:
                {
                    if (greenPlanet != null)
                    {
                        greenPlanet.SetActive(enable);
                    }

                    for (int i = 0; i < rocketTrailsObjects.Length; i++)
                    {
                        if (rocketTrailsObjects[i] != null)
                        {
                            rocketTrailsObjects[i].gameObject.SetActive(enable);
                        }
                    }

                    if (lightPoints != null)
                    {
                        lightPoints.gameObject.SetActive(enable);
                    }
                }
                break;
            case 1:
                {
                    if (lightPoints_2 != null)
                    {
                        lightPoints_2.gameObject.SetActive(enable);
                    }

                    for (int i = 0; i < whitePlanets.Length; i++)
                    {
                        if (whitePlanets[i] != null)
                        {
                            // Leaving background 1, the white planets are turned off only while
                            // progress is forward, so when the session moves back into 0 they stay
                            // as they are.
                            if (enable || Feedback.instance.ProgressForward)
                            {
                                whitePlanets[i].SetActive(enable);
                            }
                        }
                    }

                    for (int i = 0; i < wind.Length; i++)
                    {
                        if (wind[i] != null)
                        {
                            // Wind alpha is zeroed on every toggle so that ShowWind's fades begin
                            // from invisible.
                            Color color = wind[i].GetComponent<Renderer>().material.GetColor("_MainColor");
                            color.a = 0f;
                            wind[i].GetComponent<Renderer>().material.SetColor("_MainColor", color);
                            wind[i].gameObject.SetActive(enable);
                        }
                    }

                    if (purpleRocketTrail.transform != null)
                    {
                        purpleRocketTrail.transform.gameObject.SetActive(enable);
                    }
								}
                break;
            case 2:
                {
                    for (int i = 0; i < stars.Length; i++)
                    {
                        stars[i].gameObject.SetActive(enable);
                    }

                    if (magicCircle != null)
                    {
                        magicCircle.gameObject.SetActive(enable);
                    }
								}
                break;
            case 3:
                {
                    if (cactuses != null)
                    {
                        cactuses.SetActive(enable);
                    }

                    if (tumbleweed != null)
                    {
                        tumbleweed.gameObject.SetActive(enable);
                    }

                    // Needles restart at zero scale each time background 3 is entered;
                    // ChangeCactusesNeedlesScale then grows them with the reward.
                    if (enable)
                    {
                        for (int i = 0; i < needles.Length; i++)
                        {
                            needles[i].scale = 0f;
                        }
                    }
								}
                break;
            case 4:
                {
                    for (int i = 0; i < birds.Length; i++)
                    {
                        birds[i].SetActive(enable);
                    }

                    if (clouds != null)
                    {
                        PlaygroundParticlesC cloudsEmitter = clouds.GetComponent<PlaygroundParticlesC>();

                        if (cloudsEmitter)
                        {
                            // Alpha key 1 of the clouds' lifetime gradient is reset to 0 so that
                            // ShowClouds can fade it in; the gradient needs at least two alpha
                            // keys.
                            GradientAlphaKey[] alphaKeys = cloudsEmitter.lifetimeColor.alphaKeys;
                            alphaKeys[1] = new GradientAlphaKey(0f, alphaKeys[1].time);
                            cloudsEmitter.lifetimeColor.SetKeys(cloudsEmitter.lifetimeColor.colorKeys,
                                alphaKeys);
                        }

                        clouds.SetActive(enable);
                    }

                    for (int i = 0; i < runwayPoints.Length; i++)
                    {
                        runwayPoints[i].gameObject.SetActive(enable);

                        GradientAlphaKey[] alphaKeys = runwayPoints[i].lifetimeColor.alphaKeys;
                        // Both alpha keys start at 0, ready for ShowRunwayPoints to raise them.
                        alphaKeys[0] = new GradientAlphaKey(0f, alphaKeys[0].time);
                        alphaKeys[1] = new GradientAlphaKey(0f, alphaKeys[1].time);
                        runwayPoints[i].lifetimeColor.SetKeys(runwayPoints[i].lifetimeColor.colorKeys,
                            alphaKeys);
                    }

                    if (bleach != null)
                    {
                        // Bleach starts from 0 opacity, which is where ChangeBleachOpacity's fades
                        // take it from.
                        bleach.opacity = 0f;
                        bleach.enabled = enable;
                    }
								}
                break;
            case 5:
                {
                    if (lightPoints_2 != null)
                    {
                        lightPoints_2.gameObject.SetActive(enable);
                    }

                    for (int i = 0; i < whitePlanets.Length; i++)
                    {
                        if (whitePlanets[i] != null)
                        {
                            // Mirror of background 1: leaving 5, the white planets are turned off
                            // only while progress is backward, so they stay when the session moves
                            // on to 6.
                            if (enable || !Feedback.instance.ProgressForward)
                            {
                                whitePlanets[i].SetActive(enable);
                            }
                        }
                    }

                    for (int i = 0; i < wind.Length; i++)
                    {
                        if (wind[i] != null)
                        {
                            Color color = wind[i].GetComponent<Renderer>().material.GetColor("_MainColor");
                            color.a = 0f;
                            wind[i].GetComponent<Renderer>().material.SetColor("_MainColor", color);
                            wind[i].gameObject.SetActive(enable);
                        }
                    }

                    if (purpleRocketTrail.transform != null)
                    {
                        purpleRocketTrail.transform.gameObject.SetActive(enable);
                    }
								}
                break;
            case 6:
                {
                    if (greenPlanet != null)
                    {
                        greenPlanet.SetActive(enable);
                    }

                    for (int i = 0; i < rocketTrailsObjects.Length; i++)
                    {
                        if (rocketTrailsObjects[i] != null)
                        {
                            rocketTrailsObjects[i].gameObject.SetActive(enable);
                        }
                    }

                    if (lightPoints_3 != null)
                    {
                        lightPoints_3.gameObject.SetActive(enable);
                    }

                    if (lightPoints_4 != null)
                    {
                        lightPoints_4.gameObject.SetActive(enable);
                    }
								}
                break;
        }

        // Snaps the player to the new stage's pose. Entering forward puts it at the first
        // segment's start, and entering backward at the last segment's target, so the path resumes
        // from the side the session came from.
        if (enable && backgroundIndex >= 0 && backgroundIndex < playerMovement.Length && player != null)
        {
            player.transform.eulerAngles = playerMovement[backgroundIndex].eulerAngles;

            if (Feedback.instance.ProgressForward)
            {
                player.transform.localPosition = playerMovement[backgroundIndex].startPos[0];
            }
            else
            {
                 player.transform.localPosition = 
                    playerMovement[backgroundIndex].targetPos[playerMovement[backgroundIndex].targetPos.Length - 1];
            }
        }
    }

    /// <summary>
    /// Trail size and offset follow the squared reward rather than time: a reward of 0.5 puts them
    /// a quarter of the way from start to target, and Mathf.Lerp clamps anything above 1.
    /// </summary>
    void ShowRocketTrails()
    {
        // The first trail's object stands for the whole group; when it is inactive, no trail is
        // updated.
        if (rocketTrailsParticles.Length == 0 ||
            !rocketTrailsParticles[0].transform.gameObject.activeSelf)
        {
            return;
        }

        for (int i = 0; i < rocketTrailsParticles.Length; i++)
        {
            if (rocketTrailsParticles[i].particleSystem != null)
            {
                rocketTrailsParticles[i].particleSystem.startSize =
                    Mathf.Lerp(rocketTrailsParticles[i].startSize, rocketTrailsParticles[i].targetSize
                    , Feedback.Reward * Feedback.Reward);

                // Position is moved only for trails flagged to compensate, using the same squared
                // reward as the size.
                if (rocketTrailsParticles[i].compensatePosition &&
                    rocketTrailsParticles[i].transform != null)
                {
                    rocketTrailsParticles[i].transform.localPosition =
                        Vector3.Lerp(rocketTrailsParticles[i].startLocalPos,
                        rocketTrailsParticles[i].targetLocalPos,
                        Feedback.Reward * Feedback.Reward);
                }
            }
        }
    }

    void ChangeLightPointsSettings()
    {
        if (lightPoints != null)
        {
            if (IsCurTimeInBounds(lightPointScaleTime))
            {
            }
        }

        // The turbulence of lightPoints_2 rises from start to target across its window; with the
        // defaults 0 and 8 it reaches 4 at the window's midpoint.
        if (lightPoints_2 != null)
        {
            if (IsCurTimeInBounds(lightPoints_2_Time))
            {
                float progressRatio = GetCurTimeRatioInBounds(lightPoints_2_Time);
                lightPoints_2.turbulenceStrength = Mathf.Lerp(lightPoints_2_StartTurbulence,
                    lightPoints_2_TargetTurbulence, progressRatio);
            }
        }

        // The window is checked once for both emitters, so they share the same velocity scale each
        // frame.
        if (IsCurTimeInBounds(lightPoints_3_4_Time))
        {
            float progressRatio = GetCurTimeRatioInBounds(lightPoints_3_4_Time);
            
            if (lightPoints_3 != null)
            {
                lightPoints_3.lifetimeVelocityScale = Mathf.Lerp(1f, lightPoints_3_4_TargetVelocity
                    , progressRatio);
            }

            if (lightPoints_4 != null)
            {
                lightPoints_4.lifetimeVelocityScale = Mathf.Lerp(1f, lightPoints_3_4_TargetVelocity
                    , progressRatio);
            }
        }
    }

    /// <summary>
    /// Each wind mesh has two fade-in windows at the same index, and the first takes precedence
    /// when both contain the ratio.
    /// </summary>
    void ShowWind()
    {
        // showWindTimes2 is indexed alongside showWindTimes, so it needs at least as many entries
        // as wind.
        if (wind.Length == 0 || wind.Length != showWindTimes.Length)
        {
            return;
        }

        for (int i = 0; i < wind.Length; i++)
        {
            if (IsCurTimeInBounds(showWindTimes[i]))
            {
                Color color = wind[i].GetComponent<Renderer>().material.GetColor("_MainColor");
                color.a = Mathf.Lerp(0f, 1f, GetCurTimeRatioInBounds(showWindTimes[i]));
                wind[i].GetComponent<Renderer>().material.SetColor("_MainColor", color);
            }
            else if (IsCurTimeInBounds(showWindTimes2[i]))
            {
                Color color = wind[i].GetComponent<Renderer>().material.GetColor("_MainColor");
                color.a = Mathf.Lerp(0f, 1f, GetCurTimeRatioInBounds(showWindTimes2[i]));
                wind[i].GetComponent<Renderer>().material.SetColor("_MainColor", color);
            }
        }
    }

    /// <summary>
    /// Here changeSizeTime serves as a movement window, and only the local position is lerped. The
    /// second trail moves only when the first trail's window does not contain the ratio.
    /// </summary>
    void HidePurpleRocketTrail()
    {
        if (purpleRocketTrail.transform == null)
        {
            return;
        }

        if (IsCurTimeInBounds(purpleRocketTrail.changeSizeTime))
        {
            purpleRocketTrail.transform.localPosition = Vector3.Lerp(purpleRocketTrail.startLocalPos,
                purpleRocketTrail.targetLocalPos,
                GetCurTimeRatioInBounds(purpleRocketTrail.changeSizeTime));
        }
        else if (IsCurTimeInBounds(purpleRocketTrail2.changeSizeTime))
        {
            purpleRocketTrail2.transform.localPosition = Vector3.Lerp(purpleRocketTrail2.startLocalPos,
                purpleRocketTrail2.targetLocalPos,
                GetCurTimeRatioInBounds(purpleRocketTrail2.changeSizeTime));
        }
    }

    /// <summary>
    /// Moves in a straight line between the two inspector positions over its window; at t = 0.25
    /// the circle is a quarter of the way along.
    /// </summary>
    void MoveMagicCircle()
    {
        if (magicCircle == null)
        {
            return;
        }

        if (IsCurTimeInBounds(magicCircleMovementTime))
        {
            magicCircle.localPosition = Vector3.Lerp(magicCircleStartPos, magicCircleTargetPos,
                GetCurTimeRatioInBounds(magicCircleMovementTime));
        }
    }

    /// <summary>
    /// One opacity is computed per frame and written to every star's _MainColor; the stars are
    /// switched on with background 2.
    /// </summary>
    void ShowStars()
    {
        if (stars.Length == 0)
        {
            return;
        }

        if (IsCurTimeInBounds(showStarsTime))
        {
            float opacity = Mathf.Lerp(0f, 1f, GetCurTimeRatioInBounds(showStarsTime));

            for (int i = 0; i < stars.Length; i++)
            {
                Color color = stars[i].GetComponent<Renderer>().material.GetColor("_MainColor");
                color.a = opacity;
                stars[i].GetComponent<Renderer>().material.SetColor("_MainColor", color);
            }
        }
    }

    /// <summary>
    /// Raises only alpha key 1 of the emitter's lifetime gradient from 0 to 1 and keeps its colour
    /// keys. EnableEffects resets that key to 0 whenever background 4 is toggled.
    /// </summary>
    void ShowClouds()
    {
        if (clouds == null)
        {
            return;
        }

        if (IsCurTimeInBounds(cloudsShowTime))
        {
            PlaygroundParticlesC cloudsEmitter = clouds.GetComponent<PlaygroundParticlesC>();

            if (cloudsEmitter)
            {
                GradientAlphaKey[] alphaKeys = cloudsEmitter.lifetimeColor.alphaKeys;
                float newAlpha = Mathf.Lerp(0f, 1f, GetCurTimeRatioInBounds(cloudsShowTime));
                alphaKeys[1] = new GradientAlphaKey(newAlpha, alphaKeys[1].time);
                cloudsEmitter.lifetimeColor.SetKeys(cloudsEmitter.lifetimeColor.colorKeys,
                    alphaKeys);
            }
        }
    }

    /// <summary>
    /// Key 0 rises to 1 and key 1 to 0.35, so at the window's midpoint they are 0.5 and 0.175.
    /// </summary>
    void ShowRunwayPoints()
    {
        if (runwayPoints.Length == 0)
        {
            return;
        }

        if (IsCurTimeInBounds(runwayPointsShowTime))
        {
            float newAlpha = 0f;
            float ratioTime = GetCurTimeRatioInBounds(runwayPointsShowTime);

            for (int i = 0; i < runwayPoints.Length; i++)
            {
                GradientAlphaKey[] alphaKeys = runwayPoints[i].lifetimeColor.alphaKeys;
                newAlpha = Mathf.Lerp(0f, 1f, ratioTime);
                alphaKeys[0] = new GradientAlphaKey(newAlpha, alphaKeys[0].time);
                newAlpha = Mathf.Lerp(0f, 0.35f, ratioTime);
                alphaKeys[1] = new GradientAlphaKey(newAlpha, alphaKeys[1].time);
                runwayPoints[i].lifetimeColor.SetKeys(runwayPoints[i].lifetimeColor.colorKeys,
                    alphaKeys);
            }
        }
    }

    /// <summary>
    /// Only the first window containing the ratio is applied, and each window fades from its pair's
    /// x to its y.
    /// </summary>
    void ChangeBleachOpacity()
    {
        if (bleach == null || bleachOpacity.Length != bleachChangeTime.Length)
        {
            return;
        }

        for (int i = 0; i < bleachOpacity.Length; i++)
        {
            if (IsCurTimeInBounds(bleachChangeTime[i]))
            {
                bleach.opacity = Mathf.Lerp(bleachOpacity[i].x, bleachOpacity[i].y, GetCurTimeRatioInBounds(bleachChangeTime[i]));
                return;
            }
        }
    }

    /// <summary>
    /// Turbulence grows from 0 to the target over the window; with the default target of 3 it is
    /// 1.5 halfway through.
    /// </summary>
    void ChangeTumbleweedTurbulence()
    {
        if (tumbleweed == null)
        {
            return;
        }

        if (IsCurTimeInBounds(tumbleweedChangeTurbulenceTime))
        {
            tumbleweed.turbulenceStrength = Mathf.Lerp(0f, tumbleweedTargetTurbulence, GetCurTimeRatioInBounds(tumbleweedChangeTurbulenceTime));
        }
    }

    /// <summary>
    /// Needle scale follows the reward linearly rather than the session time, and only while the
    /// cactuses are active; a reward of 0.5 gives half of each target scale.
    /// </summary>
    void ChangeCactusesNeedlesScale()
    {
        if (needles.Length != needleTargetScale.Length)
        {
            return;
        }

        if (cactuses != null && cactuses.activeSelf)
        {
            for (int i = 0; i < needles.Length; i++)
            {
                needles[i].scale = Mathf.Lerp(0f, needleTargetScale[i], Feedback.Reward);
            }
        }
    }

    /// <summary>
    /// Emission is on only inside the window, and across it the start colour's alpha moves from
    /// heatWavesAlpha.x to heatWavesAlpha.y. The flag checks keep the flag from being rewritten
    /// every frame.
    /// </summary>
    void ShowHeatWaves()
    {
        if (heatWaves == null)
        {
            return;
        }

        if (IsCurTimeInBounds(heatWavesShowTime))
        {
            Color color = heatWaves.startColor;
            color.a = Mathf.Lerp(heatWavesAlpha.x, heatWavesAlpha.y,
                GetCurTimeRatioInBounds(heatWavesShowTime));
            heatWaves.startColor = color;

            if (!heatWaves.enableEmission)
            {
                heatWaves.enableEmission = true;
            }
        }
        else if (heatWaves.enableEmission)
        {
            heatWaves.enableEmission = false;
        }
    }

    /// <summary>
    /// The blur amount moves from motionBlurAmount.x to motionBlurAmount.y over the window, 0 to
    /// 0.5 by default, and keeps its last value outside the window.
    /// </summary>
    void ChangeMotionBlurAmount()
    {
				if (motionBlur == null)
				{
						return;
				}

				if (IsCurTimeInBounds(motionBlurChangeTime))
				{
						motionBlur.blurAmount = Mathf.Lerp(motionBlurAmount.x, motionBlurAmount.y,
								GetCurTimeRatioInBounds(motionBlurChangeTime));
				}
    }
}
