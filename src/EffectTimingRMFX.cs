/*
 * Base for timing components: holds the elapsed time, fade level and change flag that subclasses
 * write while running and tech effects read through read-only properties.
 */
using UnityEngine;

public abstract class EffectTimingRMFX : MonoBehaviour, IContinuableRMFX
{
	public enum TimingType
	{
		Duration,
		Continuous
	}

	protected float _elapsedTime = 1.0f;
	protected float _fadeLevel = 1.0f;
	protected bool  _fadeChanged = true;

	protected abstract TimingType GetTimingType();

	protected abstract bool IsAlwaysOpaque();

	public TimingType timingType { get { return GetTimingType(); } }

	public float elapsedTime { get { return _elapsedTime; } }

	public float fadeLevel { get { return _fadeLevel; } }

	public bool fadeChanged { get { return _fadeChanged; } }

	public bool isAlwaysOpaque { get { return IsAlwaysOpaque(); } }

	public abstract void OnContinue();

	protected static bool curveIsAlwaysOpaque( AnimationCurve fadeCurve )
	{
		if (fadeCurve != null)
		{
			for (int i = 0; i < fadeCurve.length; ++i)
			{
				// A curve counts as opaque only if every key value is at least 1; a null or
				// keyless curve counts as opaque.
				if (fadeCurve[i].value < 1.0f)
				{
					return false;
				}
			}
		}

		return true;
	}

	public virtual bool DoNotPropagateOnContinue()
	{
		return false;
	}
}
