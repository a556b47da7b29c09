/*
 * Represents a control signal amount that is either an absolute number or a percentage, and
 * converts it to and from text for static properties. Text ending in '%' parses as a percent and
 * anything else as a plain float. ToString writes the same form back, so "50%" becomes (50,
 * percent) and then "50%" again. StaticPropertyDefaults holds one shared handler per value kind,
 * and the property classes return those handlers.
 */
using UnityEngine;

namespace TeldeTix
{
public struct DisplayControlSignalValue
{
	public readonly float Value;
	public readonly bool IsPercent;

	public DisplayControlSignalValue(float value, bool isPercent)
	{
		Value = value;
		IsPercent = isPercent;
	}

	/// <summary>
	/// Drops IsPercent, so a percent value of 50 converts to 50f; callers must check IsPercent
	/// first.
	/// </summary>
	public static implicit operator float(DisplayControlSignalValue v)
	{
		return v.Value;
	}
}

public static class DisplayControlSignal
{
	public static DisplayControlSignalValue AbsoluteValue(float v)
	{
		return new DisplayControlSignalValue(v, false);
	}

	public static DisplayControlSignalValue PercentValue(float v)
	{
		return new DisplayControlSignalValue(v, true);
	}
}

public sealed class StaticPropertyDisplayControlSignalValueHandler :
	IStaticPropertyValueHandler<DisplayControlSignalValue>
{
	public bool TryParse(string str, out DisplayControlSignalValue parsedValue)
	{
		parsedValue = default(DisplayControlSignalValue);
		if(string.IsNullOrEmpty(str)) { return false; }

		float fv;
		bool isPercent = str[str.Length - 1] == '%';
		if(!isPercent)
		{
			if(!StaticPropertyDefaults.FloatValueHandler.TryParse(str, out fv))
			{
				return false;
			}
		}
		else
		{
			// A lone "%" leaves nothing to parse once the sign is removed.
			if(str.Length == 1) { return false; }
			var rem = str.Substring(0, str.Length - 1);

			if(!StaticPropertyDefaults.FloatValueHandler.TryParse(rem, out fv))
			{
				return false;
			}
		}

		parsedValue = new DisplayControlSignalValue(fv, isPercent);
		return true;
	}

	public string ToString(DisplayControlSignalValue value)
	{
		// Float text is written and parsed through the float handler, which uses the current
		// culture's number format.
		var res = StaticPropertyDefaults.FloatValueHandler.ToString(value.Value);
		if(value.IsPercent) { res += "%"; }
		return res;
	}
}

public sealed class StaticPropertyDefaults
{
	public static readonly StaticPropertyDisplayControlSignalValueHandler
		DisplayControlSignalValueHandler =
				new StaticPropertyDisplayControlSignalValueHandler();

	public static readonly StaticPropertyBoolValueHandler BoolValueHandler =
			new StaticPropertyBoolValueHandler();
	public static readonly StaticPropertyFloatValueHandler FloatValueHandler =
			new StaticPropertyFloatValueHandler();
}

public class StaticDisplayControlSignalValueProperty : IStaticProperty<DisplayControlSignalValue>
{
	public IStaticPropertyValueHandler<DisplayControlSignalValue> ValueHandler
	{
		get { return StaticPropertyDefaults.DisplayControlSignalValueHandler; }
	}
}
}
