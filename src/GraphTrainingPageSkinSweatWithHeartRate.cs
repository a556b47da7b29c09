/*
 * Builds a biofeedback training page that shows a grid of line graphs and a color legend, fed
 * either live from the connected client device or from a replayed session. DoInitialize picks a
 * list of graph types from the devices it finds, configures one graph per type and keeps only
 * those that can run. PassUpdate and LayoutPage share the graphs array, legendItems and the
 * needsLayout flag: PassUpdate builds the legend once every graph runs and then requests a layout,
 * which places the legend above a grid of at most two columns. Pause, Resume and Stop reach the
 * graphs only when the base page reports success, Start runs the graphs only in live mode, and
 * Reset and Stop are refused while a session is replayed.
 */
#pragma warning disable 0618
using System;
using System.Linq;
using System.Collections.Generic;
using Math = System.Math;
using UnityEngine;
using TeldeTix;
using SessionPlayback = TeldeTix.SessionPlayback;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using Resources = TeldeTix.Resources;

[PrimaryFeedbackChannel("HRV")]
[FeedbackChannel("Valence", NeedsLoading = false)]
public class GraphTrainingPageSkinSweatWithHeartRate : GraphTrainingPageBase
{
	//	...fields...........................................................................
	private MultiLineGraph[] graphs;
	/// <summary>
	/// Fraction of the content height used as the gap around and between graphs; a 500-pixel-high
	/// area gives a 10-pixel gap.
	/// </summary>
	private const float GraphSpacingPercent = 0.02f;
	/// <summary>
	/// Legend height as a fraction of the inset content height.
	/// </summary>
	private const float LegendHeightPercent = 0.04f;
	/// <summary>
	/// Gap around and between legend items as a fraction of the legend height.
	/// </summary>
	private const float LegendItemSpacingPercent = 0.2f;
	/// <summary>
	/// Legend area in GUI coordinates; a height of 0 means no legend is drawn and no space is
	/// reserved for it in the grid.
	/// </summary>
	private Rect legendRect;
	/// <summary>
	/// Stays null until PassUpdate sees every graph running, then holds one entry per line of the
	/// graph with the most lines.
	/// </summary>
	private LegendItem[] legendItems;
	private TeldeTix.UnityEngine.GUIStyle legendItemTextStyle = new TeldeTix.UnityEngine.GUIStyle();
	private GUIStyle legendItemBulletStyle = new GUIStyle();
	private Texture legendBackground;
	/// <summary>
	/// Set by Reset and by legend creation; PassUpdate clears it and calls LayoutPage on the next
	/// update.
	/// </summary>
	private bool needsLayout;
	/// <summary>
	/// Scale the temperature graph was built with, or null when no temperature graph was added;
	/// NeedsReload compares it with the client's current scale.
	/// </summary>
	private SVClient.TemperatureScale? temperatureScale;
    private readonly SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider;
    private readonly SessionPlayback.ISessionPlaybackControl playbackControl;
    private readonly SVSession session;



    //	...structored subtypes..............................................................
    private struct LegendItem
    {
		/// <summary>
		/// One legend entry: the color and text come from a graph line, and both rects are filled
		/// in by LayoutLegend.
		/// </summary>
		public Rect TextContentRect;
		public Color Color;
		public GUIContent TextContent;
		public Rect BulletRect;
	}



