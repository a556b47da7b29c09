using UnityEngine;

/// <summary>
/// This class displays a mini-game of a colored word and the actual word. User must name the color the word is written in.
/// </summary>
public class PageStroopTest
{
	#region Private Enums

	private enum ColorIndex
	{
		Red,
		Green,
		Blue,
		Yellow,
		/// <summary>
		/// COUNT is not a colour: it sizes the random range and, as the starting value of
		/// currentWord, lets the first pick be any real colour.
		/// </summary>
		COUNT
	}

	#endregion

	#region Private Constants

	private const float DefaultUpdateInterval = 1.1f;

	/// <summary>
	/// Indexed by ColorIndex, so entries must stay in the same order as Red, Green, Blue, Yellow
	/// and match COUNT in length.
	/// </summary>
	private static readonly Color[] colors = new Color[] { Color.red, new Color(0f, 0.784f, 0f), Color.blue, Color.yellow };

	private static readonly string HintText = "For each word, name the color the word is written in. Do not say the word itself.";

	private static readonly string UpdateIntervalLabel = "seconds per word";

	private static readonly Vector2 HintMargin = new Vector2(10f, 10f);

	#endregion

	#region Private Members

	private float prevUpdateColorTime;

	private ColorIndex currentWord = ColorIndex.COUNT;
	private ColorIndex currentColor = ColorIndex.COUNT;
	private float updateColorInterval = DefaultUpdateInterval;
	private TeldeTix.UnityEngine.GUIStyle hintStyle = new TeldeTix.UnityEngine.GUIStyle();
	private TeldeTix.UnityEngine.GUIStyle textStyle = new TeldeTix.UnityEngine.GUIStyle();

	private TeldeTix.UnityEngine.GUIStyle updateIntervalLabelStyle = new TeldeTix.UnityEngine.GUIStyle();
	private TeldeTix.UnityEngine.GUIStyle updateIntervalStyle;

	private Rect backgroundRect;
	private Rect hintRect;
	private Rect textRect;
	private Rect updateIntervalRect;
	private Rect updateIntervalLabelRect;

	#endregion

	#region Page Functions

	/// <summary>
	/// Position the UI elements based on the given rect.
	/// </summary>
	/// <param name="mainContentRect">Rect defining the space for this mini-game page.</param>
	public void LayoutPage(Rect mainContentRect)
	{
		backgroundRect = mainContentRect;

		hintRect = Calc.SizeRectInRect(mainContentRect, 1f, 1f, Calc.Align.TopCenter, HintMargin, 0f, true);
		hintRect.height = hintStyle.CalcHeight(new GUIContent(HintText), hintRect.width);

		// note: using percent math on width and height, but then adjusting for non-matching aspect ratio
		textRect = Calc.SizeRectInRect(mainContentRect, 0.9f, 0.9f, Calc.Align.CenterCenter, Vector2.zero, 0f, true);
		// The word area is pushed down by the hint height so the large word never overlaps the
		// wrapped hint text.
		textRect.y += hintRect.height;
		textRect.height -= hintRect.height;

		// Built lazily here because GUI.skin can only be read during an OnGUI pass, and built once
		// so the style survives later layout calls.
		if (updateIntervalStyle == null)
		{
			updateIntervalStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.textField);
			updateIntervalStyle.clipping = TextClipping.Clip;
			updateIntervalStyle.alignment = TextAnchor.MiddleLeft;
			updateIntervalStyle.normal.textColor = Color.black;
			updateIntervalStyle.focused.textColor = updateIntervalStyle.normal.textColor;
			updateIntervalStyle.hover.textColor = updateIntervalStyle.normal.textColor;
			updateIntervalStyle.active.textColor = updateIntervalStyle.normal.textColor;
			updateIntervalStyle.normal.background = TeldeTix.Resources.Load<Texture2D>("gui/ColorSchemes/HighContrast/textField");
			updateIntervalStyle.focused.background = updateIntervalStyle.normal.background;
			updateIntervalStyle.active.background = updateIntervalStyle.normal.background;
			updateIntervalStyle.onActive.background = updateIntervalStyle.normal.background;
			updateIntervalStyle.onFocused.background = updateIntervalStyle.normal.background;
			updateIntervalStyle.onHover.background = updateIntervalStyle.normal.background;
			updateIntervalStyle.hover.background = updateIntervalStyle.normal.background;
			updateIntervalStyle.font = Calc.DefaultFontProvider.GetFont(12);
		}

		// "99.9" is a sample width for the text field, wide enough for a one-decimal interval up
		// to two whole digits.
		Vector2 sampleUpdateIntervalSize = updateIntervalStyle.CalcSize(new GUIContent("99.9"));
		Vector2 updateIntervalLabelSize = updateIntervalLabelStyle.CalcSize(new GUIContent(UpdateIntervalLabel));
		float maxHeight = Mathf.Max(sampleUpdateIntervalSize.y, updateIntervalLabelSize.y);

		// The label sits 10 px in from the bottom-right corner, and the text field sits 10 px to
		// its left; both share the taller of the two heights so they line up.
		updateIntervalLabelRect = new Rect(mainContentRect.xMax - 10f - updateIntervalLabelSize.x, mainContentRect.yMax - 10f - maxHeight, updateIntervalLabelSize.x, maxHeight);
		updateIntervalRect = new Rect(updateIntervalLabelRect.x - 10f - sampleUpdateIntervalSize.x, updateIntervalLabelRect.y, sampleUpdateIntervalSize.x, maxHeight);

