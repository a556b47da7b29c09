/*
 * Chains several FilmStrip sequences into one animation, with an optional hold after each strip.
 * Init allocates the strips. SetFilmStrip loads a strip without looping and records its duration,
 * and SetFilmStripPauseAtEnd sets its hold; both recompute totalDuration as the sum of all
 * durations and holds. Render draws the current strip and, once that strip reports finished, uses
 * currentTime as a hold timer before starting the next strip, wrapping or stopping at the end.
 * RenderPercent picks a strip and frame from a 0..1 position, and GetPercent reports progress
 * through the whole chain.
 */
using UnityEngine;

public class FilmStripMultiple
{
	public void Free()
	{
		numFilmStrips = 0;
		filmStrips = null;
		filmStripPauseAtEnd = null;
	}
	
	public void Init(int _numFilmStrips, bool _loop)
	{
		Free();
		
		loop = _loop;

		numFilmStrips = _numFilmStrips;
		
		filmStrips = new FilmStrip[numFilmStrips];
		filmStripDurations = new float[numFilmStrips];
		filmStripPauseAtEnd = new float[numFilmStrips];
		
		for (int i = 0; i < numFilmStrips; i++)
		{
			filmStrips[i] = new FilmStrip();
		}
		
		// Passes the stored rect to the newly created strips, so a rect set before Init still
		// applies to them.
		SetRect(drawRect);
		
		lastTime = 0.0F;
		currentTime = 0.0F;		
		currentFilmStrip = 0;
	}
	
	public void SetRect(Rect theRect)
	{
		drawRect = theRect;
		for (int i = 0; i < numFilmStrips; i++)
		{
			filmStrips[i].SetRect(theRect);	
		}
	}
	
	public void SetFilmStrip(int index, string textureFolder, string baseFileName, int numberOfDigits, int startFrame, int endFrame, float _frameRate, float _duration)
	{
		if (index < numFilmStrips)
		{
			// Each strip is loaded with looping off so that it reaches its duration and reports
			// finished, which is what lets Render move on to the next strip.
			filmStrips[index].Init(textureFolder, baseFileName,numberOfDigits, startFrame, endFrame, _frameRate, _duration, false);
			filmStripDurations[index] = _duration;
			RecalculateDuration();
		}
		else
		{
			Debug.LogError("FilmStripMultiple index " + index + " exceeds bounds of filmStrips array with size " + numFilmStrips);	
		}
	}
	
	public void SetFilmStripPauseAtEnd(int index, float delay)
	{
		if (index < numFilmStrips)
		{
			filmStripPauseAtEnd[index] = delay;
			RecalculateDuration();
		}
		else
		{
			Debug.LogError("FilmStripMultiple index " + index + " exceeds bounds of filmStripPauseAtEnd array with size " + numFilmStrips);			
		}
	}
	
	public void RecalculateDuration()
	{
		totalDuration = 0.0F;
		
		for (int i = 0; i < numFilmStrips; i++)
		{
			totalDuration += filmStripDurations[i];
			totalDuration += filmStripPauseAtEnd[i];
		}
	}
	
	public void Pause()
	{
		playing = false;
		if ((numFilmStrips > 0) && (currentFilmStrip < numFilmStrips))
		{
			filmStrips[currentFilmStrip].Pause();
		}
	}
	
	public void Play()
	{
		if ((float)currentTime == 0.0F)
		{
			lastTime = 0.0f;
		}
		else
		{
			lastTime = Time.time;
		}
		playing = true;
		// Only the current strip is started here; later strips are started by Render through
		// PlayFromStart when the chain reaches them.
		if ((numFilmStrips > 0) && (currentFilmStrip < numFilmStrips))
		{
			filmStrips[currentFilmStrip].Play();
		}
	}
	
	public void ResumeIfNeeded()
	{
		if (!playing)
		{
			Play();	
		}
	}
	
	public void Stop()
	{
		playing = false;

		lastTime = 0.0F;
		currentTime = 0.0F;
		currentFilmStrip = 0;

		if (numFilmStrips > 0)
		{
			for (int i = 0; i < numFilmStrips; i++)
			{
				filmStrips[i].Stop();
			}
		}
	}
	
	public void SetBackgroundRender(bool bg)
	{
		backgroundRender = bg;
	}
	
