/*
 * Tells the explosion's target implant that the effect has begun, after letting the implant
 * rewrite explosionParameters when it accepts this effect by name.
 */
using UnityEngine;

[AddComponentMenu("")]
public class ElectromanticBlast : NamedEffectRMFX
{
    [System.Serializable]
    public class EB_Parameters
    {
        public float globalScale = 1.0f;
        public bool ballLightning = true;
        public bool scorchedEarth = true;
        public bool dust = true;
        public bool force = true;
    }

    public EB_Parameters explosionParameters;

    protected override void Start()
    {
        base.Start();

        EffectResponderImplantRMFX spellTarget = ResolveExplosionTarget();
        if (spellTarget != null)
            spellTarget.OnBeginEffect(effectName, effectTarget, gameObject);
    }

    private EffectResponderImplantRMFX ResolveExplosionTarget()
    {
        // Without a target or an implant, nobody is notified.
        if (effectTarget == null)
            return null;

        EffectResponderImplantRMFX implant = effectTarget.GetComponent<EffectResponderImplantRMFX>();
        if (implant == null)
            return null;

        if (implant.IsValidEffectResponder(effectName, effectTarget, gameObject))
        {
            // The parameters are modified in place, and the sub-effects read them from this parent
            // blast.
            implant.ModifyEffectParameters(effectName, this.explosionParameters);
            return implant;
        }

        // An implant that only accepts generic explosions still gets the begin notice, but
        // explosionParameters stay unmodified.
        if (implant.IsValidEffectResponder("Generic Explosion", effectTarget, gameObject))
        { 
            // NOTE: here we follow the pretense that the implant responds to both explosions and electromantic blasts
            return implant;
        }

        return null;
    }
}
