/*
 * Runs the spoon bending test with no timer or dialog. InitPage starts the session, recording and
 * spoon animation at once, and the test ends when the animation stops playing. PassUpdate sets the
 * spoon speed from the HRV property each frame. On completion it hides the spoon, stops recording
 * and reports a completed level to a connected server client. Its static spoon fields are separate
 * from those of the timed base page, though both look up the same scene objects.
 */
using UnityEngine;

public class PageSpoonBendingStandalone : PageBase
{
    /// <summary>
    /// Set by StaticActivateSpoon in InitPage before the first update; if no Spoon Folder is found
    /// it keeps its previous value (false on first use), and the test then ends on the first
    /// update.
    /// </summary>
    protected static bool foundSpoon;
    protected static Animation spoonAnimation;

    protected bool spoonTestExecuting;

    protected bool initialized;
    protected GraphLayoutImpl graphLayout;

    public override void InitPage(GraphLayoutImpl _graphLayout, PageNav.InitBy initBy)
    {
        graphLayout = _graphLayout;

        graphLayout.DrawMainBackground = false;

        spoonTestExecuting = true;

        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSetSessionType(SVClient.SessionType.SpoonBending, "");
            SVClient.instance.SVSessionStart();
        }

        ActiveUser.instance.SetRecordingSpoonBending(spoonTestExecuting);
        StaticActivateSpoon(true);

        initialized = true;
    }

    /// <summary>
    /// Activates the folder so GameObject.Find can reach its children, then either plays the spoon
    /// from the start or stops and hides it.
    /// </summary>
    public static void StaticActivateSpoon(bool activate)
    {
        Debug.Log("StaticActivateSpoon");

        GameObject foldner = GameObject.Find("Spoon Folder");
        if (foldner)
        {
            foldner.SetActiveRecursively(true);

            GameObject go1 = GameObject.Find("SpoonVisibility");
            foundSpoon = false;

            GameObject spoonObject = GameObject.Find("Spoon");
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
                    spoonAnimation.Rewind();
                    spoonAnimation.Play();
                }
                else
                {
                    Debug.Log("Hiding Spoon");

                    spoonAnimation.Stop();
                    go1.SetActiveRecursively(activate);
                }
            }
            else
            {
                go1.SetActiveRecursively(activate);
            }
        }
    }

    public override void PassUpdate()
    {
        if (foundSpoon)
        {
            if (Enabled)
            {
                float speed = ServerData.GetRangedProp(ServerData.LinkProperty.HRV);
                // Readings at or below 0.15 stop the spoon and 1.0 plays it at full speed; a
                // reading of 0.5 gives about 0.41.
                speed = Mathf.Clamp01((speed - 0.15f) / (1.0f - 0.15f));

                foreach (AnimationState state in spoonAnimation)
                {
                    state.speed = speed;
                }
            }
            else
            {
                foreach (AnimationState state in spoonAnimation)
                {
                    state.speed = 0;
                }
            }
        }

        // A missing spoon or animation is treated as a finished animation, so the test still ends.
        if (spoonTestExecuting && (!foundSpoon || spoonAnimation == null || !spoonAnimation.isPlaying))
        {
            // Cleared first so the completion steps run once per page visit.
            spoonTestExecuting = false;

            StaticActivateSpoon(false);
            ActiveUser.instance.SetRecordingSpoonBending(false);

            if (SVClient.instance != null && SVClient.instance.IsConnected())
            {
                SVClient.instance.SVCompleteSingleLevel();
            }
        }
    }

    /// <summary>
    /// Going back is refused, and the user's server-direction flag is cleared as a side effect.
    /// </summary>
    public override bool NavPrev()
    {
        //opt out
        ActiveUser.instance.SetDirectedByServer(false);
        return false;
    }

    public override void CleanupPage()
    {
        base.CleanupPage();

        if (initialized)
        {
            // Recording is switched off here whether or not the test already ended.
            graphLayout.DrawMainBackground = true;
            
            StaticActivateSpoon(false);
            ActiveUser.instance.SetRecordingSpoonBending(false);
        }
    }

    public override void PassOnGUIPage()
    {
    }

    public override void LayoutPage()
    {
    }
}
