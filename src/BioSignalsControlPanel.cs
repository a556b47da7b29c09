/*
 * Builds a control panel whose dropdown buttons let the user pick BioSignals device settings: PPG
 * LED power, PPG LED emitter type and Bluetooth TX power, each offered only when that option is
 * available. createButtons fills the dialog and returns the list of option buttons in the order
 * they were added, and performAction later receives one of those buttons together with the
 * dialog's (button index, option index) result pair. Each handler reads the option's value list
 * through a new BioSignalsOptions, stores the picked value and retitles the button. A modal alert
 * held in a field is drawn on every PassOnGUI and is hidden when the panel closes.
 */
using TeldeTix;
using TeldeTix.UnityEngine;

using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using static Util;


public sealed class BioSignalsControlPanel: ControlPanelBase {

	//--------------------------------------------------------------------------------------------
	// Constructors & Destructors Region - START
	//--------------------------------------------------------------------------------------------

	#region Constructors and Destructors

	public BioSignalsControlPanel() {
		Title = "BioSignals Control Panel";
	}

	#endregion Constructors and Destructors

	//--------------------------------------------------------------------------------------------
	// Constructors & Destructors Region - END
	//--------------------------------------------------------------------------------------------


	//--------------------------------------------------------------------------------------------
	// Fields Region - START
	//--------------------------------------------------------------------------------------------

	#region Fields

	private DialogWindowUtils.MessageBox bluetoothTXPowerSelectorAlert;

	#endregion Fields

	//--------------------------------------------------------------------------------------------
	// Fields Region - END
	//--------------------------------------------------------------------------------------------


	//--------------------------------------------------------------------------------------------
	// Public Parameters Region - START
	//--------------------------------------------------------------------------------------------

	#region Public Parameters

	public static bool OptionsAvailable {
		// Checks PPG LED power and Bluetooth TX power only; the emitter type button is never added
		// on its own, so it needs no separate check.
		get {
			return BioSignalsOptions.IsOptionAvailable(BioSignalsOptions.Options.PPGLEDPower.ToString()) ||
				BioSignalsOptions.IsOptionAvailable(BioSignalsOptions.Options.BluetoothTXPower.ToString());
		}
	}

	#endregion Public Parameters

	//--------------------------------------------------------------------------------------------
	// Public Parameters Region - END
	//--------------------------------------------------------------------------------------------


	//--------------------------------------------------------------------------------------------
	// Methods Region - START
	//--------------------------------------------------------------------------------------------

	#region Methods

	#region Protected Methods

	protected override List<ControlPanelBase.Button> createButtons(
		ref GUIUtilities.DialogWindowWithPopupsResult<Util.Pair<int, int>> dlg) {
		List<ControlPanelBase.Button> buttons = new List<ControlPanelBase.Button>();

		var biosignalsOptions = new BioSignalsOptions(SVClient.instance.mAdvancedGraphing);

		if (BioSignalsOptions.IsOptionAvailable(BioSignalsOptions.Options.PPGLEDPower.ToString())) {
			var buttonTitle = BioSignalsOptions.Options.PPGLEDPower.ToString();
			var options = biosignalsOptions.GetOptionValues(buttonTitle);
			var currentOption = biosignalsOptions.GetCurrentOptionValue(buttonTitle);

			// The title shows the value current when the panel is built, and every entry of the
			// option list becomes a dropdown entry.
			dlg.AddButton("PPG LED Power: " + currentOption, options.ToArray());
			buttons.Add(ControlPanelBase.Button.PPGLEDPower);

			// The emitter type button sits inside the PPG LED power branch, so the two buttons
			// always appear together or not at all.
			buttonTitle = BioSignalsOptions.Options.PPGLEDEmitterType.ToString();
			options = biosignalsOptions.GetOptionValues(buttonTitle);
			currentOption = biosignalsOptions.GetCurrentOptionValue(buttonTitle);

			dlg.AddButton("PPG LED: " + currentOption, options.ToArray(), false);
			buttons.Add(ControlPanelBase.Button.PPGLEDEmitterType);
		}

		if (BioSignalsOptions.IsOptionAvailable(BioSignalsOptions.Options.BluetoothTXPower.ToString())) {
			var buttonTitle = BioSignalsOptions.Options.BluetoothTXPower.ToString();
			var options = new List<string>(biosignalsOptions.GetOptionValues(buttonTitle));
			// The first Bluetooth value is dropped from the displayed list, so displayed indexes
			// are one lower than indexes into the full list; OnBluetoothTXPowerChanged adds the 1
			// back.
			options.RemoveAt(0);

			dlg.AddButton("Bluetooth Signal Strength", options.ToArray());
			buttons.Add(ControlPanelBase.Button.BluetoothTXPower);
		}

		// The spacers are added to the dialog but not to the returned list.
		dlg.AddButtonSpacer();
		dlg.AddButtonSpacer();
		dlg.AddButtonSpacer();

		return buttons;
	}

