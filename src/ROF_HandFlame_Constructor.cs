/*
 * Particle effect that follows the constructor's right-hand mount. It reads that mount each update
 * from a ROF_CastingFX_Constructor on its parent.
 */
using UnityEngine;

[AddComponentMenu("")]
public class ROF_HandFlame_Constructor : ParticleSystemRMFX
{
    #region Non-public Fields

    protected ROF_CastingFX_Constructor owner;
    #endregion

    #region Auto-Subscribed Unity Engine Events

    public override void OnAwake()
    {
        base.OnAwake();

        // With no parent, owner stays null and PreLaunchCheck fails.
        if (transform.parent)
        {
            owner = transform.parent.GetComponent<ROF_CastingFX_Constructor>();
        }
    }

    #endregion

    #region Prelaunch Inspector

    protected override bool PreLaunchCheck()
    {
        return owner != null && base.PreLaunchCheck();
    }

    #endregion

    #region Custom Events

    public override void OnUpdate()
    {
        // Depends on owner and its rightHandMount being set, because the position is copied from
        // them every update.
        transform.position = owner.rightHandMount.position;
    }

    #endregion
}
