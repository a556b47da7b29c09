/*
 * Wraps Unity's timeScale and fixedDeltaTime and keeps the last requested values, so code in this
 * namespace reads those values rather than Unity's zeroes while time is paused. The shown handler
 * saves Unity's current values and sets both to zero. The hidden handler writes the saved values
 * back.
 */
using UnityEngine;

namespace TeldeTix
{
/// <summary>Static methods for timescale and fixed time step that are not affected by VR message box</summary>
public static class Time
{
	private static float targetTimeScale = 1;
	/// <summary>
	/// NaN means not read yet; the getter then copies Unity's value once.
	/// </summary>
	private static float targetFixedDeltaTime = float.NaN;

	public static float timeScale
	{
		get { return targetTimeScale; }
		set { targetTimeScale = value; global::UnityEngine.Time.timeScale = targetTimeScale; }
	}

	public static float fixedDeltaTime
	{
		get
		{
			if(float.IsNaN(targetFixedDeltaTime))
			{
				targetFixedDeltaTime = global::UnityEngine.Time.fixedDeltaTime;
			}
			return targetFixedDeltaTime;
		}
		set
		{
			targetFixedDeltaTime = value;
			global::UnityEngine.Time.fixedDeltaTime = targetFixedDeltaTime;
		}
	}

	private static void OnStatusAlertBecameShown()
	{
		targetTimeScale = global::UnityEngine.Time.timeScale;
		targetFixedDeltaTime = global::UnityEngine.Time.fixedDeltaTime;
		global::UnityEngine.Time.timeScale = 0f;
		global::UnityEngine.Time.fixedDeltaTime = 0f;
	}

	private static void OnStatusAlertBecameHidden()
	{
		global::UnityEngine.Time.timeScale = targetTimeScale;
		global::UnityEngine.Time.fixedDeltaTime = targetFixedDeltaTime;
	}
}
}
