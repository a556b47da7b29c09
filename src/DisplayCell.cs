/*
 * Draws a value, a caption label and an optional button stacked inside one rectangle with
 * immediate-mode GUI, either as read-only text or as a text field that can be limited to numbers.
 * Setters only record changes by raising needsLayout, and checkUsedStyle when the text style must
 * switch. The layout is then recomputed lazily in LayoutCell, called from OnGUI or from the
 * font-size and clipping getters. LayoutCell splits the padded rectangle's height between value,
 * label and button and asks Calc.CalcSize for font sizes that fit. OnGUI runs on each GUI pass and
 * reports a button press or an accepted edit.
 */
using System;
using TeldeTix;
using TeldeTix.UnityEngine;
using UnityEngine;
using Font = TeldeTix.UnityEngine.Font;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;
using Resources = TeldeTix.Resources;

public class DisplayCell
{
	/// <summary>
	/// Bit flags; EditableNumericOnly (0x3), ReserveSpaceForAll (0x1C, the three reserve bits) and
	/// All (0x1F) are unions of the single bits.
	/// </summary>
	[Flags]
	public enum Flags
	{
		None = 0x0,
		Editable = 0x1,
		NumericOnly = 0x2,
		EditableNumericOnly = 0x3,
		ReserveSpaceForButton = 0x4,
		ReserveSpaceForLabel = 0x8,
		ReserveSpaceForValue = 0x10,
		ReserveSpaceForAll = 0x1C,
		All = 0x1F
	}

	/// <summary>
	/// Bits returned by OnGUI; both can be set in the same pass.
	/// </summary>
	[Flags]
	public enum ActionResult
	{
		None = 0x0,
		ButtonPressed = 0x1,
		ValueChanged = 0x2,
		All = 0x3
	}

	/// <summary>
	/// Default, Custom and HighContrast double as indices 0, 1 and 2 into the three-element array
	/// built by EditableStyles.
	/// </summary>
	public enum EditableStyleType
	{
		Default,
		Custom,
		HighContrast,
		Count
	}

	/// <summary>
	/// Padding is applied on each side, so the content area is 86% of the width (7% left and right)
	/// and 90% of the height.
	/// </summary>
	protected static readonly float horizontalPaddingPercent = 0.07f;

	protected static readonly float verticalPaddingPercent = 0.05f;

	/// <summary>
	/// Default shares of the padded height for value, label and button; they sum to 1 (0.52 + 0.15
	/// + 0.33), and LayoutCell rescales them when a part is dropped.
	/// </summary>
	protected static readonly float valueHeightPercent = 0.52f;

	protected static readonly float labelHeightPercent = 0.15f;

	protected static readonly float buttonHeightPercent = 0.33f;

	/// <summary>
	/// Pixel gap between stacked parts, subtracted once for each gap.
	/// </summary>
	protected static readonly float spacing = 4f;

	protected Rect rect = new Rect(0f, 0f, 0f, 0f);

	/// <summary>
	/// Font sizes chosen by the last layout; CalcSize writes them, so they can be smaller than the
	/// requested sizes.
	/// </summary>
	protected int valueFontSize = DisplayCell.initialValueFontSize;

	protected int labelFontSize = DisplayCell.initialLabelFontSize;

	protected int buttonFontSize = DisplayCell.initialButtonFontSize;

	protected static readonly int initialButtonFontSize = 15;

	protected static readonly int initialValueFontSize = 36;

	protected static readonly int initialLabelFontSize = 13;

	/// <summary>
	/// Updated by NumericValue and by parsed numeric edits, but not when Value is set directly.
	/// </summary>
	protected float numericValue;

	protected string value = string.Empty;

	protected string labelText = string.Empty;

	protected readonly GUIStyle readonlyStyle = new GUIStyle();

	protected GUIStyle[] editableStyle;

	/// <summary>
	/// Points at readonlyStyle or at one entry of editableStyle; only CheckUsedStyle and the
	/// constructor switch it.
	/// </summary>
	protected GUIStyle usedStyle;

