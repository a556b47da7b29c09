/*
 * Builds, sizes and draws a Unity IMGUI dialog box with a message and up to four buttons, then
 * reports which button was pressed. Init stores the content and decides whether the dialog is
 * usable. Build (DoBuild) computes the window, message and button rectangles inside a containing
 * rect. Layout, run lazily from GUIWindow, picks the title-bar texture and style, and can force a
 * rebuild when the title height changes. Callers show the dialog with ShowWindow(true), then call
 * GUIWindow on each OnGUI pass; it returns the pressed ButtonType and hides the window, while
 * Result returns that button's Id.
 */
using System;
using UnityEngine;
using TeldeTix.UnityEngine;

public class DialogWindow
{    
    protected bool isModal;
    protected string title    = "";
    /// <summary>
    /// Holds the raw message text; reads go through Message, while measuring and drawing use the
    /// display form from DisplayedMessage.
    /// </summary>
    private RTLSupport.BidirectionalText message = new RTLSupport.BidirectionalText();
    private Type dialogType;
    private ButtonArrangement buttonArrangement;

    /// <summary>
    /// Set by Init and ReInit when content or geometry changed; DoBuild skips rebuilding a shown
    /// window only while this is false.
    /// </summary>
    private bool toBuild;

    /// <summary>
    /// Area the dialog is laid out inside, and a zero rect leaves the dialog uninitialised;
    /// windowRect is placed within it, while messageAreaRect and messageRect are relative to the
    /// window's content.
    /// </summary>
    private Rect mainRect        = new Rect(0, 0, 0, 0);
    protected Rect windowRect      = new Rect(0, 0, 0, 0);
    private Rect messageAreaRect = new Rect(0, 0, 0, 0);
    private Rect messageRect     = new Rect(0, 0, 0, 0);
    protected int windowID;

    private float[] buttonWidths;
    private Button[] buttons;                           // Windows buttons options
    private ButtonAttributes[] buttonsAttributes = new ButtonAttributes[4];
    private Rect[] buttonRects;
    protected TeldeTix.UnityEngine.GUIStyle windowStyle;                          // Window style options
    private Texture2D windowTexture;                    // Texture for the window background
    /// <summary>
    /// Taken from the window style's top padding in Layout; it stays zero until then, and DoBuild
    /// uses 20 while it is zero.
    /// </summary>
    private int windowTitleHeight;

    private int buttonCount;
    private float buttonSectionWidth     = 0;
    private float buttonSectionHeight    = 0;

    /// <summary>
    /// Fraction of the spare space put to the left of and above the window; the default (0.5, 0.5)
    /// centres it in mainRect, and (0, 0) would pin it to the top-left corner.
    /// </summary>
    public Vector2 offset = new Vector2(0.5f, 0.5f);

    protected bool show;
    private bool isInit;

    protected ButtonType pressedButton;              // User pressed button information
    protected object pressedButtonId;

    private UnityEngine.GUIStyle messageTextStyle = new UnityEngine.GUIStyle();      // Style options for the message text

    private float    messageAreaRectMinHeight = 100;

    /// <summary>
    /// The message width limit is mainRect.width times this and messageWidthPercent; the message
    /// area is the message size divided by the width and height percents, which leaves margins
    /// around the text.
    /// </summary>
    private float    maxWindowWidthPercent    = 0.75f;
    private float    messageWidthPercent      = 0.8f;
    private float    messageHeightPercent     = 0.9f;
    /// <summary>
    /// Standard button width is this fraction of mainRect.width, and button height is that width
    /// divided by buttonRatio.
    /// </summary>
    private float    buttonPercentX           = 0.15f;
    private float    buttonRatio              = 2.5f;
    private float    buttonSpacing            = 10;
    private float    buttonMarginBottom       = 15;
    private float    buttonMarginTop          = 5;

    /// <summary>
    /// Set by every DoBuild so the next GUIWindow call runs Layout before drawing.
    /// </summary>
    protected bool needsLayout = true;

    protected bool bringToFront = true;

    /// <summary>
    /// Advanced by two per instance, so each instance owns an even ID and the odd ID after it,
    /// which the button-less variant uses as its window ID.
    /// </summary>
    private static int instanceCount = 0;

    private int instanceID;

    protected bool alwaysOnTop = false;

    protected bool isStatusAlert = false;

    public bool IsStatusAlert
    {
        get
        {
            return isStatusAlert;
        }
        set
        {
            isStatusAlert = value;
        }
    }

