using System;
using UnityEngine;
using TeldeTix;
using TeldeTix.Session;
using TeldeTix.Biofeedback.Extensions;

/// <summary>
/// Shows a one-time heart rate error dialog during a recorded HRV-type session and holds a
/// programmatic session pause while it is open.
/// </summary>
public sealed class MovementErrorAlert
:   Singleton<MovementErrorAlert>
{

    	/// <summary>
    	/// Triggered when the dialog is shown.
    	/// </summary>
    	public static event Action Shown;

    	/// <summary>
    	/// Triggered when the dialog is hidden.
    	/// </summary>
    	public static event Action Hidden;


    	private PrintingOptionsDialogTemplate dialogWindow;
    	private ISessionPauseHandle sessionPauseHandle;

    private void Update()
    {
        CheckMovementError();
    }

    /// <summary>
    /// Runs every frame; all gates must pass before showing, and an online error or license status
    /// takes priority over an already shown dialog.
    /// </summary>
    private void CheckMovementError()
    {
        //if dialog is shown and we are currently in an online error or license status the movement error is to be hidden.
        if ( dialogWindow != null && dialogWindow.IsShown )
        {
            if ( StatusAlert.HasAliveOnlineError() || StatusAlert.HasLicenseStatus( ) )
            {
                Hide();
            }

            return; //if we are already showing, no need to run the rest of this code.
        }

        //if session has not started, or has begun hiding but we are siting connected in license or Online error state. Should not show
        //the movement err dialog
        if ( StatusAlert.GetSessionStarted( ) == false
          || StatusAlert.HasAliveOnlineError() == true
          || StatusAlert.HasLicenseStatus( ) == true )
        {
            return;
        }

        //check for HRV Min to Max Error
        if ( StatusAlert.GetStatus( StatusAlert.StatusIgnoreFlags.IgnoreSession ) != -4 )
            return;


        //
        //check to see we have feedback connection
        //
        if ( SVClient.instance == null || SVClient.instance.IsConnected( ) == false || SVClient.instance.IsSessionRecording == false )
            return;

        //if the suggestions are enabled
        if ( SVClient.instance.CoachSuggestionsEnabled == false || SVClient.instance.mAdvancedGraphing == true )
            return;

        //Its only shown for the very first time a user has this error 
        if ( ActiveUser.instance.GetUserFlag( "FirstHeartRateErrorAlert" ) > 0)
            return;

        var loadedFeedbackChannelSet = SVClient.instance.LoadedFeedbackChannelSet;
        if ( loadedFeedbackChannelSet == null )
            return;

        //is the channel an HRV channel
        if ( loadedFeedbackChannelSet.PrimaryFeedbackChannelHandle.ClassName != "HRV"
          && loadedFeedbackChannelSet.PrimaryFeedbackChannelHandle.ClassName != "HRVRaw"
          && loadedFeedbackChannelSet.PrimaryFeedbackChannelHandle.ClassName != "HRHFOverOther"
          && loadedFeedbackChannelSet.PrimaryFeedbackChannelHandle.ClassName != "HRVAutoRanged"
          && loadedFeedbackChannelSet.PrimaryFeedbackChannelHandle.ClassName != "HRAverageAuto"
          && loadedFeedbackChannelSet.PrimaryFeedbackChannelHandle.ClassName != "HRAverage"
          && loadedFeedbackChannelSet.PrimaryFeedbackChannelHandle.ClassName != "HRRangeAuto"
          && loadedFeedbackChannelSet.PrimaryFeedbackChannelHandle.ClassName != "HRRange" )
            return;

        Show();
    }

    private void OnGUI()
    {
        // Depth 99 sits behind GUI drawn with lower depth values.
        GUI.depth = 99;
        if ( dialogWindow != null )
        {
            dialogWindow.Render( );
        }
    }

    private void OnDisable()
    {
        // Releases the session pause so a disabled component never leaves the session paused.
        Hide();
    }


    /// <summary>
    /// Gets or sets whether this component is enabled.
    /// </summary>
    public static bool Enabled
    {
        get
        {
            if ( IsAlive == false )
            {
                return false;
            }

            return Instance.enabled;

        }

        // Setting false on a dead singleton is skipped so it is not created just to be disabled;
        // setting true may create it.
        set
        {
            if ( IsAlive == true || value == true )
            {
                Instance.enabled = value;
            }
        }
    }

    /// <summary>
    /// Shows the dialog.
    /// </summary>
    private void Show()
    {

        //
        // Initialize dialog content if necessary
        //
        if ( dialogWindow == null )
        {
            dialogWindow = new PrintingOptionsDialogTemplate();
            dialogWindow.MessageFontSize = 16;
            dialogWindow.ButtonFontMaxSize = 16;
            dialogWindow.ContentAspectRatio = 1.33333337f;
            dialogWindow.ContentMinScreenWidthPercent = 0.44f;
            dialogWindow.TitleFontSize = 14;

            dialogWindow.AddButtonSpacer( );
            dialogWindow.AddButton( "OK",
                new Action( () =>
                    {
                        ActiveUser.instance.SetUserFlag( "FirstHeartRateErrorAlert", 1 );
                        Hide();
                    } ) );
            dialogWindow.AddButtonSpacer( );

            string additionalString = string.Empty;
            if ( SVClient.instance != null && SVClient.instance.IsConnected() == true )
            {
                // The handle is kept until Hide closes it, so repeated Show calls never acquire a
                // second pause.
                if ( sessionPauseHandle == null )
                {
                    sessionPauseHandle = SVClient.instance.AcquireCurrentSessionPauseHandle( SessionPauseType.Programmatic );
                }

                // Either device name selects the ear sensor wording; otherwise the hand sensor
                // wording is used.
                var headMountedDeviceExists = SVClient.instance.DeviceExists( "HMD" ) || SVClient.instance.DeviceExists( "HM" );
                if ( headMountedDeviceExists == true )
                {
                    additionalString = "Make sure you are not wearing any jewlery or earphones that touch the emWave Adapter, and are not moving your head too much. If this does not help, close and re-open this program. If you continue to have errors place the sensor on your finger instead of your ear.";
                }
            }
            if (additionalString.Length == 0)
                additionalString = "Rest your hand on your lap or a table and keep your fingers relaxed and still to avoid heart rate errors. If you get this error while your fingers are not moving you may need to warm your hands.";
            dialogWindow.Message = "Error measuring heart rate. Heart rate errors are shown in the heart rate line graph when the line graph turns red. " + additionalString;
         }
         else if ( SVClient.instance != null && SVClient.instance.IsConnected() == true && sessionPauseHandle == null )
         {
             sessionPauseHandle = SVClient.instance.AcquireCurrentSessionPauseHandle( SessionPauseType.Programmatic );
         }

         dialogWindow.Show();

         if ( Shown != null )
         {
             Shown( );
         }
	}

    /// <summary>
    /// Gets the message that is currrently displayed in the movement error alert. Empty string is returned
    /// if the movement error alert is not shown.
    /// </summary>
    public static string Message
    {
        get
        {
            if ( IsAlive == false )
            {
                return "";
            }

            var instance = Instance;
            if ( instance.dialogWindow != null && instance.dialogWindow.IsShown )
            {
                return instance.dialogWindow.Message;
            }
            else
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Hides the dialog.
    /// </summary>
    private void Hide()
    {
        // The pause is closed before the dialog is dropped, and the dialog is set to null so the
        // next Show rebuilds its content.
        if ( sessionPauseHandle != null )
        {
            sessionPauseHandle.Close();
            sessionPauseHandle = null;
        }

        if ( dialogWindow != null )
        {
            dialogWindow.Hide();
            dialogWindow = null;
        }

        if ( Hidden != null )
        {
            Hidden( );
        }
    }

    /// <summary>
    /// Gets whether the movement error alert is shown.
    /// </summary>
    public static bool IsShown
    {
        get
        {
            if ( IsAlive == false )
            {
                return false;
            }

            var instance = Instance;
            return instance.dialogWindow != null && instance.dialogWindow.IsShown;
        }
    }
}
