/*
 * Builds the control panel buttons for the options dialog and acts on the one chosen. For each
 * dialog button, createButtons adds a matching Button value to the returned list in the same
 * order. performAction opens the matching panel and passes any other value to the base class.
 * Which buttons appear depends on whether the build is clinical, which main menu page is open, and
 * whether the biosignal and amp panels report available options.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Implements handling a dialog window with application options and control panels.
/// </summary>
public class OptionsControlPanel
:	ControlPanelBase
{
	public OptionsControlPanel()
	{
		Title = "Control Panels:";
	}


	protected override List<Button> createButtons( ref GUIUtilities.DialogWindowWithPopupsResult<Util.Pair<int,int>> dlg )
	{
		List<Button> buttons = new List<Button>();
		
		dlg.AddButton( "Clinical Control Panel", null, false, PromptDialog.ButtonAnchor.Top );
		buttons.Add( Button.ClinicalControlPanel );

		// The Pioneer panel appears only in clinical builds.
		if ( SVClient.instance.IsClinicalVersion )
		{
			dlg.AddButton( "Pioneer Control Panel", null, false, PromptDialog.ButtonAnchor.Top );
			buttons.Add( Button.PioneerControlPanel );
		}

		//put breath pacer options on mainMenu only
		if ( MainMenuNav.instance != null && MainMenuNav.instance.GetCurrentPage() != MainMenuNav.MMPage.SetPacer )
		{
			// Added when a main menu exists and is not already on the pacer page.
			dlg.AddButton( "Breath Pacer Options", null, false, PromptDialog.ButtonAnchor.Top );
			buttons.Add( Button.BreathPacerOptions );
		}
		
		// BioSignals and GP8 Amp panels each need both a clinical build and available options.
		if ( SVClient.instance.IsClinicalVersion && BioSignalsControlPanel.OptionsAvailable )
		{
			dlg.AddButton( "BioSignals Control Panel", null, false, PromptDialog.ButtonAnchor.Top );
			buttons.Add( Button.BioSignalsControlPanel );
		}
		if ( SVClient.instance.IsClinicalVersion && GP8AmpControlPanel.OptionsAvailable )
		{
			dlg.AddButton( "GP8 Amp Control Panel", null, false, PromptDialog.ButtonAnchor.Top );
			buttons.Add( Button.GP8AmpControlPanel );
		}
		return buttons;
	}


	protected override void performAction(
		Button                                      button,
		Util.Pair<int,int>                             dlgRes,
		ref GUIUtilities.DialogWindowWithPopupsResult<Util.Pair<int,int>> dlg )
	{
		switch ( button )
		{
			case Button.ClinicalControlPanel:
				ControlPanelsManager.ShowControlPanel( ControlPanelsManager.ControlPanel.Clinical, false );
				break;
			case Button.PioneerControlPanel:
				ControlPanelsManager.ShowControlPanel( ControlPanelsManager.ControlPanel.Pioneer, false );
				break;

			case Button.BreathPacerOptions:
				MainMenuNav.instance.Open( MainMenuNav.MMPage.SetPacer );
				// The pacer page opens inside the main menu, so this dialog is closed; the other
				// cases leave it open.
				onClose();
				break;
			case Button.BioSignalsControlPanel:
				// When the PPG LED power option is available, the PPG panel of the raw BVP trace
				// opens instead of the general BioSignals panel.
				if ( BioSignalsOptions.IsOptionAvailable( BioSignalsOptions.Options.PPGLEDPower.ToString( ) ) )
				{
					GraphTrainingPageRawBVPTrace.OpenPPGControlPanel();
				}
				else
				{
					ControlPanelsManager.ShowControlPanel( ControlPanelsManager.ControlPanel.BioSignals, false );
				}
				break;
			case Button.GP8AmpControlPanel:
				ControlPanelsManager.ShowControlPanel( ControlPanelsManager.ControlPanel.GP8Amp, false );
				break;
			default:
				base.performAction(button,dlgRes,ref dlg);
				break;
		}
	}
}
