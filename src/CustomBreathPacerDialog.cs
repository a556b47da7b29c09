/*
 * Shows a dialog where the user switches a custom breath pacer on or off and edits four phase
 * durations: In, Hold In, Out and Hold Out. Show reads the starting values from
 * ActiveUser.instance, and the draw pass writes each change back to it as soon as a control
 * reports one. The window handle calls OnLayoutWindow to size and place the controls and
 * OnDrawWindow to render them and handle input, and the draw pass relies on the rectangles the
 * layout pass computed. Each duration is a nested BreathPacerParameter that clamps its value to a
 * range, lays out a label, a text field and +/- buttons, and reports whether a GUI pass changed
 * the value. The first layout builds the styles once, and all four parameters share them.
 */
using Microsoft.Win32;
using TeldeTix.Widgets.Primitives;
using System.Runtime.InteropServices;
using UnityEngine;


public class CustomBreathPacerDialog {
    /// <summary>
    /// Amount one +/- click adds or subtracts; for example, three clicks up from 2.00 give 2.75.
    /// </summary>
    private const float CHANGE_VALUE_STEP = 0.25f;

    private readonly int textFontSize = 16;
    private readonly int buttonFontSize = 10;
    private readonly float hMargin = 12.0f;
    private readonly float vMargin = 5f;

    private readonly string title = "Custom Breath Pacer Dialog";
    private readonly string toggleText = "Enable custom breath pacer";
    private readonly string labelText = "All values are in seconds, so if your In time is 2, the pacer will guide you to breathe in by moving up for 2 seconds. First, the pacer moves up for the In time, then stays up for the Hold In, then moves down for the Out time, then stays down for the Hold Out.";

    /// <summary>
    /// Non-null only while the dialog is open; IsVisible, Show, Hide and OnDrawWindow all depend on
    /// this.
    /// </summary>
    private GUIUtilities.CustomDialogWindowHandle window;

    /// <summary>
    /// These stay null until OnLayoutWindow first runs and creates them.
    /// </summary>
    private TeldeTix.UnityEngine.GUIStyle labelStyle;
    private TeldeTix.UnityEngine.GUIStyle textStyle;
    private TeldeTix.UnityEngine.GUIStyle buttonStyle;

    /// <summary>
    /// Stored so that Show can apply it to a newly created window.
    /// </summary>
    private UnityEngine.Rect parentRect;
    private UnityEngine.Rect labelRect;

    private readonly TeldeTix.Widgets.Primitives.ToggleButton toggleButton;
    /// <summary>
    /// Local copy of the user's preference; Show refreshes it and a toggle press updates it.
    /// </summary>
    private bool useCustomBreathPacer;
    private PushButton closeButton = new PushButton();

    private BreathPacerParameter breathPacerIn = new BreathPacerParameter();
    private BreathPacerParameter breathPacerHoldIn = new BreathPacerParameter();
    private BreathPacerParameter breathPacerOut = new BreathPacerParameter();
    private BreathPacerParameter breathPacerHoldOut = new BreathPacerParameter();

    /// <summary>
    /// While the dialog is open, the setter also passes the rect to the live window, so a move
    /// takes effect without reopening.
    /// </summary>
    public UnityEngine.Rect ParentRect {
        get { return parentRect; }
        set {
            parentRect = value;
            if (window != null) {
                window.ParentRect = parentRect;
            }
        }
    }

    public bool IsVisible {
        get { return window != null; }
    }

