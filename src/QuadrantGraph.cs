/*
 * Plots named rectangular areas and dots in value space (default -1..1 on both axes) inside a
 * pixel rectangle, drawn with immediate-mode GUI over background textures. Callers Init the
 * arrays, Layout with a screen rect, then SetArea and SetDot, move dots as data arrives, and call
 * PassOnGUI from OnGUI. Layout, SetArea and SetDot set guiNeedsRefresh, so the next PassOnGUI runs
 * LayoutAll to rebuild styles and every pixel rect. Dots registered with history record each move,
 * and when the "Show history" toggle is on, their trails are drawn with GL lines that get thicker
 * and more opaque as the dot moves slower.
 */
using System;
using System.Collections.Generic;
using TeldeTix;
using static TeldeTix.Math;
using TeldeTix.UnityEngine;
using UnityEngine;

public class QuadrantGraph
{
	protected Texture2D backgroundImage;
	protected Texture2D graphBackgroundImage;
	protected Texture2D dotImage;
	protected Texture2D areaImage;
	protected TeldeTix.UnityEngine.Font labelFont;

	/// <summary>
	/// Set by Layout, SetArea, SetDot and SetDotWithColor, and cleared by LayoutAll; color-only
	/// setters leave it alone because colors are read on every pass.
	/// </summary>
	protected bool guiNeedsRefresh;

	protected Rect bounds = new Rect(0, 0, 0, 0);
	protected Rect graphRect = new Rect(0, 0, 0, 0);
	/// <summary>
	/// Value range mapped onto graphRect, with x increasing rightward and y increasing upward.
	/// </summary>
	protected Vector2 axisMin = new Vector2(-1f, -1f);
	protected Vector2 axisMax = new Vector2(1f, 1f);

	protected Area[] area;
	protected int numAreas;

	protected Dot[] dot;
	protected int numDots;
	/// <summary>
	/// Sized by numDots but indexed by each dot's group number, so group numbers must be below
	/// numDots.
	/// </summary>
	protected bool[] groupEnabled;

	protected TeldeTix.UnityEngine.GUIStyle labelStyle = new TeldeTix.UnityEngine.GUIStyle();
	protected int labelSize = 14;
	protected int smallLabelSize = 16;
	protected int mediumLabelSize = 24;
	protected int bigLabelSize = 28;
	protected TeldeTix.UnityEngine.GUIStyle boxStyle = new TeldeTix.UnityEngine.GUIStyle();
	protected TeldeTix.UnityEngine.GUIStyle toggleStyleX = new TeldeTix.UnityEngine.GUIStyle();
	protected TeldeTix.UnityEngine.GUIStyle toggleStyleY = new TeldeTix.UnityEngine.GUIStyle();
	protected TeldeTix.UnityEngine.GUIStyle toggleStyleShowHistory = new TeldeTix.UnityEngine.GUIStyle();
	protected TeldeTix.UnityEngine.GUIStyle arousalWarningStyle = new TeldeTix.UnityEngine.GUIStyle();
	protected Rect xToggleRect = new Rect(0, 0, 0, 0); // The "Valence" label at the left of the graph
	protected Rect yToggleRect = new Rect(0, 0, 0, 0); // The "Arousal" label at the top of the graph
	protected Rect arousalWarningRect = new Rect(0, 0, 0, 0); // The arousal warning message at the bottom of the graph
	protected Rect showHistoryToggleRect = new Rect(0, 0, 0, 0);
	protected bool xOn = true;
	protected bool yOn = true;
	protected string xLabel = "V a l e n c e";
	protected string yLabel = "Arousal";
	private string arousalWarningLabel = "";

	protected string ArousalWarning
	{
		get { return arousalWarningLabel; }
		set => arousalWarningLabel = value;
	}

	protected bool showAxes = true;

