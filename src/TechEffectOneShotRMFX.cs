using UnityEngine;

public abstract class TechEffectOneShotRMFX : TechEffectRMFX, IContinuableRMFX
{
	protected virtual void Awake()
	{
		OnAwake();
	}

	protected virtual void Start()
	{
		// When the owner starts effects in a wait state, OnContinue is held until the owner calls
		// it.
		if (!WaitForContinue())
			OnContinue();
	}

	//  base

	public override void OnStartBase()
	{
		// One-shots skip the timing check that the base class makes, since they can run without
		// timing.
		if (!PreLaunchCheck())
		{
			Destroy(gameObject);
			return;
		}

		InitParameters();

		OnStart();
	}


	//  user implementation

	public override void OnAwake() { }           // Awake() <= error: not called or called too late to check
	public virtual void OnContinue() {  }        // Start()

	/// <summary>
	/// Returning true tells the owner not to pass the continue signal further down.
	/// </summary>
	public virtual bool DoNotPropagateOnContinue()
	{
		return true;
	}
	
	//  not compatible with oneshot 
	public sealed override void OnDeactivate() { } // controller distructionsetInfinite(), OnFadeOut()+KillUnit
	public sealed override void OnPreroll() { }    // OnPreroll()
	public sealed override void OnUpdate() { }     // OnUpdate()
	public sealed override void OnPostroll() { }   // OnPostroll()
}