    private float    edgeButtonLRMargin       = 50;
    /// <summary>
    /// A positive value caps the button height; the default -1 leaves it uncapped.
    /// </summary>
    protected float    maxButtonHeight          = -1;

    public float MaxButtonHeight
    {
        get
        {
            return this.maxButtonHeight;
        }
        set
        {
            // A change on an initialised dialog forces an immediate rebuild and, if the dialog was
            // visible, shows it again, which also clears any pending pressed button.
            if (this.maxButtonHeight != value)
            {
                this.maxButtonHeight = value;
                if (this.isInit)
                {
                    bool shown = this.show;
                    ReInit(this.mainRect, true);
                    Build();
                    if (shown)
                        ShowWindow(true);
                }

            }
        }
    }

    /// <summary>
    /// Only records the new rect and sets toBuild; the caller must still call Build for the layout
    /// to change. It does nothing before Init succeeds, and an unchanged rect without force clears
    /// toBuild.
    /// </summary>
    public void ReInit(Rect _mainRect, bool force)
    {
        if (!isInit)
            return;

        if (mainRect == _mainRect && !force)
        {
            toBuild = false;

            return;
        }

        mainRect = _mainRect;

        toBuild = true;
    }
    public void ReInit(Rect _mainRect)
    {
        ReInit(_mainRect, false);
    }
    public string Title
    {
        get
        {
            return title;
        }
        private set
        {
        }
    }

    public string Message
    {
        get
        {
            return message.Text;
        }
        protected set
        {
            message.Text = value;
        }
    }

    protected string DisplayedMessage
    {
        get
        {
            return message.GetTextToDisplay(messageTextStyle, MaxMessageWidth);
        }
    }

    public bool IsModal
    {
        get
        {
            return isModal;
        }
        private set
        {
        }
    }

    public Type DialogType
    {
        get
        {
            return dialogType;
        }
        private set
        {
        }
    }

    /// <summary>
    /// Leaves the dialog uninitialised, so Init must succeed before ShowWindow returns true.
    /// </summary>
    public DialogWindow()
    {
        this.isInit = false;
        this.show = false;
        this.pressedButton = ButtonType.Unknown;

        instanceCount += 2;
        this.instanceID = instanceCount;

    }

    public DialogWindow(Rect _mainRect, string _title, string _message, bool _isModal, Type _dialogType)
    {
        isInit = false;

        this.show = false;
        this.pressedButton = ButtonType.Unknown;
        instanceCount += 2;
        this.instanceID = instanceCount;
        Init(_mainRect, _title, _message, _isModal, _dialogType);
    }

    ~DialogWindow()
    {
        // The finalizer runs on the garbage collector's schedule, so the count is not lowered
        // here; a later instance is never handed an instanceID that a live dialog already holds.
    }

