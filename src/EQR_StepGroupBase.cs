/*
 * Holds the state shared by one earthquake footstep or stomp group and its child sub-effects. A
 * group rolls a random angle, scale and sound indices in Awake. The spawning spell then calls
 * SetStepParameters, which scales that roll and copies in the spell's toggles and ground data. The
 * stomp children read these fields to size projectors, quads, particles, lights and shakes with
 * their own multipliers, and to pick or skip audio clips. In each projector and quad pair, the
 * quad scale is twice the projector's orthographic size.
 */
using UnityEngine;

public abstract class EQR_StepGroupBase : EffectGroupRMFX
{
    /// <summary>
    /// These toggles are not serialized, so every instance starts from these defaults until
    /// SetStepParameters copies in the spell's values.
    /// </summary>
    [System.NonSerialized]
    public bool projectorZodiacs = true;
    [System.NonSerialized]
    public bool planarZodiacs = false;
    [System.NonSerialized]
    public bool cameraShakes = true;
    [System.NonSerialized]
    public bool grunting = true;
    [System.NonSerialized]
    public bool dustClouds = true;
    [System.NonSerialized]
    public bool forces = true;
    [System.NonSerialized]
    public bool lights = true;

    // internal
    internal float stepScale = 1.0f;
    internal float stepAngle;
    /// <summary>
    /// These are indices into the children's clip arrays; -1 means no clip, and the audio children
    /// skip playback for any index out of range.
    /// </summary>
    internal int stepCrunchIndex = -1;
    internal int stepGruntIndex = -1;
    internal float vocalPitch = 1.0f;
    internal Vector3 groundNormal = Vector3.up;
    internal Vector3 groundPosition = Vector3.zero;

    /// <summary>
    /// This must run after Awake, because it multiplies the random stepScale rather than replacing
    /// it: a rolled 0.9 with globalScale 2 becomes 1.8. The ground position keeps x and z and takes
    /// y from the sample, so a spawn at (2, 0.3, 5) with height 0.1 gives (2, 0.1, 5).
    /// </summary>
    public void SetStepParameters(EarthquakeRomp.EQR_Parameters parameters, float groundHeight, Vector3 groundNormal)
    {
        this.stepScale *= parameters.globalScale;
        this.vocalPitch = parameters.vocalPitch;
        this.projectorZodiacs = parameters.projectorZodiacs;
        this.planarZodiacs = parameters.planarZodiacs;
        this.cameraShakes = parameters.cameraShakes;
        this.dustClouds = parameters.dustClouds;
        this.grunting = parameters.grunting;
        this.forces = parameters.forces;
        this.lights = parameters.lights;

        this.groundNormal = groundNormal;
        this.groundPosition = transform.position;
        this.groundPosition.y = groundHeight;
    }
}

[AddComponentMenu("")]
public class EQR_StompFX : EQR_StepGroupBase
{
    internal const int CRUNCH_COUNT = 2;
    internal const int GRUNT_COUNT = 3;

    /// <summary>
    /// Stomps roll from a higher minimum than footsteps, 0.5 to 1.0. The crunch clip is chosen from
    /// this roll before globalScale is applied: above 0.8 gets index 1, and anything else gets
    /// index 0.
    /// </summary>
    protected override void Awake()
    {
        this.stepAngle = Random.Range(0.0f, 360.0f);
        this.stepScale = Random.Range(0.5f, 1.0f);

        if (this.stepScale > 0.8f)
            this.stepCrunchIndex = CRUNCH_COUNT - 1;
        else
            this.stepCrunchIndex = 0;

        // Integer Random.Range excludes its maximum, so this draws 0 to 5. Draws 0 to 2 pick a
        // grunt and 3 to 5 give -1, so on average half of the stomps are silent.
        int gruntVar = Random.Range(0, GRUNT_COUNT * 2);
        this.stepGruntIndex = (gruntVar < GRUNT_COUNT) ? gruntVar : -1;
    }
}

[AddComponentMenu("")]
public class EQR_StompFX_Cracks : EQR_StepFX_Cracks
{
    const float ORTHO_SIZE_BIAS = 8f;

