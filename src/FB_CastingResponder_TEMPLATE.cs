/*
 * Drives the caster side of a timed spell. It freezes the caster and may open a warmup phase, then
 * waits dramaticPause and tells the spell to continue. It fires action and release events at set
 * offsets, and after the spell's casting duration it closes warmup and restores movement.
 * BeginEffectResponse computes the durations and stores the caster and spell for Casting_Routine,
 * which is started from Start. InterruptEffectResponse restores movement and stops the routine.
 */
using UnityEngine;
using System.Collections;

[AddComponentMenu("")]
public class FB_CastingResponder_TEMPLATE : EffectResponderRMFX
{
    //---- SERIALIZABLE VARIABLES
    public float dramaticPause; //---- Duration before firing off what ever spell is bound to this script.
    public float igniteTime;
    public float releaseTime;
    
    //---- PRIVATE VARIABLES
    EffectResponderImplantRMFX liveSpellCaster = null;
    GameObject liveSpellObject = null;
    float warmupDuration;
    float castingDuration;

    public override void BeginEffectResponse(EffectResponderImplantRMFX implant, GameObject target, GameObject effect)
    {
        liveSpellCaster = implant;
        liveSpellObject = effect;
        castingDuration = GetCastingDuration(liveSpellObject);
        // Warmup covers the pause plus the casting time. For example, a 0.5 s pause and a 1.5 s
        // cast give 2.0 s. When the total is zero, no warmup phase is begun here or ended in the
        // routine.
        warmupDuration = dramaticPause + castingDuration;
        liveSpellCaster.DisengageCharacterMotor();

        if (warmupDuration > 0.0f)
        {
            liveSpellCaster.BeginWarmupPhase(effectName, liveSpellObject, warmupDuration);
        }
    }

    public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
    {
        switch (constraintName)
        {
        case "FireBall Anchor": return implant.transform.Find("");
        case "Casting Anchor":  return implant.transform;
        }

        return null;
    }

    public override void InterruptEffectResponse(EffectResponderImplantRMFX implant)
    {
        if (liveSpellCaster != null)
        {
            liveSpellCaster.EngageCharacterMotor();
        }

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
        
        // Both offsets count from this point, after the pause, not from Start. With a pause of 1
        // and igniteTime 0.5, the action event comes 1.5 s after the routine begins.
        Invoke("igniteFireball_CALLBACK", igniteTime);
        Invoke("releaseFireball_CALLBACK", releaseTime);

        yield return new WaitForSeconds(castingDuration);
        if (warmupDuration > 0.0f)
        {
            liveSpellCaster.EndWarmupPhase(effectName, liveSpellObject);
        }
        liveSpellCaster.EngageCharacterMotor();
    }

    static float GetCastingDuration(GameObject spellObject)
    {
        SpellEffectRMFX spellEffect = spellObject.GetComponent<SpellEffectRMFX>();
        // Spell objects without a SpellEffectRMFX component get zero casting time.
        if (spellEffect != null) { return spellEffect.castingDuration; }

        return 0.0f;
    }
    
    void igniteFireball_CALLBACK()
    {
        liveSpellCaster.ManufactureActionEvent();
    }

    void releaseFireball_CALLBACK()
    {
        liveSpellCaster.ManufactureReleaseEvent();
    }
 }
