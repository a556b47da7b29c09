/*
 * Unity component that polls StatusAlert every frame while a session has started, ignoring session
 * pause. When the status changes to -4, it may show a one-time modal heart-rate error dialog with
 * advice text. Showing the dialog pauses a connected session. Once any button is chosen, Update
 * sets a user flag so the dialog is not offered again, and resumes the session. OnGUI creates a
 * style lazily and reruns Layout on screen resize to size the open dialog to the screen. A single
 * instance lives on a persistent GameObject, created on demand by Instance or adopted in Awake.
 */
using TeldeTix.Biofeedback.Extensions;
using System;
using UnityEngine;
using TeldeTix;

/** Displays a popup window that alerts the user if an error has occured and explains
 *  what went wrong and what to do to fix it. The error is pulled from StatusAlert.cs.
 *
 *  This class is a singleton.
	*  This class is passive and used to pull error information from the current context.
 */
public class StatusMessage : MonoBehaviour
{
    protected enum MessageState
    {
        Normal,
        Disappearing,
        Appearing,
        Hidden
    }

    protected enum HeartRateErrorMessageMode
    {
        NonBlockingShownMultipleTimes,
        BlockingShownOnce
    }

    protected Rect messageRect = new Rect(0f, 0f, 0f, 0f);
    protected TeldeTix.UnityEngine.GUIStyle messageStyle;
    protected MessageState messageState = MessageState.Hidden;
    protected float messageSlidingSpeedPercent;
    protected float messageVisibilityPercent;

    protected const float messageSlidingAccelerationPercent = 1.1f;
    protected const float messageWidthPercent = 0.35f;
    protected const bool animated = false;
    protected const HeartRateErrorMessageMode heartRateErrorMessageMode = HeartRateErrorMessageMode.BlockingShownOnce;

    protected bool needsLayout = true;
    protected int lastScreenWidth;
    protected int lastScreenHeight;

    /// <summary>
    /// The last status seen, so Update reacts only to changes. It starts at the OK values, 1 and
    /// empty.
    /// </summary>
    protected int lastStatus = 1;
    protected string lastStatusDescription = string.Empty;

    /// <summary>
    /// Non-null only while the heart-rate dialog is open; while set, it also blocks a second
    /// dialog.
    /// </summary>
    protected GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> statusAlert;

    protected StatusMessage() {

    }

    private void OnGUI()
    {
        // Lower GUI.depth draws on top, so this GUI sits above scripts left at the default depth
        // of 0.
        GUI.depth = -5;

        if (messageStyle == null)
        {
            messageStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.box);
            messageStyle.wordWrap = true;
            messageStyle.normal.textColor = Color.white;
            messageStyle.alignment = TextAnchor.MiddleCenter;
            messageStyle.font = Calc.DefaultFontProvider.GetFont(16);
        }

        // Screen size is compared on every GUI call, and any change forces Layout.
        if (lastScreenWidth != Screen.width ||
            lastScreenHeight != Screen.height)
        {
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
            needsLayout = true;
        }

