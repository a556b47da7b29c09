/*
 * Builds an immediate-mode audio options window where the user picks a music file from a
 * server-supplied list, sets two volume levels, configures a "ding" threshold, stops the music and
 * closes the window. The constructor prepares styles and, when the client is connected, asks for
 * the file list and pushes the default settings. Update tracks the pointer state and polls the
 * current-file request. Render fills the list once the server reply is complete, lays out again
 * when needed and draws the window through WindowFunc. Clicking a list entry goes to
 * OnElementClicked, which keeps at most one entry selected, and CleanUp clears the server audio
 * state.
 */
using System.Collections.Generic;

using UnityEngine;

using TeldeTix;

using GUIStyle = TeldeTix.UnityEngine.GUIStyle;
using Font = TeldeTix.UnityEngine.Font;

public class AudioOptionsDialog
{
    /// <summary>
    /// Pointer state relative to the window, as kept by Update: None when away, Hovering when
    /// inside with the button up, Dragging from a press inside until release.
    /// </summary>
    public enum GUIResult
    {
        None,
        Hovering,
        Dragging,
    }

    /// <summary>
    /// Settings reach the server here only when the client is already connected; otherwise the
    /// server hears of a value only when the user changes it later. The defaults sent are those of
    /// the fields: 0.75, 0.05, ding off and 75.
    /// </summary>
    public AudioOptionsDialog(string audioVolumeLinkedMeasurement, string measurementClass)
    {
        leftLabelText = "Volume at Target " + measurementClass;
        rightLabelText = "Volume at Starting " + measurementClass;

        textStyle.clipping = TextClipping.Overflow;
        textStyle.font = Calc.DefaultFontProvider.GetFont(textFontSize);
        textStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f);
        textStyle.alignment = TextAnchor.MiddleLeft;
        textStyle.wordWrap = true;

