using System;
using UnityEngine;

/// <summary>
/// Marks a field that holds a bit mask (or a list of names) of the given enum, so the inspector can
/// show it as a set of flags; EnumBitMask reads such masks.
/// </summary>
public class EnumBitMaskAttribute : PropertyAttribute
{
	public readonly Type EnumType;

	public EnumBitMaskAttribute(Type enumType)
	{
		EnumType = enumType;
	}
}
