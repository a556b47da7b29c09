/*
 * Coordinates a missile spell from a caster to a target. Start resolves and validates both sides
 * and notifies the caster, whose responder is expected to send OnContinueEffect. Casting_Routine
 * then spawns the summoning group and waits for the caster's ACTION event bit to arm a missile
 * that tracks the launch anchor. It waits for the RELEASE bit to fire the missile, then waits for
 * both children to be gone before ending effects on both implants and destroying itself.
 * OnMissileImpact starts an " Impact" effect on the target.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

[AddComponentMenu("")]
public class SparksOfTheTempest : SpellEffectRMFX
{
    //---- SERIALIZABLE CLASS DEFINITIONS
	[System.Serializable]
	public class SOTT_Impacts
    {
        public NamedEffectRMFX primary;
        public NamedEffectRMFX secondary;
        public NamedEffectRMFX fizzle;
    }
	[System.Serializable]
	public class SOTT_Parameters
    {
        /// <summary>
        /// When true, the released missile's transform is posted to RMFXCore as the object of
        /// interest.
        /// </summary>
        public bool missileIsObjectOfInterest = false;
        /// <summary>
        /// Both scales are clamped to at least 0.01 by SanitizeParameters before the summoning
        /// effect receives them.
        /// </summary>
        public float verticalScale = 1.0f;
        public float radialScale = 1.0f;
        public Vector3 ringCenterOffset = new Vector3(0.0f, 0.0f, 0.5f);
    }
	[System.Serializable]
	public class SOTT_ChildEffects
    {
        public SOTT_Summoning summoningPrefab;
        public MissileEffectRMFX missilePrefab;
        public SOTT_Impacts impactPrefabs;
        /// <summary>
        /// Passed to the summoning group's initialisation, and used to hide the missile from the
        /// hierarchy unless RMFXCore.DoNotHideEffects returns true.
        /// </summary>
        public bool hideChildEffects = false;
    }
    
    //---- PUBLIC VARIABLES
    public SOTT_Parameters spellParameters;
    public SOTT_ChildEffects childEffects;
    
    //---- PRIVATE VARIABLES
    private EffectResponderImplantRMFX spellCaster = null;
    private EffectResponderImplantRMFX spellTarget = null;
    
    private EffectGroupRMFX liveCastingGroup = null;
    private MissileEffectRMFX liveMissileEffect = null;
    private Transform castingAnchor = null;
    private Transform missileLaunchAnchor = null;
    /// <summary>
    /// Set once the missile is engaged. After that, OnInterruptEffect no longer forwards the
    /// interrupt to the missile.
    /// </summary>
    private bool missileReleased = false;
    
    
    //---- UNITY FUNCTIONS
    protected override void Start()
    {
        base.Start();
        // Cleared so this object's lifetime is governed by the explicit Destroy calls here and in
        // Casting_Routine rather than by its child count.
        autoDestroyWhenChildless = false;

        spellCaster = ResolveSpellCaster();
        spellTarget = ResolveSpellTarget();
        if (spellCaster == null || spellTarget == null)
        {
            Destroy(gameObject);
            return;
        }
        
        // Comparing instance IDs rejects a caster aimed at itself, which would route both the cast
        // and the impact to one implant.
        if (spellCaster.GetInstanceID() == spellTarget.GetInstanceID())
        {
            Debug.LogWarning(GetType().Name + ": Cannot cast, spellCaster and spellTarget are the same. => " + name);
            Destroy(gameObject);
            return;
        }
            
        if (!ParametersAreValid())
        {
            Destroy(gameObject);
            return;
        }
        // Clamping runs after ResolveSpellCaster has let the caster rewrite spellParameters, so
        // scales supplied by the caster are clamped too.
        SanitizeParameters();

        // Handing this object to the caster starts its responder. Nothing further happens until
        // OnContinueEffect arrives.
        spellCaster.OnBeginEffect(effectName, effectTarget, this.gameObject);
    }

    
    //---- GENERAL FUNCTIONS
    public void OnContinueEffect()
    {
        StartCoroutine(Casting_Routine());
    }

	public override void OnInterruptEffect()
	{
        if (liveCastingGroup != null)
        {   //---- So the child effects play their exit state animations.
            liveCastingGroup.BroadcastMessage("OnInterruptEffect", SendMessageOptions.DontRequireReceiver);
        }
        if (liveMissileEffect != null && !missileReleased)
        {   //---- So the child effects play their exit state animations.
            liveMissileEffect.BroadcastMessage("OnInterruptEffect", SendMessageOptions.DontRequireReceiver);
        }
		Destroy(gameObject);
	}
	
    
    //---- COROUTINES
    private IEnumerator Casting_Routine()
    {
        liveCastingGroup = StartSummoningEffect();
        // The do-while yields at least one frame, so even an ACTION bit that is already set waits
        // a frame before the missile is armed.
        do
        {
            yield return null;
        } while ((spellCaster.eventMask & RMFXCore.EventBits.ACTION) == 0) ;

        liveMissileEffect = ArmMissile();
        do
        {
            // Null when the missile failed to instantiate, in which case this object has already
            // been scheduled for destruction.
            if (liveMissileEffect != null)
            {
                liveMissileEffect.transform.position = missileLaunchAnchor.position; //---- So the missile anchor tracks the character.
            }
            yield return null;
        } while ((spellCaster.eventMask & RMFXCore.EventBits.RELEASE) == 0);

        ReleaseMissile();

        // Unity's overloaded null comparison makes destroyed child objects read as null, so this
        // loop ends once both the summoning group and the missile have been destroyed.
        do
        {
            yield return null;
        } while (liveCastingGroup != null || liveMissileEffect != null);

        if (spellCaster != null)
        {
            spellCaster.OnEndEffect(effectName, this.gameObject);
        }
        if (spellTarget != null)
        {
            // This runs whether or not OnMissileImpact ever began the impact effect on the target.
            spellTarget.OnEndEffect(effectName + " Impact", this.gameObject);
        }
        Destroy(gameObject);
    }

   
    //---- PRIVATE FUNCTIONS
    private EffectResponderImplantRMFX ResolveSpellCaster()
    {
        if (effectSource == null)
        {
            Debug.LogWarning(GetType().Name + ": Cannot cast, spellCaster is missing. => " + name);
            return null;
        }

        EffectResponderImplantRMFX spellCaster = effectSource.GetComponent<EffectResponderImplantRMFX>();
        if (spellCaster == null)
        {
            Debug.LogWarning(GetType().Name + ": Cannot cast, spellCaster lacks an EffectResponderImplant. => " + name);
            return null;
        }

        if (!spellCaster.IsValidEffectResponder(effectName, effectTarget, this.gameObject))
        {
            Debug.LogWarning(GetType().Name + ": Cannot cast, spellCaster is invalid for this spell. => " + name);
            return null;
        }

        // The caster may rewrite spellParameters here, before validation and sanitizing run.
        spellCaster.ModifyEffectParameters(effectName, spellParameters);
        castingAnchor = spellCaster.GetConstraintTransform(effectName, "Casting Anchor");
        // Casting Anchor is optional and falls back to the caster's root. The missile launch
        // anchor has no fallback, and its absence fails the cast.
        if (castingAnchor == null) { castingAnchor = spellCaster.transform; }
        missileLaunchAnchor = spellCaster.GetConstraintTransform(effectName, "Missile Launch Anchor");
        if (missileLaunchAnchor == null)
        {
            Debug.LogWarning(GetType().Name + ": Cannot cast, spellCaster lacks \"Missile Launch Anchor\" constraint. => " + name);
            return null;
        }

        return spellCaster;
    }

    private EffectResponderImplantRMFX ResolveSpellTarget()
    {
        if (effectTarget == null)
        {
            Debug.LogWarning(GetType().Name + ": Cannot cast, spellTarget is missing. => " + name);
            return null;
        }

        EffectResponderImplantRMFX spellTarget = effectTarget.GetComponent<EffectResponderImplantRMFX>();
        if (spellTarget == null)
        {
            Debug.LogWarning(GetType().Name + ": Cannot cast, spellTarget lacks an EffectResponderImplant. => " + name);
            return null;
        }

        return spellTarget;
    }

    private bool ParametersAreValid()
    {
        if (childEffects.summoningPrefab == null)
        {
            Debug.LogWarning(GetType().Name + ": Cannot cast, summoningPrefab is missing. => " + name);
            return false;
        }
        if (childEffects.missilePrefab == null)
        {
            Debug.LogWarning(GetType().Name + ": Cannot cast, missilePrefab is missing. => " + name);
            return false;
        }

        return true;
    }

    private void SanitizeParameters()
    {
        if (spellParameters.verticalScale < 0.01f) { spellParameters.verticalScale = 0.01f; }
        if (spellParameters.radialScale < 0.01f)   { spellParameters.radialScale   = 0.01f; }
    }

    private EffectGroupRMFX StartSummoningEffect()
    {
        // The summoning effect spawns at the casting anchor's current position and rotation.
        SOTT_SummoningBase effect = (SOTT_SummoningBase)Instantiate(childEffects.summoningPrefab, castingAnchor.position, castingAnchor.rotation);
        if (effect == null)
        {
            Debug.LogWarning(GetType().Name + ": SummoningPrefab failed to instantiate. => " + name);
            Destroy(gameObject);
            return null;
        }
        effect.InitEffectGroupInstance(this, "SOTT Casting FX", childEffects.hideChildEffects);
        effect.SetParameters(spellParameters);

        return effect;
    }

    private MissileEffectRMFX ArmMissile()
    {
        Vector3 missileStartingPosition = missileLaunchAnchor.position;
        // The missile takes the caster root's rotation rather than the launch anchor's, so the
        // launch bone's orientation does not aim it.
        Quaternion missileStartingRotation = spellCaster.transform.rotation;
        MissileEffectRMFX effect = (MissileEffectRMFX)Instantiate(childEffects.missilePrefab, missileStartingPosition, missileStartingRotation);
        if (effect == null)
        {
            Debug.LogWarning(GetType().Name + ": MissilePrefab failed to instantiate. => " + name);
            Destroy(gameObject);
            return null;
        }
        if (childEffects.hideChildEffects && !RMFXCore.DoNotHideEffects()) effect.gameObject.hideFlags |= HideFlags.HideInHierarchy;

        effect.effectSource = null; //---- No OnHitTarget() callback needed.
        effect.effectTarget = effectTarget;
        effect.missileOwner = this.gameObject;
        effect.impactPrefabs.primary  = childEffects.impactPrefabs.primary;
        effect.impactPrefabs.secondary= childEffects.impactPrefabs.secondary;
        effect.impactPrefabs.fizzle   = childEffects.impactPrefabs.fizzle;

        return effect;
    }

    private void ReleaseMissile()
    {
        if (liveMissileEffect != null)
        {
            liveMissileEffect.SendMessage("OnMissileEngage", effectTarget, SendMessageOptions.DontRequireReceiver);
        }
        if (spellParameters.missileIsObjectOfInterest)
        {
            RMFXCore.PostObjectOfInterest(liveMissileEffect.transform);
        }
        if (liveCastingGroup != null)
        {
            liveCastingGroup.BroadcastMessage("OnStopEffect"); //---- No parameter is passed in.
        }
        missileReleased = true;
    }

    /// <summary>
    /// Begins the target's " Impact" response only if the target accepts it, passing the target's
    /// own object as the effect target.
    /// </summary>
    public void OnMissileImpact(MissileDriveRMFX.OnImpactParams impactParams)
    {
        if (spellTarget != null && spellTarget.IsValidEffectResponder(effectName + " Impact", spellTarget.gameObject, this.gameObject))
        {
            spellTarget.OnBeginEffect(effectName + " Impact", spellTarget.gameObject, this.gameObject);
        }
    }

}