	/// <summary>
	/// Keyed by dot index; only dots set through SetDotWithColor with withHistory true have an
	/// entry.
	/// </summary>
	protected readonly Dictionary<int, HistoryLine> historyLines = new Dictionary<int, HistoryLine>();
	protected bool showHistory;

	/// <summary>
	/// history holds every recorded position. currentPosIndex is the point the trail is drawn up
	/// to. lastDrawnPos is the trail's end, either a recorded point or one interpolated between two
	/// points.
	/// </summary>
	protected sealed class HistoryLine
	{
		public List<DotPosition> history;
		public int currentPosIndex;
		public float currentPosIndexProgress;
		public DotPosition lastDrawnPos;
	}

	public QuadrantGraph()
	{
		backgroundImage = TeldeTix.Resources.Load<Texture2D>("gui/ColorSchemes/Standard/largegraph_bg");
		graphBackgroundImage = TeldeTix.Resources.Load<Texture2D>("gui/Quadrants");
		dotImage = TeldeTix.Resources.Load<Texture2D>("gui/QuadrantsDot");

		labelStyle.clipping = TextClipping.Clip;
		labelStyle.normal.textColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
		labelStyle.alignment = TextAnchor.LowerLeft;
		arousalWarningStyle.normal.textColor = Color.white;

		// DrawHistoryLines draws with LineGraphGrid.gridMaterial, which this call prepares.
		LineGraphGrid.CreateLineMaterial();
	}

	/// <summary>
	/// Must run before any Set, Move or PassOnGUI call; it replaces the area and dot arrays and
	/// enables every group.
	/// </summary>
	public void Init(int theNumAreas, int theNumDots)
	{
		numAreas = theNumAreas;
		numDots = theNumDots;

		area = new Area[numAreas];
		dot = new Dot[numDots];

		groupEnabled = new bool[numDots];

		for (int i = 0; i < numDots; i++)
		{
			groupEnabled[i] = true;
		}
	}

	/// <summary>
	/// Example: a 1000x800 rect gives 950x760 bounds and an 855x668.8 graphRect, each centered in
	/// its parent.
	/// </summary>
	public void Layout(Rect theRect)
	{
		theRect = theRect.RectToGUI();

		bounds = theRect.SizeRectInRect(0.95f, 0.95f, Calc.Align.CenterCenter);
		graphRect = bounds.SizeRectInRect(0.9f, 0.88f, Calc.Align.CenterCenter);

		guiNeedsRefresh = true;
	}

	/// <summary>
	/// GL.LoadPixelMatrix puts y = 0 at the bottom, while GUI puts it at the top, so y is flipped
	/// against Screen.height.
	/// </summary>
	private Vector2 ConvertPositionToGLPos(Vector2 pos)
	{
		Vector2 pixel = ConvertPositionToGraphPos(pos);
		return new Vector2(pixel.x, Screen.height - pixel.y);
	}

	/// <summary>
	/// Example: with axes -1..1 and graphRect (100, 50, 200, 100), the point (0.5, 0.5) gives
	/// ratios 0.75 and 0.25, so pixel (250, 75).
	/// </summary>
	private Vector2 ConvertPositionToGraphPos(Vector2 pos)
	{
		Vector2 axisSpan = axisMax - axisMin;

		float xRatio = (pos.x - axisMin.x) / axisSpan.x;
		float yRatio = 1.0f - (pos.y - axisMin.y) / axisSpan.y;

		return new Vector2(graphRect.x + graphRect.width * xRatio, graphRect.y + graphRect.height * yRatio);
	}

	/// <summary>
	/// Only the rect's center is mapped as a position; its size is scaled by the axis span. With
	/// square set, height copies the pixel width so dots stay round whatever the graph's aspect,
	/// e.g. width 0.2 over a span of 2 on 200 px gives a 20x20 rect.
	/// </summary>
	private Rect ConvertRectToGraphArea(Rect theValueRect, bool square)
	{
		Vector2 pixel = ConvertPositionToGraphPos(theValueRect.center);

		float width = theValueRect.width / (axisMax.x - axisMin.x) * graphRect.width;
		float height = square ? width : theValueRect.height / (axisMax.y - axisMin.y) * graphRect.height;

		return new Rect(pixel.x - width / 2f, pixel.y - height / 2f, width, height);
	}

