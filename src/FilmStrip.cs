/*
 * Plays a numbered image sequence as a timed animation drawn with immediate-mode GUI. Init loads
 * textures named by folder, base name and a zero-padded frame number, and fits the start..end
 * range to the requested duration. Play, Pause, Stop and SetTime control a time value. Render or
 * BackgroundRender advance that time by wall-clock deltas on each call and map it to a frame
 * index. RenderPercent, RenderCurrentFrame and RenderLastFrame draw a chosen frame without
 * touching time. Init must run before any draw call.
 */
using UnityEngine;

public class FilmStrip
{	
	public void Init(string textureFolder, string baseFileName, int numberOfDigits, int startFrame, int endFrame, float _frameRate, float _duration, bool _loop)
	{
		Free();
		
		this.frameRate = _frameRate;
		duration = _duration;
		loop = _loop;
		
		// need to adjust frameRate to accommodate for startFrame/endFrame
		// that is startFrame..endFrame should fit the duration as well...
		int numTotalFrames = endFrame - startFrame + 1;
		float potentialDuration = (float)(numTotalFrames) / this.frameRate;
		float frameIncrement = 1.0F;
		// Example: frames 0..99 at 25 fps give 100 frames and a potentialDuration of 4 s. With a
		// duration of 8 the rate drops to 12.5 so all 100 frames span 8 s. With a duration of 2,
		// frameIncrement becomes 2 and only every second source frame is kept.
		if (duration > potentialDuration)
		{
			this.frameRate = (float)(numTotalFrames) / duration;
			Debug.Log("Filmstrip adjusting frameRate to: " + this.frameRate);
		}
		else
		{
			if (duration < potentialDuration)
			{
				frameIncrement = potentialDuration / duration;
			}
		}

		// Counts the frames that the stepped load loop below will visit, using the same start and
		// increment so the array size matches. In the duration-2 example the counter visits 0, 2,
		// … 98, so numFrames is 50.
		numFrames = 0;
		float frameCounter = (float)startFrame;
		while (frameCounter <= endFrame)
		{
			numFrames++;
			frameCounter += frameIncrement;
		}
		
		frames = new Texture[numFrames];
	
		// Load in frames starting at startFrame
		int counter = 0;
		string baseImage = textureFolder + "/" + baseFileName;
		
		// Builds a custom numeric format with numberOfDigits zeros, so 3 digits gives "{0:000}"
		// and frame 7 becomes "007" after the folder and base name.
		string format = "{0:";
		for (int j = 0; j < numberOfDigits; j++)
		{
			format += "0";	
		}
		format += "}";
		
		float frameCounterInt = (float)startFrame;
		while (frameCounterInt <= endFrame)
		{
			// Rounds the fractional counter to the nearest whole frame number, because a
			// non-integer increment leaves the counter between source frames.
			int frame = Mathf.FloorToInt(frameCounterInt + 0.5F);
			string frameName = baseImage + string.Format(format, frame);
			
			frames[counter] = TeldeTix.Resources.Load<Texture>(frameName);
			if (frames[counter] == null)
			{
				Debug.LogError("Filmstrip missing file: " + frameName);
				numFrames = counter - 1;
				return;
			}
			
			counter++;
			// Stops after numFrames loads, so floating-point drift in the counter cannot write
			// past the array sized above.
			if (counter >= numFrames)
			{
				break;
			}

			frameCounterInt += frameIncrement;
		}
	
		lastTime = 0.0F;
		currentTime = 0.0F;
		currentFrame = 0;
	}
	
	public void Free()
	{
		currentFrame = 0;
		currentTime = 0.0F;
		playing = false;
		numFrames = 0;
		frames = null;
	}
	
	public void Play()
	{
		// At time zero lastTime is cleared, so the next Render only records the clock and adds no
		// delta. When resuming, lastTime is set to now so time spent paused is not added.
		if ((float)currentTime == 0.0F)
		{
			lastTime = 0.0f;
		}
		else
		{
			lastTime = Time.time;
		}
		playing = true;
	}
	
	
	public void PlayFromStart()
	{
		Stop();
		Play();

	}
	
	public void Pause()
	{
		playing = false;
	}
	
	public void Stop()
	{
		playing = false;
		currentTime = 0.0F;
		currentFrame = 0;
	}
	
    public void SetTime(float theTime)
    {
        currentTime = theTime;
    }

	public void Update()
	{
		
	}


	public void SetRect(Rect theRect)
	{
		drawRect = theRect;
	}
	
	
	public void Render()
	{
		if (numFrames > 0)
		{
			// Time advances only while playing and once a previous clock reading exists. lastTime
			// is refreshed on every call, so paused intervals never accumulate.
			if (lastTime != 0.0F && playing)
			{
				currentTime += (Time.time-lastTime);
			}
			lastTime = Time.time;
			
			if (currentTime > duration && loop)
			{
				currentTime = 0.0F;
			}
			
			// The frame index is elapsed time times the rate, clamped to the last frame; for
			// example 1.3 s at 12.5 fps gives frame 16. Without loop, time keeps growing past
			// duration and the last frame stays on screen.
			currentFrame = Mathf.FloorToInt(currentTime * frameRate);
			
			if (currentFrame > (numFrames-1))
			{
				currentFrame = (numFrames-1);
			}
			GUI.DrawTexture(drawRect, frames[currentFrame]);
		}
	}
    public void BackgroundRender()
    {
        if (numFrames > 0)
        {
            if (lastTime != 0.0F && playing)
            {
                currentTime += (Time.time - lastTime);
            }
            lastTime = Time.time;

            if (currentTime > duration && loop)
            {
                currentTime = 0.0F;
            }

            currentFrame = Mathf.FloorToInt(currentTime * frameRate);

            if (currentFrame > (numFrames - 1))
            {
                currentFrame = (numFrames - 1);
            }
            // Advances time exactly as Render does, but draws into a zero-size rect.
            GUI.DrawTexture(new Rect(0, 0, 0, 0), frames[currentFrame]);
        }
    }
    public void RenderPercent(float percent)
	{
		// Maps 0..1 onto the frame range after clamping: with 50 frames, 0.5 gives floor(49 * 0.5)
		// = 24.
		currentFrame = Mathf.FloorToInt((numFrames-1) * Mathf.Clamp01(percent));
		GUI.DrawTexture(drawRect,frames[currentFrame]);
	}
	
	public void RenderCurrentFrame()
	{
		GUI.DrawTexture(drawRect,frames[currentFrame]);
	}
	
	public void RenderLastFrame()
	{
		GUI.DrawTexture(drawRect,frames[numFrames-1]);
	}
	
	public bool GetFinished()
	{
		if (currentTime >= duration)
		{
			return true;
		}
		return false;
	}
	
	public float GetCurrentTime()
	{
		return currentTime;
	}
	
	private int currentFrame = 0;
	private int numFrames = 0;
	private Texture[] frames;
	private float frameRate;
	private float duration;
	private bool loop;
	private float lastTime;
	private float currentTime;
	private bool playing;
	private Rect drawRect = new Rect(0,0,100,100);
	
}