	protected GUIStyle labelStyle = new GUIStyle();

	protected GUIStyle buttonStyle = new GUIStyle();

	protected bool needsLayout = true;

	protected string buttonTitle = string.Empty;

	protected Texture background;

	/// <summary>
	/// Fonts at the requested sizes, put back on each style before fitting so CalcSize starts from
	/// the requested size rather than the last shrunken font.
	/// </summary>
	protected Font originalButtonFont;

	protected Font originalValueFont;

	protected Font originalLabelFont;

	protected DisplayCell.EditableStyleType editableStyleType = DisplayCell.EditableStyleType.Default;

	private float valueOpacity = 1f;

	/// <summary>
	/// Raised when the Editable flag or the editable style type changes; it stays raised until
	/// CheckUsedStyle can resolve a style.
	/// </summary>
	protected bool checkUsedStyle;

	protected Rect buttonRect = new Rect(0f, 0f, 0f, 0f);

	protected Rect labelRect = new Rect(0f, 0f, 0f, 0f);

	protected Rect valueRect = new Rect(0f, 0f, 0f, 0f);

	private bool isLabelClipped;

	/// <summary>
	/// Default is NumericOnly without Editable, so a new cell is read-only but parses numbers once
	/// made editable.
	/// </summary>
	protected DisplayCell.Flags flags = DisplayCell.Flags.NumericOnly;

	protected bool active = true;

	/// <summary>
	/// Below zero means default float formatting, zero means truncating toward zero to an integer,
	/// and above zero means that many fixed decimals.
	/// </summary>
	protected int fixedFractionDigitCount = -1;

	/// <summary>
	/// Requested font sizes from the public setters, passed to CalcSize as the starting size.
	/// </summary>
	protected int originalButtonFontSize = DisplayCell.initialButtonFontSize;

	protected int originalValueFontSize = DisplayCell.initialValueFontSize;

	protected int originalLabelFontSize = DisplayCell.initialLabelFontSize;

	/// <summary>
	/// The colour scheme is read only here; high contrast selects black value text, the
	/// high-contrast background texture and the HighContrast editable style.
	/// </summary>
	public DisplayCell()
	{
		bool flag = SVClient.instance.GraphColorScheme == GraphColorSchemes.SchemeType.HighContrast;
		readonlyStyle.font = Calc.DefaultFontProvider.GetFont(valueFontSize);
		readonlyStyle.normal.textColor = ((!flag) ? Color.white : Color.black);
		readonlyStyle.clipping = TextClipping.Overflow;
		readonlyStyle.alignment = TextAnchor.LowerRight;
		// Starts read-only; CheckUsedStyle swaps in an editable style once the Editable flag is
		// turned on.
		usedStyle = readonlyStyle;
		originalValueFont = readonlyStyle.font;
		labelStyle.font = Calc.DefaultFontProvider.GetFont(labelFontSize);
		labelStyle.normal.textColor = Color.black;
		labelStyle.clipping = TextClipping.Clip;
		labelStyle.alignment = TextAnchor.UpperRight;
		originalLabelFont = labelStyle.font;
		buttonStyle.clipping = TextClipping.Overflow;
		buttonStyle.alignment = TextAnchor.MiddleCenter;
		buttonStyle.normal.background = Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");
		buttonStyle.font = Calc.DefaultFontProvider.GetFont(buttonFontSize);
		buttonStyle.normal.textColor = new Color(0.698f, 0.698f, 0.698f, 1f);
		buttonStyle.hover.background = Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");
		buttonStyle.hover.textColor = Color.white;
		originalButtonFont = buttonStyle.font;
		if (flag)
		{
			background = Resources.Load<Texture>("gui/ColorSchemes/HighContrast/single_number_bg");
		}
		else
		{
			background = Resources.Load<Texture>("gui/ColorSchemes/Standard/single_number_bg");
		}
		editableStyleType = ((!flag) ? DisplayCell.EditableStyleType.Default : DisplayCell.EditableStyleType.HighContrast);
	}