	/// <summary>
	/// theValueRect is in value space and its center decides placement; graphRect stays empty until
	/// LayoutAll runs.
	/// </summary>
	public void SetArea(int areaIndex, string theName, Rect theValueRect, Color theColor, Color theColorChange)
	{
		area[areaIndex] = new Area(theName, theValueRect, theColor, theColorChange);

		guiNeedsRefresh = true;
	}

	public void SetAreaColor(int areaIndex, Color theColor)
	{
		area[areaIndex].color = theColor;
	}

	public void SetAreaAmountActive(int areaIndex, float theActive)
	{
		area[areaIndex].amountActive = theActive;
	}

	/// <summary>
	/// theRect's x and y are the dot's center and are shifted to the corner so that Rect.center
	/// matches, e.g. x 0.3 with width 0.1 becomes 0.25. The color is fully transparent, so the dot
	/// stays invisible until it is given a color.
	/// </summary>
	public void SetDot(int dotIndex, string theName, Rect theRect, int theGroup)
	{
		theRect.x -= theRect.width / 2f;
		theRect.y -= theRect.height / 2f;

		dot[dotIndex] = new Dot(theName, theRect, new Color(0, 0, 0, 0), theGroup);
		guiNeedsRefresh = true;
	}

	public void SetDotWithColor(int dotIndex, string theName, Rect theRect, Color theColor, int theGroup, bool withHistory = false)
	{
		theRect.x -= theRect.width / 2f;
		theRect.y -= theRect.height / 2f;

		dot[dotIndex] = new Dot(theName, theRect, theColor, theGroup);
		guiNeedsRefresh = true;
		// Switching history off discards the recorded trail.
		setHistoryUsing(dotIndex, withHistory);
	}

	/// <summary>
	/// Moves a history dot to a recorded point for playback, with the index clamped to the recorded
	/// range and the progress clamped to 0..1. Nothing happens if the dot has no history or an
	/// empty one. Unlike MoveDotTo, this appends nothing.
	/// </summary>
	public void SetDotCurrentPositionIndex(int dotIndex, int currentPosIndex, float currentPosIndexProgress = 0f)
	{
		if (!historyLines.TryGetValue(dotIndex, out HistoryLine line))
		{
			return;
		}

		if (line.history.Count == 0)
		{
			return;
		}

		if (currentPosIndex < 0)
		{
			currentPosIndex = 0;
		}
		else if (currentPosIndex >= line.history.Count)
		{
			currentPosIndex = line.history.Count - 1;
		}

		line.currentPosIndex = currentPosIndex;
		line.currentPosIndexProgress = UnityEngine.Mathf.Clamp01(currentPosIndexProgress);
		// Progress strictly between 0 and 1 interpolates toward the next point, and progress 1
		// snaps to the next point. Progress 0, or being at the last index, uses the exact point.
		if (line.currentPosIndexProgress != 0 && line.currentPosIndex != line.history.Count - 1)
		{
			if (line.currentPosIndexProgress != 1)
			{
				// Calculate the interpolated point based on line.currentPosIndexProgress
				Vector2 p0 = line.history[line.currentPosIndex].position;
				Vector2 p1 = line.history[line.currentPosIndex + 1].position;
				float x = p0.x + line.currentPosIndexProgress * (p1.x - p0.x);
				var l = new Line(p0, p1);
				float y = l[x];
				// When the Line indexer yields NaN, y is interpolated linearly with the same
				// progress as x.
				if (float.IsNaN(y))
				{
					y = p0.y + line.currentPosIndexProgress * (p1.y - p0.y);
				}

				line.lastDrawnPos = new DotPosition(x, y);
				line.lastDrawnPos.graphPos = ConvertPositionToGLPos(line.lastDrawnPos.position);
				// Intensity is measured as if this point sat at the next index, against the points
				// before it.
				SetDotPositionIntensity(ref line.lastDrawnPos, line.currentPosIndex + 1, line);

				// Needed by DrawHistoryLine: with k as the original index, this draws full
				// segments up to point k and then one segment from point k to the interpolated
				// end. Without the increment, point k would be skipped.
				line.currentPosIndex++;
			}
			else
			{
				line.currentPosIndex++;
				line.lastDrawnPos = line.history[line.currentPosIndex];
			}
		}
		else
		{
			line.lastDrawnPos = line.history[line.currentPosIndex];
		}

		dot[dotIndex].rect.x = line.lastDrawnPos.position.x - dot[dotIndex].rect.width / 2f;
		dot[dotIndex].rect.y = line.lastDrawnPos.position.y - dot[dotIndex].rect.height / 2f;
		// The pixel rect is recomputed now rather than waiting for LayoutAll.
		dot[dotIndex].graphRect = ConvertRectToGraphArea(dot[dotIndex].rect, true);
	}

