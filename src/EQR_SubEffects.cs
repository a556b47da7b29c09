/*
 * Implements the footstep sub-effects of the earthquake spell. EQR_StepFX rolls each footstep's
 * random angle, scale and clip indices. Every other class here is a child component that finds the
 * EQR_StepGroupBase on its parent in OnAwake and refuses to launch when that parent is missing or
 * its toggle is off. It then sizes or places itself from the parent's stepScale, stepAngle and
 * ground data. The Crunch and Grunt base classes hold the shared owner lookup and checks, while
 * the step and stomp subclasses own the clip arrays.
 */
using UnityEngine;

[AddComponentMenu("")]
public class EQR_StepFX : EQR_StepGroupBase
{
    internal const int CRUNCH_COUNT = 3;
    internal const int GRUNT_COUNT = 11;

    protected override void Awake()
    {
        this.stepAngle = Random.Range(0.0f, 360.0f);
        // Footsteps roll 0.3 to 1.0, and the crunch clip follows this roll before any globalScale:
        // 0.7 falls in the middle band and picks index 1.
        this.stepScale = Random.Range(0.3f, 1.0f);

        if (this.stepScale > 0.8f)
            this.stepCrunchIndex = CRUNCH_COUNT - 1;
        else if (this.stepScale > 0.6f)
            this.stepCrunchIndex = CRUNCH_COUNT - 2;
        else
            this.stepCrunchIndex = 0;

        // This draws 0 to 59, so only the 11 draws below GRUNT_COUNT pick a grunt; the rest give
        // -1, about 11 steps in 60 grunting.
        int gruntVar = Random.Range(0, 60);
        this.stepGruntIndex = (gruntVar < GRUNT_COUNT) ? gruntVar : -1;
    }
}

[AddComponentMenu("")]
public class EQR_StepFX_Cracks : ZodiacProjectorRMFX
{
    protected EQR_StepGroupBase owner;

    public override void OnAwake()
    {
        base.OnAwake();
        owner = transform.parent.GetComponent<EQR_StepGroupBase>();
    }

    protected override bool PreLaunchCheck()
    {
        return ((owner != null) && (owner.projectorZodiacs) && (base.PreLaunchCheck()));
    }

    const float ORTHO_SIZE_BIAS = 3f;

    protected override void InitParameters()
    {
        this.projector.orthographicSize = ORTHO_SIZE_BIAS * owner.stepScale;
        this.startAngle = owner.stepAngle;
    }
}

[AddComponentMenu("")]
public class EQR_StepFX_Cracks_QZ : ZodiacQuadRMFX
{
    protected EQR_StepGroupBase owner;

    public override void OnAwake()
    {
        base.OnAwake();
        owner = transform.parent.GetComponent<EQR_StepGroupBase>();
    }

    protected override bool PreLaunchCheck()
    {
        return ((owner != null) && (owner.planarZodiacs) && (base.PreLaunchCheck()));
    }

    protected override void InitParameters()
    {
        // The quad scale is twice the projector's 3 × stepScale, because the quad spans the full
        // width that an orthographic size of half that covers.
        transform.localScale = Vector3.one * (6.0f * owner.stepScale);
        this.startAngle = owner.stepAngle;
        this.grounding.groundNormal = owner.groundNormal;
        this.grounding.groundPosition = owner.groundPosition;
    }
}

[AddComponentMenu("")]
public class EQR_StepFX_Crunch : EQR_StepFX_CrunchBase
{
    public AudioClip[] crunchClips = new AudioClip[EQR_StepFX.CRUNCH_COUNT];

    protected override bool PreLaunchCheck()
    {
        // The index is checked against the serialized array, whose length can differ from
        // CRUNCH_COUNT. An index out of range cancels the launch before InitParameters indexes the
        // array.
        return ((base.PreLaunchCheck()) && (owner.stepCrunchIndex >= 0) && (owner.stepCrunchIndex < crunchClips.Length));
    }

