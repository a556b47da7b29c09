/*
 * Static front that forwards every preferences call to the one store returned by
 * TeldeTix.SharedPlayerPrefsByUser.Get for the name "Arcade". Each method passes its arguments
 * through unchanged and returns the store's result. Callers can then share that named store
 * without holding a reference to it. Reads, writes, deletes and Flush all reach the same instance,
 * as far as Get returns the same one for the same name.
 */
namespace TeldeTix.Arcade {
public static class SharedPlayerPrefsByUser
{
	/// <summary>
	/// Get is called again on every access and nothing is cached here, so each forwarder uses
	/// whatever Get returns for "Arcade" at that moment.
	/// </summary>
	public static TeldeTix.SharedPlayerPrefsByUser Instance {
		get {
			return TeldeTix.SharedPlayerPrefsByUser.Get("Arcade");
		}
	}

	public static bool HasKey(string key)
	{
		return Instance.HasKey(key);
	}

	public static void SetString(string key, string value)
	{
		Instance.SetString(key, value);
	}

	public static void SetInt(string key, int value)
	{
		Instance.SetInt(key, value);
	}

	public static void SetFloat(string key, float value)
	{
		Instance.SetFloat(key, value);
	}

	public static void SetBool(string key, bool value)
	{
		Instance.SetBool(key, value);
	}

	public static void SetLong(string key, long value)
	{
		Instance.SetLong(key, value);
	}

	/// <summary>
	/// The one-argument getters leave the missing-key result to the store; the two-argument
	/// overloads let the caller choose it.
	/// </summary>
	public static string GetString(string key)
	{
		return Instance.GetString(key);
	}

	public static string GetString(string key, string defaultValue)
	{
		return Instance.GetString(key, defaultValue);
	}

	public static int GetInt(string key)
	{
		return Instance.GetInt(key);
	}

	public static int GetInt(string key, int defaultValue)
	{
		return Instance.GetInt(key, defaultValue);
	}

	public static long GetLong(string key)
	{
		return Instance.GetLong(key);
	}

	public static long GetLong(string key, long defaultValue)
	{
		return Instance.GetLong(key, defaultValue);
	}

	public static float GetFloat(string key)
	{
		return Instance.GetFloat(key);
	}

	public static float GetFloat(string key, float defaultValue)
	{
		return Instance.GetFloat(key, defaultValue);
	}

	public static bool GetBool(string key)
	{
		return Instance.GetBool(key);
	}

	public static bool GetBool(string key, bool defaultValue)
	{
		return Instance.GetBool(key, defaultValue);
	}

	public static void DeleteKey(string key)
	{
		Instance.DeleteKey(key);
	}

	public static void DeleteAll()
	{
		Instance.DeleteAll();
	}

	public static void Flush()
	{
		Instance.Flush();
	}	
}
}
