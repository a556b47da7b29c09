/*
 * Draws a panel with a logo and optional version number, a text block with a caption, a stack of
 * roll buttons along the bottom, and a column of option dropdowns plus a large-font toggle under
 * the text. Layout computes every rectangle from the bounds and must run before drawing. PassOnGUI
 * draws the panel, labels and buttons. A separate MonoBehaviour on a persistent GameObject draws
 * the option controls in its own OnGUI. Each selector writes the user's choice into SVClient or
 * into the lazily built device options object. While the raw-data warning dialog is open, input is
 * disabled in both drawing paths.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;

using Font = TeldeTix.UnityEngine.Font;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;
using Resources = TeldeTix.Resources;

public class MMVerticalNavBar : MMTextGUIElement
{
    /// <summary>
    /// Labels are indexed by DataSavingOptionsEnum value: 0 is review only, 1 adds playback, and 3
    /// adds raw traces on top of playback. Index 2, raw traces without playback, is null so it is
    /// skipped when the list is built.
    /// </summary>
    protected static readonly string[] DataSavingOptions = new string[] { "Small (Allow Session Review)", "Medium (Allow Session Playback)", null, "Large (All Raw Data & Playback)" };

    /// <summary>
    /// Bit flags whose combinations index DataSavingOptions. Bit 0x01 turns on playback saving and
    /// bit 0x02 turns on raw trace saving, while SessionReview, being zero, means neither.
    /// </summary>
    [Flags]
    protected enum DataSavingOptionsEnum
    {
        SessionReview   = 0x00,
        SessionPlayback = 0x01,
        RawTraces       = 0x02,
        Last            = 0x03,
        All             = 0x04
    };

    /// <summary>
    /// Sits on a shared GameObject so Unity calls its OnGUI on each GUI event and it draws Parent's
    /// option controls. Unity draws lower depth values on top, so depth 101 places these controls
    /// beneath any GUI script with a smaller depth.
    /// </summary>
    private class HelperBehaviour: UnityEngine.MonoBehaviour
    {
	    public MMVerticalNavBar Parent;


        void OnGUI()
        {
            UnityEngine.GUI.depth = 101;
            // Input stays off while the raw-trace warning dialog is open. An SCL units alert that
            // is showing also disables everything drawn after it.
            UnityEngine.GUI.enabled = Parent.gp8RawTraceSavingAlertWnd == null;

			if (Parent.sclUnitsSelectorAlert != null)
			{
				Parent.sclUnitsSelectorAlert.Render();

				if (Parent.sclUnitsSelectorAlert.IsShown)
					UnityEngine.GUI.enabled = false;
			}


            // Order matters: in immediate-mode GUI, later calls paint over earlier ones, so the
            // frequency list, drawn last, covers the others when it is open. The input gating
            // inside each Draw method keeps controls under an open list from reacting.
            Parent.DrawGP8BVPSensitivitySelector();
            Parent.DrawLargeFontUseToggle();
            Parent.DrawDataSavingOptionsSelector();
			Parent.DrawSCLUnitsSelector();
            Parent.DrawGP8TemperatureScaleSelector();
            Parent.DrawGP8FrequencySelector();
        }

    }


    /// <summary>
    /// Each option control stays null when its device or feature is absent, and both Layout and the
    /// Draw methods skip null ones.
    /// </summary>
    DropdownListButton gp8FrequencySelector, gp8TemperatureScaleSelector, sclUnitsSelector;
    /// <summary>
    /// When set, the helper renders this alert, and while it is shown the controls drawn after it
    /// are disabled. EnableDropdownList(false) hides it and drops it.
    /// </summary>
    DialogWindowUtils.MessageBox sclUnitsSelectorAlert;
    DropdownListButton dataSavingOptionsSelector;
    DropdownListButton gp8BVPSensitivitySelector;
	/// <summary>
	/// Set from when the GP8 raw-trace warning opens until the user answers it. While set, it
	/// disables input in both OnGUI paths.
	/// </summary>
	GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> gp8RawTraceSavingAlertWnd;
    ToggleButton largeFontUseToggle;

    protected UnityEngine.Texture background;
	protected UnityEngine.Texture logo;
	protected UnityEngine.Texture buttonBackground;

    /// <summary>
    /// These are the fonts as created at the base sizes. Layout resets the styles to them before
    /// measuring, so each pass starts from the same size.
    /// </summary>
    protected Font originalFont = null;
    protected Font originalCaptionFont = null;

    private HelperBehaviour helperBehaviour = null;
    // Stores DeviceOptions for the model of the currently selected biofeedback device.
    // GP8Options, BioSignalsOptions, IFeelOptions, CygnetCombiSensorOptions or Iom2Options; or null if a device is not connected.
    private DeviceOptions deviceOptions = null;
    /// <summary>
    /// Builds the options object on first use from the first connected device, checked in the order
    /// GP8, BioSignals, IFEEL, CygnetCombiSensor, Iom2, and caches it. An Iom2 is taken only when
    /// it offers raw trace saving. When nothing matches, the result is null and the probe repeats
    /// on the next access.
    /// </summary>
    private DeviceOptions DeviceOptions
    {
        get
        {
            if (deviceOptions != null)
                return deviceOptions;

            if (SVClient.instance.DeviceExists("GP8"))
            {
                deviceOptions = new GP8Options(false);
            }
            else if (SVClient.instance.DeviceExists("BioSignals"))
            {
                deviceOptions = new BioSignalsOptions(false);
            }
            else if (SVClient.instance.DeviceExists("IFEEL"))
            {
                deviceOptions = new IFeelOptions(false);
            }
            else if (SVClient.instance.DeviceExists("CygnetCombiSensor"))
            {
                deviceOptions = new CygnetCombiSensorOptions(false);
            }
            else if (SVClient.instance.DeviceExists("Iom2"))
            {
                if (Iom2Options.IsOptionAvailable(Iom2Options.Options.RawTraceSaving.ToString()))
                {
                    deviceOptions = new Iom2Options(false);
                }
            }

            return deviceOptions;
        }
    }

    /// <summary>
    /// One roll button per constructor title; a button's index in this list is what OnButtonClicked
    /// receives.
    /// </summary>
    protected List<RollButton> buttons = new List<RollButton>();
    protected GUIStyle textStyle = new GUIStyle();
	protected GUIStyle captionStyle = new GUIStyle();

    protected Rect textRect = new Rect(0, 0, 0, 0);
    protected Rect logoRect = new Rect(0, 0, 0, 0);
    protected Rect buttonBackgroundRect = new Rect(0, 0, 0, 0);
	protected Rect captionRect = new Rect(0, 0, 0, 0);

    /// <summary>
    /// Receives the font size that CalcSize picks for the caption during Layout.
    /// </summary>
    protected int captionFontSize = 15;

    /// <summary>
    /// Button height as a fraction of the standard window height; a standard height of 1000 gives
    /// buttons 81 units tall.
    /// </summary>
    protected const float buttonHeightPercent = 0.081f;

    protected const int originalFontSize = 13;

    protected const int originalCaptionFontSize = 15;
		

    /// <summary>
    /// Last seen AliveOnline flag; PassOnGUI compares it each frame to decide whether to swap the
    /// logo.
    /// </summary>
    bool aliveOnline;
    VersionNumber versionNumber;


    /// <summary>
    /// Picks the logo that matches the current aliveOnline flag and gives versionNumber the texture
    /// plus the anchor coordinates belonging to that logo. LayoutLogo later supplies the on-screen
    /// rectangle.
    /// </summary>
    void LoadLogo()
    {
        logo = Resources.Load<UnityEngine.Texture>(aliveOnline ? "gui/MainMenu/MMSVLogoAliveOnline" : "gui/MainMenu/MMSVLogo2");

        versionNumber.TargetLogo = logo;

        if (aliveOnline)
        {
            versionNumber.TargetLogoCoordX = 436;
            versionNumber.TargetLogoCoordY = 80;
        }
        else
        {
            versionNumber.TargetLogoCoordX = 393;
            versionNumber.TargetLogoCoordY = 89;
        }
    }


    /// <summary>
    /// buttonTitles must not be null. versionNumber is created before LoadLogo because LoadLogo
    /// writes into it. OnBecameVisible then attaches the helper that draws the option controls.
    /// </summary>
    public MMVerticalNavBar(string[] buttonTitles):
        base()
    {
        for (int i = 0; i < buttonTitles.Length; i++)
            buttons.Add(new RollButton(RollButton.Type.MMLeft, buttonTitles[i]));

		aliveOnline = SVClient.instance.AliveOnline;

        buttonBackground = Resources.Load<UnityEngine.Texture>("gui/white");

        // The fonts obtained here are stored as originals so Layout can restore them before every
        // measurement.
        textStyle.font = Calc.DefaultFontProvider.GetFont(originalFontSize);
        originalFont = textStyle.font;

        textStyle.normal.textColor = new UnityEngine.Color(1, 1, 1, 1);
        textStyle.wordWrap = true;

        captionStyle.font = Calc.DefaultFontProvider.GetFont(captionFontSize);
	    originalCaptionFont = captionStyle.font;

        
        captionStyle.normal.textColor = new UnityEngine.Color(1, 1, 1, 1);
        captionStyle.wordWrap = true;

		versionNumber = new VersionNumber();
        versionNumber.BaseHeight = originalFontSize;
		versionNumber.TextAnchor = TextAnchor.LowerLeft;
		versionNumber.TextColor = new UnityEngine.Color32(255, 255, 255, 225);
		versionNumber.MinFontSize = 9;

		LoadLogo();

        OnBecameVisible();
    }

    /// <summary>
    /// Takes whatever size it is offered, so the element fills its container.
    /// </summary>
    public override Vector2 GetSizeThatFits(Vector2 size)
    {
        return size;
    }

    /// <summary>
    /// Only consulted when a logo is loaded, because the version text is rendered against the logo.
    /// </summary>
    public virtual bool VersionNumberShown { get; set; }

    /// <summary>
    /// Fits the logo into the upper part of bounds, aligned top-centre with a 10-unit offset,
    /// passing the texture's width-to-height ratio. With no logo the rect collapses to zero, so the
    /// text starts at the top.
    /// </summary>
    protected virtual void LayoutLogo()
    {
        if (logo != null)
        {
            float logoAspect = (float)logo.width / logo.height;
            logoRect = bounds.SizeRectInRect(0.8f, 0.4f, Calc.Align.TopCenter, new Vector2(0, 10), logoAspect, guiRect: true);

            versionNumber.TargetLogoRect = logoRect;
        }
		else
			logoRect = new Rect(0, 0, 0, 0);
    }


    /// <summary>
    /// Stacks the active buttons upward from the bottom of bounds. It then places the logo, the
    /// caption, the text and finally the option controls top to bottom in the space above the
    /// buttons.
    /// </summary>
    protected override void Layout()
    {
        int standardHeight = WindowLayout.Instance.GetStandardHeight();

        float buttonsHeight = standardHeight * buttonHeightPercent;

        float remainingHeight = bounds.height;

        // Example: bounds height 600 and standard height 1000 give 81-unit buttons. The first
        // active button sits at y 519 and the second at 438, leaving remainingHeight at 438.
        // Inactive buttons take no space.
        for (int i = 0; i < buttons.Count; i++)
        {
            if (buttons[i].active)
            {
            	buttons[i].rect = new Rect(bounds.x, remainingHeight - buttonsHeight, bounds.width, buttonsHeight);
            	buttons[i].Build();

                remainingHeight -= buttonsHeight;
			}
        }

        buttonBackgroundRect = bounds;
        buttonBackgroundRect.height -= remainingHeight - buttonBackgroundRect.y - buttonBackgroundRect.height;
        // The button background begins at the top of the highest active button.
        buttonBackgroundRect.y = remainingHeight;

        LayoutLogo();

		// Read live from SVClient. With the alive-online logo, text starts half a logo height
		// below the logo's bottom; otherwise it starts a full logo height below.
		bool aliveOnline = SVClient.instance.AliveOnline;


        float textY = logoRect.y + logoRect.height;
		if (aliveOnline)
			textY += logoRect.height / 2;
		else
			textY += logoRect.height;

        // The text may use the space between that start and the top of the buttons.
        float textMaxHeight = buttonBackgroundRect.y - textY;

        textRect = new Rect(logoRect.x, textY, bounds.width - logoRect.x - 40, textMaxHeight);

        textStyle.font = originalFont;

        // Empty text takes no height. Otherwise CalcSize measures the text within the available
        // width and height, starting from the base font size.
        if (this.text == string.Empty)
			textRect.height = 0;
		else
		{
			int fontSize;
			textRect.height = Calc.CalcSize(textStyle, this.text, new Vector2(textRect.width, textRect.height),
				originalFontSize, out fontSize).y;
		}

        // The height the text uses, plus one line of spacing, is taken from the room left for the
        // caption.
        if (textRect.height > 0)
			textMaxHeight -= textRect.height + textStyle.lineHeight;

		captionRect = textRect;
		captionRect.height = textMaxHeight;

        captionStyle.font = originalCaptionFont;

		// The caption is skipped when it is empty or when no room is left. Otherwise it is
		// measured in the same column as the text.
		if (this.caption == string.Empty || captionRect.height <= 0)
			captionRect.height = 0;
		else
			captionRect.height = Calc.CalcSize(captionStyle, this.caption, new Vector2(captionRect.width,
				captionRect.height), originalCaptionFontSize, out captionFontSize).y;
		
        // A shown caption pushes the text down below it, so the caption ends up above the text.
        if (captionRect.height > 0)
            textRect.y += captionRect.height + textStyle.lineHeight;


        // Option controls go below the text, offset by Frame. Each starts 30 tall and advances by
        // its actual height plus one, in the order toggle, frequency, temperature, SCL, data
        // saving, BVP.
        Rect rect = new Rect(Frame.x + textRect.x, Frame.y + textRect.y + textRect.height + 5,
			textRect.width, 30);

        if (largeFontUseToggle != null)
        {
            largeFontUseToggle.Frame = rect;
            rect.y += largeFontUseToggle.Bounds.height + 1;
        }

        if (gp8FrequencySelector != null)
        {
            gp8FrequencySelector.Frame = rect;
            rect.y += gp8FrequencySelector.Bounds.height + 1;
        }
		if (gp8RawTraceSavingAlertWnd != null)
		{
            // The warning dialog is given the whole screen as its parent rect.
            gp8RawTraceSavingAlertWnd.ParentRect = new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height);
		}

        if (gp8TemperatureScaleSelector != null)
        {
            gp8TemperatureScaleSelector.Frame = rect;
            rect.y += gp8TemperatureScaleSelector.Bounds.height + 1;
        }
		if (sclUnitsSelector != null)
		{
			sclUnitsSelector.Frame = rect;
			rect.y += sclUnitsSelector.Bounds.height + 1;
		}

        if (dataSavingOptionsSelector != null)
        {
            dataSavingOptionsSelector.Frame = rect;
            rect.y += dataSavingOptionsSelector.Bounds.height + 1;
        }

        if (gp8BVPSensitivitySelector != null)
        {
            gp8BVPSensitivitySelector.Frame = rect;
            rect.y += gp8BVPSensitivitySelector.Bounds.height + 1;
        }
	}

    /// <summary>
    /// GUIButton returns true on the frame of a click. The index passed on counts inactive buttons
    /// too, so it matches the position in the constructor's title array.
    /// </summary>
    protected virtual void DrawButtons()
    {
        UnityEngine.GUI.DrawTexture(buttonBackgroundRect, buttonBackground);

        for (int i = 0; i < buttons.Count; i++)
        {
            if (buttons[i].active && buttons[i].GUIButton())
                OnButtonClicked(i);
        }
    }

	/// <summary>
	/// The version number is rendered only alongside a logo, and only when VersionNumberShown is
	/// true.
	/// </summary>
	protected void DrawInformationPanel()
	{
		if (background != null)
			UnityEngine.GUI.DrawTexture(bounds, background);

		if (logo != null)
		{
			UnityEngine.GUI.DrawTexture(logoRect, logo);

			if (this.VersionNumberShown)
				versionNumber.Render();
		}
	}


    /// <summary>
    /// Any scale other than these two maps to an empty label.
    /// </summary>
    private static string GetTemperatureScaleName(SVClient.TemperatureScale temperatureScale)
    {
        switch (temperatureScale)
        {
            case SVClient.TemperatureScale.Fahrenheit:
                return "Temperature in ºF";
            case SVClient.TemperatureScale.Celsius:
                return "Temperature in ºC";
        }

        return "";
    }

    /// <summary>
    /// Ignores clicks while the frequency list is open. A non-null active item means the user
    /// picked a scale this frame: it is stored globally in SVClient and shown as the title.
    /// </summary>
    void DrawGP8TemperatureScaleSelector()
    {
        if (gp8TemperatureScaleSelector == null || ! gp8TemperatureScaleSelector.Visible)
            return;

        if (gp8FrequencySelector != null)
            gp8TemperatureScaleSelector.AcceptsUserInput = ! gp8FrequencySelector.DropdownListVisible;
        else
            gp8TemperatureScaleSelector.AcceptsUserInput = true;

        object newValue = gp8TemperatureScaleSelector.Render().AsActiveItem();

        if (newValue != null)
        {
            SVClient.instance.CurrentTemperatureScale = (SVClient.TemperatureScale) newValue;

            gp8TemperatureScaleSelector.Title = GetTemperatureScaleName(SVClient.instance.CurrentTemperatureScale);
        }
    }

    /// <summary>
    /// Locked while the temperature list is open. The chosen unit string is written as the
    /// RawGSRUnits option on the current device options and shown with an "SCL: " prefix.
    /// </summary>
    void DrawSCLUnitsSelector()
    {
        if (sclUnitsSelector == null || ! sclUnitsSelector.Visible)
            return;

        bool acceptsUserInput = gp8TemperatureScaleSelector == null || ! gp8TemperatureScaleSelector.DropdownListVisible;

        sclUnitsSelector.AcceptsUserInput = acceptsUserInput;

        object newValue = sclUnitsSelector.Render().AsActiveItem();

        if (newValue != null)
        {
            DeviceOptions.SetCurrentOptionValue(BioSignalsOptions.Options.RawGSRUnits.ToString(), (string) newValue);

            sclUnitsSelector.Title = "SCL: " + newValue;
        }
    }


    /// <summary>
    /// Locked while the frequency, temperature or data-saving list is open. Each check runs only if
    /// the previous one still allowed input.
    /// </summary>
    void DrawGP8BVPSensitivitySelector()
    {
        if (gp8BVPSensitivitySelector == null || ! gp8BVPSensitivitySelector.Visible)
            return;

        bool acceptsUserInput = gp8FrequencySelector == null || ! gp8FrequencySelector.DropdownListVisible;

        if (acceptsUserInput)
            acceptsUserInput = gp8TemperatureScaleSelector == null || ! gp8TemperatureScaleSelector.DropdownListVisible;

        if (acceptsUserInput)
            acceptsUserInput = dataSavingOptionsSelector == null || ! dataSavingOptionsSelector.DropdownListVisible;

        gp8BVPSensitivitySelector.AcceptsUserInput = acceptsUserInput;

        object newValue = gp8BVPSensitivitySelector.Render().AsActiveItem();

        if (newValue != null)
        {
            DeviceOptions.SetCurrentOptionValue(GP8Options.Options.GP8BVPSensitivity.ToString(), (string) newValue);
            gp8BVPSensitivitySelector.Title = (string) newValue;
        }
    }

    /// <summary>
    /// Locked while the frequency, temperature or SCL list is open. Example: choosing Large yields
    /// 3, so the title comes from index 3, SVClient is asked to enable playback saving and, if
    /// device options exist, RawTraceSaving is set On. Choosing Small yields 0 and turns both off.
    /// </summary>
    void DrawDataSavingOptionsSelector()
    {
        if (dataSavingOptionsSelector == null || ! dataSavingOptionsSelector.Visible)
            return;

        bool acceptsUserInput = gp8FrequencySelector == null || ! gp8FrequencySelector.DropdownListVisible;

        if (acceptsUserInput)
            acceptsUserInput = gp8TemperatureScaleSelector == null || ! gp8TemperatureScaleSelector.DropdownListVisible;

        if (acceptsUserInput)
            acceptsUserInput = sclUnitsSelector == null || ! sclUnitsSelector.DropdownListVisible;

        dataSavingOptionsSelector.AcceptsUserInput = acceptsUserInput;

        object openValue = dataSavingOptionsSelector.Render().AsActiveItem();

        if (openValue != null)
        {
            DataSavingOptionsEnum val = (DataSavingOptionsEnum) openValue;

            dataSavingOptionsSelector.Title = "Save Data: " + DataSavingOptions[(int) val];

            if ((val & DataSavingOptionsEnum.SessionPlayback) == DataSavingOptionsEnum.SessionPlayback)
                SVClient.TryEnableSessionPlaybackDataSaving();
            else
                SVClient.DisableSessionPlaybackDataSaving();

            if (DeviceOptions != null)
            {
                if ((val & DataSavingOptionsEnum.RawTraces) == DataSavingOptionsEnum.RawTraces)
                {
                    DeviceOptions.SetCurrentOptionValue("RawTraceSaving", "On");

					// The warning opens only for a GP8, and only if one is not already open.
					if (SVClient.instance.DeviceExists("GP8") && gp8RawTraceSavingAlertWnd == null)
					{
						gp8RawTraceSavingAlertWnd = GUIUtilities.Instance.MessageBox(string.Empty,
							"Many raw data channels are sampled at 1,024 samples per second. Saving raw data will result in large data files for each session and may decrease performance. Saving raw data is intended for research where you will need to run statistical analysis on the raw data, or process the raw data using other tools.",
							DialogWindow.Type.OK, GUIUtilities.DialogWindowModalityClass.Normal, false);
                    }
                }
                else
                    DeviceOptions.SetCurrentOptionValue("RawTraceSaving", "Off");
            }
        }

        // Runs every frame, whether or not a new choice was made. Once the dialog reports any
        // answer it is closed and cleared, which re-enables input in both OnGUI paths.
        if (gp8RawTraceSavingAlertWnd != null && gp8RawTraceSavingAlertWnd.Value != DialogWindow.ButtonType.Unknown)
        {
            gp8RawTraceSavingAlertWnd.Close();
            gp8RawTraceSavingAlertWnd = null;
        }
    }


    /// <summary>
    /// Never locked by the other lists; the helper draws it last.
    /// </summary>
    protected void DrawGP8FrequencySelector()
    {
        if (gp8FrequencySelector == null || ! gp8FrequencySelector.Visible)
            return;

        object newValue = gp8FrequencySelector.Render().AsActiveItem();

        if (newValue != null)
        {
            DeviceOptions.SetCurrentOptionValue(GP8Options.Options.GP8Frequency.ToString(), (string) newValue);
            gp8FrequencySelector.Title = (string) newValue;
        }
    }


    /// <summary>
    /// Reacts only to the two transition states, so a frame without a click changes nothing. Each
    /// switch flips the global large-font flag and relabels the toggle.
    /// </summary>
    void DrawLargeFontUseToggle()
    {
        if (largeFontUseToggle == null || ! largeFontUseToggle.Visible)
            return;

        largeFontUseToggle.OnGUI();

        switch (largeFontUseToggle.ToggleState)
        {
            case ToggleButton.ToggleStateType.FromOffToOn:
                Calc.DefaultFontProvider.UseLargeFonts = true;

                largeFontUseToggle.Title = "Large Fonts: On";
                break;

            case ToggleButton.ToggleStateType.FromOnToOff:
                Calc.DefaultFontProvider.UseLargeFonts = false;

                largeFontUseToggle.Title = "Large Fonts: Off";
                break;

        }
    }


    /// <summary>
    /// When the AliveOnline flag flips, the logo is swapped and layout is redone at once, since the
    /// logo's rect decides where the text goes.
    /// </summary>
    protected override void PassOnGUI()
    {
        if (SVClient.instance != null)
        {
		    bool aliveOnline = SVClient.instance.AliveOnline;
		
		    if (aliveOnline != this.aliveOnline)
		    {
			    this.aliveOnline = aliveOnline;
                this.LoadLogo();
                Layout();
				
				// layout of the option dropdown test causes a needsLayout state to set, which is ignored
				// do this check to set the proper needsLayout state
				if (needsLayout)
				{
                    needsLayout = false;
				    OnNeedsLayoutSet();
				}
            }
	    }

        // The panel and labels are disabled while the raw-trace warning is open. The previous
        // enabled state is restored before the buttons, which are drawn only when this element is
        // enabled.
        bool enabled = UnityEngine.GUI.enabled;
        UnityEngine.GUI.enabled = gp8RawTraceSavingAlertWnd == null;

        DrawInformationPanel();

        if (textRect.height > 0)
            UnityEngine.GUI.Label(textRect, text,
            textStyle.Internal);

		if (captionRect.height > 0)
            UnityEngine.GUI.Label(captionRect, this.caption,
            captionStyle.Internal);

        UnityEngine.GUI.enabled = enabled;

        if (this.enabled)
		    DrawButtons();
    }

	protected virtual void OnButtonClicked(int buttonIndex)
	{
	}


    /// <summary>
    /// Reports true and ignores assignments.
    /// </summary>
    public bool LargeFontsOptionEnabled
    {
        get { return true; }
        set
        {
        }
    }


    /// <summary>
    /// Enabling creates any missing selector; each Create method applies its own device checks and
    /// may leave its field null. Disabling drops the cached device options, so the next enable
    /// probes the devices again, and hides any SCL alert.
    /// </summary>
    public void EnableDropdownList(bool enable)
    {
        if (enable)
        {
            if (gp8FrequencySelector == null)
                CreateGP8FrequencySelector();

            if (gp8TemperatureScaleSelector == null)
                CreateGP8TemperatureScaleSelector();
			if (sclUnitsSelector == null)
				CreateSCLUnitsSelector();

            if (dataSavingOptionsSelector == null)
                CreateDataSavingOptionsSelector();

            if  (gp8BVPSensitivitySelector == null)
                CreateGP8BVPSensitivitySelector();
        }
        else
        {
            deviceOptions = null;

			if (sclUnitsSelectorAlert != null)
			{
				sclUnitsSelectorAlert.Hide();
				sclUnitsSelectorAlert = null;
			}
        }

        // On disable, the frequency, data-saving and BVP selectors are discarded and rebuilt on
        // the next enable, re-reading current option values for their titles. The temperature and
        // SCL selectors are only hidden and kept. When at least one selector exists, Layout reruns
        // to place whatever remains.
        if (gp8FrequencySelector != null || gp8TemperatureScaleSelector != null || sclUnitsSelector != null ||
            dataSavingOptionsSelector != null || gp8BVPSensitivitySelector != null)
        {
            if (! enable)
                gp8FrequencySelector = null;
            else if (gp8FrequencySelector != null)
                gp8FrequencySelector.Visible = enable;
                
            if (gp8TemperatureScaleSelector != null)
                gp8TemperatureScaleSelector.Visible = enable;

            if (sclUnitsSelector != null)
                sclUnitsSelector.Visible = enable;

            if (! enable)
                dataSavingOptionsSelector = null;
            else if (dataSavingOptionsSelector != null)
                dataSavingOptionsSelector.Visible = enable;


            if (! enable)
                gp8BVPSensitivitySelector = null;
            else if (gp8BVPSensitivitySelector != null)
                gp8BVPSensitivitySelector.Visible = enable;

            Layout();
        }
    }


    /// <summary>
    /// Created only while a GP8 is connected. Its items are the device's option values and its
    /// title is the current value.
    /// </summary>
    protected void CreateGP8FrequencySelector()
    {
        if (gp8FrequencySelector == null && SVClient.instance.DeviceExists("GP8"))
        {
            gp8FrequencySelector = new DropdownListButton();

            foreach (string value in DeviceOptions.GetOptionValues(GP8Options.Options.GP8Frequency.ToString()))
                gp8FrequencySelector.AddItem(value);

            gp8FrequencySelector.AutoFitsByWidth = true;
            gp8FrequencySelector.AcceptsUserInput = true;
            gp8FrequencySelector.CanShowDropdownList = true;
            gp8FrequencySelector.ButtonFontSize = 17;
            gp8FrequencySelector.DropdownListFontSize = originalCaptionFontSize;
            gp8FrequencySelector.DropdownListScrollable = true;

            gp8FrequencySelector.Title = DeviceOptions.GetCurrentOptionValue(GP8Options.Options.GP8Frequency.ToString());
        }
    }


	void CreateSCLUnitsSelector()
	{
        if (sclUnitsSelector != null)
			return;

		// Each guard below returns without creating a selector: no SCL feedback class, no
		// BioSignals device, a firmware version that is not an integer or is below 2, or fewer
		// than two unit choices. Example: firmware "1" or "2.1" stops here.
		if (! SVClient.instance.FeedbackClassAvailable("SCL"))
			return;

		IDevice iDevice = SVClient.instance.FindDevice("BioSignals");

		if (iDevice == null)
			return;

        int bioSignalsFirmwareVersion;

        if (! int.TryParse(iDevice.FirmwareVersion, out bioSignalsFirmwareVersion) || bioSignalsFirmwareVersion < 2)
            return;

        IList<string> sclUnitsList = DeviceOptions.GetOptionValues(BioSignalsOptions.Options.RawGSRUnits.ToString());

        if (sclUnitsList.Count < 2)
            return;

		this.sclUnitsSelector = new DropdownListButton();

		for (int i = 0; i < sclUnitsList.Count; i++)
            sclUnitsSelector.AddItem(sclUnitsList[i]);

		sclUnitsSelector.AutoFitsByWidth = true;
		sclUnitsSelector.AcceptsUserInput = true;
		sclUnitsSelector.CanShowDropdownList = true;
        sclUnitsSelector.ButtonFontSize = 17;
		sclUnitsSelector.DropdownListFontSize = originalCaptionFontSize;
		sclUnitsSelector.DropdownListScrollable = true;

		sclUnitsSelector.Title = "SCL: " + DeviceOptions.GetCurrentOptionValue(
		    BioSignalsOptions.Options.RawGSRUnits.ToString());
	}


    /// <summary>
    /// Created when a GP8 is connected or a Temp feedback class is available. Items carry their
    /// TemperatureScale value, so DrawGP8TemperatureScaleSelector can cast the active item back.
    /// </summary>
    void CreateGP8TemperatureScaleSelector()
    {
		if (gp8TemperatureScaleSelector != null || (! SVClient.instance.DeviceExists("GP8") &&
			! SVClient.instance.FeedbackClassAvailable("Temp")))
		{
            return;
        }

        gp8TemperatureScaleSelector = new DropdownListButton();

        gp8TemperatureScaleSelector.AddItem(GetTemperatureScaleName(SVClient.TemperatureScale.Fahrenheit),
            SVClient.TemperatureScale.Fahrenheit);

        gp8TemperatureScaleSelector.AddItem(GetTemperatureScaleName(SVClient.TemperatureScale.Celsius),
            SVClient.TemperatureScale.Celsius);

        gp8TemperatureScaleSelector.AutoFitsByWidth = true;
        gp8TemperatureScaleSelector.AcceptsUserInput = true;
        gp8TemperatureScaleSelector.CanShowDropdownList = true;
        gp8TemperatureScaleSelector.ButtonFontSize = 17;
        gp8TemperatureScaleSelector.DropdownListFontSize = originalCaptionFontSize;
        gp8TemperatureScaleSelector.DropdownListScrollable = true;

        gp8TemperatureScaleSelector.Title = GetTemperatureScaleName(SVClient.instance.CurrentTemperatureScale);
    }


    /// <summary>
    /// Skipped when the GP8 offers fewer than two sensitivity values, leaving nothing to choose.
    /// </summary>
    protected void CreateGP8BVPSensitivitySelector()
    {
        if (gp8BVPSensitivitySelector == null && SVClient.instance.DeviceExists("GP8"))
        {
            IList<string> values = DeviceOptions.GetOptionValues(GP8Options.Options.GP8BVPSensitivity.ToString());

            if (values.Count < 2)
                return;

            gp8BVPSensitivitySelector = new DropdownListButton();

            foreach (string value in values)
                gp8BVPSensitivitySelector.AddItem(value);

            gp8BVPSensitivitySelector.AutoFitsByWidth = true;
            gp8BVPSensitivitySelector.AcceptsUserInput = true;
            gp8BVPSensitivitySelector.CanShowDropdownList = true;
            gp8BVPSensitivitySelector.ButtonFontSize = 17;
            gp8BVPSensitivitySelector.DropdownListFontSize = originalCaptionFontSize;
            gp8BVPSensitivitySelector.DropdownListScrollable = true;
            
            gp8BVPSensitivitySelector.Title = DeviceOptions.GetCurrentOptionValue(GP8Options.Options.GP8BVPSensitivity.ToString());
        }
    }


    /// <summary>
    /// Items 2 and 3 carry the raw-trace bit and are offered only when device options exist and
    /// IsPioneerVersion is true, since &amp;&amp; binds before ||. Item 2 is null and never added.
    /// The title is rebuilt from the current state: playback enabled plus RawTraceSaving On gives
    /// 3, and playback alone gives 1.
    /// </summary>
    protected void CreateDataSavingOptionsSelector()
    {
        if (dataSavingOptionsSelector != null)
            return;

        dataSavingOptionsSelector = new DropdownListButton();

        for (int i = 0; i < DataSavingOptions.Length; i++)
        {
            DataSavingOptionsEnum valEnum = (DataSavingOptionsEnum) i;

            if ((valEnum & DataSavingOptionsEnum.RawTraces) != DataSavingOptionsEnum.RawTraces || DeviceOptions != null &&
                SVClient.instance.IsPioneerVersion)
            {
                if (DataSavingOptions[i] != null)
                    dataSavingOptionsSelector.AddItem(DataSavingOptions[i], valEnum);
            }
        }

        dataSavingOptionsSelector.AutoFitsByWidth = true;
        dataSavingOptionsSelector.AcceptsUserInput = true;
        dataSavingOptionsSelector.CanShowDropdownList = true;
        dataSavingOptionsSelector.ButtonFontSize = 17;
        dataSavingOptionsSelector.DropdownListFontSize = originalCaptionFontSize;
        dataSavingOptionsSelector.DropdownListScrollable = true;

        DataSavingOptionsEnum title = DataSavingOptionsEnum.SessionReview;

        if (SVClient.SessionPlaybackDataSavingEnabled)
            title |= DataSavingOptionsEnum.SessionPlayback;

        if (DeviceOptions != null && SVClient.instance.IsPioneerVersion &&
            DeviceOptions.GetCurrentOptionValue("RawTraceSaving") == "On")
        {
            title |= DataSavingOptionsEnum.RawTraces;
        }

        dataSavingOptionsSelector.Title = "Save Data: " + DataSavingOptions[(int) title];
    }


    /// <summary>
    /// Starts in the current large-font state with a matching title, drawn as a bulb-style toggle.
    /// </summary>
    private void CreateLargeFontUseToggle()
    {
        if (largeFontUseToggle != null)
            return;

        largeFontUseToggle = new ToggleButton(Calc.DefaultFontProvider.UseLargeFonts);

        largeFontUseToggle.Title = "Large Fonts: " + (Calc.DefaultFontProvider.UseLargeFonts ? "On" : "Off");
        largeFontUseToggle.ButtonKind = ToggleButton.Kind.Bulb;
        largeFontUseToggle.FontSize = 17;
    }

    /// <summary>
    /// Finds the helper GameObject by name, or creates it and keeps it across scene loads. It then
    /// reuses or adds the HelperBehaviour and points it at this bar. Because the object is shared
    /// by name, the bar attached most recently is the one it draws for.
    /// </summary>
    void OnBecameVisible()
	{
        if (helperBehaviour != null)
            return;

        UnityEngine.GameObject obj = UnityEngine.GameObject.Find("MMVerticalNavBar Helper Object");

        if (obj == null)
        {
            obj = new UnityEngine.GameObject("MMVerticalNavBar Helper Object");
            UnityEngine.GameObject.DontDestroyOnLoad(obj);
        }

        helperBehaviour = obj.GetComponent<HelperBehaviour>();

        if (helperBehaviour == null)
            helperBehaviour = obj.AddComponent<HelperBehaviour>();

		helperBehaviour.Parent = this;
	}

	/// <summary>
	/// Acts only on a real change. Showing attaches the helper; hiding destroys the helper
	/// component while the GameObject stays, so the option controls stop being drawn.
	/// </summary>
	public override bool Visible
	{
		get
		{
			return base.Visible;
		}
		set
		{
            bool oldValue = base.Visible;

            base.Visible = value;

            if (oldValue == base.Visible)
                return;

            if (base.Visible)
				OnBecameVisible();
			else if (helperBehaviour != null)
            {
				UnityEngine.GameObject.Destroy(helperBehaviour);
                helperBehaviour = null;
            }
		}
	}
}
