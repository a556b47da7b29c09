/*
 * Plays a crouch-and-reach casting pose for a ring-of-fire spell. BeginEffectResponse suspends the
 * motor and sets the CrouchAndReach Animator bool. It opens a warmup of dramaticPause plus the
 * spell's castingDuration and records beginTime. LateUpdate then runs a three-step chain. Preroll
 * waits out the pause and sends OnContinueEffect. Live lifts the pose and re-engages the motor
 * half a second before the warmup ends, and closes the warmup at its end. DoNothing idles.
 */
using UnityEngine;

[AddComponentMenu("")]
public class ROF_CastingResponder_MageRobot : MageRobotResponderBase
{
	private delegate void UpdateDelegate(); 

	public float dramaticPause; 
	public float armUpDuration;

	[System.NonSerialized]
	public Transform rightHandMount;

	private ROF_CastingResponder_MageRobot.UpdateDelegate updateDelegate;

	private float beginTime; 
	private float elapsedTime;

	private EffectResponderImplantRMFX liveSpellCaster; 
	private GameObject liveSpellObject;

	private float warmupDuration;

	public override void BeginEffectResponse(EffectResponderImplantRMFX implant, GameObject target, GameObject effect) 
	{
		liveSpellCaster = implant;
		liveSpellObject = effect;

		warmupDuration = dramaticPause + GetCastingDuration(liveSpellObject); 

		rightHandMount = implant.transform.Find(HierarchyPath.RightHandMount);

		liveSpellCaster.DisengageCharacterMotor();
		Animator mecanim = liveSpellCaster.GetComponent<Animator>(); 
		if (mecanim != null)
			mecanim.SetBool("CrouchAndReach", true);

		if (warmupDuration > 0)
			liveSpellCaster.BeginWarmupPhase(effectName, liveSpellObject, warmupDuration);
		
		beginTime = Time.time; 

		updateDelegate = new UpdateDelegate(Update_Preroll);
	} 

	public override void InterruptEffectResponse(EffectResponderImplantRMFX implant) 
	{
		Animator mecanim = liveSpellCaster != null ? liveSpellCaster.GetComponent<Animator>() : null; 
		if (mecanim != null)
			mecanim.SetBool("CrouchAndReach", false);

		if (liveSpellCaster != null)
			liveSpellCaster.EngageCharacterMotor(); 

		base.InterruptEffectResponse(implant); 
		updateDelegate = new UpdateDelegate(Update_DoNothing);
	}

	protected override void Start()
	{
		// Installs the idle step only if no response has begun, since LateUpdate calls
		// updateDelegate without a null check.
		if (updateDelegate == null)
			updateDelegate = new UpdateDelegate(Update_DoNothing);
	}

	private void LateUpdate()
	{
		elapsedTime = Time.time - beginTime; 

		updateDelegate(); 
	}

	private void Update_DoNothing()
	{
	}

	private void Update_Preroll()
	{
		if (elapsedTime > dramaticPause)
		{
			liveSpellObject.SendMessage("OnContinueEffect", SendMessageOptions.DontRequireReceiver); 
			updateDelegate = new UpdateDelegate(Update_Live);
		}
	}

	private void Update_Live()
	{
		// With a pause of 1 and a castingDuration of 2 the warmup is 3, so the pose is released on
		// each frame from 2.5 s until 3 s.
		if (elapsedTime > warmupDuration - 0.5f)
		{
			Animator mecanim = liveSpellCaster.GetComponent<Animator>(); 
			if (mecanim != null)
			{
				mecanim.SetBool("CrouchAndReach", false);
			}

			liveSpellCaster.EngageCharacterMotor();
		}

		if (elapsedTime > warmupDuration)
		{
			if (warmupDuration > 0)
				liveSpellCaster.EndWarmupPhase(effectName, liveSpellObject); 

			updateDelegate = new UpdateDelegate(Update_DoNothing);
		}
	}

	private static float GetCastingDuration(GameObject spellObject)
	{
		var ringOfFire = spellObject.GetComponent<RingOfFire>();
		if (ringOfFire != null)
			return ringOfFire.castingDuration; 
		// A spell without a RingOfFire component adds no casting time.
		return 0;
	}
}