    public CustomBreathPacerDialog () {
        this.closeButton.Title = ("Close");

        // Phase ranges in seconds are In 1–15, Hold In 0–15, Out 1–20 and Hold Out 0–15. A fresh
        // parameter starts at value 0, so setting Minimum to 1 raises it to 1 straight away.
        breathPacerIn.LabelText = "In";
        breathPacerIn.Minimum = 1f;
        breathPacerIn.Maximum = 15f;

        breathPacerHoldIn.LabelText = "Hold In";
        breathPacerHoldIn.Minimum = 0f;
        breathPacerHoldIn.Maximum = 15f;

        breathPacerOut.LabelText = "Out";
        breathPacerOut.Minimum = 1f;
        breathPacerOut.Maximum = 20f;

        breathPacerHoldOut.LabelText = "Hold Out";
        breathPacerHoldOut.Minimum = 0f;
        breathPacerHoldOut.Maximum = 15f;

        // When off, the toggle shows the bulb_off icon with semi-transparent text; when on, it
        // shows bulb_on with opaque text.
        var parameters = new TeldeTix.Widgets.Primitives.ToggleButton.Parameters() {
            main = new TeldeTix.Widgets.Primitives.PushButton.Parameters {
                Text = this.toggleText,
                NormalIcon = TeldeTix.Resources.Load<UnityEngine.Texture>("gui/bulb_off"),
                NormalTextColor = new UnityEngine.Color(0.247f, 0.247f, 0.247f, 0.6f),
                HoverTextColor = new UnityEngine.Color(0.247f, 0.247f, 0.247f, 1f),
                ContentAlignment = UnityEngine.TextAnchor.UpperLeft,
                IconScaleFactor = 2f,
                ScaleFactor = 1f / 3f,
                FontMaxSize = this.textFontSize
            },
            extra = new TeldeTix.Widgets.Primitives.ToggleButton.Parameters.Extra {
                IconSelected = TeldeTix.Resources.Load<UnityEngine.Texture>("gui/bulb_on"),
                TextColorSelected = new UnityEngine.Color(0.247f, 0.247f, 0.247f, 1f)
            }
        };
        this.toggleButton = new TeldeTix.Widgets.Primitives.ToggleButton();
        this.toggleButton.Configure(parameters);
        this.toggleButton.Anchor = UnityEngine.TextAnchor.UpperLeft;
    }

    /// <summary>
    /// Returns at once if the dialog is already open. Otherwise it creates the window, attaches
    /// both handlers, and then loads the stored user values, so each opening shows the current
    /// settings. The values pass through BreathPacerParameter.Value, so an out-of-range stored
    /// value is clamped for display only: a stored Out of 25 shows as 20.00 and stays unwritten
    /// until it is edited.
    /// </summary>
    public void Show () {
        if (this.IsVisible) {
            return;
        }

        this.Hide();

        this.window = GUIUtilities.Instance.CustomDialog(this.title, GUIUtilities.DialogWindowModalityClass.Normal, true);
        this.window.DrawHandler = this.OnDrawWindow;
        this.window.LayoutHandler = this.OnLayoutWindow;
        this.window.ParentRect = parentRect;

        this.useCustomBreathPacer = ActiveUser.instance.WantsCustomBreathPacer;
        this.breathPacerIn.Value = ActiveUser.instance.CustomBreathPacerIn;
        this.breathPacerHoldIn.Value = ActiveUser.instance.CustomBreathPacerHoldIn;
        this.breathPacerOut.Value = ActiveUser.instance.CustomBreathPacerOut;
        this.breathPacerHoldOut.Value = ActiveUser.instance.CustomBreathPacerHoldOut;
        // Makes the toggle's visual state match the stored preference.
        this.toggleButton.CurrentState = this.useCustomBreathPacer ? TeldeTix.Widgets.Primitives.ToggleButton.State.On : TeldeTix.Widgets.Primitives.ToggleButton.State.Off;
    }

    /// <summary>
    /// Nulling the handle after closing makes IsVisible false, so the next Show builds a new
    /// window.
    /// </summary>
    public void Hide () {
        if (!this.IsVisible) {
            return;
        }

        this.window.Close();
        this.window = null;
    }

    /// <summary>
    /// Returns false when no window exists. Otherwise it draws the controls in order and saves each
    /// change immediately, not when the dialog closes. Each parameter's OnGUI returns true only
    /// when its value differs from the value it had at the start of that call.
    /// </summary>
    private bool OnDrawWindow (UnityEngine.Vector2 clientSize) {
        if (this.window == null) {
            return false;
        }
        // The stored flag is read from the toggle's state after the press, so it follows whatever
        // state the toggle has switched to.
        if (this.toggleButton.Render() == ButtonState.Pressed) {
            this.useCustomBreathPacer = this.toggleButton.CurrentState == TeldeTix.Widgets.Primitives.ToggleButton.State.On;
            ActiveUser.instance.WantsCustomBreathPacer = this.useCustomBreathPacer;
        }
        UnityEngine.GUI.Label(this.labelRect, this.labelText, this.labelStyle.Internal);
        if (this.breathPacerIn.OnGUI()) {
            ActiveUser.instance.CustomBreathPacerIn = this.breathPacerIn.Value;
        }
        if (this.breathPacerHoldIn.OnGUI()) {
            ActiveUser.instance.CustomBreathPacerHoldIn = this.breathPacerHoldIn.Value;
        }
        if (this.breathPacerOut.OnGUI()) {
            ActiveUser.instance.CustomBreathPacerOut = this.breathPacerOut.Value;
        }
        if (this.breathPacerHoldOut.OnGUI()) {
            ActiveUser.instance.CustomBreathPacerHoldOut = this.breathPacerHoldOut.Value;
        }

        // Hide nulls the window, but this frame still finishes and returns true.
        if (this.closeButton.OnGUI() == SVGUIElement.State.Active) {
            this.Hide();
        }
        return true;
    }

