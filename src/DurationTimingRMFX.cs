/*
 * Runs a tech effect for a fixed time: preroll calls during the delay, then activation and
 * per-frame updates with the fade level sampled from one curve over elapsed time, then
 * deactivation and endless postroll calls. Interrupting after activation cuts the run short, while
 * stopping or interrupting before activation destroys the object.
 */
using System.Collections;
using UnityEngine;

[AddComponentMenu("ReadyMade FX/Effect Timing/Duration Timing")]
public class DurationTimingRMFX : EffectTimingRMFX
{
    public float duration = 1.0f;
    public AnimationCurve fadeCurve = AnimationCurve.EaseInOut( 0.0f, 1.0f, 1.0f, 1.0f );
    public float delay = 0.0f;

    protected TechEffectRMFX techEffect;

    protected float activateTime;
    protected float deactivateTime;
    private int lastQuantizedFadeLevel = 0;

    protected override TimingType GetTimingType()
    {
        return TimingType.Duration;
    }

    protected virtual void Awake()
    {
        this.techEffect = this.GetComponent<TechEffectRMFX>();
        if (this.techEffect == null)
        {
            Debug.LogWarning(GetType().Name + ": Required tech-effect is missing. => " + name);
            Destroy(this.gameObject);
            return;
        }
        this.techEffect._timing = this;
        this.techEffect.OnAwake();
    }

    protected virtual void Start()
    {
        if (!this.techEffect.WaitForContinue())
        {
            OnContinue();
        }
    }

    public override void OnContinue()
    {
        this.techEffect.OnStartBase();

        // e.g. delay 0.25 and duration 2 at t=5 activate at 5.25 and deactivate at 7.25.
        this.activateTime = Time.time + this.delay;
        this.deactivateTime = this.activateTime + this.duration;

        StartCoroutine(Duration_Routine());
    }

    IEnumerator Duration_Routine()
    {
        do
        {
            this.techEffect.OnPreroll();
            yield return null;
        } while (Time.time < this.activateTime);

        _fadeLevel = this.fadeCurve.Evaluate( 0.0f );

        this.techEffect.OnActivate();
        do
        {
            _elapsedTime = Time.time - this.activateTime;

            _fadeLevel = this.fadeCurve.Evaluate( this.elapsedTime );

            int quantizedLevel = (int)(fadeLevel * 255.0f);
            // Assignment inside the test: fadeChanged is true only on frames where the level
            // crosses into a new 1/255 step.
            if (_fadeChanged = (this.lastQuantizedFadeLevel != quantizedLevel))
            {
                this.lastQuantizedFadeLevel = quantizedLevel;
            }

            this.techEffect.OnUpdate();

            yield return null;
        } while (Time.time < this.deactivateTime);

        _fadeLevel = 0.0f;
        _fadeChanged = true;

        this.techEffect.OnDeactivate();

        // Elapsed time keeps counting from activation after deactivation.
        for(;;)
        {
            _elapsedTime = Time.time - this.activateTime;

            this.techEffect.OnPostroll();
            yield return null;
        }
    }

    public virtual void OnInterruptEffect()
    {
        if (Time.time < this.activateTime)
        {
            Destroy(this.gameObject);
        }
        else
        {
            // Moving the end to now lets the update loop exit at its next check, skipping the rest
            // of the fade curve.
            this.deactivateTime = Time.time;
        }
    }

    public virtual void OnStopEffect()
    {
        // After activation a plain stop does nothing and the run ends on its own schedule.
        if (Time.time < this.activateTime)
        {
            Destroy(this.gameObject);
        }
    }

    protected override bool IsAlwaysOpaque()
    {
        return curveIsAlwaysOpaque( this.fadeCurve );
    }

    static bool isScalableDuration(float duration)
    {
        // Zero, negative and infinite durations are rejected.
        return duration > 0.0f && duration != float.PositiveInfinity;
    }

    public void ScaleVisibilityCurve(float d)
    {
        if (!isScalableDuration( d ) || this.fadeCurve.length == 0)
        {
            return;
        }

        // The last key's time is taken as the curve's length.
        float lastKeyTime = this.fadeCurve[this.fadeCurve.length-1].time;

        if (Mathf.Approximately( lastKeyTime, 0.0f ) || lastKeyTime == d)
        {
            return;
        }

        // e.g. last key at 1 and d=3 gives scale 3: key times triple, and tangents, being slopes
        // per unit time, are divided by 3 so the values keep their shape.
        float scale = d / lastKeyTime;
        var fadeKeys = this.fadeCurve.keys;
        for (int i = 0; i < fadeKeys.Length; ++i)
        {
            fadeKeys[ i ].time *= scale;
            fadeKeys[ i ].inTangent /= scale;
            fadeKeys[ i ].outTangent /= scale;
        }
        this.fadeCurve.keys = fadeKeys;
    }
}
