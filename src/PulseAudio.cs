/*
 * Plays a two-part heartbeat sound while not paused. A lub clip starts when the ECG value from
 * ServerData exceeds 0.5 and more than half a beat period has passed since the previous lub. A
 * quieter dup clip follows after a fraction of the beat period. The beat period is 60 divided by
 * the heart rate, so 75 beats per minute give 0.8 s: the next lub can come after 0.4 s, and with
 * dupStartTimePercent at 0.3 the dup plays 0.24 s after each lub.
 */
using UnityEngine;
using TeldeTix;

public class PulseAudio : MonoBehaviour
{
    GameObject pulseAudio;

    AudioSource lub;
    AudioSource dup;

    public AudioClip lubClip;
    public AudioClip dupClip;

    public float vol = 1.0f;
    float timeCounter;
    public float dupStartTimePercent = 0.3f;
    bool canPlayDup = false;
    float dupTimer = 0.0f;

    public bool paused = true;

    // Start is called before the first frame update
    void Start()
    {
        pulseAudio = new GameObject("Pulse Audio");

        lub = pulseAudio.AddComponent<AudioSource>();
        lub.volume = vol;
        lub.clip = lubClip;
        lub.playOnAwake = false;

        dup = pulseAudio.AddComponent<AudioSource>();
        // The dup source plays at half the lub volume.
        dup.volume = vol * 0.5f;
        dup.clip = dupClip;
        dup.playOnAwake = false;
    }

    // Update is called once per frame
    void Update()
    {
        if(paused) { return; }
        timeCounter += UnityEngine.Time.deltaTime;

        float beatTime = 60.0f / ServerData.GetNonRangedProp(ServerData.LinkProperty.ABS_HEART_RATE);

        if (timeCounter > beatTime / 2.0f && ServerData.GetRangedProp(ServerData.LinkProperty.ECG) > 0.5f)
        {

            timeCounter = 0.0f;

            PlayBeat();
        }

        if (canPlayDup)
        {
            dupTimer += UnityEngine.Time.deltaTime;
            if(dupTimer > beatTime * dupStartTimePercent)
            {
                PlayDup();
                canPlayDup = false;
            }
        }
    }

    void PlayBeat()
    {
        PlayLub();
        canPlayDup = true;
        dupTimer = 0.0f;
    }

    void PlayLub()
    {
        lub.Play();
    }

    void PlayDup()
    {
        if(dupClip != null)
        {
            dup.Play();
        }
    }
}
