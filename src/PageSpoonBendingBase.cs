/*
 * Runs a timed spoon bending test in which a spoon animation plays at a speed set by a live ranged
 * property, HRV unless a subclass changes it. InitPage sets the test length, creates a Timer host
 * object and prepares an intro dialog. LayoutPage shows that dialog, and PassOnGUIPage calls
 * RunTest once OK is clicked. RunTest starts the server session and recording, shows and plays the
 * spoon, and starts the timer. PassUpdate sets the animation speed each frame and ends the test
 * when the timer runs out or the animation stops, then calls the virtual OnTestComplete.
 */
using System;
using UnityEngine;

public class PageSpoonBendingBase : PageBase
{
    private GraphLayoutImpl layout;


    /// <summary>
    /// Set by StaticActivateSpoon and true only when the last lookup found a Spoon object with an
    /// Animation. Being static, it and the animation are shared by every page of this class and its
    /// subclasses.
    /// </summary>
    public static bool foundSpoon;
    private static GameObject spoonObject;
    private static Animation spoonAnimation;

    /// <summary>
    /// Test length in seconds, recomputed in InitPage; for example, a TIME_SCALE of 2 would give 30
    /// seconds here, or 45 when coherence is in use.
    /// </summary>
    protected float spoonTestTime = 60f / SVClient.TIME_SCALE;
    /// <summary>
    /// True from RunTest until an end condition in PassUpdate fires; it gates the end checks, the
    /// timer pause logic in Enabled and what CleanupPage undoes.
    /// </summary>
    protected bool spoonTestExecuting;

    protected bool initialized;
    private GameObject go;
    protected Timer timer;

    protected ServerData.LinkProperty animationSpeedModifier = ServerData.LinkProperty.HRV;
    /// <summary>
    /// When true, PassUpdate uses one minus the property, so a low reading plays the spoon faster.
    /// </summary>
    protected bool isAnimationSpeedModifierReversed;

    protected DialogWindow initDlg;

    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        graphLayout.LayoutAll();

        if (ActiveUser.instance.IsUsingCoherence())
        {
            spoonTestTime = 90f / SVClient.TIME_SCALE;
        }
        else
        {
            spoonTestTime = 60f / SVClient.TIME_SCALE;
        }

        layout = graphLayout;

        // A new host object carrying the Timer component is made on each InitPage call; RunTest
        // and PassUpdate rely on timer being set here.
        go = new GameObject("Timer");
        go.AddComponent<Timer>();
        timer = go.GetComponent<Timer>();

        textBoxText = "Smooth your heart rate changes to bend the spoon.\n\nRelax into your chair and think of something positive, or that you appreciate, to smoothe your heart rate.\n\nGenerate as many positive feelings as you can.\n\nBreathe gently and try to combine a natural, relaxed breathing with pursed lip, abdominal and paced breathing.\n\nBend the spoon by smoothing your heart rate above 50%.\n\nRemember to relax and enjoy yourself while bending the spoon.";

        layout.DrawMainBackground = false;

        // Creating the dialog here makes LayoutPage show it; RunTest clears it, so a subclass that
        // calls RunTest during init skips the dialog.
        initDlg = new DialogWindow();

