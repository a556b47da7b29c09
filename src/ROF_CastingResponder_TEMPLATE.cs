/*
 * Freezes the caster while a spell plays, brackets that time with a warmup phase when it is
 * nonzero, and restores movement afterwards. BeginEffectResponse stores the caster and spell and
 * adds dramaticPause to the casting duration read from the spell's RingOfFire component.
 * Casting_Routine, started from Start, waits the pause, tells the spell to continue, waits the
 * casting duration, then ends warmup and re-engages the motor. An interrupt re-engages the motor
 * and stops the routine.
 */
using UnityEngine;
using System.Collections;

[AddComponentMenu("")]
public class ROF_CastingResponder_TEMPLATE : EffectResponderRMFX
{
    //---- SERIALIZABLE VARIABLES
    public float dramaticPause; //---- Duration before firing off what ever spell is bound to this script.
    
    //---- PRIVATE VARIABLES
    EffectResponderImplantRMFX liveSpellCaster = null;
    GameObject liveSpellObject = null;
    float castingDuration;
    float warmupDuration;

    public override void BeginEffectResponse(EffectResponderImplantRMFX implant, GameObject target, GameObject effect)
    {
        liveSpellCaster = implant;
        liveSpellObject = effect;
        castingDuration = GetCastingDuration(liveSpellObject);
        // The same warmupDuration test gates BeginWarmupPhase here and EndWarmupPhase in the
        // routine, so the two calls stay paired.
        warmupDuration = dramaticPause + castingDuration;
        liveSpellCaster.DisengageCharacterMotor();

        if (warmupDuration > 0.0f)
        {
            liveSpellCaster.BeginWarmupPhase(effectName, liveSpellObject, warmupDuration);
        }
    }

    public override void InterruptEffectResponse(EffectResponderImplantRMFX implant)
    {
        if (liveSpellCaster != null)
        {
            liveSpellCaster.EngageCharacterMotor();
        }

        // Movement is restored before the base interrupt handling, and the coroutine is stopped so
        // it cannot end warmup or re-engage the motor later.
        base.InterruptEffectResponse(implant);
        StopAllCoroutines();
    }

    protected override void Start()
    {
        StartCoroutine(Casting_Routine());
    }
    
    IEnumerator Casting_Routine()
    {
        yield return new WaitForSeconds(dramaticPause);

        liveSpellObject.SendMessage("OnContinueEffect", SendMessageOptions.DontRequireReceiver);

        yield return new WaitForSeconds(castingDuration);
        if (warmupDuration > 0.0f)
        {
            liveSpellCaster.EndWarmupPhase(effectName, liveSpellObject);
        }
        liveSpellCaster.EngageCharacterMotor();
    }

    static float GetCastingDuration(GameObject spellObject)
    {
        RingOfFire spellEffect = spellObject.GetComponent<RingOfFire>();
        if (spellEffect != null) { return spellEffect.castingDuration; }

        // With no RingOfFire component the spell gets zero casting time.
        return 0.0f;
    }
    
 }
