/*
 * Builds and runs the clinical options dialog. createButtons adds one popup button for each
 * setting that applies, chosen from the active user's state and the device types SVClient reports,
 * and returns Button ids in the same order as the dialog's buttons. When the base class sees a new
 * selection, performAction switches on that id. The handlers write the choice to SVClient,
 * ActiveUser or a device options object, then retitle the button. Exporting all sessions
 * subscribes to SVClient's new-session event; the handler flags the subscription for removal, and
 * PassUpdate removes it on the next update before calling the base.
 */
using UnityEngine;
using System.Collections.Generic;
using TeldeTix;
using TeldeTix.Project;
using TeldeTix.Activation.Extensions;
using static Util;

using TeldeTix.Biofeedback.Extensions;

#pragma warning disable CS0618

public class ClinicalControlPanel : ControlPanelBase
{
  /// <summary>
  /// Set when the multisession export result arrives. PassUpdate reads it, clears it and removes
  /// OnNewSessionEvent from SVClient on its next run. ExportMultisession clears it if another
  /// export starts before that happens.
  /// </summary>
  bool unsubscribeFromNewSessionNotifications = false;
  /// <summary>
  /// True from the export request until the multisession event arrives. Calls to ExportMultisession
  /// do nothing while it is set.
  /// </summary>
  bool exportingMultisession = false;
  
  public ClinicalControlPanel()
  {
    // Title heads the dialog. ProductVersionName is placed into the base class's
    // registration-check message.
    Title = "Clinical Control Panel";
    ProductVersionName = "Clinical Version";
  }
  
  protected override bool canShowPanel()
  {
    // If this returns false, the base shows the registration message and calls requestActivation
    // instead of opening the dialog.
    return SVClient.instance.IsClinicalVersion && base.canShowPanel();
  }
  