    /// <summary>
    /// Lays out the controls top to bottom by advancing currentPosition: the toggle, the
    /// explanation label, the four parameter rows, then Close. The content column is 40% of the
    /// client width, and each parameter row gets half of that. For example, a client width of 1000
    /// gives availableWidth 400 and spinnerWidth 200, and the returned size is 400 + 2×12 = 424
    /// wide.
    /// </summary>
    private UnityEngine.Vector2 OnLayoutWindow (UnityEngine.Vector2 clientSize, out bool addBorders) {
        addBorders = false;

        // Each style is built once and given to all four parameters as a shared instance. They
        // must exist before the Layout calls and the CalcSize calls below, which measure with
        // them.
        if (this.labelStyle == null) {
            this.labelStyle = new TeldeTix.UnityEngine.GUIStyle(UnityEngine.GUI.skin.label);
            this.labelStyle.clipping = UnityEngine.TextClipping.Overflow;
            this.labelStyle.wordWrap = true;
            this.labelStyle.alignment = UnityEngine.TextAnchor.MiddleLeft;
            this.labelStyle.font = Calc.DefaultFontProvider.GetFont(this.textFontSize);
            // One grey is used for every state, so the label text never changes colour on hover or
            // focus.
            this.labelStyle.normal.textColor = new UnityEngine.Color(0.247f, 0.247f, 0.247f);
            this.labelStyle.hover.textColor = this.labelStyle.normal.textColor;
            this.labelStyle.active.textColor = this.labelStyle.normal.textColor;
            this.labelStyle.focused.textColor = this.labelStyle.normal.textColor;
            this.labelStyle.onNormal.textColor = this.labelStyle.normal.textColor;
            this.labelStyle.onHover.textColor = this.labelStyle.normal.textColor;
            this.labelStyle.onActive.textColor = this.labelStyle.normal.textColor;
            this.labelStyle.onFocused.textColor = this.labelStyle.normal.textColor;
            breathPacerIn.LabelStyle = labelStyle;
            breathPacerHoldIn.LabelStyle = labelStyle;
            breathPacerOut.LabelStyle = labelStyle;
            breathPacerHoldOut.LabelStyle = labelStyle;
        }
        if (this.textStyle == null) {
            this.textStyle = new TeldeTix.UnityEngine.GUIStyle(GUIStyleStore.TextField);
            this.textStyle.font = Calc.DefaultFontProvider.GetFont(this.textFontSize);

            this.textStyle.alignment = UnityEngine.TextAnchor.MiddleRight;
            this.textStyle.clipping = UnityEngine.TextClipping.Clip;
            breathPacerIn.TextStyle = textStyle;
            breathPacerHoldIn.TextStyle = textStyle;
            breathPacerOut.TextStyle = textStyle;
            breathPacerHoldOut.TextStyle = textStyle;
        }

        if (this.buttonStyle == null) {
            this.buttonStyle = new TeldeTix.UnityEngine.GUIStyle(UnityEngine.GUI.skin.button);
            this.buttonStyle.font = Calc.DefaultFontProvider.GetFont(this.buttonFontSize);
            breathPacerIn.ButtonStyle = buttonStyle;
            breathPacerHoldIn.ButtonStyle = buttonStyle;
            breathPacerOut.ButtonStyle = buttonStyle;
            breathPacerHoldOut.ButtonStyle = buttonStyle;
        }

        var availableWidth = clientSize.x * 0.4f;
        var spinnerWidth = availableWidth * 0.5f;
        var currentPosition = 0.0f;

        var minHeight = 0;
        // Sizes the toggle to fit the column width at the text font size and anchors it at the
        // left margin, top.
        toggleButton.Size = toggleButton.GetSizeThatFits(availableWidth, null, null, textFontSize, out minHeight);
        toggleButton.AnchorOrigin = new UnityEngine.Vector2(this.hMargin, currentPosition);
        // Leaves a double vertical margin (10) below the toggle.
        currentPosition += toggleButton.Size.y + this.vMargin * 2;

        var vh = 0;
        // The label height comes from the word-wrapped text measured at the column width.
        var labelSize = Calc.CalcSize(this.labelText, this.labelStyle, availableWidth, out vh);
        this.labelRect.x = this.hMargin;
        this.labelRect.y = currentPosition;
        this.labelRect.width = availableWidth;
        this.labelRect.height = labelSize.y;
        currentPosition += this.labelRect.height + this.vMargin * 2.0f;

        // Rows are indented by 2×hMargin (24), against hMargin for the toggle and label. Each
        // row's height plus vMargin advances the cursor, with a double gap after the last row.
        var computedSize = breathPacerIn.Layout(new UnityEngine.Vector2(hMargin * 2.0f, currentPosition), spinnerWidth);
        currentPosition += computedSize.y + this.vMargin;
        computedSize = breathPacerHoldIn.Layout(new UnityEngine.Vector2(hMargin * 2.0f, currentPosition), spinnerWidth);
        currentPosition += computedSize.y + this.vMargin;
        computedSize = breathPacerOut.Layout(new UnityEngine.Vector2(hMargin * 2.0f, currentPosition), spinnerWidth);
        currentPosition += computedSize.y + this.vMargin;
        computedSize = breathPacerHoldOut.Layout(new UnityEngine.Vector2(hMargin * 2.0f, currentPosition), spinnerWidth);
        currentPosition += computedSize.y + this.vMargin * 2.0f;

        // The Close button is twice the line height of "Close" measured in the text-field style.
        var height = this.textStyle.CalcSize(new UnityEngine.GUIContent("Close")).y * 2.0f;
        this.closeButton.Frame = new UnityEngine.Rect(hMargin, currentPosition, availableWidth, height);
        // The frame spans the whole column; Position then moves the button so its right edge lines
        // up with the column's right edge.
        this.closeButton.Position = new UnityEngine.Vector2(hMargin + availableWidth - this.closeButton.Bounds.width, currentPosition);
        currentPosition += this.closeButton.Bounds.height + this.vMargin;

        // The returned height adds one more vMargin below the Close button.
        return new UnityEngine.Vector2(availableWidth + 2.0f * this.hMargin, currentPosition + this.vMargin);
    }