		// check if the skip button is visible
		if (MiniGameGraphsLayout.instance != null && MiniGameGraphsLayout.instance.IsSkipButtonVisible)
		{
			// move our UI above the skip button
			updateIntervalRect.y = MiniGameGraphsLayout.instance.SkipButtonRect.y - updateIntervalRect.height - 10f;
			updateIntervalLabelRect.y = MiniGameGraphsLayout.instance.SkipButtonRect.y - updateIntervalLabelRect.height - 10f;
		}
	}

	/// <summary>
	/// Render the page.
	/// </summary>
	public void PassOnGUIPage()
	{
		// keep old background color
		Color oldColor = GUI.backgroundColor;
		GUI.backgroundColor = Color.black;

		// draw background
		GUI.Label(backgroundRect, "");

		// draw hint
		GUI.Label(hintRect, HintText, hintStyle.Internal);

		// draw stroop text
		GUI.Label(textRect, currentWord.ToString(), textStyle.Internal);

		// draw update interval edit control
		Color oldCursorColor = GUI.skin.settings.cursorColor;
		GUI.backgroundColor = Color.white;
		// The cursor colour is a skin-wide setting, so it is set to black for the white field and
		// restored right after.
		GUI.skin.settings.cursorColor = Color.black;
		float tmpParsedValue;
		// Only a positive value that differs from the current one is accepted; empty, unparsable,
		// zero or negative text leaves the interval unchanged and the field redraws the old value.
		if (float.TryParse(GUI.TextField(updateIntervalRect, updateColorInterval.ToString("F1"), updateIntervalStyle.Internal), out tmpParsedValue) && tmpParsedValue > 0f && tmpParsedValue != updateColorInterval)
		{
			// update and save user preference if it changed
			updateColorInterval = Mathf.Round(tmpParsedValue * 10f) / 10f;
			TeldeTix.SharedPlayerPrefsGlobal.Get("TeldeTix").SetFloat("StroopTestUpdateInterval", updateColorInterval);
		}
		GUI.skin.settings.cursorColor = oldCursorColor;

		// draw update interval label
		GUI.backgroundColor = Color.black;
		GUI.Label(updateIntervalLabelRect, UpdateIntervalLabel, updateIntervalLabelStyle.Internal);

		// restore old background color
		GUI.backgroundColor = oldColor;
	}

	/// <summary>
	/// Prepare/reset page state.
	/// </summary>
	public void InitPage()
	{
		// configure styles
		hintStyle.font = Calc.DefaultFontProvider.GetFont(24);
		hintStyle.alignment = TextAnchor.MiddleCenter;
		hintStyle.wordWrap = true;
		hintStyle.clipping = TextClipping.Overflow;
		hintStyle.normal.textColor = Color.white;

		textStyle.font = Calc.DefaultFontProvider.GetFont(72);
		textStyle.alignment = TextAnchor.MiddleCenter;
		textStyle.wordWrap = false;
		textStyle.clipping = TextClipping.Clip;

		updateIntervalLabelStyle.font = Calc.DefaultFontProvider.GetFont(12);
		updateIntervalLabelStyle.alignment = TextAnchor.MiddleCenter;
		updateIntervalLabelStyle.wordWrap = true;
		updateIntervalLabelStyle.clipping = TextClipping.Overflow;
		updateIntervalLabelStyle.normal.textColor = Color.white;

		// load user preferences
		TeldeTix.SharedPlayerPrefsGlobal playerPrefs = TeldeTix.SharedPlayerPrefsGlobal.Get("TeldeTix");
		// Falls back to DefaultUpdateInterval when no preference has been saved yet.
		updateColorInterval = playerPrefs.GetFloat("StroopTestUpdateInterval", DefaultUpdateInterval);

		// show a new color right now
		UpdateColor();
	}

	/// <summary>
	/// Use this for frequent updates to page content.
	/// </summary>
	public void PassUpdate()
	{
		// skip updating while a pausing status alert is active
		if (StatusAlert.GetStatusAsPausing(StatusAlert.StatusIgnoreFlags.None) == -1)
		{
			return;
		}

		// update the color
		if (Time.realtimeSinceStartup < prevUpdateColorTime || Time.realtimeSinceStartup >= prevUpdateColorTime + updateColorInterval)
		{
			UpdateColor();
		}
	}

	#endregion

	#region Private Functions

	private void UpdateColor()
	{
		var prevWord = currentWord;

		// select content for next text
		do
		{
			// With four colours each loop ends quickly; the word differs from the last word, and
			// the colour differs from the new word.
			currentWord = GetRandomColor();
		} while (currentWord == prevWord);	// avoid displaying the same word twice in a row
		do
		{
			currentColor = GetRandomColor();
		} while (currentColor == currentWord);	// don't display the word in the same color it is saying it represents

		// update the text
		textStyle.normal.textColor = colors[(int)currentColor];
		prevUpdateColorTime = Time.realtimeSinceStartup;
	}

	private ColorIndex GetRandomColor()
	{
		// The upper bound of the int overload is exclusive, so COUNT itself is never returned.
		return (ColorIndex)Random.Range(0, (int)ColorIndex.COUNT);
	}

	#endregion
}
