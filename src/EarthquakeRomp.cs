/*
 * Runs a timed spell in which a caster makes a target romp and shake the ground. Start resolves
 * both responder implants, lets each adjust its own copy of the parameters, and sends each a begin
 * notice. OnContinueEffect launches the opening stomps and starts a state machine, which
 * LateUpdate steps once per frame through a delegate. While active, the target's per-frame event
 * bits spawn footstep and stomp groups at its anchors, each only where ground is sampled. Two last
 * stomps near the end close the spell, unpause suspended effects and destroy it.
 */
using UnityEngine;

[AddComponentMenu("")]
public class EarthquakeRomp : SpellEffectRMFX
{
    [System.Serializable]
    public class EQR_Parameters
    {
        public float globalScale = 1.0f;
        public float vocalPitch = 1.0f;
        public bool projectorZodiacs = true;
        public bool planarZodiacs = false;
        public bool cameraShakes = false;
        public bool grunting = true;
        public bool dustClouds = true;
        public bool forces = true;
        public bool lights = true;

        public void CopyFrom(EQR_Parameters other)
        {
            this.globalScale = other.globalScale;
            this.vocalPitch = other.vocalPitch;
            this.projectorZodiacs = other.projectorZodiacs;
            this.planarZodiacs = other.planarZodiacs;
            this.cameraShakes = other.cameraShakes;
            this.grunting = other.grunting;
            this.dustClouds = other.dustClouds;
            this.forces = other.forces;
            this.lights = other.lights;
        }
    }

    [System.Serializable]
    public class EQR_ChildEffects
    {
        /// <summary>
        /// These prefabs are instantiated per footstep and per stomp; the landing prefab also
        /// serves the caster's stomp.
        /// </summary>
        public EQR_StepGroupBase leftFootstepFX;
        public EQR_StepGroupBase rightFootstepFX;
        public EQR_StepGroupBase landingFX;
        public bool hideChildEffects = false;    // for debugging here; not for designers
    }

    public float duration = 20.0f;
    public LayerMask walkable;
    public bool suspendOtherFootstepFX = true;
    public EQR_Parameters spellParameters;
    public EQR_ChildEffects childEffects;

    private delegate void UpdateDelegate();
    /// <summary>
    /// The current state is WaitForContinue, Preroll, Active or Finale.
    /// </summary>
    private UpdateDelegate updateDelegate;

    private EffectResponderImplantRMFX spellCaster;
    private EffectResponderImplantRMFX spellTarget;

    float startTime;
    float elapsedTime;
    /// <summary>
    /// The target is registered under this name, separate from the caster's effectName, so it is
    /// validated and parameterized as a target on its own.
    /// </summary>
    string specCondName;

    private Transform leftFootAnchor;
    private Transform rightFootAnchor;
    private Transform landingAnchor;
    private Transform castingAnchor;

    /// <summary>
    /// Keeping separate copies means caster and target adjustments never touch each other or the
    /// serialized spellParameters.
    /// </summary>
    private EQR_Parameters casterSpellParameters = new EQR_Parameters();
    private EQR_Parameters targetSpellParameters = new EQR_Parameters();


    protected override void Awake()
    {
        // The name is built here because ResolveSpellTarget, run from Start, validates the target
        // and looks up its anchors under it.
        specCondName = effectName + " SC";
        this.casterSpellParameters.CopyFrom(spellParameters);
        this.targetSpellParameters.CopyFrom(spellParameters);
    }

    protected override void Start()
    {
        base.Start();

        // A mask of zero means none was set, so the core's walkable layers are used instead.
        if (walkable.value == 0)
            walkable = RMFXCore.GetWalkableLayerMask();

        spellCaster = ResolveSpellCaster();
        spellTarget = ResolveSpellTarget();

        // If either side is missing, the spell ends before any begin notice is sent.
        if ((spellCaster == null) || (spellTarget == null))
        {
            Destroy(gameObject);
            return;
        }

        // The clock starts here, not at OnContinueEffect, so any wait before continuing counts
        // toward duration.
        startTime = Time.time;
        elapsedTime = 0;

        spellCaster.OnBeginEffect(effectName, effectTarget, gameObject);
        // A creature that targets itself is notified once, under the caster name.
        if (spellTarget != spellCaster)
            spellTarget.OnBeginEffect(specCondName, null, gameObject);

        // This keeps any state already set, such as Preroll from an OnContinueEffect that came
        // before Start.
        if (updateDelegate == null)
            updateDelegate = Update_WaitForContinue;
    }

