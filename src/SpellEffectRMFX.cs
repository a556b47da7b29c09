using UnityEngine;

// Base SpellEffect class for Zodiac and such
public abstract class SpellEffectRMFX : NamedEffectRMFX
{
	/// <summary>
	/// Not used by this class; subclasses read it.
	/// </summary>
	public float castingDuration;
}