	/// <summary>
	/// Goes through CellFlags, so ProcessFlags compares against the default NumericOnly and raises
	/// checkUsedStyle if Editable is passed.
	/// </summary>
	public DisplayCell(string _labelText, string _buttonTitle, DisplayCell.Flags _flags)
		: this()
	{
		labelText = _labelText;
		buttonTitle = _buttonTitle;
		CellFlags = _flags;
	}

	public DisplayCell.EditableStyleType EditableStyle
	{
		get
		{
			return editableStyleType;
		}
		set
		{
			// While the cell is not editable the type is only stored; ProcessFlags triggers the
			// restyle when Editable is turned on later.
			if (editableStyleType != value)
			{
				editableStyleType = value;
				if (IsFlagSet(DisplayCell.Flags.Editable))
				{
					checkUsedStyle = true;
					needsLayout = true;
				}
			}
		}
	}

	public bool Active
	{
		get
		{
			return active;
		}
		// False disables the controls drawn by OnGUI without touching the rest of the GUI.
		set
		{
			active = value;
		}
	}

	public DisplayCell.Flags CellFlags
	{
		get
		{
			return flags;
		}
		set
		{
			ProcessFlags(value);
		}
	}

	public Rect Rect
	{
		get
		{
			return rect;
		}
		set
		{
			rect = value;
			needsLayout = true;
		}
	}

	public int ValueFontSize
	{
		get
		{
			// Runs any pending layout first, so the returned size matches the current text and
			// rectangle.
			if (needsLayout)
			{
				LayoutCell();
				needsLayout = false;
			}
			return valueFontSize;
		}
		set
		{
			// Sets the requested size only; the size actually used after layout can be smaller.
			if (originalValueFontSize != value)
			{
				originalValueFontSize = value;
				originalValueFont = Calc.DefaultFontProvider.GetFont(originalValueFontSize);
				needsLayout = true;
			}
		}
	}

	public int LabelFontSize
	{
		get
		{
			if (needsLayout)
			{
				LayoutCell();
				needsLayout = false;
			}
			return labelFontSize;
		}
		set
		{
			if (originalLabelFontSize != value)
			{
				originalLabelFontSize = value;
				originalLabelFont = Calc.DefaultFontProvider.GetFont(originalLabelFontSize);
				needsLayout = true;
			}
		}
	}

	public bool IsLabelClipped
	{
		get
		{
			if (needsLayout)
			{
				LayoutCell();
				needsLayout = false;
			}
			return isLabelClipped;
		}
	}

	/// <summary>
	/// Sets the text directly; numericValue keeps its old number.
	/// </summary>
	public string Value
	{
		get
		{
			return value;
		}
		set
		{
			if (this.value != value)
			{
				this.value = value;
				needsLayout = true;
			}
		}
	}

	public float NumericValue
	{
		get
		{
			return numericValue;
		}
		set
		{
			// The new number is stored only when its formatted text differs. With two digits,
			// setting 3.141 after 3.14159 gives "3.14" both times, so numericValue stays 3.14159.
			if (fixedFractionDigitCount < 0)
			{
				string text = value.ToString();
				if (this.value != text)
				{
					numericValue = value;
					this.value = text;
					needsLayout = true;
				}
				return;
			}
			if (fixedFractionDigitCount == 0)
			{
				int num = 0;
				// Truncates toward zero: 2.7 becomes 2 and -2.7 becomes -2, and numericValue takes
				// the truncated number.
				num = ((!(value >= 0f)) ? Mathf.CeilToInt(value) : Mathf.FloorToInt(value));
				string text2 = num.ToString();
				if (this.value != text2)
				{
					this.value = text2;
					numericValue = num;
					needsLayout = true;
				}
			}
			else if (fixedFractionDigitCount > 0)
			{
				string text3 = value.ToString("F" + fixedFractionDigitCount.ToString(), null);
				if (this.value != text3)
				{
					numericValue = value;
					this.value = text3;
					needsLayout = true;
				}
			}
		}
	}

