using UnityEngine;

/// <summary>
/// A countdown that the coach pages put on its own object: Init sets the length in seconds, Go
/// starts it, Pause and Resume hold and release it, Stop and JumpToEnd finish it at once (PageSlowBreathing's
/// "comfortable" button stops the timer to end its section).
/// It counts game time, so it follows Time.timeScale.
/// </summary>
public class Timer : MonoBehaviour
{
	private float length;
	private float elapsed;
	private bool running;

	public void Init(float seconds)
	{
		length = seconds;
		elapsed = 0f;
		running = false;
	}

	public void Go()
	{
		running = true;
	}

	public void Pause()
	{
		running = false;
	}

	public void Resume()
	{
		running = !IsFinished();
	}

	public void Stop()
	{
		elapsed = length;
		running = false;
	}

	public void JumpToEnd()
	{
		elapsed = length;
		running = false;
	}

	public float GetSecondsRemain()
	{
		return Mathf.Max(0f, length - elapsed);
	}

	public bool IsFinished()
	{
		return elapsed >= length;
	}

	void Update()
	{
		if (running)
		{
			elapsed += Time.deltaTime;
			if (IsFinished())
			{
				running = false;
			}
		}
	}
}