  /// <summary>
  /// Each dlg.AddButton call is paired with a res.Add of its Button id, in the same order. The base
  /// class indexes the returned list by the clicked button's position, so an unpaired or reordered
  /// button would send clicks to the wrong action.
  /// </summary>
  protected override List<Button> createButtons(ref GUIUtilities.DialogWindowWithPopupsResult<Pair<int, int>> dlg)
  {
    List<Button> res = new List<Button>();
    
    // Offered only while a session is recording with HRV feedback and at least one difficulty
    // level exists. performAction converts the chosen popup index straight into a difficulty
    // level, so the popup order follows DifficultyLevels.
    if (ActiveUser.instance.IsSessionRecording() && ActiveUser.instance.Feedback == "HRV" && ActiveUser.DifficultyLevel.Count > 0)
    {
      List<string> difficultyLevelText = new List<string>();
      foreach (var difficultyLevel in ActiveUser.DifficultyLevels)
        difficultyLevelText.Add(difficultyLevel.Name);
      dlg.AddButton(Config.Current.SmoothnessWordingCapitalized + " Difficulty: " + ActiveUser.instance.CurrentDifficultyLevel.Name, difficultyLevelText.ToArray(), false, PromptDialog.ButtonAnchor.Top);
      res.Add(Button.SetDifficultyLevel);
    }
    
    // Only the first matching device in this chain gets the Ignore Sensor Errors button.
    // onIgnoreSensorErrors walks the same chain in the same order, so both use the same options
    // class. The popup lists that class's values, and the title shows the current one.
    if (SVClient.instance.DeviceExists("GP8"))
    {
      var options = new GP8Options(SVClient.instance.mAdvancedGraphing);
      string key = GP8Options.Options.IgnoredSensorErrors.ToString();
      var values = options.GetOptionValues(key);
      string value = options.GetCurrentOptionValue(key);
      dlg.AddButton("Ignore Sensor Errors: " + value, values.ToArray(), false, PromptDialog.ButtonAnchor.Top);
      res.Add(Button.IgnoreSensorErrors);
    }
    else if (SVClient.instance.DeviceExists("IFEEL"))
    {
      IFeelOptions options = new IFeelOptions(SVClient.instance.mAdvancedGraphing);
      string key = IFeelOptions.Options.IgnoredSensorErrors.ToString();
      var values = options.GetOptionValues(key);
      string value = options.GetCurrentOptionValue(key);
      dlg.AddButton("Ignore Sensor Errors: " + value, values.ToArray(), false, PromptDialog.ButtonAnchor.Top);
      res.Add(Button.IgnoreSensorErrors);
    }
    else if (SVClient.instance.DeviceExists("WD"))
    {
      var options = new WDOptions(SVClient.instance.mAdvancedGraphing);
      string key = WDOptions.Options.IgnoredSensorErrors.ToString();
      var values = options.GetOptionValues(key);
      string value = options.GetCurrentOptionValue(key);
      dlg.AddButton("Ignore Sensor Errors: " + value, values.ToArray(), false, PromptDialog.ButtonAnchor.Top);
      res.Add(Button.IgnoreSensorErrors);
    }
    else if (SVClient.instance.DeviceExists("BioSignals"))
    {
      var options = new BioSignalsOptions(SVClient.instance.mAdvancedGraphing);
      string key = BioSignalsOptions.Options.IgnoredSensorErrors.ToString();
      var values = options.GetOptionValues(key);
      string value = options.GetCurrentOptionValue(key);
      dlg.AddButton("Ignore Sensor Errors: " + value, values.ToArray(), false, PromptDialog.ButtonAnchor.Top);
      res.Add(Button.IgnoreSensorErrors);
    }
    else if (SVClient.instance.DeviceExists("CygnetCombiSensor"))
    {
      var options = new CygnetCombiSensorOptions(SVClient.instance.mAdvancedGraphing);
      string key = CygnetCombiSensorOptions.Options.IgnoredSensorErrors.ToString();
      var values = options.GetOptionValues(key);
      string value = options.GetCurrentOptionValue(key);
      dlg.AddButton("Ignore Sensor Errors: " + value, values.ToArray(), false, PromptDialog.ButtonAnchor.Top);
      res.Add(Button.IgnoreSensorErrors);
    }
    else if (SVClient.instance.DeviceExists("Iom2"))
    {
      var options = new Iom2Options(SVClient.instance.mAdvancedGraphing);
      string key = Iom2Options.Options.IgnoredSensorErrors.ToString();
      var values = options.GetOptionValues(key);
      string value = options.GetCurrentOptionValue(key);
      dlg.AddButton("Ignore Sensor Errors: " + value, values.ToArray(), false, PromptDialog.ButtonAnchor.Top);
      res.Add(Button.IgnoreSensorErrors);
    }
    
    // Popup index 0 is seconds per breath and index 1 is breaths per minute. performAction relies
    // on this order.
    dlg.AddButton("Pacer Units: " + (ActiveUser.instance.IsBreathsPerMinute ? "breaths per minute" : "seconds per breath"), new string[] {"seconds per breath", "breaths per minute"}, false, PromptDialog.ButtonAnchor.Top);
    res.Add(Button.SetPacerUnits);
    
    // Index 0 opens the screen now, 1 turns auto open on and 2 turns it off, as
    // onOpenSecondaryGraphingScreen expects.
    dlg.AddButton("Secondary Graphing Screen: " + (SVClient.instance.AlwaysOpenSecondaryGraphScreenWithMatchingFeedback ? "Auto" : "Manual"), new string[] {"Open Now", "Auto Open with Matching Feedback", "Don't Open Automatically"}, false, PromptDialog.ButtonAnchor.Top);
    res.Add(Button.OpenSecondaryGraphingScreen);

    // Reads false when there is no client instance.
    bool alwaysUnlock = SVClient.instance != null && SVClient.instance.AlwaysUnlockMainMenu;
    // Shown only when the configuration locks the main menu. The popup order Always, Unlock Now,
    // Manually matches the 0/1/2 tests in onUnlockMainMenu.
    if (Config.Current.LocksMainMenu)
    {
      dlg.AddButton("Unlock Main Menu: " + (alwaysUnlock ? "Always" : "Manually"), new string[] {"Always", "Unlock Now for This User", "Manually"}, false, PromptDialog.ButtonAnchor.Top);
      res.Add(Button.UnlockMainMenu);
    }
    
    // With no client instance the title reads On. Popup index 0 means On.
    bool coachSuggestionsEnabled = SVClient.instance == null || SVClient.instance.CoachSuggestionsEnabled;
    dlg.AddButton("Coach Suggestions: " + (coachSuggestionsEnabled ? "On" : "Off"), new string[] {"On", "Off"}, false, PromptDialog.ButtonAnchor.Top);
    res.Add(Button.EnableCoachSuggestions);
    
    // A WD device gets the skin conductance fix toggle; otherwise an HMD or HM device gets the HMD
    // signal-quality option. When both are present, only the WD toggle is shown.
    if (SVClient.instance.DeviceExists("WD"))
    {
      dlg.AddButton("Broken Skin Conductance Sensor Fix: " + (SVClient.instance.BrokenSkinConductanceSensorFix ? "On" : "Off"), new string[] {"On", "Off"}, false, PromptDialog.ButtonAnchor.Top);
      res.Add(Button.BrokenSkinConductanceSensorFix);
    }
    else if (SVClient.instance.DeviceExists("HMD") || SVClient.instance.DeviceExists("HM"))
    {
      var options = new HMDOptions(SVClient.instance.mAdvancedGraphing);
      dlg.AddButton("Disable Extra Signal Quality Test: " + options.GetCurrentOptionValue(HMDOptions.Options.IgnoredSensorErrors.ToString()), options.GetOptionValues(HMDOptions.Options.IgnoredSensorErrors.ToString()).ToArray(), false, PromptDialog.ButtonAnchor.Top);
      res.Add(Button.IgnoreHMDErrors);
    }
    
    // Popup index 0 is On and 1 is Off.
    bool detailedReviewOnly = SVClient.instance.DetailedSessionReviewOnly;
    dlg.AddButton("Detailed Session Review Only: " + (detailedReviewOnly ? "On" : "Off"), new string[] {"On", "Off"}, false, PromptDialog.ButtonAnchor.Top);
    res.Add(Button.DetailedSessionReviewOnly);
    
    // A null value list makes a plain button with no popup. Selecting it starts the export and
    // closes the panel.
    dlg.AddButton("Export Progress Review to Excel CSV", null, false, PromptDialog.ButtonAnchor.Top);
    res.Add(Button.ExportAllSessions);
    
    // The title comes from SVClient's units label, the same way onSkinConductanceUnits refreshes
    // it.
    if (SVClient.instance.DeviceExists("BioSignals"))
    {
      var options = new BioSignalsOptions(SVClient.instance.mAdvancedGraphing);
      string key = BioSignalsOptions.Options.SkinConductanceUnits.ToString();
      var values = options.GetOptionValues(key);
      dlg.AddButton(GetSkinConductanceUnitsButtonTitle(), values.ToArray(), false, PromptDialog.ButtonAnchor.Top);
      res.Add(Button.SkinConductanceUnits);
    }
    
    return res;
  }
  
