/*
 * Feeds feedback link values into one or more Particle Playground systems each frame. Start finds
 * the targets: a single component on this object, or else all such components among its children.
 * Start can also randomize the cycle speeds. Update passes each target to SetParticleProperties,
 * which maps every non-None link through GetWeightedLinkValue, using the shared weighting and
 * low/high window. It then lerps the matching property between its inspector bounds. Some values
 * are smoothed over time and some inspector fields are overwritten at runtime, so the order of the
 * sections matters.
 */
using UnityEngine;


public class PEParticlePlayground : MonoBehaviour {

	public ParticlePlayground.PlaygroundParticlesC playgroundParticles;
	public ParticlePlayground.PlaygroundParticlesC[] playgroundArray;
	
	public Feedback.Links linkToSourceScatterXLow;
	/// <summary>
	/// Applied to the weighted value before Lerp, which clamps the factor at one. Above one, it
	/// lets the scatter reach its max bound slightly before the link does.
	/// </summary>
	public float scatterFeedbackMultiplier=1.02f;
	public float sourceScatterXLowMin=-1f;
	public float sourceScatterXLowMax;
	public Feedback.Links linkToSourceScatterXHigh;
	public float sourceScatterXHighMin=1f;
	public float sourceScatterXHighMax;
	public Feedback.Links linkToSourceScatterYLow;
	public float sourceScatterYLowMin=-1f;
	public float sourceScatterYLowMax;
	public Feedback.Links linkToSourceScatterYHigh;
	public float sourceScatterYHighMin=1f;
	public float sourceScatterYHighMax;
	public Feedback.Links linkToSourceScatterZLow;
	public float sourceScatterZLowMin=-1f;
	public float sourceScatterZLowMax;
	public Feedback.Links linkToSourceScatterZHigh;
	public float sourceScatterZHighMin=1f;
	public float sourceScatterZHighMax;
	
	public Feedback.Links linkToScale;
	public float scaleMin=0f;
	public float scaleMax=2f;
	
	public Feedback.Links linkToSizeMin;
	public float sizeMinLow;
	public float sizeMinHigh=10;
	
	public Feedback.Links linkToSizeMax;
	public float sizeMaxLow;
	public float sizeMaxHigh=10;
	
	public Feedback.Links linkToSecondarySize;
	public float secondarySizeMinStart=.05f;
	public float secondarySizeMinEnd=.1f;
	public float secondarySizeMaxStart=.1f;
	public float secondarySizeMaxEnd=.25f;
	
	public Feedback.Links linkToLifetimePosXRepeat;
	public float LifetimePosXRepeatMin=1;
	public float LifetimePosXRepeatMax=20;
	public Feedback.Links linkToLifetimePosYRepeat;
	public float LifetimePosYRepeatMin=1;
	public float LifetimePosYRepeatMax=20;
	public Feedback.Links linkToLifetimePosZRepeat;
	public float LifetimePosZRepeatMin=1;
	public float LifetimePosZRepeatMax=20;
	
	public Feedback.Links linkToLifetimePosScale;
	public float LifetimePosScaleMin=.2f;
	public float LifetimePosScaleMax=1f;
	
	/// <summary>
	/// A nonzero value switches that axis from link control to a ping-pong cycle at that speed.
	/// </summary>
	public float LifetimePosXCycleOverride;
	public float LifetimePosYCycleOverride;
	public float LifetimePosZCycleOverride;
	public bool RandomLifetimePosCycleOverrides;
	public float LifetimePosRandomMin=0.5f;
	public float LifetimePosRandomMax=3.0f;
	
	
	public Feedback.Links linkToOverflowOffset;
	public Vector3 OverflowOffsetMin=new Vector3(0,0,0);
	public Vector3 OverflowOffsetMax=new Vector3(0,1,0);
	/// <summary>
	/// Smoothed state starting at one, so the offset begins at OverflowOffsetMax and eases toward
	/// the linked value.
	/// </summary>
	private float overflowOffsetFeedback=1;
	
	public Feedback.LerpWeighting lerpWeight;
	public bool useFeedbackLowHigh;
	public float feedbackLow;
	public float feedbackHigh=1;

