/*
 * Cycles a particle system's first manipulator through a set of mesh targets, so the particles
 * morph from one shape to the next while the current target's scale grows toward a chosen size.
 * Start collects the targets and picks the first scale. Update then runs a timer-driven phase
 * machine. Each shape switch goes through ChangeShape, which restores the old target's scale and
 * picks the next index, and CalculateScales records the new start and goal scales. With
 * fadeSmoothing on, each switch is wrapped in a ramp of the manipulator's strength smoothing up, a
 * wait, and a ramp back down; without it, the switch happens at once. Values linked to Feedback
 * are read again every frame and override the inspector numbers.
 */
using System.Collections.Generic;
using UnityEngine;

public class PEPartMorphObjects : MonoBehaviour 
{
	public ParticlePlayground.PlaygroundParticlesC playgroundParticles;
	public Transform[] meshTargets;
	public GameObject meshTargetFolder;
	/// <summary>
	/// A value of zero or more replaces whatever index ChangeShape picked, pinning every switch to
	/// that one target.
	/// </summary>
	public int overrideShowShapeIndex = -1;

	public float holdShapeTime = 1f;
	public float manipulatorStrength = 20f;
	public float particleSmoothingNoFade = 20f;
	public float particleSmoothingStandard = 5f;
	public float particleSmoothingTransition = 60f;
	public float transitionTimeStart = 0.5f;
	public float transitionTimeSwitch = 2f;
	public float transitionTimeEnd = 1f;
	public float particleSmoothingNoFadeMin = 5f;
	public float particleSmoothingNoFadeMax = 60f;
	public float particleSmoothingStandardMin = 1f;
	public float particleSmoothingStandardMax = 20f;
	public float particleSmoothingTransitionMin = 20f;
	public float particleSmoothingTransitionMax = 100f;
	public float randomTimingMax = 10f;
	public Vector3 targetScale = new Vector3(1, 1, 2);
	
	/// <summary>
	/// The phases run in declared order when fadeSmoothing is on; without it the machine stays in
	/// HoldShape.
	/// </summary>
	enum MorphPhase
	{
		HoldShape,
		IncreaseSmoothing,
		ChangeShape,
		DecreaseSmoothing
	}

	public enum ScaleType
	{
		Custom,
		Big,
		MediumBig,
		VeryBig,
		OneAxis,
		TwoAxes,
		None,
		RandomNonProportional,
		RandomScaleType,
		Small,
		VerySmall,
		RewardSize
	}

	MorphPhase morphPhase;

	/// <summary>
	/// All phases share this timer, and it is reset to zero on each phase change, so it measures
	/// time spent in the current phase.
	/// </summary>
	float nextShapeTimer = 0f;

	/// <summary>
	/// This is the goal scale the current target grows toward during HoldShape; startScale is the
	/// scale read from the target before growth and written back by RestoreScale.
	/// </summary>
	Vector3 startScaleAdjusted = new Vector3(1, 1, 1);
	Vector3 startScale = new Vector3(1, 1, 1);

	public bool randomOrder;
	public bool randomTiming;
	public bool fadeSmoothing;
	public bool randomSmoothing;

	int meshTargetIndex = 0;
	public string DebugDisplayMeshTargetName = "";

	public float randomInitialVelocity = 0;

	public ScaleType scaleType;
	/// <summary>
	/// scaleType is the configured choice, and thisScaleType holds what CalculateScales resolved it
	/// to, which differs only under RandomScaleType.
	/// </summary>
	public ScaleType thisScaleType;

	public Feedback.Links linkToManipulatorSize;
	/// <summary>
	/// Min here is larger than Max, so a higher linked value gives a smaller manipulator; Lerp from
	/// 100 to 40 at 0.5 yields 70.
	/// </summary>
	public float manipulatorSizeMin = 100f;
	public float manipulatorSizeMax = 40f;
	public Feedback.Links linkToManipulatorStrength;
	public float manipulatorStrengthMin = 5f;
	public float manipulatorStrengthMax = 20f;
	public Feedback.Links linkToManipulatorDistanceEffect;
	public float manipulatorDistanceEffectMin = 1f;
	public float manipulatorDistanceEffectMax = 5f;
	public Feedback.Links linkToParticleSmoothingNoFade;
	public float particleSmoothingNoFadeLinkMin = 10f;
	public float particleSmoothingNoFadeLinkMax = 1f;
	public Feedback.Links linkToHoldShapeTime;
	public float holdShapeTimeMin = 10f;
	public float holdShapeTimeMax = 1f;

