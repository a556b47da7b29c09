using UnityEngine;

/// <summary>
/// Casting response for the earthquake spell. It starts a forward roll, holds the caster for
/// dramaticPause, then returns control and continues the spell.
/// </summary>
[AddComponentMenu("")]
public class EQR_CastingResponder_MageRobot : MageRobotResponderBase
{
    #region Public Parameters
    public float dramaticPause;
    public float endForwardRoll = .8f;
    #endregion

    #region Non-public Fields

    private delegate void UpdateDelegate();
    private UpdateDelegate updateDelegate;

    private EffectResponderImplantRMFX liveSpellCaster;
    private GameObject liveSpell;

    private float startTime;
    private float elapsedTime;
    #endregion

    #region IEffectResponder

    public override void BeginEffectResponse(
        EffectResponderImplantRMFX implant,
        GameObject target,
        GameObject effect)
    {
        liveSpellCaster = implant;
        liveSpell = effect;

        // suspend player control over player character
        liveSpellCaster.DisengageCharacterMotor();

        // controls whether player character can roll or is locked in animation
        Animator animatorComponent = liveSpellCaster.GetComponent<Animator>();
        if (animatorComponent != null)
        {
            // The Animator needs a "ForwardRoll" bool. The flag is cleared endForwardRoll seconds
            // later (0.8 by default), independent of dramaticPause.
            animatorComponent.SetBool("ForwardRoll", true);
        }

        // sets time at which the forward roll ends
        Invoke("EndForwardRoll", endForwardRoll);

        startTime = Time.time;

        updateDelegate = Update_Active;
    }

    public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
    {
        return (constraintName == "Casting Anchor") ? implant.transform : null;
    }

    #endregion

    #region Unity Engine Methods

    /// <summary>
    /// The idle delegate is filled in only when BeginEffectResponse has not already set a state, so
    /// a response begun before Start stays active.
    /// </summary>
    protected override void Start()
    {
        if (updateDelegate == null)
        {
            updateDelegate += Update_DoNothing;
        }
    }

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

    private void Update_Active()
    {
        // Control returns in the same frame the spell continues. No warmup phase is begun or ended
        // by this responder.
        if (elapsedTime > dramaticPause)
        {
            // return control over the player character to the player
            liveSpellCaster.EngageCharacterMotor();

            liveSpell.SendMessage("OnContinueEffect", SendMessageOptions.DontRequireReceiver);
            updateDelegate = Update_DoNothing;
        }
    }

    /// <summary>
    /// Ends the forward roll animation state of the player character
    /// </summary>
    private void EndForwardRoll()
    {
        // controls whether player character can roll or is locked in animation
        Animator animatorComponent = liveSpellCaster.GetComponent<Animator>();
        if (animatorComponent != null)
        {
            animatorComponent.SetBool("ForwardRoll", false);
        }
    }

    #endregion
}
