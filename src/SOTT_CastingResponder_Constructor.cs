using System.Collections;
using UnityEngine;

/// <summary>
/// Casting response for Sparks Of The Tempest. It pauses, fires the arm and fireball events on
/// timers, can run a cinematic camera, and returns control after the casting duration.
/// </summary>
[AddComponentMenu("")]
public class SOTT_CastingResponder_Constructor : ConstructorResponderBase
{
    #region Inspector-Defined Classes

    [System.Serializable]
    public class SOTT_CinemaCamera
    {
        public bool enable;
        public float heightOffset;
        public float distanceOffset;
        public AnimationCurve dampeningCurve;
    }

    #endregion

    #region Public Parameters

    public float dramaticPause;
    public float igniteTime;
    public float releaseTime;

    public float verticalScale = 1f;
    public float radialScale = 1f;
    public Vector3 ringCenterOffset = Vector3.zero;
    public SOTT_CinemaCamera cinematicCamera;
    #endregion

    #region Non-public Fields

    private delegate void UpdateDelegate();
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

    private float armLiftDuration = .4f;
    private float armLowerDuration = .2f;

    #endregion

    #region IEffectResponder

    public override void BeginEffectResponse(
        EffectResponderImplantRMFX implant,
        GameObject target,
        GameObject effect)
    {
        liveSpellCaster = implant;
        liveSpellTarget = target;
        liveSpellObject = effect;

        castingDuration = GetCastingDuration(liveSpellObject);
        // For example, a 0.5 s pause and 2 s casting give a 2.5 s warmup, which is the same span
        // Casting_Routine waits through in total.
        warmupDuration = dramaticPause + GetCastingDuration(liveSpellObject);

        // suspend player control over player character
        liveSpellCaster.DisengageCharacterMotor();

        // EndEffectResponse uses this delay, so the responder outlives the effect by one second.
        endEffectDestroyDelay = 1f;

        // the warmup duration for player characters consists of the total casting time plus a small amount
        // of time when the spell fireball remains in a still, "collected" state before launch
        if (warmupDuration > 0f)
        {
            liveSpellCaster.BeginWarmupPhase(effectName, liveSpellObject, warmupDuration);
        }

        StartCoroutine(Casting_Routine());
    }

    public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
    {
        switch (constraintName)
        {
            case "Missile Launch Anchor":
                // Constraint names not listed here yield null, and so does a path missing from the
                // implant.
                return implant.transform.Find(ConstructorResponderBase.HierarchyPath.RightHandMount);

            case "Casting Anchor":
                return implant.transform.Find(ConstructorResponderBase.HierarchyPath.BaseAnchor);

            default:
                return null;
        }
    }

    public override void InterruptEffectResponse(EffectResponderImplantRMFX implant)
    {
        if (implant != null)
        {
            implant.EngageCharacterMotor();
        }

        base.InterruptEffectResponse(implant);

        // Stopping the coroutines keeps Casting_Routine from ending the warmup or engaging the
        // motor after the interrupt. It also stops the cinema camera from tracking.
        StopAllCoroutines();
    }

    public override bool ModifyEffectParameters(
        EffectResponderImplantRMFX implant,
        object paramObject)
    {
        SparksOfTheTempest.SOTT_Parameters sott_params = paramObject as SparksOfTheTempest.SOTT_Parameters;
        if (sott_params != null)
        {
            // Scales at or below 0.001 are skipped, so a zero or negative inspector value leaves
            // the spell's own scale unchanged. The offset is always added.
            if (verticalScale > 0.001f)
            {
                sott_params.verticalScale *= verticalScale;
            }

            if (radialScale > 0.001f)
            {
                sott_params.radialScale *= radialScale;
            }

            sott_params.ringCenterOffset += ringCenterOffset;

            return true;
        }

        return false;
    }

    public override void EndEffectResponse(EffectResponderImplantRMFX implant)
    {
        Destroy(gameObject, endEffectDestroyDelay);
    }

    #endregion

    #region Unity Engine Methods

