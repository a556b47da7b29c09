/*
 * Spins the object by Speed degrees per second on each axis, multiplied by speedMultiplier.
 */
using UnityEngine;

public class RotateTransform : MonoBehaviour {
    public Vector3 Speed = new Vector3(0f, 20.0f, 0f);
    public float speedMultiplier = 1.0f;

    public bool localRotation = true;

    private Transform thisTransform;

    // Use this for initialization
    void Start () {
        thisTransform = transform;
    }
	
	// Update is called once per frame
	void Update () {
        // Both branches rotate in local space, since Transform.Rotate without a Space argument
        // uses Space.Self. For example, Speed.y 20 at deltaTime 0.02 turns 0.4 degrees.
        if(localRotation)
        {
            Quaternion eulerspeed = Quaternion.Euler(Speed * Time.deltaTime * speedMultiplier);
            thisTransform.localRotation = thisTransform.localRotation * eulerspeed;
        }else{
            thisTransform.Rotate(Speed * Time.deltaTime*speedMultiplier);
        }
        
	}
}
