/*
 * Shows a dialog with a wrapped message and a dropdown for choosing which HMD sensor errors to
 * ignore, plus optional push buttons that callers add by title. Show reads the option values from
 * HMDOptions, builds the dropdown and opens a custom dialog whose layout and draw handlers are
 * OnLayoutWindow and OnDrawWindow. OnDrawWindow reads textStyle, textSize and control positions
 * that OnLayoutWindow sets up. AddExtraButton and RemoveExtraButton key buttons by title, and they
 * ask an open window to relayout when the set of buttons changes. Hide closes the window and drops
 * the dropdown, so the next Show builds a new one.
 */
using System;
using UnityEngine;

using TeldeTix.Biofeedback.Extensions;
using TeldeTix.UnityEngine;

public class EmWaveAdapterExtraSignalQualityCheckDialogWindow {
	/// <summary>
	/// Value type: a copy read from the list must be written back after its event changes, or the
	/// change is lost.
	/// </summary>
	private struct ExtraButton {
		public PushButton instance;
		public event Action click;
		public void Click () { click?.Invoke (); }
		public bool HasListeners => click != null;
	}

	/// <summary>
	/// Target width-to-height ratio of the message block; layout searches for a wrap width near it.
	/// </summary>
	private const float PreferredTextSizeAspectRatio = 1.2f;

	private readonly GUIContent textContent = new GUIContent ("");
	private TeldeTix.UnityEngine.GUIStyle textStyle;
	private Vector2 textSize;
	private string title = "";
	private GUIUtilities.CustomDialogWindowHandle window = null;
	private GUIUtilities.DialogWindowModalityClass windowModalityClass;
	private bool isWindowModal;
	private readonly HMDOptions hmdOptions = new HMDOptions (false);
	private DropdownListButton extraSignalQualityCheckSelector;
	private System.Collections.Generic.IList<ExtraButton> extraButtons;

	public void AddExtraButton (string buttonText, Action buttonClick)
	{
        // Titles are the key for merging, so an empty title is ignored.
        if (string.IsNullOrEmpty (buttonText)) {return;}
        if (extraButtons != null) {//already exist
            // A second caller with the same title joins the existing button's event instead of
            // adding a duplicate button.
            for (int i = 0; i < extraButtons.Count; i++) {
                if (extraButtons [i].instance.Title == buttonText) {
                    ExtraButton existing = extraButtons [i];
                    existing.click += buttonClick;
                    extraButtons [i] = existing;
                    return;
                }
            }
        }
        // The list stays null until the first button is added, so every use of it checks for null.
        if (extraButtons == null) {extraButtons = new System.Collections.Generic.List<ExtraButton> ();}

        ExtraButton eb = new ExtraButton ();
        eb.click += buttonClick;
        eb.instance = new PushButton ();
        eb.instance.FontSize = 17;
        eb.instance.Title = buttonText;
        // Auto-fit is off so that OnLayoutWindow decides the button's size.
        eb.instance.AutoFitsByHeight = eb.instance.AutoFitsByWidth = false;

        extraButtons.Add (eb);

        // Relayout only while the dialog is open, so the new button gets a place.
        if (window != null) {window.Relayout ();}
    }

	public void RemoveExtraButton (string buttonText, Action buttonClick)
    {
        if (string.IsNullOrEmpty (buttonText)) {return;}
        if (extraButtons == null) {return;}

        for (int i = 0; i < extraButtons.Count; i++) {
            if (extraButtons[i].instance.Title == buttonText) {
                ExtraButton existing = extraButtons [i];
                existing.click -= buttonClick;
                extraButtons [i] = existing;
                // The button goes away only when no listeners remain; removing a handler that was
                // never added leaves the event unchanged.
                if (!extraButtons[i].HasListeners) {extraButtons.RemoveAt (i); if (window != null) {window.Relayout ();}}
                return;
            }
        }
    }

	public bool IsShown => window != null;

	public void Show (string title, string message, GUIUtilities.DialogWindowModalityClass modalityClass, bool isModal)
	{
		// A repeated call with the same message, title and modality keeps the open dialog; a null
		// text is treated as "".
		if (IsShown && textContent.text == (message ?? "") && this.title == (title ?? "") && windowModalityClass == modalityClass && isWindowModal == isModal) {return;}
		Hide ();
		// Hide has already run, so if there is no HMD device or fewer than two option values, no
		// dialog remains open.
		if (!SVClient.instance.DeviceExists ("HMD")) {return;}
		var options = hmdOptions.GetOptionValues (HMDOptions.Options.IgnoredSensorErrors.ToString ());
		if (options.Count < 2) {return;}
		textContent.text = message ?? "";
		this.title = title ?? "";
		windowModalityClass = modalityClass;
		isWindowModal = isModal;

		extraSignalQualityCheckSelector = new DropdownListButton ();
		foreach (var o in options) {extraSignalQualityCheckSelector.AddItem (o);}
		extraSignalQualityCheckSelector.AutoFitsByWidth = extraSignalQualityCheckSelector.AutoFitsByHeight = false;
		extraSignalQualityCheckSelector.AcceptsUserInput = true;
		extraSignalQualityCheckSelector.CanShowDropdownList = true;
		extraSignalQualityCheckSelector.ButtonFontSize = 17;
		extraSignalQualityCheckSelector.DropdownListFontSize = 15;
		extraSignalQualityCheckSelector.DropdownListScrollable = true;

		// The button title shows the current option value, and OnDrawWindow updates it when the
		// user picks another.
		extraSignalQualityCheckSelector.Title = "Disable Extra Signal Quality Test: " + hmdOptions.GetCurrentOptionValue (HMDOptions.Options.IgnoredSensorErrors.ToString ());
		window = GUIUtilities.Instance.CustomDialog (
			this.title,
			windowModalityClass,
			isWindowModal
		);
		window.DrawHandler = OnDrawWindow;
		window.LayoutHandler = OnLayoutWindow;
	}

