using UnityEngine;
using System.Collections;

[AddComponentMenu("ReadyMade FX/Missiles/Seeker Drive")]
public class SeekerDriveRMFX : MissileDriveRMFX
{
	/// <summary>
	/// Evaluated at seconds since guided flight began and clamped to 0..1. At 0 the missile keeps
	/// its current heading, and at 1 it points straight at the target every frame.
	/// </summary>
	public AnimationCurve precisionCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

	public GameObject missileTarget;
	public Transform aimTransform;

	protected float startingTime;
	protected float launchTime;

	protected bool isLaunched;
	protected bool isExploded;

	protected GameObject liveMissileTarget;
	protected COIImplantBaseRMFX liveTargetCOI;
	protected Vector3 liveMissileDirection;
	protected float liveMissileSpeed;


	protected override void Start()
	{
		isLaunched = false;
		isExploded = false;

		startingTime = Time.time;
		launchTime = startingTime;

		if (!waitForLaunchMessage)
		{
			// With waitForLaunchMessage set, nothing launches until something calls
			// OnMissileEngage.
			StartCoroutine(LaunchDelay_Routine(launchDelay));
		}
	}


	// Main steering routine.
	// Override this method to implement different steering styles.
	protected virtual void EngagePrimaryFlightControl()
	{
		StartCoroutine(GuidedFlight_Routine());
	}


	// Main runtime methodic.
	IEnumerator GuidedFlight_Routine()
	{
		float startTime = Time.time;

		while (true)
		{
			SteerTowardsTargetPosition(GetTargetCOI(), Time.time - startTime);
			yield return null;
		}
	}

	#region Timing Routines

	IEnumerator LaunchDelay_Routine(float delay)
	{
		if (delay > 0.0f)
		{
			yield return new WaitForSeconds(delay);
		}
		
		OnMissileEngage(null);
	}

	IEnumerator TestDurationFizzle_Routine()
	{
		float startTime = Time.time;

		while (true)
		{
			if (Time.time - startTime > fizzleConditions.maxDuration)
			{
				break;
			}

			yield return null;
		}

		SendFizzleMessage();
	}

	IEnumerator TestDistanceFizzle_Routine()
	{
		Vector3 startingPosition = transform.position;
		float maxDistanceSq = fizzleConditions.maxDistance * fizzleConditions.maxDistance;

		while (true)
		{
			if ((transform.position - startingPosition).sqrMagnitude > maxDistanceSq)
			{
				break;
			}

			yield return null;
		}

		SendFizzleMessage();
	}

	IEnumerator TestLostTargetFizzle_Routine()
	{
		while (true)
		{
			if (liveMissileTarget == null)
			{
				break;
			}

			yield return null;
		}

		SendFizzleMessage();
	}

	#endregion

	#region Inbound Messages

	public void OnMissileEngage(GameObject targetOverride)
	{
		// Only the first engage counts. Later calls, including ones with a different
		// targetOverride, are ignored.
		if (isLaunched) { return; }

		launchTime = Time.time;
		isLaunched = true;
		liveMissileSpeed = launchSpeed;

		ResolveLaunchTargeting(targetOverride);
		// liveMissileDirection must be set before steering starts, because each steering step
		// blends from it.
		ResolveLaunchAiming();
		SendLaunchMessage();
		
		// Flight still goes ahead with no target. GetTargetCOI then returns the world origin, so
		// the missile steers toward Vector3.zero.
		if (liveMissileTarget == null)
		{
			Debug.LogWarning(GetType().Name + ": Cannot seek a target, liveMissileTarget is null. => " + this.name);
		}

		EngagePrimaryFlightControl();

		// A zero or negative limit disables that fizzle test.
		if (fizzleConditions.maxDuration > 0.0f)
		{
			StartCoroutine(TestDurationFizzle_Routine());
		}

		if (fizzleConditions.maxDistance > 0.0f)
		{
			StartCoroutine(TestDistanceFizzle_Routine());
		}

		if (fizzleConditions.onLostTarget)
		{
			StartCoroutine(TestLostTargetFizzle_Routine());
		}
	}

	// Any game object with a collider that enters an attached trigger will activate the impact sequence.
	void OnTriggerEnter(Collider other)
	{
		if (!isLaunched || isExploded)
		{
			return;
		}

		// This gives the player the chance to move away from the shot and not get hit by it as it passes.
		if (Time.time - launchTime < 0.5f)
		{
			return;
		}

		SendImpactMessage(other);
	}