	public string ButtonTitle
	{
		get
		{
			return buttonTitle;
		}
		set
		{
			if (buttonTitle != value)
			{
				buttonTitle = value;
				needsLayout = true;
			}
		}
	}

	public int ButtonFontSize
	{
		get
		{
			if (needsLayout)
			{
				LayoutCell();
				needsLayout = false;
			}
			return buttonFontSize;
		}
		set
		{
			if (originalButtonFontSize != value)
			{
				originalButtonFontSize = value;
				originalButtonFont = Calc.DefaultFontProvider.GetFont(originalButtonFontSize);
				needsLayout = true;
			}
		}
	}

	/// <summary>
	/// If the editable styles cannot be built yet, it returns with checkUsedStyle still raised, so
	/// the next call retries.
	/// </summary>
	private void CheckUsedStyle()
	{
		if (checkUsedStyle)
		{
			if (IsFlagSet(DisplayCell.Flags.Editable))
			{
				GUIStyle[] array = EditableStyles;
				if (array == null)
				{
					return;
				}
				usedStyle = array[(int)editableStyleType];
			}
			else
			{
				usedStyle = readonlyStyle;
			}
			checkUsedStyle = false;
			needsLayout = true;
		}
	}

	/// <summary>
	/// Built once, lazily, from GUIStyleStore.TextField; returns null until that style exists.
	/// Entry 0 is the plain field, entry 2 uses the high-contrast texture, and entry 1 uses another
	/// texture whose 20/10 border is copied into the padding.
	/// </summary>
	private GUIStyle[] EditableStyles
	{
		get
		{
			if (editableStyle != null)
			{
				return editableStyle;
			}
			if (GUIStyleStore.TextField == null)
			{
				return null;
			}
			editableStyle = new GUIStyle[3];
			GUIStyle gUIStyle = new GUIStyle(GUIStyleStore.TextField);
			gUIStyle.alignment = TextAnchor.MiddleRight;
			gUIStyle.clipping = TextClipping.Clip;
			// Only the initial font; LayoutCell resets usedStyle.font to originalValueFont before
			// every fit.
			gUIStyle.font = originalValueFont;
			editableStyle[0] = gUIStyle;
			GUIStyle gUIStyle2 = new GUIStyle(gUIStyle);
			gUIStyle2.normal.background = Resources.Load<Texture2D>("gui/ColorSchemes/HighContrast/textField");
			gUIStyle2.focused.background = gUIStyle2.normal.background;
			gUIStyle2.active.background = gUIStyle2.normal.background;
			gUIStyle2.onActive.background = gUIStyle2.normal.background;
			gUIStyle2.onFocused.background = gUIStyle2.normal.background;
			gUIStyle2.onHover.background = gUIStyle2.normal.background;
			gUIStyle2.hover.background = gUIStyle2.normal.background;
			gUIStyle2.normal.textColor = Color.black;
			gUIStyle2.hover.textColor = gUIStyle2.normal.textColor;
			gUIStyle2.onHover.textColor = gUIStyle2.normal.textColor;
			gUIStyle2.onFocused.textColor = gUIStyle2.normal.textColor;
			gUIStyle2.onActive.textColor = gUIStyle2.normal.textColor;
			gUIStyle2.active.textColor = gUIStyle2.normal.textColor;
			gUIStyle2.focused.textColor = gUIStyle2.normal.textColor;
			editableStyle[2] = gUIStyle2;
			GUIStyle gUIStyle3 = new GUIStyle(gUIStyle);
			gUIStyle3.normal.background = Resources.Load<Texture2D>("gui/GraphTraining/textfield");
			gUIStyle3.focused.background = gUIStyle3.normal.background;
			gUIStyle3.active.background = gUIStyle3.normal.background;
			gUIStyle3.onActive.background = gUIStyle3.normal.background;
			gUIStyle3.onFocused.background = gUIStyle3.normal.background;
			gUIStyle3.onHover.background = gUIStyle3.normal.background;
			gUIStyle3.hover.background = gUIStyle3.normal.background;
			gUIStyle3.normal.textColor = Color.black;
			gUIStyle3.hover.textColor = gUIStyle3.normal.textColor;
			gUIStyle3.onHover.textColor = gUIStyle3.normal.textColor;
			gUIStyle3.onFocused.textColor = gUIStyle3.normal.textColor;
			gUIStyle3.onActive.textColor = gUIStyle3.normal.textColor;
			gUIStyle3.active.textColor = gUIStyle3.normal.textColor;
			gUIStyle3.focused.textColor = gUIStyle3.normal.textColor;
			gUIStyle3.border.left = 20;
			gUIStyle3.border.top = 10;
			gUIStyle3.border.right = 20;
			gUIStyle3.border.bottom = 10;
			gUIStyle3.padding.left = gUIStyle3.border.left;
			gUIStyle3.padding.top = gUIStyle3.border.top;
			gUIStyle3.padding.right = gUIStyle3.border.right;
			gUIStyle3.padding.bottom = gUIStyle3.border.bottom;
			editableStyle[1] = gUIStyle3;
			// Applies the current valueOpacity, so styles built after an opacity change still
			// match it.
			for (int i = 0; i < editableStyle.Length; i++)
			{
				SetTextOpacity(editableStyle[i], valueOpacity);
			}
			return editableStyle;
		}
	}