	// Use this for initialization
	void Start () 
	{
		thisScaleType = ScaleType.Custom;
		if (meshTargetFolder != null)
		{
			if (meshTargets == null || meshTargets.Length == 0)
			{
				List<Transform> newMeshTargets = new List<Transform>();
				Transform[] subTransforms = meshTargetFolder.GetComponentsInChildren<Transform>();
				// The loop starts at 1 because GetComponentsInChildren returns the folder's own
				// transform first; the rest includes all descendants, not just direct children.
				for (int i = 1; i < subTransforms.Length; i++)
				{
					newMeshTargets.Add(subTransforms[i]);
				}
				meshTargets = newMeshTargets.ToArray();
			}
		}

		if (fadeSmoothing)
		{
			playgroundParticles.manipulators[0].strengthSmoothing = particleSmoothingStandard;
		}
		else
		{
			playgroundParticles.manipulators[0].strengthSmoothing = particleSmoothingNoFade;
		}

		if (randomTiming)
		{
			// Gives the first hold a random length between 0 and 10, independent of
			// randomTimingMax.
			holdShapeTime = Random.Range(0, 10f);
		}
		morphPhase = MorphPhase.HoldShape;
		CalculateScales();
	}

	void CalculateScales()
	{
		if (meshTargetIndex >= 0 && meshTargetIndex < meshTargets.Length)
		{
			// The scale is read before any growth is applied, which is why ChangeShape restores
			// the previous target first; otherwise the scale would compound across visits.
			startScale = meshTargets [meshTargetIndex].localScale;

			// don't do the same twice in a row
			bool previousIsVeryBig = scaleType == ScaleType.RandomScaleType && thisScaleType == ScaleType.VeryBig;
			bool previousIsSmall = scaleType == ScaleType.RandomScaleType && thisScaleType == ScaleType.Small;

			thisScaleType = scaleType;
			if (thisScaleType == ScaleType.RandomScaleType)
			{
				// The int overload excludes 8, so the draw covers Custom through
				// RandomNonProportional; Small only appears as the substitute for a repeated
				// VeryBig.
				thisScaleType = (ScaleType)Random.Range(0, 8)  ;
				if (thisScaleType == ScaleType.VeryBig && previousIsVeryBig)
				{
					thisScaleType = ScaleType.Small;
				}
				else if (thisScaleType == ScaleType.Small && previousIsSmall)
				{
					thisScaleType = ScaleType.MediumBig;
				}
			}

			switch (thisScaleType)
			{
			case ScaleType.VeryBig:
				startScaleAdjusted = Vector3.Scale (startScale, new Vector3 (5, 5, 5));
				break;
			case ScaleType.Big:
				startScaleAdjusted = Vector3.Scale (startScale, new Vector3 (1.5f, 1.5f, 1.5f)); // lower because of clamping at range, due to higher randomness probably.
				break;
			case ScaleType.MediumBig:
				startScaleAdjusted = Vector3.Scale (startScale, new Vector3 (3, 3, 3));
				break;
			case ScaleType.Custom:
				startScaleAdjusted = Vector3.Scale (startScale, targetScale);
				break;
			case ScaleType.None:
				startScaleAdjusted = startScale;
				break;
			case ScaleType.OneAxis:
				startScaleAdjusted = Vector3.Scale (startScale, new Vector3 (1, 1, 2));
				break;
			case ScaleType.Small:
				startScaleAdjusted = Vector3.Scale (startScale, new Vector3 (0.5f, 0.5f, 0.5f));
				break;
			case ScaleType.VerySmall:
				startScaleAdjusted = Vector3.Scale (startScale, new Vector3 (0.25f, 0.25f, 0.25f));
				break;
			case ScaleType.TwoAxes:
				startScaleAdjusted = Vector3.Scale (startScale, new Vector3 (2, 2, 1));
				break;
			case ScaleType.RandomNonProportional:
				// Squaring a uniform value biases each axis toward small factors between 0 and 7;
				// a draw of 0.5 gives 1.75.
				startScaleAdjusted = Vector3.Scale (startScale, new Vector3 (Mathf.Pow (Random.value, 2) * 7, Mathf.Pow (Random.value, 2) * 7, Mathf.Pow (Random.value, 2) * 7));
				break;
			case ScaleType.RewardSize:
				// Scales uniformly by three times the reward link value, then gives each axis an 8
				// percent chance of being squashed by the product of two random values.
				startScaleAdjusted = Vector3.Scale (startScale, Feedback.linkValues[(int)Feedback.Links.Reward] * new Vector3(3, 3, 3));
				if (Random.value < 0.08f)
				{
					startScaleAdjusted.x *= Random.value * Random.value;
				}
				if (Random.value < 0.08f)
				{
					startScaleAdjusted.y *= Random.value * Random.value;
				}
				if (Random.value < 0.08f)
				{
					startScaleAdjusted.z *= Random.value * Random.value;
				}
				break;
			}
		}
	}