    protected override void InitParameters()
    {
        this.projector.orthographicSize = ORTHO_SIZE_BIAS * owner.stepScale;
        this.startAngle = owner.stepAngle;
    }
}

[AddComponentMenu("")]
public class EQR_StompFX_Cracks_QZ : EQR_StepFX_Cracks_QZ
{
    protected override void InitParameters()
    {
        transform.localScale = Vector3.one * 2.0f * 8f * owner.stepScale;
        this.startAngle = owner.stepAngle;
        this.grounding.groundNormal = owner.groundNormal;
        this.grounding.groundPosition = owner.groundPosition;
    }
}

[AddComponentMenu("")]
public class EQR_StompFX_Crunch : EQR_StepFX_CrunchBase
{
    public AudioClip[] crunchClips = new AudioClip[EQR_StompFX.CRUNCH_COUNT];

    protected override bool PreLaunchCheck()
    {
        return ((base.PreLaunchCheck()) && (owner.stepCrunchIndex >= 0) && (owner.stepCrunchIndex < crunchClips.Length));
    }

    protected override void InitParameters()
    {
        GetComponent<AudioSource>().clip = crunchClips[owner.stepCrunchIndex];
    }
}

[AddComponentMenu("")]
public class EQR_StompFX_Dust : EQR_StepFX_Dust
{
    protected override void InitParameters()
    {
        GetComponent<ParticleSystem>().enableEmission = false;
        // Stomp dust lives up to twice as long as step dust: stepScale 0.6 gives 1.2 seconds, and
        // any scale of 1 or more caps at 2.
        GetComponent<ParticleSystem>().startLifetime = Mathf.Min(2.0f * owner.stepScale, 2f);
        GetComponent<ParticleSystem>().startSize = Mathf.Min(10f * owner.stepScale, 10f);
    }
}

[AddComponentMenu("")]
public class EQR_StompFX_Flash : EQR_StepFX_Flash
{
    public override void OnStart()
    {
        GetComponent<ParticleSystem>().enableEmission = false;
        GetComponent<ParticleSystem>().startSize = 1.4f * owner.stepScale;
    }
}

[AddComponentMenu("")]
public class EQR_StompFX_Grunt : EQR_StepFX_GruntBase
{
    public AudioClip[] gruntClips = new AudioClip[EQR_StompFX.GRUNT_COUNT];

    public override void OnActivate()
    {
        if ((owner.stepGruntIndex >= 0) && (owner.stepGruntIndex < gruntClips.Length))
        {
            GetComponent<AudioSource>().clip = gruntClips[owner.stepGruntIndex];
            GetComponent<AudioSource>().Play();
        }
    }
}

[AddComponentMenu("")]
public class EQR_StompFX_Light : EQR_StepFX_Light
{
    protected override void InitParameters()
    {
        GetComponent<Light>().range = 20f * owner.stepScale;
    }
}

[AddComponentMenu("")]
public class EQR_StompFX_PerlinShake : EQR_StepFX_PerlinShake
{
    public override void OnStart()
    {
        // This replaces the footstep shake's OnStart without calling it, so the amplitude is
        // scaled once, by 0.4 times stepScale.
        amplitude *= .4f * owner.stepScale;
    }
}

[AddComponentMenu("")]
public class EQR_StompFX_Wave : EQR_StepFX_Wave
{
    const float ORTHO_SIZE_BIAS = 28f;
    public override void OnUpdate()
    {
        if (timing.fadeChanged && colorFader != null)
            colorFader.FadeColor(timing.fadeLevel);
        // The size grows linearly from 1: at stepScale 0.75 after half a second, it is 1 + 28 ×
        // 0.75 × 0.5 = 11.5.
        projector.orthographicSize = 1f + EQR_StompFX_Wave.ORTHO_SIZE_BIAS * owner.stepScale * timing.elapsedTime;
    }
}

[AddComponentMenu("")]
public class EQR_StompFX_Wave_QZ : EQR_StepFX_Wave_QZ
{
    public override void OnUpdate()
    {
        if (timing.fadeChanged && colorFader != null)
            colorFader.FadeColor(timing.fadeLevel);
        transform.localScale = Vector3.one * 2.0f * (1f + 28f * owner.stepScale * timing.elapsedTime);
    }
}
