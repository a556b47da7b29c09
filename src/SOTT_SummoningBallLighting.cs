/*
 * Particle effect whose start size grows from the x to the y of particleStartSizeRange over its
 * Duration timing.
 */
using UnityEngine;

[AddComponentMenu("")]
public class SOTT_SummoningBallLighting : ParticleSystemRMFX {
    public Vector2 particleStartSizeRange;
    private float duration;

    //-- from ActiveEffectRMFX ----

    public override void OnAwake() {
        if (timing.timingType != EffectTimingRMFX.TimingType.Duration){
            Debug.LogWarning(GetType().Name + ": Requires Duration effect-timing. => " + name);
            Destroy(gameObject);
            return;
        }

        duration = (timing as DurationTimingRMFX).duration;
        // Zero duration is rejected up front because OnUpdate divides by it.
        if (Mathf.Approximately(duration, 0.0f)){
            Destroy(gameObject);
            return;
        }
        
        base.OnAwake();
    }

    public override void OnUpdate() {
        base.OnUpdate();

        // E.g. range (0.5, 2), 2.5 s into 10 s gives 0.875.
        float size = Mathf.Lerp(particleStartSizeRange.x, particleStartSizeRange.y, timing.elapsedTime / duration);
        GetComponent<ParticleSystem>().startSize = size;
    }
}