    protected override void InitParameters()
    {
        GetComponent<AudioSource>().clip = crunchClips[owner.stepCrunchIndex];
    }
}

public abstract class EQR_StepFX_CrunchBase : AudioSourceOneShotRMFX
{
    protected EQR_StepGroupBase owner;

    public override void OnAwake()
    {
        owner = transform.parent.GetComponent<EQR_StepGroupBase>();
    }

    protected override bool PreLaunchCheck()
    {
        return ((owner != null) && (base.PreLaunchCheck()));
    }
}

[AddComponentMenu("")]
public class EQR_StepFX_Dust : ParticleSystemOneShotRMFX
{
    protected EQR_StepGroupBase owner;

    public override void OnAwake()
    {
        // With no parent, owner stays null and PreLaunchCheck refuses to launch.
        if (transform.parent)
            owner = transform.parent.GetComponent<EQR_StepGroupBase>();
    }

    protected override bool PreLaunchCheck()
    {
        return ((owner != null) && (owner.dustClouds) && (base.PreLaunchCheck()));
    }

    public override void OnActivate()
    {
        base.OnActivate();
        // The group spawns at the foot anchor, so this moves the dust down or up onto the sampled
        // ground point.
        transform.position = owner.groundPosition;
        
    }

    protected override void InitParameters()
    {
        GetComponent<ParticleSystem>().enableEmission = false;
        // The lifetime equals the scale up to one second: 0.45 gives 0.45 s, while 1.5 (after
        // globalScale 2) is capped at 1.
        GetComponent<ParticleSystem>().startLifetime = Mathf.Min(owner.stepScale, 1.0f);
        GetComponent<ParticleSystem>().startSize = Mathf.Min(10f * owner.stepScale, 10f);
    }
}

[AddComponentMenu("")]
public class EQR_StepFX_Flash : ParticleSystemOneShotRMFX
{
    protected EQR_StepGroupBase owner;

    public override void OnAwake()
    {
        if (transform.parent)
            owner = transform.parent.GetComponent<EQR_StepGroupBase>();
    }

    public override void OnActivate()
    {
        base.OnActivate();
        transform.position = owner.groundPosition;
    }

    protected override bool PreLaunchCheck()
    {
        return ((owner != null) && (base.PreLaunchCheck()));
    }

    protected override void InitParameters()
    {
        if (owner != null)
            GetComponent<ParticleSystem>().startSize = 0.4f * owner.stepScale;
    }
}

[AddComponentMenu("")]
public class EQR_StepFX_Force : ExplosionForceOneShotRMFX
{
    private EQR_StepGroupBase owner;

    public override void OnAwake()
    {
        owner = transform.parent.GetComponent<EQR_StepGroupBase>();
    }

    protected override bool PreLaunchCheck()
    {
        // The launch depends only on the owner and its forces flag.
        return ((owner != null) && (owner.forces));
    }

    protected override void InitParameters()
    {
        // The force scales with the step, and the effect root's target is passed as the excluded
        // object when a root exists.
        this.scaleForce = owner.stepScale;
        this.excludedObject = ((this.owner.effectRoot != null) ? this.owner.effectRoot.GetEffectTarget() : null);
    }
}

[AddComponentMenu("")]
public class EQR_StepFX_Grunt : EQR_StepFX_GruntBase
{
    public AudioClip[] gruntClips = new AudioClip[EQR_StepFX.GRUNT_COUNT];

    public override void OnActivate()
    {
        // The grunt plays directly on activation; an index of -1 or out of range leaves the step
        // silent.
        if ((owner.stepGruntIndex >= 0) && (owner.stepGruntIndex < gruntClips.Length))
        {
            GetComponent<AudioSource>().clip = gruntClips[owner.stepGruntIndex];
            GetComponent<AudioSource>().Play();
        }
    }
}