        if (needsLayout)
        {
            Layout();
            needsLayout = false;
        }
    }

    private void Update()
    {
        if (StatusAlert.GetSessionStarted()) {
            // Session pause is ignored because the dialog itself pauses the session, and that
            // pause must not register as a new status.
            int status = StatusAlert.GetStatus(StatusAlert.StatusIgnoreFlags.IgnoreSession);
            string statusDescription = StatusAlert.GetStatusString(StatusAlert.StatusIgnoreFlags.IgnoreSession);
            if (status != lastStatus ||
                statusDescription != lastStatusDescription)
            {
                // Show a "hands warming up" warning if HRV channel has really bad heart rate signal. 
                // This can suggest they need to warm their hands. 
                if (status == -4)
                {
                    // The description is stored only in this -4 branch.
                    lastStatusDescription = statusDescription;

                    needsLayout = true;

                    TeldeTix.FeedbackChannelHandleSet set = SVClient.instance.LoadedFeedbackChannelSet;
                    if (set != null) {
                        // Only these class names of the primary feedback channel lead to the
                        // dialog.
                        if (set.PrimaryFeedbackChannelHandle.ClassName == "HRV" ||
                            set.PrimaryFeedbackChannelHandle.ClassName == "HRVRaw" ||
                            set.PrimaryFeedbackChannelHandle.ClassName == "HRHFOverOther" ||
                            set.PrimaryFeedbackChannelHandle.ClassName == "HRVAutoRanged" ||
                            set.PrimaryFeedbackChannelHandle.ClassName == "HRAverageAuto" ||
                            set.PrimaryFeedbackChannelHandle.ClassName == "HRAverage" ||
                            set.PrimaryFeedbackChannelHandle.ClassName == "HRRangeAuto" ||
                            set.PrimaryFeedbackChannelHandle.ClassName == "HRRange")
                        {
                            // The user flag is set to 1 once the dialog is answered, so the dialog
                            // is offered at most once per user.
                            if (SVClient.instance.CoachSuggestionsEnabled &&
                                !SVClient.instance.mAdvancedGraphing &&
                                ActiveUser.instance.GetUserFlag("FirstHeartRateErrorAlert") <= 0)
                            {
								bool showAlert = true;
							    // Within the Coach section, the dialog appears only on the
							    // SpoonBending page.
							    if (Nav.instance.GetCurrentSection() == Nav.Section.Coach &&
                                    Nav.instance.GetCurrentCoachSection() != PageNav.Page.SpoonBending) {
								    showAlert = false;
							    }

							    if (showAlert && this.statusAlert == null) {
	                                string anim = string.Empty;
	                                // The session is paused only while connected. Ear-sensor
	                                // advice is used when a device named "HMD" or "HM" exists;
	                                // otherwise, including when not connected, finger advice is
	                                // used.
	                                if (SVClient.instance && SVClient.instance.IsConnected())
	                                {
	                                    SVClient.instance.SVSessionPause();
	                                    if (SVClient.instance.DeviceExists("HMD") ||
	                                        SVClient.instance.DeviceExists("HM"))
	                                    {
	                                        anim = "Make sure you are not wearing any jewlery or earphones that touch the emWave Adapter, " +
	                                               "and are not moving your head too much. If this does not help, close and re-open this program. " +
	                                               "If you continue to have errors place the sensor on your finger instead of your ear.";
	                                    }
	                                }
	                                if (anim == string.Empty)
									{
										anim = "Rest your hand on your lap or a table and keep your fingers relaxed and " +
										       "still to avoid heart rate errors. If you get this error while your fingers are " +
										       "not moving you may need to warm your hands.";
									}

									// The returned result is kept so that Update can poll its
									// Value on later frames.
									this.statusAlert = GUIUtilities.Instance.MessageBox(
                                        string.Empty,
                                        "Error measuring heart rate. Heart rate errors are shown in the heart rate line graph when the line graph turns red. " +
                                            anim,
                                        DialogWindow.Type.OK,
                                        GUIUtilities.DialogWindowModalityClass.Normal,
                                        false);
	                            }
                            }
                        }
                    }
                }

                // lastStatus is updated on every change, so a status that stays at -4 does not
                // show the dialog again.
                lastStatus = status;
            }

        }
        else
        {
            // Resetting while no session runs lets the first -4 in a new session count as a
            // change.
            lastStatus = 1;
            lastStatusDescription = string.Empty;

            messageState = MessageState.Hidden;
            messageVisibilityPercent = 0;
        }

        if (statusAlert != null)
        {
            // Unknown means no button has been chosen yet; this check runs every frame, even
            // without a session.
            if (statusAlert.Value != DialogWindow.ButtonType.Unknown)
            {
                ActiveUser.instance.SetUserFlag("FirstHeartRateErrorAlert", 1);
                statusAlert = null;
                if (SVClient.instance && SVClient.instance.IsConnected())
                {
                    SVClient.instance.SVSessionResume();
                }
            }
        }
    }

    protected void Layout() {
        if (statusAlert != null) {
            // The dialog's parent rect is the whole screen at its last recorded size.
            statusAlert.ParentRect = new Rect(0f, 0f, lastScreenWidth, lastScreenHeight);
        }
    }

    /// <summary>
    /// Sets full visibility at once and marks the state Appearing; MoveMessageUp does the reverse
    /// with Disappearing and zero.
    /// </summary>
    protected void MoveMessageDown()
    {
        messageVisibilityPercent = 1f;
        CurrentMessageState = MessageState.Appearing;
    }

    protected void MoveMessageUp()
    {
        CurrentMessageState = MessageState.Disappearing;
        messageVisibilityPercent = 0f;
    }

    private static StatusMessage instance;
    /**
     * Get an instance of StatusMessage. If it doesn't exist, create a new one.
     * This function should always be called before trying to access any member variables.
     *
     * @returns The instance of StatusMessage
     */
    public static StatusMessage Instance
    {
        get
        {
            if (instanceObject == null)
            {
                GameObject singleton = new GameObject("StatusMessage Instance");
                GameObject.DontDestroyOnLoad(singleton);
                // AddComponent runs Awake immediately, and Awake registers this object while
                // instanceObject is still null.
                instance = singleton.AddComponent(typeof(StatusMessage)) as StatusMessage;
                instanceObject = singleton;
            }

            return instance;
        }
    }

    private static GameObject instanceObject;

    private void Awake()
    {
        if (instanceObject == null)
        {
            instanceObject = this.gameObject;
            GameObject.DontDestroyOnLoad(instanceObject);
            instance = this;
        }
        else
        {
            Debug.Log("Destroying duplicated StatusMessage object");
            // Destroy(this) removes only the duplicate component; its GameObject stays.
            GameObject.Destroy(this);
        }
    }

    protected MessageState CurrentMessageState {
        get {
            return this.messageState;
        }
        set {
            this.messageState = value;
        }
    }

}
