using UnityEngine;
public class AutoRotate : MonoBehaviour {
	public int WaitCounter = 3;
	// Use this for initialization
	void Start () {
		// toggle the object on and off when it starts to refresh the texture
		gameObject.SetActive(false);
		gameObject.SetActive(true);
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
