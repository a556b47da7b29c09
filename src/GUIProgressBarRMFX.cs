/*
 * Draws an on-screen bar that fills as a duration-timed effect runs, shown only between activation
 * and deactivation. It rejects other timing types at awake, builds single-pixel textures for
 * missing ones, and draws either at a fixed screen spot or at the object's screen projection.
 */
using UnityEngine;

[AddComponentMenu("ReadyMade FX/Tech Effects/GUI ProgressBar (duration)")]
public class GUIProgressBarRMFX : TechEffectRMFX
{
	public Texture2D backgroundTexture;
	public Texture2D fillTexture;

	public Color backgroundColor = Color.black;
	public Color fillColor = Color.white;

	public bool fixedScreenPosition = true;
	public Rect barRect = new Rect(0.0f, 0.0f, 200.0f, 10.0f);

	bool isActive;

	protected DurationTimingRMFX liveTiming;

	public override void OnAwake()
	{
		base.OnAwake();

		// Duration timing is required because the fill is computed from its duration field.
		if (this.timing.timingType != EffectTimingRMFX.TimingType.Duration)
		{
			Debug.LogWarning(GetType().Name + ": Requires Duration effect-timing. => " + name);
			Destroy(this.gameObject);
			return;
		}

		this.liveTiming =  this.timing as DurationTimingRMFX;

		if (this.backgroundTexture == null)
		{
			this.backgroundTexture = new Texture2D(1, 1);
			this.backgroundTexture.SetPixel(0, 0, this.backgroundColor);
			this.backgroundTexture.Apply();
		}
		if (this.fillTexture == null)
		{
			this.fillTexture = new Texture2D(1, 1);
			this.fillTexture.SetPixel(0, 0, this.fillColor);
			this.fillTexture.Apply();
		}
	}

	public override void OnActivate()
	{
		this.isActive = true;
	}

	public override void OnDeactivate()
	{
		this.isActive = false;
	}

	void OnGUI()
	{
		if (this.isActive && !RMFXCore.GUIGraphicsAreHidden())
		{
			// e.g. 0.5 s elapsed of a 2 s duration fills a quarter of the bar width.
			float relativeElapse = this.liveTiming.elapsedTime / this.liveTiming.duration;

			if (this.fixedScreenPosition)
			{
				// Widths in (0,1] are a fraction of the screen; e.g. 0.5 on a 1920-wide screen
				// gives 960 pixels, while 200 stays 200 pixels.
				float barWidth = (this.barRect.width <= 1.0f && this.barRect.width > 0.0f)
					? Screen.width * this.barRect.width : this.barRect.width;
				float barHeight = this.barRect.height;

				float barX = this.barRect.x + Screen.width * 0.5f - barWidth * 0.5f;
				// barRect.y measures up from the bottom edge, since GUI space runs down from the
				// top.
				float barY = Screen.height - (this.barRect.y + barHeight);

				Rect barEmpty = new Rect(barX, barY, barWidth, barHeight);
				Rect barFilled = new Rect(barX, barY, barWidth * relativeElapse, barHeight);

				GUI.DrawTexture(barEmpty, this.backgroundTexture);
				GUI.DrawTexture(barFilled, this.fillTexture);
			}
			else
			{
				var position = Camera.main.WorldToScreenPoint(this.transform.position);

				// Screen points have y up and GUI rects y down, hence the flip.
				Rect barEmpty = new Rect(position.x, Screen.height - position.y, 100, 10);
				Rect barFilled = new Rect(position.x, Screen.height - position.y, 100 * relativeElapse, 10);

				GUI.DrawTexture(barEmpty, this.backgroundTexture);
				GUI.DrawTexture(barFilled, this.fillTexture);
			}
		}
	}
}