public abstract class EQR_StepFX_GruntBase : AudioSourceOneShotRMFX
{
    protected EQR_StepGroupBase owner;

    public override void OnAwake()
    {
        owner = transform.parent.GetComponent<EQR_StepGroupBase>();
    }

    protected override bool PreLaunchCheck()
    {
        return ((owner != null) && (owner.grunting) && (base.PreLaunchCheck()));
    }

    protected override void InitParameters()
    {
        // Step and stomp grunts share this, so every grunt uses the vocal pitch from the spell
        // parameters.
        GetComponent<AudioSource>().pitch = owner.vocalPitch;
    }
}

[AddComponentMenu("")]
public class EQR_StepFX_Light : LightRMFX
{
    protected EQR_StepGroupBase owner;

    public override void OnAwake()
    {
        base.OnAwake();
        owner = transform.parent.GetComponent<EQR_StepGroupBase>();
    }

    protected override bool PreLaunchCheck()
    {
        return ((owner != null) && (owner.lights) && (base.PreLaunchCheck()));
    }

    protected override void InitParameters()
    {
        // The light reaches 10 units per unit of step scale, half the stomp light's multiplier.
        GetComponent<Light>().range = 10f * owner.stepScale;
    }
}

[AddComponentMenu("")]
public class EQR_StepFX_PerlinShake : CameraShakeRMFX
{
    protected EQR_StepGroupBase owner;

    public override void OnAwake()
    {
        owner = transform.parent.GetComponent<EQR_StepGroupBase>();
    }

    public override void OnStart()
    {
        // The configured amplitude is scaled once at start, so bigger steps shake harder.
        amplitude *= owner.stepScale;
    }

    protected override bool PreLaunchCheck()
    {
        return ((owner != null) && (owner.cameraShakes));
    }
}

[AddComponentMenu("")]
public class EQR_StepFX_Wave : ZodiacProjectorRMFX
{
    protected EQR_StepGroupBase owner;

    public override void OnAwake()
    {
        base.OnAwake();
        owner = transform.parent.GetComponent<EQR_StepGroupBase>();
    }

    protected override bool PreLaunchCheck()
    {
        return ((owner != null) && (owner.projectorZodiacs) && (base.PreLaunchCheck()));
    }

    const float ORTHO_SIZE_BIAS = 24f;
    public override void OnUpdate()
    {
        if (timing.fadeChanged && colorFader != null)
            colorFader.FadeColor(timing.fadeLevel);
        // The size expands linearly from 1: at stepScale 0.5 after 1 second, it is 1 + 24 × 0.5 ×
        // 1 = 13. The fade level goes to the color fader only on frames where it changed.
        projector.orthographicSize = 1f + EQR_StepFX_Wave.ORTHO_SIZE_BIAS * owner.stepScale * timing.elapsedTime;
    }

    protected override void InitParameters()
    {
        this.startAngle = owner.stepAngle;
    }
}

[AddComponentMenu("")]
public class EQR_StepFX_Wave_QZ : ZodiacQuadRMFX
{
    protected EQR_StepGroupBase owner;

    public override void OnAwake()
    {
        base.OnAwake();
        owner = transform.parent.GetComponent<EQR_StepGroupBase>();
    }

    protected override bool PreLaunchCheck()
    {
        return ((owner != null) && (owner.planarZodiacs) && (base.PreLaunchCheck()));
    }

    public override void OnUpdate()
    {
        if (timing.fadeChanged && colorFader != null)
            colorFader.FadeColor(timing.fadeLevel);
        transform.localScale = Vector3.one * 2.0f * (1f + 24f * owner.stepScale * timing.elapsedTime);
    }

    protected override void InitParameters()
    {
        this.startAngle = owner.stepAngle;
        this.grounding.groundNormal = owner.groundNormal;
        // The sampled normal and position let the quad lie flat on the ground under the foot.
        this.grounding.groundPosition = owner.groundPosition;
    }
}
