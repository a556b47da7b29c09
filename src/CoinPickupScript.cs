/*
 * Coin that spins 5 degrees about Y and falls at the shared moveSpeed while its renderer is
 * enabled. Touching a trigger scores 100 points in MiniGamePoints once, then destroys the coin.
 * Coins below y = -10 are removed.
 */
using UnityEngine;


public class CoinPickupScript : MonoBehaviour {
    static float moveSpeed = 0.5f;
    float distanceToCollector = 4.3f;
    
    bool isPicked;
    float startY;
    float startTime;
    
    // Use this for initialization 
    void Start () {
        this.startY = transform.position.y;
	this.startTime = Time.time;
    }

    public static float GetMoveSpeed()
    {
	return moveSpeed;
    }

    /// <summary>
    /// moveSpeed is static, so this changes the fall speed of every coin, and also the spawn
    /// interval in ObjectThrower.
    /// </summary>
    public static void SetMoveSpeed(float speed)
    {
	moveSpeed = speed;
    }
    
    void OnTriggerEnter()
    {
        if(!isPicked)
        {
            // Set before Destroy, which takes effect later, so a second trigger in the same frame
            // adds no points.
            isPicked = true;

            gameObject.active = false;

            Object.Destroy(gameObject);
            MiniGamePoints.points += 100;
        }
    }
    
    // Update is called once per frame 
    void Update () 
    {
	if(GetComponent<Renderer>().enabled)
	{
	    transform.Rotate(0,5,0);
	    transform.Translate (-Vector3.up * (Time.deltaTime*moveSpeed));
    	}

	if(transform.position.y < -10)
	{
	    Object.Destroy(gameObject);
	}
    }

}