    /// <summary>
    /// One labelled numeric field with +/- buttons whose value stays within [minimum, maximum].
    /// Layout must run before OnGUI, because OnGUI draws into the rectangles that Layout computes.
    /// </summary>
    private class BreathPacerParameter {
        private UnityEngine.Rect labelRect;
        private UnityEngine.Rect textRect;
        private UnityEngine.Rect increaseButtonRect;
        private UnityEngine.Rect decreaseButtonRect;
        private readonly float hMargin = 12.0f;

        private float minimum;
        private float maximum;
        private float value;

        public string LabelText { get; set; }
        /// <summary>
        /// Raising Minimum pulls the current value up to it; the new minimum is not checked against
        /// Maximum.
        /// </summary>
        public float Minimum {
            get { return this.minimum; }
            set {
                this.minimum = value;
                if (this.value < this.minimum) {
                    this.value = this.minimum;
                }
            }
        }
        /// <summary>
        /// Lowering Maximum pulls the current value down to it.
        /// </summary>
        public float Maximum {
            get { return this.maximum; }
            set {
                this.maximum = value;
                if (this.value > this.maximum) {
                    this.value = this.maximum;
                }
            }
        }
        /// <summary>
        /// Because of this clamp, text entry, the buttons and Show all keep the value in range; for
        /// example, 14.9 + 0.25 in a 0–15 row gives 15.
        /// </summary>
        public float Value { get { return this.value; } set { this.value = UnityEngine.Mathf.Clamp(value, this.minimum, this.maximum); } }
        public TeldeTix.UnityEngine.GUIStyle LabelStyle { get; set; }
        public TeldeTix.UnityEngine.GUIStyle TextStyle { get; set; }
        public TeldeTix.UnityEngine.GUIStyle ButtonStyle { get; set; }