  protected override void requestActivation()
  {
    // Called by the base right after it opens the registration message.
    SVClient.instance.RequestClinicalVersionActivation();
  }
  
  protected override TeldeTix.Activation.IProduct getProduct()
  {
    // Polled by the base on each update while the registration message is open, to decide when to
    // close it.
    return SVClient.instance.GetClinicalVersionProduct();
  }
      
  public override void PassUpdate(bool forceOpen)
  {
    // Removes the export subscription flagged by OnNewSessionEvent before the base update runs.
    // The flag is cleared even when there is no client to unsubscribe from.
    if (unsubscribeFromNewSessionNotifications)
    {
      unsubscribeFromNewSessionNotifications = false;

      if (SVClient.instance != null)
      {
        SVClient.instance.NewSessionEventHandler -= OnNewSessionEvent;
      }
    }

    base.PassUpdate(forceOpen);
  }

  /// <summary>
  /// The base calls this only when the dialog's (button, popup) pair differs from the previous
  /// pass. dlgRes.First is the button index and dlgRes.Second the chosen popup entry. Ids not
  /// handled here, such as Close, go to the base.
  /// </summary>
  protected override void performAction(Button button, Pair<int, int> dlgRes, ref GUIUtilities.DialogWindowWithPopupsResult<Pair<int, int>> dlg)
  {
    switch (button)
    {
      case Button.UnlockMainMenu:
        onUnlockMainMenu(dlgRes, dlg);
        break;
        
      case Button.ExportAllSessions:
        ExportMultisession();
        onClose();
        break;
        
      case Button.OpenSecondaryGraphingScreen:
        onOpenSecondaryGraphingScreen(dlgRes, dlg);
        break;
        
      case Button.SetDifficultyLevel:
        // Example: choosing popup entry 2 converts 2 into a difficulty level. The title is
        // rewritten only when the level actually changes.
        var diffLevel = (ActiveUser.DifficultyLevel)dlgRes.Second;
        if (diffLevel != ActiveUser.instance.CurrentDifficultyLevel)
        {
          ActiveUser.instance.CurrentDifficultyLevel = diffLevel;
          dlg.SetButtonTitle(dlg.Value.First, Config.Current.SmoothnessWordingCapitalized + " Difficulty: " + ActiveUser.instance.CurrentDifficultyLevel.Name);
        }
        break;
        
      case Button.EnableCoachSuggestions:
        // Index 0 is On, so any other index turns suggestions off.
        bool enableCoachSuggestions = dlgRes.Second == 0;
        if (SVClient.instance != null && enableCoachSuggestions != SVClient.instance.CoachSuggestionsEnabled)
        {
          SVClient.instance.CoachSuggestionsEnabled = enableCoachSuggestions;
          dlg.SetButtonTitle(dlg.Value.First, "Coach Suggestions: " + (SVClient.instance.CoachSuggestionsEnabled ? "On" : "Off"));
        }
        break;
        
      case Button.DetailedSessionReviewOnly:
        // Unlike the other toggles, this writes the setting and the title on every selection,
        // whether or not the value changed.
        bool detailedSessionReviewOnly = dlgRes.Second == 0;
        SVClient.instance.DetailedSessionReviewOnly = detailedSessionReviewOnly;
        dlg.SetButtonTitle(dlg.Value.First, "Detailed Session Review Only: " + (detailedSessionReviewOnly ? "On" : "Off"));
        break;
        
      case Button.SetPacerUnits:
        // Index 1 is breaths per minute, matching the popup order in createButtons.
        bool breathsPerMinute = dlgRes.Second == 1;
        if (ActiveUser.instance.IsBreathsPerMinute != breathsPerMinute)
        {
          ActiveUser.instance.IsBreathsPerMinute = breathsPerMinute;
          dlg.SetButtonTitle(dlg.Value.First, "Pacer Units: " + (ActiveUser.instance.IsBreathsPerMinute ? "breaths per minute" : "seconds per breath"));
        }
        break;
        
      case Button.BrokenSkinConductanceSensorFix:
        bool applyFix = dlgRes.Second == 0;
        // The setting is written only while connected with a WD device. The title then shows
        // whatever value SVClient holds, so without a write it shows the unchanged setting.
        if (SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.DeviceExists("WD"))
        {
          SVClient.instance.BrokenSkinConductanceSensorFix = applyFix;
        }
        dlg.SetButtonTitle(dlgRes.First, "Broken Skin Conductance Sensor Fix:  " + (SVClient.instance.BrokenSkinConductanceSensorFix ? "On" : "Off"));
        break;
        
      case Button.IgnoreHMDErrors:
        onIgnoreHMDErrors(dlgRes, dlg);
        break;
        
      case Button.IgnoreSensorErrors:
        onIgnoreSensorErrors(dlgRes, dlg);
        break;
        
      case Button.SkinConductanceUnits:
        onSkinConductanceUnits(dlgRes, dlg);
        break;
        
      default:
        base.performAction(button, dlgRes, ref dlg);
        break;
    }
  }
  
