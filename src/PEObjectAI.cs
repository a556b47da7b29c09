/*
 * Moves an object forward at a steady speed and turns it gradually toward or away from points, and
 * can chase a target. PEFlockAvoid also calls both turn methods.
 */
using UnityEngine;

public class PEObjectAI : MonoBehaviour {

	public bool followTarget;
	public Transform targetObject;
	public float turnSpeed=.1f;
	public float rotationMargin=.1f;
	public float speed=1f;
	public bool twoD;

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
		if (followTarget&&targetObject!=null) {
			RotateTowards(targetObject.position);
		}
		// Forward is local, so speed is in units per second along the current heading.
		transform.position+=transform.TransformDirection(Vector3.forward)*speed*Time.deltaTime;
	}

	public void RotateAwayFrom(Vector3 position) {
		Vector3 relPos=transform.position-position;
		// Points inside rotationMargin are ignored, which also keeps LookRotation from receiving a
		// zero vector.
		if (relPos.magnitude<rotationMargin) {
			return;
		}
		// The Slerp factor is turnSpeed times frame time. At .1 and 50 frames per second, each
		// call turns .002 of the remaining angle.
		transform.rotation=Quaternion.Slerp(transform.rotation,Quaternion.LookRotation(relPos),turnSpeed*Time.deltaTime);
		if (twoD) {
			// Keeps only yaw, so the object stays level.
			transform.eulerAngles=new Vector3(0,transform.eulerAngles.y,0);
		}
	}
	public void RotateTowards(Vector3 position) {
		Vector3 relPos=position-transform.position;
		if (relPos.magnitude<rotationMargin) {
			return;
		}
		transform.rotation=Quaternion.Slerp(transform.rotation,Quaternion.LookRotation(relPos),turnSpeed*Time.deltaTime);
		if (twoD) {
			transform.eulerAngles=new Vector3(0,transform.eulerAngles.y,0);
		}
	}
}
