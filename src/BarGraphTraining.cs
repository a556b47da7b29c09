using System.Collections.Generic;
using UnityEngine;

public class BarGraphTraining : GraphBase
{
	private class Bar
	{
		public Color gradientFromColor;
		public Color gradientToColor;
		public float value; // 0-1 range, this is converted to pixels when the graph is laid out.
		public string name;
		public Rect rect;
		public Color currentTargetColor;
		public string shortName;
		public LabelUseMode labelUseMode;
		public bool error;

		public Bar(string barName)
		{
			gradientFromColor = Color.clear;
			gradientToColor = Color.clear;
			currentTargetColor = Color.clear;
			value = 0.0f;
			name = barName;

			rect = new Rect(0.0f, 0.0f, 0.0f, 0.0f);
			shortName = name;
			labelUseMode = LabelUseMode.Normal;
			error = false;
		}
	} // End class

	private enum LabelUseMode { Normal = 0, Short, ShortNoValue }

	[System.Flags] protected enum LayoutFlags { None = 0, Bars = (1 << 0), All = Bars }


	protected float optimalBarWidth;
	protected float barSpacingPercent = 0.1f;
	protected float barSpacingPixels;
	private List<Bar> bars = new List<Bar>();

	protected bool useShortXAxisLabels;

	protected LayoutFlags layoutFlags = LayoutFlags.Bars;

	private bool reviewMode;

	/// <summary>
	/// The percentage of the total width that is empty space (spacing) between bars.
	/// </summary>
	public float BarSpacingPercent
	{
		get
		{
			return barSpacingPercent;
		}
		set
		{
			barSpacingPercent = value;
		}
	}

	/// <summary>
	/// Returns a BarKey object used for setting bar values unique to this graph instance.
	/// Add as many bars as needed.
	/// </summary>
	/// <param name="gradientFromColor">The gradient color of the bar closer to the center of the earth</param>
	/// <param name="gradientToColor">The gradient color of the bar closer to the outer edge of the graph (bottom edge of the bar is always gradientFrom)</param>
	public object AddBar(string barName, string shortBarName, Color gradientFromColor, Color gradientToColor)
	{
		object barKey = null;

		if (!BarExists(barName))
		{
			Bar newBar = new Bar(barName);
			if (shortBarName != string.Empty)
			{
				newBar.shortName = shortBarName;
			}
			newBar.gradientFromColor = gradientFromColor;
			newBar.gradientToColor = gradientToColor;


			// Compute the XAxisLabelInterval value because it must be in real axis values (>= AxisMinX and <= AxisMaxX).
			float axisWidth = AxisMax.x - AxisMin.x;

			bars.Add(newBar);

			float intervalValue = XAxisLabelInterval;
			// Bars sit on interval marks 1..N of the axis, so the interval is width/(N+1); e.g.
			// axis 0-100 with 3 bars gives 25, placing bars at 25, 50 and 75.
			intervalValue = axisWidth / (bars.Count + 1);
			// The interval is written with preservation switched off and then switched back on, so
			// this assignment is the only thing that changes it.
			preserveXAxisLabelInterval = false;
			XAxisLabelInterval = intervalValue;
			preserveXAxisLabelInterval = true;

			// Trigger a layout.
			layoutFlags |= LayoutFlags.Bars;

			// The key is the list index boxed as an int, and bars are never removed, so it stays
			// valid for this graph. A duplicate name returns null.
			barKey = bars.Count - 1;
		}