  private void onIgnoreHMDErrors(Pair<int, int> dlgRes, GUIUtilities.DialogWindowWithPopupsResult<Pair<int, int>> dlg)
  {
    // Looks up the chosen value by popup index in a new HMDOptions, stores it and shows it in the
    // title.
    if (dlgRes.First != prevDlgRes.First || dlgRes.Second != prevDlgRes.Second)
    {
      var options = new HMDOptions(SVClient.instance.mAdvancedGraphing);
      string key = HMDOptions.Options.IgnoredSensorErrors.ToString();
      string value = options.GetOptionValues(key)[dlgRes.Second];
      options.SetCurrentOptionValue(key, value, true);
      dlg.SetButtonTitle(dlgRes.First, "Disable Extra Signal Quality Test: " + value);
    }
  }
  
  private void onIgnoreSensorErrors(Pair<int, int> dlgRes, GUIUtilities.DialogWindowWithPopupsResult<Pair<int, int>> dlg)
  {
    // Uses the same device order as createButtons, so dlgRes.Second indexes the same value list
    // that filled the popup. If no listed device is present, value stays empty and the title ends
    // after the colon.
    if (dlgRes.First != prevDlgRes.First || dlgRes.Second != prevDlgRes.Second)
    {
      string value = string.Empty;
      
      if (SVClient.instance.DeviceExists("GP8"))
      {
        var options = new GP8Options(SVClient.instance.mAdvancedGraphing);
        string key = GP8Options.Options.IgnoredSensorErrors.ToString();
        value = options.GetOptionValues(key)[dlgRes.Second];
        options.SetCurrentOptionValue(key, value, true);
      }
      else if (SVClient.instance.DeviceExists("IFEEL"))
      {
        IFeelOptions options = new IFeelOptions(SVClient.instance.mAdvancedGraphing);
        string key = IFeelOptions.Options.IgnoredSensorErrors.ToString();
        value = options.GetOptionValues(key)[dlgRes.Second];
        options.SetCurrentOptionValue(key, value, true);
      }
      else if (SVClient.instance.DeviceExists("WD"))
      {
        var options = new WDOptions(SVClient.instance.mAdvancedGraphing);
        string key = WDOptions.Options.IgnoredSensorErrors.ToString();
        value = options.GetOptionValues(key)[dlgRes.Second];
        // For WD, a value other than None or All is preceded by writing None, so the key passes
        // through None before taking the chosen value. None and All are written only once.
        if (value != "None" && value != "All")
        {
          options.SetCurrentOptionValue(key, "None", true);
        }
        options.SetCurrentOptionValue(key, value, true);
      } 
      else if (SVClient.instance.DeviceExists("BioSignals"))
      {
        var options = new BioSignalsOptions(SVClient.instance.mAdvancedGraphing);
        string key = BioSignalsOptions.Options.IgnoredSensorErrors.ToString();
        value = options.GetOptionValues(key)[dlgRes.Second];
        options.SetCurrentOptionValue(key, value, true);
      } 
      else if (SVClient.instance.DeviceExists("CygnetCombiSensor"))
      {
        var options = new CygnetCombiSensorOptions(SVClient.instance.mAdvancedGraphing);
        string key = CygnetCombiSensorOptions.Options.IgnoredSensorErrors.ToString();
        value = options.GetOptionValues(key)[dlgRes.Second];
        options.SetCurrentOptionValue(key, value, true);
      }
      else if (SVClient.instance.DeviceExists("Iom2"))
      {
        var options = new Iom2Options(SVClient.instance.mAdvancedGraphing);
        string key = Iom2Options.Options.IgnoredSensorErrors.ToString();
        value = options.GetOptionValues(key)[dlgRes.Second];
        options.SetCurrentOptionValue(key, value, true);
      }
      
      dlg.SetButtonTitle(dlgRes.First, "Ignore Sensor Errors: " + value);
    }
  }

