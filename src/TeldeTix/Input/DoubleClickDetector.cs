using UnityEngine;

using TeldeTix.Diagnostics;

namespace TeldeTix.Input
{
	/// <summary>
	/// Raises DoubleClick when the second of two quick clicks with the left mouse button is
	/// released.
	/// </summary>
	public class DoubleClickDetector : MonoBehaviour
	{
		public event DoubleClickDelegate DoubleClick;
		public delegate void DoubleClickDelegate(MousePosition mousePos);

		/// <summary>
		/// 'DoubleClick' should trigger when the second click is released.  However, the amount of time the button is held down on the second click should be not checked.
		/// </summary>


		private float mouseButtonHoldMaxDuration = 0.3f; // otherwise count as drag and reset
		/// <summary>
		/// Measured from the previous release to the next press.
		/// </summary>
		private float mouseButtonReleaseMaxDuration = 0.3f; // otherwise count as a fresh click

		private StopWatch mouseTimer;

		private int clickCount = 0;


		// Use this for initialization
		void Start()
		{
			// Paused at zero so the first press sees an elapsed time within the release limit.
			mouseTimer = new StopWatch();
			mouseTimer.Pause();
		}

		// Update is called once per frame
		void Update()
		{
			// Check mouse button state
			if (global::UnityEngine.Input.GetMouseButtonDown(0))
			{
				// Check length of press up since last trigger
				if (mouseTimer.Time > mouseButtonReleaseMaxDuration)
				{
					// Too long since the last release, so this press begins a new sequence.
					clickCount = 0;
				}

				mouseTimer.Start();
			}
			else if (global::UnityEngine.Input.GetMouseButtonUp(0))
			{
				// A short press counts as a click; a long hold is treated as a drag.
				if (mouseTimer.Time <= mouseButtonHoldMaxDuration)
				{
					clickCount++;
					mouseTimer.Start();
				}
				else
				{
					// Leaves the timer paused at zero so the next press is not rejected as a late
					// press.
					clickCount = 0;
					mouseTimer.Start();
					mouseTimer.Pause();
				}
			}

			// Check click count
			if (clickCount == 2)
			{
				// Reset clicker
				mouseTimer.Pause();
				// The timer is restarted while paused, which seems to reset it to zero without
				// running.
				mouseTimer.Start();
				clickCount = 0;

				// Check invocable
				if (DoubleClick != null)
				{
					var mousePos = MousePosition.Current; // y is 0 on bottom on our usage for some reason
					// Flips Y so the handler receives coordinates measured from the top of the
					// screen.
					mousePos.Y = Screen.height - mousePos.Y;
					DoubleClick(mousePos);
				}
			}
		}
	}
}
