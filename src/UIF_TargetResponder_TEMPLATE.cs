using UnityEngine;

//---------------------------------------------------------------------------------------------------------------------
//  METHOD OVERRIDES are recommended as follows (but none are required):
//
//		 ─ The base implementations of these methods are all NOOPs.
//
//		   - Awake():         Create and maintain component references                     (Starting point for users)
//		   - Start():         Use component references, but only during Start() or later.  (Starting point for users)
//			                  If you have an array of UIF_TargetResponder_TEMPLATE, you cannot safely
//			                    use component references until after every UIF_TargetResponder_TEMPLATE has executed Awake().
//
//		   - IsValidEffectResponder()
//		   - ModifyEffectParameters()
//		   - GetConstraintTransform()
//		   - SetMissileTransform()
//		   - BeginEffectResponse()
//     The above methods all execute between Awake() and Start()
//
//		   - EndEffectResponse()        : This resembles Unity's OnDestroy() message.
//		                                  At minimum, do this: Destroy(gameObject, <timeout>);
//		                                  If you are IEffectRootRMFX (*not* EffectResponderRMFX) it's useful to do this:
//		                                  SendMessage("OnContinueEffect", SendMessageOptions.DontRequireReceiver);
//                                        ...to wake any IContinuableRMFX comonents.  For reference, see: EffectGroupRMFX
//
//		   - InterruptEffectResponse()  : This only executes during forced, hasty cleanup.
//		                                  The base implementation (if not overridden) forwards OnInterruptEffect to
//		                                    primaryEffect and then destroys the game object.
//
//		   - GetSwappableMaterials()
//		   - GetEffectTarget()
//		   - GetEffectSource()
//
//---------------------------------------------------------------------------------------------------------------------

[AddComponentMenu("")]
public class UIF_TargetResponder_TEMPLATE : EffectResponderRMFX	//  v1.0.1  TEMPLATE_TargetResponder.cs
{
	//  Fire-damage shader effect:
	public bool isLethal = true;

	private EffectResponderImplantRMFX victimImplant = null;
	private Animation victimAnim = null;


	// ──────────────────────────────────────────────────────────────────────────────────────
	//  ┌────────────────────────────────┐                                             
	//  │                                │                                             
	//  │                                │                                             
	//  │  Method OVERRIDEs (optional):  │                                             
	//  │                                │                                             
	//  │                                │                                             
	//  └────────────────────────────────┘                                             
	// ┌──────────────────────────────────────────────────────────────────────────────────────

	//  ╔════════════════════════════════════════════════════════════════════════════════════╗
	//  ║    NOTE: Executes between Awake() and Start()                                     ║
	//  ╚════════════════════════════════════════════════════════════════════════════════════╝
	public override bool IsValidEffectResponder(EffectResponderImplantRMFX implant, GameObject target)
	{
		//  e.g. Responder with single, exclusive effect:
		return (implant.GetActiveEffectCountByName(effectName) == 0);
	}

	//  ╔════════════════════════════════════════════════════════════════════════════════════╗
	//  ║    NOTE: Executes between Awake() and Start()                                     ║
	//  ╚════════════════════════════════════════════════════════════════════════════════════╝
	public override void BeginEffectResponse(EffectResponderImplantRMFX implant, GameObject target, GameObject effect)
	{
		// The base call schedules the continue message to primaryEffect on the next frame, so
		// overriding this without calling base leaves the effect waiting.
		base.BeginEffectResponse(implant, target, effect);  //  Typically passes control to primaryEffect

		// Keep the implant so the delayed callbacks can reach the victim after this method
		// returns; every callback checks it for null because the victim may be destroyed first.
		victimImplant = implant;
		if (victimImplant != null)
		{
			// May be null when the victim has no legacy Animation component; the lethal path only
			// kills and disposes when it is present.
			victimAnim = victimImplant.GetComponent<Animation>();
		}


		if (isLethal)
		{
			// Each responder waits a random 0 to 1.25 seconds before reacting, so several victims
			// hit together do not all react on the same frame.
			Invoke("LethalFireReaction_CALLBACK", Random.Range(0.0f, 1.25f));
		}
		else
		{
			Invoke("HarmlessFireReaction_CALLBACK", Random.Range(0.0f, 1.25f));
		}
	}

	//  ╔════════════════════════════════════════════════════════════════════════════════════╗
	//  ║    NOTE: Executes between Awake() and Start()                                     ║
	//  ╚════════════════════════════════════════════════════════════════════════════════════╝
	
