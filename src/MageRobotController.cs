using UnityEngine;

[RequireComponent(typeof(Animator))] 
[RequireComponent(typeof(CapsuleCollider))] 
[RequireComponent(typeof(Rigidbody))] 
[AddComponentMenu("")] 
public class MageRobotController : MonoBehaviour, IMotorRMFX
{
	#region Members

	public float mecanimSpeed = 1.0f;
	public bool isWalking = true; 

	public float walkSpeedMultiplier = 0.5f;
	public float runSpeedMultiplier = 1.0f;
	private float speedMultiplierGoal = 0.5f; 
	private float speedMultiplierLive; 

	// state shortcut hashes
	#region State Hashes

    static int idleState = Animator.StringToHash("Base Layer.Idle");
    static int locoState = Animator.StringToHash("Base Layer.Locomotion");
    static int jumpState = Animator.StringToHash("Base Layer.Jump");

	#endregion

	// internal cached references
	private Animator mecanim; 
	private AnimatorStateInfo mecanimBaseState; 

	// misc state management
	private bool isSuspended = false;
	private bool jumpRequested = false;

	#endregion

	#region Internal Implementation

	void Start()
	{
		mecanim = GetComponent<Animator>();
	} 

	void Update()
	{
		if (Input.GetButtonDown("Jump"))
			jumpRequested = true;
	}

	/// <summary>
	/// Input is read here, the Jump press as latched by Update, and forwarded to the Animator; while
	/// suspended by a casting responder the Animator parameters are left unchanged and the press is
	/// dropped.
	/// </summary>
	void FixedUpdate()
	{
		bool jump = jumpRequested;
		jumpRequested = false;

		if (isSuspended)
			return; 

		float x = Input.GetAxis("Horizontal"); 
		float z = Input.GetAxis("Vertical"); 

		if (Input.GetKey(KeyCode.LeftShift))
		{
			speedMultiplierGoal = runSpeedMultiplier; 
		}
		else
		{
			speedMultiplierGoal = walkSpeedMultiplier;
		}

		// scale z axis velocity by the current speed multiplier
		// allow for damped movement between walk and run
		if (!Mathf.Approximately(speedMultiplierLive, speedMultiplierGoal))
		{
			float deltaTime = 1.0f * Time.fixedDeltaTime; 

			speedMultiplierLive = Mathf.MoveTowards(speedMultiplierLive, speedMultiplierGoal, deltaTime); 
		}
		z *= speedMultiplierLive; 

		// update mecanim
		mecanim.SetFloat("Speed", z); 
		mecanim.SetFloat("Direction", x); 
		mecanim.speed = mecanimSpeed;

		mecanimBaseState = mecanim.GetCurrentAnimatorStateInfo(0);

		// Jump can only be triggered from locomotion, and the flag is cleared once the jump state
		// has fully settled so it does not retrigger.
		if (mecanimBaseState.nameHash == locoState)
		{
			if (jump)
				mecanim.SetBool("Jump", true);
		}
		else if (mecanimBaseState.nameHash == jumpState)
		{
			if (!mecanim.IsInTransition(0))
				mecanim.SetBool("Jump", false);
		}
	}
	#endregion

	#region IMotorRMFX

	public bool IsSuspended()
	{
		return isSuspended;
	}

	public void SetSuspendedState(bool flag)
	{
		isSuspended = flag;
	}

	/// <summary>
	/// Always reports grounded.
	/// </summary>
	public bool IsAirborne()
	{
		return false;
	}
	#endregion
}