    protected override void LateUpdate()
    {
        elapsedTime = Time.time - startTime;

        // The state delegate is null when Start destroyed the spell first; nothing runs then.
        if (updateDelegate != null)
            updateDelegate();
    }

    public void OnContinueEffect()
    {
        LaunchStompFX_Caster();
        // The target's stomp trails the caster's by half a second; with a self-cast, only the
        // caster stomp plays.
        if (spellTarget != spellCaster)
            Invoke("LaunchStompFX_Target_CALLBACK", 0.5f);
        updateDelegate = Update_Preroll;
    }

    private void LaunchStompFX_Target_CALLBACK()
    {
        LaunchStompFX();
    }

    private void Update_WaitForContinue()
    {
    }

    private void Update_Preroll()
    {
        // This state runs for a single frame: it suspends the target's other effects with this
        // tag, then hands over to Active.
        OnSpellActivate();
        updateDelegate = Update_Active;
    }

    private void Update_Active()
    {
        // The mask is read every frame, and several bits can be set at once, which launches
        // several groups in one frame.
        if ((spellTarget != null) && (spellTarget.eventMask != 0))
        {
            if ((spellTarget.eventMask & RMFXCore.EventBits.LEFT_FOOTSTEP) != 0)
                LaunchStepFX_Left();
            if ((spellTarget.eventMask & RMFXCore.EventBits.RIGHT_FOOTSTEP) != 0)
                LaunchStepFX_Right();
            if ((spellTarget.eventMask & RMFXCore.EventBits.LANDING) != 0)
                LaunchStompFX();
        }

        // With duration 20, this fires once elapsedTime reaches 19.5 and launches one stomp;
        // Finale adds the last one at 20.
        if (elapsedTime >= (duration - 0.5f))
        {
            LaunchStompFX();
            updateDelegate = Update_Finale;
        }
    }

    private void Update_Finale()
    {
        if (elapsedTime >= duration)
        {
            LaunchStompFX();
            OnSpellDeactivate();
            updateDelegate = Update_Preroll;
        }
    }

    private void Update_Postroll()
    {
    }

    private void OnSpellActivate()
    {
        if (suspendOtherFootstepFX)
            spellTarget.PauseActiveEffectsByTag(tag);
    }

    private void OnSpellDeactivate()
    {
        if (suspendOtherFootstepFX)
            spellTarget.UnpauseActiveEffectsByTag(tag);

        spellCaster.OnEndEffect(effectName, gameObject);
        spellTarget.OnEndEffect(specCondName, gameObject);

        Destroy(gameObject);
    }

    private void LaunchStepFX_Left()
    {
        if (leftFootAnchor == null)
            return;

        Vector3 samplePoint = leftFootAnchor.position;

        float groundHeight;
        Vector3 groundNormal;
        // A footstep spawns only where ground is found near the anchor; otherwise it is skipped.
        if (RMFXCore.SampleGroundInRange(samplePoint, walkable, 0.5f, 0.5f, out groundHeight, out groundNormal))
        {
            EQR_StepGroupBase stepFX = Instantiate<EQR_StepGroupBase>(childEffects.leftFootstepFX, samplePoint, Quaternion.identity);
            if (stepFX != null)
            {
                stepFX.InitEffectGroupInstance(this, "EQR Step FX (LF)", childEffects.hideChildEffects);
                // Footsteps and target stomps use the target's parameters.
                stepFX.SetStepParameters(this.targetSpellParameters, groundHeight, groundNormal);
            }
        }
    }

    private void LaunchStepFX_Right()
    {
        if (rightFootAnchor == null)
            return;

        Vector3 samplePoint = rightFootAnchor.position;

        float groundHeight;
        Vector3 groundNormal;
        if (RMFXCore.SampleGroundInRange(samplePoint, walkable, 0.5f, 0.5f, out groundHeight, out groundNormal))
        {
            EQR_StepGroupBase stepFX = Instantiate<EQR_StepGroupBase>(childEffects.rightFootstepFX, samplePoint, Quaternion.identity);
            if (stepFX != null)
            {
                stepFX.InitEffectGroupInstance(this, "EQR Step FX (RT)", childEffects.hideChildEffects);
                stepFX.SetStepParameters(this.targetSpellParameters, groundHeight, groundNormal);
            }
        }
    }

