/*
 * Drives a GlowEffect's intensity, blur spread and tint from feedback link values every frame.
 * Each property is mapped between its own min and max by the weighted link value. All three share
 * one lerpWeight, and a property whose link is None is left alone.
 */
using UnityEngine;

public class PEGlow : MonoBehaviour {

	public GlowEffect glowEffect;
	public Feedback.Links linkToGlowIntensity;
	public float glowIntensityMin=0;
	public float glowIntensityMax=1.5f;
	public Feedback.Links linkToBlurSpread;
	public float blurSpreadMin=0;
	public float blurSpreadMax=.7f;
	public Feedback.Links linkToGlowTint;
	public Color glowTintMin=new Color(0,0,0,0);
	public Color glowTintMax=new Color(1,1,1,0);
	public Feedback.LerpWeighting lerpWeight;

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
		if (linkToGlowIntensity!=Feedback.Links.None) {
			// Lerp clamps its factor, so results stay within the min and max.
			glowEffect.glowIntensity=Mathf.Lerp(glowIntensityMin,glowIntensityMax,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToGlowIntensity],lerpWeight));
		}
		if (linkToBlurSpread!=Feedback.Links.None) {
			glowEffect.blurSpread=Mathf.Lerp(blurSpreadMin,blurSpreadMax,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToBlurSpread],lerpWeight));
		}
		if (linkToGlowTint!=Feedback.Links.None) {
			glowEffect.glowTint=Color.Lerp(glowTintMin,glowTintMax,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToGlowTint],lerpWeight));
		}
	}
}
