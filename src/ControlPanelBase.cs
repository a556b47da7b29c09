/*
 * Shared lifecycle for options panels shown as a popup dialog. PassUpdate opens the dialog when
 * the client is connected and the run mode and version allow it, or when forced. Subclasses supply
 * buttons and ids through createButtons, and a Close button is appended last. If canShowPanel
 * refuses, a registration message is shown and activation requested, and later updates poll
 * getProduct until its status settles. PassOnGUI calls performAction only when the selection
 * changes, mapping the button index to its id.
 */
using UnityEngine;
using System.Collections.Generic;
using TeldeTix;
using TeldeTix.Project;
using static Util;
using TeldeTix.Biofeedback.Extensions;
using VacuumShaders.Fragmentum;

#pragma warning disable CS0618

public class ControlPanelBase
{
  /// <summary>
  /// Dialog position is mapped to these ids through the buttons array, not through their numeric
  /// values.
  /// </summary>
  protected enum Button
  {
    ClinicalControlPanel,
    PioneerControlPanel,
    BreathPacerOptions,
    BioSignalsControlPanel,
    GP8AmpControlPanel,
    GraphColorScheme,
    AdaptiveBreathPacer,
    BackgroundSounds,
    RecordAudio,
    IgnoreFirstXSecondsOfSession,
    CustomBreathPacer,
    UnlockMainMenu,
    ExportAllSessions,
    OpenSecondaryGraphingScreen,
    SetDifficultyLevel,
    EnableCoachSuggestions,
    SetPacerUnits,
    BrokenSkinConductanceSensorFix,
    IgnoreSensorErrors,
    IgnoreHMDErrors,
    DetailedSessionReviewOnly,
    SkinConductanceUnits,
    PPGLEDPower,
    PPGLEDEmitterType,
    BluetoothTXPower,
    RespirationBeltDetection,
    Close
  }
  
  /// <summary>
  /// The open dialog, or null when closed. Its Value is (button index, popup entry), where a
  /// negative first item means nothing is selected.
  /// </summary>
  GUIUtilities.DialogWindowWithPopupsResult<Pair<int, int>> dlg = null;
  /// <summary>
  /// Non-null while the registration message is shown, which stops the panel from opening until
  /// PassUpdate closes it.
  /// </summary>
  GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> registrationDlg = null;
  /// <summary>
  /// Selection seen on the previous OnGUI pass. It starts at (-1, -1), so the first real selection
  /// counts as a change.
  /// </summary>
  protected Pair<int, int> prevDlgRes = new Pair<int, int>(-1, -1);
  bool visible = false;
  /// <summary>
  /// Button ids in dialog order: the list from createButtons plus Close.
  /// </summary>
  Button[] buttons;
  
  protected string Title
  {
    get;
    set;
  }
  
  protected string Message
  {
    get;
    set;
  }
  
  protected string ProductVersionName
  {
    get;
    set;
  }
  
  public ControlPanelBase()
  {
    Title = "";
    Message = "";
    ProductVersionName = "";
  }
  
  protected virtual bool canShowPanel()
  {
    return true;
  }
  
  protected virtual List<Button> createButtons(ref GUIUtilities.DialogWindowWithPopupsResult<Pair<int, int>> dlg)
  {
    return new List<Button>();
  }
    
  protected virtual void requestActivation()
  {
  }
  
  protected virtual TeldeTix.Activation.IProduct getProduct()
  {
    return null;
  }

