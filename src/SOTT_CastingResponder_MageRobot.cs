/*
 * Plays out a mage robot's spell cast and can show a short cinematic camera during it.
 * BeginEffectResponse stores the caster, target and effect, stops the caster's motor, raises its
 * arm and starts Casting_Routine. That routine waits out the dramatic pause, continues the effect
 * and schedules the ignite and release callbacks, then ends the warmup and re-engages the motor.
 * The ignite callback may clone the main camera and start CinemaCam_Routine, which places the
 * clone beside the casting arm and turns it toward the object of interest. Destroying this
 * responder stops its coroutines and removes the clone after a delay.
 */
using UnityEngine;
using System.Collections;

[AddComponentMenu("")]
public class SOTT_CastingResponder_MageRobot : MageRobotResponderBase
{
    /// <summary>
    /// Seconds waited before the effect continues; it also lengthens the warmup phase.
    /// </summary>
    public float dramaticPause;
    public float igniteTime;
    public float releaseTime;
    /// <summary>
    /// Values at or below 0.001 leave the spell's own scale unchanged instead of multiplying it.
    /// </summary>
    public float verticalScale = 1.0f;
    public float radialScale = 1.0f;
    public Vector3 ringCenterOffset = Vector3.zero;
    public SOTT_CinemaCamera cinematicCamera;
    [System.Serializable]
    public class SOTT_CinemaCamera
    {
        public bool enable;
        public float heightOffset;
        public float distanceOffset;
        public AnimationCurve dampeningCurve;
    }

    // internal variables
    private delegate void UpdateDelegate();
    /// <summary>
    /// Declared but never assigned or called here.
    /// </summary>
    private UpdateDelegate updateDelegate;

    private EffectResponderImplantRMFX liveSpellCaster;
    private GameObject liveSpellTarget;
    private GameObject liveSpellObject;

    private float warmupDuration;
    private float castingDuration;

    private float startTime;
    private float elapsedTime;

    private Transform casterCam_xfm;
    private Transform cinemaCam_xfm;
    private Transform cinemaCam_root;
    private Transform cinemaCam_tracked;


	public override void BeginEffectResponse(EffectResponderImplantRMFX implant, GameObject target, GameObject effect)
    {
        liveSpellCaster = implant;
        liveSpellTarget = target;
        liveSpellObject = effect;

        // Warmup spans the pause plus the casting time: with a pause of 0.5 and a casting duration
        // of 2, warmup is 2.5 seconds.
        castingDuration = GetCastingDuration(liveSpellObject);
        warmupDuration = dramaticPause + GetCastingDuration(liveSpellObject);

        // Stops the caster's movement for the cast; Casting_Routine or InterruptEffectResponse
        // re-engages it.
        liveSpellCaster.DisengageCharacterMotor();

        Animator animator = liveSpellCaster.GetComponent<Animator>();
        if (animator != null)
        {
            animator.SetBool("ReachUp", true);
        }

        // With no pause and no casting duration there is no warmup phase, and Casting_Routine
        // skips EndWarmupPhase to match.
        if (warmupDuration > 0f)
        {
            liveSpellCaster.BeginWarmupPhase(effectName, liveSpellObject, warmupDuration);
        }

        StartCoroutine(Casting_Routine());
	}

    /// <summary>
    /// Unknown names return null, and so does a Find whose hierarchy path is absent.
    /// </summary>
    public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
    {
        switch (constraintName)
        {
            case "Missile Launch Anchor":
                return implant.transform.Find(HierarchyPath.RightHandMount);

            case "Casting Anchor":
                return implant.transform.Find(HierarchyPath.BaseAnchor);
        }

        return null;
    }

	public override void InterruptEffectResponse(EffectResponderImplantRMFX implant)
    {
        if (implant != null)
        {
            implant.EngageCharacterMotor();
        }

        base.InterruptEffectResponse(implant);
        // Stops Casting_Routine and CinemaCam_Routine, so the motor is not re-engaged a second
        // time.
        StopAllCoroutines();
	}

	/// <summary>
	/// Returns true only for SOTT parameter objects, after scaling them and adding the ring offset;
	/// for example, a verticalScale of 2 doubles their vertical scale.
	/// </summary>
	public override bool ModifyEffectParameters(EffectResponderImplantRMFX implant, object paramObject)
    {
        SparksOfTheTempest.SOTT_Parameters SOTTParams = paramObject as SparksOfTheTempest.SOTT_Parameters;
        if (SOTTParams != null)
        {
            if (verticalScale > 0.001f ) SOTTParams.verticalScale *= verticalScale;
            if (   radialScale > 0.001f ) SOTTParams.radialScale *= radialScale;

            SOTTParams.ringCenterOffset += ringCenterOffset;

            return true;
        }

        return false;
    }

	public override void EndEffectResponse(EffectResponderImplantRMFX implant)
    {
        // destroy ourselves
        Destroy(gameObject, endEffectDestroyDelay);
	}


    /// <summary>
    /// Ensures a cloned cinematic camera is removed whenever this responder goes away.
    /// </summary>
    void OnDestroy()
    {
        DestroyCinemaCam();
    }


    IEnumerator Casting_Routine()
    {
        yield return new WaitForSeconds(dramaticPause);

        liveSpellObject.SendMessage("OnContinueEffect", SendMessageOptions.DontRequireReceiver);
        // Both delays count from the end of the pause, not from BeginEffectResponse.
        Invoke("igniteFireball_CALLBACK", igniteTime);
        Invoke("releaseFireball_CALLBACK", releaseTime);

        // The routine ends castingDuration after the pause, which matches the warmupDuration
        // reported to the caster.
        yield return new WaitForSeconds(castingDuration);

        if (warmupDuration > 0f)
        {
            liveSpellCaster.EndWarmupPhase(effectName, liveSpellObject);
        }

        liveSpellCaster.EngageCharacterMotor();
    }