	/// <summary>
	/// Resolves the style and any pending layout before drawing, so the rectangles used below are
	/// current.
	/// </summary>
	public DisplayCell.ActionResult OnGUI()
	{
		DisplayCell.ActionResult actionResult = DisplayCell.ActionResult.None;
		CheckUsedStyle();
		if (needsLayout)
		{
			LayoutCell();
			needsLayout = false;
		}
		GUI.DrawTexture(rect, background);
		// Disables only when GUI was enabled, and the matching restore uses the same condition, so
		// an already-disabled outer scope is never re-enabled.
		bool enabled = GUI.enabled;
		if (enabled && !active)
		{
			GUI.enabled = false;
		}
		if (IsFlagSet(DisplayCell.Flags.Editable))
		{
			// Captured before TextField, because TextField changes a key-down it handles into
			// Used; a key-down that became Used means the field took the keystroke.
			bool flag = Event.current.isKey && Event.current.type == EventType.KeyDown;
			string text = GUI.TextField(valueRect, value, usedStyle.Internal);
			if (flag && Event.current.type == EventType.Used)
			{
				// Set for any key-down the field handled, so it does not by itself prove that the
				// text differs.
				actionResult |= DisplayCell.ActionResult.ValueChanged;
				if (IsFlagSet(DisplayCell.Flags.NumericOnly))
				{
					bool flag2 = false;
					bool flag3 = false;
					float parsedValue;
					// An empty field is kept as text while numericValue keeps its last number.
					if (string.IsNullOrEmpty(text))
					{
						value = text;
					}
					else if (fixedFractionDigitCount < 0)
					{
						// Unparsable text leaves value unchanged, and the redraw below puts the
						// old text back in the field.
						flag2 = !float.TryParse(text, out parsedValue);
						if (!flag2)
						{
							value = text;
							numericValue = parsedValue;
						}
					}
					else if (fixedFractionDigitCount == 0)
					{
						flag2 = !float.TryParse(text, out parsedValue);
						if (!flag2)
						{
							int num = 0;
							// Typing "." after "12" yields "12.", which parses to 12 and is stored
							// as "12", so the decimal point is removed at once.
							num = ((!(parsedValue >= 0f)) ? Mathf.CeilToInt(parsedValue) : Mathf.FloorToInt(parsedValue));
							value = num.ToString();
							numericValue = num;
							flag3 = true;
						}
					}
					else if (fixedFractionDigitCount > 0)
					{
						flag2 = !float.TryParse(text, out parsedValue);
						if (!flag2)
						{
							numericValue = parsedValue;
							// Reformats the typed number, for example "1.5" with two digits
							// becomes "1.50".
							value = numericValue.ToString("F" + fixedFractionDigitCount.ToString(), null);
							flag3 = true;
						}
					}
					// After a rejected or reformatted edit, the field is drawn again with the
					// stored text so it shows the canonical value; rejected edits also drop
					// ValueChanged.
					if (flag2 || flag3)
					{
						if (flag2)
						{
							ClearActionFlag(ref actionResult, DisplayCell.ActionResult.ValueChanged);
						}
						Event.current.Use();
						GUI.TextField(valueRect, value, usedStyle.Internal);
					}
				}
				else
				{
					// Without NumericOnly the typed text is taken as is, and numericValue is not
					// touched.
					value = text;
				}
			}
		}
		else if (value != string.Empty)
		{
			GUI.Label(valueRect, value, usedStyle.Internal);
		}
		if (labelText != string.Empty)
		{
			GUI.Label(labelRect, labelText, labelStyle.Internal);
		}
		if (buttonTitle != string.Empty && GUI.Button(buttonRect, buttonTitle, buttonStyle.Internal))
		{
			actionResult |= DisplayCell.ActionResult.ButtonPressed;
		}
		if (enabled && !active)
		{
			GUI.enabled = true;
		}
		return actionResult;
	}

