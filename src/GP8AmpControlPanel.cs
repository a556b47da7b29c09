/*
 * Control panel whose only option button selects the respiration belt detection setting stored
 * through GP8Options. createButtons adds that popup button only when the option is available,
 * labels it with the current value and lists all values. It always adds three spacers and returns
 * the Button ids it added. performAction handles that id itself and passes every other button to
 * the base class.
 */
using System.Collections.Generic;
using static GUIUtilities;
using UnityEngine;
using static Util;

/// <summary>
/// A control panel that exposes various controls for the GP8 VPG devices.
/// </summary>
public sealed class GP8AmpControlPanel : ControlPanelBase
{
    public GP8AmpControlPanel()
    {
        Title = "GP8 Amp Control Panel";
    }

    public static bool OptionsAvailable
    {
        get { return GP8Options.IsOptionAvailable(GP8Options.Options.RespirationBeltDetection.ToString()); }
    }

    protected override List<Button> createButtons(ref DialogWindowWithPopupsResult<Pair<int, int>> dlg)
    {
        var buttons = new List<Button>();

        // The same availability check backs OptionsAvailable, so the button exists exactly when
        // that property is true.
        if (GP8Options.IsOptionAvailable(GP8Options.Options.RespirationBeltDetection.ToString()))
        {
            var options = new GP8Options(SVClient.instance.mAdvancedGraphing);
            var key = GP8Options.Options.RespirationBeltDetection.ToString();
            var optionValues = options.GetOptionValues(key);
            var respirationBeltButtonText = options.GetCurrentOptionValue(key);
            dlg.AddButton("Respiration Belt: " + respirationBeltButtonText, optionValues.ToArray());
            buttons.Add(Button.RespirationBeltDetection);
        }

        dlg.AddButtonSpacer();
        dlg.AddButtonSpacer();
        dlg.AddButtonSpacer();

        return buttons;
    }

    protected override void performAction(Button button, Pair<int, int> dlgRes,
        ref DialogWindowWithPopupsResult<Pair<int, int>> dlg)
    {
        if (button == Button.RespirationBeltDetection)
        {
            OnRespirationBeltDetectionChanged(dlgRes, dlg);
        }
        else
        {
            base.performAction(button, dlgRes, ref dlg);
        }
    }

    private void OnRespirationBeltDetectionChanged(Pair<int, int> dlgRes, DialogWindowWithPopupsResult<Pair<int, int>> dlg)
    {
        // Acts only when the selection differs from prevDlgRes. dlgRes.Second indexes the option's
        // value list, and that value is stored as the current one. dlgRes.First is passed to
        // SetButtonTitle so the label shows the new value.
        if (dlgRes.First != prevDlgRes.First || dlgRes.Second != prevDlgRes.Second)
        {
            var options = new GP8Options(SVClient.instance.mAdvancedGraphing);
            var key = GP8Options.Options.RespirationBeltDetection.ToString();
            var value = options.GetOptionValues(key)[dlgRes.Second];
            options.SetCurrentOptionValue(key, value);
            dlg.SetButtonTitle(dlgRes.First, "Respiration Belt: " + value);
        }
    }
}