	/// <summary>
	/// Appends a repeat of the last recorded point and leaves currentPosIndex unchanged; nothing
	/// happens without history or with an empty one.
	/// </summary>
	protected void DotPositionHistoryDuplicateLast(int dotIndex)
	{
		if (!historyLines.TryGetValue(dotIndex, out HistoryLine line))
		{
			return;
		}

		if (line.history.Count == 0)
		{
			return;
		}

		line.history.Add(line.history[line.history.Count - 1]);
	}

	private void setHistoryUsing(int dotIndex, bool isHistoryUsed)
	{
		// Returns early when the dot is already in the requested state. This keeps an existing
		// trail when the dot is set again with history, and avoids Dictionary.Add throwing on a
		// duplicate key.
		if (isHistoryUsed == historyLines.ContainsKey(dotIndex)) 
			return;
		
		if (isHistoryUsed)
		{
			historyLines.Add(dotIndex, new HistoryLine { history = new List<DotPosition>() });
		}
		else
		{
			historyLines.Remove(dotIndex);
		}
	}

	/// <summary>
	/// Shrinks the dot's pixel rect to a centered core of 15% per side before testing it against
	/// the area's pixel rect. For example, a 20x20 dot becomes 3x3, offset by 8.5. Both rects come
	/// from pixel conversion, so the test is only meaningful after a layout pass.
	/// </summary>
	public bool DotOverSquare(int dotIndex, int areaIndex)
	{
		Rect r = dot[dotIndex].graphRect;
		float neWidth = 0.15f * r.width;
		float neHeight = 0.15f * r.height;
		r.x += (r.width - neWidth) / 2;
		r.width = neWidth;
		r.y += (r.height - neHeight) / 2;
		r.height = neHeight;
		return Calc.RectsIntersect(r, area[areaIndex].graphRect);
	}

	public void MoveDotToWithColor(int dotIndex, float theX, float theY, Color theColor)
	{
		MoveDotTo(dotIndex, theX, theY);
		dot[dotIndex].color = theColor;
	}

	/// <summary>
	/// theX and theY are the dot's center in value space; the move is also appended to history when
	/// the dot has one.
	/// </summary>
	public void MoveDotTo(int dotIndex, float theX, float theY)
	{
		dot[dotIndex].rect.x = theX - dot[dotIndex].rect.width / 2;
		dot[dotIndex].rect.y = theY - dot[dotIndex].rect.height / 2;

		dot[dotIndex].graphRect = ConvertRectToGraphArea(dot[dotIndex].rect, true);

		updateHistory(dotIndex, theX, theY);
	}

