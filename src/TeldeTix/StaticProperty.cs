/*
 * Text conversion for bool and float static property values, plus property classes that return the
 * shared handlers from StaticPropertyDefaults.
 */
using System;

namespace TeldeTix
{
public sealed class StaticPropertyBoolValueHandler : IStaticPropertyValueHandler<bool>
{
	public bool TryParse(string str, out bool parsedValue)
	{
		parsedValue = false;
		if(string.IsNullOrEmpty(str)) { return false; }
		// Accepts true/1/on/yes and false/0/off/no in any letter case. Any other text, such as
		// "y", fails with parsedValue false.
		if(str.Equals("true", StringComparison.OrdinalIgnoreCase) ||
			str.Equals("1", StringComparison.OrdinalIgnoreCase) ||
			str.Equals("on", StringComparison.OrdinalIgnoreCase) ||
			str.Equals("yes", StringComparison.OrdinalIgnoreCase))
		{
			parsedValue = true;
			return true;
		}
		if(str.Equals("false", StringComparison.OrdinalIgnoreCase) ||
			str.Equals("0", StringComparison.OrdinalIgnoreCase) ||
			str.Equals("off", StringComparison.OrdinalIgnoreCase) ||
			str.Equals("no", StringComparison.OrdinalIgnoreCase))
		{
			parsedValue = false;
			return true;
		}
		return false;
	}

	public string ToString(bool value)
	{
		// Writes "1" or "0", and TryParse reads both back.
		return value ? "1" : "0";
	}
}

public sealed class StaticPropertyFloatValueHandler : IStaticPropertyValueHandler<float>
{
	public bool TryParse(string str, out float parsedValue)
	{
		parsedValue = 0f;
		if(string.IsNullOrEmpty(str)) { return false; }
		// Uses the current culture's number format, so text written by ToString reads back
		// correctly under the same culture.
		return Single.TryParse(str, out parsedValue);
	}

	public string ToString(float value)
	{
		return value.ToString();
	}
}

public class StaticBoolProperty : IStaticProperty<bool>
{
	public IStaticPropertyValueHandler<bool> ValueHandler
	{
		get { return StaticPropertyDefaults.BoolValueHandler; }
	}
}

public class StaticFloatProperty : IStaticProperty<float>
{
	public IStaticPropertyValueHandler<float> ValueHandler
	{
		get { return StaticPropertyDefaults.FloatValueHandler; }
	}
}
}
