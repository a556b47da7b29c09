/*
 * Plays one footfall sound, picking a random clip, pitch and volume at each launch so that
 * repeated steps don't sound the same.
 */
using UnityEngine;

[AddComponentMenu("")]
public class BBP_StepFX_Footfall : AudioSourceOneShotRMFX
{
	public AudioClip[] footfallClips;

	protected override bool PreLaunchCheck()
	{
		// An empty clip list stops the launch, so the random pick below never gets an empty range.
		if (footfallClips.Length != 0)
		{
			return base.PreLaunchCheck();
		}
		return false;
	}

	protected override void InitParameters()
	{
		// The integer Random.Range excludes its maximum, so any index from 0 to Length-1 may be
		// picked.
		GetComponent<AudioSource>().clip = footfallClips[Random.Range(0, footfallClips.Length)];
		GetComponent<AudioSource>().pitch = Random.Range(0.5f, 1.2f);
		GetComponent<AudioSource>().volume = Random.Range(0.2f, 0.6f);
	}
}