    /// <summary>
    /// Returns early and clears toBuild when every argument matches the stored state. Otherwise it
    /// stores the arguments and marks the dialog initialised unless the rect is zero, the message
    /// is empty or the type is Unknown; toBuild follows that result. The message style then gets
    /// the default font at originalFontSize.
    /// </summary>
    public void Init(Rect _mainRect, string _title, string _message, bool _isModal, Type _dialogType)
    {
        if (mainRect == _mainRect && title == _title && Message == _message && isModal == _isModal && dialogType == _dialogType)
        {
            toBuild = false;

            return;
        }

        Debug.Log("Dialog text set " + _message);

        mainRect = _mainRect;
        title = _title;
        Message = _message;
        isModal = _isModal;
        dialogType = _dialogType;

        isInit = true;

        if (mainRect == new Rect(0, 0, 0, 0))
            isInit = false;

        if (Message == "" || dialogType == Type.Unknown)
            isInit = false;

        toBuild = isInit;

        originalFont = Calc.DefaultFontProvider.GetFont(originalFontSize);
        messageTextStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f);
        messageTextStyle.clipping = TextClipping.Overflow;
        messageTextStyle.font = originalFont.Resource;
    }

    /// <summary>
    /// The width fraction is stored before the main Init, so it is kept even when that call returns
    /// early on unchanged content.
    /// </summary>
    public void Init(Rect _mainRect, string _title, string _message, bool _isModal, Type _dialogType, float _messageWidthPercent)
    {
        messageWidthPercent = _messageWidthPercent;
        Init(_mainRect, _title, _message, _isModal, _dialogType);
    }

    // -------------------------------------------------------------------------
    // LAYOUT
    // -------------------------------------------------------------------------
    /// <summary>
    /// Depends on final resolution and we need it before renders 
    /// </summary>
    public void Layout()
    {
        // Runs from GUIWindow whenever needsLayout is set. It builds a fresh style from the skin
        // each time, so the border and padding increments below start from the skin's values and
        // do not accumulate.
        needsLayout = false;

        windowTexture = TeldeTix.Resources.Load< Texture2D>("gui/ModifiedSkin/window");

        windowStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.GetStyle("window"));
        windowStyle.font = Calc.DefaultFontProvider.GetFont(13);
        windowStyle.normal.textColor = new Color(1f, 1f, 1f);
        windowStyle.onNormal.textColor = new Color(1f, 1f, 1f);
        windowStyle.onHover.textColor = new Color(1f, 1f, 1f);

        if (!string.IsNullOrEmpty(this.title))
        {
            // The title height has the style's vertical padding removed and the width gains two
            // line heights; these values choose the texture and set the minimum window width.
            Vector2 originalTitleSize = windowStyle.CalcSize(new GUIContent(title));
            originalTitleSize.y -= windowStyle.padding.top + windowStyle.padding.bottom;
            originalTitleSize.x += 2 * windowStyle.lineHeight;

            // A title taller than the texture height minus 10 switches to the double-height
            // texture and adds 17 to the top border and padding; the same test against that
            // texture's height then picks the triple-height one.
            if (originalTitleSize.y > windowTexture.height - 10)
            {
                //Two lines title
                this.windowTexture = TeldeTix.Resources.Load<Texture2D>("gui/ModifiedSkin/window_x2");
                this.windowStyle.border.top += 17;
                this.windowStyle.padding.top += 17;

                if (originalTitleSize.y > windowTexture.height - 10)
                {
                    //Three lines title
                    this.windowTexture = TeldeTix.Resources.Load<Texture2D>("gui/ModifiedSkin/window_x3");
                    this.windowStyle.border.top += 17;
                    this.windowStyle.padding.top += 17;
                }

                // Centres the title vertically within the texture's usable height, measured from
                // the top padding.
                float contentOffset = ((windowTexture.height - 10) / 2) - (originalTitleSize.y / 2);
                this.windowStyle.contentOffset = new Vector2 { x = this.windowStyle.contentOffset.x, y = contentOffset - this.windowStyle.padding.top };
            }

            PrintingOptionsDialogTemplate.AdjustTextContentOffset(this.windowStyle.Internal);

            // A changed title height changes the window height, so the rectangles are rebuilt at
            // once with force; DoBuild sets needsLayout again, so it is cleared here because
            // layout is already running.
            if (this.windowTitleHeight != this.windowStyle.padding.top)
            {
                this.windowTitleHeight = this.windowStyle.padding.top;
                DoBuild(true);
                needsLayout = false;
            }

            // The window must be at least as wide as the title. Example: a 300-wide window with a
            // 360-wide title grows by 60 about its centre; centred buttons each move right by 30,
            // while in the sides arrangement only the last, right-hand button moves, by the full
            // 60.
            if (this.windowRect.width < originalTitleSize.x)
            {
                //Center the window on rect with new width
                Vector2 newCenter = this.windowRect.center;
                float deltaWidth = originalTitleSize.x - this.windowRect.width;
                this.windowRect.width = originalTitleSize.x;
                this.messageRect.width += deltaWidth;
                this.windowRect.center = newCenter;

                //Center buttons
                if (buttonCount > 0)
                {
                    if (buttonArrangement == ButtonArrangement.Center)
                    {
                        float deltaX = deltaWidth / 2;
                        for (int i = 0; i < buttonCount; ++i)
                        {
                            buttons[i].Control.rect.x += deltaX;
                            buttons[i].Control.Build();
                        }
                    }
                    else
                    {
                        buttons[buttonCount - 1].Control.rect.x += deltaWidth;
                        buttons[buttonCount - 1].Control.Build();
                    }

                }
            }
        }
        else
        {
            PrintingOptionsDialogTemplate.AdjustTextContentOffset(this.windowStyle.Internal);

            if (this.windowTitleHeight != this.windowStyle.padding.top)
            {
                this.windowTitleHeight = this.windowStyle.padding.top;
                DoBuild(true);
                needsLayout = false;
            }
        }

        // Backgrounds are assigned last so they use whichever texture the title height selected.
        this.windowStyle.normal.background = windowTexture;
        windowStyle.normal.background = this.windowTexture;
        windowStyle.onNormal.background = this.windowTexture;
        windowStyle.onHover.background = this.windowTexture;
    }

    // -------------------------------------------------------------------------
    // BUILD
    // -------------------------------------------------------------------------
    public void Build()
    {
        DoBuild();
    }

    /// <summary>
    /// Example: a 1000-wide mainRect gives 1000 × 0.75 × 0.8 = 600.
    /// </summary>
    float MaxMessageWidth
    {
        get
        {
            return mainRect.width * maxWindowWidthPercent * messageWidthPercent;
        }
    }

    /// <summary>
    /// Skips work only when not forced, nothing changed and the window is showing; a hidden window
    /// is rebuilt on every call. Built-in types overwrite the button attributes with fixed texts,
    /// so caller-set texts survive only for CustomButtons.
    /// </summary>
    private void DoBuild(bool force = false)
    {
        if (!force && !toBuild && show == true) return;

        needsLayout = true;

        buttonCount = 0;
        buttonRatio = 2.5f;
        buttonArrangement = ButtonArrangement.Center;
        switch (dialogType)
        {
            case Type.OK:
                buttonCount = 1;
                SetButtonsText("OK", "", "");
                this.windowID = instanceID;
                break;
            case Type.YesNo:
                buttonCount = 2;
                SetButtonsText("Yes", "No", "");
                this.windowID = instanceID;
                break;
            case Type.ShowAgainButtons:
                buttonCount = 2;
                SetButtonsText("Don't Show Next Time", "Show Next Time", "");
                // These settings are reset at the start of every build, so later builds of other
                // types return to the standard ratio and the centred arrangement.
                buttonRatio = 3.3f;
                buttonArrangement = ButtonArrangement.Sides;
                this.windowID = instanceID;
                break;
            case Type.CustomButtons:
                // Counts the non-empty texts set before building; with none, the dialog becomes
                // uninitialised and no rectangles are computed.
                for (int i = 0; i < buttonsAttributes.Length; ++i)
                {
                    if (!string.IsNullOrEmpty(buttonsAttributes[i].Text))
                        ++buttonCount;
                }

                if (buttonCount < 1 || buttonCount > 4)
                {
                    isInit = false;
                    return;
                }

                this.windowID = instanceID;
                break;
            case Type.MainMenu:
                buttonCount = 1;
                SetButtonsText("Main Menu", "", "");
                this.windowID = instanceID;
                break;
            case Type.NoButtons:
                buttonCount = 0;
                // The odd ID marks this dialog as button-less for GUIWindow.
                this.windowID = instanceID + 1;
                break;
        }        

        // Example: a 1000-wide mainRect gives 150-wide buttons that are 60 high at ratio 2.5, or
        // about 45.5 high at the ShowAgainButtons ratio of 3.3, before any MaxButtonHeight cap.
        stdButtonWidth = mainRect.width * buttonPercentX;
        buttonsHeight = stdButtonWidth / buttonRatio;
        if ((maxButtonHeight > 0) && (buttonsHeight > maxButtonHeight))
            buttonsHeight = maxButtonHeight;

        // Each build starts measuring from the font chosen in Init.
        messageTextStyle.font = originalFont.Resource;
        messageTextStyle.alignment = TextAnchor.MiddleCenter;
        messageTextStyle.wordWrap = false;

        // The message is first measured unwrapped on one line; only a message wider than the limit
        // is measured again with wrapping.
        Vector2 messageSize = messageTextStyle.CalcSize(new GUIContent(DisplayedMessage));

        float maxMessageWidth = MaxMessageWidth;

        float buttonsAreaTotalHeight = buttonCount > 0 ? buttonsHeight + buttonMarginTop + buttonMarginBottom : buttonMarginBottom;
        
        // Uses 20 until Layout has stored the measured title height.
        int titleHeight = this.windowTitleHeight != 0 ? this.windowTitleHeight : 20;

        if (messageSize.x > maxMessageWidth)
        {
            // Wrapped text starts from upper-left alignment as adjusted by the message, and is
            // fitted within the width limit and 90% of the height left after the title and
            // buttons; the resulting font size is not kept.
            messageTextStyle.alignment = message.GetAlignment ( TextAnchor.UpperLeft );
            messageTextStyle.wordWrap = true;
            float maxMessageHeight = (mainRect.height - titleHeight - buttonsAreaTotalHeight) * messageHeightPercent;

            int finalMessageFontSize;
            messageSize = Calc.CalcSize(messageTextStyle, this.DisplayedMessage, new Vector2(maxMessageWidth, maxMessageHeight), originalFontSize, out finalMessageFontSize);
        }

        // Example: a 400 × 50 message gives an area 500 wide and 55.6 high, which is raised to the
        // 100 minimum; if the title, area and buttons exceed mainRect.height, the area shrinks to
        // the height that remains.
        messageAreaRect.width = messageSize.x / messageWidthPercent;
        messageRect.width = messageSize.x;
        messageRect.height = messageSize.y;
        messageAreaRect.height = messageRect.height / messageHeightPercent;

        if (messageAreaRect.height < messageAreaRectMinHeight)
            messageAreaRect.height = messageAreaRectMinHeight;

        if (mainRect.height < titleHeight + messageAreaRect.height + buttonsAreaTotalHeight)
            messageAreaRect.height = mainRect.height - titleHeight - buttonsAreaTotalHeight;

        if (buttonCount > 0)
        {
            buttons = new DialogWindow.Button[buttonCount];
            buttonRects = new Rect[buttonCount];

            CalcButtonWidths();

            //Add for separation of buttons and borders
            buttonSectionWidth = edgeButtonLRMargin * 2;

            // Example: two 150-wide buttons give 100 + 150 + 10 + 150 = 410.
            for (int i = 0; i < buttonCount; ++i)
            {
                buttonSectionWidth += buttonRects[i].width;
                if (i != buttonCount - 1)
                    buttonSectionWidth += buttonSpacing;
            }

            float tempButtonHeight = buttonRects[0].height + buttonMarginTop + buttonMarginBottom;
            // The window takes the wider of the button section and the message area; its position
            // is then set from offset, and the message area spans the window below the title.
            windowRect.width = buttonSectionWidth > messageAreaRect.width ? buttonSectionWidth : messageAreaRect.width;
            windowRect.height = titleHeight + messageAreaRect.height + tempButtonHeight;

            windowRect = Calc.AlignRectInRect(windowRect, mainRect, Calc.Align.CenterCenter, new Vector2(0, 0), false);

            windowRect.x = mainRect.x + (mainRect.width - windowRect.width) * offset.x;
            windowRect.y = mainRect.y + (mainRect.height - windowRect.height) * offset.y;

            // Message and button rectangles are relative to the window because they are drawn
            // inside its window function.
            messageAreaRect.x = 0;
            messageAreaRect.width = windowRect.width;

            messageAreaRect.y = titleHeight;

            messageRect = Calc.AlignRectInRect(messageRect, messageAreaRect, Calc.Align.CenterCenter, new Vector2(0, 0), false);
                 
            float buttonsY = titleHeight + messageAreaRect.height + buttonMarginTop;

            // Starts the button row so that the section, including its edge margins, is centred in
            // the window.
            float buttonX = (windowRect.width - buttonSectionWidth) / 2 + edgeButtonLRMargin;

            /*Set buttons area*/
            if (buttonArrangement == ButtonArrangement.Center)
            {
                int i = 0;
                // Walks the attribute slots and skips empty ones, so button i is the i-th visible
                // button and takes the width CalcButtonWidths gave the same slot.
                for (int j = 0; j < buttonsAttributes.Length; ++j)
                {
                    if (!string.IsNullOrEmpty(buttonsAttributes[j].Text))
                    {
                        buttonRects[i].x = buttonX;
                        buttonRects[i].y = buttonsY;

                        buttonX += buttonRects[i].width + buttonSpacing;

                        buttons[i] = new Button { Control = new RollButton(RollButton.Type.Default, buttonsAttributes[j].Text), Id = buttonsAttributes[j].Id };

                        buttons[i].Control.rect = buttonRects[i];
                        buttons[i].Control.Build();

                        ++i;
                    }
                }
            }
            else//Type.ShowAgainButtons
            {
                // Puts the first button 50 from the left edge and the second 50 from the right,
                // reading attribute slots 0 and 1 directly.
                buttonRects[0].x = messageAreaRect.x + edgeButtonLRMargin;
                buttonRects[0].y = buttonsY;

                buttons[0] = new Button { Control = new RollButton(RollButton.Type.Default, buttonsAttributes[0].Text), Id = buttonsAttributes[0].Id };
                buttons[0].Control.rect = buttonRects[0];
                buttons[0].Control.Build();

                buttonRects[1].x = messageAreaRect.x + messageAreaRect.width - buttonRects[1].width - edgeButtonLRMargin;
                buttonRects[1].y = buttonsY;

                buttons[1] = new Button { Control = new RollButton(RollButton.Type.Default, buttonsAttributes[1].Text), Id = buttonsAttributes[1].Id };
                buttons[1].Control.rect = buttonRects[1];
                buttons[1].Control.Build();
            }
        }
        else//no buttons
        {
            // Without buttons, the window is the message area plus the title and a bottom margin.
            windowRect.width = messageAreaRect.width;
            windowRect.height = titleHeight + messageAreaRect.height + buttonMarginBottom;

            windowRect = Calc.AlignRectInRect(windowRect, mainRect, Calc.Align.CenterCenter, new Vector2(0, 0), false);

            windowRect.x = mainRect.x + (mainRect.width - windowRect.width) * offset.x;
            windowRect.y = mainRect.y + (mainRect.height - windowRect.height) * offset.y;

            messageAreaRect.x = 0;
            messageAreaRect.width = windowRect.width;

            messageAreaRect.y = titleHeight;

            messageRect = Calc.AlignRectInRect(messageRect, messageAreaRect, Calc.Align.CenterCenter, new Vector2(0, 0), false);
        }
    }

    /// <summary>
    /// Every overload fills all four slots; unspecified slots get empty attributes, whose null text
    /// counts as no button.
    /// </summary>
    public void SetButtonsText(string firstButtonText, string secondButtonText, string thirdButtonText, string fourthButtonText)
    {
        buttonsAttributes[0] = new ButtonAttributes { Text = firstButtonText };
        buttonsAttributes[1] = new ButtonAttributes { Text = secondButtonText };
        buttonsAttributes[2] = new ButtonAttributes { Text = thirdButtonText };
        buttonsAttributes[3] = new ButtonAttributes { Text = fourthButtonText };
    }

    public void SetButtonsText(string firstButtonText, string secondButtonText, string thirdButtonText)
    {
        buttonsAttributes[0] = new ButtonAttributes { Text = firstButtonText };
        buttonsAttributes[1] = new ButtonAttributes { Text = secondButtonText };
        buttonsAttributes[2] = new ButtonAttributes { Text = thirdButtonText };
        buttonsAttributes[3] = new ButtonAttributes();
    }

    public void SetButtonsText(string firstButtonText, string secondButtonText)
    {
        buttonsAttributes[0] = new ButtonAttributes { Text = firstButtonText };
        buttonsAttributes[1] = new ButtonAttributes { Text = secondButtonText };
        buttonsAttributes[2] = new ButtonAttributes();
        buttonsAttributes[3] = new ButtonAttributes();
    }

    public void SetButtonsText(string firstButtonText)
    {
        buttonsAttributes[0] = new ButtonAttributes { Text = firstButtonText };
        buttonsAttributes[1] = new ButtonAttributes();
        buttonsAttributes[2] = new ButtonAttributes();
        buttonsAttributes[3] = new ButtonAttributes();
    }

    /// <summary>
    /// These overloads also carry an Id, which Result returns for the pressed button.
    /// </summary>
    public void SetButtonsAttributes(ButtonAttributes firstButtonAttributes, ButtonAttributes secondButtonAttributes, ButtonAttributes thirdButtonAttributes, ButtonAttributes fourthButtonAttributes)
    {
        buttonsAttributes[0] = firstButtonAttributes;
        buttonsAttributes[1] = secondButtonAttributes;
        buttonsAttributes[2] = thirdButtonAttributes;
        buttonsAttributes[3] = fourthButtonAttributes;
    }

    public void SetButtonsAttributes(ButtonAttributes firstButtonAttributes, ButtonAttributes secondButtonAttributes, ButtonAttributes thirdButtonAttributes)
    {
        buttonsAttributes[0] = firstButtonAttributes;
        buttonsAttributes[1] = secondButtonAttributes;
        buttonsAttributes[2] = thirdButtonAttributes;
        buttonsAttributes[3] = new ButtonAttributes();
    }

    public void SetButtonsAttributes(ButtonAttributes firstButtonAttributes, ButtonAttributes secondButtonAttributes)
    {
        buttonsAttributes[0] = firstButtonAttributes;
        buttonsAttributes[1] = secondButtonAttributes;
        buttonsAttributes[2] = new ButtonAttributes();
        buttonsAttributes[3] = new ButtonAttributes();
    }

    public void SetButtonsAttributes(ButtonAttributes firstButtonAttributes)
    {
        buttonsAttributes[0] = firstButtonAttributes;
        buttonsAttributes[1] = new ButtonAttributes();
        buttonsAttributes[2] = new ButtonAttributes();
        buttonsAttributes[3] = new ButtonAttributes();
    }

    /// <summary>
    /// True for OK and YesNo dialogs and for types with no buttons; these get equal standard
    /// widths, and all other buttons are sized to their text.
    /// </summary>
    private bool StandardWidthButtons
    {
        get
        {
            return buttonCount < 3 && dialogType != Type.ShowAgainButtons && dialogType != Type.MainMenu && dialogType != Type.CustomButtons;
        }
    }

    /// <summary>
    /// Id falls back to Text while no id is set, so Result for a built-in dialog is the button
    /// text, such as "No".
    /// </summary>
    public struct ButtonAttributes
    {
        public string Text;
        object id;
        public object Id
        {
            get
            {
                return id == null ? Text : id;
            }
            set 
            {
                id = value;
            }
        }
    }

    struct Button
    {
        public RollButton Control;
        //Text for any way of process result
        public object Id;
    }

    protected float stdButtonWidth;
    protected float buttonsHeight;
    protected const int originalFontSize = 16;
    protected TeldeTix.UnityEngine.Font originalFont;
    /// <summary>
    /// Text-sized buttons are measured with the message font, plus the amount
    /// Caret.instance.GetTextLeft returns for that width, plus 24. Slots are compacted the same way
    /// as in DoBuild so the widths match the buttons.
    /// </summary>
    private void CalcButtonWidths()
    {
        if (StandardWidthButtons)
        {
            for (int i = 0; i < buttonCount; ++i)
                buttonRects[i] = new Rect(0, 0, stdButtonWidth, buttonsHeight);
        }
        else
        {
            UnityEngine.GUIStyle buttonStyle = new UnityEngine.GUIStyle();
            buttonStyle.font = messageTextStyle.font;
            int j = 0;
            for (int i = 0; i < buttonsAttributes.Length; ++i)
            {
                if (!string.IsNullOrEmpty(buttonsAttributes[i].Text))
                {
                    Vector2 textSize = buttonStyle.CalcSize(new GUIContent(buttonsAttributes[i].Text));
                    buttonRects[j] = new Rect(0, 0, textSize.x + Caret.instance.GetTextLeft(textSize.x) + 24, buttonsHeight);
                    ++j;
                }
            }
        }
    }

    /// <summary>
    /// Returns false and changes nothing until Init succeeds. Clearing pressedButton stops a press
    /// from an earlier showing from closing the window again; pressedButtonId is left unchanged.
    /// </summary>
    public bool ShowWindow(bool _show)
    {
        if (!isInit)
            return false;

        show = _show;
        pressedButton = ButtonType.Unknown;

        return true;
    }

    /// <summary>
    /// Call once per OnGUI pass. It returns Unknown while the window is hidden; on the pass with a
    /// press, it returns that ButtonType and hides the window, so later passes return Unknown.
    /// </summary>
    public virtual ButtonType GUIWindow()
    {
        if (show == false)
            return ButtonType.Unknown;

        if (needsLayout)
        {
            Layout();
            needsLayout = false;
        }

        //Windows without buttons do not need to lock the rest of our UI interfaces
        if (windowID == instanceID + 1)
        {
            windowRect = GUI.Window(windowID, windowRect, WindowFunc, title, windowStyle.Internal);

            // bringToFront starts true so the first draw raises the window; alwaysOnTop raises it
            // again on every pass.
            if (bringToFront || alwaysOnTop)
            {
                GUI.BringWindowToFront(windowID);

                bringToFront = false;
            }

            // A modal dialog disables the GUI controls drawn after this call in the same pass,
            // because show is true here.
            if (isModal)
                GUI.enabled = !show;
        }
        else if (StatusAlert.GetStatusAsPausing() != -1 || (isStatusAlert && !MovementErrorAlert.IsShown))
        {
            // Saved so an always-on-top window can take input while another modal has disabled the
            // GUI, after which the disabled state is put back.
            bool guiEnable = GUI.enabled;

            //If modals are disabled but they are alwaysOnTop
            if (!guiEnable && alwaysOnTop)
                GUI.enabled = true;

            windowRect = GUI.Window(windowID, windowRect, WindowFunc, title, windowStyle.Internal);

            if (bringToFront || alwaysOnTop)
            {
                GUI.BringWindowToFront(windowID);

                bringToFront = false;
            }

            //Restore guiEnable
            if (!guiEnable && alwaysOnTop)
                GUI.enabled = false;

            if (isModal)
                GUI.enabled = !show;
        }

        if(pressedButton != ButtonType.Unknown)
            show = false;

        return pressedButton;
    }

    public void BringToFront()
    {
        bringToFront = true;
    }

    public bool AlwaysOnTop
    {
        get
        {
            return alwaysOnTop;
        }
        set
        {
            alwaysOnTop = value;
        }
    }

    /// <summary>
    /// Runs inside GUI.Window. If more than one button reports a click in a pass, the last one sets
    /// both pressedButton and pressedButtonId. The drag strip covers the title-bar height and is
    /// wide enough for any window.
    /// </summary>
    virtual protected void WindowFunc(int id)
    {
        GUI.Label(messageRect, DisplayedMessage, messageTextStyle);

        for (int i = 0; i < buttonCount; ++i)
        {
            if (buttons[i].Control.GUIButton())
            {
                ButtonPressed(i);
                pressedButtonId = buttons[i].Id;
            }
        }

        GUI.DragWindow(new Rect(0, 0, 10000, windowStyle != null ? windowStyle.padding.top : 20));
    }

    private void ButtonPressed(int buttonIndex)
    {
        // The press index is mapped to a ButtonType by dialog type. A press in a dialog with no
        // buttons leaves pressedButton unchanged, so only Result reports it.
        if (dialogType == Type.OK)
            pressedButton = ButtonType.OK;
        else if (dialogType == Type.YesNo)
        {
            switch (buttonIndex)
            {
                case 0:
                    pressedButton = ButtonType.Yes;
                    break;
                case 1:
                    pressedButton = ButtonType.No;
                    break;
            }
        }
        else if (dialogType == Type.CustomButtons)
        {
            // The index is the position among visible buttons, not the attribute slot, so with
            // slot 0 empty, the first visible custom button reports First.
            switch (buttonIndex)
            {
                case 0:
                    pressedButton = ButtonType.First;
                    break;
                case 1:
                    pressedButton = ButtonType.Second;
                    break;
                case 2:
                    pressedButton = ButtonType.Third;
                    break;
                case 3:
                    pressedButton = ButtonType.Fourth;
                    break;
            }
        }
        else if (dialogType == Type.ShowAgainButtons)
        {
            switch (buttonIndex)
            {
                case 0:
                    pressedButton = ButtonType.DontShowAgain;
                    break;
                case 1:
                    pressedButton = ButtonType.OK;
                    break;
            }
        }
        else if (dialogType == Type.MainMenu)
        {
            pressedButton = ButtonType.MainMenu;
        }
    }

    public bool IsShown()
    {
        return show;
    }

    /// <summary>
    /// Holds the Id of the last pressed button and is not cleared by ShowWindow, so read it on the
    /// pass where GUIWindow returns a button.
    /// </summary>
    public object Result
    {
        get
        {
            return pressedButtonId;
        }
    }

    /// <summary>
    /// Unknown means no button has been pressed since the window was last shown.
    /// </summary>
    public enum ButtonType
    {
        Unknown,
        Yes,
        No,
        OK,
        First,
        Second,
        Third,
        Fourth,
        DontShowAgain,
        MainMenu
    };

    /// <summary>
    /// Unknown makes Init leave the dialog uninitialised; CustomButtons takes its texts from
    /// SetButtonsText or SetButtonsAttributes called before building.
    /// </summary>
    public enum Type
    {
        Unknown,
        OK,
        YesNo,
        CustomButtons,
        ShowAgainButtons,
        MainMenu,
        NoButtons
    };

    /// <summary>
    /// Center lines the buttons up in a centred row; Sides pins two buttons to the window edges and
    /// is chosen only for ShowAgainButtons.
    /// </summary>
    public enum ButtonArrangement
    {
        Center,
        Sides
    };
}
