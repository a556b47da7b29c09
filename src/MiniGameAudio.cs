/*
 * Replays the pacer sound each time the breath pacer rises from exactly 0, but only at 10 seconds
 * per breath. Otherwise it stops the sound. lastBreath is static, so all instances share it.
 */
using UnityEngine;

public class MiniGameAudio : MonoBehaviour {

	static float lastBreath = -1;
	
    public AudioSource pacerAudioSource;
    
	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
	
		float nowBreath = ServerData.GetRangedProp(ServerData.LinkProperty.BREATH_PACER);

		if(ServerData.GetNonRangedProp(ServerData.LinkProperty.SECONDS_PER_BREATH) == 10)
		{
			if(nowBreath > 0 && lastBreath == 0)
			{
				pacerAudioSource.Stop();
				pacerAudioSource.Play();
			}
		}
		else
		{
			pacerAudioSource.Stop();
		}



		
		lastBreath = nowBreath;
	}

}