	// Use this for initialization
	void Start () {
		if (playgroundParticles==null) {
			// The children are searched only when this object has no single component.
			playgroundParticles=gameObject.GetComponent<ParticlePlayground.PlaygroundParticlesC>();
			if (playgroundParticles==null) {
				playgroundArray=gameObject.GetComponentsInChildren<ParticlePlayground.PlaygroundParticlesC>();
				if (playgroundArray==null||playgroundArray.Length==0) {
					Debug.LogError("no playground particles object selected");
				}
			}
		}
		
		if (RandomLifetimePosCycleOverrides) {
			LifetimePosXCycleOverride=Random.Range(LifetimePosRandomMin,LifetimePosRandomMax);
			LifetimePosYCycleOverride=Random.Range(LifetimePosRandomMin,LifetimePosRandomMax);
			// Z balances the two random speeds: with min .5 and max 3, an X of 1 and a Y of 2 give
			// a Z of 3. Z is zero only if X and Y both hit the max, and then Z falls back to link
			// control.
			LifetimePosZCycleOverride=2*LifetimePosRandomMax-(LifetimePosXCycleOverride+LifetimePosYCycleOverride);
		}
	}
	
	private void SetParticleProperties(ParticlePlayground.PlaygroundParticlesC ppRef) {
		
		// Any scatter section sets this, so RefreshScatter runs once at the end.
		bool scatterChanged=false;
		
		// SCATTER
		if (linkToSourceScatterXLow!=Feedback.Links.None) {
			// Example: a weighted value of .5 times 1.02 is .51, which gives -.49 between -1 and
			// 0.
			ppRef.sourceScatterMin.x=Mathf.Lerp(sourceScatterXLowMin,sourceScatterXLowMax,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToSourceScatterXLow],lerpWeight,useFeedbackLowHigh,feedbackLow,feedbackHigh)*scatterFeedbackMultiplier);
			scatterChanged=true;
		}
		if (linkToSourceScatterXHigh!=Feedback.Links.None) {
			ppRef.sourceScatterMax.x=Mathf.Lerp(sourceScatterXHighMin,sourceScatterXHighMax,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToSourceScatterXHigh],lerpWeight,useFeedbackLowHigh,feedbackLow,feedbackHigh)*scatterFeedbackMultiplier);
			scatterChanged=true;
		}
		if (linkToSourceScatterYLow!=Feedback.Links.None) {
			ppRef.sourceScatterMin.y=Mathf.Lerp(sourceScatterYLowMin,sourceScatterYLowMax,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToSourceScatterYLow],lerpWeight,useFeedbackLowHigh,feedbackLow,feedbackHigh)*scatterFeedbackMultiplier);
			scatterChanged=true;
		}
		if (linkToSourceScatterYHigh!=Feedback.Links.None) {
			ppRef.sourceScatterMax.y=Mathf.Lerp(sourceScatterYHighMin,sourceScatterYHighMax,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToSourceScatterYHigh],lerpWeight,useFeedbackLowHigh,feedbackLow,feedbackHigh)*scatterFeedbackMultiplier);
			scatterChanged=true;
		}
		if (linkToSourceScatterZLow!=Feedback.Links.None) {
			ppRef.sourceScatterMin.z=Mathf.Lerp(sourceScatterZLowMin,sourceScatterZLowMax,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToSourceScatterZLow],lerpWeight,useFeedbackLowHigh,feedbackLow,feedbackHigh)*scatterFeedbackMultiplier);
			scatterChanged=true;
		}
		if (linkToSourceScatterZHigh!=Feedback.Links.None) {
			ppRef.sourceScatterMax.z=Mathf.Lerp(sourceScatterZHighMin,sourceScatterZHighMax,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToSourceScatterZHigh],lerpWeight,useFeedbackLowHigh,feedbackLow,feedbackHigh)*scatterFeedbackMultiplier);
			scatterChanged=true;
		}
		
		// SCALE
		if (linkToScale!=Feedback.Links.None) {
			ppRef.scale=Mathf.Lerp(scaleMin,scaleMax,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToScale],lerpWeight,useFeedbackLowHigh,feedbackLow,feedbackHigh));
		}
		
		// SECONDARY SIZE
		if (linkToSecondarySize!=Feedback.Links.None) {
			// Overwrites the size range fields that the size min and max sections below read, so
			// this section must stay before them. Once it runs, the inspector values of those four
			// fields are lost. Both lows get one value and both highs another.
			sizeMinLow=Mathf.Lerp(secondarySizeMinStart,secondarySizeMinEnd,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToSecondarySize],lerpWeight,useFeedbackLowHigh,feedbackLow,feedbackHigh));
			sizeMaxLow=sizeMinLow;
			sizeMinHigh=Mathf.Lerp(secondarySizeMaxStart,secondarySizeMaxEnd,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToSecondarySize],lerpWeight,useFeedbackLowHigh,feedbackLow,feedbackHigh));
			sizeMaxHigh=sizeMinHigh;
		}
		
		// SIZE MIN
		if (linkToSizeMin!=Feedback.Links.None) {
			// The range comes from the fields, which the secondary size section may have just
			// rewritten.
			ppRef.sizeMin=Mathf.Lerp(sizeMinLow,sizeMinHigh,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToSizeMin],lerpWeight,useFeedbackLowHigh,feedbackLow,feedbackHigh));
		}
		
		// SIZE MAX
		if (linkToSizeMax!=Feedback.Links.None) {
			ppRef.sizeMax=Mathf.Lerp(sizeMaxLow,sizeMaxHigh,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToSizeMax],lerpWeight,useFeedbackLowHigh,feedbackLow,feedbackHigh));
		}
		
		// OVERFLOW OFFSET
		if (linkToOverflowOffset!=Feedback.Links.None) {
			// Moves 2 times the adjusted delta time of the gap each frame. The field is shared by
			// all targets, so with an array it steps once per target per frame.
			overflowOffsetFeedback+=(Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToOverflowOffset],lerpWeight,useFeedbackLowHigh,feedbackLow,feedbackHigh)-overflowOffsetFeedback)*2.0f*TimescaleHelper.GetAdjustedDeltaTime();
			Debug.Log(overflowOffsetFeedback);
			ppRef.overflowOffset=Vector3.Lerp(OverflowOffsetMin,OverflowOffsetMax,overflowOffsetFeedback);
		}
		
		// LIFETIMEPOS REPEAT
		if (LifetimePosXCycleOverride==0) {
			if (linkToLifetimePosXRepeat!=Feedback.Links.None) {
				ppRef.lifetimePositioning.xRepeat=Mathf.Lerp(LifetimePosXRepeatMin,LifetimePosXRepeatMax,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToLifetimePosXRepeat],lerpWeight,useFeedbackLowHigh,feedbackLow,feedbackHigh));
			}
		} else {
			// Ping-pongs between min and max at the override speed. With min 1, max 20 and
			// override 2: at 5 seconds, PingPong(10,19) gives 10, so 11; at 12 seconds,
			// PingPong(24,19) gives 14, so 15.
			ppRef.lifetimePositioning.xRepeat=LifetimePosXRepeatMin+Mathf.PingPong(Time.time*LifetimePosXCycleOverride,LifetimePosXRepeatMax-LifetimePosXRepeatMin);
		}
		if (LifetimePosYCycleOverride==0) {
			if (linkToLifetimePosYRepeat!=Feedback.Links.None) {
				ppRef.lifetimePositioning.yRepeat=Mathf.Lerp(LifetimePosYRepeatMin,LifetimePosYRepeatMax,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToLifetimePosYRepeat],lerpWeight,useFeedbackLowHigh,feedbackLow,feedbackHigh));
			}
		} else {
			ppRef.lifetimePositioning.yRepeat=LifetimePosYRepeatMin+Mathf.PingPong(Time.time*LifetimePosYCycleOverride,LifetimePosYRepeatMax-LifetimePosYRepeatMin);
		}
		if (LifetimePosZCycleOverride==0) {
			if (linkToLifetimePosZRepeat!=Feedback.Links.None) {
				ppRef.lifetimePositioning.zRepeat=Mathf.Lerp(LifetimePosZRepeatMin,LifetimePosZRepeatMax,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToLifetimePosZRepeat],lerpWeight,useFeedbackLowHigh,feedbackLow,feedbackHigh));
			}
		} else {
			ppRef.lifetimePositioning.zRepeat=LifetimePosZRepeatMin+Mathf.PingPong(Time.time*LifetimePosZCycleOverride,LifetimePosZRepeatMax-LifetimePosZRepeatMin);
		}
		
		// LIFETIMEPOS SCALE
		if (linkToLifetimePosScale!=Feedback.Links.None) {
			// Eases the playground's own current value toward the target at four times the
			// adjusted delta time, so progress carries over between frames.
			ppRef.lifetimePositioningScale+=(Mathf.Lerp(LifetimePosScaleMin,LifetimePosScaleMax,Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToLifetimePosScale],lerpWeight,useFeedbackLowHigh,feedbackLow,feedbackHigh))-ppRef.lifetimePositioningScale)*4.0f*TimescaleHelper.GetAdjustedDeltaTime();
		}
		// refresh
		if (scatterChanged) {
			// Called only when a scatter bound changed this frame.
			ppRef.RefreshScatter();
		}
	}
	
	// Update is called once per frame
	void Update () {

		// allow for type that works on a single object
		if (playgroundParticles!=null) {
			// Both paths may run in one frame when both the single component and the array are
			// set.
			SetParticleProperties(playgroundParticles);
		}
	
		// allow for array types
		if (playgroundArray!=null&&playgroundArray.Length!=0) {
			for (int i=0;i<playgroundArray.Length;i++) {
				SetParticleProperties(playgroundArray[i]);
			}
		}
	}
}
