/*
 * Plays a summoning animation on the caster and freezes its movement, then after dramaticPause
 * restores movement and tells the spell object to continue. BeginEffectResponse stores the caster
 * and spell in fields that the coroutine started in Start reads once the pause is over, so it must
 * have run by then.
 */
using UnityEngine;
using System.Collections;

[AddComponentMenu("")]
public class EQR_CastingResponder_TEMPLATE : EffectResponderRMFX
{
    //---- SERIALIZABLE VARIABLES
    public float dramaticPause; //---- Duration before firing off what ever spell is bound to this script.
    
    //---- PRIVATE VARIABLES
    EffectResponderImplantRMFX liveSpellCaster = null;
    GameObject liveSpellObject = null;

    public override void BeginEffectResponse(EffectResponderImplantRMFX implant, GameObject target, GameObject effect)
    {
        liveSpellCaster = implant;
        liveSpellObject = effect;
        liveSpellCaster.DisengageCharacterMotor();

        Animation anim = liveSpellCaster.GetComponent<Animation>();
        if (anim != null)
        {
            AnimationState animState;
            // QueueMode.PlayNow starts the 0.25 second cross-fade at once instead of after the
            // current clip, and WrapMode.Once plays it a single time.
            animState = anim.CrossFadeQueued("ArmsWideSummoning", 0.25f, QueueMode.PlayNow);
            animState.wrapMode = WrapMode.Once;
        }
    }

    public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
    {
        if (constraintName == "Casting Anchor") { return implant.transform; }

        return null;
    }
    
    protected override void Start()
    {
        StartCoroutine(DramaticPause_Routine(dramaticPause));
    }
    
    IEnumerator DramaticPause_Routine(float pauseDuration)
    {
        yield return new WaitForSeconds(pauseDuration);

        liveSpellCaster.EngageCharacterMotor();
        // DontRequireReceiver keeps the call from logging an error when the spell object has no
        // OnContinueEffect handler.
        liveSpellObject.SendMessage("OnContinueEffect", SendMessageOptions.DontRequireReceiver);
    }  

 }
