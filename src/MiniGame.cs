using UnityEngine;


public class MiniGame : MonoBehaviour {

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	bool sessionStarted = false;
	/// <summary>
	/// Starts the server session once, on the first frame where the client is authenticated; later
	/// frames skip it.
	/// </summary>
	void Update () {

		
		if(!sessionStarted)
		{
			if(SVClient.instance.IsAuth())
			{
				SVClient.instance.SVSessionStart();
				sessionStarted = true;
			}
		}
	}
}
