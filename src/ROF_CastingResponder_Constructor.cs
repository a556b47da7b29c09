using UnityEngine;

/// <summary>
/// Casting response for the ring-of-fire spell. It holds the caster through a pause plus the
/// spell's casting time, lifts and lowers the right arm, and returns control once that warmup has
/// run out.
/// </summary>
[AddComponentMenu("")]
public class ROF_CastingResponder_Constructor : ConstructorResponderBase
{
    #region Public Parameters

    public EffectGroupRMFX castingPrefab;

    public float dramaticPause;
    public float armUpDuration;
    private float armLiftDuration = 0.25f;
    private float armLowerDuration = 0.5f;

    #endregion

    #region Non-public Fields

    [System.NonSerialized]
    public Transform rightHandMount;

    private delegate void UpdateDelegate();
    private UpdateDelegate updateDelegate;

    private EffectResponderImplantRMFX liveSpellCaster;
    private GameObject liveSpellObject;

    private float startTime;
    private float elapsedTime;

    private float warmupDuration;

    #endregion

    public override void BeginEffectResponse(
        EffectResponderImplantRMFX implant,
        GameObject target,
        GameObject effect)
    {
        liveSpellCaster = implant;
        liveSpellObject = effect;

        // Warmup is the pause plus the RingOfFire casting time, or the pause alone when the effect
        // has no RingOfFire. For example, a 0.5 s pause and 1.5 s casting give 2 s.
        warmupDuration = dramaticPause + GetCastingDuration(liveSpellObject);

        rightHandMount = liveSpellCaster.transform.Find(ConstructorResponderBase.HierarchyPath.RightHandMount);

        if (castingPrefab != null)
        {
            // spawn fire casting particles
            ROF_CastingFX_Constructor castingFX = Instantiate<EffectGroupRMFX>(castingPrefab, liveResponderImplant.transform.position, Quaternion.identity) as ROF_CastingFX_Constructor;
            if (castingFX != null)
            {
                castingFX.InitEffectGroupInstance(this, "ROF Casting (Constructor)", true);
                castingFX.rightHandMount = rightHandMount;
            }
        }

        // suspend player control over player character
        liveSpellCaster.DisengageCharacterMotor();

        // animate character's arm on a delay (initiate before the loop starts)
        Invoke("liftArm_CALLBACK", 0f);

        // the warmup duration for player characters consists of the total casting time plus a small amount
        // of time when the spell fireball remains in a still, "collected" state before launch
        if (warmupDuration > 0f)
        {
            liveSpellCaster.BeginWarmupPhase(effectName, liveSpellObject, warmupDuration);
        }

        // startTime is set before the state switches, because LateUpdate measures elapsedTime from
        // it starting on the next frame.
        startTime = Time.time;

        updateDelegate = Update_Preroll;
    }

    public override void InterruptEffectResponse(EffectResponderImplantRMFX implant)
    {
        if (liveSpellCaster != null)
        {
            liveSpellCaster.EngageCharacterMotor();
        }

        base.InterruptEffectResponse(implant);
        // The idle state keeps Update_Live from engaging the motor a second time or ending the
        // warmup after the interrupt.
        updateDelegate = Update_DoNothing;
    }

    #region Unity Engine Methods

    /// <summary>
    /// The idle delegate is filled in only when BeginEffectResponse has not already set a state, so
    /// a response begun before Start keeps its preroll.
    /// </summary>
    protected override void Start()
    {
        if (updateDelegate == null)
        {
            updateDelegate += Update_DoNothing;
        }
    }

    /// <summary>
    /// elapsedTime is refreshed every frame before the current state runs, so every state reads the
    /// same clock.
    /// </summary>
    private void LateUpdate()
    {
        elapsedTime = Time.time - startTime;

        updateDelegate();
    }

    #endregion

    #region Non-public Methods

    private void Update_DoNothing()
    {

    }

    private void Update_Preroll()
    {
        // The spell is told to continue only once the pause has passed. The arm then starts
        // lowering armUpDuration seconds later.
        if (elapsedTime > dramaticPause)
        {
            liveSpellObject.SendMessage("OnContinueEffect", SendMessageOptions.DontRequireReceiver);
            updateDelegate = Update_Live;
            Invoke("lowerArm_CALLBACK", armUpDuration);
        }
    }
    /// <summary>
    /// This method is meant to explicitly turn control back to the player after the warmup phase has elapsed
    /// </summary>
    /// <remarks>
    /// Each effect responder should follow the same code pattern as this method
    /// </remarks>
    private void Update_Live()
    {
        // warmupDuration includes the pause, so control returns castingDuration seconds after the
        // spell was continued.
        if (elapsedTime > warmupDuration)
        {
            // tell the player that the warmup effect is over, this clears an internal counter used
            // to determine if more than one warmup effect is running, some spells allow the player to stack
            // spell effects and so more than 1 must be active so that the last ending effect can release
            // the player and return control to them
            if (warmupDuration > 0f)
            {
                // This is skipped when warmup was zero, because BeginWarmupPhase was skipped in
                // that case too.
                liveSpellCaster.EndWarmupPhase(effectName, liveSpellObject);
            }

            // return control over the character to the player
            liveSpellCaster.EngageCharacterMotor();


            updateDelegate = Update_DoNothing;
        }
    }

    private static float GetCastingDuration(GameObject spellObject)
    {
        RingOfFire rof_component = spellObject.GetComponent<RingOfFire>();
        return (rof_component != null) ? rof_component.castingDuration : 0f;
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
}