	/// <summary>
	/// Shares are renormalised as parts drop out. With no button, the label-to-value ratio
	/// 0.15/0.52 ≈ 0.288 gives a value share of 1/1.288 ≈ 0.776, a label share of 0.224 and a
	/// button share of 0. A part still counts when its Reserve flag is set, even if it is empty.
	/// </summary>
	protected void LayoutCell()
	{
		CheckUsedStyle();
		float num = rect.height - DisplayCell.verticalPaddingPercent * rect.height * 2f;
		float num2 = rect.width - DisplayCell.horizontalPaddingPercent * rect.width * 2f;
		Rect contentRect = new Rect(this.rect.x + DisplayCell.horizontalPaddingPercent * this.rect.width, this.rect.y + DisplayCell.verticalPaddingPercent * this.rect.height, num2, num);
		float num3 = DisplayCell.valueHeightPercent;
		float num4 = DisplayCell.labelHeightPercent;
		float num5 = DisplayCell.buttonHeightPercent;
		int num6 = 0;
		if (buttonTitle != string.Empty || IsFlagSet(DisplayCell.Flags.ReserveSpaceForButton))
		{
			num6++;
		}
		else
		{
			float num7 = num4 / num3;
			num3 = 1f / (1f + num7);
			num4 = 1f - num3;
			num5 = 0f;
		}
		if (labelText != string.Empty || IsFlagSet(DisplayCell.Flags.ReserveSpaceForLabel))
		{
			num6++;
		}
		else
		{
			// If the button share is already 0, the ratio is 0 and the value takes the whole
			// height.
			float num8 = num5 / num3;
			num3 = 1f / (1f + num8);
			num5 = 1f - num3;
			num4 = 0f;
		}
		if (value != string.Empty || IsFlagSet(DisplayCell.Flags.ReserveSpaceForValue) || IsFlagSet(DisplayCell.Flags.Editable))
		{
			num6++;
		}
		else if (num4 > 0f && num5 > 0f)
		{
			// With both label and button kept, they split in the ratio 0.15:0.33, so the label
			// gets about 0.3125 and the button about 0.6875.
			float num9 = num5 / num4;
			num4 = 1f / (1f + num9);
			num5 = 1f - num4;
			num3 = 0f;
		}
		else if (num4 > 0f)
		{
			num4 = 1f;
		}
		else if (num5 > 0f)
		{
			num5 = 1f;
		}
		// For example, three counted parts remove two gaps, 8 px, from the height shared out.
		if (num6 > 1)
		{
			num -= (num6 - 1) * DisplayCell.spacing;
		}
		// The button is fitted to the full width and half its share of height. Its height is then
		// clamped between the text height and twice that, and its width between the text width and
		// the text width plus one text height. It is anchored to the content's bottom-right
		// corner, independent of the stacking below.
		if (buttonTitle != string.Empty)
		{
			buttonRect.height = num * num5;
			buttonRect.width = num2;
			buttonStyle.font = originalButtonFont;
			Vector2 vector = Calc.CalcSize(buttonStyle, buttonTitle, new Vector2(buttonRect.width, buttonRect.height / 2f), originalButtonFontSize, out buttonFontSize);
			buttonRect.height = Mathf.Max(vector.y, Mathf.Min(buttonRect.height, vector.y * 2f));
			buttonRect.width = Mathf.Max(vector.x, Mathf.Min(buttonRect.width, vector.x + vector.y));
			buttonRect.x = contentRect.x + contentRect.width - buttonRect.width;
			buttonRect.y = contentRect.y + contentRect.height - buttonRect.height;
		}
		if (value != string.Empty || IsFlagSet(DisplayCell.Flags.Editable))
		{
			valueRect.height = num * num3;
			valueRect.width = num2;
			usedStyle.font = originalValueFont;
			// An editable field is measured with unlimited width, so only the height limits its
			// font; the rectangle keeps the full content width.
			Vector2 vector2 = Calc.CalcSize(usedStyle, value, new Vector2(IsFlagSet(DisplayCell.Flags.Editable) ? float.MaxValue : valueRect.width, valueRect.height), originalValueFontSize, out valueFontSize);
			valueRect.x = contentRect.x;
			valueRect.y = contentRect.y;
			valueRect.height = vector2.y;
			// Moves the running top edge so the label sits just below the value.
			contentRect.y += valueRect.height + DisplayCell.spacing;
		}
		isLabelClipped = false;
		if (labelText != string.Empty)
		{
			labelRect.height = num * num4;
			labelRect.width = num2;
			labelStyle.font = originalLabelFont;
			Vector2 vector3 = Calc.CalcSize(labelStyle, labelText, new Vector2(labelRect.width, labelRect.height), originalLabelFontSize, out labelFontSize);
			// A label wider than its box is left-aligned, so the start of the text stays visible
			// while the end is clipped.
			isLabelClipped = vector3.x > labelRect.width;
			if (isLabelClipped)
			{
				labelStyle.alignment = TextAnchor.UpperLeft;
			}
			else
			{
				labelStyle.alignment = TextAnchor.UpperRight;
			}
			labelRect.x = contentRect.x;
			labelRect.y = contentRect.y;
			labelRect.height = vector3.y;
			contentRect.y += labelRect.height + DisplayCell.spacing;
		}
	}