	//	...creation and destruction.........................................................
	public GraphTrainingPageSkinSweatWithHeartRate() { DoInitialize(); }
    /// <summary>
    /// Review-mode constructor: the data provider is wrapped with the session before any graph is
    /// built from it, and a non-null provider switches every other method into review behavior.
    /// </summary>
    public GraphTrainingPageSkinSweatWithHeartRate(SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider, SessionPlayback.ISessionPlaybackControl playbackControl, SVSession session) : base(true)
    {
        this.playbackDataProvider = GraphTrainingPioneerPage.ExtendSessionPlaybackDataProvider(playbackDataProvider, session);
        this.playbackControl = playbackControl;
        this.session = session;
        DoInitialize();
    }
    private void DoInitialize()
	{
		MultiUserGraphConfig.Type[] keys = null;

        // A GP8 device in the recorded session only affects the BVP Y-axis range below.
        var useSessionSensors = session != null && session.DeviceExists("GP8");
        var useClientSensors = false;
        // Key choice needs a connected client, and the checks run in priority order: a GP8 device
        // or a Temp feedback class wins over IFEEL, Iom2 and HMD.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			useClientSensors = SVClient.instance.DeviceExists("GP8");

			if (useClientSensors || SVClient.instance.FeedbackClassAvailable("Temp"))
			{
				// The temperature graph type follows the client's current scale, which is why
				// temperatureScale is recorded and NeedsReload can detect a later change.
				keys = new[]
				{
					MultiUserGraphConfig.Type.SmoothnessSecondary,
					MultiUserGraphConfig.Type.SCLSecondary,
					MultiUserGraphConfig.Type.RawSmoothnessSecondary,
					SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius ?
						MultiUserGraphConfig.Type.TemperatureCelsiusSecondary : MultiUserGraphConfig.Type.TemperatureFahrenheitSecondary,
					MultiUserGraphConfig.Type.HeartRateSecondary,
					MultiUserGraphConfig.Type.AverageHeartRateSecondary,
				};
			}
			else if (SVClient.instance.DeviceExists("IFEEL"))
			{
				// IFEEL is the only list with an SpO2 graph; Iom2 drops SpO2, and HMD also drops
				// BVP amplitude.
				keys = new[]
				{
					MultiUserGraphConfig.Type.HeartRateSecondary,
					MultiUserGraphConfig.Type.AverageHeartRateSecondary,
					MultiUserGraphConfig.Type.RawSmoothnessSecondary,
					MultiUserGraphConfig.Type.SmoothnessSecondary,
					MultiUserGraphConfig.Type.ValenceSecondary,
					MultiUserGraphConfig.Type.BVPAmplitudeSecondary,
					MultiUserGraphConfig.Type.SpO2Secondary,
					MultiUserGraphConfig.Type.BVPSecondary
				};
			}
			else if (SVClient.instance.DeviceExists("Iom2"))
			{
				keys = new[]
				{
					MultiUserGraphConfig.Type.HeartRateSecondary,
					MultiUserGraphConfig.Type.AverageHeartRateSecondary,
					MultiUserGraphConfig.Type.RawSmoothnessSecondary,
					MultiUserGraphConfig.Type.SmoothnessSecondary,
					MultiUserGraphConfig.Type.ValenceSecondary,
					MultiUserGraphConfig.Type.BVPAmplitudeSecondary,
					MultiUserGraphConfig.Type.BVPSecondary
				};
			}
			else if (SVClient.instance.DeviceExists("HMD"))
			{
				keys = new[]
				{
					MultiUserGraphConfig.Type.HeartRateSecondary,
					MultiUserGraphConfig.Type.AverageHeartRateSecondary,
					MultiUserGraphConfig.Type.RawSmoothnessSecondary,
					MultiUserGraphConfig.Type.SmoothnessSecondary,
					MultiUserGraphConfig.Type.ValenceSecondary,
					MultiUserGraphConfig.Type.BVPSecondary
				};
			}
		}

        // Remembers whether a device-specific list was chosen, because only the fallback list is
        // filtered for review below.
        var hasClientKeys = keys != null;
        // When no list was chosen (no connection, or none of the devices above), the fallback list
        // is used and avail is narrowed to the live sensor types the client reports.
        AvailableLiveSensorTypes avail = AvailableLiveSensorTypes.All;
        if (keys == null)
		{
			//using different sensors (HRV only for now)
			avail = AvailableLiveSensorTypes.Collect(SVClient.instance);
			keys = new[]
			{
				MultiUserGraphConfig.Type.SCLSecondary,
				MultiUserGraphConfig.Type.SCLStabilitySecondary,
				MultiUserGraphConfig.Type.ValenceSecondary,
				MultiUserGraphConfig.Type.BVPAmplitudeSecondary,
				MultiUserGraphConfig.Type.HeartRateSecondary,
				MultiUserGraphConfig.Type.AverageHeartRateSecondary,
				MultiUserGraphConfig.Type.RawSmoothnessSecondary,
				MultiUserGraphConfig.Type.SmoothnessSecondary
			};
		}

