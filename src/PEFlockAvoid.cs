/*
 * Steers a group of PEObjectAI movers as a flock. Start gathers the group, can clone the first
 * member, applies turn overrides, then places and orients the members. Each frame, Update runs
 * avoidance, cohesion and a leash back to this transform, all through the members' RotateAwayFrom
 * and RotateTowards. The members keep moving forward on their own, so this class only bends their
 * headings.
 */
using UnityEngine;

public class PEFlockAvoid : MonoBehaviour {
	
	public bool avoid=true;
	public float avoidDistance=1f;
	public bool flock=true;
	public float flockDistanceMin=1f;
	public PEObjectAI[] objects;
	public bool useMaxRadius;
	public float maxRadius=40f;

	public int finalNumObjects=5;
	public float overrideTurnSpeed;
	public float overrideRotationMargin;
	public bool copySingleObject;

	// distribution behaviour
	public float randomDistributeRadius=10f;
	public bool randomDistribute;
	public bool linearDistribute;
	public Vector3 linearDistributeStart=new Vector3(0,0,0);
	public Vector3 linearDistributeEnd=new Vector3(0,0,0);
	public bool randomStartOrientation=false;

	// Use this for initialization
	void Start () {
		// An empty inspector array falls back to every PEObjectAI under this object.
		if (objects==null||objects.Length==0) {
			objects=GetComponentsInChildren<PEObjectAI>();
			if (objects==null||objects.Length==0) {
				Debug.LogWarning("No objects set in PEFlockAvoid");
			}
		}
		
		//  COPY SINGLE OBJECT IF FLAGGED
		if (copySingleObject&&finalNumObjects>1) {
			// Makes finalNumObjects-1 clones of the first member under that member's parent. The
			// array is then rebuilt from this object's children, so the clones count only if that
			// parent lies under this object.
			for (int i=1;i<finalNumObjects;i++) {
				GameObject newobject=(GameObject)Instantiate(objects[0].gameObject,objects[0].gameObject.transform.position,objects[0].gameObject.transform.rotation);
				newobject.transform.parent=objects[0].gameObject.transform.parent;
			}
			objects=GetComponentsInChildren<PEObjectAI>();
			if (objects==null||objects.Length==0) {
				Debug.LogWarning("No objects set in PEFlockAvoid after duplication");
			}
		}
		
		// Overrides apply only when positive, so zero keeps each member's own value.
		if (overrideTurnSpeed>0) {
			for (int i=0;i<objects.Length;i++) {
				objects[i].turnSpeed=overrideTurnSpeed;
			}
		}
		if (overrideRotationMargin>0) {
			for (int i=0;i<objects.Length;i++) {
				objects[i].rotationMargin=overrideRotationMargin;
			}
		}
		
		// randomize positions
		if (randomDistribute) {
			for (int i=0;i<objects.Length;i++) {
				// Positions are in world space, inside a sphere centred on the world origin rather
				// than on this object.
				objects[i].transform.position=Random.insideUnitSphere*randomDistributeRadius;
			}
		}
		// Runs after random placement, so it wins when both are set. The step is i/(n-1): five
		// members sit at 0, .25, .5, .75 and 1 along the line. A single member is skipped, which
		// avoids dividing by zero.
		if (linearDistribute&&objects.Length>1) {
			for (int i=0;i<objects.Length;i++) {
				objects[i].transform.position=Vector3.Lerp(linearDistributeStart,linearDistributeEnd,(float)i/(float)(objects.Length-1));
			}
		}
		if (randomStartOrientation) {
			for (int i=0;i<objects.Length;i++) {
				objects[i].transform.rotation=Random.rotation;
			}
		}

	}
	
	// Update is called once per frame
	void Update () {
		int objLen=objects.Length;
		
		// avoid
		if (avoid) {
			// Every ordered pair is tested, including each member with itself. That self pair has
			// distance zero, and RotateAwayFrom returns early on it whenever rotationMargin is
			// positive.
			for (int i=0;i<objLen;i++) {
				for (int j=0;j<objLen;j++) {
					if (Vector3.Distance(objects[i].transform.position,objects[j].transform.position)<avoidDistance) {
						objects[i].RotateAwayFrom(objects[j].transform.position);
					}
				}
			}
		}
		
		// flock
		if (flock) {
			for (int i=0;i<objLen;i++) {
				for (int j=0;j<objLen;j++) {
					// Each member takes one small slerp toward every member per frame, so the pull
					// grows with group size.
					objects[i].RotateTowards(objects[j].transform.position);
				}
			}
		}

		// general radius
		if (useMaxRadius) {
			for (int i=0;i<objLen;i++) {
				// Only members farther than maxRadius from this object are turned back toward it.
				if (Vector3.Distance(objects[i].transform.position,transform.position)>maxRadius) {
					objects[i].RotateTowards(transform.position);
				}
			}
		}
		
	}
	

}
