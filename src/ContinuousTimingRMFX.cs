/*
 * Runs a tech effect with no set end: preroll calls through the delay, a fade-in along one curve,
 * then an endless hold along another, until a stop swaps in a fade-out coroutine that ends in
 * deactivation and endless postroll calls. Each phase writes the fade level and elapsed time that
 * the tech effect reads in OnUpdate, and Start either continues at once or leaves OnContinue to a
 * later caller when the effect asks to wait.
 */
using System.Collections;
using UnityEngine;

[AddComponentMenu("ReadyMade FX/Effect Timing/Continuous Timing")]
public class ContinuousTimingRMFX : EffectTimingRMFX
{
    public AnimationCurve fadeInCurve = AnimationCurve.EaseInOut( 0.0f, 0.0f, 0.0f, 1.0f );
    public AnimationCurve fadeCurve = AnimationCurve.EaseInOut( 0.0f, 1.0f, 1.0f, 1.0f );
    public AnimationCurve fadeOutCurve = AnimationCurve.EaseInOut( 0.0f, 1.0f, 0.0f, 0.0f );
    public float delay = 0.0f;

    protected TechEffectRMFX techEffect;

    protected float startTime;
    protected float stopTime;
    protected float activateTime;
    protected float endFadeInTime;
    protected float deactivateTime;

    /// <summary>
    /// The fade level scaled to 0..255 as of the last check, used to decide whether fadeChanged is
    /// set.
    /// </summary>
    private int lastQuantizedFadeLevel = 0;

    protected float fadeInDuration;
    protected float fadeOutDuration;

    protected override TimingType GetTimingType()
    {
        return TimingType.Continuous;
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
        // Bound before OnAwake so the tech effect can read its timing during its own setup.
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

        // Curve durations fix the phase boundaries; e.g. a start at t=10 with delay 0.5 and a 1 s
        // fade-in activates at 10.5 and ends fade-in at 11.5.
        this.fadeInDuration = RMFXCore.CalculateAnimationCurveDuration( this.fadeInCurve );
        this.fadeOutDuration = RMFXCore.CalculateAnimationCurveDuration( this.fadeOutCurve );

        this.startTime = Time.time;
        this.activateTime = this.startTime + this.delay;
        this.endFadeInTime = this.activateTime + this.fadeInDuration;
        // Infinite until OnStopEffect sets real times, so no fade-out begins on its own.
        this.stopTime = float.PositiveInfinity;
        this.deactivateTime = float.PositiveInfinity;

        StartCoroutine(Continuous_Routine());
    }

    IEnumerator Continuous_Routine()
    {
        do
        {
            this.techEffect.OnPreroll();
            yield return null;
        } while (Time.time < this.activateTime);

        // Set before OnActivate so the effect starts from the fade-in curve's first value.
        _fadeLevel = this.fadeInCurve.Evaluate( 0.0f );

        this.techEffect.OnActivate();
        do
        {
            _elapsedTime = Time.time - this.activateTime;

            _fadeLevel = this.fadeInCurve.Evaluate(Time.time - this.activateTime);
            TestQuantizedFadeChange();

            this.techEffect.OnUpdate();

            yield return null;
        } while (Time.time < this.endFadeInTime);

        for(;;)
        {
            _elapsedTime = Time.time - this.activateTime;

            _fadeLevel = this.fadeCurve.Evaluate(Time.time - this.endFadeInTime);
            TestQuantizedFadeChange();

            this.techEffect.OnUpdate();

            yield return null;
        }
    }

    IEnumerator FadeOut_Routine()
    {
        do
        {
            _elapsedTime = Time.time - this.stopTime;

            _fadeLevel = this.fadeOutCurve.Evaluate(Time.time - this.stopTime);
            TestQuantizedFadeChange();

            this.techEffect.OnUpdate();

            yield return null;
        } while (Time.time < this.deactivateTime);

        _fadeLevel = 0.0f;
        _fadeChanged = true;

        this.techEffect.OnDeactivate();

        for(;;)
        {
            this.techEffect.OnPostroll();
            yield return null;
        }
    }

    public virtual void OnInterruptEffect()
    {
        OnStopEffect();
    }

    public virtual void OnStopEffect()
    {
        this.stopTime = Time.time;
        this.deactivateTime = this.stopTime + this.fadeOutDuration;

        // Must run before the fade-out starts, while fadeLevel still holds the level at the moment
        // of stopping.
        AdjustFadeOutCurveLevel();

        this.techEffect.OnStopEffect();

        // Ends whichever of the delay, fade-in or hold loops is running before the fade-out
        // coroutine takes over.
        StopAllCoroutines();
        StartCoroutine(FadeOut_Routine());
    }

    protected override bool IsAlwaysOpaque()
    {
        if (!curveIsAlwaysOpaque( this.fadeCurve ))
        {
            return false;
        }

        // A fade-in or fade-out of zero duration never shows, so its values are ignored.
        if (RMFXCore.CalculateAnimationCurveDuration( this.fadeInCurve ) > 0.0f
            && !curveIsAlwaysOpaque( this.fadeInCurve ))
        {
            return false;
        }

        if (RMFXCore.CalculateAnimationCurveDuration( fadeOutCurve ) > 0.0f
            && !curveIsAlwaysOpaque( this.fadeOutCurve ))
        {
            return false;
        }

        return true;
    }

    void TestQuantizedFadeChange()
    {
        // e.g. level 0.5 gives 127; smaller moves within the same step leave fadeChanged false.
        int quantizedLevel = (int) (fadeLevel * 255.0f);

        _fadeChanged = (this.lastQuantizedFadeLevel != quantizedLevel);

        this.lastQuantizedFadeLevel = quantizedLevel;
    }

    private void AdjustFadeOutCurveLevel()
    {
        if (Mathf.Approximately( fadeLevel, 1.0f ) || this.fadeOutCurve.length == 0)
        {
            return;
        }

        var fadeKeys = this.fadeOutCurve.keys;
        for (int i = 0; i < fadeKeys.Length; ++i)
        {
            // Scales the fade-out to start from the current level, e.g. a 1-to-0 curve stopped at
            // 0.6 runs 0.6 to 0; the changed keys stay on this component's curve.
            fadeKeys[ i ].value *= fadeLevel;
        }
        this.fadeOutCurve.keys = fadeKeys;
    }
}