    private void LaunchStompFX()
    {
        // Target stomps fall back to the target's own transform when it has no landing anchor,
        // while footsteps need their foot anchor.
        if (landingAnchor == null)
            return;

        Vector3 samplePoint = landingAnchor.position;

        float groundHeight;
        Vector3 groundNormal;
        if (RMFXCore.SampleGroundInRange(samplePoint, walkable, 0.5f, 0.5f, out groundHeight, out groundNormal))
        {
            EQR_StepGroupBase stompFX = Instantiate<EQR_StepGroupBase>(childEffects.landingFX, samplePoint, Quaternion.identity);
            if (stompFX != null)
            {
                stompFX.InitEffectGroupInstance(this, "EQR Stomp FX", childEffects.hideChildEffects);
                stompFX.SetStepParameters(this.targetSpellParameters, groundHeight, groundNormal);
            }
        }
    }

    private void LaunchStompFX_Caster()
    {
        if (castingAnchor == null)
            return;

        Vector3 samplePoint = castingAnchor.position;

        float groundHeight;
        Vector3 groundNormal;
        if (RMFXCore.SampleGroundInRange(samplePoint, walkable, 0.5f, 0.5f, out groundHeight, out groundNormal))
        {
            EQR_StompFX stompFX = Instantiate<EQR_StepGroupBase>(childEffects.landingFX, samplePoint, Quaternion.identity) as EQR_StompFX;
            if (stompFX != null)
            {
                stompFX.InitEffectGroupInstance(this, "EQR Stomp FX (caster)", childEffects.hideChildEffects);
                // Only the caster stomp uses the caster's parameters.
                stompFX.SetStepParameters(this.casterSpellParameters, groundHeight, groundNormal);
            }
            // This is set after SetStepParameters, which would overwrite it; when the caster
            // targets another creature, its own stomp pushes nothing.
            if ((stompFX != null) && (spellTarget != spellCaster))
                stompFX.forces = false;
        }
    }

    EffectResponderImplantRMFX ResolveSpellCaster()
    {
        EffectResponderImplantRMFX implant = null;
        if (effectSource != null)
            implant = effectSource.GetComponent<EffectResponderImplantRMFX>();
        if (implant == null)
        {
            Debug.LogWarning(GetType().Name + ": Cannot cast, spellCaster is missing. => " + name);
            return null;
        }

        if (!implant.IsValidEffectResponder(effectName, effectTarget, gameObject))
        {
            Debug.LogWarning(GetType().Name + ": Cannot cast, spellCaster is invalid for this spell. => " + name);
            return null;
        }

        // The caster modifies its parameters under the effect name, the same name it is validated
        // under.
        implant.ModifyEffectParameters(effectName, this.casterSpellParameters);

        // Without a casting anchor, the stomp rises at the caster's own position.
        this.castingAnchor = implant.GetConstraintTransform(effectName, "Casting Anchor");
        if (this.castingAnchor == null)
            this.castingAnchor = implant.transform;

        return implant;
    }

    EffectResponderImplantRMFX ResolveSpellTarget()
    {
        EffectResponderImplantRMFX implant = null;
        if (effectTarget != null)
            implant = effectTarget.GetComponent<EffectResponderImplantRMFX>();
        if (implant == null)
        {
            Debug.LogWarning(GetType().Name + ": Cannot cast, spellTarget is missing. => " + name);
            return null;
        }

        if (!implant.IsValidEffectResponder(specCondName, effectTarget, gameObject))
        {
            Debug.LogWarning(GetType().Name + ": Cannot cast, spellTarget is invalid for this spell. => " + name);
            return null;
        }

        // The target's parameters are modified under specCondName, the same name it was validated
        // under.
        implant.ModifyEffectParameters(specCondName, this.targetSpellParameters);

        // The foot anchors have no fallback, so a null one disables that foot's steps.
        this.leftFootAnchor = implant.GetConstraintTransform(specCondName, "Left Foot Anchor");
        this.rightFootAnchor = implant.GetConstraintTransform(specCondName, "Right Foot Anchor");
        this.landingAnchor = implant.GetConstraintTransform(specCondName, "Landing Anchor");
        if (this.landingAnchor == null)
            this.landingAnchor = implant.transform;

        return implant;
    }
}