  private void onOpenSecondaryGraphingScreen(Pair<int, int> dlgRes, GUIUtilities.DialogWindowWithPopupsResult<Pair<int, int>> dlg)
  {
    // Index 0 opens the secondary graphing screen, then closes both the dialog and this panel's
    // own state. Indexes 1 and 2 turn auto open on or off, and change the title only when the
    // setting changes.
    if (dlgRes.Second == 0)
    {
      Singleton<SecondaryGraphingScreen>.Instance.Open(new Dictionary<string, string>() {{ "GraphingScreen", null }});
      dlg.Close();
      onClose();
    }
    else
    {
      bool alwaysOpen = dlgRes.Second == 1;
      bool curAlwaysOpen = SVClient.instance.AlwaysOpenSecondaryGraphScreenWithMatchingFeedback;
      if (alwaysOpen != curAlwaysOpen)
      {
        SVClient.instance.AlwaysOpenSecondaryGraphScreenWithMatchingFeedback = alwaysOpen;
        dlg.SetButtonTitle(dlg.Value.First, "Secondary Graphing Screen: " + (alwaysOpen ? "Auto" : "Manual"));
      }
    }
  }

  private void onUnlockMainMenu(Pair<int, int> dlgRes, GUIUtilities.DialogWindowWithPopupsResult<Pair<int, int>> dlg)
  {
    // Does nothing but close the panel unless a client is connected. Index 0 sets always-unlock, 2
    // clears it, and 1 leaves the setting as it is. The title is rewritten only when the setting
    // changes.
    if (SVClient.instance != null && SVClient.instance.IsConnected())
    {
      // Don't change always unlock main menu setting unless something changed
      if (dlgRes.Second == 0)
      {
        if (!SVClient.instance.AlwaysUnlockMainMenu)
        {
          SVClient.instance.AlwaysUnlockMainMenu = true;
          dlg.SetButtonTitle(dlg.Value.First, "Unlock Main Menu: " + (SVClient.instance.AlwaysUnlockMainMenu ? "Always" : "Manually"));
        }
      }
      else if (dlgRes.Second == 2 && SVClient.instance.AlwaysUnlockMainMenu)
      {
        SVClient.instance.AlwaysUnlockMainMenu = false;
        dlg.SetButtonTitle(dlg.Value.First, "Unlock Main Menu: " + (SVClient.instance.AlwaysUnlockMainMenu ? "Always" : "Manually"));
      }
      
      // Either always unlock main menu or unlock for this user only
      if (dlgRes.Second == 0 || dlgRes.Second == 1)
      {
        // Indexes 0 and 1 both unlock now: they mark the coach complete, send SVSendCoachCompleted
        // only when it was not already complete, and open the main menu.
        if (!ActiveUser.instance.IsCompletedCoach())
        {
          ActiveUser.instance.SetCompletedCoach(true);
          SVClient.instance.SVSendCoachCompleted();
        }

        // mark coach section complete
        if (!ActiveUser.instance.IsCompletedCoach())
        {
          ActiveUser.instance.SetCompletedCoach(true);
        }

        Nav.instance.OpenSection(Nav.Section.MainMenu);
      }
    }
    
    // Every selection here closes the panel, including when no client is connected.
    onClose();
  }