	void RestoreScale()
	{
		if (meshTargetIndex >= 0 && meshTargetIndex < meshTargets.Length)
		{
			meshTargets[meshTargetIndex].localScale = startScale;
		}
	}

	void ChangeShape()
	{
		// This must run before the index changes, since it writes back to the outgoing target.
		RestoreScale();
		if (randomOrder)
		{
			meshTargetIndex = Random.Range(0, meshTargets.Length);
		}
		else
		{
			meshTargetIndex++;
			if (meshTargetIndex >= meshTargets.Length)
			{
				meshTargetIndex = 0;
			}
		}
		if (overrideShowShapeIndex >= 0)
		{
			meshTargetIndex = overrideShowShapeIndex;
		}
		Debug.Log("shape " + meshTargets[meshTargetIndex].name);

		CalculateScales();

		if (playgroundParticles.manipulators.Count > 0)
		{
			playgroundParticles.manipulators[0].property.meshTarget = ParticlePlayground.PlaygroundC.WorldObject(meshTargets[meshTargetIndex]);

			playgroundParticles.RefreshThread();

			DebugDisplayMeshTargetName = meshTargets[meshTargetIndex].gameObject.name;
		}
	}


	// Update is called once per frame
	void Update () 
	{
		if(linkToManipulatorStrength != Feedback.Links.None)
		{
			// The int cast truncates the interpolated value, and Mathf.Lerp clamps its third
			// argument to 0..1; a link value of 0.5 gives Lerp(5, 20, 0.5) = 12.5, stored as 12.
			manipulatorStrength = (int)Mathf.Lerp(manipulatorStrengthMin, manipulatorStrengthMax, Feedback.linkValues[(int)linkToManipulatorStrength]);
		}
		if(linkToParticleSmoothingNoFade != Feedback.Links.None)
		{
			particleSmoothingNoFade = (int)Mathf.Lerp(particleSmoothingNoFadeLinkMin, particleSmoothingNoFadeLinkMax, Feedback.linkValues[(int)linkToParticleSmoothingNoFade]);
		}
		if(linkToHoldShapeTime != Feedback.Links.None)
		{
			holdShapeTime = (int)Mathf.Lerp(holdShapeTimeMin, holdShapeTimeMax, Feedback.linkValues[(int)linkToHoldShapeTime]);
		}

		// The linked values above are still refreshed when there are no targets; only the morphing
		// is skipped.
		if (meshTargets == null || meshTargets.Length == 0)
		{
			return;
		}

		nextShapeTimer += Time.deltaTime;
		switch (morphPhase)
		{
		case MorphPhase.HoldShape:
			if(linkToManipulatorSize != Feedback.Links.None)
			{
				playgroundParticles.manipulators[0].size = (int)Mathf.Lerp(manipulatorSizeMin, manipulatorSizeMax, Feedback.linkValues[(int)linkToManipulatorSize]);
			}
			if(linkToManipulatorDistanceEffect != Feedback.Links.None)
			{
				playgroundParticles.manipulators[0].strengthDistanceEffect = (int)Mathf.Lerp(manipulatorDistanceEffectMin, manipulatorDistanceEffectMax, Feedback.linkValues[(int)linkToManipulatorDistanceEffect]);
			}
			// Vector3.Lerp clamps t, so the target reaches its goal scale when the hold ends and
			// stays there.
			meshTargets[meshTargetIndex].localScale = Vector3.Lerp(startScale, startScaleAdjusted, nextShapeTimer/holdShapeTime);
			if (nextShapeTimer >= holdShapeTime)
			{
				nextShapeTimer = 0f;
				playgroundParticles.manipulators[0].strength = manipulatorStrength;
				if (randomInitialVelocity > 0f)
				{
					// Cubing the random values keeps most velocities small; the 50 percent branch
					// then copies x to all axes, and the min is the negated max so the range is
					// symmetric around zero.
					playgroundParticles.initialLocalVelocityMax = new Vector3(Mathf.Pow(Random.value, 3) * randomInitialVelocity, Mathf.Pow(Random.value, 3) * randomInitialVelocity, Mathf.Pow(Random.value, 3) * randomInitialVelocity);
					if (Random.value > 0.5f)
					{
						playgroundParticles.initialLocalVelocityMax = new Vector3(playgroundParticles.initialLocalVelocityMax.x,playgroundParticles.initialLocalVelocityMax.x,playgroundParticles.initialLocalVelocityMax.x);
					}
					playgroundParticles.initialLocalVelocityMin = -playgroundParticles.initialLocalVelocityMax;
				}
				// With fading on, the shape switch waits until the end of IncreaseSmoothing;
				// without it, smoothing is set and the shape switches this frame.
				if (fadeSmoothing)
				{
					morphPhase = MorphPhase.IncreaseSmoothing;
					if (randomTiming)
					{
						transitionTimeStart = Random.Range(0, randomTimingMax);
						transitionTimeSwitch = Random.Range(0, randomTimingMax);
						transitionTimeEnd = Random.Range(0, randomTimingMax);
						// A linked hold time wins over the random one.
						if(linkToHoldShapeTime == Feedback.Links.None)
						{
							holdShapeTime = Random.Range(0, randomTimingMax);
						}
					}
					if (randomSmoothing)
					{
						particleSmoothingTransition = Random.Range(particleSmoothingTransitionMin, particleSmoothingTransitionMax);
					}
				}
				else
				{
					if (randomTiming)
					{
						if(linkToHoldShapeTime == Feedback.Links.None)
						{
							holdShapeTime = Random.Range(0, randomTimingMax);
						}
					}
					if (randomSmoothing)
					{
						if(linkToParticleSmoothingNoFade == Feedback.Links.None)
						{
							particleSmoothingNoFade = Random.Range(particleSmoothingNoFadeMin, particleSmoothingNoFadeMax);
						}
					}
					Debug.Log("smoothing " + particleSmoothingNoFade);
					playgroundParticles.manipulators[0].strengthSmoothing = particleSmoothingNoFade;
					ChangeShape();
				}
			}
			break;
		case MorphPhase.IncreaseSmoothing:
			// Ramps smoothing from the standard value up to the transition value over
			// transitionTimeStart.
			playgroundParticles.manipulators[0].strengthSmoothing = Mathf.Lerp(particleSmoothingStandard, particleSmoothingTransition, nextShapeTimer/transitionTimeStart);
			if (nextShapeTimer >= transitionTimeStart)
			{
				nextShapeTimer = 0f;
				morphPhase = MorphPhase.ChangeShape;
				ChangeShape();
			}
			break;
		case MorphPhase.ChangeShape:
			// Waits out transitionTimeSwitch after the new target is set, before smoothing comes
			// back down.
			if (nextShapeTimer >= transitionTimeSwitch)
			{
				nextShapeTimer = 0f;
				morphPhase = MorphPhase.DecreaseSmoothing;
				if (randomSmoothing)
				{
					// The new value is chosen here so that DecreaseSmoothing ramps toward it.
					particleSmoothingStandard = Random.Range(particleSmoothingStandardMin, particleSmoothingStandardMax);
				}
			}
			break;
		case MorphPhase.DecreaseSmoothing:
			if(nextShapeTimer > transitionTimeEnd)
			{
				// Clamping keeps t at most 1, so the final frame lands exactly on
				// particleSmoothingStandard.
				nextShapeTimer = transitionTimeEnd;
			}
			// The square root makes the drop fast at first: a quarter of the way through, t is
			// already 0.5.
			playgroundParticles.manipulators[0].strengthSmoothing = Mathf.Lerp(particleSmoothingTransition, particleSmoothingStandard, Mathf.Sqrt(nextShapeTimer/transitionTimeEnd));
			if (nextShapeTimer >= transitionTimeEnd)
			{
				nextShapeTimer = 0f;
				morphPhase = MorphPhase.HoldShape;
			}
			break;
		}
	}
}
