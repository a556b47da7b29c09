/*
 * Page that selects one fixed user automatically instead of offering a choice. On init it waits
 * briefly for the server's user list, adds the fixed user if that user is missing, then selects it
 * and requests its data. Once the user is chosen and the server reports the user's data as
 * received, the update or the GUI pass (whichever sees it first) clears the session review,
 * applies default settings and opens the main menu. The defaults are: coach marked complete,
 * breaths-per-minute on, coach suggestions off and standard difficulty. Layout puts a caption in
 * the left bar that names the connected sensor type.
 */
using System.Collections.Generic;
using TeldeTix.Biofeedback.Extensions;
using UnityEngine;
using ProjectConfig = TeldeTix.Project.Config;

public class MMPageZALRIRAChooseUser : MMPageBase
{
    // Page attributes
    float backgroundPercentX = 0.8f;
    /// <summary>
    /// Fractions of mainContentRect that the background image covers, passed to Calc.SizeRectInRect
    /// in LayoutPage.
    /// </summary>
    float backgroundPercentY = 0.9f;

    
    /// <summary>
    /// The single name this page always selects; it is added to the server's user list when absent.
    /// </summary>
    const string userName = "Performance Edge User";

    List<string> userList = new List<string>();

    // Windows
    DialogWindow statusDialog = new DialogWindow();
    DialogWindow questionDlg = new DialogWindow();

    // Page layout components.
    Rect backgroundImageRect;
    Texture backgroundImage;

    /// <summary>
    /// Set once UserNameClicked has sent the selection. The page moves on only when this is true
    /// and the user's data has arrived.
    /// </summary>
    bool userChoosed;
    #region Event handlers

    /// <summary>
    /// One-shot callback for the status dialog, called with the first non-Unknown button result and
    /// then cleared.
    /// </summary>
    System.Action<DialogWindow.ButtonType> statusDialogAction;
    #endregion  // Event handlers

    public override void InitPage(MainMenuNav.MMPage page)
    {
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            // The loop spins on the calling thread until the reply flag is set or 2 real-time
            // seconds pass. Timing out is not treated as an error, and the page goes on with
            // whatever list is available.
            const float timeout = 2;
            float time = Time.realtimeSinceStartup + timeout;
            while (!SVClient.instance.GetUserListReturned())
            {
                if (Time.realtimeSinceStartup > time) break;
            }
        }

        backgroundImage = TeldeTix.Resources.Load<Texture>("gui/MainMenu/UserBackground");

