/*
 * Lets an explosion throw a constructor character physically. AddExplosionForce suspends the motor
 * and character controller, makes the rigidbody dynamic and the collider solid, plays a jump pose
 * and applies an impulse. The first collision while the collider is solid, or an outside call to
 * RestoreControl, undoes only the changes recorded in two flags and gives control back. Components
 * left unassigned are looked up on Start.
 */
using UnityEngine;

[AddComponentMenu("RMFX Interop/Constructor/Forceable Constructor Implant")]
public class ForceableConstructorImplant : ForceableObjectImplantBaseRMFX
{
	#region Inspector settings
	public GameObject characterMotor;
	public Collider physicalCollider;
	public Rigidbody forceableRigidbody;
	#endregion

	#region Runtime logic
	IMotorRMFX liveMotor;
	CharacterController liveController;
	/// <summary>
	/// These flags record which settings the explosion changed, so restore never flips a value that
	/// was already set that way.
	/// </summary>
	bool modifiedKinematic;
	bool modifiedTrigger;
	
	void Start()
	{
		liveMotor = resolveCharacterMotor();
		if (liveMotor == null) { Debug.LogWarning(GetType().Name + ": Required IMotorRMFX is missing. => " + this.name); }

		liveController = resolveCharacterController();

		// Try to resolve the components if they haven't been assigned.
		if (forceableRigidbody == null) { forceableRigidbody = GetComponent<Rigidbody>(); }

		if (physicalCollider == null)
		{
			Collider[] existingColliders = GetComponents<Collider>();

			for (int i = 0; i < existingColliders.Length; i++)
			{
				// CharacterController is itself a Collider; skipping it picks the first other
				// collider on the object.
				if (!(existingColliders[i] is CharacterController))
				{
					physicalCollider = existingColliders[i];
					break;
				}
			}
		}

		// Disabling stops per-frame updates only; collision messages still reach OnCollisionEnter.
		enabled = false;
	}

	public override void AddExplosionForce(float power, Vector3 position, float radius, float upwardsMod, ForceMode mode)
	{
		if (forceableRigidbody != null)
		{
			if (liveMotor != null) { liveMotor.SetSuspendedState(true); }
			if (liveController != null) { liveController.enabled = false; }

			if (forceableRigidbody.isKinematic)
			{
				forceableRigidbody.isKinematic = false;
				modifiedKinematic = true;
			}

			if (physicalCollider != null && physicalCollider.isTrigger)
			{
				physicalCollider.isTrigger = false;
				modifiedTrigger = true;
			}

			Animation anim = GetComponent<Animation>();

			if (anim)
			{
				anim.CrossFadeQueued("jump_pose", 0.3f, QueueMode.PlayNow);
				anim.CrossFadeQueued("walk_AE", 0.3f);
			}
			
			// Always applied as an impulse, whatever mode the caller passed.
			forceableRigidbody.AddExplosionForce(power, position, radius, upwardsMod, ForceMode.Impulse);
		}
	}

	void OnCollisionEnter(Collision collision)
	{
		// Restores only while the collider is solid, either because the explosion made it so or
		// because it already was.
		if (physicalCollider != null && !physicalCollider.isTrigger)
		{
			RestoreControl();
		}
	}

	public override void RestoreControl()
	{
		if (physicalCollider != null && modifiedTrigger)
		{
			physicalCollider.isTrigger = true;
			modifiedTrigger = false;
		}

		if (forceableRigidbody != null && modifiedKinematic)
		{
			forceableRigidbody.isKinematic = true;
			modifiedKinematic = false;
		}

		if (liveController != null) { liveController.enabled = true; }
		if (liveMotor != null) { liveMotor.SetSuspendedState(false); }
	}

	IMotorRMFX resolveCharacterMotor()
	{
		// Searches the assigned motor object, or this object when none is set; the first component
		// implementing IMotorRMFX is used.
		MonoBehaviour[] implants = ((characterMotor != null) ? characterMotor : gameObject).GetComponents<MonoBehaviour>();

		for (int i = 0; i < implants.Length; i++)
		{
			IMotorRMFX motor = implants[i] as IMotorRMFX;

			if (motor != null)
			{
				return motor;
			}
		}

		return null;
	}	

	CharacterController resolveCharacterController()
	{
		return (characterMotor != null) ? characterMotor.GetComponent<CharacterController>() : 
		                                  gameObject.GetComponent<CharacterController>();
	}
	#endregion
}