	//  EXAMPLE:
	//    Use a Responder to place a script (e.g. IncitedCreatureRMFX.cs)
	//        on target object or missile, so that script may query the effect for a
	//        transform constraint.
	//
	//  Q: Why go to the trouble of creating a responder, why not just get the transform constraint
	//      from the source effect's MissileDriveRMFX.cs?
	//  A: MissileDriveRMFX.cs isn't normally very sophisticated about tracking targets
	//      that evade, get blocked, are invalidated by the player, etc., but an actively
	//      managed responder script could be far more sophisticated, not just in supporting
	//      fancy reactions about losing target, but also simply in doing a better job of
	//      accurately pursuing within a homing missile.
	//
	public override Transform GetConstraintTransform(EffectResponderImplantRMFX implant, string constraintName)
	{
		// Only the "Anchor" constraint is answered here; any other name returns null so the caller
		// falls back to its own choice.
		if (constraintName == "Anchor")
		{
			// Find walks the given child path under the implant; a different rig with other bone
			// names returns null and lands on the fallback below.
			Transform spine = implant.transform.Find(HierarchyPath.Spine);
			if (spine != null)
			{
				return spine;
			}

			//  Final fallback is target <transform> itself:
			return implant.transform;
		}
		else
		{
			return null;
		}
	}


	// └──────────────────────────────────────────────────────────────────────────────────────




	// ──────────────────────────────────────────────────────────────────────────────────────
	//  ┌────────────────────────────────┐                                             
	//  │                                │                                             
	//  │                                │                                             
	//  │  Implementation-Specific:      │                                             
	//  │                                │                                             
	//  │                                │                                             
	//  └────────────────────────────────┘                                             
	// ┌──────────────────────────────────────────────────────────────────────────────────────

	//  ────────────────────────────────────────────────────────────────────────
	//  TemplateResponder callbacks:
	//
	void HarmlessFireReaction_CALLBACK()
	{
		//  (The point of this callback is just to show how you can get a reference to
		//      the victim during an effect, but this callback is otherwises inert for testing.)

		if (victimImplant != null)
		{
			// The motor is disengaged briefly and RestoreMotor_CALLBACK re-engages it afterwards,
			// so a harmless hit does not leave the victim's motor disengaged.
			victimImplant.DisengageCharacterMotor();
			Invoke("RestoreMotor_CALLBACK", Random.Range(1.0f, 2.0f));
		}

		if (victimAnim != null)
		{
			//  (maybe set a parameter)
		}
	}
	//  ────────────────────────────────────────────────────────────────────────
	void LethalFireReaction_CALLBACK()
	{
		if (victimImplant != null)
		{
			victimImplant.DisengageCharacterMotor();
		}

		// Without an Animation component neither the kill message nor the disposal is scheduled,
		// so the victim survives a lethal burn.
		if (victimAnim != null)
		{
			//  Show success-state animation:
			const float ANIM_OFFSET = 0.0f;
			// A zero delay still defers the call to a later frame rather than running it inline.
			Invoke("KilledByFire_CALLBACK", ANIM_OFFSET);

			//  Dispose of the victim after a short delay:
			Invoke("CorpseDisposal_CALLBACK", ANIM_OFFSET + Random.Range(1.0f, 2.0f));
		}
	}

	//  ────────────────────────────────────────────────────────────────────────

	void RestoreMotor_CALLBACK()
	{
		if (victimImplant != null)
		{
			victimImplant.EngageCharacterMotor();
		}
	}

	void KilledByFire_CALLBACK()
	{
		if (victimImplant != null)
		{
			RMFXCore.DisplayTextMessage("<i>" + victimImplant.gameObject.name + "</i>, killed by fire");
		}
	}

	void CorpseDisposal_CALLBACK()
	{
		//  Destroy the victim's game object:
		if (victimImplant != null)
		{
			// Destroying the victim's object also destroys the implant and every component under
			// it.
			Object.Destroy(victimImplant.gameObject);
		}
	}

	// └──────────────────────────────────────────────────────────────────────────────────────

	//  EXAMPLE USE OF NESTED CLASSES:
	//  You can avoid polluting the namespace with constant names:
	public class HierarchyPath
	{
		/// <summary>
		/// A public static field rather than a const, so other code could reassign the path at
		/// runtime.
		/// </summary>
		public static string Spine = "Bip01/Bip01 Pelvis/Bip01 Spine";
	}
}
