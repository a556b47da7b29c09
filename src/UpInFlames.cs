/*
 * Runs a flames effect on a target. Start validates the target, begins its response and snaps to
 * the mount point. LateUpdate then calls whichever state method updateDelegate holds. The effect
 * idles until OnContinueEffect arrives and follows the mount point while active. After the
 * duration runs out, or when it loses its children or mount, it ends the target's effect, stops
 * its children, and destroys itself once they are gone.
 */
using UnityEngine;

[AddComponentMenu("")]
public class UpInFlames : NamedEffectRMFX
{
    //---- SERIALIZABLE CLASS DEFINITIONS
	[System.Serializable]
	public class UIF_Parameters
    {
        public float flamesDuration = 8.0f;

    }
    
    //---- PUBLIC VARIABLES
    public UIF_Parameters effectParameters;
    
    //---- PRIVATE VARIABLES
    private float startTime = 0.0f;

	private delegate void UpdateDelegate();
	private UpdateDelegate updateDelegate = null;

	
    //---- UNITY FUNCTIONS
    protected override void Awake()
    {
        base.Awake();
        // Set in Awake so it is in place before Start runs. OnContinueEffect later ends the wait
        // through EndContainerWaitState.
        groupWillWait = true;
    }

    protected override void Start()
    {
        base.Start();

        EffectResponderImplantRMFX spellTarget = ResolveSpellTarget();
        if (spellTarget == null)
        {
            Destroy(gameObject);
    		// Destroy is deferred to the end of the frame, so LateUpdate may still run once and
    		// needs a non-null delegate.
    		updateDelegate = Update_DoNothing;
            return;
        }

        spellTarget.OnBeginEffect(effectName, effectTarget, this.gameObject);

        // flamesDuration counts from here, so time spent waiting for OnContinueEffect is included
        // in it.
        startTime = Time.time;
        if (mountPoint != null)
        {   //---- This is so the effect won't slowly float up when its Start is delayed.
            transform.position = mountPoint.position;
        }

        // The null check keeps an OnContinueEffect that arrived before Start from being reset to
        // the waiting state.
        if (updateDelegate == null) { updateDelegate = Update_WaitForContinue; }
    }

	protected override void LateUpdate()
	{
		updateDelegate();
	}

    
    //---- GENERAL FUNCTIONS
    public void OnContinueEffect()
    {
        EndContainerWaitState();
		updateDelegate = Update_Active;
    }

    
    //---- PRIVATE FUNCTIONS
    private void Update_DoNothing()
	{
	}

    private void Update_WaitForContinue()
	{
		//---- This is before this object's intended duration begins. Just wait for a callback.
	}

    private void Update_Active()
    {
        // With the default 8.0 s, the effect ends on the first frame where more than 8 s have
        // passed since Start. Losing all children or the mount point ends it early.
        if (transform.childCount == 0 || mountPoint == null || (Time.time - startTime) > effectParameters.flamesDuration)
        {
            EffectResponderImplantRMFX spellTarget = null;
            if (effectTarget != null)
            {
                spellTarget = effectTarget.GetComponent<EffectResponderImplantRMFX>();
            }
            if (spellTarget)
            {
                spellTarget.OnEndEffect(effectName, this.gameObject);
            }

            BroadcastMessage("OnStopEffect");
			updateDelegate = Update_Postroll;
            return;
        }

        transform.position = mountPoint.position;
    }

    private void Update_Postroll()
    {
        if (transform.childCount == 0)
        {
            // Only once every child has finished after OnStopEffect is the container itself
            // destroyed.
            Destroy(gameObject);
        }
    }

    private EffectResponderImplantRMFX ResolveSpellTarget()
    {
        EffectResponderImplantRMFX spellTarget = null;
        if (effectTarget != null)
        {
            spellTarget = effectTarget.GetComponent<EffectResponderImplantRMFX>();
        }
        if (spellTarget == null)
        {
            return null;
        }

        if (!spellTarget.IsValidEffectResponder(effectName, effectTarget, this.gameObject))
        {
            return null;
        }

        spellTarget.ModifyEffectParameters(effectName, effectParameters);

        // A mount point already assigned is kept. Otherwise the target's "Anchor" constraint
        // supplies one, which may still be null.
        if (mountPoint == null) { mountPoint = spellTarget.GetConstraintTransform(effectName, "Anchor"); }
        
        return spellTarget;
    }

}
