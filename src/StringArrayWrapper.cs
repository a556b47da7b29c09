using System;

/// <summary>
/// An inspector-editable list of names (for example feedback type names), usable wherever a
/// string[] is asked for.
/// </summary>
[Serializable]
public class StringArrayWrapper
{
	public string[] values = new string[0];

	public static implicit operator string[](StringArrayWrapper wrapper)
	{
		return wrapper != null ? wrapper.values : null;
	}
}