	protected override void performAction(ControlPanelBase.Button button, Util.Pair<int, int> dlgRes,
		ref GUIUtilities.DialogWindowWithPopupsResult<Util.Pair<int, int>> dlg) {
		switch (button) {
			case ControlPanelBase.Button.PPGLEDPower: {
				OnPPGLEDPowerChanged(dlgRes, dlg);
				break;
			}
			case ControlPanelBase.Button.PPGLEDEmitterType: {
				OnPPGLEDEmitterTypeChanged(dlgRes, dlg);
				break;
			}
			case ControlPanelBase.Button.BluetoothTXPower: {
				OnBluetoothTXPowerChanged(dlgRes, dlg);
				break;
			}
			// Buttons not handled here fall through to the base panel.
			default: {
				base.performAction(button, dlgRes, ref dlg);
				break;
			}
		}
	}

	private void OnPPGLEDPowerChanged(
		Util.Pair<int, int> dlgRes,
		GUIUtilities.DialogWindowWithPopupsResult<Util.Pair<int, int>> dlg) {
		// The handler acts only when the result pair differs from prevDlgRes, so a result that has
		// not changed since the previous one is not written again.
		if (dlgRes.First != prevDlgRes.First
			|| dlgRes.Second != prevDlgRes.Second) {
			var biosignalsOptions = new BioSignalsOptions(SVClient.instance.mAdvancedGraphing);
			var option = BioSignalsOptions.Options.PPGLEDPower.ToString();
			// The whole list was shown for this option, so the selected index maps to the value
			// with no shift; dlgRes.First is the dialog's own button index, which is what
			// SetButtonTitle expects.
			var optionValue = biosignalsOptions.GetOptionValues(option)[dlgRes.Second];
			biosignalsOptions.SetCurrentOptionValue(option, optionValue, true);
			dlg.SetButtonTitle(dlgRes.First, "PPG LED Power: " + optionValue);
		}
	}

	private void OnPPGLEDEmitterTypeChanged(
		Util.Pair<int, int> dlgRes,
		GUIUtilities.DialogWindowWithPopupsResult<Util.Pair<int, int>> dlg) {
		if (dlgRes.First != prevDlgRes.First
			|| dlgRes.Second != prevDlgRes.Second) {
			var biosignalsOptions = new BioSignalsOptions(SVClient.instance.mAdvancedGraphing);
			var option = BioSignalsOptions.Options.PPGLEDEmitterType.ToString();
			var optionValue = biosignalsOptions.GetOptionValues(option)[dlgRes.Second];
			biosignalsOptions.SetCurrentOptionValue(option, optionValue, true);
			dlg.SetButtonTitle(dlgRes.First, "PPG LED: " + optionValue);
		}
	}

	private void OnBluetoothTXPowerChanged(
		Util.Pair<int, int> dlgRes,
		GUIUtilities.DialogWindowWithPopupsResult<Util.Pair<int, int>> dlg) {
		if (dlgRes.First != prevDlgRes.First
			|| dlgRes.Second != prevDlgRes.Second) {

			// When the BioSignals device is connected over Bluetooth, the stored value is left
			// unchanged and only the alert is shown.
			if (SVClient.IsBluetoothDevice(SVClient.instance.FindDevice("BioSignals"))) {
				// Any alert still open is hidden before its reference is replaced, so at most one
				// is kept.
				if (bluetoothTXPowerSelectorAlert != null) {
					bluetoothTXPowerSelectorAlert.Hide();
				}

				bluetoothTXPowerSelectorAlert = new DialogWindowUtils.MessageBox(new DialogWindowUtils.MessageBoxParameters {
					Caption = "",
					Text = "You must restart Alive with the BioSignals One connected via USB cable in order to change this selection.",
					DialogWindowType = DialogWindow.Type.OK,
					DialogWindowModalityClass = GUIUtilities.DialogWindowModalityClass.High,
					ModalDialogWindow = true
				});
				bluetoothTXPowerSelectorAlert.Show();
			} else {
				var biosignalsOptions = new BioSignalsOptions(SVClient.instance.mAdvancedGraphing);
				var option = BioSignalsOptions.Options.BluetoothTXPower.ToString();
				// The index is shifted back by one to undo the removal done in createButtons: with
				// values [a, b, c] the dropdown shows [b, c], and picking index 1 reads values[2],
				// which is c.
				var optionValue = biosignalsOptions.GetOptionValues(option)[dlgRes.Second + 1];
				biosignalsOptions.SetCurrentOptionValue(option, optionValue, true);
				// Unlike the initial title, this one appends the chosen value.
				dlg.SetButtonTitle(dlgRes.First, "Bluetooth Signal Strength: " + optionValue);
			}
		}
	}

	public override void PassOnGUI() {
		base.PassOnGUI();

		// The alert must be rendered on each GUI pass to stay on screen; it is drawn until onClose
		// hides it and clears the field.
		if (bluetoothTXPowerSelectorAlert != null) {
			bluetoothTXPowerSelectorAlert.Render();
		}
	}

	protected override void onClose() {
		base.onClose();

		if (bluetoothTXPowerSelectorAlert != null) {
			bluetoothTXPowerSelectorAlert.Hide();
			bluetoothTXPowerSelectorAlert = null;
		}
	}

	#endregion Protected Methods

	#endregion Methods

	//--------------------------------------------------------------------------------------------
	// Methods Region - END
	//--------------------------------------------------------------------------------------------
}
