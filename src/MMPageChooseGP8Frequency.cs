/*
 * Shows a page that asks the user to pick the mains frequency for a connected GP8 device and
 * stores the choice. When no GP8 is present, InitPage sends the user straight to user selection.
 * Otherwise it loads the background and builds one RollButton per option value from GP8Options.
 * LayoutPage sizes the background and a group inside it that holds the explanatory label and the
 * buttons. PassOnGUIPage draws them and forwards a click to GP8FrequencyClicked, which saves the
 * choice into GP8Options and the PlayerPrefs flag that NeedSetGP8Frequency reads, then moves on to
 * user selection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.UnityEngine;


public class MMPageChooseGP8Frequency : MMPageBase
{
	private float backgroundPercentX = 0.8f;
	private float backgroundPercentY = 0.35f;
	private float minBackgroundWidth = 200.0f;
	private float minBackgroundHeight = 220.0f;
	/// <summary>
	/// The fraction of the content width that LayoutPage takes off the background width.
	/// </summary>
	private float frequencyButtonPercentX = 0.15f;
	private float frequencyButtonRatio = 2.5f;
	private float frequencyButtonSpacing = 2f;
	private float frequencyNameButtonSpacing = 4f;
	private float labelSpacing = 20.0f;
	private float groupPercentBackgroundX = 900 / 1000f;
	private float groupPercentBackgroundY = 900 / 1000f;
	private RollButton[] gp8Frequencies;
	private GP8Options gp8Options = new GP8Options(false);
	private Rect backgroundImageRect;
	private Texture backgroundImage;
	private Rect groupRect;
	private Rect labelRect;
	private TeldeTix.UnityEngine.GUIStyle labelStyle = new TeldeTix.UnityEngine.GUIStyle();
	private readonly string welcomeText = "For accurate ECG and EMG measurements please choose the electrical frequency in your country. \n\nFor the U.S. choose 60Hz. For most other countries choose 50Hz.";

	// Properties

	// Static properties
	public static bool											NeedSetGP8Frequency
																{
																	get
																	{
																		bool needSet = false;
																		if (SVClient.instance != null && SVClient.instance.IsConnected()
																			&& SVClient.instance.DeviceExists("GP8"))
																		{
																			// The key defaults to 1, so the page is requested
																			// until a choice has been saved as 0. Without a
																			// connected client that reports a GP8, the result is
																			// false.
																			needSet = PlayerPrefs.GetInt("NeedSetGP8Frequency", 1) != 0;
																		}
																		return needSet;
																	}
																	private set
																	{
																	}
																}

	// Overrided properties
	public override bool										Enabled
																{
																	get { return enabled; }
																	set
                                                                    {
																		enabled = value;
                                                                    }
																}

	// Public Instance Methods
	public override void InitPage(MainMenuNav.MMPage page)
	{
		bool gp8NotAvailableNowWarningNeeded = false;
		if (!SVClient.instance.DeviceExists("GP8"))
		{
			gp8NotAvailableNowWarningNeeded = true;
		}
		if (gp8NotAvailableNowWarningNeeded)
		{
			Nav.instance.OpenSection(Nav.Section.ChooseUser);
		}
		else
		{
			backgroundImage = TeldeTix.Resources.Load<Texture>("gui/MainMenu/UserBackground");
			// Buttons are built from whatever option values GP8Options lists for the frequency
			// option, so their number and texts follow that list.
			List<string> availableFrequencies = gp8Options.GetOptionValues(GP8Options.Options.GP8Frequency.ToString());
			gp8Frequencies = new RollButton[availableFrequencies.Count];
			for (int i = 0; i < gp8Frequencies.Length; i++)
			{
				gp8Frequencies[i] = new RollButton(RollButton.Type.Default, availableFrequencies[i]);
			}
			labelStyle.font = Calc.DefaultFontProvider.GetFont(16);
			labelStyle.normal.textColor = new Color(0f, 0f, 0f, 1.0f);
			labelStyle.wordWrap = true;
			labelStyle.clipping = TextClipping.Clip;
			labelStyle.alignment = TextAnchor.UpperLeft;
		}
	}

	public override void LayoutPage()
	{
		if (SVClient.instance.DeviceExists("GP8"))
		{
			MainMenuLayout.instance.SetLeftBarCaption("GP8 connected.");
		}
		MainMenuLayout.instance.SetLeftBarLabel(welcomeText);
		MainMenuLayout.instance.EnableDropdownList(false);
		MainMenuLayout.instance.VersionNumberShown = false;
		MainMenuLayout.instance.LargeFontsOptionEnabled = false;
		Vector2 constraints = new Vector2(0.0f, 20.0f);
		backgroundImageRect = Calc.SizeRectInRect(mainContentRect, backgroundPercentX, backgroundPercentY, Calc.Align.CenterCenter, constraints, 0.0f, true);
		// Grows an undersized background to the minimum while keeping its centre. For example, a
		// height of 180 moves up by (220 - 180) / 2 = 20 and becomes 220.
		if (backgroundImageRect.height < minBackgroundHeight)
		{
			backgroundImageRect.y -= (minBackgroundHeight - backgroundImageRect.height) / 2.0f;
			backgroundImageRect.height = minBackgroundHeight;
		}
		if (backgroundImageRect.width < minBackgroundWidth)
		{
			backgroundImageRect.x -= (minBackgroundWidth - backgroundImageRect.width) / 2.0f;
			backgroundImageRect.width = minBackgroundWidth;
		}
		float frequencyButtonWidth = frequencyButtonPercentX * mainContentRect.width;
		float frequencyButtonHeight = frequencyButtonWidth / frequencyButtonRatio;
		// The background loses one button width, which for a content area 1000 wide is 0.15 * 1000
		// = 150.
		backgroundImageRect.width -= frequencyButtonWidth;
		float posX = backgroundImageRect.x;
		float width = backgroundImageRect.width;
		float posY = backgroundImageRect.y;
		groupRect = Calc.SizeRectInRect(backgroundImageRect, groupPercentBackgroundX, groupPercentBackgroundY, Calc.Align.CenterCenter, new Vector2(0, 0), 0, true);
		GUIContent contentLabel = new GUIContent(welcomeText);
		float labelHeight = labelStyle.CalcHeight(contentLabel, groupRect.width);
		// The height left after the label and its spacing is split into two rows, then reduced by
		// the gap between buttons. Example: a group height of 300 and a label height of 100 give
		// (300 - 100 - 20) / 2 - 4 = 86.
		frequencyButtonHeight = (groupRect.height - labelHeight - labelSpacing) / 2f;
		frequencyButtonHeight -= frequencyNameButtonSpacing;
		
		width = groupRect.width;
		// Positions start at zero because the label and buttons are drawn inside
		// GUI.BeginGroup(groupRect), which makes their rectangles relative to the group.
		posX = 0;
		posY = 0;
		labelRect = new Rect(posX, posY, width, labelHeight);
		posY += labelRect.height + labelSpacing;
		for (int i = 0; i < gp8Frequencies.Length; i++)
		{
			// Example with a label height of 100 and a button height of 86: the buttons start at y
			// 120 and 210.
			gp8Frequencies[i].rect = new Rect(posX, posY, width, frequencyButtonHeight);
			gp8Frequencies[i].Build();
			posY += frequencyButtonHeight + frequencyNameButtonSpacing;
		}
	}

	public override void PassOnGUIPage()
	{
		GUI.DrawTexture(backgroundImageRect, backgroundImage);

		GUI.BeginGroup (groupRect);

        GUI.Label (labelRect, welcomeText, labelStyle.Internal);
        for (int i = 0; i < gp8Frequencies.Length; ++i)
        {
            // The button text, which is the option value, is the value that gets saved.
            if (gp8Frequencies[i].GUIButton())
            {
                GP8FrequencyClicked(gp8Frequencies[i].text);
            }
        }
        GUI.EndGroup ();
	}


	private void GP8FrequencyClicked(string frequency)
	{
        if (frequency != string.Empty)
        {
            // Choosing the value 50hz also switches the client's temperature scale to Celsius, and
            // other values leave the scale unchanged.
            if (frequency == "50hz")
            {
                SVClient.instance.CurrentTemperatureScale = SVClient.TemperatureScale.Celsius;
            }
			// Stores the option, then clears the PlayerPrefs flag and saves it, so
			// NeedSetGP8Frequency returns false from then on.
			gp8Options.SetCurrentOptionValue(GP8Options.Options.GP8Frequency.ToString(), frequency, true);
			PlayerPrefs.SetInt("NeedSetGP8Frequency", 0);
			PlayerPrefs.Save();
                    Nav.instance.OpenSection(Nav.Section.ChooseUser);
		}
		else
		{
			Debug.Log("Wrong gp8 frequency: " + frequency);
		}
	}


	/// <summary>
	/// Clears the left-bar caption that LayoutPage sets when a GP8 is present.
	/// </summary>
	public override void CleanupPage()
	{
		base.CleanupPage();
		MainMenuLayout.instance.SetLeftBarCaption("");
	}

}