	/// <summary>
	/// True only when every bit of flag is set; None therefore always returns true.
	/// </summary>
	public bool IsFlagSet(DisplayCell.Flags flag)
	{
		return DisplayCell.IsFlagSet(flags, flag);
	}

	/// <summary>
	/// Goes through ProcessFlags so that any needed style switch or relayout is scheduled.
	/// </summary>
	public void ClearFlag(DisplayCell.Flags flag)
	{
		ProcessFlags(flags & ~flag);
	}

	public static bool IsFlagSet(DisplayCell.Flags inFlags, DisplayCell.Flags flag)
	{
		return (inFlags & flag) == flag;
	}

	public static bool IsActionFlagSet(DisplayCell.ActionResult result, DisplayCell.ActionResult actionFlag)
	{
		return (result & actionFlag) == actionFlag;
	}

	public static void ClearActionFlag(ref DisplayCell.ActionResult result, DisplayCell.ActionResult actionFlag)
	{
		result &= ~actionFlag;
	}

	/// <summary>
	/// True when the flag's bits are fully present in exactly one of the two sets.
	/// </summary>
	public static bool FlagDiffers(DisplayCell.Flags flag, DisplayCell.Flags inOldFlags, DisplayCell.Flags inNewFlags)
	{
		return (IsFlagSet(inOldFlags, flag) && !IsFlagSet(inNewFlags, flag)) || (!IsFlagSet(inOldFlags, flag) && IsFlagSet(inNewFlags, flag));
	}