    /// <summary>
    /// Because the static abstract class responder base for the player character uses a coroutine, one must
    /// be certain to cancel all coroutines once the effect is either ended or interrupted
    /// </summary>
    private void OnDestroy()
    {
        DestroyCinemaCam();
    }

    #endregion

    #region Non-public Methods

    private IEnumerator Casting_Routine()
    {
        // Every Invoke delay below counts from the end of this pause. The arm lift starts
        // armLiftDuration (0.4 s) before igniteTime so the arm is raised by ignition.
        yield return new WaitForSeconds(dramaticPause);

        // begin spell/visual casting
        liveSpellObject.SendMessage("OnContinueEffect", SendMessageOptions.DontRequireReceiver);

        // sync arm lift duration with fireball anim
        Invoke("liftArm_CALLBACK", igniteTime - armLiftDuration);

        // <-- 'igniteFireball_CALLBACK' and 'releaseFireball_CALLBACK' should be the primary animation
        // events the implemented response is expected to interact with -->
        Invoke("igniteFireball_CALLBACK", igniteTime);

        Invoke("releaseFireball_CALLBACK", releaseTime);

        // With releaseTime 1.2 s, lowering starts at 1.3 s and takes armLowerDuration (0.2 s), so
        // the arm is down by 1.5 s after the pause.
        Invoke("lowerArm_CALLBACK", releaseTime + 0.1f);

        // the end of the casting duration should coincide with the launch of (most) effect objects
        yield return new WaitForSeconds(castingDuration);

        // <-- this is where effect handlers are expected to release the player character from an effect -->
        if (warmupDuration > 0f)
        {
            // This runs castingDuration after the pause, so the total hold matches the
            // warmupDuration passed to BeginWarmupPhase.
            liveSpellCaster.EndWarmupPhase(effectName, liveSpellObject);
        }

        // return control over the character to the player
        liveSpellCaster.EngageCharacterMotor();
    }

    private static float GetCastingDuration(GameObject spellObject)
    {
        SpellEffectRMFX spell_object = spellObject.GetComponent<SpellEffectRMFX>();
        return (spell_object != null) ? spell_object.castingDuration : 0f;
    }

    #endregion

    #region FinalIK-Driven Arm Lift

    private void liftArm_CALLBACK()
    {
        LiftRightArm(liveSpellCaster, armLiftDuration);
    }

    #endregion

    #region FinalIK-Driven Arm Lower

    private void lowerArm_CALLBACK()
    {
        LowerRightArm(armLowerDuration);
    }

    #endregion

    #region Clip-Specific Animation Event Methods

    #region Sparks Of The Tempest

    /// <summary>
    /// Subscribed and invoked by/in the Intro_ substate of the Sparks Of The Tempest Base Effect layer
    /// </summary>
    private void igniteFireball_CALLBACK()
    {
        liveSpellCaster.ManufactureActionEvent();

        // The camera is created only for the first active effect of this name, so stacked casts do
        // not clone more cameras.
        if (cinematicCamera.enable && liveSpellCaster.GetActiveEffectCountByName(effectName) <= 1)
        {
            CreateCinemaCam();
        }
    }

    /// <summary>
    /// Subscribed and invoked by/in the Run_ substate of the Sparks Of The Tempest Base Effect layer
    /// </summary>
    private void releaseFireball_CALLBACK()
    {
        liveSpellCaster.ManufactureReleaseEvent();
    }
    #endregion

    #region Cinematic Camera
    private void CreateCinemaCam()
    {
        Camera caster_cam = findCasterCamera(liveSpellCaster.gameObject);
        if (caster_cam != null)
        {
            // cloning of the cam is necessary so that camera filters and post-processing are copied as well
            Camera cinema_cam = cloneCinemaCamera(caster_cam);

            cinemaCam_root = liveSpellCaster.transform.Find(ConstructorResponderBase.HierarchyPath.BaseAnchor);
            casterCam_xfm = caster_cam.transform;
            cinemaCam_xfm = cinema_cam.transform;

            StartCoroutine(CinemaCam_Routine());
        }
    }

