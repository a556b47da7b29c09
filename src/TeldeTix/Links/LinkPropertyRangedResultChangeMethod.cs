/*
 * Reshapes a value by a curve. Exponential raises the value to Power, Logarithmic takes the
 * Power-th root, and any other type returns it unchanged. The constructor is private, so apart
 * from default values, instances come from Linear, Exponential or Logarithmic.
 */
using System;
using TeldeTix.Localization;

namespace TeldeTix.Links {
public struct LinkPropertyRangedResultChangeMethod {

	public static readonly LinkPropertyRangedResultChangeMethod Linear = new LinkPropertyRangedResultChangeMethod (LinkPropertyChangeType.Linear, 1f);
	public readonly LinkPropertyChangeType Type;
	public readonly float Power;

	/// <summary>
	/// A negative power is made positive (-2 becomes 2) and zero becomes 1, each with a warning, so
	/// the factories never store a zero or negative power.
	/// </summary>
	LinkPropertyRangedResultChangeMethod(LinkPropertyChangeType type, float power) {
		if (power < 0f) {
			power = -power;
			global::UnityEngine.Debug.LogWarning ("Power must not be negative");
		} else if (power == 0f) {
			power = 1f;
			global::UnityEngine.Debug.LogWarning ("Power must not be equal to 0");
		}
		this.Type = type;
		this.Power = power;
	}

	public static LinkPropertyRangedResultChangeMethod Exponential(float power) {
		return new LinkPropertyRangedResultChangeMethod (LinkPropertyChangeType.Exponential, power);
	}

	public static LinkPropertyRangedResultChangeMethod Logarithmic(float power) {
		return new LinkPropertyRangedResultChangeMethod (LinkPropertyChangeType.Logarithmic, power);
	}

	public float Apply(float value) {
		if (Type == LinkPropertyChangeType.Exponential) {
			// Powers 1, 2 and 3 take exact shortcuts and others go through Mathf.Pow; for example,
			// 0.5 with power 2 gives 0.25.
			if (Power == 1f) {
				return value;
			} else if (Power == 2f) {
				return value * value;
			} else if (Power == 3f) {
				return value * value * value;
			} else {
				return global::UnityEngine.Mathf.Pow (value, Power);
			}
		} else if (Type == LinkPropertyChangeType.Logarithmic) {
			// This is the inverse of the exponential curve: power 2 uses Sqrt (0.25 gives 0.5),
			// and other powers use Pow(value, 1/Power).
			if (Power == 1f) {
				return value;
			} else if (Power == 2f) {
				return global::UnityEngine.Mathf.Sqrt (value);
			} else {
				return global::UnityEngine.Mathf.Pow (value, 1f / Power);
			}
		} else {
			return value;
		}
	}

}
}