    /// <summary>
    /// A missing SpellEffectRMFX gives a duration of 0.
    /// </summary>
    static float GetCastingDuration(GameObject spellObject)
    {
        SpellEffectRMFX rmfx = spellObject.GetComponent<SpellEffectRMFX>();
        return ( rmfx != null ? rmfx.castingDuration : 0f );
    }


    void igniteFireball_CALLBACK()
    {
        liveSpellCaster.ManufactureActionEvent();

        // The cinematic camera is only made when at most one effect of this name is active on the
        // caster.
        if (cinematicCamera.enable && liveSpellCaster.GetActiveEffectCountByName(effectName) <= 1)
        {
            CreateCinemaCam();
        }
    }

    void releaseFireball_CALLBACK()
    {
        liveSpellCaster.ManufactureReleaseEvent();

        Animator animator = liveSpellCaster.GetComponent<Animator>();
        if (animator != null)
        {
            animator.SetBool("ReachUp", false);
        }
    }


    void CreateCinemaCam()
    {
        Camera casterCam = findCasterCamera(liveSpellCaster.gameObject);
        if (casterCam != null)
        {
            Camera cinemaCam = cloneCinemaCamera(casterCam);

            // The arm anchor is the point the camera is positioned relative to in
            // CinemaCam_Routine.
            cinemaCam_root = liveSpellCaster.transform.Find(HierarchyPath.BaseAnchor);
            casterCam_xfm = casterCam.transform;
            cinemaCam_xfm = cinemaCam.transform;

            StartCoroutine(CinemaCam_Routine());
        }
    }

    void DestroyCinemaCam()
    {
        if (cinemaCam_xfm != null)
        {
            StopAllCoroutines();
            // The clone outlives the responder by 3.5 seconds.
            Destroy(cinemaCam_xfm.gameObject, 3.5f);
        }
    }


    /// <summary>
    /// Uses whatever camera Camera.main resolves to, whatever the caster.
    /// </summary>
    static Camera findCasterCamera(GameObject caster)
    {
        // 'caster' not used; simple implementation for prototype only
        return Camera.main;
    }

    static Camera cloneCinemaCamera(Camera cam)
    {
        GameObject clone = Instantiate(cam.gameObject);
        if (clone != null)
        {
            Camera cinemaCam = clone.GetComponent<Camera>();
            if (cinemaCam != null)
            {
                // Disabled so only the original camera's listener stays active.
                AudioListener audioListener = cinemaCam.GetComponent<AudioListener>();
                if (audioListener != null)
                {
                    audioListener.enabled = false;
                }

                // Clears the tag copied from the original camera.
                cinemaCam.tag = "";
                // A higher depth renders the clone after the original, so it covers it.
                cinemaCam.depth = cinemaCam.depth + 1f;

                // Turns off the copied tracker so only CinemaCam_Routine moves the clone.
                DemoCameraAvatarTracker avatarTracker = cinemaCam.GetComponent<DemoCameraAvatarTracker>();
                if (avatarTracker != null)
                {
                    avatarTracker.enabled = false;
                }
            }

            return cinemaCam;
        }

        return null;
    }


    IEnumerator CinemaCam_Routine()
    {
        // initialize c.cam pos/rot to current orientation
        cinemaCam_xfm.position = casterCam_xfm.position;
        cinemaCam_xfm.rotation = casterCam_xfm.rotation;

        // wait for RMFXCore's "interest target" to be valid
        while (RMFXCore.ObjectOfInterest == null)
        {
            yield return null;
        }

        // The offset block below runs once; the loop after it then only rotates.
        cinemaCam_tracked = RMFXCore.ObjectOfInterest.transform;
        {
            // calculate position the camera should be offset from the arm
            Vector3 arm_to_target = (cinemaCam_root.position - liveSpellTarget.transform.position);
            // Flattening keeps the offset horizontal: with the anchor at (0,1,0) and the target at
            // (0,0,10), the direction is (0,0,-1), so a distanceOffset of 3 and a heightOffset of
            // 2 place the camera at (0,3,-3).
            arm_to_target.y = 0f;
            arm_to_target.Normalize();

            Vector3 offsetPos = cinemaCam_root.position + cinematicCamera.distanceOffset * arm_to_target;
            offsetPos.y += cinematicCamera.heightOffset;

            // and set it
            cinemaCam_xfm.position = offsetPos;
            cinemaCam_xfm.LookAt(cinemaCam_tracked.position);
        }

        // wait a frame before continuing...
        yield return null;

        // Keeps turning until the tracked object is destroyed or the coroutines are stopped.
        while (cinemaCam_tracked != null)
        {

            Quaternion srcRot = cinemaCam_xfm.rotation;
            Quaternion dstRot = Quaternion.LookRotation(cinemaCam_tracked.position - cinemaCam_xfm.position);
            float diff = Quaternion.Angle(srcRot, dstRot);

            // The curve maps the remaining angle in degrees to a turn rate.
            float percent = cinematicCamera.dampeningCurve.Evaluate(diff);
            // Scaling by the frame time keeps the turn rate independent of frame rate: at 60
            // frames per second, a curve value of 5 covers about 8% of the gap each frame.
            cinemaCam_xfm.rotation = Quaternion.Slerp(srcRot, dstRot, percent * Time.smoothDeltaTime);

            yield return null;
        }
    }
}