        initialized = true;
    }

    /// <summary>
    /// Activates the folder first because GameObject.Find only returns active objects, so the
    /// children below it could not be found otherwise. If the folder is missing nothing changes and
    /// foundSpoon keeps its previous value.
    /// </summary>
    public static void StaticActivateSpoon(bool activate)
    {
        Debug.Log("StaticActivateSpoon");

        GameObject foldner = GameObject.Find("Spoon Folder");
        if (foldner)
        {
            foldner.SetActiveRecursively(true);

            GameObject go1 = GameObject.Find("SpoonVisibility");
            // Reset before each lookup so a spoon that is no longer present is not reported as
            // found.
            foundSpoon = false;

            spoonObject = GameObject.Find("Spoon");
            if (spoonObject != null)
            {
                spoonAnimation = spoonObject.GetComponent<Animation>();
                if (spoonAnimation != null)
                {
                    foundSpoon = true;
                }
            }

            if (foundSpoon)
            {
                if (activate)
                {
                    Debug.Log("Showing and Playing Spoon Animation");

                    go1.SetActiveRecursively(activate);
                    // Rewinding before Play restarts the bend from its first frame on each run.
                    spoonAnimation.Rewind();
                    spoonAnimation.Play();
                }
                else
                {
                    Debug.Log("Hiding Spoon");

                    // Stopped before hiding, which also leaves isPlaying false for the checks in
                    // PassUpdate.
                    spoonAnimation.Stop();
                    go1.SetActiveRecursively(activate);
                }
            }
            else
            {
                // Without an animation, only the visibility object is toggled, and only when it
                // exists.
                if (go1)
                {
                    go1.SetActiveRecursively(activate);
                }
            }
        }
    }

    public override void LayoutPage()
    {
        titleText = "Spoon bending test";
        MainText = "";

        if (initDlg != null)
        {
            // The dialog covers the screen minus a 20 pixel margin on every side, so a 1280 by 720
            // screen gives 1240 by 680 at (20, 20); it is rebuilt on each layout pass until
            // RunTest clears initDlg.
            initDlg.Init(new Rect(20, 20, Screen.width - 40, Screen.height - 40), "Spoon bending test", textBoxText, true, DialogWindow.Type.OK);
            initDlg.Build();
            initDlg.ShowWindow(true);
        }
    }

    protected void RunTest()
    {
        // Clearing the dialog stops both LayoutPage and PassOnGUIPage from using it again, so one
        // OK click starts one run.
        initDlg = null;

        spoonTestExecuting = true;

        // The server session starts only with a connected client; recording, the spoon and the
        // timer start regardless.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSetSessionType(SVClient.SessionType.SpoonBending, "");
            SVClient.instance.SVSessionStart();
        }

        ActiveUser.instance.SetRecordingSpoonBending(spoonTestExecuting);
        StaticActivateSpoon(true);

        timer.Init(spoonTestTime);
        timer.Go();
    }

    public override void PassOnGUIPage()
    {
        if (initDlg != null && initDlg.GUIWindow() == DialogWindow.ButtonType.OK)
        {
            RunTest();
        }
    }

    protected virtual void OnTestComplete()
    {
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVAwardBonus("Spoon Bending", 100);
        }
    }

    public override void PassUpdate()
    {
        if (foundSpoon)
        {
            if (Enabled)
            {
                float speed = ServerData.GetRangedProp(animationSpeedModifier);

                if (isAnimationSpeedModifierReversed)
                {
                    speed = Mathf.Clamp01(1f - speed);
                }

                // Readings up to 0.15 give speed 0 and 1.0 gives 1, so 0.575 gives (0.575 - 0.15)
                // / 0.85 = 0.5; when reversed, a reading of 0.3 first becomes 0.7 and then about
                // 0.65.
                speed = Mathf.Clamp01((speed - 0.15f) / (1.0f - 0.15f));

                foreach (AnimationState state in spoonAnimation)
                {
                    state.speed = speed;
                }
            }
            else
            {
                // A disabled page freezes the spoon by zeroing every state's speed instead of
                // stopping the animation.
                foreach (AnimationState state in spoonAnimation)
                {
                    state.speed = 0;
                }
            }
        }

        if (spoonTestExecuting)
        {
            if (GraphLayoutImpl.instance != null)
            {
                GraphLayoutImpl.instance.SetSessionTimeRemain(timer.GetSecondsRemain());
            }

            if (timer.IsFinished())
            {
                spoonTestExecuting = false;

                StaticActivateSpoon(false);

                ActiveUser.instance.SetRecordingSpoonBending(false);

                OnTestComplete();
            }

            // This second end condition covers an animation that stops before the timer runs out;
            // it shows 0 seconds remaining and leaves the spoon visible. Testing
            // spoonTestExecuting again keeps OnTestComplete to one call, because the timer path
            // above hides the spoon and so stops the animation.
            if (spoonTestExecuting && spoonAnimation != null && !spoonAnimation.isPlaying)
            {
                if (GraphLayoutImpl.instance != null)
                {
                    GraphLayoutImpl.instance.SetSessionTimeRemain(0f);
                }

                spoonTestExecuting = false;

                ActiveUser.instance.SetRecordingSpoonBending(false);
                OnTestComplete();
            }
        }
    }

    public override void CleanupPage()
    {
        base.CleanupPage();

        if (initialized)
        {
            // Recording and the server session are ended here only when the page is left mid-test.
            if (spoonTestExecuting)
            {
                ActiveUser.instance.SetRecordingSpoonBending(false);
            }

            if (SVClient.instance != null && SVClient.instance.IsConnected() && spoonTestExecuting)
            {
                SVClient.instance.SVSessionStop();
            }

            layout.DrawMainBackground = true;

            StaticActivateSpoon(false);
        }
    }

    /// <summary>
    /// Pauses the timer while the page is disabled during a running test and resumes it when the
    /// page is enabled again, so disabled time is not counted; setting the same value twice does
    /// nothing.
    /// </summary>
    public override bool Enabled
    {
        get { return base.Enabled; }
        set
        {
            bool oldEnabled = base.Enabled;
            base.Enabled = value;

            if (Enabled != oldEnabled && spoonTestExecuting && !timer.IsFinished())
            {
                if (!Enabled)
                {
                    timer.Pause();
                }
                else
                {
                    timer.Resume();
                }
            }
        }
    }
}
