/*
 * Drives a caster's fireball gesture. BeginEffectResponse suspends the character motor, opens a
 * warmup phase, and schedules three timed callbacks that continue the effect, ignite the fireball
 * and release it. A gesture coroutine raises the Animator's Wave parameter and blends look-at
 * toward the right hand until release time. It then tracks the missile transform handed in through
 * SetMissileTransform until that becomes null. LateUpdate feeds elapsed time to the current update
 * step. The active step ends the warmup and re-engages the motor once warmupDuration passes, then
 * switches to a no-op step.
 */
using UnityEngine;
using System.Collections;

[AddComponentMenu("")]
public class FB_CastingResponder_MageRobot : MageRobotResponderBase
{
	private delegate void UpdateDelegate(); 

	public float dramaticPause; 
	public float igniteDelay = 1.0f; 
	public float releaseDelay = 2.18f; 
	public float continueDelay;

	private FB_CastingResponder_MageRobot.UpdateDelegate updateDelegate;

	private EffectResponderImplantRMFX liveSpellCaster; 
	private GameObject liveSpellObject;

	private Transform liveMissileTransform;

	private float startTime; 
	private float elapsedTime; 

	private float totalAnimDuration;
	private float warmupDuration;

	public override void BeginEffectResponse(EffectResponderImplantRMFX implant, GameObject target, GameObject effect) 
	{
		liveSpellCaster = implant; 
		liveSpellObject = effect; 

		liveSpellCaster.DisengageCharacterMotor();

		totalAnimDuration = 0.5f;
		// Warmup is the fixed 0.5 s animation plus dramaticPause, so a pause of 1 gives 1.5 s; at
		// zero or less the warmup begin and end calls are skipped.
		warmupDuration = totalAnimDuration + dramaticPause; 

		if (warmupDuration > 0)
			liveSpellCaster.BeginWarmupPhase(effectName, liveSpellObject, warmupDuration);

		// Delays count from this call; with the default values ignite fires at 1 s and release at
		// 2.18 s.
		Invoke("Continue_CALLBACK", continueDelay); 
		Invoke("igniteFireball_CALLBACK", igniteDelay); 
		Invoke("releaseFireball_CALLBACK", releaseDelay); 
		endEffectDestroyDelay = 1;

		StartCoroutine(Gesture_Routine(dramaticPause, releaseDelay));	// see end of file.
		
		updateDelegate = new UpdateDelegate(Update_Active); 
	} 

	public override void InterruptEffectResponse(EffectResponderImplantRMFX implant) 
	{
		if (liveSpellCaster != null)
			liveSpellCaster.EngageCharacterMotor(); 

		base.InterruptEffectResponse(implant);
	} 


	public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName) 
	{
		if (constraintName == "FireBall Anchor")
		{
			var RightHand = implant.transform.Find(HierarchyPath.RightHandMount); 
			return RightHand; 
		}
		return null; 
	}

	public override bool SetMissileTransform(EffectResponderImplantRMFX implant, Transform missileTransform)
	{
		liveMissileTransform = missileTransform; 
		return true;
	}

	protected override void Start()
	{
		startTime = Time.time; 
	}

	private void LateUpdate()
	{
		// elapsedTime counts from Start, not from BeginEffectResponse, so Update_Active compares
		// warmupDuration against the component's age.
		elapsedTime = Time.time - startTime; 
		if (updateDelegate != null)
			updateDelegate(); 
	}

	private void Update_DoNothing()
	{
	}

	private void Update_Active()
	{
		if (elapsedTime > warmupDuration)
		{
			if (warmupDuration > 0)
				liveSpellCaster.EndWarmupPhase(effectName, liveSpellObject); 

			liveSpellCaster.EngageCharacterMotor(); 

			updateDelegate = new UpdateDelegate(Update_DoNothing);
		}
	}

	void Continue_CALLBACK()
	{
		liveSpellObject.SendMessage("OnContinueEffect", SendMessageOptions.DontRequireReceiver); 
	}

	void igniteFireball_CALLBACK()
	{
		liveSpellCaster.ManufactureActionEvent(); 
	}

	void releaseFireball_CALLBACK()
	{
		liveSpellCaster.ManufactureReleaseEvent(); 
	}

	IEnumerator Gesture_Routine(float delay, float release)
	{
		var mecanim = liveSpellCaster.GetComponent<Animator>(); 
		var waving = -0.5f; 
		var lookAtWeight = 0.0f;

		// Turns the release delay into an absolute time for the loop below.
		release += Time.time; 
		var rightHand = liveSpellCaster.transform.Find(HierarchyPath.RightHandMount); 

		yield return new WaitForSeconds(dramaticPause);

		mecanim.SetBool("Wave", true);
		mecanim.SetFloat("Waving", waving); 
		mecanim.SetLookAtPosition(rightHand.position); 
		mecanim.SetLookAtWeight(lookAtWeight); 

		while (Time.time < release)
		{
			// Both values climb at 0.75 per second; Waving needs about 1.73 s to go from -0.5 to
			// 0.8.
			waving = Mathf.MoveTowards(waving, 0.8f, Time.deltaTime * 0.75f); 
			lookAtWeight = Mathf.MoveTowards(lookAtWeight, 0.8f, Time.deltaTime * 0.75f); 

			mecanim.SetLookAtPosition(rightHand.position); 
			mecanim.SetLookAtWeight(lookAtWeight); 
			mecanim.SetFloat("Waving", waving);

			yield return null;
		}

		mecanim.SetBool("Wave", false);

		lookAtWeight = 0.8f; 
		Vector3 coi_pos = Vector3.zero;
		// A destroyed missile compares equal to null in Unity, which ends this loop.
		while (liveMissileTransform != null)
		{
			mecanim.SetLookAtWeight(lookAtWeight); 
			coi_pos = liveMissileTransform.position; 
			mecanim.SetLookAtPosition(coi_pos); 

			yield return null; 
		}

		// coi_pos stays zero when no missile was ever tracked, which skips the fade-out.
		if (coi_pos != Vector3.zero)
		{
			lookAtWeight = Mathf.MoveTowards(lookAtWeight, 0.0f, Time.deltaTime * 2); 
			while (lookAtWeight > 0.0f)
			{
				mecanim.SetLookAtPosition(coi_pos); 
				mecanim.SetLookAtWeight(lookAtWeight); 
				lookAtWeight = Mathf.MoveTowards(lookAtWeight, 0.0f, Time.deltaTime * 2); 
    
				yield return null;
			}
		}

		mecanim.SetLookAtWeight(0.0f); 
	}
}
