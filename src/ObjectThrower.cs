/*
 * Spawns coins at an interval of rate divided by coin speed. Each coin's x comes from the breath
 * pacer, rescaled and mirrored like the collector. Its height above the collector is set so that,
 * falling at moveSpeed, it takes one breath period to arrive.
 */
using UnityEngine;

public class ObjectThrower : MonoBehaviour {

    float rate = 0.2f;
    public Transform objectThrow;
    public Transform objectCollector;

    float lastTime;
    
    public static float tempValue;
    
    float cycleStartTime;

    // Use this for initialization 
    void Start () 
    {
        lastTime = Time.time;	
    }
    
    // Update is called once per frame 
    void Update () 
    {
        // With the default speed of 0.5, a coin spawns every 0.4 s. Faster coins spawn more often.
        if(Time.time - lastTime > rate / CoinPickupScript.GetMoveSpeed())
        {
            CreateObject();
            lastTime = Time.time;
        }
    }

    void CreateObject()
    {

	float hr = ServerData.GetRangedProp(ServerData.LinkProperty.BREATH_PACER);
	float seconds = ServerData.GetNonRangedProp(ServerData.LinkProperty.SECONDS_PER_BREATH);
	ServerData.GetRangedProp(ServerData.LinkProperty.HEART_RATE);
	ServerData.GetRangedProp(ServerData.LinkProperty.HRV);

	float maxSpeed = 0.8f;
	float minSpeed = 0.2f;

	hr = (hr - minSpeed) / (maxSpeed - minSpeed);

	hr = Mathf.Clamp01(hr);

	if(MiniGameCamera.cameraOrientation == 0)
	{
	    hr = 1-hr;
	}

	float start = objectCollector.position.y + objectCollector.lossyScale.y * .6f;

	float end = start + seconds*CoinPickupScript.GetMoveSpeed();

	// Below y = 1 the height doubles, so the fall takes two breath periods.
	if(end < 1)
	{
	    end = start + 2*(seconds*CoinPickupScript.GetMoveSpeed());
	}

        Instantiate (objectThrow, new Vector3(transform.position.x + hr*5f, end , transform.position.z), transform.rotation);
    }
    
    public static void RemoveAllCoins()
    {
	// The loop clears at most 200 coins per call. DestroyImmediate is used because Destroy waits
	// until the end of the frame, so FindWithTag would keep returning the same coin.
	for (int i = 0; i < 200; i++)
	{
	    GameObject go = GameObject.FindWithTag("Coin");
	    if(go == null)
	    {
		break;
	    } 
	    
	    DestroyImmediate(go);
	}
    }

}