  public virtual void PassUpdate(bool forceOpen)
  {
    // Forcing skips the Review, SingleLevel and ZALRIRA restrictions and the Visible check, but
    // not the connection check.
    if (!Singleton<SecondaryGraphingScreen>.Instance.IsOpening && registrationDlg == null && (forceOpen || Visible)) 
    {
      if (SVClient.instance != null && SVClient.instance.IsConnected() && 
          (forceOpen || (SVClient.instance.GetRunMode() != SVClient.RunMode.Review && SVClient.instance.GetRunMode() != SVClient.RunMode.SingleLevel && // don't show in Review or SingleLevel modes
                         Config.CurrentVersion.Value != Version.ZALRIRA))) // don't allow when ZALRIRA personality
      {
        if (canShowPanel())
        {
          // Checking for an existing dialog keeps repeated updates from building a second one.
          if (dlg == null)
          {
            dlg = GUIUtilities.Instance.AdvancedPromptDialog(Title, Message, GUIUtilities.DialogWindowModalityClass.High, true); // high modality prevents user from changing anything in the main menu
            dlg.SetButtonMaxHeight(50f * FontProvider.LayoutVerticalRatio);
            
            var buts = createButtons(ref dlg);
            
            dlg.AddButton("Close", null, false, PromptDialog.ButtonAnchor.Bottom);
            buts.Add(Button.Close);
            
            buttons = buts.ToArray();
            
            visible = true;
          }
        }
        else
        {
          registrationDlg = GUIUtilities.Instance.MessageBox(string.Empty, "Checking Registration of " + Config.Current.ProductName + " " + ProductVersionName + " ...\n\nIf you do not see a trial or registration window appear please minimize " + Config.Current.ProductName + " or check the task bar at the bottom of your computer screen for the trial or activation window.", DialogWindow.Type.NoButtons, GUIUtilities.DialogWindowModalityClass.High, true);
          requestActivation();
        }
      }
    }
    else
    {
      // While the registration message is up, this waits for the product to leave Pending. Trial
      // or Registered closes the message and refreshes the page, leaving Visible set so a later
      // update opens the panel. Any other status closes it and hides the panel.
      if (registrationDlg != null && SVClient.instance != null && SVClient.instance.IsConnected()) 
      {          
        var product = getProduct();
        if (product != null && product.Status != TeldeTix.Activation.ProductStatus.Pending)
        {
          if (product.Status == TeldeTix.Activation.ProductStatus.Trial || product.Status == TeldeTix.Activation.ProductStatus.Registered)
          {
            registrationDlg.Close();
            registrationDlg = null;

            MainMenuNav.instance.RefreshCurrentPage();
          }
          else
          {
            registrationDlg.Close();
            registrationDlg = null;
            Visible = false;
          }
        }
      }
    }
  }

  protected virtual void onClose()
  {
    // Clears visible directly rather than through the Visible setter.
    if (dlg != null)
    {
      dlg.Close();
      dlg = null;
    }
    visible = false;
  }
  
  protected virtual void performAction(Button button, Pair<int, int> dlgRes, ref GUIUtilities.DialogWindowWithPopupsResult<Pair<int, int>> dlg)
  {
    
    if (button == Button.Close)
      onClose();
  }
  
  public virtual void PassOnGUI()
  {
    if (dlg != null)
    {
      Pair<int, int> dlgRes = dlg.Value;
      // Nothing selected: the state is recorded so the next real selection counts as a change.
      if (dlgRes.First < 0)
      {
        prevDlgRes = dlgRes;
        return;
      }
      
      // Example: previous (3,1) and current (3,1) does nothing; current (3,2) calls performAction
      // with buttons[3].
      if (prevDlgRes.First != dlgRes.First || prevDlgRes.Second != dlgRes.Second)
      {
        performAction(buttons[dlgRes.First], dlgRes, ref dlg);
      }
      
      prevDlgRes = dlgRes;
    }
  }

  public bool Visible
  {
    get
    {
      return visible;
    }
    set
    {
      // Setting false while the dialog is open closes it. Setting true only lets the next
      // PassUpdate open it.
      if (visible != value)
      {
        visible = value;
        if (!visible && dlg != null)
        {
          onClose();
        }
      }
    }
  }

  protected int GetButtonIndex(Button button)
  {
    // Returns -1 when the id is absent or the dialog has not been built yet.
    if (buttons != null)
    {
      for (int i = 0; i < buttons.Length; i++)
      {
        if (button == buttons[i])
          return i;
      }
    }
    
    return -1;
  }
}