	public void Hide ()
	{
		if (window == null) {return;}
		window.Close ();
		window = null;
		// textStyle is kept across shows; only the dropdown is rebuilt.
		extraSignalQualityCheckSelector = null;
	}

	public void LayoutInRect (Rect rect)
	{
		if (window != null) window.ParentRect = rect;
	}

	/// <summary>
	/// Returns the client size the window should take, laying out every control on the way.
	/// </summary>
	private Vector2 OnLayoutWindow (Vector2 clientSize, out bool addBorders)
	{
		addBorders = false;
		// The style is built once and reused for later layouts and draws.
		if (textStyle == null) {
			textStyle = new TeldeTix.UnityEngine.GUIStyle (GUI.skin.label);
			textStyle.font = Calc.DefaultFontProvider.GetFont (16);
			textStyle.normal.textColor = new Color (0.247f, 0.247f, 0.247f, 1.0f);
			textStyle.hover.textColor = textStyle.normal.textColor;
			textStyle.active.textColor = textStyle.normal.textColor;
			textStyle.focused.textColor = textStyle.normal.textColor;
			textStyle.onNormal.textColor = textStyle.normal.textColor;
			textStyle.onHover.textColor = textStyle.normal.textColor;
			textStyle.onActive.textColor = textStyle.normal.textColor;
			textStyle.onFocused.textColor = textStyle.normal.textColor;
			textStyle.clipping = TextClipping.Overflow;
			textStyle.wordWrap = true;
			textStyle.alignment = TextAnchor.MiddleCenter;
		}
        // The margin is three quarters of a line; for example, lineHeight 20 gives border 15, so
        // the usable width shrinks by 30 and the height by 15.
        float border = textStyle.lineHeight *3.0f/4.0f;
        clientSize.x -= border * 2.0f;
        clientSize.y -= border;

		extraSignalQualityCheckSelector.AutoFitsByHeight = false;
		// Each control is first framed at the full size and measured, and the tallest height
		// becomes the shared row height.
		extraSignalQualityCheckSelector.Frame = new Rect{size = clientSize};
		float singleLineHeight = extraSignalQualityCheckSelector.Bounds.height;
        if (extraButtons != null) {
            for (int i = 0; i < extraButtons.Count; i++) {
                extraButtons [i].instance.AutoFitsByHeight = false;
                extraButtons [i].instance.Frame = new Rect{size = clientSize};
                singleLineHeight = Mathf.Max (singleLineHeight, extraButtons [i].instance.Bounds.height);
            }
        }
		// A control shorter than the row is re-framed with auto-fit at the row height, so the row
		// lines up.
		if (extraSignalQualityCheckSelector.Bounds.height < singleLineHeight) {
			extraSignalQualityCheckSelector.AutoFitsByHeight = true;
			extraSignalQualityCheckSelector.Frame = new Rect{width = clientSize.x, height = singleLineHeight};
		}
		float singleLineWidth = extraSignalQualityCheckSelector.Bounds.width;
        if (extraButtons != null) {
            for (int i = 0; i < extraButtons.Count; i++) {
                if (extraButtons [i].instance.Bounds.height < singleLineHeight) {
                    extraButtons [i].instance.AutoFitsByHeight = true;
                    extraButtons [i].instance.Frame = new Rect{width = clientSize.x, height = singleLineHeight};
                }
                // The row width adds each button's width plus a gap of eight ninths of the border.
                singleLineWidth += border*8.0f/9.0f+extraButtons [i].instance.Bounds.width;
            }
        }

		{//set window size according to text size
			// Binary search: it starts at the full width with a step of half of it, widens when
			// the text is too tall, narrows when it is too wide, and halves the step until it
			// falls below one. The width can overshoot the client width and is clamped below.
			float lookUpStep = clientSize.x/2.0f;
			float textLinesWidth = clientSize.x;
			
			for (;;) {
				textSize.x = textLinesWidth;
				textSize.y = textStyle.CalcHeight (textContent, textLinesWidth);

				if (lookUpStep < 1.0f) {break;}

				float aspectRatio = textSize.x/textSize.y;
				if (aspectRatio < PreferredTextSizeAspectRatio) {
					textLinesWidth += lookUpStep;
				} else if (aspectRatio > PreferredTextSizeAspectRatio) {
					textLinesWidth -= lookUpStep;
				} else {
                    break;
				}
				lookUpStep /= 2;
			}

		}
		
		{//set window true size
			// The window takes the wider of the text and the button row, capped at the available
			// width; the text height is then measured again at that width.
			float width = Mathf.Max (textSize.x, singleLineWidth);

			if (width < clientSize.x) {clientSize.x = width;}
			textSize.x = clientSize.x;
            textSize.y = textStyle.CalcHeight (textContent, textSize.x);
			clientSize.x += border*2.0f;
			
			// Text plus one blank line, the row and the margin; the window shrinks to this when it
			// fits, or else takes all the available height.
			float height = textSize.y + textStyle.lineHeight + singleLineHeight + border;
			if (height < clientSize.y + border) {
				clientSize.y = height;
			} else {
				clientSize.y += border;
			}

			// The dropdown is anchored to the bottom-right corner inside the margins.
			extraSignalQualityCheckSelector.Position = new Vector2 {
				x = clientSize.x - border - extraSignalQualityCheckSelector.Bounds.width,
				y = clientSize.y - border - singleLineHeight
			};
			extraSignalQualityCheckSelector.DropdownListFrame = new Rect{size = clientSize};
			int numDropdownListItemsShown = extraSignalQualityCheckSelector.DropdownListNumItemsShown;
			// With at least one item and none shown, this gives 1, so the window grows by one item
			// height and the dropdown moves down by the same amount.
			int numDropdownListItemsRemainingHeight = Math.Min(extraSignalQualityCheckSelector.ListItemCount, 1) - numDropdownListItemsShown;
			if (numDropdownListItemsRemainingHeight > 0) {
				float dropdownListRemainingHeight = numDropdownListItemsRemainingHeight * extraSignalQualityCheckSelector.DropdownListItemHeight;
				if (dropdownListRemainingHeight != 0) {
					clientSize.y += dropdownListRemainingHeight;
					Vector2 buttonPosition = extraSignalQualityCheckSelector.Position;
					buttonPosition.y += dropdownListRemainingHeight;
					extraSignalQualityCheckSelector.Position = buttonPosition;
				}
			}
            if (extraButtons != null) {
                var pos = extraSignalQualityCheckSelector.Position;
                // Extra buttons go right to left, leftward of the dropdown, so the first one added
                // sits next to it.
                for (int i = 0; i < extraButtons.Count; i++) {
                    pos.x -= border*8.0f/9.0f + extraButtons [i].instance.Bounds.width;
                    extraButtons [i].instance.Position = pos;
                }
            }
		}

        return clientSize;

	}

