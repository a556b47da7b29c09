using UnityEngine;
using TeldeTix;
//
// Animates and paces the Breathing Demo.
//
public class BreathingDemo
{
  // instance
  public static BreathingDemo instance;

  //
  // Breathing demo total breath time in seconds.
  //
  float breathTime;

  //
  // Breathing demo inspiration (inhalation) time in seconds.
  //
  float inTime;

  //
  // Breathing demo inspiration holding time in seconds.
  //
  float holdInTime;

  //
  // Breathing demo expiration (exhalation) time in seconds.
  //
  float outTime;

  //
  // Breathing demo expiration holding time in seconds.
  //
  float holdOutTime;

  // initialized
  private bool init;
  public bool IsInit()
  {
    return init;
  }

  //
  // Breathing Animation controller.
  // This is a hybrid animation that consists of a series of filmstrip animations. Filmstrips are now deprecated.
  //
  FilmStripMultiple anim = new FilmStripMultiple();

  float outInRatio = 1.5f; // Out / In inhalation to exhalation ratio. 1.5 as relative to 1.

  float holdInPercent = 0.1f; // Percent of breath to hold inspiration, must be < 0.2

  float holdOutPercent = 0.1f; // Percent of breath to hold expiration, must be < 0.2

  // animation rectangle. default.
  Rect animRect = new Rect(10, 10, 433, 343);

  // width and height of original animation. For resizing. default.
  private float originalWidth = 433f, originalHeight = 343f;

  //
  // Private constructor, use Instance()
  //
  private BreathingDemo()
  {
    Debug.Log("BreathingDemo() ctor");
  }

  //
  // Causes first use to trigger its ctor.
  //
  public static BreathingDemo Instance()
  {
    if (instance == null)
      instance = new BreathingDemo();

    return instance;
  }

  //
  // Initializes this instance of the breathing demo with a passed breathing time.
  //
  public void Init(float secondsPerBreath)
  {
    // Re-initialising with the same breath time only resyncs the pacer, so the animation is not
    // restarted mid-breath.
    if (!init || secondsPerBreath != breathTime)
    {
      init = true;
      // Two strips: index 0 is inhale plus hold-in, index 1 is exhale plus hold-out, matching
      // CalculateBreathTimes.
      anim.Init(2, true); // For more animation types add to this, Num anims, must be >=2

      // SetSecondsPerBreath is skipped as a no-op when the time is unchanged, which is why the
      // first Init still needs the init flag.
      SetSecondsPerBreath(secondsPerBreath);
  
      SetRect(animRect);
      anim.Play();
      Debug.Log("BreathingDemo.Init(" + secondsPerBreath + ")");
    }
    else
    {
      SyncPacer();
    }
  }

  //
  // Pause the Breathing Demo.
  //
  public void Pause()
  {
    anim.Pause();
  }

  //
  // Resume the Breathing Demo. Syncs the Pacer.
  //
  public void Play()
  {
    anim.Play();
    SyncPacer();
  }

  //
  // Sets the new GUIRect for the BreathingDemo. 
  //
  public void SetRect(Rect theRect)
  {
    animRect = theRect;
    anim.SetRect(animRect);
  }

  //
  // AnimRect 
  // Accesses the instance's animRect. Setting it behaves like SetRect().
  // returns: animRect, the Rect currently set to be the Rect for the BreathingDemo Animation.
  //
  public Rect AnimRect
  {
    get 
    {
      return animRect;
    }
    set 
    {
      animRect = value;
      anim.SetRect(animRect);
    }
  }

  //
  // This method sizes the Breathing ball's Rect into a bordering Rect, inRect. To maintain consistency, the width of the animRect is then deduced from its height.
  // Continually sizing animRect in aspect ratio on GUI.matrix changes avoids drift of animation center. Define inRect in Pixels.
  //
  public void SizeInRect(Rect inRect, float percentWidth, float percentHeight)
  {
    // With the default 433x343 the ratio is about 1.262.
    float ratio = originalWidth/originalHeight; // get the ratio between original width and height. Will be used to maintain aspect ratio despite layoutchanges.

    float maxHeight = originalHeight * FontProvider.LayoutVerticalRatio;
    float maxWidth = maxHeight * ratio;

    Rect inBallRect = Calc.SizeRectInRect(inRect, percentWidth, percentHeight, Calc.Align.CenterCenter, Vector2.zero, ratio);
    // The ball is capped at its original pixel size scaled by the vertical layout ratio, so large
    // screens do not stretch it.
    if (inBallRect.height > maxHeight || inBallRect.width > maxWidth)
    {
      inBallRect.height = maxHeight;
      inBallRect.width = maxWidth;
      // The returned rect is discarded here; horizontal centring is applied explicitly below and y
      // stays from SizeRectInRect.
      Calc.AlignRectInRect(inBallRect, inRect, Calc.Align.CenterCenter, Vector2.zero);
    }

    inBallRect.x = inRect.x + ((inRect.width - inBallRect.width) / 2);

    SetRect(inBallRect);
  }

