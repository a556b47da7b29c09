/*
 * Collector whose x follows heart rate and whose size follows HRV, mirrored when cameraOrientation
 * is 0. It subscribes to SVClient heartbeats once, after authentication. Each beat sets beatNotice
 * to 1, which fades at 3 per second, so brightness drops from about 0.83 to 0.5 in a third of a
 * second.
 */
using UnityEngine;

public class ObjectCollector : MonoBehaviour {

    float minX = -0.1f;
    float maxX = 5.1f;
    
    float lastHR;
    float lastBreath;
    float hrDirection;
    
    float isHigh = 0.6f;
    float isLow = 0.4f;
    float isClose = 0.25f;
    
    // Use this for initialization 
    void Start () 
    {
    }

    protected void OnHeartBeat(float interBeatInterval, float timeStamp, string measurementId)
    {
        beatNotice = 1;
    }
    
    // Update is called once per frame 
    float testCycle;
    bool requestedHeartBeat;
    float beatNotice;
    
    void Update () 
    {
	// The requestedHeartBeat flag keeps the handler from being added again on later frames.
	if(!requestedHeartBeat && SVClient.instance != null && SVClient.instance.IsAuth())
	{	
	    SVClient.instance.HeartBeatEventHandler += new SVClient.HeartBeatEventDelegate(OnHeartBeat);
	    requestedHeartBeat = true;
	}

	float hr = ServerData.GetRangedProp(ServerData.LinkProperty.HEART_RATE);
        float hrv = ServerData.GetRangedProp(ServerData.LinkProperty.HRV);
        float breath_pacer = ServerData.GetRangedProp(ServerData.LinkProperty.BREATH_PACER);
        float abs_hr = ServerData.GetRangedProp(ServerData.LinkProperty.ABS_HEART_RATE);
        
	beatNotice -= Time.deltaTime * 3;
	beatNotice = Mathf.Clamp01(beatNotice);

	float beatPerc = (beatNotice/3.0f)+0.5f;
	GetComponent<Renderer>().material.color = new Color(beatPerc, beatPerc, beatPerc, 1);
	
	if(lastHR != abs_hr)
	{
	    hrDirection = lastHR - abs_hr;
	    lastHR = abs_hr;
	}
	
	lastBreath = breath_pacer;
	
	float maxSpeed = 0.6f;
	float minSpeed = 0.225f;
	
	// Rescales the 0.225–0.6 range to 0–1 and clamps it. Example: hr 0.4 gives 0.467, and the Lerp
	// places x at about 2.33 between -0.1 and 5.1.
	hr = (hr - minSpeed) / (maxSpeed - minSpeed);
	
	hr = Mathf.Clamp01(hr);

	if(MiniGameCamera.cameraOrientation == 0)
	{
	    hr = 1-hr;
	}
	
	transform.position = new Vector3(Mathf.Lerp(minX, maxX, hr), transform.position.y, transform.position.z);

	// Example: hrv 0.5 gives a diameter of 0.95 and a height of 0.575.
	float diam = hrv*1.6f+0.15f;

	float elongation = (0.85f*hrv) + 0.15f;
	transform.localScale = new Vector3(diam , elongation, diam);
    }

}
