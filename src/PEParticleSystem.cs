/*
 * Sets a ParticleSystem's emission rate and start lifetime from feedback links each frame. Each
 * property is mapped between its bounds with its own weighting, and unlinked properties are left
 * as they are.
 */
using UnityEngine;


public class PEParticleSystem : MonoBehaviour {

	public ParticleSystem particleSystem;
	public Feedback.Links linkToEmissionRate;
	public float EmissionRateMin=1f;
	public float EmissionRateMax=30f;
	public Feedback.LerpWeighting lerpWeightEmission;
	
	public Feedback.Links linkToStartLifetime;
	public float StartLifetimeMin=1f;
	public float StartLifetimeMax=30f;
	public Feedback.LerpWeighting lerpWeightStartLifetime;

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
		
		if (linkToEmissionRate!=Feedback.Links.None) {
			// Truncated to a whole number: with min 1 and max 30, a weighted value of .5 gives
			// 15.5, stored as 15.
			particleSystem.emissionRate=(int)Mathf.Lerp(EmissionRateMin,EmissionRateMax,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToEmissionRate],lerpWeightEmission));
		}
		
		if (linkToStartLifetime!=Feedback.Links.None) {
			// Also truncated, so the start lifetime moves in whole seconds.
			particleSystem.startLifetime=(int)Mathf.Lerp(StartLifetimeMin,StartLifetimeMax,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToStartLifetime],lerpWeightStartLifetime));
		}

	}
}