	// Any game object that collides with this object will activate the impact sequence.
	// This gives the queue that a hit has been scored and that hit can be messaged back to the spell caster to provide cathartic response of their own (camera shake, eye candy, etc).
	void OnCollisionEnter(Collision collision)
	{
		if (!isLaunched || isExploded)
		{
			return;
		}

		// This gives the player the chance to move away from the shot and not get hit by it as it passes.
		if (Time.time - launchTime < 0.5f)
		{
			return;
		}

		SendImpactMessage(collision.collider);
	}

	#endregion

	#region Outbound Messages

	// Send a launch message to the missile's parent RMFX effect. This can be used by components attached to the effect to interact with this drive. For instance, invoke an event manufacturer to produce events that are attached to the effect (sound/visual cues, etc).
	protected void SendLaunchMessage()
	{
		SendMessage("OnMissileLaunch", SendMessageOptions.DontRequireReceiver);
	}

	// Send a fizzle message to the missile's parent RMFX effect. This is used to stop all tests and cascade down to the Effect and EffectResponder to finish the animation sequence.
	protected void SendFizzleMessage()
	{
		// This also stops the steering routine, so the missile stops moving. isExploded blocks any
		// later impact.
		StopAllCoroutines();
		isExploded = true;

		MissileDriveRMFX.OnFizzleParams onFizzleParams = new MissileDriveRMFX.OnFizzleParams();

		onFizzleParams.fizzlePosition = transform.position;
		onFizzleParams.fizzleRotation = transform.rotation;

		SendMessage("OnMissileFizzle", onFizzleParams, SendMessageOptions.DontRequireReceiver);
	}

	// Send an impact message to the missile's parent RMFX effect. This is used to stop all tests and cascade down to the Effect and EffectResponder to finish the animation sequence.
	protected void SendImpactMessage(Collider other)
	{
		StopAllCoroutines();

		isExploded = true;

		MissileDriveRMFX.OnImpactParams onImpactParams = new MissileDriveRMFX.OnImpactParams();

		onImpactParams.impactedObject = other.gameObject;
		onImpactParams.impactPosition = transform.position;
		onImpactParams.impactRotation = transform.rotation;
		// Unit direction times speed gives a velocity in units per second.
		onImpactParams.impactVector = liveMissileDirection * liveMissileSpeed;

		SendMessage("OnMissileImpact", onImpactParams, SendMessageOptions.DontRequireReceiver);
	}

	#endregion

	// Steers towards a target and advances along that trajectory.
	protected void SteerTowardsTargetPosition(Vector3 targetPosition, float elapsed)
	{
		Vector3 currentPosition = transform.position;
		Vector3 toTarget = targetPosition - currentPosition;
		toTarget.Normalize();

		Vector3 currentHeading = liveMissileDirection;

		// Example: mix 0.25 gives 25% toward the target and 75% current heading, renormalized
		// below. Equal and opposite parts sum to zero, and normalizing keeps that zero, so the
		// missile holds still that frame.
		float mix = Mathf.Clamp01(precisionCurve.Evaluate(elapsed));
		toTarget *= mix;
		currentHeading *= (1 - mix);

		liveMissileDirection = currentHeading + toTarget;
		liveMissileDirection.Normalize();

		// smoothDeltaTime keeps speed frame-rate independent while damping spikes in frame time.
		transform.position = currentPosition + (liveMissileDirection * liveMissileSpeed * Time.smoothDeltaTime);
	}

	protected Vector3 GetTargetCOI()
	{
		if (liveMissileTarget != null)
		{
			// A COI implant on the target takes priority over its transform position.
			return (liveTargetCOI) ? liveTargetCOI.GetCOI() : liveMissileTarget.transform.position;
		}
		else { return Vector3.zero; }
	}

	#region Pre-Flight Helper Methods

	void ResolveLaunchTargeting(GameObject targetOverride)
	{
		if (targetOverride != null)
		{
			// The override replaces the inspector target for the rest of this missile's life.
			missileTarget = targetOverride;
		}
		else if (missileTarget == null && missileEffect != null)
		{
			missileTarget = missileEffect.effectTarget;
		}

		liveMissileTarget = missileTarget;
		// GetComponentInChildren also checks the target object itself.
		liveTargetCOI = (liveMissileTarget) ? liveMissileTarget.GetComponentInChildren<COIImplantBaseRMFX>() : null;
	}

	void ResolveLaunchAiming()
	{
		if (aimTransform != null)
		{
			// Direction is read once at launch, so later movement of the aim transform has no
			// effect.
			liveMissileDirection = aimTransform.forward;

			// Only an aim helper parented under the missile is destroyed. External aim transforms
			// are left alone.
			if (aimTransform.IsChildOf(transform))
			{
				Destroy(aimTransform.gameObject);
				aimTransform = null;
			}
		}
		else
		{
			liveMissileDirection = transform.forward;
		}

		liveMissileDirection.Normalize();
	}

	#endregion
}