	/// <summary>
	/// Compares the point with the one up to five entries earlier; with fewer than five, the
	/// squared distance is scaled by 5/index. Above 0.005 intensity is 0, below 0.000002 it is 1,
	/// and between them it falls linearly. Example: two entries back at 0.001 becomes 0.0025,
	/// giving 0.5. The first point always gets 0.
	/// </summary>
	private static void SetDotPositionIntensity(ref DotPosition dotPos, int dotPosIndex, HistoryLine historyLine)
	{
		dotPos.intensity = 0f;
		if (dotPosIndex > 0)
		{
			int index = dotPosIndex > 5 ? 5 : dotPosIndex;
			Vector2 lastPos = historyLine.history[dotPosIndex - index].position;
			float x = dotPos.position.x - lastPos.x;
			float y = dotPos.position.y - lastPos.y;
			float distSquared = x * x + y * y;
			if (index < 5)
			{
				distSquared *= (5.0f / index); // We estimated after 5 steps, the distance will be same as dotPos.index >= 5
			}

			if (distSquared > 0.005f)
			{
				dotPos.intensity = 0;   // default, no blending
			}
			else if (distSquared > 0.000002f)
			{
				// ramp up when going slow
				dotPos.intensity = 1f - distSquared / 0.005f;
			}
			else
			{
				// no blending
				dotPos.intensity = 1;
			}
		}
	}

	private void updateHistory(int dotIndex, float x, float y)
	{
		if (historyLines.ContainsKey(dotIndex))
		{
			DotPosition dotPos = new DotPosition(x, y);
			dotPos.graphPos = ConvertPositionToGLPos(dotPos.position);

			HistoryLine line = historyLines[dotIndex];
			SetDotPositionIntensity(ref dotPos, line.history.Count, line);
			// Set before Add, so the index equals the new point's position and the trail runs to
			// the newest point.
			line.currentPosIndex = line.history.Count;
			line.currentPosIndexProgress = 0;
			line.lastDrawnPos = dotPos;
			line.history.Add(dotPos);
		}
	}

	public bool GetGroupEnabled(int groupIndex)
	{
		return groupEnabled[groupIndex];
	}

	public void SetGroupEnabled(int groupIndex, bool theGroupEnabled)
	{
		groupEnabled[groupIndex] = theGroupEnabled;
	}