  /// <summary>
  /// Splits an exported file path into a folder label (First) and the file name (Second) for the
  /// export message. If removing the data root text shortens the path, the label is the root's last
  /// folder joined with the path's directory below the root. Otherwise it is the path's full
  /// directory.
  /// </summary>
  private static Pair<string, string> ParseMultisessionPath(string path)
  {
    Pair<string, string> res = new Pair<string, string>();
    
    // With no client the root is empty, and the fallback below is used.
    string strippedDataDir = SVClient.instance != null ? SVClient.instance.RootDataDirectoryPath : string.Empty;
    
    res.Second = System.IO.Path.GetFileName(path);
    bool badRes = true;
    
    if (strippedDataDir.Length > 0)
    {
      // A trailing separator is dropped from the root, so the remainder keeps its leading
      // separator. That separator is removed after the directory is taken.
      char lastChar = strippedDataDir[strippedDataDir.Length - 1];      
      if (lastChar == System.IO.Path.DirectorySeparatorChar || lastChar == System.IO.Path.AltDirectorySeparatorChar)
        strippedDataDir = strippedDataDir.Remove(strippedDataDir.Length - 1);
      
      // Example: root C:\Data\ becomes C:\Data, so path C:\Data\User1\ms.csv leaves \User1\ms.csv.
      // Its directory \User1 loses the leading separator, giving First = Data\User1 and Second =
      // ms.csv.
      string trimmedPath = path.Replace(strippedDataDir, null);
      if (trimmedPath.Length != path.Length)
      {
        trimmedPath = System.IO.Path.GetDirectoryName(trimmedPath);
	      
        if (trimmedPath.Length > 0)
        {
          string subPath = System.IO.Path.GetFileName(strippedDataDir);

          char firstChar = trimmedPath[0];
          if (firstChar == System.IO.Path.DirectorySeparatorChar || firstChar == System.IO.Path.AltDirectorySeparatorChar)
            trimmedPath = trimmedPath.Remove(0, 1);

          res.First = System.IO.Path.Combine(subPath, trimmedPath);
		      
          badRes = false;
        }
      }
    }
    
    if (badRes)
    {
      // Fallback when there is no root or the path does not contain it: the label is the full
      // directory of the path.
      res.First = System.IO.Path.GetDirectoryName(path);
    }
    
    return res;
  }
  
