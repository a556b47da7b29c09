/*
 * Sub-effects of an ElectromanticBlast: each finds the blast on its parent when it wakes and
 * launches only when the matching toggle in the blast's explosionParameters is on. The force
 * variant also scales its own radius, power and upward force by the blast's global scale.
 */
using UnityEngine;

[AddComponentMenu("")]
public class EMB_BallLightning : ParticleSystemOneShotRMFX
{
    protected ElectromanticBlast owner;

    public override void OnAwake()
    {
        base.OnAwake();
        owner = transform.parent.GetComponent<ElectromanticBlast>();
    }

    protected override bool PreLaunchCheck()
    {
        return ((owner != null) && (owner.explosionParameters.ballLightning) && (base.PreLaunchCheck()));
    }
}

[AddComponentMenu("")]
public class EMB_DeadlyForce : KillerExplosionForceOneShotRMFX
{
    protected ElectromanticBlast owner;

    public override void OnAwake()
    {
        base.OnAwake();
        owner = transform.parent.GetComponent<ElectromanticBlast>();
    }

    protected override bool PreLaunchCheck()
    {
        return ((owner != null) && (owner.explosionParameters.force) && (base.PreLaunchCheck()));
    }

    protected override void InitParameters()
    {
        // Example: a radius of 5 with globalScale 2 becomes 10, and power and upward force scale
        // the same way.
        this.radius *= owner.explosionParameters.globalScale;
        this.power *= owner.explosionParameters.globalScale;
        this.upwardsForce *= owner.explosionParameters.globalScale;
    }
}