	/// <summary>
	/// Reads GUI.skin, so it must run inside OnGUI; PassOnGUI calls it. Font sizes depend on bounds
	/// width: over 800 gives box 28, dot labels 16 and axis labels 24; over 600 gives 24/16/16;
	/// over 450 gives 16/14/14; otherwise all 14.
	/// </summary>
	private void LayoutAll()
	{
		boxStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.GetStyle("box"));
		boxStyle.alignment = TextAnchor.MiddleCenter;
		boxStyle.clipping = TextClipping.Overflow;
		toggleStyleX = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.GetStyle("label"));
		toggleStyleX.alignment = TextAnchor.MiddleLeft;
		toggleStyleX.clipping = TextClipping.Overflow;
		toggleStyleX.wordWrap = true;
		toggleStyleY = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.GetStyle("label"));
		toggleStyleY.alignment = TextAnchor.MiddleLeft;
		toggleStyleY.clipping = TextClipping.Overflow;
		toggleStyleShowHistory = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.GetStyle("toggle"));
		toggleStyleShowHistory.alignment = TextAnchor.MiddleLeft;
		toggleStyleShowHistory.clipping = TextClipping.Overflow;
		arousalWarningStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.GetStyle("label"));
		arousalWarningStyle.alignment = TextAnchor.MiddleLeft;
		arousalWarningStyle.clipping = TextClipping.Overflow;
		arousalWarningStyle.wordWrap = true;

		float labelFontSize;
		if (bounds.width > 800)
		{
			boxStyle.font = Calc.DefaultFontProvider.GetFont(bigLabelSize);
			labelStyle.font = Calc.DefaultFontProvider.GetFont(smallLabelSize);
			labelFontSize = mediumLabelSize;
		}
		else if (bounds.width > 600)
		{
			boxStyle.font = Calc.DefaultFontProvider.GetFont(mediumLabelSize);
			labelStyle.font = Calc.DefaultFontProvider.GetFont(smallLabelSize);
			labelFontSize = smallLabelSize;
		}
		else if (bounds.width > 450)
		{
			boxStyle.font = Calc.DefaultFontProvider.GetFont(smallLabelSize);
			labelStyle.font = Calc.DefaultFontProvider.GetFont(labelSize);
			labelFontSize = labelSize;
		}
		else
		{
			boxStyle.font = Calc.DefaultFontProvider.GetFont(labelSize);
			labelStyle.font = Calc.DefaultFontProvider.GetFont(labelSize);
			labelFontSize = labelSize;
		}

		toggleStyleX.font = Calc.DefaultFontProvider.GetFont((int)labelFontSize);
		toggleStyleY.font = Calc.DefaultFontProvider.GetFont((int)labelFontSize);
		toggleStyleShowHistory.font = Calc.DefaultFontProvider.GetFont((int)labelFontSize);
		arousalWarningStyle.font = Calc.DefaultFontProvider.GetFont(labelSize);

		float xToggleSize = 14.0f;
		// Only one letter's width is allowed, so with word wrap on, the space-separated xLabel
		// breaks one letter per line.
		float xToggleWidth = toggleStyleX.CalcSize(new GUIContent("V")).x;
		// Centers the label in the gap between the left edge of bounds and the left edge of
		// graphRect.
		float xGap = (graphRect.x - bounds.x - xToggleWidth) / 2;
		xToggleRect = new Rect(bounds.x + xGap, graphRect.y + (graphRect.height / 2) - xToggleSize, xToggleWidth, xToggleSize);

		float yToggleHeight = 14.0f;
		float yToggleWidth = toggleStyleY.CalcSize(new GUIContent(yLabel)).x;
		float yGap = (graphRect.y - bounds.y - yToggleHeight) / 2;
		yToggleRect = new Rect(graphRect.x + (graphRect.width - yToggleWidth) / 2, bounds.y + yGap, yToggleWidth, yToggleHeight);

		// The history toggle shares the Y label's row, starts at the graph's left edge, and takes
		// the Y label's width.
		showHistoryToggleRect = new Rect(graphRect.x, bounds.y + yGap, yToggleWidth, yToggleHeight);

		// The warning fills the bottom two label-heights of bounds.
		arousalWarningRect = new Rect(bounds.x + xGap, bounds.y + bounds.height - (labelSize * 2), bounds.width - (2 * xGap), labelSize * 2);

		for (int i = 0; i < numAreas; i++)
		{
			area[i].graphRect = ConvertRectToGraphArea(area[i].rect, false);
		}

		for (int i = 0; i < numDots; i++)
		{
			// History GL positions depend on graphRect and Screen.height, so they are recomputed
			// together with the dot rects.
			dot[i].graphRect = ConvertRectToGraphArea(dot[i].rect, true);
			if (historyLines.ContainsKey(i))
			{
				HistoryLine line = historyLines[i];
				for (int j = 0; j < line.history.Count; j++)
				{
					DotPosition pos = line.history[j];
					pos.graphPos = ConvertPositionToGLPos(pos.position);
					// DotPosition is a struct, so the changed copy must be written back into the
					// list.
					line.history[j] = pos;
				}
				line.lastDrawnPos.graphPos = ConvertPositionToGLPos(line.lastDrawnPos.position);
			}
		}

		guiNeedsRefresh = false;
	}

	/// <summary>
	/// rect is in value space and graphRect in pixels; amountActive scales overColor, which is
	/// added to color when the area is drawn.
	/// </summary>
	protected struct Area
	{
		public string name;
		public Rect rect;
		public Rect graphRect;
		public Color color;
		public Color overColor;
		public float amountActive;

		public Area(string theName, Rect theRect, Color theColor, Color theOverColor)
		{
			name = theName;
			rect = theRect;
			graphRect = new Rect(0, 0, 0, 0);
			color = theColor;
			overColor = theOverColor;
			amountActive = 0;
		}
	}

	protected struct Dot
	{
		public string name;
		public Color color;
		public Rect rect;
		public Rect graphRect;
		public int group;

		public Dot(string theName, Rect theRect, Color theColor, int theGroup)
		{
			name = theName;
			rect = theRect;
			graphRect = new Rect(0, 0, 0, 0);
			color = theColor;
			group = theGroup;
		}
	}

	/// <summary>
	/// position is in value space, graphPos in GL pixels, and intensity runs 0..1 from how slowly
	/// the dot moved.
	/// </summary>
	protected struct DotPosition
	{
		public Vector2 position;
		public Vector2 graphPos;
		public float intensity;

		public DotPosition(float x, float y)
		{
			position = new Vector2(x, y);
			graphPos = new Vector2(0, 0);
			intensity = 0;
		}
	}

	public void PassOnGUI()
	{
		if (guiNeedsRefresh)
		{
			LayoutAll();
		}

		GUI.DrawTexture(bounds, backgroundImage);
		if (showAxes)
		{
			GUI.DrawTexture(graphRect, graphBackgroundImage);
		}

		for (int i = 0; i < numAreas; i++)
		{
			// Only dot 0 is tested. Over an area it adds 0.25 to the overColor weight, e.g.
			// amountActive 0.5 gives 0.75 times overColor.
			if (numDots > 0 && DotOverSquare(0, i))
			{
				GUI.color = area[i].color + (area[i].overColor * (area[i].amountActive + .25f));
			}
			else
			{
				GUI.color = area[i].color + (area[i].overColor * area[i].amountActive);
			}
			GUI.Box(area[i].graphRect, area[i].name, boxStyle.Internal);
		}

		for (int i = 0; i < numDots; i++)
		{
			// Dots in disabled groups are hidden. A name is drawn to the right of the dot, and
			// empty names are skipped.
			if (groupEnabled[dot[i].group])
			{
				GUI.color = dot[i].color;
				GUI.DrawTexture(dot[i].graphRect, dotImage);
				if (dot[i].name != "")
				{
					GUI.Label(new Rect(dot[i].graphRect.x + dot[i].graphRect.width, dot[i].graphRect.y - (dot[i].graphRect.height), 200, dot[i].graphRect.height * 2), dot[i].name, labelStyle.Internal);
				}
			}
		}

		GUI.color = new Color(1, 1, 1, 1);

		if (showAxes)
		{
			GUI.Label(xToggleRect, xLabel, toggleStyleX.Internal);
			GUI.Label(yToggleRect, yLabel, toggleStyleY.Internal);
		}

		showHistory = GUI.Toggle(showHistoryToggleRect, showHistory, "Show history", toggleStyleShowHistory.Internal);

		GUI.Label(arousalWarningRect, arousalWarningLabel, arousalWarningStyle.Internal);

		// OnGUI runs for several event types, and the GL trails are only drawn during Repaint.
		if (Event.current.type == EventType.Repaint && showHistory)
		{
			DrawHistoryLines();
		}
	}

	private void DrawHistoryLines()
	{
		LineGraphGrid.gridMaterial.SetPass(0);
		GL.PushMatrix();
		// A pixel matrix so that vertices use the graphPos coordinates directly.
		GL.LoadPixelMatrix();

		GL.Begin(GL.LINES);

		foreach (var history in historyLines)
		{
			// Keys outside the dot array are skipped, and each trail takes its dot's current
			// color.
			if (0 <= history.Key && history.Key < dot.Length && groupEnabled[dot[history.Key].group])
			{
				DrawHistoryLine(history.Value, dot[history.Key].color);
			}
		}

		GL.End();
		GL.PopMatrix();
	}

	/// <summary>
	/// Thickness comes from one, three or five one-pixel lines offset left and down. Intensity 0 or
	/// less draws one line at alpha 0.6, and under 0.2 one line at 0.6 to 0.85. Under 0.7 it draws
	/// three lines at 0.6 to 0.85, e.g. intensity 0.45 gives alpha 0.725. Under 1 it draws five
	/// lines with the outer one at 0.75 to 0.95 and the inner one at 0.5 to 0.75, and intensity 1
	/// draws five opaque lines.
	/// </summary>
	private void DrawLine(Vector2 a, Vector2 b, Color color, float intensity)
	{
		System.Action<float, float> DrawLine = (xOffset, yOffset) =>
		{
			GL.Vertex3(a.x + xOffset, a.y + yOffset, 0);
			GL.Vertex3(b.x + xOffset, b.y + yOffset, 0);
		};
		System.Action<float> DrawSolidLine = alpha =>
		{
			GL.Color(new Color(color.r, color.g, color.b, alpha));
			DrawLine(0, 0);
		};
		System.Action<float> DrawMediumWideLine = alpha =>
		{
			GL.Color(new Color(color.r, color.g, color.b, alpha));
			DrawLine(0, 0);
			DrawLine(-1, 0);
			DrawLine(0, -1);
		};
		System.Action<float, float> DrawWideLine = (alpha1, alpha2) =>
		{
			// Draw the edge line with alpha2 color
			GL.Color(new Color(color.r, color.g, color.b, alpha2));
			DrawLine(0, 0);
			// Draw the middle line with the (alpha1 + alpha2) / 2
			GL.Color(new Color(color.r, color.g, color.b, (alpha1 + alpha2) / 2));
			DrawLine(-1, 0);
			DrawLine(0, -1);
			// Draw the inner line with alpha1 color
			GL.Color(new Color(color.r, color.g, color.b, alpha1));
			DrawLine(-2, 0);
			DrawLine(0, -2);
		};

		if (intensity <= 0)
		{
			DrawSolidLine(.6f);
		}
		else if (intensity < 0.2f)
		{
			float blend = intensity / 0.2f;
			DrawSolidLine(UnityEngine.Mathf.Lerp(0.6f, .85f, blend));
		}
		else if (intensity < 0.7f)
		{
			float blend = (intensity - 0.2f) / 0.5f;
			DrawMediumWideLine(UnityEngine.Mathf.Lerp(0.6f, .85f, blend));
		}
		else
		{
			if (intensity < 1f)
			{
				float blend = (intensity - 0.7f) / 0.3f;
				DrawWideLine(UnityEngine.Mathf.Lerp(0.5f, .75f, blend), UnityEngine.Mathf.Lerp(0.75f, 0.95f, blend));
			}
			else // no blending
			{
				DrawWideLine(1, 1);
			}
		}
	}

	private void DrawHistoryLine(HistoryLine line, Color color)
	{
		for (int i = 0; i < line.history.Count - 1; i++)
		{
			// The loop stops at currentPosIndex and ends the trail at lastDrawnPos, so playback
			// can show a partial trail; at index 0 it draws a zero-length segment.
			if (i + 1 < line.currentPosIndex)
			{
				DrawLine(line.history[i].graphPos, line.history[i + 1].graphPos, color, line.history[i + 1].intensity);
			}
			else
			{
				DrawLine(line.history[i].graphPos, line.lastDrawnPos.graphPos, color, line.lastDrawnPos.intensity);
				break;
			}
		}
	}

	/// <summary>
	/// Returns the outer bounds from Layout, in GUI coordinates, rather than the inner plotting
	/// rect.
	/// </summary>
	public Rect GraphRect
	{
		get { return bounds; }
		private set { }
	}
}