		var graphList = new List<MultiLineGraph>();
        var addedTemperatureGraph = false;
		foreach (var key in keys)
		{
            // Review mode reads settings for the session's data; live mode reads them for the
            // client's generic device.
            var graphSettings = playbackDataProvider != null ? MultiUserGraphConfig.Get(key, playbackDataProvider, session).Value :
                MultiUserGraphConfig.Get(key, SVClient.instance.GenericDevice).Value;

            // Lines whose sensors are not in avail are removed, and a graph left with no lines is
            // skipped entirely, so graphs may end up shorter than keys.
            if (!hasClientKeys && playbackDataProvider != null)
            {
                //session review -> filter out lines for sensors not available for review
                MultiLineGraph.RemoveGraphLinesNotAllowedForReview(ref graphSettings, playbackDataProvider, avail);
                if (graphSettings.Lines.Length == 0) continue;
            }

            graphSettings.LineCurrentValueTextBarFlags = MultiLineGraph.LineConfig.CurrentValueTextBarFlag.All;
			graphSettings.AllowComments = true;
            graphSettings.AutoAddsPauseMarkers = true;
            MultiLineGraph graph;
			// The BVP waveform graph overrides the defaults just set: only the value background, a
			// 180-unit X axis with no minimum range, and no markers on any line.
			if (key == MultiUserGraphConfig.Type.BVPSecondary)
			{
				graphSettings.LineCurrentValueTextBarFlags = MultiLineGraph.LineConfig.CurrentValueTextBarFlag.ShowBackground;
				graphSettings.XAxisLength = 180;
				graphSettings.XAxisMinRange = null;

				for (var i = 0; i < graphSettings.Lines.Length; ++i)
				{
					graphSettings.Lines[i].Markers = LineGraphTraining.GraphLine.Markers.NotAllowed;
				}
			}

			// The fixed range applies only when a GP8 device is present in the live client or in
			// the session.
			if ((useClientSensors || useSessionSensors) && key == MultiUserGraphConfig.Type.BVPSecondary)
			{
				// In case of oximeter we have different data range, normalize it to [-100;100]
				graphSettings.YAxisRange = new TeldeTix.Math.Range(-100, 100);
			}

			// Only live GP8 sensors get the auto-range toggle and Y-axis controls; every graph
			// auto-adjusts its Y range either way.
			if (useClientSensors)
			{
				graphSettings.HasToggleAutoRangeButton = true;
				graphSettings.AutoAdjustsYAxisRange = true;
				graphSettings.HasYAxisControls = true;
			}
			else
			{
				graphSettings.HasToggleAutoRangeButton = false;
				graphSettings.AutoAdjustsYAxisRange = true;
				graphSettings.HasYAxisControls = false;
			}

            graph = playbackDataProvider != null ? MultiLineGraph.Create(playbackDataProvider, playbackControl, graphSettings) : MultiLineGraph.Create(SVClient.instance.GenericDevice, graphSettings);
			// A graph that cannot run is destroyed at once and is neither listed nor counted as
			// the temperature graph.
			if (graph.CanRun)
				graphList.Add(graph);
			else
			{
				UnityEngine.Object.Destroy(graph.gameObject);
				graph = null;
			}
			if (graph != null)
            {
                if (key == MultiUserGraphConfig.Type.TemperatureCelsiusSecondary || key == MultiUserGraphConfig.Type.TemperatureFahrenheitSecondary)
                {
                    addedTemperatureGraph = true;
                }
            }
		}

