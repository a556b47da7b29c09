/*
 * Abstract base for missile movement, holding launch settings, fizzle limits and the payload
 * structs for impact and fizzle events. Awake fills missileEffect from the same GameObject when
 * the inspector leaves it unset, so subclasses that override Awake must call the base to keep that
 * lookup.
 */
using UnityEngine;

//  BASE CLASS, SINCE THE MOVEMENT OPERATIONS ARE PROVIDED IN A CORE WAY
public abstract class MissileDriveRMFX : MonoBehaviour
{
	public struct OnImpactParams
	{
		public GameObject impactedObject;

		public Vector3 impactPosition;
		public Quaternion impactRotation;
		public Vector3 impactVector;
	};

	public struct OnFizzleParams
	{
		public Vector3 fizzlePosition;
		public Quaternion fizzleRotation;
	};

	public float launchSpeed = 0;
	public float launchDelay = 0;
	public bool waitForLaunchMessage = false;

	public MissileEffectRMFX missileEffect;	//v1.0.1

	[System.Serializable]
	public class FizzleConditions
	{
		public float maxDistance = 0.0f;
		public float maxDuration = 0.0f;
		public bool onLostTarget = false;
	}
	public FizzleConditions fizzleConditions;

	protected virtual void Awake()
	{
		if (missileEffect == null)  //v1.0.1
		{
			missileEffect = GetComponent<MissileEffectRMFX>();
		}
	}

	protected virtual void Start ()
	{
	}

	protected static void LogVerbose(string message)
	{
		RMFXCore.LogVerbose(message);
	}

	//  ────────────────────────────────────────────────────────────────────────────────────
}