		return barKey;
	}
	/// <summary>
	/// Sets the bar's value BETWEEN Y AXIS MIN AND MAX.  So to make the bar go from the 50% mark all the way up
	/// to the 85% mark, the bar would be set with a value of (50 - yMin) / (yMax - yMin) and
	/// (85 - yMin) / (yMax - yMin), respectively.
	/// </summary>
	public void SetBarValue(string barName, float rangedValue, bool error = false)
	{
		int barKey = GetBarIndex(barName);

		if (barKey >= 0)
		{
			Bar bar = bars[barKey];

			bar.error = error;

			// Unchanged values are skipped here to avoid relaying out, whereas the key-based
			// overload always relays out. NaN leaves the old value but still applies the error
			// flag.
			if (!float.IsNaN(rangedValue) && !Mathf.Approximately(rangedValue, bar.value))
			{
				bar.value = rangedValue;
				// The top colour follows the value along the gradient, while the bottom of the bar
				// always uses gradientFromColor.
				bar.currentTargetColor = Color.Lerp(bar.gradientFromColor, bar.gradientToColor, rangedValue);
				LayoutBar(barKey);
				LayoutGraphAlongXAxis();
			}
		}
	}
	/// <summary>
	/// Changes a bar's transparency to indicate an error.
	/// </summary>
	public void SetBarValueIsError(string barName, bool error)
	{
		int barKey = GetBarIndex(barName);

		if (barKey >= 0)
		{
			bars[barKey].error = error;
		}
	}

	protected override void OnAwake()
	{
		base.OnAwake();

		// Initial settings.
		xAxisLabelStyle.normal.background = TeldeTix.Resources.Load<Texture2D>("gui/zone_mark");
		xAxisLabelHPaddingIsPercent = true;
		xAxisLabelPadding.x = 0.141f;
		Vector2 newAxisMin = AxisMin;
		newAxisMin.x = 0;
		AxisMin = newAxisMin;
		Vector2 newAxisMax = AxisMax;
		newAxisMax.x = 100;
		AxisMax = newAxisMax;
		hasInitialAxisMin = false;
		hasInitialAxisMax = false;
		preserveXAxisRange = true;
		preserveXAxisLabelInterval = true;
		showLeftmostXAxisLabel = false;
		showRightmostXAxisLabel = false;
		allowXAxisLabelBackgroundShrinking = true;
	}

	public override void Layout(Rect rect)
	{
		base.Layout(rect);

		// Any resize marks the bars for relayout, which happens in the next GUI pass.
		layoutFlags |= LayoutFlags.Bars;
	}

	protected override void OnGraphUpdate()
	{
		base.OnGraphUpdate();
	}
	protected override string GetXAxisLabelText(int labelIndex)
	{
		string labelText = base.GetXAxisLabelText(labelIndex);

		// The first X axis label is 0.  The rest are for each of the bars.
		if (!string.IsNullOrEmpty(labelText) && labelIndex > 0 && labelIndex < bars.Count + 1)
		{
			Bar bar = bars[labelIndex - 1];

			// NO_VALUE labels always use the short name without anything else.
			if (bar.labelUseMode == LabelUseMode.Normal || bar.labelUseMode == LabelUseMode.Short)
			{
				string xAxisLabelFormat = Calc.GetPrecisionString((int)axisLabelPrecision.y);

				xAxisLabelFormat = ((bar.labelUseMode == LabelUseMode.Normal) ? bar.name : bar.shortName) + " - {0" + xAxisLabelFormat + "}";
				if (yAxisUnits != string.Empty)
				{
					xAxisLabelFormat += yAxisUnits;
				}

				// The stored value is a 0-1 fraction, so it is mapped back to Y axis units; e.g.
				// 0.5 on a 20-80 axis shows as 50.
				labelText = string.Format(xAxisLabelFormat, (bar.value * (AxisMax.y - AxisMin.y)) + AxisMin.y);
			}
			else if (bar.labelUseMode == LabelUseMode.ShortNoValue)
			{
				labelText = bar.shortName;
			}
		}

		return labelText;
	}
	protected void LayoutBars()
	{
		for (int barIndex = 0; barIndex < bars.Count; barIndex++)
		{
			LayoutBar(barIndex);
		}
	}
	public bool BarExists(string barName)
	{
		bool found = false;

		foreach (Bar bar in bars)
		{
			if (bar.name == barName)
			{
				found = true;
				break;
			}
		}

		return found;
	}
	public bool BarExists(object barKey)
	{
		bool found = false;
		int barIndex = (int)barKey;

		if (barIndex >= 0 && barIndex < bars.Count)
		{
			found = true;
		}

		return found;
	}
	protected int GetBarIndex(string barName)
	{
		int barKey = -1;

		for (int i = 0; i < bars.Count; i++)
		{
			if (bars[i].name == barName)
			{
				barKey = i;
				break;
			}
		}

		return barKey;
	}
	public object GetBarKey(string barName)
	{
		int barKey = GetBarIndex(barName);

