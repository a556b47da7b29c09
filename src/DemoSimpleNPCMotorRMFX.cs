/*
 * Drives an NPC that has a CharacterMotor_CS. Each LateUpdate it turns the NPC toward an optional
 * target and feeds the motor a forward move direction. It also swaps between a walk animation and
 * a held jump pose. The motor callbacks OnJump, OnFall and OnLand set the shared isAirborne flag,
 * which freezes steering and input while the NPC is in the air. SetSuspendedState disables the
 * motor and zeroes its velocity until the NPC is released.
 */
using UnityEngine;

[AddComponentMenu("")]
[RequireComponent(typeof(CharacterMotor_CS))]
public class DemoSimpleNPCMotorRMFX : MonoBehaviour, IMotorRMFX
{
	public AnimationClip walkAnimation;
	public AnimationClip jumpPoseAnimation;
	public Transform thingToMoveTowards;
	public float smoothPrecision = 2.0f;
	public bool smoothAiming;
	public bool isSuspended;
	
	private bool isAirborne;
	private bool inJumpPose;
		
	private CharacterMotor_CS motor;
	private Animation anim;
	
	private void Start()
	{		
		motor = GetComponent<CharacterMotor_CS>();
		anim = GetComponent<Animation>();
		if (anim != null && walkAnimation != null)
		{
			// Starting the walk clip after a random delay between zero and one clip length puts
			// NPCs that start together out of phase.
			float pauseSecs = UnityEngine.Random.Range(0.0f, walkAnimation.length);
			Invoke("EngageWalkAnimation", pauseSecs);
		}
	}
	
	private void EngageWalkAnimation()
	{
		anim.Play(walkAnimation.name);
	}
	
	private void LateUpdate()
	{
		// Jump input is cleared every frame, so airborne state comes only from the OnJump and
		// OnFall callbacks.
		motor.inputJump = false;
				
		if (thingToMoveTowards != null && !isSuspended && !isAirborne)
		{
			Vector3 targetPosition = thingToMoveTowards.position;
			// Flattening the target height to the NPC's own keeps rotation about the vertical
			// axis, so the NPC never pitches up or down.
			targetPosition.y = transform.position.y;
			
			if (smoothAiming)
			{
				Quaternion targetRotation = Quaternion.LookRotation(targetPosition - transform.position);
				// The blend factor is deltaTime times smoothPrecision: at 60 fps with the default
				// 2, each frame covers about 3.3% of the remaining angle, so turning eases in.
				transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, Time.deltaTime * smoothPrecision);
			}
			else
			{
				transform.LookAt(targetPosition);
			}
		}
		
		if (isAirborne == false)
		{
			// On the ground the NPC always walks forward, with or without a target; while airborne
			// the last direction is left untouched.
			motor.inputMoveDirection = transform.forward;
		}
		
		if (isSuspended)
		{
			motor.movement.velocity = Vector3.zero;
			
			// necessary to remove any velocity previously set by NPC Motor on a slope
			motor.inputMoveDirection = Vector3.zero;
		}
	}
	
	public bool IsSuspended()
	{
		return isSuspended;
	}
	
	public void SetSuspendedState(bool flag)
	{
		// Only real transitions act. Releasing re-enables the motor and resumes walking, while
		// suspending disables it. A repeated call with the same flag only stores it.
		if (isSuspended && flag == false)
		{
			SwitchToWalkAnimation();
			
			motor.enabled = true;
		}
		else if (isSuspended == false && flag)
		{
			motor.enabled = false;
		}
		
		isSuspended = flag;
	}
	
	public void SetColliderState(bool flag)
	{
		CharacterController ctrl = GetComponent<CharacterController>();
		if (ctrl != null)
		{
			ctrl.enabled = flag;
		}
	}
	
	public bool IsAirborne()
	{
		return isAirborne;
	}
	
	public void OnLand()
	{
		// DontRequireReceiver lets landing continue when no component handles OnLandingEvent.
		SendMessage("OnLandingEvent", SendMessageOptions.DontRequireReceiver);
		
		if (inJumpPose)
		{
			SwitchToWalkAnimation();
		}
		isAirborne = false;
	}
	
	public void OnFall()
	{
		isAirborne = true;
	}
	
	public void OnJump()
	{
		if (inJumpPose == false)
		{
			SwitchToJumpPoseAnimation();
		}
		isAirborne = true;
	}
	
	private void SwitchToWalkAnimation()
	{
		if (anim != null && walkAnimation != null)
		{
			anim.CrossFade(walkAnimation.name, 0.3f);
			inJumpPose = false;
		}
	}
	
	private void SwitchToJumpPoseAnimation()
	{
		if (anim != null && jumpPoseAnimation != null)
		{
			// ClampForever holds the last frame of the jump pose for as long as the NPC stays
			// airborne.
			anim[jumpPoseAnimation.name].wrapMode = WrapMode.ClampForever;
			anim.CrossFade(jumpPoseAnimation.name, 0.2f);
			inJumpPose = true;
		}
	}
}
