using UnityEngine;

/// <summary>
/// Frame time with Feedback's time scaling taken back out. Feedback slows the scene with
/// Time.timeScale (and scales the fixed step with it), but easing and cumulative values should
/// move at the same real pace whatever the scale: at time scale 0.5 a fixed step of 0.01 reads as
/// 0.02. While time is stopped (scale 0) nothing should move, so the adjusted delta is 0.
/// </summary>
public static class TimescaleHelper
{
	public static float GetAdjustedDeltaTime()
	{
		if (Time.timeScale <= 0f)
		{
			return 0f;
		}
		return Time.deltaTime / Time.timeScale;
	}

	/// <summary>
	/// For callers that divide by the delta: never 0, so a stopped scene gives a tiny step
	/// instead of a division by zero.
	/// </summary>
	public static float GetNonZeroAdjustedDeltaTime()
	{
		return Mathf.Max(GetAdjustedDeltaTime(), Mathf.Epsilon);
	}
}