		if (barKey < 0)
		{
			return null;
		}

		return barKey;
	}
	public void SetBarValue(object barKey, float rangedValue, bool error = false)
	{
		int barIndex = (int)barKey;

		if (barIndex >= 0 && barIndex < bars.Count)
		{
			Bar bar = bars[barIndex];

			bar.error = error;

			if (!float.IsNaN(rangedValue))
			{
				bar.value = rangedValue;
				bar.currentTargetColor = Color.Lerp(bar.gradientFromColor, bar.gradientToColor, rangedValue);
				LayoutBar(barIndex);
				LayoutGraphAlongXAxis();
			}
		}
	}
	public void SetBarValueIsError(object barKey, bool error)
	{
		int barIndex = (int)barKey;

		if (barIndex >= 0 && barIndex < bars.Count)
		{
			bars[barIndex].error = error;
		}
	}
	protected void LayoutBar(int barIndex)
	{
		Bar bar = bars[barIndex];

		bar.rect.y = 0;
		// The height is a fraction of the graph height, and y is measured up from the bottom of
		// graphRect in pixel-matrix space.
		bar.rect.height = bar.value * graphRect.height;

		// Center each bar on the associated label.
		float percentOfAxis = (XAxisLabelInterval + (XAxisLabelInterval * barIndex)) / (AxisMax.x - AxisMin.x);  // Calculate percentage based off the bar index + 1
		bar.rect.x = (percentOfAxis * graphRect.width) - (optimalBarWidth / 2.0f);
		bar.rect.width = optimalBarWidth;
	}
	private void CalculateOptimalBarWidth()
	{
		// The spacing is split between the bars and never drops below one pixel, so bars keep a
		// visible gap even on narrow graphs.
		barSpacingPixels = (barSpacingPercent * graphRect.width) / bars.Count;
		if (barSpacingPixels < 1)
		{
			barSpacingPixels = 1;
		}
		float barPercent = 0;
		// With a single bar the interval is half the axis, but the bar is given the full graph
		// width minus the spacing.
		if (bars.Count == 1)
		{
			barPercent = 1;
		}
		else
		{
			barPercent = XAxisLabelInterval / (AxisMax.x - AxisMin.x);
		}
		float barWidth = barPercent * graphRect.width;
		optimalBarWidth = barWidth - barSpacingPixels;
	}

	// Bar error mode.
	private float barErrorValueTransparency = 0.5f;
	/// <summary>
	/// Set/Get the transparancy of the bar when it's error mode is set to true.
	/// </summary>
	public float BarErrorValueTransparency
	{
		get
		{
			return barErrorValueTransparency;
		}
		set
		{
			// The value is clamped because it is used directly as the bar's alpha.
			barErrorValueTransparency = Mathf.Clamp01(value);
		}
	}