	private bool OnDrawWindow (Vector2 clientSize)
	{
		// Returns false once the dialog is hidden.
		if (window == null) {return false;}
		// While the dropdown list is open, the message is drawn at 0.43 alpha; the saved colors
		// are restored before the dropdown draws.
		Color? contentColor = extraSignalQualityCheckSelector.DropdownListVisible ? GUI.contentColor : (Color?)null;
		Color? bkColor = null;
		if (contentColor != null) {
			{
				var c = contentColor.Value;
				c.a = 0.43f;
				GUI.contentColor = c;
			}
			bkColor = GUI.backgroundColor;
			{
				var c = bkColor.Value;
				c.a = 0.43f;
				GUI.backgroundColor = c;
			}
		}
        var buttonPosition = extraSignalQualityCheckSelector.Position;
        float border = textStyle.lineHeight *3.0f/4.0f;
        // The label fills the space from the top down to just above the button row.
        GUI.Label (new Rect{x = border, width = textSize.x, height = buttonPosition.y - border, y = 0}, textContent, textStyle.Internal);
        if (contentColor != null) {GUI.contentColor = contentColor.Value;}
        if (bkColor != null) {GUI.backgroundColor = bkColor.Value;}

        // A pick stores the new option value and shows it in the button title.
        var selected = extraSignalQualityCheckSelector.Render ().AsActiveItem ();
		if (selected != null) {
			hmdOptions.SetCurrentOptionValue (HMDOptions.Options.IgnoredSensorErrors.ToString (), (string)selected, true);
			extraSignalQualityCheckSelector.Title = "Disable Extra Signal Quality Test: " + (string)selected;
		}

        if (extraButtons != null) {
            for (int i = 0; i < extraButtons.Count; i++) {
                // An Active button fires its event, which runs every listener added under that
                // title.
                if (extraButtons [i].instance.OnGUI () == SVGUIElement.State.Active) {
                    extraButtons [i].Click ();
                }
            }
        }

        return true;

	}

}