  //
  // Get the proportions for the Breathing Demo as width/height or horizontal units to vertical units, to be multiplied with a vertical measurement expressed in % to obtain a correctly proportioned horizontal measurement.
  //
  public float GetOriginalProportions()
  {
    return originalWidth / originalHeight; 
  }

  public void Render()
  {
    if (init)
    {
      // In Regular mode the local animation is the clock and pushes its phase to the device;
      // otherwise (including when no behaviour is known, treated as Adaptive) the device's pacer
      // value drives the ball.
      if ((SVClient.instance.CurrentBehaviour ?? BreathPacerBehaviour.Adaptive) == BreathPacerBehaviour.Regular)
      {
        // Syncing only on wrap keeps device writes to once per breath instead of every frame.
        if (anim.Render()) // returns true if animation wrapped, in which case, it synces the pacer
        {
          SyncPacer();
        }
      }
      else
      {
        RenderSyncToPacer(ServerData.GetRangedProp(ServerData.LinkProperty.BREATH_PACER));
      }
    }
  }

  public void SetBackgroundRender(bool bg)
  {
    anim.SetBackgroundRender(bg);
  }

  //
  // Sets the breath progress directly instead of using the 'Play()' timer... 
  // This leaves the Animation unpaused, but renders exactly to breath%.
  //
  public void RenderSyncToPacer(float pacer)
  {
    anim.RenderPercent(pacer);
  }

  //
  // Sets seconds per breath, adjusting in and out times.
  //
  public void SetSecondsPerBreath(float secondsPerBreath)
  {
    if (breathTime != secondsPerBreath)
    {
      breathTime = secondsPerBreath;
      CalculateBreathTimes();
    }
    else
    {
      SyncPacer();
    }
  }

  //
  // Syncs the Breathing Demo to the Pacer. Called every Play() at first iteration, and when a breath wraps. 
  //
  public void SyncPacer()
  {
    // Only Regular mode writes the breath percent; in Adaptive mode the device owns the pacer and is
    // never overwritten.
    if (SVClient.instance != null && SVClient.instance.IsConnected()) // sets the adaptive pacer target on connect from banner connect, Set target every time a breath cycle is complete
    {
      if ((SVClient.instance.CurrentBehaviour ?? BreathPacerBehaviour.Adaptive) == BreathPacerBehaviour.Regular)
      {
        SVClient.instance.SVSetBreathPercent(anim.GetPercent());
      }
    }
  }

  //
  // If the breath has changed or ratio, update animations to reflect.
  //
  public void CalculateBreathTimes()
  {
    // Example with 10 s: holds are 1 s each, leaving 8 s; out = 8 x 1.5 / 2.5 = 4.8 s, in = 3.2 s.
    holdInTime = holdInPercent * breathTime;
    holdOutTime = holdOutPercent * breathTime;

    // The hold percents must total under 1, or the in and out times turn zero or negative.
    float breathHoldTotalTime = breathTime- holdInTime - holdOutTime;
    outTime = (breathHoldTotalTime * outInRatio) / (outInRatio + 1f);
    inTime = breathHoldTotalTime - outTime;

    anim.SetFilmStrip(0, "filmstrips/Breathing", "b", 4, 1, 50, 15f, inTime);
    anim.SetFilmStripPauseAtEnd(0, holdInTime);

    anim.SetFilmStrip(1, "filmstrips/Breathing", "b", 4, 100, 150, 15f, outTime);
    anim.SetFilmStripPauseAtEnd(1, holdOutTime);

    // Stop then Play restarts from the start of inhale, so the new timings apply to a whole breath
    // before the pacer is synced.
    anim.Stop();
    anim.Play();

    SyncPacer();
  }
}