	/// <summary>
	/// Renders the bars in the form of GL quads.
	/// </summary>
	protected override void OnGraphPostRender()
	{
		base.OnGraphPostRender();

		if (visible)
		{
			GL.PushMatrix();
			GL.LoadPixelMatrix();

			// Render the bars as simple GL quads.
			GL.Begin(GL.QUADS);
			for (int iBar = 0; iBar < bars.Count; iBar++)
			{
				Bar bar = bars[iBar];

				// Top
				Color color = bar.currentTargetColor;
				if (bar.error)
				{
					// Only alpha is replaced, so an errored bar keeps its gradient hue and is
					// drawn faded.
					color.a = barErrorValueTransparency;
				}
				if (!guiEnabled)
				{
					color *= disabledGUITintColor;
				}
				GL.Color(color);
				GL.Vertex3(graphRect.x + bar.rect.x, graphRect.y + bar.rect.y + bar.rect.height, 0.0f);
				GL.Vertex3(graphRect.x + bar.rect.x + bar.rect.width, graphRect.y + bar.rect.y + bar.rect.height, 0.0f);

				// Bottom
				color = bar.gradientFromColor;
				if (bar.error)
				{
					color.a = barErrorValueTransparency;
				}
				if (!guiEnabled)
				{
					color *= disabledGUITintColor;
				}
				GL.Color(color);
				GL.Vertex3(graphRect.x + bar.rect.x + bar.rect.width, graphRect.y + bar.rect.y, 0.0f);
				GL.Vertex3(graphRect.x + bar.rect.x, graphRect.y + bar.rect.y, 0);
			}
			GL.End();

			GL.PopMatrix();
		}
	} // End func
	protected override void OnGraphGUI()
	{
		// This must run before the base GUI pass so that every frame starts out trying the full
		// labels again.
		for (int iBar = 0; iBar < bars.Count; iBar++)
		{
			bars[iBar].labelUseMode = LabelUseMode.Normal;
		}

		base.OnGraphGUI();

		if (layoutFlags != LayoutFlags.None)
		{
			ProcessLayoutFlags();
		}

		// Labels are reset to Normal above and then shortened one step at a time, Normal to Short
		// to ShortNoValue, relaying out after each step until they stop overlapping. ShortNoValue
		// is the last step and ends the loop even if overlap remains.
		LabelUseMode nextLabelUseMode = LabelUseMode.Normal;
		while (xAxisLabelsOverlap && nextLabelUseMode != LabelUseMode.ShortNoValue)
		{
			if (nextLabelUseMode == LabelUseMode.Normal)
			{
				nextLabelUseMode = LabelUseMode.Short;
			}
			else
			{
				nextLabelUseMode = LabelUseMode.ShortNoValue;
			}
			for (int iBar = 0; iBar < bars.Count; iBar++)
			{
				bars[iBar].labelUseMode = nextLabelUseMode;
			}
			LayoutEntireGraphImmediately();
		}
		base.OnPostGUI();
	}
	public override void ResetAll()
	{
		// Make sure the base ResetAll() doesn't try to Run()!
		Stop();
		reviewMode = false;

		base.ResetAll();

		for (int i = 0; i < bars.Count; i++)
		{
			Bar bar = bars[i];

			bar.value = 0;
			bar.error = false;
			// The top colour is reset to match the bottom, so a zero-height bar has no leftover
			// gradient.
			bar.currentTargetColor = bar.gradientFromColor;
		}

		layoutFlags |= LayoutFlags.Bars;
		LayoutGraphAlongXAxis();
	}
	public override void Stop()
	{
		if (recording)
		{
			// Review mode is set only when an actual recording ends, and the next Run then resets
			// the bars before recording.
			reviewMode = true;
		}
		paused = false;
		recording = false;
	}

	protected bool IsLayoutFlagSet(LayoutFlags flag)
	{
		return ((layoutFlags & flag) == flag);
	}
	protected void ClearLayoutFlag(LayoutFlags flag)
	{
		layoutFlags &= ~flag;
	}
	protected void ProcessLayoutFlags()
	{
		if (IsLayoutFlagSet(LayoutFlags.Bars))
		{
			CalculateOptimalBarWidth();

			LayoutBars();

			ClearLayoutFlag(LayoutFlags.Bars);
		}
	}
	public override bool Run(float xAxisOffset = 0)
	{
		// A new run after reviewing a finished recording starts from empty bars.
		if (!recording && reviewMode)
		{
			ResetAll();
		}

		return base.Run(xAxisOffset);
	}
} // End class