        ChooseDefaultZALRIRAUser();
    }

    public void ChooseDefaultZALRIRAUser()
    {
        this.userList.Clear();
        this.userList.AddRange(SVClient.instance.GUIGetUserList());

        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            // Contains is an exact, case-sensitive string match. After adding the user, the same
            // 2-second wait runs for the list reply before the name is selected.
            if (!this.userList.Contains(userName))
            {
                Debug.Log("Add user: Performance Edge User");
                SVClient.instance.SVAddUser(userName, "");
                const float timeout = 2;
                float time = Time.realtimeSinceStartup + timeout;
                while (!SVClient.instance.GetUserListReturned())
                {
                    if (Time.realtimeSinceStartup > time) break;
                }
            }
        }
        // Runs even without a connection, so the active user still gets the name locally; the
        // server calls inside are skipped in that case.
        UserNameClicked(userName);
    }
    public override void LayoutPage()
    {
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            if (SVClient.instance.DeviceExists("WD"))
            {
                // The two-sets caption needs the HRV feedback class to exist, to be active and to
                // have more than one channel. Any other case with the WD device present gives the
                // single-set caption.
                var c = SVClient.instance.FindFeedbackClass("HRV");
                var twoSetsOfMiriZaFeedbackClass = false;
                if (c != null && SVClient.instance.IsFeedbackClassActive(c.Name))
                {
                    if (c != null)
                    {
                        if (c.ChannelCount > 1)
                        {
                            twoSetsOfMiriZaFeedbackClass = true;
                        }
                    }
                }

                if (twoSetsOfMiriZaFeedbackClass)
                {
                    MainMenuLayout.instance.SetLeftBarCaption("TWO SETS OF MIRIZA FINGER SENSORS CONNECTED.");
                }
                else
                {
                    MainMenuLayout.instance.SetLeftBarCaption("MiriZa finger sensors connected.");
                }
            }
            else if (SVClient.instance.DeviceExists("HMD") || SVClient.instance.DeviceExists("HM"))
            {
                // HMD and HM are checked only when WD is absent. With none of the three devices
                // present, the caption is left unchanged.
                MainMenuLayout.instance.SetLeftBarCaption("HeartMath emWave sensor connected.");
            }
        }

        string greeting = "Welcome to the " + ProjectConfig.Current.DetailedProductName + ".";
        MainMenuLayout.instance.SetLeftBarLabel(greeting);

        // Sized at 80% by 90% of mainContentRect, centred, with a (0, 20) offset.
        this.backgroundImageRect = Calc.SizeRectInRect(mainContentRect, backgroundPercentX, backgroundPercentY, Calc.Align.CenterCenter, new Vector2(0, 20), 1.2f, true);
    }

    public override void PassOnGUIPage()
    {
        // Same exit test as PassUpdate. Whichever pass sees the data first clears the review,
        // applies the defaults and opens the main menu.
        if (userChoosed && SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.IsUserDataReceived())
        {
            Debug.Log("received data. Go to next.");
            SessionReview.Clear();
			ApplyDefaultSettings();
            MainMenuNav.instance.Open(MainMenuNav.MMPage.MainMenu);
        }
        // GUIWindow runs on every pass to draw the dialog, and the stored action fires only when
        // it returns a real button.
        DialogWindow.ButtonType status = statusDialog.GUIWindow();
        if (statusDialogAction != null)
        {
            if (status != DialogWindow.ButtonType.Unknown)
            {
                statusDialogAction(status);
                statusDialogAction = null;
            }
        }
		
        GUI.DrawTexture(this.backgroundImageRect, this.backgroundImage);
    }

    public override void PassUpdate()
    {
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            // The return value is ignored; the call is made on every frame while connected.
            SVClient.instance.GetRunMode();
        }

        if (userChoosed && SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.IsUserDataReceived())
        {
            SessionReview.Clear();
            ApplyDefaultSettings();
            Debug.Log("opening main menu");
            MainMenuNav.instance.Open(MainMenuNav.MMPage.MainMenu);
        }

        // Rebuilt on every frame while shown, so it follows changes to mainContentRect.
        if (statusDialog.IsShown())
        {
            statusDialog.ReInit(mainContentRect);
            statusDialog.Build();
        }
    }

    private void UserNameClicked(string name)
    {
        Debug.Log("Set user: " + name);
        ActiveUser.instance.Reset();
        ActiveUser.instance.Name = name;

        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            // Selection and data request are sent only when connected. IsUserDataReceived later
            // decides when the page can leave.
            SVClient.instance.SVSetUser(name);
            SVClient.instance.SVRequestUserData(name);
        }

        SVClient.instance.coachEndReturned = false;

        SVClient.instance.coachPageReturned = false;
        SVClient.instance.coachPageReturned = false;
        userChoosed = true;
    }

    public override bool Enabled
    {
        get
        {
            return base.Enabled;
        }
        set
        {
            // The dialogs' alert flags are touched only when the enabled state really changes, and
            // they then follow the new value.
            bool last = base.Enabled;
            base.Enabled = value;
            if (base.Enabled != last)
            {
                statusDialog.IsStatusAlert = base.Enabled;
                questionDlg.IsStatusAlert = base.Enabled;
            }
        }
    }
    public override void CleanupPage()
    {
        base.CleanupPage();
        MainMenuLayout.instance.SetLeftBarCaption("");
    }

    /// <summary>
    /// Each setting is written only when it differs, so the coach-completed message reaches the
    /// server only when the user had not already completed it.
    /// </summary>
    void ApplyDefaultSettings()
    {
        if (!ActiveUser.instance.IsCompletedCoach())
        {
            ActiveUser.instance.SetCompletedCoach(true);
            SVClient.instance.SVSendCoachCompleted();
        }

        if (!ActiveUser.instance.IsBreathsPerMinute)
        {
            ActiveUser.instance.IsBreathsPerMinute = true;
        }

        if (SVClient.instance != null)
        {
            if (SVClient.instance.CoachSuggestionsEnabled)
            {
                SVClient.instance.CoachSuggestionsEnabled = false;
            }
        }

        // Default to standard mode - 6BPM.
        MMHPIComponentFactory.MMHPIVerticalNavBar.DifficultyIndex = (int) MMHPIComponentFactory.MMHPIVerticalNavBar.DifficultyEnum.Standard;
        // The DifficultyIndex setter pushes the level only when the index changes. This line also
        // covers the case where the index was already Standard and the setter did nothing.
        ActiveUser.instance.CurrentDifficultyLevel = (ActiveUser.DifficultyLevel)MMHPIComponentFactory.MMHPIVerticalNavBar.DifficultyIndex;
        // Passes 6 to GetBPMIfNeeded, matching the standard-mode default above; the second
        // argument asks for the change to be logged.
        SVClient.instance.SetBreathTime(ActiveUser.instance.GetBPMIfNeeded(6), true /*log*/);
    }
}