        // The scale is recorded only when a temperature graph actually made it into the list; null
        // keeps NeedsReload false.
        temperatureScale = addedTemperatureGraph ? (SVClient.TemperatureScale?)SVClient.instance.CurrentTemperatureScale : null;

        graphs = graphList.ToArray();

		// Legend text uses a size-16 default font and may overflow its rect, which LayoutLegend
		// sizes to the measured text.
		legendItemTextStyle.font = Calc.DefaultFontProvider.GetFont(16);
		legendItemTextStyle.clipping = TextClipping.Overflow;
		legendItemTextStyle.alignment = TextAnchor.MiddleLeft;

		// The legend background matches the client's graph color scheme, with the high-contrast
		// texture for any scheme other than Standard.
		legendBackground = SVClient.instance.GraphColorScheme == GraphColorSchemes.SchemeType.Standard
			? Resources.Load<Texture>("gui/ColorSchemes/Standard/single_number_bg")
			: Resources.Load<Texture>("gui/ColorSchemes/HighContrast/single_number_bg");
		// A white texture lets DrawLegend tint each bullet through GUI.backgroundColor.
		legendItemBulletStyle.normal.background = Resources.Load<Texture2D>("gui/white");
	}



	//	...eveny handler....................................................................
	protected override void OnInitialize()
	{
        //make sure that graphs are scrolled to start
        if (playbackDataProvider != null)
        {
            // Start then Pause leaves a replayed session paused at time 0; in review mode Start
            // does not run the graphs.
            Start(0);
            Pause();
        }
    }



    //	...layouting........................................................................
    protected override void LayoutPage()
    {
        // contentRect is inset for this layout only and restored on both exits, so repeated
        // layouts don't shrink it.
        var prevContentRect = contentRect;
		var spacing = GraphSpacingPercent * contentRect.height;
		contentRect.x += spacing;
		contentRect.y += spacing;
		contentRect.width -= 2 * spacing;
		contentRect.height -= 2 * spacing;

		// Runs on the inset rect and must come first so legendRect.height is known when the grid
		// height is computed.
		LayoutLegend();

		var nonLegendContentHeight = contentRect.height;
		// A visible legend takes its own height plus one gap away from the grid.
		if (legendRect.height > 0)
			nonLegendContentHeight -= legendRect.height + spacing;

		// At most two columns. If graphs is empty, columnCount is 0 and there is nothing to lay out.
		var columnCount = Math.Min(2, graphs.Length);
		if (columnCount == 0)
		{
			contentRect = prevContentRect;
			return;
		}
		// rowCount is the ceiling of graphs divided by columns; 5 graphs give 2 columns and 3
		// rows.
		var rowCount = graphs.Length/columnCount;
		if ((graphs.Length%columnCount) != 0)
			++rowCount;

		var rect = new Rect(contentRect);
		// Cells share the space left after the gaps; with 500 pixels, 3 rows and a 10-pixel gap
		// each cell is (500 - 20) / 3 = 160 high.
		rect.height = (nonLegendContentHeight - (rowCount-1)*spacing) / rowCount;
		rect.width = (contentRect.width - (columnCount-1)*spacing) / columnCount;

		// The first cell sits at the top of the grid area in contentRect's bottom-origin space,
		// and each finished row steps down by one cell and one gap.
		rect.y = contentRect.y + nonLegendContentHeight - rect.height;
		var colIndex = 0;
		var rowIndex = 0;
		for (var i=0; i<graphs.Length; ++i)
		{
			graphs[i].Layout(rect);
			++colIndex;
			if (colIndex == columnCount)
			{
				colIndex = 0;
				rect.x = contentRect.x;
				rect.y -= rect.height + spacing;
				++rowIndex;
				// On entering the last row the remaining graphs split the full width: with 5
				// graphs the row starts after i = 3, one graph remains and it spans the whole
				// width; with an even count the width is unchanged.
				if (rowIndex == rowCount - 1)
				{
					rect.width = (contentRect.width - (graphs.Length - i - 1 - 1) * spacing) / (graphs.Length - i - 1);
				}
			}
			else
			{
				rect.x += rect.width + spacing;
			}
		}

		contentRect = prevContentRect;
    }



    //	...rendering........................................................................
    protected override void PassOnGUIPage()
    {
		DrawLegend();
    }
    public override bool Start(float startTime = 0)
	{
        var result = base.Start(startTime);
        // Graphs are run here only in live mode; review-mode graphs were created with the playback
        // control and are not run by the page.
        if (result && playbackDataProvider == null) {
            for (var i = 0; i < graphs.Length; ++i)
                graphs[i].Run(startTime);
        }
		return result;
	}
	public override void Reset()
	{
        // Reset is refused while replaying a session, before the base page or any graph is
        // touched.
        if (playbackDataProvider != null)
        {
            Debug.LogError("Reset method not supported in session review mode");
            return;
        }
		base.Reset();

        for (var i = 0; i < graphs.Length; ++i)
			graphs[i].ResetAll();
		// Forces a fresh layout on the next PassUpdate after the graphs are cleared.
		needsLayout = true;
	}
	public override bool Stop()
	{
        if (playbackDataProvider != null)
        {
            // Stop is refused while replaying and returns false.
            Debug.LogError("Stop method not supported in session review mode");
            return false;
        }
        bool result = base.Stop();
		if (result)
		{
			for (var i=0; i<graphs.Length; ++i)
				graphs[i].Stop();
		}
		return result;
	}
	public override bool Pause()
	{
		// Graphs pause only when the base page accepted the change.
		bool result = base.Pause();
		if (result)
		{
			for (var i = 0; i < graphs.Length; ++i)
				graphs[i].Pause();
		}
		return result;
	}
	public override bool Resume()
	{
		// Graphs resume only when the base page accepted the change.
		bool result = base.Resume();
		if (result)
		{
			for (var i = 0; i < graphs.Length; ++i)
				graphs[i].Resume();
		}
		return result;
	}
	public override void AddComment(string commentText)
	{
		// The comment is added to every graph.
		for (var i = 0; i < graphs.Length; ++i)
			graphs[i].AddComment(commentText);
	}
	public override void PassOnPostRenderPage() {}
	public override void Destroy()
	{
		base.Destroy();
		// Each graph's GameObject is destroyed together with the page.
		for (var i=0; i<graphs.Length; ++i)
			UnityEngine.Object.Destroy(graphs[i].gameObject);
	}
	public override bool Enabled
	{
		set
		{
			// GUIEnabled is pushed to the graphs only on an actual change.
			if (base.Enabled != value)
			{
				for (var i=0; i<graphs.Length; ++i)
					graphs[i].GUIEnabled = value;
			}
			base.Enabled = value;
		}
	}



	//	...legend...........................................................................
	private void DrawLegend()
	{
        // No legend is drawn before it is built, for fewer than two lines, or while stopped after
        // a reset; LayoutLegend uses the same test so the two stay in step.
        if (legendItems == null || legendItems.Length < 2 || (!isRunning && WasReset))
			return;

		GUI.DrawTexture(legendRect, legendBackground);

		var prevGUIColor = GUI.backgroundColor;

		for (var i=0; i<legendItems.Length; ++i)
		{
			// The bullet is tinted only for its Box call, and the color is restored so the label
			// and later GUI code are unaffected.
			GUI.backgroundColor = legendItems[i].Color;
			GUI.Box(legendItems[i].BulletRect, string.Empty, legendItemBulletStyle);
			GUI.backgroundColor = prevGUIColor;

			legendItemTextStyle.normal.textColor = legendItems[i].Color;
			GUI.Label(legendItems[i].TextContentRect, legendItems[i].TextContent, legendItemTextStyle.Internal);
		}

		GUI.backgroundColor = prevGUIColor;
	}
	private void LayoutLegend()
	{
		// Zeroing the height first means a hidden legend reserves no space in LayoutPage.
		legendRect.height = 0f;
        if (legendItems == null || legendItems.Length < 2 || (!isRunning && WasReset))
            return;

		legendRect.x = contentRect.x;
		legendRect.height = contentRect.height*LegendHeightPercent;
		// contentRect is bottom-origin, so Screen.height minus its top edge gives the GUI-space y,
		// putting the legend at the top of the content area.
		legendRect.y = Screen.height - (contentRect.y + contentRect.height);

		// With a 500-pixel content height the legend is 20 high, the spacing 4 and the item row
		// 12.
		var spacing = legendRect.height * LegendItemSpacingPercent;
        var layoutRect = legendRect;
		layoutRect.x += spacing;
		layoutRect.y += spacing;
		layoutRect.height -= spacing*2;

		for (var i=0; i<legendItems.Length; ++i)
		{
			var legendItem = legendItems[i];
			var textSize = legendItemTextStyle.CalcSize(legendItem.TextContent);

			// Bullets are squares half as tall as the text, centered vertically in the row, with a
			// fixed 4-pixel gap before the text.
			legendItem.BulletRect.width = textSize.y/2;
			legendItem.BulletRect.height = legendItem.BulletRect.width;
			legendItem.BulletRect.x = layoutRect.x;
			legendItem.BulletRect.y = layoutRect.y + layoutRect.height/2 - legendItem.BulletRect.height/2;

			layoutRect.x += legendItem.BulletRect.width + 4;

			legendItem.TextContentRect = layoutRect;
			legendItem.TextContentRect.width = textSize.x;

			layoutRect.x += spacing + legendItem.TextContentRect.width;

			// LegendItem is a struct, so the edited copy must be written back into the array.
			legendItems[i] = legendItem;
		}

		// The legend is only as wide as its items plus their trailing spacing.
		legendRect.width = layoutRect.x - legendRect.x;
    }
	//	...notifications....................................................................
	public override void PassUpdate()
	{
		// A pending layout runs before anything else in the update.
		if (needsLayout)
		{
			needsLayout = false;
			LayoutPage();
		}

		// The legend is built once: the loop stops at the first graph that is not running, and on
		// equal LineCount the earliest graph is kept; with no graphs allRunning stays false and no
		// legend is built.
		if (legendItems == null)
		{
			//here we want to find a graph with max number of lines...

			bool allRunning = false;
			int maxLines = 0;
			MultiLineGraph graphWithMaxLines = null;

			for (int graphIdx=0; graphIdx < graphs.Length; ++graphIdx)
			{
				allRunning = graphs [graphIdx].IsRunning;
				if (!allRunning)
					break;
				else if (graphs [graphIdx].LineCount > maxLines)
				{
					maxLines = graphs [graphIdx].LineCount;
					graphWithMaxLines = graphs [graphIdx];
				}
			}

			if (allRunning)
			{
				legendItems = new LegendItem[graphWithMaxLines.LineCount];
				for (int lineIdx=0; lineIdx<graphWithMaxLines.LineCount; ++lineIdx)
				{
					MultiLineGraph.LineConfig lineConfig = graphWithMaxLines.GetLine(lineIdx);
					var item = new LegendItem
					{
						Color = lineConfig.NormalColor,
						TextContent = new GUIContent(lineConfig.LegendText),
					};
					legendItems[lineIdx] = item;
				}
				// The new items have no rects yet, so the next PassUpdate lays out the page and
				// the legend.
				needsLayout = true;
			}
		}
	}
	public override bool NeedsReload
	{
		get
		{
			// True only when a temperature graph was built and the client's scale has changed
			// since.
			return temperatureScale.HasValue && temperatureScale.Value != SVClient.instance.CurrentTemperatureScale;
		}
	}
}
