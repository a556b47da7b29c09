using System.Collections;
using UnityEngine;

[AddComponentMenu("ReadyMade FX/Tech Effects/Effect Block (oneshot)")]
public class EffectBlockOneShotRMFX : TechEffectOneShotRMFX, IEffectContainerRMFX
{
	public float delay = 0.0f;
	protected bool autoDestroy = true;

	private int inactiveCount;


	/// <summary>
	/// With a delay the children wait until this block continues them; without one they need not
	/// wait.
	/// </summary>
	public virtual bool StartEffectsInWaitState()
	{
		return (this.delay > 0.0f);
	}

	/// <summary>
	/// An empty block has nothing to run, so it removes itself.
	/// </summary>
	public override void OnAwake()
	{
		if (this.transform.childCount == 0)
		{
			Destroy( gameObject );
			return;
		}
	}

	protected override void Start()
	{
		// Children inactive at start are counted once; the block is done when only that many
		// children remain.
		this.inactiveCount = 0;

		foreach (Transform child in transform)
		{
			if (!child.gameObject.activeSelf)
			{
				++this.inactiveCount;
			}
		}

		base.Start();
	}

    public override void OnContinue()
	{
         OnStartBase();

		StartCoroutine( Delay_Routine() );
	}

	IEnumerator Delay_Routine()
	{
		yield return new WaitForSeconds( this.delay );

		// If we only have one effect occurrence at a time,
		// we could override the following routine with traversals
		// of prefab components at each effect begin and end.

		// However, to support multiple occurrences, this simple procedure
		// will do. The effect will have a dedicated instance anyway.
		OnActivate();
	    StartCoroutine( LoopUntilDone_Routine() );
	}
	
	/// <summary>
	/// Finished children are expected to destroy themselves, lowering childCount until it reaches
	/// the inactive count.
	/// </summary>
	IEnumerator LoopUntilDone_Routine()
	{
		do
		{
			yield return null;
		}
		while (this.transform.childCount > this.inactiveCount);

		if (this.autoDestroy)
		{
			Destroy( this.gameObject );
		}
	}

	public override void OnActivate()
	{
		for (int i = 0; i < this.transform.childCount; ++i)
		{
			EffectGroupRMFX.TraverseAndCallOnContinue(this.transform.GetChild(i));
		}
	}
}
