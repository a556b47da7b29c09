/*
 * Keeps a flame on the selectron target's center of interest on each update, replacing the base
 * class's oscillating motion. The owner is taken from the parent object, and launch is refused
 * unless both it and its selectron exist.
 */
using UnityEngine;

[AddComponentMenu("")]
public class SELE_OnFire_Flame : UIF_OscillatingFlame
{
	protected SelectronGroupRMFX owner;
    protected COIImplantBaseRMFX coi;


    public override void OnAwake()
	{
        base.OnAwake();
        owner = transform.parent.GetComponent<SelectronGroupRMFX>();
    }

    protected override bool PreLaunchCheck()
    {
        base.PreLaunchCheck();
        return (owner != null && owner.selectron != null);
    }

	protected override void InitParameters()
    {
        coi = owner.selectron.effectTarget.GetComponent<COIImplantBaseRMFX>();
    }

    public override void OnUpdate()
    {
        if (coi) { transform.position = coi.GetCOI(); }
    }
}
