/*
 * Mesh effect whose grandparent carries a SelectronGroupRMFX. Each update it snaps its parent to
 * the group's center mount point, and it removes itself once the owner or that mount is gone.
 */
using UnityEngine;

[AddComponentMenu("")]
public class SELE_ArcheryTarget : MeshRMFX
{
    #region Fields

    protected SelectronGroupRMFX owner;
    protected Transform centerMount;
    #endregion

    #region Custom Events

    #region Auto-Subscribed Unity Engine Events

    public override void OnAwake()
    {
        base.OnAwake();

        // Assumes at least two levels of parents; without them this access throws.
        owner = transform.parent.parent.GetComponent<SelectronGroupRMFX>();
    }

    #endregion

    #region Prelaunch Inspector

    protected override bool PreLaunchCheck()
    {
        // The cached centerMount is not used by OnUpdate, which reads owner.centerMountPoint
        // directly.
        centerMount = (owner != null) ? owner.centerMountPoint : null;

        return (owner != null
            && owner.selectron != null
            && owner.centerMountPoint != null
            && base.PreLaunchCheck());
    }

    #endregion

    #region Effect's Life Cycle

    public override void OnUpdate()
    {
        if (owner == null || owner.centerMountPoint == null)
        {
            Destroy(gameObject);
            return;
        }

        // The parent is moved rather than this transform, so sibling objects under it follow as
        // well.
        transform.parent.position = owner.centerMountPoint.position;
        transform.parent.rotation = owner.centerMountPoint.rotation;
    }
    #endregion

    #endregion
}
