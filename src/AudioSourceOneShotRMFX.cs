using System.Collections;
using UnityEngine;

[AddComponentMenu("ReadyMade FX/Tech Effects/AudioSource (oneshot)")]
public class AudioSourceOneShotRMFX : TechEffectOneShotRMFX
{
	public float volumeScale = 1.0f;
	public float delay = 0.0f;
	protected bool autoDestroy = true;

	/// <summary>
	/// Without an AudioSource there is nothing to play, so the object is removed at once.
	/// </summary>
	public override void OnContinue()
	{
		if (GetComponent<AudioSource>() == null)
		{
			Destroy(this.gameObject);
			return;
		}

		 OnStartBase();
		StartCoroutine(Delay_Routine());
	}

	IEnumerator Delay_Routine()
	{
		yield return new WaitForSeconds(this.delay);

		// If we only have one effect occurrence at a time,
		// we could override the following routine with traversals
		// of prefab components at each effect begin and end.

		// However, to support multiple occurrences, this simple procedure
		// will do. The effect will have a dedicated instance anyway.
		OnActivate();
	    StartCoroutine(LoopUntilDone_Routine());
	}
	
	/// <summary>
	/// Checks after at least one frame, so a clip that has not yet reported playing is not cut off
	/// before it starts.
	/// </summary>
	IEnumerator LoopUntilDone_Routine()
	{
		do
		{
			yield return null;
		}
		while (GetComponent<AudioSource>().isPlaying);
		
		if (this.autoDestroy)
		{
			Destroy(this.gameObject);
		}
	}

	/// <summary>
	/// Volume drops by one unit per second, so a full-volume source fades out in about one second.
	/// </summary>
	IEnumerator ForcedFadeOut_Routine()
	{
		float v;
		do
		{
			yield return null;
			var audioSource = GetComponent<AudioSource>();
			audioSource.volume = ( v = audioSource.volume - Time.deltaTime );
		} while (v > 0.0f);

		if (this.autoDestroy)
		{
			Destroy( this.gameObject );
		}
	}

	public override void OnActivate()
	{
		// The scale multiplies the current volume, so activating twice compounds it; the result is
		// clamped to 0..1.
		GetComponent<AudioSource>().volume = Mathf.Clamp01( GetComponent<AudioSource>().volume * this.volumeScale );
		GetComponent<AudioSource>().Play();
	}

    /// <summary>
    /// A silent source is removed at once; a playing one fades out instead of being cut.
    /// </summary>
    public override void OnInterruptEffect()
	{
		if (!GetComponent<AudioSource>().isPlaying)
		{
			Destroy(this.gameObject);
        }
		else
		{
			StopAllCoroutines();

			StartCoroutine( ForcedFadeOut_Routine() );
		}
	}

	/// <summary>
	/// A normal stop leaves a playing sound alone, and it destroys itself when it finishes.
	/// </summary>
	public override void OnStopEffect()
	{
		if (!GetComponent<AudioSource>().isPlaying)
		{
			Destroy(this.gameObject);
		}
	}
}
