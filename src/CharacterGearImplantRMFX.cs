/*
 * Switches two gear items, a weapon and a shield, between a wielded and a stowed look by toggling
 * one GameObject for each look. Start applies each item's startingState once and then disables the
 * component; later changes come only through the public OnStow/OnWield calls. Every path goes
 * through UpdateGear, which also records the state that the IsWeaponWielded and IsShieldWielded
 * queries read.
 */
using UnityEngine;

[AddComponentMenu("ReadyMade FX/Implants/Character Gear Implant")]
public class CharacterGearImplantRMFX : MonoBehaviour
{
	public enum GearState { WIELDED, STOWED }


	[System.Serializable]
	public class GearSettings
	{
		public GameObject wieldedObject;
		public GameObject stowedObject;
		public GearState startingState = GearState.STOWED;
		/// <summary>
		/// Runtime-only value kept out of serialization; it matches startingState only after Start
		/// has run UpdateGear.
		/// </summary>
		[System.NonSerialized]
		public GearState state = GearState.STOWED;
	}

	public GearSettings weapon;
	public GearSettings shield;


	private void Start()
	{
		UpdateGear(weapon, weapon.startingState);
		UpdateGear(shield, shield.startingState);

		// prevent unnecessary OnUpdate() call
		enabled = false;
	}

	public bool IsWeaponWielded()
	{
		return weapon.state == GearState.WIELDED;
	}

	public bool IsShieldWielded()
	{
		return shield.state == GearState.WIELDED;
	}

	public void OnStowWeapon()
	{
		UpdateGear(weapon, GearState.STOWED);
	}

	public void OnWieldWeapon()
	{
		UpdateGear(weapon, GearState.WIELDED);
	}

	public void OnStowShield()
	{
		UpdateGear(shield, GearState.STOWED);
	}

	public void OnWieldShield()
	{
		UpdateGear(shield, GearState.WIELDED);
	}

	/// <summary>
	/// Records the state first, then activates the object matching it and deactivates the other; a
	/// null object is skipped, so an item may have only one of the two visuals.
	/// </summary>
	private void UpdateGear(GearSettings gear, GearState state)
	{
		gear.state = state;
		if (gear.wieldedObject != null)
			gear.wieldedObject.SetActive(gear.state == GearState.WIELDED);
		if (gear.stowedObject != null)
			gear.stowedObject.SetActive(gear.state == GearState.STOWED); 
	}
}
