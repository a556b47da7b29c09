/*
 * Switches the camera between two placements with an on-screen button, and toggles whether
 * MiniGamePoints draws the breath pacer. cameraOrientation is static, and ObjectCollector and
 * ObjectThrower read it to mirror their x mapping.
 */
using UnityEngine;

public class MiniGameCamera : MonoBehaviour {

    public static int cameraOrientation = 1;

    // Use this for initialization
    void Start ()
    {
        UpdateCamera();
    }
    
    // Update is called once per frame
    void Update ()
    {

    }


    
    void UpdateCamera()
    {
	// Orientation 0 rolls the camera 90 degrees and moves it slightly further back.
	if(cameraOrientation == 0)
	{
	    transform.position = new Vector3(transform.position.x, transform.position.y, -14.8f);
	    transform.localEulerAngles = new Vector3(0, 0, 90);
	}
	else
	{
	    transform.position = new Vector3(transform.position.x, transform.position.y, -14f);
	    transform.localEulerAngles = new Vector3(0, 0, 0);
	}
	// Start and every switch clear all existing coins.
	ObjectThrower.RemoveAllCoins();
    }

    void OnGUI()
    {
	if (GUI.Button (new Rect(Screen.width-110, 10, 100, 20), "Change View"))
	{
	    if(cameraOrientation == 0)
	    {
		cameraOrientation = 1;
	    }
	    else
	    {
		cameraOrientation = 0;
	    }

	    UpdateCamera();
	}
	
	if(MiniGamePoints.showPacer)
	{
	    if (GUI.Button (new Rect(Screen.width-110, 60, 100, 20), "Hide Pacer"))
	    {
		MiniGamePoints.showPacer = false;
	    }
	}
	else
	{
	    if (GUI.Button (new Rect(Screen.width-110, 60, 100, 20), "Show Pacer"))
	    {
		MiniGamePoints.showPacer = true;
	    }

	}
    }
}