        labelStyle.clipping = TextClipping.Clip;
        originalLabelFont = Calc.DefaultFontProvider.GetFont(originalLabelFontSize);
        labelStyle.font = originalLabelFont;
        labelStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f);
        labelStyle.alignment = TextAnchor.LowerLeft;

        // Copies labelStyle after its font and colour are set, so the ding labels share them and
        // differ only in alignment.
        dingLabelsStyle = new GUIStyle(labelStyle);
        dingLabelsStyle.alignment = TextAnchor.MiddleLeft;

        buttonContainer.InterElementSpacing = new Vector2(0, 0);
        // Every selection in the list is routed to OnElementClicked, which reads the toggle
        // transition of the clicked button.
        buttonContainer.ElementSelectionCallback = new SVGUIElementContainerView.ElementStateDelegate(OnElementClicked);
        buttonContainer.AllowHorizontalScrolling = false;
        buttonContainer.MaxColumnCount = 1;

        closeButton.Title = "Close";
        stopMusicButton.Title = "Stop Music";

        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVRequestAudioFileListFromServer();

            SVClient.instance.SVSetServerAudioVolumeLinkedMeasurement(audioVolumeLinkedMeasurement);

            SVClient.instance.SVSetServerMaximalAudioVolume(volumeAtTarget);
            SVClient.instance.SVSetServerMinimalAudioVolume(volumeAtStarting);

            SVClient.instance.SVSetDingSoundEnabled(isDingEnabled);
            SVClient.instance.SVSetDingSoundLowerBound(dingLowerBound);
        }
    }

    public Color TextColor
    {
        get
        {
            return textStyle.normal.textColor;
        }
        set
        {
            textStyle.normal.textColor = value;
        }
    }

    public Rect Rect
    {
        get
        {
            return windowRect;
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
            // Update stops tracking while hidden, so hiding must reset the state or a stale
            // Dragging or Hovering would outlive the window.
            if (visible && !value)
            {
                lastGUIResult = GUIResult.None;
            }
            visible = value;
        }
    }

    public bool Modal
    {
        get
        {
            return modal;
        }
        set
        {
            modal = value;
        }
    }

    public GUIResult LastGUIResult
    {
        get
        {
            return lastGUIResult;
        }
        // The setter is empty; the value changes only through the field.
        private set
        {
        }
    }

    /// <summary>
    /// Does nothing while hidden. Otherwise it updates lastGUIResult from the left button and
    /// pointer, then polls the current audio file request.
    /// </summary>
    public void Update()
    {
        if (visible)
        {
            bool input = Input.GetMouseButton(0);
            Vector2 rawMousePos = Input.mousePosition;
            Vector2 mousePos = rawMousePos;
            // Input.mousePosition has its origin at the bottom left, but GUI rectangles start at
            // the top left. With a screen height of 1080, a raw y of 1000 becomes 80.
            mousePos.y = Screen.height - rawMousePos.y;

            if (windowRect.Contains(mousePos) == true)
            {
                if (input == true)
                {
                    if (lastGUIResult == GUIResult.None || lastGUIResult == GUIResult.Hovering)
                    {
                        lastGUIResult = GUIResult.Dragging;
                    }
                }
                else
                {
                    if (lastGUIResult == GUIResult.None || lastGUIResult == GUIResult.Dragging)
                    {
                        lastGUIResult = GUIResult.Hovering;
                    }
                }
            }
            else
            {
                // Outside the window, a drag that began inside stays Dragging while the button is
                // held, so moving the window quickly does not drop the state, whereas hovering
                // ends at once.
                if ((input == false && lastGUIResult == GUIResult.Dragging) || lastGUIResult == GUIResult.Hovering)
                {
                    lastGUIResult = GUIResult.None;
                }
            }

            // Polling goes on only while the request is incomplete. When it completes, the real
            // title that OnElementClicked swapped out for "Loading..." is put back.
            if (SVClient.instance != null && SVClient.instance.IsConnected() && !requestResult.IsComplete)
            {
                requestResult = SVClient.instance.SVGetCurrentAudioFileId();

                if (selectedButton != null && requestResult.IsComplete)
                {
                    selectedButton.Title = selectedButtonTitle;
                    selectedButtonTitle = string.Empty;
                }
            }
        }
    }

    /// <summary>
    /// Fills the list and draws the window. Population happens before the visibility check, so the
    /// list can fill even while the window is hidden.
    /// </summary>
    public void Render()
    {
        // An empty container means the list has not been built yet. If the server returns no
        // files, this check runs again every frame.
        if (SVClient.instance != null && SVClient.instance.IsConnected() && buttonContainer.ElementCount <= 0)
        {
            if (SVClient.instance.SVGetAudioFileList().IsComplete)
            {
                Debug.Log("Populating the list with audio file names...");

                List<SVClient.AudioFileInfo> fileList = SVClient.instance.GetAudioFileList();

                for (int i = 0; i < fileList.Count; i++)
                {
                    ToggleButton button = new ToggleButton(false);
                    button.Title = fileList[i].UserFriendlyName;
                    button.AutoFitsByWidth = true;
                    button.AutoFitsByHeight = true;
                    button.ToggleChangesBackground = true;
                    // The file ID is kept in Tag; OnElementClicked casts it back to string to
                    // select the file on the server.
                    button.Tag = fileList[i].ID;

                    buttonContainer.AddElement(button);
                }
            }
        }

        if (visible)
        {
            // Layout runs on the first visible frame and again whenever the screen resolution
            // changes.
            if (needsLayout || Screen.width != lastScreenWidth || Screen.height != lastScreenHeight)
            {
                Layout();

                needsLayout = false;
                lastScreenWidth = Screen.width;
                lastScreenHeight = Screen.height;
            }

            // GUI.Window returns the rectangle after any drag, so storing it keeps the moved
            // position until the next Layout centres it again.
            windowRect = GUI.Window(2, windowRect, WindowFunc, title, windowStyle.Internal);

            // Set after the window is drawn, so while modal it disables the GUI controls drawn
            // after this call.
            GUI.enabled = !modal;
        }
    }

    /// <summary>
    /// Stacks rows from the top and adds each row's height to windowHeight: title strip, prompt
    /// text with the stop button beside it, file list, two labels, two sliders, the ding row and
    /// the close button. It then centres the window and builds the window style, picking a taller
    /// background when the title needs it.
    /// </summary>
    protected void Layout()
    {
        float windowHeight = windowTitleHeight;
        float windowWidth = Screen.width * textAreaPercentWidth;

        // The stop button is framed first because its Bounds decide how much width is left for the
        // prompt.
        stopMusicButton.Frame = new Rect(0, 0, windowWidth, Screen.height * closeButtonPercentHeight);

        textRect.width = windowWidth - (stopMusicButton.Bounds.width + hMargin);

        int numLines = 0;

        Vector2 textSize = Calc.CalcSize(text, textStyle, textRect.width, out numLines);

        // A single-line prompt shrinks the text area to its width plus 300, and the window shrinks
        // with it. At 1920 wide, windowWidth is 691.2. With a 100-wide button, the text area is
        // 579.2; a 200-wide prompt gives min(500, 579.2) = 500 and a window width of 612.
        if (numLines == 1)
        {
            textRect.width = Mathf.Min(textSize.x + 300, textRect.width);

            windowWidth = textRect.width + (stopMusicButton.Bounds.width + hMargin);
        }

        windowHeight += vMargin;

        textRect.x = hMargin;
        textRect.y = windowHeight;
        // The row is as tall as the taller of the prompt and the stop button, which sits at the
        // same y.
        textRect.height = Mathf.Max(textSize.y, stopMusicButton.Bounds.height);

        stopMusicButton.Position = new Vector2(textRect.x + textRect.width + hMargin, textRect.y);

        windowHeight += textRect.height + vMargin;

        windowHeight += vMargin;

        buttonContainer.Frame = new Rect(hMargin, windowHeight, windowWidth, Screen.height * buttonContainerPercentHeight);

        // Shifts the container up by however far its Bounds start below its Frame.
        buttonContainer.Position = new Vector2(buttonContainer.Frame.x, buttonContainer.Frame.y - (buttonContainer.Bounds.y - buttonContainer.Frame.y));

        windowHeight += vMargin + buttonContainer.Bounds.height;

        labelStyle.font = originalLabelFont;

        int leftNumLines = 0;
        int rightNumLines = 0;

        // Each volume label gets half the container width, less the gap between the two.
        Vector2 maxTextSize = new Vector2((buttonContainer.Bounds.width - hMargin) / 2, 0);
        Vector2 leftTextSize = Calc.CalcSize(labelStyle, leftLabelText, maxTextSize, originalLabelFontSize, out leftNumLines);

        leftLabelRect.x = buttonContainer.Position.x;
        leftLabelRect.y = windowHeight;
        leftLabelRect.width = maxTextSize.x;
        leftLabelRect.height = leftTextSize.y;
        rightLabelRect = leftLabelRect;
        rightLabelRect.x += leftLabelRect.width + hMargin;

        Font prevLabelFont = labelStyle.font;

        labelStyle.font = originalLabelFont;

        Vector2 rightTextSize = Calc.CalcSize(labelStyle, rightLabelText, maxTextSize, originalLabelFontSize, out rightNumLines);
        rightLabelRect.height = rightTextSize.y;

        // When the two labels wrap to different line counts, the one with more lines is measured
        // again with the style's own CalcSize at the current font.
        if (rightNumLines > leftNumLines)
        {
            labelStyle.font = prevLabelFont;
            rightTextSize = labelStyle.CalcSize(new GUIContent(rightLabelText));
            rightLabelRect.height = rightTextSize.y;
        }
        else if (rightNumLines < leftNumLines)
        {
            leftTextSize = labelStyle.CalcSize(new GUIContent(leftLabelText));
            leftLabelRect.height = leftTextSize.y;
        }

        // Both labels end up with the larger height, so the two sliders below them start on the
        // same line.
        if (leftLabelRect.height > rightLabelRect.height)
        {
            rightLabelRect.height = leftLabelRect.height;
        }
        else if (rightLabelRect.height > leftLabelRect.height)
        {
            leftLabelRect.height = rightLabelRect.height;
        }

        windowHeight += leftLabelRect.height + vMargin;

        leftSliderRect = leftLabelRect;
        leftSliderRect.y = windowHeight;
        // The sliders take their height from the active skin's horizontal slider style.
        leftSliderRect.height = GUI.skin.horizontalSlider.fixedHeight;

        rightSliderRect = leftSliderRect;
        rightSliderRect.x = rightLabelRect.x;

        windowHeight += rightSliderRect.height + vMargin;

        dingToggleStyle = new GUIStyle(GUI.skin.toggle);
        dingLowerBoundStyle = new GUIStyle(GUIStyleStore.TextField);
        dingLowerBoundStyle.font = originalLabelFont;
        dingLowerBoundStyle.alignment = TextAnchor.MiddleRight;
        dingLowerBoundStyle.clipping = TextClipping.Clip;

        // "100" is the widest value the bound can hold after clamping to 0..100, so the field fits
        // any valid value.
        Vector2 dingLabelSize = dingLowerBoundStyle.CalcSize(new GUIContent("100"));
        float dingHeight = dingLabelSize.y;
        // Centres the toggle vertically in the ding row. A row height of 22 and a toggle of 15 put
        // it 3.5 below the row top.
        dingToggleRect = new Rect(buttonContainer.Position.x, windowHeight + (dingHeight - dingToggleSize) / 2, dingToggleSize, dingToggleSize);

        Vector2 ding1LabelSize = dingLabelsStyle.CalcSize(new GUIContent(dingLabel1Text));
        // Starting 2 × hMargin (24) in from the list's left edge leaves room for the 15-wide
        // toggle.
        dingLabel1Rect = new Rect(buttonContainer.Position.x + hMargin * 2, windowHeight, ding1LabelSize.x, dingHeight);

        dingLowerBoundRect = new Rect(dingLabel1Rect.x + dingLabel1Rect.width + hMargin, windowHeight, dingLabelSize.x, dingHeight);

        Vector2 ding2LabelSize = dingLabelsStyle.CalcSize(new GUIContent(dingLabel2Text));
        // The second label follows the field with no gap, because its text begins with a space.
        dingLabel2Rect = new Rect(dingLowerBoundRect.x + dingLowerBoundRect.width, windowHeight, ding2LabelSize.x, dingHeight);

        windowHeight += dingHeight + vMargin;

        closeButton.Frame = new Rect(buttonContainer.Position.x, windowHeight, buttonContainer.Bounds.width, Screen.height * closeButtonPercentHeight);
        // Right-aligns the close button with the right edge of the list.
        closeButton.Position = new Vector2(buttonContainer.Position.x + buttonContainer.Bounds.width - closeButton.Bounds.width, closeButton.Frame.y);

        windowHeight += closeButton.Bounds.height + vMargin;

        // hMargin on each side of the content. A width of 612 gives 636, which centres at x =
        // (1920 - 636) / 2 = 642.
        windowRect.width = hMargin * 2 + windowWidth;
        windowRect.height = windowHeight;
        windowRect.x = (Screen.width - windowRect.width) / 2;
        windowRect.y = (Screen.height - windowRect.height) / 2;

        windowTitleRect = windowRect;
        windowTitleRect.height = windowTitleHeight;

        windowTexture = TeldeTix.Resources.Load<Texture2D>("gui/ModifiedSkin/window");
        windowStyle = new GUIStyle(GUI.skin.GetStyle("window"));
        windowStyle.font = Calc.DefaultFontProvider.GetFont(titleTextFontSize);
        windowStyle.normal.textColor = new Color(1, 1, 1);
        windowStyle.onNormal.textColor = new Color(1, 1, 1);
        windowStyle.onHover.textColor = new Color(1, 1, 1);

        // If the title text, less the style's padding, is taller than the background texture minus
        // 10, the x2 texture is used. Its top border and padding grow by 17 and the content moves
        // up by 17. The same check then runs once more against the x3 texture.
        if (string.IsNullOrEmpty(title) == false)
        {
            Vector2 titleSize = windowStyle.CalcSize(new GUIContent(title));
            titleSize.y -= windowStyle.padding.top + windowStyle.padding.bottom;

            //The extra spacing is in case the title needs an accent.
            if (titleSize.y > windowTexture.height - 10)
            {
                windowTexture = TeldeTix.Resources.Load<Texture2D>("gui/ModifiedSkin/window_x2");
                windowStyle.contentOffset = new Vector2(windowStyle.contentOffset.x, windowStyle.contentOffset.y - 17);
                windowStyle.border.top += 17;
                windowStyle.padding.top += 17;

                if (titleSize.y > windowTexture.height - 10)
                {
                    windowTexture = TeldeTix.Resources.Load<Texture2D>("gui/ModifiedSkin/window_x3");
                    windowStyle.contentOffset = new Vector2(windowStyle.contentOffset.x, windowStyle.contentOffset.y - 17);
                    windowStyle.border.top += 17;
                    windowStyle.padding.top += 17;
                }
            }
        }

        windowStyle.normal.background = windowTexture;
        windowStyle.normal.background = windowTexture;
        windowStyle.onNormal.background = windowTexture;
        windowStyle.onHover.background = windowTexture;
    }

    /// <summary>
    /// Draws the controls in a fixed order. Each setting is stored locally even when disconnected,
    /// and it is sent to the server only when it changes and the client is connected.
    /// </summary>
    protected void WindowFunc(int id)
    {
        GUI.Label(textRect, text, textStyle.Internal);

        buttonContainer.PassOnGUI();

        bool clientIsValid = SVClient.instance != null && SVClient.instance.IsConnected();

        GUI.Label(leftLabelRect, leftLabelText, labelStyle.Internal);
        GUI.Label(rightLabelRect, rightLabelText, labelStyle.Internal);

        float newMaximalAudioVolume = GUI.HorizontalSlider(leftSliderRect, volumeAtTarget, 0, 1.0f);

        // Approximately keeps the slider from resending an unchanged volume every frame.
        if (!Mathf.Approximately(volumeAtTarget, newMaximalAudioVolume))
        {
            volumeAtTarget = newMaximalAudioVolume;

            if (clientIsValid)
            {
                SVClient.instance.SVSetServerMaximalAudioVolume(volumeAtTarget);
            }
        }

        float newMinimalAudioVolume = GUI.HorizontalSlider(rightSliderRect, volumeAtStarting, 0, 1.0f);

        if (!Mathf.Approximately(volumeAtStarting, newMinimalAudioVolume))
        {
            volumeAtStarting = newMinimalAudioVolume;

            if (clientIsValid)
            {
                SVClient.instance.SVSetServerMinimalAudioVolume(volumeAtStarting);
            }
        }

        // Holds the value from before the toggle is drawn, so the comparison below detects a
        // click.
        bool didIsDingEnabledValueChange = isDingEnabled;
        isDingEnabled = GUI.Toggle(dingToggleRect, isDingEnabled, string.Empty, dingToggleStyle.Internal);

        if (didIsDingEnabledValueChange != isDingEnabled)
        {
            if (clientIsValid)
            {
                SVClient.instance.SVSetDingSoundEnabled(isDingEnabled);
            }
        }

        GUI.Label(dingLabel1Rect, dingLabel1Text, dingLabelsStyle.Internal);

        // Captured before the field is drawn, because a text field that handles a key press marks
        // the event Used. Together with the check below, this means a key press was just consumed
        // by this field.
        bool shouldApplyDingSoundLowerBoundTextFieldValue = Event.current.isKey && Event.current.type == EventType.KeyDown;
        string currentDingSoundLowerBoundText = GUI.TextField(dingLowerBoundRect, dingLowerBound.ToString(), dingLowerBoundStyle.Internal);

        if (shouldApplyDingSoundLowerBoundTextFieldValue && Event.current.type == EventType.Used)
        {
            float value = 0.0f;

            // Every keystroke is applied at once: "82.6" gives 83, "150" gives 100 and "-3" gives
            // 0. Text that does not parse leaves the previous value.
            if (float.TryParse(currentDingSoundLowerBoundText, out value))
            {
                dingLowerBound = Mathf.Clamp(Mathf.RoundToInt(value), 0, 100);

                if (clientIsValid)
                {
                    SVClient.instance.SVSetDingSoundLowerBound(dingLowerBound);
                }
            }

            Event.current.Use();
            // Draws the field again from the stored integer, so text that did not parse is
            // replaced by the last valid value.
            GUI.TextField(dingLowerBoundRect, dingLowerBound.ToString(), dingLowerBoundStyle.Internal);
        }

        GUI.Label(dingLabel2Rect, dingLabel2Text, dingLabelsStyle.Internal);

        if (closeButton.OnGUI() == SVGUIElement.State.Active)
        {
            // Goes through the property so the pointer state is reset as well.
            Visible = false;
        }

        // Acts only when an entry is selected. It switches that entry off, restores its title if
        // the load is still pending, and leaves nothing selected.
        if (stopMusicButton.OnGUI() == SVGUIElement.State.Active)
        {
            if (selectedButton != null)
            {
                if (clientIsValid)
                {
                    SVClient.instance.SVSetServerCurrentAudioFile(string.Empty);
                    SVClient.instance.DisableSounds();
                }

                selectedButton.Toggle();

                if (requestResult.IsComplete == false)
                {
                    selectedButton.Title = selectedButtonTitle;
                    selectedButtonTitle = string.Empty;
                }

                selectedButton = null;
            }
        }

        // The drag area spans the window's full width and the style's top padding, or 20 before
        // any style exists.
        GUI.DragWindow(new Rect(0, 0, 10000, windowStyle != null ? windowStyle.padding.top : 20));
    }

    /// <summary>
    /// Keeps at most one entry selected. Switching an entry off clears the server audio. Switching
    /// one on first switches the previous entry off and restores its title, then selects the new
    /// file, shows "Loading..." and starts a new request result for Update to poll.
    /// </summary>
    protected void OnElementClicked(SVGUIElement element)
    {
        if (element is ToggleButton)
        {
            ToggleButton button = element as ToggleButton;

            bool clientIsValid = SVClient.instance != null && SVClient.instance.IsConnected();

            ToggleButton.ToggleStateType toggleState = button.ToggleState;

            if (toggleState == ToggleButton.ToggleStateType.FromOnToOff)
            {
                //Selected audio was deselected, clear the audio.
                if (clientIsValid)
                {
                    SVClient.instance.SVSetServerCurrentAudioFile(string.Empty);
                    SVClient.instance.DisableSounds();
                }

                if (requestResult.IsComplete == false)
                {
                    button.Title = selectedButtonTitle;
                    selectedButtonTitle = string.Empty;
                }

                selectedButton = null;
            }
            else if (toggleState == ToggleButton.ToggleStateType.FromOffToOn)
            {
                //Selected audio was selected, set it on the server.
                string id = (string)button.Tag;

                if (selectedButton != null)
                {
                    selectedButton.Toggle();

                    if (requestResult.IsComplete == false)
                    {
                        selectedButton.Title = selectedButtonTitle;
                        selectedButtonTitle = string.Empty;
                    }
                }

                if (clientIsValid)
                {
                    // Sounds are enabled before the file is set on the server.
                    SVClient.instance.EnableSounds();
                    SVClient.instance.SVSetServerCurrentAudioFile(id);
                }

                selectedButton = button;
                selectedButtonTitle = selectedButton.Title;
                // The real title is stored first so that Update, Stop Music, deselection or
                // CleanUp can restore it.
                selectedButton.Title = "Loading...";

                requestResult = new RequestResult<string>();
            }
        }
    }

    /// <summary>
    /// Clears the playing file and the linked measurement on the server. If a load is still
    /// pending, it also restores the selected entry's title.
    /// </summary>
    public void CleanUp()
    {
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSetServerCurrentAudioFile(string.Empty);
            SVClient.instance.DisableSounds();

            SVClient.instance.SVSetServerAudioVolumeLinkedMeasurement("");
        }

        if (requestResult.IsComplete == false)
        {
            if (selectedButton != null)
            {
                selectedButton.Title = selectedButtonTitle;
                selectedButtonTitle = string.Empty;
            }
        }
    }

    protected GUIResult lastGUIResult;

    protected bool visible;
    protected bool modal;

    /// <summary>
    /// Kept across frames so a dragged position survives until the next Layout recentres it.
    /// </summary>
    protected Rect windowRect = new Rect(0, 0, 0, 0);
    protected Rect windowTitleRect = new Rect(0, 0, 0, 0);
    protected GUIStyle textStyle = new GUIStyle();

    protected int lastScreenWidth;
    protected int lastScreenHeight;

    /// <summary>
    /// Content width as a fraction of the screen width, before any single-line shrink.
    /// </summary>
    protected static readonly float textAreaPercentWidth = 0.36f;
    protected static readonly float vMargin = 5.0f;
    protected static readonly float hMargin = 12.0f;
    protected static readonly float windowTitleHeight = 20.0f;

    protected int textFontSize = 16;
    protected int titleTextFontSize = 12;

    protected Rect textRect = new Rect(0, 0, 0, 0);
    protected GUIStyle windowStyle;
    protected Texture2D windowTexture;

    /// <summary>
    /// The entry currently switched on, or null when none is.
    /// </summary>
    protected ToggleButton selectedButton;

    protected Vector2 buttonSize = new Vector2(0, 0);
    /// <summary>
    /// Holds the selected entry's real title while "Loading..." is shown in its place; empty
    /// otherwise.
    /// </summary>
    protected string selectedButtonTitle = string.Empty;

    protected PushButton closeButton = new PushButton();

    protected Rect leftLabelRect = new Rect(0, 0, 0, 0);
    protected Rect rightLabelRect = new Rect(0, 0, 0, 0);
    protected Rect leftSliderRect = new Rect(0, 0, 0, 0);
    protected Rect rightSliderRect = new Rect(0, 0, 0, 0);

    /// <summary>
    /// Slider values in the range 0 to 1; the left slider sets the server's maximal volume and the
    /// right one its minimal volume.
    /// </summary>
    protected float volumeAtTarget = 0.75f;
    protected float volumeAtStarting = 0.05f;

    protected GUIStyle labelStyle = new GUIStyle();
    protected static readonly int originalLabelFontSize = 16;
    protected Font originalLabelFont;

    /// <summary>
    /// Replaced on every new selection; its completion ends the "Loading..." title.
    /// </summary>
    protected RequestResult<string> requestResult;

    protected readonly string leftLabelText;
    protected readonly string rightLabelText;
    protected PushButton stopMusicButton = new PushButton();

    protected GUIStyle dingToggleStyle = new GUIStyle();
    protected GUIStyle dingLowerBoundStyle = new GUIStyle();
    protected GUIStyle dingLabelsStyle = new GUIStyle();
    protected readonly float dingToggleSize = 15;
    protected Rect dingToggleRect = new Rect(0, 0, 0, 0);
    protected Rect dingLabel1Rect = new Rect(0, 0, 0, 0);
    protected Rect dingLowerBoundRect = new Rect(0, 0, 0, 0);
    protected Rect dingLabel2Rect = new Rect(0, 0, 0, 0);
    protected readonly string dingLabel1Text = "Ding Above";
    protected readonly string dingLabel2Text = " % Target";
    /// <summary>
    /// Ding threshold, clamped to 0..100 after every applied edit.
    /// </summary>
    protected int dingLowerBound = 75;
    protected bool isDingEnabled = false;

    protected static readonly string text = "Choose music to play:";
    protected static readonly string title = "Audio Options";

    protected SVGUIElementContainerView buttonContainer = new SVGUIElementContainerView();
    protected bool needsLayout = true;

    /// <summary>
    /// Fractions of the screen height. At 1080, the list is 432 high and each push button frame is
    /// 86.4 high.
    /// </summary>
    protected static readonly float buttonContainerPercentHeight = 0.4f;
    protected static readonly float closeButtonPercentHeight = 0.08f;
}