	/// <summary>
	/// Only changes to Editable and the reserve bits invalidate anything; NumericOnly affects only
	/// how edits are parsed.
	/// </summary>
	protected void ProcessFlags(DisplayCell.Flags newFlags)
	{
		if (DisplayCell.FlagDiffers(DisplayCell.Flags.Editable, flags, newFlags))
		{
			checkUsedStyle = true;
			needsLayout = true;
		}
		if (DisplayCell.FlagDiffers(DisplayCell.Flags.ReserveSpaceForButton, flags, newFlags))
		{
			needsLayout = true;
		}
		if (DisplayCell.FlagDiffers(DisplayCell.Flags.ReserveSpaceForLabel, flags, newFlags))
		{
			needsLayout = true;
		}
		if (DisplayCell.FlagDiffers(DisplayCell.Flags.ReserveSpaceForValue, flags, newFlags))
		{
			needsLayout = true;
		}
		flags = newFlags;
	}

	public Vector2 Position
	{
		get
		{
			return new Vector2(rect.x, rect.y);
		}
		// Shifts each child rectangle by the same offset without a relayout. With rect at (10,10)
		// and valueRect.x at 20, moving to (110,10) puts valueRect.x at 120.
		set
		{
			buttonRect.x = value.x + (buttonRect.x - rect.x);
			buttonRect.y = value.y + (buttonRect.y - rect.y);
			labelRect.x = value.x + (labelRect.x - rect.x);
			labelRect.y = value.y + (labelRect.y - rect.y);
			valueRect.x = value.x + (valueRect.x - rect.x);
			valueRect.y = value.y + (valueRect.y - rect.y);
			rect.x = value.x;
			rect.y = value.y;
		}
	}

	public int FixedFractionDigitCount
	{
		get
		{
			return fixedFractionDigitCount;
		}
		// Does not reformat the current text; it applies from the next NumericValue set or edit.
		set
		{
			fixedFractionDigitCount = value;
		}
	}

	private static void SetTextOpacity(GUIStyleState styleState, float opacity)
	{
		// Color is a struct, so it is changed on a copy and assigned back.
		Color textColor = styleState.textColor;
		textColor.a = opacity;
		styleState.textColor = textColor;
	}

	private static void SetTextOpacity(GUIStyle style, float opacity)
	{
		SetTextOpacity(style.normal, opacity);
		SetTextOpacity(style.hover, opacity);
		SetTextOpacity(style.onHover, opacity);
		SetTextOpacity(style.onFocused, opacity);
		SetTextOpacity(style.onActive, opacity);
		SetTextOpacity(style.active, opacity);
		SetTextOpacity(style.focused, opacity);
	}

	public float ValueOpacity
	{
		get
		{
			return valueOpacity;
		}
		set
		{
			// Clamped to 0..1, so 1.5 becomes 1.
			value = Mathf.Clamp01(value);
			if (value == valueOpacity)
			{
				return;
			}
			valueOpacity = value;
			SetTextOpacity(readonlyStyle, valueOpacity);
			// Recorded before reading EditableStyles; if that read builds the styles, they already
			// use the new opacity and the loop is skipped.
			bool flag = editableStyle != null;
			GUIStyle[] array = EditableStyles;
			if (flag && array != null)
			{
				for (int i = 0; i < array.Length; i++)
				{
					SetTextOpacity(array[i], valueOpacity);
				}
			}
		}
	}
}