        /// <summary>
        /// The row height is the text height of "0.0", and the button width is the width of "+".
        /// The label takes 40% of what is left after the button and two margins, and the text field
        /// takes the rest. For example, a width of 200 with a 20-wide button gives a label of
        /// (200−20−24)×0.4 = 62.4 and a field of 93.6. The buttons sit half a margin to the right
        /// of the field, stacked at half height each.
        /// </summary>
        public UnityEngine.Vector2 Layout(UnityEngine.Vector2 position, float availableWidth) {
            this.InitGuiStyles();
            var minHeight = TextStyle.CalcSize(new UnityEngine.GUIContent("0.0")).y;
            var buttonWidth = this.ButtonStyle.CalcSize(new UnityEngine.GUIContent("+")).x;

            this.labelRect.x = position.x;
            this.labelRect.y = position.y;
            this.labelRect.width = (availableWidth - buttonWidth - 2.0f * this.hMargin) * 0.4f;
            this.labelRect.height = minHeight;
            this.textRect.x = this.labelRect.x + this.labelRect.width + this.hMargin;
            this.textRect.y = position.y;
            this.textRect.width = availableWidth - this.labelRect.width - buttonWidth - 2.0f * this.hMargin;
            this.textRect.height = minHeight;

            this.increaseButtonRect.x = this.textRect.x + this.textRect.width + (this.hMargin / 2.0f);
            this.increaseButtonRect.y = position.y;
            this.increaseButtonRect.width = buttonWidth;
            this.increaseButtonRect.height = minHeight / 2.0f;

            this.decreaseButtonRect = this.increaseButtonRect;
            this.decreaseButtonRect.y = this.increaseButtonRect.y + this.increaseButtonRect.height;

            // The widths add back up to availableWidth, 62.4+93.6+20+24 = 200 in the example.
            return new UnityEngine.Vector2(this.labelRect.width + this.textRect.width + buttonWidth + (hMargin * 2.0f), minHeight);
        }

        public bool OnGUI() {
            this.InitGuiStyles();
            var initialValue = this.value;
            var wasEnabled = UnityEngine.GUI.enabled;
            UnityEngine.GUI.Label(this.labelRect, this.LabelText, this.LabelStyle.Internal);
            // Captured before TextField, because the field changes the event's type to Used when
            // it consumes it. A key-down before the call and Used after it means this field
            // handled the keystroke.
            var guiEventIsKeypress = UnityEngine.Event.current.isKey && UnityEngine.Event.current.type == UnityEngine.EventType.KeyDown;
            // The text is rebuilt from the value with two decimals on every pass, so a keystroke
            // takes effect only if the whole edited text parses as a number.
            var inText = UnityEngine.GUI.TextField(this.textRect, this.value.ToString("F2"), this.TextStyle.Internal);
            if (guiEventIsKeypress && UnityEngine.Event.current.type == UnityEngine.EventType.Used) {
                float newValue = 0.0f;
                // Text that does not parse leaves the value as it was. Parsed numbers go through
                // Value and are clamped, so 30 typed into the Out row becomes 20.
                if (float.TryParse(inText, out newValue) && newValue != this.value) {
                    this.Value = newValue;
                }
                UnityEngine.Event.current.Use();
            }

            // + is disabled at the maximum and - at the minimum. The caller's GUI.enabled is
            // restored afterwards so that later controls are not affected.
            UnityEngine.GUI.enabled = this.value < this.maximum;
            if (UnityEngine.GUI.Button(this.increaseButtonRect, "+", this.ButtonStyle.Internal)) {
                this.Value += CHANGE_VALUE_STEP;
            }
            UnityEngine.GUI.enabled = this.value > this.minimum;
            if (UnityEngine.GUI.Button(this.decreaseButtonRect, "-", this.ButtonStyle.Internal)) {
                this.Value -= CHANGE_VALUE_STEP;
            }

            UnityEngine.GUI.enabled = wasEnabled;
            // Draws the field again with the post-button value, so the shown number matches within
            // the same pass.
            UnityEngine.GUI.TextField(this.textRect, this.value.ToString("F2"), this.TextStyle.Internal);
            // Compared with the value at entry, so a typed number equal to the current one reports
            // no change.
            return initialValue != this.value;
        }

        /// <summary>
        /// Falls back to default skin styles for any style the owner has not supplied.
        /// </summary>
        private void InitGuiStyles() {
            if (this.LabelStyle == null) {
                this.LabelStyle = new TeldeTix.UnityEngine.GUIStyle(UnityEngine.GUI.skin.label);
            }

            if (this.TextStyle == null) {
                this.TextStyle = new TeldeTix.UnityEngine.GUIStyle(GUIStyleStore.TextField);
            }

            if (this.ButtonStyle == null) {
                this.ButtonStyle = new TeldeTix.UnityEngine.GUIStyle(UnityEngine.GUI.skin.button);
            }
        }
    }
}
