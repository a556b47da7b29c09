using UnityEngine;

/// <summary>
/// Target response to a fire effect. After a random delay it plays a looping clip, then either
/// restores control or swaps the character to a ragdoll.
/// </summary>
[AddComponentMenu("")]
public class UIF_TargetResponder_Constructor : ConstructorResponderBase
{
    #region Public Parameters

    public bool isLethal = true;

    public EffectGroupRMFX reactionPrefab;

    #endregion

    #region Non-public Fields

    private EffectResponderImplantRMFX victimImplant;
    private Animation victimAnim;

    private NamedEffectRMFX burningEffect;
    #endregion

    #region IEffectResponder

    public override bool IsValidEffectResponder(EffectResponderImplantRMFX implant, GameObject target)
    {
        // Refuses a second response while an effect of this name is already active on the same
        // character.
        return implant.GetActiveEffectCountByName(effectName) == 0;
    }

    public override void
        BeginEffectResponse(EffectResponderImplantRMFX implant, GameObject target, GameObject effect)
    {
        base.BeginEffectResponse(implant, target, effect);

        victimImplant = implant;

        if (victimImplant != null)
        {
            victimAnim = victimImplant.GetComponent<Animation>();
        }

        burningEffect = effect.GetComponent<NamedEffectRMFX>();

        // direct this response based on whether this fire effect results in the character dying
        if (isLethal)
        {
            // Each victim's reaction starts after its own random delay of 0 to 1.25 s.
            Invoke("LethalFireReaction_CALLBACK", Random.Range(0f, 1.25f));
        }
        else
        {
            Invoke("HarmlessFireReaction_CALLBACK", Random.Range(0f, 1.25f));
        }
    }

    public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
    {
        if (constraintName == "Anchor")
        {
            return implant.transform.Find(ConstructorResponderBase.HierarchyPath.CenterAnchor);
        }

        return null;
    }

    #endregion

    #region Non-public Methods

    private void LethalFireReaction_CALLBACK()
    {
        if (victimImplant != null)
        {
            victimImplant.DisengageCharacterMotor();
        }

        if (victimAnim != null)
        {
            // fire damage causes cause a screaming animation but character reaction to aura fire is subtle
            var animState = victimAnim.CrossFadeQueued(ClipNames.Idle, 0.3f, QueueMode.PlayNow);
            animState.wrapMode = WrapMode.Loop;

            // wait till unit is done writhing on the ground before destroying character
            float timeDepart = victimAnim[ClipNames.Idle].length;
            Invoke("DeathByFire_CALLBACK", timeDepart);
        }

        // particles puffs around character when fire is doused
        if (reactionPrefab != null)
        {
            EffectGroupRMFX endFireFX = Instantiate<EffectGroupRMFX>(
                reactionPrefab,
                victimImplant.transform.position,
                Quaternion.identity);

            if (endFireFX != null)
            {
                endFireFX.InitEffectGroupInstance(this, "UIF Reaction (Constructor)", true);
            }
        }
    }

    private void HarmlessFireReaction_CALLBACK()
    {
        if (victimImplant != null)
        {
            victimImplant.DisengageCharacterMotor();
        }

        if (victimAnim != null)
        {
            // fire damage causes cause a screaming animation but character reaction to aura fire is subtle
            var animState = victimAnim.CrossFadeQueued(ClipNames.Idle, 0.3f, QueueMode.PlayNow);
            animState.wrapMode = WrapMode.Loop;

            // wait till the reaction is done before restoring control over the character
            float timeDepart = victimAnim[ClipNames.Idle].length;
            // Control is restored only through this Invoke, which is scheduled only when the
            // character has an Animation component.
            Invoke("RestoreMotor_CALLBACK", timeDepart);
        }
    }

    private void RestoreMotor_CALLBACK()
    {
        if (victimImplant != null)
        {
            victimImplant.EngageCharacterMotor();
        }
    }

    private void DeathByFire_CALLBACK()
    {
        if (victimAnim != null)
        {
            // make sure the character destroyed by fire contains a ragdoll component
            var ragdollImplant = victimAnim.GetComponent<RagdollImplantRMFX>();
            // Both the ragdoll component and the fire effect are required, otherwise the character
            // stays in the looping clip.
            if (ragdollImplant != null && burningEffect != null)
            {
                // clear the aura fire from the unit by reapplying it to the bashed ragdoll
                RMFXCore.DisplayTextMessage("<i>" + victimAnim.gameObject.name + "</i>, killed by fire");
                burningEffect.mountPoint = ragdollImplant.SwapToRagdollAndDie();
            }
        }
    }

    #endregion
}
