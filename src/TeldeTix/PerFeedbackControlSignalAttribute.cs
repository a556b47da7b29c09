/*
 * Describes how a per-feedback control signal's values are read: absolute within a min/max range,
 * or non-absolute between 0 and 1. Signal classes declare this with one of two attributes, and
 * PerFeedbackControlSignalDescriptor.For reads it by reflection. For falls back to non-absolute
 * when no attribute is applied. Entries pair a signal type with its descriptor and take a given
 * descriptor only when it is valid.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace TeldeTix
{
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public abstract class PerFeedbackControlSignalAttributeBase : Attribute
{
	public abstract PerFeedbackControlSignalDescriptor Descriptor { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class PerFeedbackControlAbsoluteSignalAttribute : PerFeedbackControlSignalAttributeBase
{
	public readonly float ValueMin = float.MinValue;
	public readonly float ValueMax = float.MaxValue;

	public PerFeedbackControlAbsoluteSignalAttribute(float valueMin, float valueMax)
	{
		ValueMin = valueMin;
		ValueMax = valueMax;
	}

	/// <summary>
	/// Leaves the full float range from the field initializers.
	/// </summary>
	private PerFeedbackControlAbsoluteSignalAttribute()
	{
	}

	override public PerFeedbackControlSignalDescriptor Descriptor
	{
		get { return PerFeedbackControlSignalDescriptor.Absolute(ValueMin, ValueMax); }
	}
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class PerFeedbackControlNonAbsoluteSignalAttribute : PerFeedbackControlSignalAttributeBase
{
	public PerFeedbackControlNonAbsoluteSignalAttribute()
	{
	}

	override public PerFeedbackControlSignalDescriptor Descriptor
	{
		get
		{
			return PerFeedbackControlSignalDescriptor.NonAbsolute;
		}
	}
}

public struct PerFeedbackControlSignalDescriptor
{
	// By default signal values are treated as non-absolute, in the range of 0 - 1
	public static readonly PerFeedbackControlSignalDescriptor NonAbsolute =
			new PerFeedbackControlSignalDescriptor(false, 0f, 1f);

	public readonly bool IsAbsolute;
	public readonly float ValueMin;
	public readonly float ValueMax;

	private PerFeedbackControlSignalDescriptor(bool isAbsolute, float valueMin,
			float valueMax)
	{
		IsAbsolute = isAbsolute;
		ValueMin = valueMin;
		ValueMax = valueMax;
	}

	public static PerFeedbackControlSignalDescriptor Absolute(float valueMin,
			float valueMax)
	{
		return new PerFeedbackControlSignalDescriptor(true, valueMin, valueMax);
	}

	/// <summary>
	/// False when min equals max, which includes the default value with its range of 0 to 0.
	/// </summary>
	public bool IsValid
	{
		get { return (ValueMax - ValueMin) != 0; }
	}

	public static PerFeedbackControlSignalDescriptor For(Type signalType, bool debugLog = false)
	{
		// The default descriptor, which IsValid rejects, is returned for types that are not
		// DisplayControlSignalValue static properties.
		var result = default(PerFeedbackControlSignalDescriptor);

		if(!typeof(IStaticProperty<DisplayControlSignalValue>).IsAssignableFrom(signalType))
		{
			if(debugLog)
			{
				Debug.LogWarning("Signal " + signalType.FullName +
					" does not implement TeldeTix.IStaticProperty<TeldeTix." +
					"DisplayControlSignalValue>");
			}
			return result;
		}

		var attributes =
			(PerFeedbackControlSignalAttributeBase[])signalType.GetCustomAttributes(
			typeof(PerFeedbackControlSignalAttributeBase), false);
		// Each attribute class allows one use, but both subclasses can sit on the same class, so
		// more than one can be found.
		if(debugLog && (attributes.Length > 1))
		{
			Debug.LogWarning("Signal " + signalType.FullName +
				" has multiple per feedback control signal attributes applied to it");
		}

		// With several attributes, the first in the returned array wins.
		result = attributes.Length > 0 ? attributes[0].Descriptor : NonAbsolute;
		return result;
	}
}

public struct PerFeedbackControlSignalEntry
{
	public readonly Type ControlSignalType;
	public readonly PerFeedbackControlSignalDescriptor ControlSignalDescriptor;

	public PerFeedbackControlSignalEntry(Type controlSignalType,
			PerFeedbackControlSignalDescriptor controlSignalDescriptor,
			bool debugLog = false)
	{
		ControlSignalType = controlSignalType;
		// A given descriptor is kept only if its range is non-empty. For example, Absolute(5, 5)
		// is discarded and the descriptor is read from the type's attributes instead.
		ControlSignalDescriptor = controlSignalDescriptor.IsValid ?
			controlSignalDescriptor : PerFeedbackControlSignalDescriptor.For(
					controlSignalType, debugLog);
	}

	public PerFeedbackControlSignalEntry(Type controlSignalType, bool debugLog = false)
	{
		ControlSignalType = controlSignalType;
		ControlSignalDescriptor =
			PerFeedbackControlSignalDescriptor.For(controlSignalType, debugLog);
	}

	/// <summary>
	/// Lets a bare Type stand for an entry whose descriptor comes from its attributes.
	/// </summary>
	public static implicit operator PerFeedbackControlSignalEntry(Type controlSignalType)
	{
		return new PerFeedbackControlSignalEntry(controlSignalType);
	}
}
}