    private void DestroyCinemaCam()
    {
        // StopAllCoroutines here also ends Casting_Routine. The clone is destroyed after 2 s
        // rather than at once.
        if (cinemaCam_xfm != null)
        {
            StopAllCoroutines();
            Destroy(cinemaCam_xfm.gameObject, 2f);
        }
    }

    /// <summary>
    /// Finds valid camera for caster in the potential event of separate camera/spellcaster utilization
    /// </summary>
    private static Camera findCasterCamera(GameObject caster)
    {
        ThirdPersonCamera_CS_RMFX script = caster.GetComponent<ThirdPersonCamera_CS_RMFX>();
        return (script != null && script.cameraTransform != null) ? script.cameraTransform.GetComponent<Camera>() : null;
    }

    private static Camera cloneCinemaCamera(Camera cam)
    {
        GameObject cinemaCam = Instantiate<GameObject>(cam.gameObject);
        if (cinemaCam != null)
        {
            Camera camComponnet = cinemaCam.GetComponent<Camera>();

            if (camComponnet != null)
            {
                // remove the Main Camera tag if present
                camComponnet.tag = "";

                // disable the cloned audio listener (only 1 allowed per scene)
                camComponnet.GetComponent<AudioListener>().enabled = false;

                // bump all depths by 1 in the event we need more than 1 cinema cam
                camComponnet.depth += 1f;
            }

            return camComponnet;
        }

        return null;
    }

    private IEnumerator CinemaCam_Routine()
    {
        // start cinema cam at player cam position while we wait for the cinema cam to be properly configured
        cinemaCam_xfm.position = casterCam_xfm.position;
        cinemaCam_xfm.rotation = casterCam_xfm.rotation;

        // Waits until RMFXCore publishes an object of interest. Until then the cinema camera stays
        // at the player camera's pose.
        while (RMFXCore.ObjectOfInterest == null)
        {
            yield return null;
        }

        cinemaCam_tracked = RMFXCore.ObjectOfInterest.transform;

        // project a directional path, initially at the same height as the caster (so that the caster's
        // separation offset from the spell's target's is always maintained)
        Vector3 cast_dir = cinemaCam_root.position - liveSpellTarget.transform.position;
        // Flattening before normalizing keeps the offset horizontal, so only heightOffset sets the
        // camera's height above the base anchor.
        cast_dir.y = 0f;
        cast_dir.Normalize();

        // now that we have a cast direction, use it to fine tune the cam position
        // NOTE: to maintain a stable camera throughout an entire effect's life cycle, you cannot
        // use the spell effect's target's position, this is because that target might move during that effect:
        // ex. monster casting an area of effect spell
        // (that position WILL be used to move the spell instance during the spell'seffect's life cycle,
        // this is standard practice for many spell effects in RMFX both a target's position 
        // and caster's position both need to be checked independently during a spell's effect life cycle)
        Vector3 cast_pos = cinemaCam_root.position + (cast_dir * cinematicCamera.distanceOffset);
        // Example: anchor at (0,0,0), target at (3,2,4), distanceOffset 5 and heightOffset 2 give
        // direction (-0.6,0,-0.8) and camera position (-3,2,-4).
        cast_pos.y += cinematicCamera.heightOffset;
        cinemaCam_xfm.position = cast_pos;
        cinemaCam_xfm.LookAt(cinemaCam_tracked.position);

        yield return null;

        // This loop ends only when the tracked transform is destroyed.
        while (cinemaCam_tracked != null)
        {
            Quaternion start_rot = cinemaCam_xfm.rotation;
            Quaternion aim_rot = Quaternion.LookRotation(cinemaCam_tracked.position - cinemaCam_xfm.position);

            float angle = Quaternion.Angle(start_rot, aim_rot);
            // The curve maps the remaining angle in degrees to a turn rate. A value of 2 with a
            // 0.016 s frame moves about 3.2 percent of the way that frame.
            float axis_value = cinematicCamera.dampeningCurve.Evaluate(angle);

            cinemaCam_xfm.rotation = Quaternion.Slerp(start_rot, aim_rot, axis_value * Time.smoothDeltaTime);

            yield return null;
        }
    }
    #endregion

    #endregion
}
