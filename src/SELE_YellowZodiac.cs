/*
 * Zodiac projector that is a direct child of a SelectronGroupRMFX. It is allowed to launch only
 * when that group enables projectorZodiacs.
 */
using UnityEngine;

[AddComponentMenu("")]
public class SELE_YellowZodiac : ZodiacProjectorRMFX
{
    #region Fields

    protected SelectronGroupRMFX owner;
    #endregion

    #region Custom Events

    #region Auto-Subscribed Unity Engine Events

    public override void OnAwake()
    {
        base.OnAwake();

        owner = transform.parent.GetComponent<SelectronGroupRMFX>();
    }

    #endregion

    #region Prelaunch Inspector

    protected override bool PreLaunchCheck()
    {
        // Requires the owner, its projectorZodiacs flag and the base checks to all pass.
        return (owner != null && owner.projectorZodiacs && base.PreLaunchCheck());
    }

    #endregion

    #region Effect's Life Cycle

    protected override void InitParameters()
    {
        // Scales the projector by the group's globalScale. For example, a size of 4 with a scale
        // of 0.5 becomes 2.
        projector.orthographicSize *= owner.globalScale;
    }

    #endregion

    #endregion
}
