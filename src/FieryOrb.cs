/*
 * Missile effect for the fireball. On fizzle or impact it spawns the matching prefab, copies the
 * source and sets the target, then broadcasts OnStopEffect to itself. On impact it also forwards
 * the impact data to the missile owner.
 */
using UnityEngine;

[AddComponentMenu("")]
public class FieryOrb : MissileEffectRMFX {

	/// <summary>
	/// Empty receiver for the launch message.
	/// </summary>
	public void OnMissileLaunch() {}

	public void OnMissileFizzle(MissileDriveRMFX.OnFizzleParams fizzleParams) {

		if (null != impactPrefabs.fizzle) {
			
			// The fizzle effect spawns at the fizzle pose and gets no target, since nothing was
			// hit.
			var fizzleInst = Object.Instantiate<NamedEffectRMFX>(impactPrefabs.fizzle, fizzleParams.fizzlePosition, fizzleParams.fizzleRotation);
			if (null != fizzleInst) {

				// hierarchy visibility control
				if (hideChildEffects && !RMFXCore.DoNotHideEffects()) {
				   fizzleInst.gameObject.hideFlags |= (HideFlags.HideInHierarchy);
				}
				
				// explosion data synchronization
				fizzleInst.effectSource = effectSource;
				fizzleInst.effectTarget = null;
			}
		}

		// kill the spare orb
		BroadcastMessage("OnStopEffect");
	}

	public void OnMissileImpact(MissileDriveRMFX.OnImpactParams impactParams) {

		// The prefab is chosen from the object hit; with null no effect spawns but the orb still
		// stops.
		var selectedPrefab = PickImpactPrefab(impactParams.impactedObject);

		if (null != selectedPrefab) {

			var effectInst = Object.Instantiate<NamedEffectRMFX>(selectedPrefab, impactParams.impactPosition, impactParams.impactRotation);
			if (null != effectInst) {

				// hierarchy visibility control
				if (hideChildEffects && !RMFXCore.DoNotHideEffects()) {
				   effectInst.gameObject.hideFlags |= (HideFlags.HideInHierarchy);
				}

				// explosion data synchronization
				effectInst.effectSource = effectSource;
				// The hit object becomes the spawned effect's target, letting its responder
				// receive the explosion.
				effectInst.effectTarget = impactParams.impactedObject;
			}
		}

		// kill the spare orb
		BroadcastMessage("OnStopEffect");

		// notify the missile owner of the impact and provide impact parameters
		if (null != missileOwner) {
			// DontRequireReceiver lets an owner without the handler ignore it; FlameBroil uses it
			// to start its impact effect.
			missileOwner.SendMessage("OnMissileImpact", impactParams, SendMessageOptions.DontRequireReceiver);
		}
	}
}
