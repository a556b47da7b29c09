/*
 * Drives the user sign-in page of the main menu. It lists the users the server reports, lets one
 * be picked to log in, and runs the new, rename, delete, import and export flows as modes held in
 * the section field. InitPage builds the buttons and loads the stored list, LayoutPage computes
 * every rectangle for the current mode, PassOnGUIPage draws and handles clicks, and PassUpdate
 * polls the server for user data, import lists, suggestions and upgrade messages. OpenSection
 * switches modes and rebuilds the list. The static waitingForUserData flag links a login request
 * to the later routing done in OnUserSelectedOnServer.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using TeldeTix;
using Project = TeldeTix.Project;
using TeldeTix.UnityEngine;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;


public class MMPageChooseUser : MMPageBase
{
    public MMPageChooseUser() : base()
    {
    }
    #region Public Members

    /// <summary>
    /// Copied from MainMenuNav.instance each time InitPage runs, so it mirrors that setting rather
    /// than being set on this page.
    /// </summary>
    public bool userThumbnails;
    
    #endregion
    #region Internal enums

    /// <summary>
    /// Bit flags that restrict a side button. A button with both bits needs the clinical version
    /// and must not be in review mode; UpdateUserButtonsStates tests each bit separately.
    /// </summary>
    [System.Flags]
    private enum UserButtonFlags
    {
        None                       = 0,
        RequiresClinicalVersion    = 1 << 0,
        NoReviewMode               = 1 << 1,
        All                        = RequiresClinicalVersion | NoReviewMode
    }

    /// <summary>
    /// Each value is also the index of its button in the userButton array, and Count sizes that
    /// array, so new values must go before Count.
    /// </summary>
    public enum UserButtonEnum
    {
        NewUser,
        RenameUser,
        ImportUser,
        ExportUser,
        Quit,
        RemoveUser,
        Count
    };

    /// <summary>
    /// Buttons missing from this map, such as Quit, get no version or run-mode restriction; they
    /// are limited only by the section's AllowedButtons list.
    /// </summary>
    private static readonly Dictionary<UserButtonEnum, UserButtonFlags> userButtonFlags = new Dictionary<UserButtonEnum, UserButtonFlags>
    {
        { UserButtonEnum.ImportUser, UserButtonFlags.All },
        { UserButtonEnum.ExportUser, UserButtonFlags.NoReviewMode },
        { UserButtonEnum.NewUser, UserButtonFlags.NoReviewMode },
        { UserButtonEnum.RemoveUser, UserButtonFlags.NoReviewMode },
        { UserButtonEnum.RenameUser, UserButtonFlags.NoReviewMode },
    };

    /// <summary>
    /// The mode the page is in. The same click on a user name means login, delete, import, export
    /// or rename depending on this value, and sectionDataMap gives each mode its buttons and
    /// optional cancel strip.
    /// </summary>
    public enum Section
    {
        NewUser,
        ChooseUser,
        RemoveUser,
        ImportUser,
        ExportUser,
        ChooseUserToRename,
        RenameUser
    };

    #endregion
    #region Private Members
    
    /// <summary>
    /// Current mode; change it through OpenSection so the dropdown, version number, list contents
    /// and layout flag are updated together.
    /// </summary>
    private Section             section;
    /// <summary>
    /// One button per visible user name, rebuilt by OnUserListChanged and set to null while
    /// entering the import mode until the import list arrives.
    /// </summary>
    private RollButton[]        users;
    /// <summary>
    /// Parallel to users: entry i is the raw name passed to UserNameClicked, while the button
    /// caption may be reordered by RTLSupport.FixTextDirection for display.
    /// </summary>
    private string[]            userNames;
    private RollButton[]        userButton;
    private Rect                scrollRect;
    private Rect                scrollContentRect;
    private Rect                backgroundImageRect;
    private Texture             backgroundImage;
    /// <summary>
    /// Height added to the background above the list for the cancel strip, computed as the
    /// side-button height plus the margin between the background and list edges.
    /// </summary>
    private float               removeSectionHeight;
    private RollButton          cancelRemoveUserButton;
    private Rect                removeUserTextRect;
    private Rect                addUserRect;
    private Rect                addUserTextRect;
    private RollButton          addUserOKButton;
    private RollButton          addUserCancelButton;
    private Rect                addUserTextInputRect;
    /// <summary>
    /// Reset to false on each layout of the name-entry modes so that the next OnGUI pass gives the
    /// text field keyboard focus once.
    /// </summary>
    private bool                inputHasFocus;
    private GUIStyle            searchBoxBackgroundLabelStyle;
    private GUIStyle            searchBoxTextStyle;
    private Rect                searchBoxRect;
    private Rect                searchBoxTextFieldRect;
    private Rect                searchBoxMagnifierImageRect;
    private Texture             searchBoxMagnifierImage;
    private RollButton          searchBoxClearButton;

    private float               backgroundPercentX = 0.8f;
    private float               backgroundPercentY = 0.9f;

    private Vector2             scrollPosition = new Vector2(0.0f, 0.0f);
    private float               scrollPercentBackgroundX = 0.9f;
    private float               scrollPercentBackgroundY = 0.9f;

    private float               userButtonPercentX = 0.15f;
    private float               userButtonRatio = 2.5f;
    private float               userButtonSpacing = 2.0f;

    private int                 numUserNameButtonsPerPage = 8;
    private float               userNameButtonSpacing = 4.0f;

    private GUIStyle            removeUserTextStyle = new GUIStyle();

    private GUIStyle            addUserTextStyle = new GUIStyle();
    private GUIStyle            addUserTextInputStyle = new GUIStyle();
    /// <summary>
    /// Text typed into the name field; prefilled with the old name when renaming and cleared after
    /// OK is pressed.
    /// </summary>
    private string              addUserTextInput = "";
    private RTLSupport.TextControl addUserTextField = RTLSupport.TextControl.CreateTextField("AddUserInput");
    private RTLSupport.TextControl searchBox = RTLSupport.TextControl.CreateTextField("SearchBox");
    /// <summary>
    /// Search text typed by the user; compared case-insensitively and trimmed in OnUserListChanged.
    /// </summary>
    private string              userListFilter = string.Empty;

    /// <summary>
    /// Names last read from the server through GUIGetUserList; used for the empty-list check, the
    /// import conflict check and the user limit, regardless of any filter.
    /// </summary>
    private List<string>        userList = new List<string>();
    private DialogWindow        statusDialog = new DialogWindow();
    
    /// <summary>
    /// Reused for both steps of the delete confirmation; re-initialised with new text before each
    /// step.
    /// </summary>
    private DialogWindow        questionDlg = new DialogWindow();
    private string              userToRemove = "";
    /// <summary>
    /// When true, OnUserListChanged shows usersAvailableForImport instead of userList;
    /// GetStoredServerUserList sets it back to false.
    /// </summary>
    private bool                filterUserListToImport;
    private DialogWindowUtils.MessageBox firstTimePioneerAlert;
    private System.Action<DialogWindow.ButtonType> statusDialogAction;
    /// <summary>
    /// Set when a status dialog is opened and cleared on the next OnGUI pass.
    /// </summary>
    private bool suggestionReceived;
    
    /// <summary>
    /// Name held while a yes/no overwrite prompt for import or export is open, so the answer can be
    /// applied to it in PassUpdate.
    /// </summary>
    private string              userNameCausingConflict = string.Empty;
    
    /// <summary>
    /// Delete confirmation state: 0 means no prompt, 1 means the first question is showing, 2 means
    /// the repeated warning is showing and a second yes removes the user.
    /// </summary>
    private int                 removingUser = 0;
    
    /// <summary>
    /// Handles of open message boxes; each is kept so it can be closed once the related server
    /// operation finishes, and null means none is showing.
    /// </summary>
    private GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> exportInProgressAlert;
    private GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> importInProgressAlert;
    private GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> retrievingExportedUsersListAlert;
    private GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> userAlreadyExistsAlert;
    private GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> userAlreadyExportedAlert;
    private GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> retrievingUserListAlert;
    private GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> databaseUpgradeInProgressAlert;
    
    /// <summary>
    /// Set by ImportUser so that the next OpenSection into a non-import mode asks the server for a
    /// fresh user list once.
    /// </summary>
    private bool                reloadUserListFromServer;
    /// <summary>
    /// Names that can be imported; null means not yet fetched or invalidated, which makes
    /// PassUpdate request them again.
    /// </summary>
    private string[]            usersAvailableForImport;
    /// <summary>
    /// Set when the iFeel device is present and no user is selected yet; consumed after login to
    /// hand the last Bluetooth port to the connection dialog.
    /// </summary>
    private bool                sendLastConnectedBluetoothPort;

    /// <summary>
    /// Last screen size seen by PassUpdate, used to resize the database upgrade alert when the
    /// window size changes.
    /// </summary>
    private int lastScreenWidth;
    private int lastScreenHeight;
    /// <summary>
    /// Original name of the user being renamed, chosen in ChooseUserToRename and used as the old
    /// name in SVClient.RenameUser.
    /// </summary>
    private string userToRename;
    #endregion

    /// <summary>
    /// Prepares the page each time it is opened: logs out any current user unless a login is
    /// already pending, waits briefly for the server's user list, loads styles and textures,
    /// creates the side buttons, and subscribes to font and device-connection events that
    /// CleanupPage removes again.
    /// </summary>
    public override void InitPage(MainMenuNav.MMPage page)
    {
        this.section = Section.ChooseUser;

        if (SVClient.instance != null)
        {
            // Skipping logout while waitingForUserData is set keeps a login that survives page
            // re-creation from being cancelled.
            if (!waitingForUserData)
            {
                SVClient.instance.LogoutUser(); // Make sure we're not logged in already.
            }
            
            if (SVClient.instance.IsConnected())
            {
                // elapsedTime holds a deadline two seconds ahead; the loop polls
                // GetUserListReturned in real time and gives up at the deadline, continuing with
                // whatever list is stored.
                float seconds = 2.0f;
                float elapsedTime = UnityEngine.Time.realtimeSinceStartup + seconds;
                while (!SVClient.instance.GetUserListReturned())
                {
                    if (UnityEngine.Time.realtimeSinceStartup > elapsedTime)
                    {
                        break;
                    }
                }
            }
        }

        userThumbnails = MainMenuNav.instance.userThumbnails;

        backgroundImage = TeldeTix.Resources.Load<Texture>("gui/MainMenu/UserBackground");
        removeUserTextStyle.font                = Calc.DefaultFontProvider.GetFont(14);
        removeUserTextStyle.normal.textColor    = new Color(1.0f, 1.0f, 1.0f, 1.0f);
        removeUserTextStyle.clipping            = TextClipping.Overflow;
        removeUserTextStyle.alignment           = TextAnchor.LowerLeft;

        addUserTextStyle.font = Calc.DefaultFontProvider.GetFont(14);
        addUserTextStyle.normal.textColor = new Color(0.0f, 0.0f, 0.0f, 1.0f);
        addUserTextStyle.clipping = TextClipping.Overflow;
        addUserTextStyle.alignment = TextAnchor.MiddleLeft;

        searchBoxMagnifierImage = TeldeTix.Resources.Load<Texture>("gui/MainMenu/magnifying-glass");
        searchBoxClearButton = new RollButton(RollButton.Type.Default, "");
        searchBoxClearButton.SetImages("gui/MainMenu/symbol-x", "gui/MainMenu/symbol-x", false);

        // Indexed by UserButtonEnum; every slot below Count must be filled here because LayoutPage
        // and PassOnGUIPage read each entry.
        userButton = new RollButton[(int)UserButtonEnum.Count]; // NewUser, RenameUser, ImportUser, ExportUser, Quit, RemoveUser

        userButton[(int)UserButtonEnum.NewUser]         = new RollButton(RollButton.Type.DefaultSmall, "new user");
        userButton[(int)UserButtonEnum.RenameUser]      = new RollButton(RollButton.Type.DefaultSmall, "rename user");
        userButton[(int)UserButtonEnum.Quit]            = new RollButton(RollButton.Type.DefaultSmall, "quit");
        userButton[(int)UserButtonEnum.RemoveUser]      = new RollButton(RollButton.Type.DefaultSmall, "delete user");
        userButton[(int)UserButtonEnum.ImportUser]      = new RollButton(RollButton.Type.DefaultSmall, "import user");
        userButton[(int)UserButtonEnum.ExportUser]      = new RollButton(RollButton.Type.DefaultSmall, "export user");

        cancelRemoveUserButton = new RollButton(RollButton.Type.DefaultSmall, "cancel");
        
        addUserOKButton = new RollButton(RollButton.Type.DefaultSmall, "ok");
        addUserCancelButton = new RollButton(RollButton.Type.DefaultSmall, "cancel");
        
        // Sized to mainContentRect at this point; UserNameClicked re-initialises it with the
        // chosen name before it is shown.
        questionDlg.Init(mainContentRect, "Are you sure?", "Are you sure you want to delete this user?", true, DialogWindow.Type.YesNo);
        questionDlg.Build();

        // Clearing the cached import names makes PassUpdate fetch them again for this visit to the
        // page.
        this.usersAvailableForImport = null;
        GetStoredServerUserList();

        // Both subscriptions are removed in CleanupPage; opening the page again without cleanup
        // would add a second handler.
        Calc.DefaultFontProvider.FontSchemeChanged += OnFontSchemeChanged;
        if (SVClient.instance != null)
        {
            SVClient.instance.GenericDevice.ConnectionStringChanged += OnDeviceConnectionStringChangedDelegate;
        }
    }

    /// <summary>
    /// Reloads userList from the client's cached server list and leaves the import view, then
    /// rebuilds the buttons.
    /// </summary>
    public void GetStoredServerUserList()
    {
        this.filterUserListToImport = false;
        userList.Clear();
        userList.AddRange(SVClient.instance.GUIGetUserList());
        OnUserListChanged();
    }

    /// <summary>
    /// Rebuilds the user buttons from either the stored list or the import list, filtered by the
    /// search text, and asks for a new layout. Example: with filter " An " the test string becomes
    /// "an", so "Dana" and "Andrew" stay and "Bob" is dropped.
    /// </summary>
    private void OnUserListChanged()
    {
        var filter = this.userListFilter.ToLower().Trim();
        // The import list is used only while the import mode is active; otherwise a copy of
        // userList is filtered.
        var unfilteredUserList = this.filterUserListToImport ? usersAvailableForImport : userList.ToArray();
        var filteredUserList = string.IsNullOrEmpty(filter) ? unfilteredUserList : unfilteredUserList.Where(name => name.ToLower().Contains(filter)).ToArray();

        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            // The emptiness test uses the unfiltered userList, so a filter matching nothing still
            // shows an empty list instead of opening the new-user form.
            if (userList.Count < 1)
            {
                // automatically open New User
                if (this.section != Section.NewUser)
                {
                    // With no users on a connected server the page opens the new-user form
                    // directly; the existing button arrays are left unchanged in that case.
                    OpenSection(Section.NewUser);
                }
            }
            else
            {
                // create user buttons
                users = new RollButton[filteredUserList.Length];

                userNames = new string[filteredUserList.Length]; // used to create user when clicked
                for (int i = 0; i < users.Length; ++i)
                {
                    userNames[i] = filteredUserList[i];
                    users[i] = new RollButton(RollButton.Type.UserName, RTLSupport.FixTextDirection(filteredUserList[i]));
                }
            }
        }
        else
        {
            // create dummy users
            users = new RollButton[20];
            userNames = new string[20];
            for (int i = 0; i < users.Length; ++i)
            {
                userNames[i] = "Test " + i;

                users[i] = new RollButton(RollButton.Type.UserName, userNames[i]);
            }
        }

        // move things into their proper places
        guiNeedsLayout = true;
    }

    /// <summary>
    /// Empties the search text and rebuilds the list so every user is visible again.
    /// </summary>
    private void ClearUserListFilter()
    {
        this.userListFilter = string.Empty;
        OnUserListChanged();
    }

    /// <summary>
    /// Recomputes the whole page for the current mode: sets the left-bar caption from the connected
    /// device, the help label, and then the rectangles of the background, side buttons, cancel
    /// strip or name form, search box and user list, in that order, because each step narrows
    /// scrollRect for the next.
    /// </summary>
    public override void LayoutPage()
    {
        SVClient.RunMode runMode = SVClient.RunMode.Normal;

        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            runMode = SVClient.instance.GetRunMode();

            // Device checks run in a fixed order and the first name found decides the caption, so
            // a setup with several devices shows only the first match.
            if (SVClient.instance.DeviceExists("WD"))
            {
                var hrvFeedback = SVClient.instance.FindFeedbackClass("HRV");

                bool wdDevices = false;
                // More than one HRV channel while that feedback class is active is taken to mean
                // two sensor sets, which selects the alternate caption.
                if ((hrvFeedback != null) && SVClient.instance.IsFeedbackClassActive(hrvFeedback.Name) && (hrvFeedback.ChannelCount > 1))
                {
                    wdDevices = true;
                }

                if (wdDevices)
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
                MainMenuLayout.instance.SetLeftBarCaption("HeartMath emWave sensor connected.");
            }
            else if (SVClient.instance.DeviceExists("GP8"))
            {
                string deviceString = "GP8 ";
                IDevice device = SVClient.instance.FindDevice("GP8");
                // A non-empty connection string on this device switches the caption from "GP8 " to
                // "GP8+ ".
                if ((device != null) && (!string.IsNullOrEmpty(device.ConnectionString)))
                {
                    deviceString = "GP8+ ";
                }
                deviceString += "connected.";
                MainMenuLayout.instance.SetLeftBarCaption(deviceString);
            }
            else if (SVClient.instance.DeviceExists("IFEEL"))
            {
                MainMenuLayout.instance.SetLeftBarCaption("iFeel Sensor connected.");
            }
            else if (SVClient.instance.DeviceExists("BioSignals"))
            {
                IDevice device = SVClient.instance.FindDevice("BioSignals");
                var hrvFeedback = SVClient.instance.FindFeedbackClass("HRV");

                bool wdDevices = false;
                if ((hrvFeedback != null) && SVClient.instance.IsFeedbackClassActive(hrvFeedback.Name) && (hrvFeedback.ChannelCount > 1))
                {
                    wdDevices = true;
                }

                if (wdDevices)
                {
                    MainMenuLayout.instance.SetLeftBarCaption("MULTIPLE BIOSIGNALS HS DEVICES CONNECTED.");
                }
                else
                {
                    string deviceString = "";
                    if (device != null)
                    {
                        deviceString = device.UserFriendlyName;
                    }
                    // The name reported by the device wins; the fixed fallback gains a "+" when
                    // either the Respiration or the Temp feedback class is available.
                    if (string.IsNullOrEmpty(deviceString))                
                    {
                        deviceString = "BioSignals HS";
                        if (SVClient.instance.FeedbackClassAvailable("Respiration") || SVClient.instance.FeedbackClassAvailable("Temp"))
                        {
                            deviceString += "+";
                        }
                    }
                    deviceString += " connected";
                    string extended = null;
                    // The connection string, when present, is shown on a second line in
                    // parentheses; otherwise the caption just ends with a period.
                    if (device != null)
                    {
                        var connectionString = device.ConnectionString;
                        if (!string.IsNullOrEmpty(connectionString))
                        {
                            extended = deviceString + "\n(" + connectionString + ")";
                        }
                    }

                    if (extended == null)
                    {
                        extended = deviceString + ".";
                    }
                    MainMenuLayout.instance.SetLeftBarCaption(extended);
                }
            }
            else
            {
                // With no recognised device, review mode blanks the caption and other modes name
                // the generic device.
                if (SVClient.instance.GetRunMode() == SVClient.RunMode.Review)
                {
                    MainMenuLayout.instance.SetLeftBarCaption("");
                }
                else
                {
                    MainMenuLayout.instance.SetLeftBarCaption(SVClient.instance.GenericDevice.UserFriendlyName + " connected.");
                }
            }
        }

        string label = "Choose your name from the list";
        // Review mode gets a shorter help text that does not mention the new-user tab or the
        // mains-frequency hint.
        if (runMode != SVClient.RunMode.Review)
        {
            label += " or click the New User tab if you're signing in for the first time.";

            if (SVClient.instance.DeviceExists("GP8") && section == Section.ChooseUser)
            {
                label += "\n\nFor accurate ECG and EMG measurements please choose the electrical frequency in your country. \n\nFor the U.S. choose 60Hz. For most other countries choose 50Hz.";
            }
        }
        else
        {
            label += ".";
        }

        // On the first-user form outside a pending login the help text is replaced by a welcome
        // line naming the product.
        if (!waitingForUserData && section == Section.NewUser)
        {
            label = "Welcome to the " + Project.Config.Current.DetailedProductName + ".";
        }

        MainMenuLayout.instance.SetLeftBarLabel(label);

        if (section == Section.ChooseUser)
        {
            MainMenuLayout.instance.EnableDropdownList(true);
        }
        else
        {
            MainMenuLayout.instance.EnableDropdownList(false);
        }

        MainMenuLayout.instance.VersionNumberShown = (section == Section.ChooseUser);

        // Only the user-list mode with no user selected yet arms the Bluetooth port hand-over and
        // loads the saved ignored-sensor-errors option.
        if (SVClient.instance != null && SVClient.instance.DeviceExists("IFEEL"))
        {
            if (section == Section.ChooseUser)
            {
                if (ActiveUser.instance != null && !ActiveUser.instance.GetIsUserSelected())
                {
                    sendLastConnectedBluetoothPort = true;
                    DeviceOptions.LoadSavedOption(new IFeelOptions(false), IFeelOptions.Options.IgnoredSensorErrors.ToString());
                }
            }
        }
        MainMenuLayout.instance.LargeFontsOptionEnabled = (section == Section.ChooseUser);

        // Rebuilt on every layout from the current skin, so the name field picks up font and skin
        // changes.
        addUserTextInputStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.textField);
        addUserTextInputStyle.font = Calc.DefaultFontProvider.GetFont(16);
        addUserTextInputStyle.normal.textColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
        addUserTextInputStyle.clipping = TextClipping.Clip;
        addUserTextInputStyle.alignment = TextAnchor.MiddleLeft;

        // The search box styles are built only once, on the first layout, since searchBoxTextStyle
        // stays non-null afterwards.
        if (searchBoxTextStyle == null)
        {
            searchBoxBackgroundLabelStyle = new GUIStyle(GUI.skin.textField);
            searchBoxBackgroundLabelStyle.normal.background = TeldeTix.Resources.Load<Texture2D>("gui/ColorSchemes/HighContrast/textField");
            // Every state shares the normal background so the box does not change look on hover,
            // focus or press.
            searchBoxBackgroundLabelStyle.focused.background = searchBoxBackgroundLabelStyle.normal.background;
            searchBoxBackgroundLabelStyle.active.background = searchBoxBackgroundLabelStyle.normal.background;
            searchBoxBackgroundLabelStyle.onActive.background = searchBoxBackgroundLabelStyle.normal.background;
            searchBoxBackgroundLabelStyle.onFocused.background = searchBoxBackgroundLabelStyle.normal.background;
            searchBoxBackgroundLabelStyle.onHover.background = searchBoxBackgroundLabelStyle.normal.background;
            searchBoxBackgroundLabelStyle.hover.background = searchBoxBackgroundLabelStyle.normal.background;

            searchBoxTextStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.textField);
            searchBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(14);
            searchBoxTextStyle.normal.textColor = Color.black;
            searchBoxTextStyle.focused.textColor = Color.black;
            searchBoxTextStyle.hover.textColor = Color.black;
            searchBoxTextStyle.clipping = TextClipping.Clip;
            searchBoxTextStyle.alignment = TextAnchor.MiddleLeft;
            searchBoxTextStyle.imagePosition = ImagePosition.ImageLeft;
            searchBoxTextStyle.focused.background = searchBoxTextStyle.normal.background;
            searchBoxTextStyle.active.background = searchBoxTextStyle.normal.background;
            searchBoxTextStyle.onActive.background = searchBoxTextStyle.normal.background;
            searchBoxTextStyle.onFocused.background = searchBoxTextStyle.normal.background;
            searchBoxTextStyle.onHover.background = searchBoxTextStyle.normal.background;
            searchBoxTextStyle.hover.background = searchBoxTextStyle.normal.background;
        }

        // The background is sized from mainContentRect, then narrowed by one button width so the
        // side buttons fit to its right.
        backgroundImageRect = Calc.SizeRectInRect(mainContentRect, backgroundPercentX, backgroundPercentY, Calc.Align.CenterCenter, new Vector2(0.0f, 20.0f), 1.2f);

        // Example: a content width of 1000 gives buttons 150 wide and 150 / 2.5 = 60 high.
        var buttonWidth = userButtonPercentX * mainContentRect.width;
        var buttonHeight = buttonWidth / userButtonRatio;

        backgroundImageRect.width -= buttonWidth;

        float x = backgroundImageRect.x + backgroundImageRect.width;
        float y = backgroundImageRect.y;
        
        var maxTextWidth = Vector2.zero;
        
        // Inactive buttons are skipped without taking space, so the active ones stack from the top
        // of the background with no gaps.
        for (int i = 0; i < (int)UserButtonEnum.Count; ++i)
        {
            if (userButton[i].active)
            {
                userButton[i].rect = new Rect(x, y, buttonWidth, buttonHeight);
                userButton[i].Build();
                
                // Every button is measured against the "rename user" caption; if that text plus
                // the caret does not fit, the button is widened to that size, so all buttons end
                // up the same width.
                maxTextWidth = userButton[i].Style.Internal.CalcSize(new GUIContent("rename user"));
                if (maxTextWidth.x > buttonWidth - userButton[i].caretRect.width)
                {
                    userButton[i].rect.width = maxTextWidth.x + userButton[i].caretRect.width;
                }

                y += buttonHeight + userButtonSpacing;
            }
        }

        // LoginMenu rows
        scrollRect = Calc.SizeRectInRect(backgroundImageRect, scrollPercentBackgroundX, scrollPercentBackgroundY, Calc.Align.CenterCenter, new Vector2(0.0f, 0.0f));

        MMPageChooseUser.SectionData p;
        // Only the remove, import, export and choose-to-rename modes have cancel text, so only
        // they get the strip with the explanation and the cancel or back button above the list.
        if (sectionDataMap.TryGetValue(section, out p) && !string.IsNullOrEmpty(p.CancelSectionText))
        {
            cancelRemoveUserButton.Init(RollButton.Type.DefaultSmall, p.CancelSectionButtonText);

            // adjust background to make room for the cancel section
            removeSectionHeight = buttonHeight + (scrollRect.x - backgroundImageRect.x);

            backgroundImageRect.y -= removeSectionHeight;
            backgroundImageRect.height += removeSectionHeight;

            buttonWidth *= 0.8f;
            // The cancel button is 80 percent of the side-button width and sits at the right edge
            // of the list, bottom-aligned in the strip.
            cancelRemoveUserButton.rect = new Rect(scrollRect.x + scrollRect.width - buttonWidth, backgroundImageRect.y + removeSectionHeight - buttonHeight, buttonWidth, buttonHeight);
            cancelRemoveUserButton.Build();

            removeUserTextRect = new Rect(scrollRect.x, backgroundImageRect.y, scrollRect.width - buttonWidth, removeSectionHeight);
        }
        else if (section == Section.NewUser || section == Section.RenameUser)
        {
            inputHasFocus = false;

            // The field row is 30 pixels high, scaled up with the screen height only when the
            // screen is taller than FontProvider.TargetHeight.
            float textHeight = Screen.height > FontProvider.TargetHeight ? 30.0f * (Screen.height / FontProvider.TargetHeight) : 30.0f;
            
            // adjust background to make room for the name input
            var margin = scrollRect.x - backgroundImageRect.x;
            // Height is margin, text row, margin, button row, margin; example: 60 buttons, 20
            // margin and 30 text give 130.
            float newHeight = buttonHeight + margin + textHeight + margin + margin;
            backgroundImageRect.height = newHeight;
            backgroundImageRect = Calc.AlignRectInRect(backgroundImageRect, mainContentRect, Calc.Align.CenterCenter, new Vector2(0, 0), true);

            // scrollRect is recomputed from the shrunken background so margin-based positions
            // below follow the new box.
            scrollRect = Calc.SizeRectInRect(backgroundImageRect, scrollPercentBackgroundX, scrollPercentBackgroundY, Calc.Align.CenterCenter, new Vector2(0.0f, 0.0f));

            float addUserTextY = backgroundImageRect.y + margin;

            // The label width is measured from the same caption that PassOnGUIPage draws, so both
            // strings must stay in step.
            var c = this.addUserTextStyle.Internal.CalcSize(new GUIContent((section == Section.NewUser) ? "type new user" : "type new user name"));
            addUserTextRect = new Rect(scrollRect.x, addUserTextY, c.x, textHeight);

            float addUserTextInputX = addUserTextRect.x + addUserTextRect.width + margin;
            // The input field starts one margin after the label and runs to the right edge of the
            // list area.
            addUserTextInputRect = new Rect(addUserTextInputX, addUserTextY, scrollRect.x + scrollRect.width - addUserTextInputX, textHeight);

            buttonWidth *= 0.8f;
            // OK sits at the right edge and Cancel lines up with the input field's left edge, both
            // one margin above the bottom.
            addUserOKButton.rect = new Rect(scrollRect.x + scrollRect.width - buttonWidth, backgroundImageRect.y + newHeight - buttonHeight - margin, buttonWidth, buttonHeight);
            addUserOKButton.Build();

            addUserCancelButton.rect = new Rect(addUserTextInputX, backgroundImageRect.y + newHeight - buttonHeight - margin, buttonWidth, buttonHeight);
            addUserCancelButton.Build();
        }

        // The search box shows only when connected to a clinical version, and only after the
        // styles exist.
        if (searchBoxTextStyle != null && CanShowSearchBox())
        {
            // Named as an x position but used as the width: the list width minus the scrollbar
            // plus three pixels.
            float searchBoxX = scrollRect.width - WindowLayout.GetScrollbarWidth() + 3f; 
            float searchBoxHeight = searchBoxTextStyle.CalcHeight(new GUIContent("username"), searchBoxX);
            searchBoxRect = new Rect(scrollRect.x - 1, scrollRect.y - userNameButtonSpacing, searchBoxX, searchBoxHeight);
            float searchBoxPadding = 5f;
            // Icons are square, as tall as the box minus five pixels of padding top and bottom,
            // with the magnifier at the left and the clear button at the right.
            float searchBoxIconSize = searchBoxRect.height - 2 * searchBoxPadding;
            searchBoxMagnifierImageRect = new Rect(searchBoxRect.x + searchBoxPadding, searchBoxRect.y + searchBoxPadding, searchBoxIconSize, searchBoxIconSize);
            searchBoxClearButton.rect = new Rect(searchBoxRect.x + searchBoxRect.width - searchBoxPadding - searchBoxIconSize, searchBoxRect.y + searchBoxPadding, searchBoxIconSize, searchBoxIconSize);
            searchBoxClearButton.Build();

            float textFieldX = searchBoxMagnifierImageRect.x + searchBoxMagnifierImageRect.width + searchBoxPadding;
            searchBoxTextFieldRect = new Rect(textFieldX, searchBoxRect.y, searchBoxClearButton.rect.x - textFieldX - searchBoxPadding, searchBoxRect.height);

            // The list is pushed below the search box and shortened by the same amount, so the
            // rows fit in the remaining space.
            scrollRect.y += searchBoxRect.height + userNameButtonSpacing;
            scrollRect.height -= (searchBoxRect.height + userNameButtonSpacing);
        }

        // Rows are sized so that eight fit in the visible area. Example: a 400 pixel list gives
        // 400 / 8 = 50, minus 4 spacing = 46 per row.
        float userNameButtonHeight = scrollRect.height / numUserNameButtonsPerPage;
        userNameButtonHeight -= userNameButtonSpacing;
        buttonWidth = scrollRect.width - WindowLayout.GetScrollbarWidth();
        
        // Rows are stacked in scroll-view coordinates starting at zero; the total height becomes
        // the scroll content size.
        float contentHeight = 0;
        
        if(users != null)
        {
            for (int i = 0; i < users.Length; ++i)
            {
                users[i].rect = new Rect(0.0f, contentHeight, buttonWidth, userNameButtonHeight);
                users[i].Build();
                contentHeight += userNameButtonHeight + userNameButtonSpacing;
            }
        }

        scrollContentRect = new Rect(0.0f, 0.0f, buttonWidth, contentHeight);
    }
    
    /// <summary>
    /// Draws the page and handles input each OnGUI pass. Order matters: a pending login is checked
    /// first, then server list changes, dialogs, the delete confirmation, the background and side
    /// buttons, the user list, and last the cancel strip or name form, whose cancel may return
    /// early.
    /// </summary>
    public override void PassOnGUIPage()
    {
        // This check also runs in PassUpdate, so a login completes on whichever pass sees the user
        // data first.
        if (waitingForUserData)
        {
            if (SVClient.instance != null && SVClient.instance.IsConnected())
            {
                if (SVClient.instance.IsUserDataReceived())
                {
                    OnUserSelectedOnServer();
                }
            }
            else
            {
                // NOTE: this is here to skip the login screen for Coach Example Static, which doesn't get the normal flow of switching to the coach from the login menu
                Nav.instance.OpenSection(Nav.Section.Coach);
            }
        }

        // A server list change closes the wait message and returns from the new, delete and rename
        // modes to the user list; in other modes, except import, the stored list is just reloaded
        // in place.
        if (section != Section.ImportUser && SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.GetUserListChanged())
        {
            if (section == Section.NewUser || section == Section.RemoveUser || section == Section.RenameUser)
            {
                if (retrievingUserListAlert != null)
                {
                    retrievingUserListAlert.Close();
                    retrievingUserListAlert = null;
                }
                OpenSection(Section.ChooseUser);
            }
            else
            {
                // needed for export user
                GetStoredServerUserList();
            }
        }

        if (firstTimePioneerAlert != null)
        {
            firstTimePioneerAlert.Render();
        }

        // GUIWindow reports Unknown until a button is pressed, so a pending action runs once per
        // answer and is then cleared.
        DialogWindow.ButtonType statusDialogResult = statusDialog.GUIWindow();
        if (statusDialogAction != null && statusDialogResult != DialogWindow.ButtonType.Unknown)
        {
            statusDialogAction(statusDialogResult);
            statusDialogAction = null;
        }

        if (suggestionReceived)
        {
            suggestionReceived = false;
        }

        // Two yes answers are needed to delete: the first swaps in a half-height repeat warning
        // and sets the state to 2, the second sends the removal and shows a wait message until the
        // list changes.
        if (removingUser > 0)
        {
            DialogWindow.ButtonType result = questionDlg.GUIWindow();
            if (result == DialogWindow.ButtonType.Yes)
            {
                if (removingUser == 1)
                {
                    removingUser = 2;
                    questionDlg.Init(new Rect(mainContentRect.x, mainContentRect.y, mainContentRect.width, mainContentRect.height / 2.0f), "Repeat confirmation", "ALL USER FILES WILL BE PERMANENTLY DELETED AND CANNOT BE RESTORED!  Are you sure you want to permanently delete user " + userToRemove + "?", true, DialogWindow.Type.YesNo);
                    questionDlg.Build();
                    questionDlg.ShowWindow(true);
                }
                else if (removingUser == 2)
                {
                    removingUser = 0;
                    // When not connected nothing is removed and the page just returns to the user
                    // list.
                    if (SVClient.instance != null && SVClient.instance.IsConnected())
                    {
                        SVClient.instance.SVRemoveUser(userToRemove);
                        userToRemove = "";
                        if (retrievingUserListAlert == null)
                        {
                            retrievingUserListAlert = GUIUtilities.Instance.MessageBox(string.Empty, "Retrieving a list of users, please wait...", DialogWindow.Type.NoButtons, GUIUtilities.DialogWindowModalityClass.Low, false);
                        }
                    }
                    else
                    {
                        userToRemove = "";
                        OpenSection(Section.ChooseUser);
                    }
                }
            }
            else if (result == DialogWindow.ButtonType.No)
            {
                removingUser = 0;
                userToRemove = "";
                OpenSection(Section.ChooseUser);
            }
        }

        // draw background
        GUI.DrawTexture(backgroundImageRect, backgroundImage);

        // draw buttons
        for (int i = 0; i < (int)UserButtonEnum.Count; ++i)
        {
            if (userButton[i].active)
            {
                // if button clicked
                if (userButton[i].GUIButton())
                {
                    UserButtonClicked((UserButtonEnum)i);
                }
            }
        }

        // if we have users to draw...
        if (users != null && section != Section.NewUser && section != Section.RenameUser)
        {
            if (searchBoxTextStyle != null && CanShowSearchBox())
            {
                GUI.Label(searchBoxRect, "", searchBoxBackgroundLabelStyle.Internal);
                GUI.DrawTexture(searchBoxMagnifierImageRect, searchBoxMagnifierImage);

                // The cursor and background colours are changed for the transparent text field and
                // restored right after, so other controls keep the skin colours.
                var origCursorColor = GUI.skin.settings.cursorColor;
                var origBackgroundColor = GUI.backgroundColor;

                GUI.skin.settings.cursorColor = Color.black;
                GUI.backgroundColor = Color.clear;
                var newUserListFilter = this.searchBox.Render(searchBoxTextFieldRect, userListFilter, searchBoxTextStyle.Internal);

                // Any change in the search text rebuilds the filtered buttons immediately, which
                // also asks for a new layout.
                if (!string.Equals(newUserListFilter, userListFilter))
                {
                    userListFilter = newUserListFilter;
                    OnUserListChanged();
                }

                GUI.backgroundColor = origBackgroundColor;
                GUI.skin.settings.cursorColor = origCursorColor;
                // The clear button is drawn and clickable only while the trimmed search text is
                // non-empty.
                if (!string.IsNullOrEmpty(this.userListFilter.Trim()) && searchBoxClearButton.GUIButton())
                {
                    ClearUserListFilter();
                }
            }

            // Wheel delta is added by hand before BeginScrollView, so the list scrolls even when
            // the pointer is over it.
            if (Event.current.type == EventType.ScrollWheel) scrollPosition.y += Event.current.delta.y;
            scrollPosition = GUI.BeginScrollView(scrollRect, scrollPosition, scrollContentRect);

            for (int i = 0; i < users.Length; ++i)
            {
                if (users[i].GUIButton())
                {
                    UserNameClicked(userNames[i]);
                }
            }

            GUI.EndScrollView();
        }

        MMPageChooseUser.SectionData p;
        if (sectionDataMap.TryGetValue(section, out p) && !string.IsNullOrEmpty(p.CancelSectionText))
        {
            GUI.Label(removeUserTextRect, p.CancelSectionText, removeUserTextStyle.Internal);

            if (cancelRemoveUserButton.GUIButton())
            {
                OpenSection(Section.ChooseUser);
                // Returning here skips the rest of this pass, since OpenSection has just changed
                // the mode the later code would use.
                return;
            }
        }
        else if (section == Section.NewUser || section == Section.RenameUser)
        {
            GUI.Label(addUserTextRect, (section == Section.NewUser) ? "type new user" : "type new user name", addUserTextStyle.Internal);

            if (addUserCancelButton.GUIButton())
            {
                // If we are trying to cancel when adding a new user, this is the first user, and we got past the initial
                // check above, then we should default in "Default" for the user name.
                if (section == Section.NewUser && userList.Count < 1)
                {
                    const string defaultUserName = "Default";
                    UserNameClicked(defaultUserName);
                } 
                else
                {
                    OpenSection(Section.ChooseUser);
                }                
            }

            if (addUserOKButton.GUIButton())
            {
                // The typed text is used as given; the input is cleared before the field is drawn
                // again below.
                UserNameClicked(addUserTextInput);
                addUserTextInput = string.Empty;
            }

            // Render returns the edited text, so the field's value lives only in addUserTextInput.
            addUserTextInput = addUserTextField.Render(addUserTextInputRect, addUserTextInput, addUserTextInputStyle.Internal);

            // Focus is requested once per layout of the form, since LayoutPage resets
            // inputHasFocus.
            if (!inputHasFocus)
            {
                // this should only happen once
                inputHasFocus = true;
                addUserTextField.Focus();
            }
        }
    }

    /// <summary>
    /// Runs once the server has sent the chosen user's data: tidies the menu bar and alerts, drops
    /// the system-event subscription made at login, clears session review, then routes to emotion
    /// detection, the main menu, a questionnaire workshop or the coach.
    /// </summary>
    private void OnUserSelectedOnServer()
    {
        MainMenuLayout.instance.EnableDropdownList(false);
        MainMenuLayout.instance.VersionNumberShown = false;
        MainMenuLayout.instance.LargeFontsOptionEnabled = false;
        // Pairs with the += in UserNameClicked; leaving it would keep reacting to database upgrade
        // messages after login.
        SVClient.instance.UserSystemEventHandler -= OnUserSystemEvent;

        if (this.databaseUpgradeInProgressAlert != null)
        {
            this.databaseUpgradeInProgressAlert.Close();
            databaseUpgradeInProgressAlert = null;
        }

        if (sendLastConnectedBluetoothPort)
        {
            IFeelBluetoothConnectionDialog.SetCOMPortToConnect();
            sendLastConnectedBluetoothPort = false;
        }

        SessionReview.Clear();
        
        if (SVClient.instance.mEmotionDetection)
        {
            Nav.instance.OpenSection(Nav.Section.EmotionDetection);
        }
        else if (ActiveUser.instance.IsCompletedCoach() || SVClient.instance.AlwaysUnlockMainMenu)
        {
            if (!ActiveUser.instance.IsCompletedCoach())
            {
                ActiveUser.instance.SetCompletedCoach(true);
                SVClient.instance.SVSendCoachCompleted();
            }
            
            bool skipOpenMainMenu = false;

            // For that product version, a user whose questionnaire flag is not 1 is sent to the
            // initial questionnaire workshop when the category and item are found; otherwise the
            // main menu opens as usual.
            if (Project.Config.CurrentVersion.Value == Project.Version.SoldeTo && ActiveUser.instance.GetUserFlag("IsQuestionnaireCompleted") != 1)
            {
                var catManager = (SVClient.instance != null && SVClient.instance.IsConnected()) ? SVClient.instance : null;
                if (catManager != null)
                {
                    var cat = catManager.FindCategory("SoldeToAllergyWorkshops");
                    if (cat != null)
                    {
                        var item = cat.FindItem("1- Initial Questionnaire");
                        if (item != null)
                        {
                            Singleton<CustomWorkshops>.Instance.OpenWorkshop(new TrainingCategoryFilter(item));
                            skipOpenMainMenu = true;
                        }
                    }
                }
            }

            if (!skipOpenMainMenu)
            {
                Debug.Log("opening main menu");
                MainMenuNav.instance.Open(MainMenuNav.MMPage.MainMenu); // continue into main menu
            }
        }
        else // coach isn't completed
        {
            // For the version compared here the coach is skipped and a fixed video is started
            // before the main menu opens.
            if (Project.Config.CurrentVersion.Value != Project.Version.Ease)
            {
                Debug.Log("coach isn't completed: open Coach");
                Nav.instance.OpenSection(Nav.Section.Coach); // Start coach example
            }
            else
            {
                //open directly into a specific workshop since irregular heartbeat is the only workshop that exists and its at Know How > Introduction
                SVClient.instance.SVStartVideo("Know How", "Introduction");
                MainMenuNav.instance.Open(MainMenuNav.MMPage.MainMenu); // continue into main menu
            }
        }
    }

    /// <summary>
    /// Per-frame logic: resizes the upgrade alert, shows the review-mode notice once, refreshes
    /// button states, finishes a pending login, handles import and export replies, fetches the
    /// import list, shows server suggestions and the first-time alert, and reflows the status
    /// dialog.
    /// </summary>
    public override void PassUpdate()
    {
        if (this.lastScreenWidth != Screen.width || this.lastScreenHeight != Screen.height)
        {
            this.lastScreenWidth = Screen.width;
            this.lastScreenHeight = Screen.height;

            if (this.databaseUpgradeInProgressAlert != null)
            {
                this.databaseUpgradeInProgressAlert.ParentRect = new Rect { width = Screen.width, height = Screen.height };
            }
        }

        SVClient.RunMode runMode = SVClient.RunMode.Normal;
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            runMode = SVClient.instance.GetRunMode();
        }
 
        // firstTimeOpen is static, so the review-mode notice appears only once per run of the
        // program even if the page is rebuilt.
        if (firstTimeOpen)
        {
            if (runMode == SVClient.RunMode.Review)
            {
                // VERY special case: we're opening offline...
                string review_msg = Project.Config.Current.ProductName;
                review_msg += " is open in review mode. This mode allows you to review previously recorded sessions without having to attach a heart rate sensor.\n\nTo train with ";
                review_msg += Project.Config.Current.ProductName;
                review_msg += " please attach a heart rate sensor and reopen ";
                review_msg += Project.Config.Current.ProductName;
                review_msg += ".";

                GUIUtilities.Instance.MessageBox("Review mode", review_msg, DialogWindow.Type.OK, GUIUtilities.DialogWindowModalityClass.High, true);
            }
            firstTimeOpen = false;
        }

        // Called every frame so buttons react to run-mode or version changes; it requests a layout
        // only when some button's state changes.
        UpdateUserButtonsStates();
        
        // have we received user data from the server?
        if (waitingForUserData)
        {
            if (SVClient.instance != null && SVClient.instance.IsConnected())
            {
                if (SVClient.instance.IsUserDataReceived())
                {
                    OnUserSelectedOnServer();
                }
            }
            else
            {
                Debug.Log("Not connected: open Coach");
                // oops, the host server went away while we were logging in
                Nav.instance.OpenSection(Nav.Section.Coach);
            }
        }
        else
        {
            if (section == Section.ExportUser)
            {
                // A user-system message shown by MainMenuNav marks the end of the export, so the
                // progress box is closed here.
                if (MainMenuNav.instance.IsDisplayingUserSystemMessage && this.exportInProgressAlert != null)
                {
                    this.exportInProgressAlert.Close();
                    this.exportInProgressAlert = null;
            
                    // User export changes the user list on the server and can invalidate the list of available users
                    this.usersAvailableForImport = null;
                    if (SVClient.instance != null && SVClient.instance.IsConnected())
                    {
                        SVClient.instance.RequestUserImportList();
                    }
                }
                
                // The overwrite prompt is polled each frame; Value stays Unknown until answered,
                // and only yes repeats the export of the held name.
                if (this.userAlreadyExportedAlert != null)
                {
                    var result = userAlreadyExportedAlert.Value;
                    if (result != DialogWindow.ButtonType.Unknown)
                    {
                        userAlreadyExportedAlert = null;
                        if (result == DialogWindow.ButtonType.Yes)
                        {
                            ExportUser(this.userNameCausingConflict);
                        }
                    }
                }
            }
            else if (section == Section.ImportUser)
            {
                // If we're using the hosted TestRunner (as opposed to offline or the device manager),
                // confirmations or errors originating from the user system are handled in the MainMenuNav
                // class. If a dialog is being displayed by the MainMenuNav, then any dialogs that are
                // currently being displayed for export or import should be closed.
                if (MainMenuNav.instance.IsDisplayingUserSystemMessage && this.importInProgressAlert != null)
                {
                    this.importInProgressAlert.Close();
                    this.importInProgressAlert = null;
                    
                    // No need to set this.reloadUserListFromServer = true, as ImportUser already does this internally.
                }

                // Same polling as for export: a yes answer imports the held name and overwrites
                // the existing user.
                if (this.userAlreadyExistsAlert != null)
                {
                    var result = userAlreadyExistsAlert.Value;
                    if (result != DialogWindow.ButtonType.Unknown)
                    {
                        userAlreadyExistsAlert = null;
                        if (result == DialogWindow.ButtonType.Yes)
                        {
                            ImportUser(this.userNameCausingConflict);
                        }
                    }
                }
            }

            // The import list is fetched only while MainMenuNav shows no user-system message, so
            // its wait box never overlaps one; while a message shows, any wait box is closed.
            if (!MainMenuNav.instance.IsDisplayingUserSystemMessage)
            {
                if (this.usersAvailableForImport == null && SVClient.instance != null && SVClient.instance.IsConnected())
                {
                    var usersAvailableForImportRequestStatus = SVClient.instance.GetUserImportList();
                    // The request status is polled each frame; on completion the names are cached
                    // and, if the import mode is open, shown at once.
                    if (usersAvailableForImportRequestStatus.IsComplete)
                    {
                        this.usersAvailableForImport = (string[])usersAvailableForImportRequestStatus;
                        if (retrievingExportedUsersListAlert != null)
                        {
                            retrievingExportedUsersListAlert.Close();
                            retrievingExportedUsersListAlert = null;
                        }

                        if (this.section == Section.ImportUser && this.usersAvailableForImport != null)
                        {
                            PopulateExportedUsersList();
                            guiNeedsLayout = true;
                        }
                    }
                    else if (usersAvailableForImportRequestStatus.IsPending)
                    {
                        if (retrievingExportedUsersListAlert == null)
                        {
                            retrievingExportedUsersListAlert = GUIUtilities.Instance.MessageBox(string.Empty, "Retrieving exported users' names, please wait...", DialogWindow.Type.NoButtons, GUIUtilities.DialogWindowModalityClass.Low, false);
                        }
                    }
                }
            }
            else
            {
                if (retrievingExportedUsersListAlert != null)
                {
                    retrievingExportedUsersListAlert.Close();
                    retrievingExportedUsersListAlert = null;
                }
            }

            // A server suggestion is shown only when the status dialog and the first-time alert
            // are both closed; an OK-type suggestion gets one button, any other type gets yes and
            // no.
            if (!statusDialog.IsShown() && firstTimePioneerAlert == null && SVClient.instance != null && SVClient.instance.IsSuggestionReceived())
            {
                DialogWindow.Type currentDialogType = DialogWindow.Type.YesNo;
                if (SVClient.instance.GetSuggestionType() == SVClient.SuggestionType.OK)
                {
                    currentDialogType = DialogWindow.Type.OK;
                }
                suggestionReceived = true;
                statusDialog.Init(mainContentRect, "", SVClient.instance.GetSuggestionText(), true, currentDialogType);
                statusDialog.Build();
                statusDialog.ShowWindow(true);
            }

            // The first-time alert is considered once per run; the stored PlayerPrefs value of 1
            // from "don't show again" suppresses it on later runs.
            if (firstTimePioneerAlert == null && firstTimeOpenPioneer && SVClient.instance.IsPioneerVersion)
            {
                firstTimeOpenPioneer = false;
                if (PlayerPrefs.GetInt("FirstTimeOpenAlivePioneer", 0) == 0)
                {
                    string text = "Welcome to Alive Pioneer. ";
                    text += "If you have not yet read the Pioneer Version User Guide please go to Start Menu -> Programs -> Alive -> Alive Pioneer User Guide PDF.\n\n";
                    text += "Alive Pioneer introduces many new measurements and important features. We highly recommend you fully read through the user guide to get the most out of Alive Pioneer.";
                    this.firstTimePioneerAlert = new DialogWindowUtils.MessageBox(new DialogWindowUtils.MessageBoxParameters
                    {
                        Caption = "", 
                        Text = text, 
                        ModalDialogWindow = true, 
                        DialogWindowType = DialogWindow.Type.ShowAgainButtons, 
                        Action = OnFirstTimePioneerAlertButtonClick
                    });

                    this.firstTimePioneerAlert.Show();
                }
            }
        }

        // reformat the window if resized
        if (statusDialog.IsShown())
        {
            statusDialog.ReInit(mainContentRect);
            statusDialog.Build();
        }
    }

    /// <summary>
    /// Clears the handle so the alert can be considered again, and stores the "don't show again"
    /// choice so later runs skip it.
    /// </summary>
    private void OnFirstTimePioneerAlertButtonClick(DialogWindow.ButtonType btn)
    {
        this.firstTimePioneerAlert = null;
        if (btn == DialogWindow.ButtonType.DontShowAgain)
        {
            PlayerPrefs.SetInt("FirstTimeOpenAlivePioneer", 1);
        }
    }

    /// <summary>
    /// Switches the list to the import names; callers check that usersAvailableForImport is not
    /// null before this.
    /// </summary>
    private void PopulateExportedUsersList()
    {
        this.filterUserListToImport = true;
        OnUserListChanged();
    }

    /// <summary>
    /// Switches the page mode and brings everything tied to it in line: menu-bar options, the list
    /// source, an optional server reload, the search filter, layout and button states.
    /// </summary>
    public void OpenSection(Section theSection)
    {
        section = theSection;

        if (section == Section.ChooseUser)
        {
            MainMenuLayout.instance.EnableDropdownList(true);
        }
        else
        {
            MainMenuLayout.instance.EnableDropdownList(false);
        }

        MainMenuLayout.instance.VersionNumberShown = (section == Section.ChooseUser);
        MainMenuLayout.instance.LargeFontsOptionEnabled = (section == Section.ChooseUser);

        // Entering import clears the buttons and shows the cached import names, or requests them,
        // and PassUpdate fills the list when they arrive.
        if (section == Section.ImportUser)
        {
            this.users = null;
            if (this.usersAvailableForImport != null)
            {
                PopulateExportedUsersList();
            }
            else
            {
                if (SVClient.instance != null && SVClient.instance.IsConnected())
                {
                    SVClient.instance.RequestUserImportList();
                }
            }
        }
        else
        {
            GetStoredServerUserList();

            // A reload is requested at most once after an import, on the first non-import mode
            // opened afterwards.
            if (reloadUserListFromServer)
            {
                if (SVClient.instance != null && SVClient.instance.IsConnected())
                {
                    SVClient.instance.SVGetUserList();
                }
                reloadUserListFromServer = false;
            }
        }

        // Returning to the user list always clears the search text, so the full list is shown
        // again.
        if (section == Section.ChooseUser)
        {
            ClearUserListFilter();
        }

        guiNeedsLayout = true;
        UpdateUserButtonsStates();
    }

    /// <summary>
    /// Maps a side-button click to a mode change or action; buttons not handled fall through to the
    /// empty default.
    /// </summary>
    private void UserButtonClicked(UserButtonEnum button)
    {
        switch (button)
        {
        default:
            break; // do nothing
        case UserButtonEnum.NewUser:
            // The limit is checked against the stored list: with 7 or more users, a new one needs
            // the clinical version, otherwise a notice explains the limit. When not connected at
            // that count, nothing opens.
            if (userList.Count > 6)
            {
                if (SVClient.instance != null && SVClient.instance.IsConnected())
                {
                    if (SVClient.instance.IsClinicalVersion)
                    {
                        OpenSection(Section.NewUser);
                    }
                    else
                    {
                        // "Feature not available"
                        DialogWindow.Type currentDialogType = DialogWindow.Type.OK;
                        this.suggestionReceived = true;
                        statusDialog.Init(mainContentRect, "Clinical Version Required", "To create more than 7 users you need to purchase the Clinical Version of " + Project.Config.Current.ProductName + ".\n\n" +
                                                                "The Clinical Version of " + Project.Config.Current.ProductName + " includes additional advanced graph training modes, extensive review graphs, " +
                                                                "including various heart rate and skin sweat graphs, both for single and multi-session review, as well as commonly used " +
                                                                "clinical features, such as the ability for new users to skip the coach and go directly to the main menu.\n\n" +
                                                                "You can purchase the Clinical Version of " + Project.Config.Current.ProductName + " from your retailer or at teldetix.com",
                                                                true, currentDialogType);
                        statusDialog.Build();
                        statusDialog.ShowWindow(true);                   
                    }                
                }
            }
            else
            {
                OpenSection(Section.NewUser);
            }
            
            // The filter is cleared in every NewUser case, including when the limit notice is
            // shown.
            ClearUserListFilter();
            break;
        case UserButtonEnum.RemoveUser:
            OpenSection(Section.RemoveUser);
            break;
        case UserButtonEnum.ImportUser:
            OpenSection(Section.ImportUser);
            break;
        case UserButtonEnum.ExportUser:
            OpenSection(Section.ExportUser);
            break;
        case UserButtonEnum.Quit:
            SVClient.ShutDown();
            break;
        case UserButtonEnum.RenameUser:
            OpenSection(Section.ChooseUserToRename);
            break;
        }
    }

    /// <summary>
    /// Acts on a chosen or typed name according to the current mode: log in, confirm removal, add,
    /// export, import, pick a user to rename, or apply the rename.
    /// </summary>
    private void UserNameClicked(string name)
    {
        switch (section)
        {
        default:
            break; // do nothing
        case Section.ChooseUser:
            {
                Debug.Log("Set user: " + name);
                ActiveUser.instance.Reset();
                // Only the name is set now; the full user record arrives later and is handled in
                // OnUserSelectedOnServer once waitingForUserData is seen.
                ActiveUser.instance.Name = name; // For starters, just set the name - we'll load the rest later
                if (SVClient.instance != null && SVClient.instance.IsConnected())
                {
                    // Subscribed only while logging in so database upgrade messages can be shown;
                    // removed in OnUserSelectedOnServer and CleanupPage.
                    SVClient.instance.UserSystemEventHandler += OnUserSystemEvent;
                    SVClient.instance.SVSetUser(name);
                    SVClient.instance.SVRequestUserData(name); // user data is received asynchronously
                }

                SVClient.instance.coachEndReturned = false;
                SVClient.instance.coachPageReturned = false;
                SVClient.instance.coachPageReturned = false;
                waitingForUserData = true;
            }
            break;
        case Section.RemoveUser:
            // warn user for removal
            userToRemove = name;
            questionDlg.Init(mainContentRect, "Are you sure?", "Are you sure you want to remove user " + userToRemove + "?", true, DialogWindow.Type.YesNo);
            questionDlg.Build();
            questionDlg.ShowWindow(true);
            // Moves to the first confirmation step that PassOnGUIPage handles.
            removingUser = 1;
            break;
        case Section.NewUser:
            Debug.Log("Add user: " + name);
            if (SVClient.instance != null && SVClient.instance.IsConnected())
            {
                SVClient.instance.SVAddUser(name, "");
                // The wait box stays open until the server reports a changed user list, which also
                // returns the page to the user list.
                if (retrievingUserListAlert == null)
                {
                    retrievingUserListAlert = GUIUtilities.Instance.MessageBox(string.Empty, "Retrieving a list of users, please wait...", DialogWindow.Type.NoButtons, GUIUtilities.DialogWindowModalityClass.Low, false);
                }
            }
            else
            {
                OpenSection(Section.ChooseUser);
            }
            break;
        case Section.ExportUser:
            // Export conflicts are checked against the names already exported, that is the import
            // list, when it is known; a match asks before overwriting.
            if (this.usersAvailableForImport != null && System.Array.IndexOf(this.usersAvailableForImport, name) >= 0)
            {
                this.userNameCausingConflict = name;
                this.userAlreadyExportedAlert = GUIUtilities.Instance.MessageBox(string.Empty, "You already have a user named " + name + " exported. Would you like to overwrite this user?", DialogWindow.Type.YesNo, GUIUtilities.DialogWindowModalityClass.Low, false);
            }
            else
            {
                ExportUser(name);
            }
            break;
        case Section.ImportUser:
            // Import conflicts are checked against the local users; a match asks before
            // overwriting.
            if (!userList.Contains(name))
            {
                ImportUser(name);
            }
            else
            {
                this.userNameCausingConflict = name;
                this.userAlreadyExistsAlert = GUIUtilities.Instance.MessageBox(string.Empty, "You already have a user named " + name + ". Would you like to overwrite this user?", DialogWindow.Type.YesNo, GUIUtilities.DialogWindowModalityClass.Low, false);
            }
            break;
        case Section.RenameUser:
        {
            Debug.Log("Rename user: " + name);
            
            // An unchanged name, or no connection, just returns to the user list without
            // contacting the server.
            if (userToRename != name && SVClient.instance != null && SVClient.instance.IsConnected())
            {
                SVClient.instance.RenameUser(userToRename, name);
                
                if (retrievingUserListAlert == null)
                {
                    retrievingUserListAlert = GUIUtilities.Instance.MessageBox(string.Empty, "Retrieving a list of users, please wait...", DialogWindow.Type.NoButtons, GUIUtilities.DialogWindowModalityClass.Low, false);
                }
            }
            else
            {
                OpenSection(Section.ChooseUser);
            }
        }
            break;
        case Section.ChooseUserToRename:
            userToRename = name;
            // The old name prefills the input so it can be edited in the RenameUser form.
            addUserTextInput = name;
            OpenSection(Section.RenameUser);
            break;
        }
    }

    /// <summary>
    /// Setting the page enabled flags both dialogs as status alerts and disabling clears it;
    /// nothing is done when the value does not change.
    /// </summary>
    public override bool Enabled
    {
        get
        {
            return base.Enabled;
        }
        set
        {
            bool oldValue = base.Enabled;
            base.Enabled = value;
            if (base.Enabled != oldValue)
            {
                this.statusDialog.IsStatusAlert = base.Enabled;
                this.questionDlg.IsStatusAlert = base.Enabled;
            }
        }
    }

    /// <summary>
    /// Re-creation keeps a pending login alive: the flag is saved around CleanupPage, which would
    /// otherwise clear it.
    /// </summary>
    public override void CleanupPageBeforeReCreate()
    {
        bool wasWaitingForUserData = waitingForUserData;
        CleanupPage();
        waitingForUserData = wasWaitingForUserData;
    }

    /// <summary>
    /// Undoes InitPage and any login in progress: hides the first-time alert, clears the waiting
    /// flag and menu-bar state, closes the upgrade alert and removes every event handler this page
    /// adds.
    /// </summary>
    public override void CleanupPage()
    {
        base.CleanupPage();

        if (firstTimePioneerAlert != null)
        {
            firstTimePioneerAlert.Hide();
            firstTimePioneerAlert = null;
        }

        waitingForUserData = false;
        MainMenuLayout.instance.SetLeftBarCaption("");
        MainMenuLayout.instance.EnableDropdownList(false);

        if (SVClient.instance != null)
        {
            SVClient.instance.UserSystemEventHandler -= OnUserSystemEvent;
        }

        if (this.databaseUpgradeInProgressAlert != null)
        {
            this.databaseUpgradeInProgressAlert.Close();
            this.databaseUpgradeInProgressAlert = null;
        }

        Calc.DefaultFontProvider.FontSchemeChanged -= OnFontSchemeChanged;
        if (SVClient.instance != null)
        {
            SVClient.instance.GenericDevice.ConnectionStringChanged -= OnDeviceConnectionStringChangedDelegate;
        }
    }

    /// <summary>
    /// Works out which side buttons are active from the current mode's AllowedButtons and the
    /// button's flags. Example: in the user-list mode with a non-clinical version, ImportUser is
    /// listed but needs the clinical version, so it is turned off.
    /// </summary>
    private void UpdateUserButtonsStates()
    {
        SVClient.RunMode runMode = SVClient.RunMode.Normal;
        bool isClinicalVersion = false;
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            runMode = SVClient.instance.GetRunMode();
            isClinicalVersion = SVClient.instance.IsClinicalVersion;
        }

        MMPageChooseUser.SectionData data;
        UserButtonEnum[] allowedButtons = null;
        // A mode missing from sectionDataMap would enable every button; an empty AllowedButtons
        // array enables none, which is what the cancel-strip and name-entry modes get.
        bool allowAllButtons = !sectionDataMap.TryGetValue(section, out data);
        if (!allowAllButtons)
        {
            allowedButtons = data.AllowedButtons;
            if (allowedButtons.Length == 0)
            {
                allowedButtons = null;
            }
        }

        for (int i = 0; i < userButton.Length; ++i)
        {
            var button = (UserButtonEnum)i;
            bool active = allowAllButtons || (allowedButtons != null && allowedButtons.Contains(button));

            UserButtonFlags flags;
            if (userButtonFlags.TryGetValue(button, out flags))
            {
                if (active && (flags & UserButtonFlags.RequiresClinicalVersion) != 0)
                {
                    active = isClinicalVersion;
                }
                if (active && (flags & UserButtonFlags.NoReviewMode) != 0)
                {
                    active = runMode != SVClient.RunMode.Review;
                }
            }

            // Layout is requested only on a real change, because active buttons take space in the
            // side column.
            if (userButton[i].active != active)
            {
                guiNeedsLayout = true;
                userButton[i].active = active;
            }
        }
    }

    /// <summary>
    /// Shows a wait box and starts the import; the flag makes the next return to the user list ask
    /// the server again. The box is closed in PassUpdate when MainMenuNav shows the user-system
    /// message.
    /// </summary>
    private void ImportUser(string name)
    {
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            this.reloadUserListFromServer = true;
            this.importInProgressAlert = GUIUtilities.Instance.MessageBox(string.Empty, "Importing, please wait...", DialogWindow.Type.NoButtons, GUIUtilities.DialogWindowModalityClass.Low, false);
            SVClient.instance.SVImportUser(name);
        }
    }

    /// <summary>
    /// Shows a wait box and starts the export; PassUpdate closes it and refetches the import list
    /// when the result message appears.
    /// </summary>
    private void ExportUser(string name)
    {
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            this.exportInProgressAlert = GUIUtilities.Instance.MessageBox(string.Empty, "Exporting, please wait...", DialogWindow.Type.NoButtons, GUIUtilities.DialogWindowModalityClass.Low, false);
            SVClient.instance.SVExportUser(name);
        }
    }

    /// <summary>
    /// Reopens the sign-in section through navigation so the page is rebuilt with fonts from the
    /// new scheme.
    /// </summary>
    private void OnFontSchemeChanged()
    {
        Nav.instance.OpenSection(Nav.Section.ChooseUser);
    }

    /// <summary>
    /// Gate used by both LayoutPage and PassOnGUIPage, so the search box space and drawing always
    /// agree.
    /// </summary>
    private bool CanShowSearchBox()
    {
        return SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.IsClinicalVersion;
    }

    /// <summary>
    /// Reacts to user-system messages during login by their brief text: an upgrade replaces any
    /// earlier upgrade box with one showing the detail, full-screen; an upgrade error ends the wait
    /// for user data.
    /// </summary>
    private void OnUserSystemEvent(string briefDescription, string detailedDescription)
    {
        if (briefDescription == "User database upgrade")
        {
            if (this.databaseUpgradeInProgressAlert != null)
            {
                this.databaseUpgradeInProgressAlert.Close();
                this.databaseUpgradeInProgressAlert = null;
            }

            this.databaseUpgradeInProgressAlert = GUIUtilities.Instance.MessageBox(string.Empty, detailedDescription, DialogWindow.Type.NoButtons, GUIUtilities.DialogWindowModalityClass.Low, false);
            this.databaseUpgradeInProgressAlert.ParentRect = new Rect { width = Screen.width, height = Screen.height };
        }
        else if (briefDescription == "User database upgrade error")
        {
            waitingForUserData = false;
        }
    }

    /// <summary>
    /// The BioSignals caption includes the connection string, so a change on such a device needs a
    /// new layout to update it.
    /// </summary>
    private void OnDeviceConnectionStringChangedDelegate(IDevice device)
    {
        if (device.Name.Contains("BioSignals"))
        {
            guiNeedsLayout = true;
        }
    }
    
    /// <summary>
    /// Per-mode settings: either a cancel strip with its text and button label, or the list of side
    /// buttons the mode allows.
    /// </summary>
    private struct SectionData
    {
        public SectionData(string cancelSectionButtonText, string cancelSectionText)
        {
            this.CancelSectionText = cancelSectionText;
            // Cancel-strip modes get an empty, non-null button list, so UpdateUserButtonsStates
            // turns every side button off for them.
            this.AllowedButtons = new UserButtonEnum[]{};
            this.CancelSectionButtonText = cancelSectionButtonText;
            // An empty label falls back to "cancel"; only non-empty CancelSectionText makes
            // LayoutPage and PassOnGUIPage show the strip.
            if (string.IsNullOrEmpty(this.CancelSectionButtonText))
            {
                this.CancelSectionButtonText = "cancel";
            }
        }
        
        public SectionData(UserButtonEnum[] allowedButtons)
        {
            this.AllowedButtons = allowedButtons;
            this.CancelSectionText = string.Empty;
            this.CancelSectionButtonText = string.Empty;
        }
        
        /// <summary>
        /// True when there is cancel text or the button list is non-null; every mode built by
        /// either constructor here has a non-null list.
        /// </summary>
        public bool IsCancelable { get { return !string.IsNullOrEmpty(this.CancelSectionText) || this.AllowedButtons != null; } }
        public string CancelSectionText;
        public string CancelSectionButtonText;
        public UserButtonEnum[] AllowedButtons;
    }

    /// <summary>
    /// Every Section value has an entry; the user-list mode lists its side buttons, and the remove,
    /// import, export and choose-to-rename modes show a cancel or back strip.
    /// </summary>
    private static readonly Dictionary<Section, SectionData> sectionDataMap = new Dictionary<Section, SectionData>
    {
        { Section.NewUser,              new SectionData(string.Empty, string.Empty) },
        { Section.ChooseUser,           new SectionData(new[] 
                                        { 
                                            UserButtonEnum.NewUser, 
                                            UserButtonEnum.RenameUser, 
                                            UserButtonEnum.ImportUser, 
                                            UserButtonEnum.ExportUser, 
                                            UserButtonEnum.RemoveUser 
                                        }) },
        { Section.RemoveUser,           new SectionData("cancel", 
                                                        "Click on a user to permanently delete that user.\n" + 
                                                        "Click \"cancel\" to return to user selection") },
        { Section.ImportUser,           new SectionData("back", 
                                                        "Click on a user to import that user.\n" + 
                                                        "Click \"back\" to return to user selection") },
        { Section.ExportUser,           new SectionData("back", 
                                                        "Click on a user to export that user.\n" + 
                                                        "Click \"back\" to return to user selection") },
        { Section.ChooseUserToRename,   new SectionData("back", 
                                                        "Click on a user to rename that user.\n" + 
                                                        "Click \"back\" to return to user selection") },
        { Section.RenameUser,           new SectionData(string.Empty,
                                                        string.Empty) },
	};
    
    /// <summary>
    /// Static flags survive page re-creation, so the one-time notices are shown at most once per
    /// run.
    /// </summary>
    private static bool firstTimeOpen = true;
    private static bool firstTimeOpenPioneer = true;

    /// <summary>
    /// Static so a login in progress survives rebuilding the page; set in UserNameClicked and
    /// cleared by CleanupPage or an upgrade error.
    /// </summary>
    private static bool waitingForUserData = false;
}