	public bool Render()
	{
		bool ret = false;
		if (numFilmStrips > 0)
		{
			// Here currentTime measures time since the current strip finished, not time within the
			// strip. It counts only while playing and must reach that strip's hold before the
			// chain advances.
			if (filmStrips[currentFilmStrip].GetFinished())
			{
				if (lastTime != 0.0F && playing)
				{
					currentTime += (Time.time-lastTime);	
				}
				if (currentTime >= filmStripPauseAtEnd[currentFilmStrip])
				{
					currentFilmStrip++;
					currentTime = 0.0F;
						
					bool playNextStrip = true;
						
					// Past the last strip, looping returns to strip 0 and restarts it. Non-looping
					// stays on the last strip without restarting it, so its final frame keeps
					// showing. Both cases return true to signal the end of a pass.
					if (currentFilmStrip >= numFilmStrips)
					{
						if (loop)
						{
							currentFilmStrip = 0;
							ret = true;
						}
						else
						{
							currentFilmStrip = numFilmStrips - 1;
							playNextStrip = false;
							ret = true;
						}
					}
					
					if (playNextStrip)
					{
						filmStrips[currentFilmStrip].PlayFromStart();	
					}
				}
			}

			// Refreshes the clock on every call, so the next hold delta covers only one call
			// interval.
			lastTime = Time.time;
			
			if (backgroundRender == false)
			{
				filmStrips[currentFilmStrip].Render();	
			}
			else
			{
				filmStrips[currentFilmStrip].BackgroundRender();	
			}
		}
		return ret;
	}
	
	public bool GetFinished()
	{
		// True only on the last strip once that strip itself has finished; the last strip's hold
		// does not delay this.
		if ((currentFilmStrip == (numFilmStrips - 1)) && (filmStrips[currentFilmStrip].GetFinished()))
		{
			return true;
		}
		return false;
	}

	public void RenderPercent(float percent)
	{
		bool incrementing = percent > lastPercent;
		bool identical = percent == lastPercent;
		lastPercent = percent;
		
		// DEAL WITH ONLY 2 FILM STRIPS METHOD 
		if (numFilmStrips == 2)
		{
			// With exactly two strips, the direction of change picks the strip. A rising percent
			// draws strip 0 at that percent, and a falling one draws strip 1 at 1 - percent. An
			// unchanged value redraws the current frame of whichever strip was chosen last. In
			// background mode nothing is drawn, but the strip selection still updates.
			if (identical)
			{
				if (backgroundRender == false)
				{
					filmStrips[currentFilmStrip].RenderCurrentFrame();
				}
			}
			else if (incrementing)
			{
				currentFilmStrip = 0;
				if (backgroundRender == false)
				{
					filmStrips[currentFilmStrip].RenderPercent(percent);
				}
			}
			else
			{
				currentFilmStrip = 1;
				if (backgroundRender == false)
				{
					filmStrips[currentFilmStrip].RenderPercent(1.0F - percent);
				}
			}
			return;
		}
		
		// This local hides the field, so the hold timer used by Render is left unchanged. Example
		// with durations 2, 3, 1 and holds 1, 0, 0 (total 7): percent 0.5 gives 3.5 s. Strip 0
		// ends at 2 and its hold ends at 3, so strip 1 is drawn at (3.5 - 3) / 3 ≈ 0.17. A time
		// that falls inside a hold draws that strip's last frame.
		float currentTime = totalDuration * percent;
		float durationCounter = 0.0F;
		float lastDurationCounter = 0.0F;
		for (int i = 0; i < numFilmStrips; i++)
		{
			durationCounter += filmStripDurations[i];
			
			if (currentTime < durationCounter)
			{
				filmStrips[i].RenderPercent((currentTime - lastDurationCounter) / filmStripDurations[i]);
				return;
			}
			
			durationCounter += filmStripPauseAtEnd[i];
			
			if (currentTime < durationCounter)
			{
				filmStrips[i].RenderLastFrame();
				return;
			}
			
			lastDurationCounter = durationCounter;
		}
	}
	
	public float GetPercent()
	{
		float accumTime = 0.0F;
		// Sums the durations and holds of earlier strips. It then adds either the current strip's
		// full duration plus the hold timer, or the strip's own elapsed time if it has not
		// finished, and divides by totalDuration.
		for (int i = 0; i < currentFilmStrip; i++)
		{
			accumTime += filmStripDurations[i];
			accumTime += filmStripPauseAtEnd[i];
		}
		
		if (filmStrips[currentFilmStrip].GetFinished())
		{
			accumTime += filmStripDurations[currentFilmStrip];
			accumTime += currentTime;
		}
		else
		{
			accumTime += filmStrips[currentFilmStrip].GetCurrentTime();
		}
		
		Debug.Log("FilmStripMultiple accumTime: " + accumTime + ", totalDuration: " + totalDuration);
		
		return (accumTime / totalDuration);
	}
	
	private Rect drawRect = new Rect(10,10,10,10);
	
	private int numFilmStrips = 0;

	private FilmStrip[] filmStrips;
	private float[] filmStripDurations;
	private float[] filmStripPauseAtEnd;
	
	private int currentFilmStrip = 0;
	private bool playing;
	private bool loop; 
	private float lastTime;
	private float currentTime;
	private float totalDuration;
	
	private bool backgroundRender = false;
	private float lastPercent;
}
