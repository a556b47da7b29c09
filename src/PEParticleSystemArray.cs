/*
 * Applies start size and start speed from feedback links to every ParticleSystem in an array each
 * frame. It uses the raw link value without weighting, and every system gets the same value.
 */
using UnityEngine;

public class PEParticleSystemArray : MonoBehaviour {

	public ParticleSystem[] particleSystemArray;
	public Feedback.Links linkToStartSize;
	public float startSizeMin=.04f;
	public float startSizeMax=.4f;
	public Feedback.Links linkToStartSpeed;
	public float startSpeedMin=.01f;
	public float startSpeedMax=1f;

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
		
		if (particleSystemArray!=null&&particleSystemArray.Length!=0) {
			for (int i=0;i<particleSystemArray.Length;i++) {
				if (linkToStartSize!=Feedback.Links.None) {
					// Lerp clamps the link value, so the size stays within its bounds. A null or
					// empty array does nothing.
					particleSystemArray[i].startSize=Mathf.Lerp(startSizeMin,startSizeMax,Feedback.linkValues[(int)linkToStartSize]);
				}
				if (linkToStartSpeed!=Feedback.Links.None) {
					particleSystemArray[i].startSpeed=Mathf.Lerp(startSpeedMin,startSpeedMax,Feedback.linkValues[(int)linkToStartSpeed]);
				}
			}
		}

	}
}