  public void ExportMultisession()
  {
    // Starts an export only when a client is connected and no export is pending.
    if (SVClient.instance != null && SVClient.instance.IsConnected() && !exportingMultisession)
    {
      exportingMultisession = true;
      
      // If an earlier result asked PassUpdate to unsubscribe and that has not happened yet,
      // clearing the flag keeps the existing subscription rather than adding a second one. The
      // handler then runs once for each result.
      if (!unsubscribeFromNewSessionNotifications)
      {
        SVClient.instance.NewSessionEventHandler += OnNewSessionEvent;
      }
      else
      {
        unsubscribeFromNewSessionNotifications = false;
      }
      
      SVClient.instance.SVExportMultisession();
    }
  }
  
  void OnNewSessionEvent(SVClient.NewSessionEventType eventType, string path)
  {
    // Ignores all other event types. A multisession result ends the pending export, asks
    // PassUpdate to drop the subscription and shows a low-modality OK message. The message names
    // the file and the folder label from ParseMultisessionPath.
    if (eventType == SVClient.NewSessionEventType.Multisession)
    {
      unsubscribeFromNewSessionNotifications = true;
      exportingMultisession= false;
      
      Pair<string, string> msStr = ParseMultisessionPath(path);

      string msg = "A ";
      msg += msStr.Second;
      msg += " file has been exported to your ";
      msg += msStr.First;
      msg += " folder. There are also individual session .csv files stored in this folder. Excel can open .csv files to display the raw " + Config.Current.ProductName + " data.";
      // The templates note is left out for the PPZ version.
      if (Config.CurrentVersion.Value != Version.PPZ)
      {
        msg += " There are also special Excel templates designed for easy viewing and printing of Alive .csv files available at www.excel-templates.example/aliveexcel";
      }
      
      GUIUtilities.Instance.MessageBox("Multisession", msg, DialogWindow.Type.OK, GUIUtilities.DialogWindowModalityClass.Low, false);
    }
  }
  
  private void onSkinConductanceUnits(Pair<int, int> dlgRes, GUIUtilities.DialogWindowWithPopupsResult<Pair<int, int>> dlg)
  {
    // Only BioSignals devices get this button. The title is rebuilt from
    // SVClient.SkinConductanceUnitsLabel, not from value, so it shows whatever label SVClient
    // reports after the change.
    if (dlgRes.First != prevDlgRes.First || dlgRes.Second != prevDlgRes.Second)
    {
      string value = string.Empty;
      
      if (SVClient.instance.DeviceExists("BioSignals"))
      {
        var options = new BioSignalsOptions(SVClient.instance.mAdvancedGraphing);
        string key = BioSignalsOptions.Options.SkinConductanceUnits.ToString();
        value = options.GetOptionValues(key)[dlgRes.Second];
        options.SetCurrentOptionValue(key, value, true);
      }
      
      dlg.SetButtonTitle(dlgRes.First, GetSkinConductanceUnitsButtonTitle());
    }
  }
  
  private string GetSkinConductanceUnitsButtonTitle()
  {
    // Used both for the first title in createButtons and for the refresh after a change.
    return "Skin Conductance Units: " + SVClient.SkinConductanceUnitsLabel;
  }
}
