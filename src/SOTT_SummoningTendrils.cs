/*
 * Flickers a tendril mesh a set number of times over the parent summoning's duration, each flicker
 * giving a random spin, scale and opacity. InitParameters copies the count and duration from the
 * SOTT_Summoning parent, OnActivate schedules one random time per span, and OnUpdate fires them in
 * order.
 */
using UnityEngine;

[AddComponentMenu("")]
public class SOTT_SummoningTendrils : MeshRMFX {
    public float maxOpacity = 0.5f;

    private SOTT_Summoning owner;
    private int n_flickers;
    private float flickerSpan;
    private float[] lightning_flickers;
    private int flicker_i;

    //-- from ActiveEffectRMFX ------------------

    public override void OnAwake() {
        if (timing.timingType != EffectTimingRMFX.TimingType.Duration){
            Debug.LogWarning(GetType().Name + ": Requires Duration effect-timing. => " + name);
            Destroy(gameObject);
            return;
        }

        base.OnAwake();

        if (transform.parent) {
            owner = transform.parent.GetComponent<SOTT_Summoning>();
        }
    }

    protected override bool PreLaunchCheck() {
        return owner != null && base.PreLaunchCheck();
    }

    public override void OnActivate() {
        base.OnActivate();

        // E.g. duration 6 and 3 flickers give a 2 s span and one time in each of [0,2), [2,4) and
        // [4,6).
        lightning_flickers = new float[n_flickers];
        float t = 0.0f;
        for(int i = 0; i < n_flickers; i++)
        {
            lightning_flickers[i] = t + Random.value * flickerSpan;
            t += flickerSpan;
        }
        flicker_i = 0;
    }

    public override void OnUpdate() {
        base.OnUpdate();
        if(flicker_i >= n_flickers) {
            return;
        }

        // At most one flicker fires per frame, so overdue times are worked off one per update.
        if(timing.elapsedTime > lightning_flickers[flicker_i])
        {
            float deg = Random.Range(0.0f, 360.0f);
            transform.Rotate(Vector3.up, deg);

            float s = 4.0f * Random.Range(owner.flickerScaleRange.x, owner.flickerScaleRange.y);
            transform.localScale = new Vector3(s, s, s);

            Color c = GetComponent<Renderer>().material.GetColor("_TintColor");
            // Opacity is random up to maxOpacity and scaled by the current fade level.
            c.a = timing.fadeLevel * Random.Range(0.0f, maxOpacity);
            GetComponent<Renderer>().material.SetColor("_TintColor", c);

            flicker_i++;
        }
    }

    //-- Local member functions
    protected override void InitParameters() {
        if(owner != null) {
            (timing as DurationTimingRMFX).duration = owner.duration;
            n_flickers = owner.flickerCount;
            // The span is the duration split evenly among the flickers.
            flickerSpan = owner.duration / n_flickers;
        }
    }
}
