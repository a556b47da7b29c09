/*
 * Lays out and draws a vertical stack of line graphs for one recorded session, one per requested
 * measurement type, optionally topped by a heart-rate spectral bar graph; each item has a title, a
 * legend and an optional per-segment statistics table. Init must run first, after Session and
 * GraphTitleStyle are set: it hosts every graph component on one camera-bearing GameObject,
 * subscribes to their artifact and marker events and builds the tables. Layout (through DoLayout)
 * computes every rectangle and height, and PassOnGUI then draws them. Part ids give the bar graph
 * 0 when it exists and shift the plot graphs up by one. Artifact and marker edits are kept in
 * shared lists that are pushed to every plot graph and sent to the client by SaveSessionChanges.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TeldeTix;
using TeldeTix.UnityEngine;
using TeldeTix.Collections;

using Object = UnityEngine.Object;
using GUIStyle = UnityEngine.GUIStyle;

namespace TeldeTix
{
	public class DetailedSingleSessionLineGraphs : DetailedSingleSessionView, IDetailedSingleSessionViewLineGraphs
	{
		/// <summary>
		/// Starting font size passed to Calc.CalcSize when fitting the "no data" status text.
		/// </summary>
		int graphTitleFontSize = 14;
		/// <summary>
		/// When non-null, this scheme supplies the second-user line colour in DoLayout; the
		/// client's scheme is read only when this is null.
		/// </summary>
		GraphColorSchemes.SchemeType? fixedColorScheme = GraphColorSchemes.SchemeType.HighContrast;

		SVSession session;
		GUIStyle graphBGStyle;
		TeldeTix.UnityEngine.GUIStyle graphTitleStyle;
		TeldeTix.UnityEngine.GUIStyle graphLegendStyle;
		/// <summary>
		/// Vertical gap between stacked items, as a fraction of window height; used only when
		/// Layout gets no dpi.
		/// </summary>
		float graphMarginsYPercent;
		/// <summary>
		/// Vertical gap between stacked items in millimetres; used only when Layout gets a dpi.
		/// </summary>
		int graphMarginsYMillis;
		/// <summary>
		/// Fraction of the window width each graph takes; the space left of the graph holds its
		/// title and legend.
		/// </summary>
		float graphRectXPercent;
		/// <summary>
		/// Right margin as a fraction of window width; a graph's right edge sits at windowSize.x *
		/// (1 - GraphMarginRight).
		/// </summary>
		float graphMarginRight;

		/// <summary>
		/// Per-graph state. Because this is a struct, fields must be written through plotGraph[i];
		/// a copy taken in a foreach would not write back.
		/// </summary>
		struct PlotGraphComponent
		{
			public PlotGraph impl;
			public bool visible;
			public bool needsLayout;
			public bool statTableNeedsLayout;
		}
		/// <summary>
		/// Replaced by measurementTypes.Length in Init; all per-graph arrays below are sized to it
		/// and indexed in step with measurementTypes.
		/// </summary>
		int graphNum = 4;
		Rect[] graphRects;
		Rect[] graphTitleRect;
		Rect[] graphStatsRect;
		/// <summary>
		/// Message drawn over an empty graph; a status rect of height 0 means no message is drawn.
		/// </summary>
		string[] graphStatus;
		Rect[] graphStatusRect;
		TeldeTix.UnityEngine.GUIStyle[] graphStatusStyle;
		PlotGraphComponent[] plotGraph;

		SpectralBarGraph hrFFTBarGraph;
		Rect hrFFTBarGraphRect;
		Rect hrFFTStatsRect;
		Rect hrFFTBarGraphTitleRect;
		TeldeTix.UnityEngine.GUIStyle hrFFTBarGraphStatusStyle;
		Rect hrFFTBarGraphStatusRect;
		string hrFFTBarGraphStatus;
		static readonly string hrFFTBarGraphTitle = "Heart Rate Analysis";
		/// <summary>
		/// Multi-line text built once by CreateHRFFTGraphLegend and drawn in hrFFTStatsRect.
		/// </summary>
		string hrFFTBarGraphLegend = "";
		bool hrFFTBarGraphVisible;
		bool hrFFTBarGraphNeedsLayout;
		bool hrFFTSubSessionTrendsTableNeedsLayout;
		/// <summary>
		/// Stays null unless the bar graph exists and the session has at least one segment.
		/// </summary>
		CellGridView hrFFTSubSessionTrendsTable;
		/// <summary>
		/// One table per plot graph; an entry is null when no segment had a value for that graph's
		/// measurement type.
		/// </summary>
		CellGridView[] subSessionStatTables;

		/// <summary>
		/// Host for the camera and every graph component; destroying it in Cleanup removes them
		/// all.
		/// </summary>
		GameObject go;

		/// <summary>
		/// Gap between a graph and its statistics table: a window-height fraction on screen,
		/// millimetres when a dpi is given (0 mm means no gap).
		/// </summary>
		const float statTableMarginYPercent = 0.020f;
		const int statTableMarginYMillis = 0;

		PlotGraph.MeasurementsType[] measurementTypes;
		SessionStats sessionStats;
        public SVSession Session { get { return session; } set { session = value; NeedLayout = true; } }
		public GUIStyle GraphBGStyle { get { return graphBGStyle; } set { graphBGStyle = value; NeedLayout = true; } }
		public TeldeTix.UnityEngine.GUIStyle GraphTitleStyle { get { return graphTitleStyle; } set { graphTitleStyle = value; NeedLayout = true; } }
		public TeldeTix.UnityEngine.GUIStyle GraphLegendStyle { get { return graphLegendStyle; } set { graphLegendStyle = value; NeedLayout = true; } }
		public int GraphTitleFontSize { get { return graphTitleFontSize; } set { graphTitleFontSize = value; NeedLayout = true; } }
		public GraphColorSchemes.SchemeType? FixedColorScheme { get { return fixedColorScheme; } set { fixedColorScheme = value; NeedLayout = true; } }
		public float GraphMarginsYPercent { get { return graphMarginsYPercent; } set { graphMarginsYPercent = value; NeedLayout = true; } }
		public int GraphMarginsYMillis { get { return graphMarginsYMillis; } set { graphMarginsYMillis = value; NeedLayout = true; } }
		public float GraphRectXPercent { get { return graphRectXPercent; } set { graphRectXPercent = value; NeedLayout = true; } }
		public float GraphMarginRight { get { return graphMarginRight; } set { graphMarginRight = value; NeedLayout = true; } }

		/// <summary>
		/// Set by the property setters, Init, SetShownParts and IsEditMode, and cleared only by
		/// Layout; the caller is expected to check it and call Layout.
		/// </summary>
		public bool NeedLayout { get; private set; }

		public void Init(SessionStats sessionStats, SessionSegments subSessions, PlotGraph.MeasurementsType[] measurementTypes, params PlotGraph.UserNumber[] users)
		{
			this.measurementTypes = measurementTypes;
			this.sessionStats = sessionStats;
			graphNum = measurementTypes.Length;
			graphRects = new Rect[graphNum];
			graphTitleRect = new Rect[graphNum];
			graphStatsRect = new Rect[graphNum];
			plotGraph = new PlotGraphComponent[graphNum];
			// The camera's clear flags are set to Nothing so it does not clear what has already
			// been drawn.
			go = new GameObject("ECGGraph");
			go.AddComponent<Camera>();
			go.GetComponent<Camera>().clearFlags = CameraClearFlags.Nothing;
			for (int i = 0; i < graphNum; i++)
			{
				// Every plot graph is a component on the same object and shares the ignore list
				// and wanted users; its change events feed SetDataArtifacts and SetSessionMarkers,
				// so an edit in one graph reaches all.
				plotGraph[i].impl = go.AddComponent<PlotGraph>();
				plotGraph[i].impl.CommentsToIgnore = commentsToIgnore;
				plotGraph[i].impl.SetWantedUsers(users);
				plotGraph[i].visible = true;
				plotGraph[i].needsLayout = true;
				plotGraph[i].impl.OnArtifactsChanged += SetDataArtifacts;
				plotGraph[i].impl.OnMarkersChanged += SetSessionMarkers;
			}
			// Seeds the shared artifact and marker lists from the session, so Session must be
			// assigned before Init.
			SetDataArtifacts(session.ArtifactSections);
			SetSessionMarkers(session.GetMarkers());

			// The heart-rate bar graph is built only when a client instance exists, reports
			// IsPioneerVersion, and the stats carry spectrum bars.
			if (SVClient.instance != null && SVClient.instance.IsPioneerVersion && sessionStats.SpectrumBars != null)
			{
				hrFFTBarGraph = go.AddComponent<SpectralBarGraph>();
				hrFFTBarGraph.SpectrumBars = sessionStats.SpectrumBars;
				hrFFTBarGraph.AxisXUnits = "Hz";
				hrFFTBarGraph.AxisYUnits = "s2/Hz";
				hrFFTBarGraph.init();
				hrFFTBarGraphVisible = true;
				hrFFTBarGraphNeedsLayout = true;
				CreateHRFFTGraphLegend(sessionStats.SpectralTrends, subSessions);
				FillHRFFTSubSessionTrendsTable(subSessions);
			}

			graphStatusRect = new Rect[graphNum];
			graphStatus = new string[graphNum];
			graphStatusStyle = new TeldeTix.UnityEngine.GUIStyle[graphNum];
			for (int i = 0; i < graphStatusStyle.Length; ++i)
			{
				// Status styles copy the title style as it is now, without wrapping and centred;
				// the font is copied again in LayoutPlotGraphStatus.
				graphStatusStyle[i] = new TeldeTix.UnityEngine.GUIStyle(GraphTitleStyle);
				graphStatusStyle[i].wordWrap = false;
				graphStatusStyle[i].alignment = TextAnchor.MiddleCenter;
			}

			if (hrFFTBarGraph != null)
			{
				hrFFTBarGraphStatusStyle = new TeldeTix.UnityEngine.GUIStyle(GraphTitleStyle);
				hrFFTBarGraphStatusStyle.wordWrap = false;
				hrFFTBarGraphStatusStyle.alignment = TextAnchor.MiddleCenter;
			}

			// Runs after the plotGraph array is filled because it sets statTableNeedsLayout on its
			// entries.
			CreateSubSessionStatsTable(subSessions);
			NeedLayout = true;
		}

		public void Cleanup()
		{
			if (go != null)
			{
				Object.Destroy(go);
			}
		}

		/// <summary>
		/// Forces a full layout of every graph and, outside edit mode, of each existing table, then
		/// stores the print settings so later DoLayout calls from SetShownParts reuse them.
		/// </summary>
		public Vector2 Layout(Vector2 windowSize, bool expandScrollableContent, bool printJobInProgress, int? dpi = null)
		{
			for (int i = 0; i < graphNum; ++i)
			{
				plotGraph[i].needsLayout = true;
				plotGraph[i].statTableNeedsLayout = !isEditMode && subSessionStatTables != null && subSessionStatTables[i] != null;
			}
			if (!isEditMode && hrFFTBarGraph != null)
			{
				hrFFTBarGraphNeedsLayout = true;
				hrFFTSubSessionTrendsTableNeedsLayout = hrFFTSubSessionTrendsTable != null;
			}
			this.expandScrollableContent = expandScrollableContent;
			this.dpi = dpi;
			NeedLayout = false;
			return DoLayout(windowSize);
		}

		/// <summary>
		/// Width and x come from window width: a 1000-wide window with GraphRectXPercent 0.7 and
		/// GraphMarginRight 0.05 gives size 700 and xOffset 950 - 700 = 250, so the graph spans
		/// 250..950.
		/// </summary>
		private Vector2 DoLayout(Vector2 windowSize)
		{
			var size = windowSize.x * GraphRectXPercent;
			var xOffset = windowSize.x * (1f - GraphMarginRight) - size;
			float graphMarginsY, statTableMarginY;
			float maxPadding = float.MaxValue;
			// Print path: 300 dpi gives 300 / 25.4 ≈ 11.81 dots per mm, so a 5 mm margin floors to
			// 59 dots; without a dpi, maxPadding stays unlimited and MakeInsetRect keeps its plain
			// inset.
			if (dpi.HasValue)
			{
				float dotsPerMm = (float)dpi.Value / 25.4f;
				graphMarginsY = Mathf.Floor(dotsPerMm * GraphMarginsYMillis);
				statTableMarginY = Mathf.Floor(dotsPerMm * statTableMarginYMillis);
				maxPadding = Mathf.Floor(dotsPerMm * MaxPaddingMillis);
			}
			else
			{
				graphMarginsY = windowSize.y * GraphMarginsYPercent;
				statTableMarginY = windowSize.y * statTableMarginYPercent;
			}

			float height;
			// Scroll mode starts each graph at the widest aspect ratio, measures the whole stack,
			// counts the items whose bottom still fits the window, and gives them the leftover
			// height.
			if (expandScrollableContent)
			{
				height = size / (float)GraphMaxAspectRatio;
				float layoutHeight = 0;
				float heightWithOnlyTopContentFullyVisible = 0;
				int numShownAssets = 0;
				if (!isEditMode && hrFFTBarGraph != null && hrFFTBarGraphVisible)
				{
					layoutHeight += height;
					if (hrFFTSubSessionTrendsTable != null)
					{
						layoutHeight += statTableMarginY;
						// Cleared because the frame set here at final width and unbounded height
						// is the one kept; the placement pass then only moves the table unless the
						// height changed.
						hrFFTSubSessionTrendsTableNeedsLayout = false;
						Rect graphRect = new Rect(0, 0, size, height);
						Rect availableRect = MakeInsetRect(graphRect, maxPadding);
						Rect tableFrame = availableRect;
						tableFrame.height = float.MaxValue;
						hrFFTSubSessionTrendsTable.Frame = tableFrame;
						// Adds the table's natural height plus the graph's top and bottom inset;
						// the graph rect starts at y 0, so availableRect.y is the top inset.
						layoutHeight += hrFFTSubSessionTrendsTable.Bounds.height + availableRect.y + height - availableRect.yMax;
					}
					if (layoutHeight <= windowSize.y)
					{
						++numShownAssets;
						heightWithOnlyTopContentFullyVisible = layoutHeight;
					}
					layoutHeight += graphMarginsY;
				}
				for (int i = 0; i < graphNum; ++i)
				{
					if (plotGraph[i].visible)
					{
						layoutHeight += height;
						if (!isEditMode && subSessionStatTables != null && subSessionStatTables[i] != null)
						{
							layoutHeight += statTableMarginY;
							plotGraph[i].statTableNeedsLayout = false;
							Rect graphRect = new Rect(0, 0, size, height);
							Rect availableRect = MakeInsetRect(graphRect, maxPadding);
							Rect tableFrame = availableRect;
							tableFrame.height = float.MaxValue;
							subSessionStatTables[i].Frame = tableFrame;
							layoutHeight += subSessionStatTables[i].Bounds.height + availableRect.y + height - availableRect.yMax;
						}
						if (layoutHeight <= windowSize.y)
						{
							++numShownAssets;
							heightWithOnlyTopContentFullyVisible = layoutHeight;
						}
						layoutHeight += graphMarginsY;
					}
				}
				// Drops the margin added after the last item.
				if (layoutHeight > 0)
				{
					layoutHeight -= graphMarginsY;
				}
				// Example: window 500 high, two visible graphs of 200 and margin 10 give tops at
				// 200 and 410, both fitting; extra 90 adds 45 each, to 245, below the cap 700 /
				// 2.5 = 280.
				if (numShownAssets > 0)
				{
					var extraHeight = windowSize.y - heightWithOnlyTopContentFullyVisible;
					if (extraHeight > 0)
					{
						height += extraHeight / numShownAssets;

						var maxHeight = size / GraphMinAspectRatio;
						if (height > maxHeight)
						{
							height = maxHeight;
						}
					}
				}
			}
			else
			{
				// Fixed mode fits two graphs per window: an 800-high window with margin 20 gives
				// 390, capped at a third of the width (333.3 for 1000 wide), floored to 333 below.
				height = (windowSize.y - graphMarginsY) / 2;

				var maxHeight = windowSize.x / 3;
				if (height > maxHeight)
				{
					height = maxHeight;
				}
			}
			height = Mathf.Floor(height);

			// A new height invalidates every visible graph frame and table, so they are all
			// re-flagged for a full layout.
			if (actualGraphHeight != height)
			{
				actualGraphHeight = height;
				for (int i = 0; i < graphNum; ++i)
				{
					if (plotGraph[i].visible)
					{
						plotGraph[i].needsLayout = true;
						plotGraph[i].statTableNeedsLayout = !isEditMode && subSessionStatTables != null && subSessionStatTables[i] != null;
					}
				}
				if (!isEditMode && hrFFTBarGraph != null && hrFFTBarGraphVisible)
				{
					hrFFTBarGraphNeedsLayout = true;
					hrFFTSubSessionTrendsTableNeedsLayout = hrFFTSubSessionTrendsTable != null;
				}
			}

			// Some EMG types are drawn with a companion line in the same graph: absolute with RMS,
			// channel-2 absolute with absolute, raw with raw channel 2.
			for (int i = 0; i < graphNum; i++)
			{
				if (plotGraph[i].visible && plotGraph[i].needsLayout)
				{
					if (measurementTypes[i] == PlotGraph.MeasurementsType.EMGAbsolute)
					{
						plotGraph[i].impl.SetMeasurementTypes(new PlotGraph.MeasurementsType[] { measurementTypes[i], PlotGraph.MeasurementsType.EMGRMS });
					}
					else if (measurementTypes[i] == PlotGraph.MeasurementsType.EMGAbsoluteChannel2)
					{
						plotGraph[i].impl.SetMeasurementTypes(new PlotGraph.MeasurementsType[] { measurementTypes[i], PlotGraph.MeasurementsType.EMGAbsolute});
					}
					else if (measurementTypes[i] == PlotGraph.MeasurementsType.EMGRaw)
					{
						plotGraph[i].impl.SetMeasurementTypes(new PlotGraph.MeasurementsType[] { measurementTypes[i], PlotGraph.MeasurementsType.EMGRawChannel2});
					}
					else
					{
						plotGraph[i].impl.SetMeasurementTypes(measurementTypes[i]);
					}
					plotGraph[i].impl.typeAxisX = PlotGraph.AxisXLabelType.AutoTimeStamps;
				}
			}
			// Running top edge, in content coordinates, of the next item in the stack.
			float graphRectY = 0;

			if (!isEditMode && hrFFTBarGraph != null && hrFFTBarGraphVisible)
			{
				hrFFTBarGraphRect = new Rect(0, 0, size, height);
				hrFFTBarGraphRect.x = xOffset;
				var availableRect = MakeInsetRect(hrFFTBarGraphRect, maxPadding);
				bool oneShotLayoutPending = false;
				if (hrFFTBarGraphNeedsLayout)
				{
					hrFFTBarGraph.mainRect = availableRect;
					// A false return means the bar graph has not finished its layout, so its
					// status layout is deferred to OneShotEvents.Layout.
					oneShotLayoutPending = !hrFFTBarGraph.layout();
				}
				else
				{
					hrFFTBarGraph.Position = availableRect.position;
				}
				graphRectY += height;

				const float titleMaxWidthPercent = 0.95f;
				// The title gets 95% of the space to the left of the graph, and is at least a
				// fifth of the graph height or the text's height.
				var titleMaxWidth = hrFFTBarGraphRect.x * titleMaxWidthPercent;
				hrFFTBarGraphTitleRect = new Rect(0, hrFFTBarGraphRect.y, titleMaxWidth, Mathf.Max(height * 0.2f,
							GraphTitleStyle.CalcHeight(new GUIContent(hrFFTBarGraphTitle), titleMaxWidth)));

				if (hrFFTSubSessionTrendsTable != null)
				{
					graphRectY += statTableMarginY;
					var frame = availableRect;
					// Offsets the table by the graph's own top inset so its padding matches the
					// graph above it.
					frame.y = graphRectY + (availableRect.y - hrFFTBarGraphRect.y);
					if (hrFFTSubSessionTrendsTableNeedsLayout)
					{
						if (expandScrollableContent)
						{
							// In scroll mode the table gets unbounded height so its bounds report
							// its natural height.
							frame.height = float.MaxValue;
						}
						hrFFTSubSessionTrendsTable.Frame = frame;
					}
					else
					{
						hrFFTSubSessionTrendsTable.Position = frame.position;
					}
					// Counts the gap between graphRectY and the table top twice, for equal padding
					// above and below: a table starting 8 below with height 120 takes 136.
					var layoutHeight = hrFFTSubSessionTrendsTable.Bounds.height + 2f * (hrFFTSubSessionTrendsTable.Bounds.y - graphRectY);
					graphRectY += layoutHeight;
					// Stretches the background rect to cover the table too, so the background
					// label drawn in PassOnGUI sits behind both.
					hrFFTBarGraphRect.height += layoutHeight + statTableMarginY;
				}
				graphRectY += graphMarginsY;

				// The legend area fills the rest of the graph height below the title.
				hrFFTStatsRect = new Rect(0, hrFFTBarGraphTitleRect.yMax, hrFFTBarGraphTitleRect.width, height - hrFFTBarGraphTitleRect.height);
				if (!oneShotLayoutPending)
				{
					LayoutHRFFTBarGraphStatus();
				}
				else
				{
					hrFFTBarGraph.OneShotEvents.Layout += LayoutHRFFTBarGraphStatus;
				}
				hrFFTBarGraphNeedsLayout = false;
				hrFFTSubSessionTrendsTableNeedsLayout = false;
			}

			// SVClient.instance is read only when FixedColorScheme is not set.
			var blueColor = GraphColorSchemes.get(FixedColorScheme ?? SVClient.instance.GraphColorScheme).SecondaryUserLineColor;

			for (int i = 0; i < graphNum; i++)
			{
				if (plotGraph[i].visible)
				{
					graphRects[i].y = graphRectY;
					graphRects[i].height = height;
					graphRects[i].width = size;
					graphRects[i].x = xOffset;

					// Generous guesstimate of maximum potential width of displayed title
					const float titleMaxWidthPercent = 0.95f;
					// The title area is 95% of the graph's x offset, the space left of the graph.
					graphTitleRect[i].width = graphRects[i].x * titleMaxWidthPercent;
					graphTitleRect[i].y = graphRects[i].y;
					graphTitleRect[i].height = Mathf.Max(height * 0.2f, GraphTitleStyle.CalcHeight(new GUIContent(sessionStats.GetAttributes(measurementTypes[i]).Title), graphTitleRect[i].width));

					graphStatsRect[i].width = graphTitleRect[i].width;
					graphStatsRect[i].y = graphTitleRect[i].y + graphTitleRect[i].height;
					graphStatsRect[i].height = height - graphTitleRect[i].height;

					// Graph drawing area: the MakeInsetRect inset of the graph slot, with vertical
					// padding capped by maxPadding in print mode.
					var availableGraphRect = MakeInsetRect(graphRects[i], maxPadding);

					// Full setup runs only when flagged; otherwise the graph keeps its layout and
					// is only moved.
					if (plotGraph[i].needsLayout)
					{
						plotGraph[i].impl.showAxisXLabels = true;
						plotGraph[i].impl.showAxisYLabels = true;
						plotGraph[i].impl.pointSize = 5;
						plotGraph[i].impl.AAsize = 1.5f;
						plotGraph[i].impl.init(Session, global::SessionReview.CurrentSummary);
						// With more than one user, user 2 gets the secondary colour; for EMG
						// absolute graphs the legend and labels depend on which RMS and absolute
						// lines exist for each user.
						if (plotGraph[i].impl.ActualUsers.Count > 1)
						{
							if (measurementTypes[i] == PlotGraph.MeasurementsType.EMGAbsolute)
							{
								if (plotGraph[i].impl.HasLineForUser(PlotGraph.MeasurementsType.EMGRMS, PlotGraph.User.Number(2)))
								{
									plotGraph[i].impl.LegendShown = PlotGraph.Legend.Shown.Always;
									plotGraph[i].impl.SetUserAttributes(PlotGraph.MeasurementsType.EMGAbsolute, PlotGraph.User.Number(1), plotGraph[i].impl.DefaultLineColor, "EMG (User 1)");
									plotGraph[i].impl.SetUserAttributes(PlotGraph.MeasurementsType.EMGAbsolute, PlotGraph.User.Number(2), blueColor, "EMG (User 2)");
									plotGraph[i].impl.SetUserAttributes(PlotGraph.MeasurementsType.EMGRMS, PlotGraph.User.Number(1), new Color32(135, 218, 96, 255), "EMG RMS (User 1)");
									plotGraph[i].impl.SetUserAttributes(PlotGraph.MeasurementsType.EMGRMS, PlotGraph.User.Number(2), new Color32(163, 73, 164, 255), "EMG RMS (User 2)");
								}
								else if (plotGraph[i].impl.HasLineForUser(PlotGraph.MeasurementsType.EMGRMS, PlotGraph.User.Number(1)))
								{
									if (plotGraph[i].impl.HasLineForUser(PlotGraph.MeasurementsType.EMGAbsolute, PlotGraph.User.Number(2)))
									{
										plotGraph[i].impl.LegendShown = PlotGraph.Legend.Shown.Always;
										plotGraph[i].impl.SetUserAttributes(PlotGraph.MeasurementsType.EMGAbsolute, PlotGraph.User.Number(1), plotGraph[i].impl.DefaultLineColor, "EMG (User 1)");
										plotGraph[i].impl.SetUserAttributes(PlotGraph.MeasurementsType.EMGAbsolute, PlotGraph.User.Number(2), blueColor, "EMG (User 2)");
										plotGraph[i].impl.SetUserAttributes(PlotGraph.MeasurementsType.EMGRMS, PlotGraph.User.Number(1), new Color32(135, 218, 96, 255), "EMG RMS (User 1)");
									}
									else
									{
										plotGraph[i].impl.LegendShown = PlotGraph.Legend.Shown.WhenApplicable;
										plotGraph[i].impl.SetUserAttributes(PlotGraph.MeasurementsType.EMGAbsolute, PlotGraph.User.Number(1), plotGraph[i].impl.DefaultLineColor, "EMG");
										plotGraph[i].impl.SetUserAttributes(PlotGraph.MeasurementsType.EMGRMS, PlotGraph.User.Number(1), new Color32(135, 218, 96, 255), "EMG RMS");
									}
								}
								else
								{
									plotGraph[i].impl.SetUserAttributes(measurementTypes[i], PlotGraph.User.Number(2), blueColor, null);
								}
							}
							else
							{
								plotGraph[i].impl.SetUserAttributes(measurementTypes[i], PlotGraph.User.Number(2), blueColor, null);
							}
						}
						else if (measurementTypes[i] == PlotGraph.MeasurementsType.EMGAbsolute)
						{
							plotGraph[i].impl.LegendShown = PlotGraph.Legend.Shown.WhenApplicable;
							plotGraph[i].impl.SetUserAttributes(PlotGraph.MeasurementsType.EMGAbsolute, PlotGraph.User.Number(1), plotGraph[i].impl.DefaultLineColor, "EMG");
							plotGraph[i].impl.SetUserAttributes(PlotGraph.MeasurementsType.EMGRMS, PlotGraph.User.Number(1), new Color32(135, 218, 96, 255), "EMG RMS");
						}
						else if (measurementTypes[i] == PlotGraph.MeasurementsType.EMGAbsoluteChannel2)
						{
							plotGraph[i].impl.LegendShown = PlotGraph.Legend.Shown.Always;
							plotGraph[i].impl.SetUserAttributes(PlotGraph.MeasurementsType.EMGAbsoluteChannel2, PlotGraph.User.Number(1), plotGraph[i].impl.DefaultLineColor, "Channel 2");
							plotGraph[i].impl.SetUserAttributes(PlotGraph.MeasurementsType.EMGAbsolute, PlotGraph.User.Number(1), blueColor, "Channel 1");
						}
						else if (measurementTypes[i] == PlotGraph.MeasurementsType.EMGRaw)
						{
							plotGraph[i].impl.LegendShown = PlotGraph.Legend.Shown.WhenApplicable;
							plotGraph[i].impl.SetUserAttributes(PlotGraph.MeasurementsType.EMGRaw, PlotGraph.User.Number(1), plotGraph[i].impl.DefaultLineColor, "Channel 1");
							plotGraph[i].impl.SetUserAttributes(PlotGraph.MeasurementsType.EMGRawChannel2, PlotGraph.User.Number(1), blueColor, "Channel 2");
						}
						plotGraph[i].impl.Frame = availableGraphRect;
						// SpO2 graphs zoom only through the listed fixed y-axis levels, starting
						// at 20.
						if (measurementTypes[i] == PlotGraph.MeasurementsType.SpO2)
						{
							plotGraph[i].impl.YAxisZoomFixedValues = new uint[]{100u, 50u, 20u, 10u};
							plotGraph[i].impl.YAxisDefaultZoomValue = 20;
						}
						else if (measurementTypes[i] == PlotGraph.MeasurementsType.RespirationRateBreathsPerMinute || measurementTypes[i] == PlotGraph.MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt)
						{
							plotGraph[i].impl.ZoomSetup = new PlotGraph.Zoom.Setup {
								IsValidForRange = yAxisRange => yAxisRange.Max - yAxisRange.Min > 30,
								DefaultLevel = Absolute.Make(30f),
								DefaultIsPercent = true,
								Levels = new PlotGraph.Zoom.Level[] { 100, Absolute.Make(30f), 50, 25 }
							};
						}

						if (plotGraph[i].impl.layout(0)) // Making sure 'statuses' are set up properly.
						{
							LayoutPlotGraphStatus(i);
						}
						else
						{
							// The PlotGraph overload of LayoutPlotGraphStatus finds this graph's
							// index when the deferred event fires.
							plotGraph[i].impl.OneShotEvents.Layout += LayoutPlotGraphStatus;
						}
					}
					else
					{
						// The status rect follows the graph's drawing rect, so it is recomputed
						// after the move.
						plotGraph[i].impl.Position = availableGraphRect.position;
						LayoutPlotGraphStatus(i);
					}

					graphRectY += height;

					if (!isEditMode && subSessionStatTables != null && subSessionStatTables[i] != null)
					{
						graphRectY += statTableMarginY;
						var frame = availableGraphRect;
						frame.y = graphRectY + (availableGraphRect.y - graphRects[i].y);
						if (plotGraph[i].statTableNeedsLayout)
						{
							if (expandScrollableContent)
							{
								frame.height = float.MaxValue;
							}
							subSessionStatTables[i].Frame = frame;
						}
						else
						{
							subSessionStatTables[i].Position = frame.position;
						}
						// Same padding rule as the bar graph table: the gap above the table top is
						// counted again below it.
						var layoutHeight = subSessionStatTables[i].Bounds.height + 2f * (subSessionStatTables[i].Bounds.y - graphRectY);
						graphRectY += layoutHeight;
						graphRects[i].height += layoutHeight + statTableMarginY;
					}

					// Both flags are cleared so the next pass only repositions this graph unless
					// something re-flags it.
					plotGraph[i].needsLayout = false;
					plotGraph[i].statTableNeedsLayout = false;
					graphRectY += graphMarginsY;
				}
			}

			if (graphRectY > 0)
			{
				graphRectY -= graphMarginsY;
			}
			// Reports the window width and the stacked height; windowSize is kept for
			// SetShownParts and for clipping in PassOnGUI.
			intrinsicContentSize = new Vector2(windowSize.x, graphRectY);
			this.windowSize = windowSize;
			return intrinsicContentSize;
		}

		/// <summary>
		/// Handler for a deferred layout event; finds the graph's index by reference and stops at
		/// the first match.
		/// </summary>
		void LayoutPlotGraphStatus(PlotGraph plotGraph)
		{
			for (int i = 0; i < graphNum; ++i)
			{
				if (this.plotGraph[i].impl == plotGraph)
				{
					LayoutPlotGraphStatus(i);
					break;
				}
			}
		}

		/// <summary>
		/// A non-empty graph hides its status by zeroing the rect height; an empty one gets the
		/// message from just below its drawing rect to the bottom of graphRects, sized by
		/// Calc.CalcSize from GraphTitleFontSize.
		/// </summary>
		void LayoutPlotGraphStatus(int graphIndex)
		{
			if (!plotGraph[graphIndex].impl.Empty)
			{
				graphStatusRect[graphIndex].height = 0;
			}
			else
			{
				graphStatus[graphIndex] = "No data were recorded for this channel";
				graphStatusRect[graphIndex] = plotGraph[graphIndex].impl.GetGraphRect();
				graphStatusRect[graphIndex].y += graphStatusRect[graphIndex].height;
				graphStatusRect[graphIndex].height = graphRects[graphIndex].y + graphRects[graphIndex].height - graphStatusRect[graphIndex].y;
				graphStatusStyle[graphIndex].font = GraphTitleStyle.font;
				int fontSize;
				Calc.CalcSize(graphStatusStyle[graphIndex], graphStatus[graphIndex],
						new Vector2(graphStatusRect[graphIndex].width, graphStatusRect[graphIndex].height),
						GraphTitleFontSize, out fontSize);
			}
		}

		/// <summary>
		/// Same status rule as for plot graphs, ending at the bottom of hrFFTBarGraphRect, which
		/// may include the trends table.
		/// </summary>
		void LayoutHRFFTBarGraphStatus()
		{
			if (hrFFTBarGraph.Empty)
			{
				hrFFTBarGraphStatus = "No data were recorded for this channel";
				hrFFTBarGraphStatusRect = hrFFTBarGraph.GetGraphRect();
				hrFFTBarGraphStatusRect.y += hrFFTBarGraphStatusRect.height;
				hrFFTBarGraphStatusRect.height = hrFFTBarGraphRect.yMax - hrFFTBarGraphStatusRect.y;
				hrFFTBarGraphStatusStyle.font = GraphTitleStyle.font;
				int fontSize;
				Calc.CalcSize(hrFFTBarGraphStatusStyle, hrFFTBarGraphStatus,
						hrFFTBarGraphStatusRect.size, GraphTitleFontSize, out fontSize);
			}
			else
			{
				hrFFTBarGraphStatusRect.height = 0;
			}
		}

		/// <summary>
		/// Draws the bar graph first, then each visible plot graph; each background label is drawn
		/// before its graph so the graph appears over it.
		/// </summary>
		public void PassOnGUI(Vector2 offset, float? markTime, bool isMouseOverView, bool acceptUserInput)
		{
			if (!isEditMode && hrFFTBarGraph != null && hrFFTBarGraphVisible)
			{
				global::UnityEngine.GUI.Label(hrFFTBarGraphRect, "", GraphBGStyle);
				hrFFTBarGraph.render();
				global::UnityEngine.GUI.Label(hrFFTBarGraphTitleRect, hrFFTBarGraphTitle, GraphTitleStyle.Internal);
				global::UnityEngine.GUI.Label(hrFFTStatsRect, hrFFTBarGraphLegend, GraphLegendStyle.Internal);

				if (hrFFTBarGraphStatusRect.height > 0)
				{
					global::UnityEngine.GUI.Label(hrFFTBarGraphStatusRect, hrFFTBarGraphStatus, hrFFTBarGraphStatusStyle.Internal);
				}
				if (hrFFTSubSessionTrendsTable != null)
				{
					hrFFTSubSessionTrendsTable.IgnoreMouseInput = !isMouseOverView;
					hrFFTSubSessionTrendsTable.Render();
				}
			}
			for (int i = 0; i < graphNum; i++)
			{
				if (plotGraph[i].visible)
				{
					plotGraph[i].impl.MarkTime = markTime;
					global::UnityEngine.GUI.Label(graphRects[i], "", GraphBGStyle);
					// transform currently visible rect to normalized space for a quad
					Rect view;
					view = new Rect();
					var frame = plotGraph[i].impl.Frame;
					// The window viewport is offset to offset + windowSize; its overlap with the
					// frame is normalised to the frame. Frame y 600..800 with offset.y 700 and
					// height 500 gives view.y 0.5, height 0.5; no overlap leaves a zero-size view.
					float minX = Mathf.Max(offset.x, frame.x);
					float maxX = Mathf.Min(offset.x + windowSize.x, frame.xMax);
					if (maxX > minX)
					{
						view.x = (minX - frame.x) / frame.width;
						view.width = (maxX - minX) / frame.width;
					}
					float minY = Mathf.Max(offset.y, frame.y);
					float maxY = Mathf.Min(offset.y + windowSize.y, frame.yMax);
					if (maxY > minY)
					{
						view.y = (minY - frame.y) / frame.height;
						view.height = (maxY - minY) / frame.height;
					}

					plotGraph[i].impl.render(view, isMouseOverView);
					global::UnityEngine.GUI.Label(graphTitleRect[i], sessionStats.GetAttributes(measurementTypes[i]).Title, GraphTitleStyle.Internal);
					global::UnityEngine.GUI.Label(graphStatsRect[i], sessionStats.GetLegend(measurementTypes[i]), GraphLegendStyle.Internal);

					if (graphStatusRect[i].height > 0)
					{
						global::UnityEngine.GUI.Label(graphStatusRect[i], graphStatus[i], graphStatusStyle[i].Internal);
					}
					if (!isEditMode && subSessionStatTables != null && subSessionStatTables[i] != null)
					{
						// Tables ignore the mouse while it is outside this view.
						subSessionStatTables[i].IgnoreMouseInput = !isMouseOverView;
						subSessionStatTables[i].Render();
					}
				}
			}
		}

		/// <summary>
		/// Ids run from 0 with the bar graph first when it exists; the total is returned even when
		/// parts is null, and title line breaks after commas become spaces.
		/// </summary>
		public int GetAllParts(ICollection<MMPageBase.Part> parts)
		{
			int num = graphNum;

			if (hrFFTBarGraph != null)
				++num;

			if (parts != null)
			{
				int index = 0;
				if (hrFFTBarGraph != null)
				{
					parts.Add(new MMPageBase.Part { Id = index, Description = hrFFTBarGraphTitle });
					++index;
				}
				for (int i = 0; i < graphNum; i++)
				{
					string description = sessionStats.GetAttributes(measurementTypes[i]).Title;
					if (description != null)
					{
						description = description.Replace(",\n", ", ");
					}
					parts.Add(new MMPageBase.Part { Id = index, Description = description });
					++index;
				}
			}

			return num;
		}

		/// <summary>
		/// Adds the ids of visible items as boxed ints using the same numbering as GetAllParts, and
		/// returns how many are visible.
		/// </summary>
		public int GetShownParts(ICollection<object> parts)
		{
			int shownPartCount = 0;

			if (hrFFTBarGraphVisible)
				++shownPartCount;

			for (int i = 0; i < graphNum; ++i)
			{
				if (plotGraph[i].visible)
					++shownPartCount;
			}

			if (parts != null)
			{
				int index = 0;
				if (hrFFTBarGraph != null)
				{
					if (hrFFTBarGraphVisible)
						parts.Add(index);
					++index;
				}
				for (int i = 0; i < graphNum; ++i)
				{
					if (plotGraph[i].visible)
						parts.Add(index);
					++index;
				}
			}

			return shownPartCount;
		}

		public Vector2 IntrinsicContentSize { get { return intrinsicContentSize; } }

		/// <summary>
		/// Hides everything, then shows each listed id; ids must be boxed ints within range. If a
		/// shown item still needs layout, NeedLayout is raised for the caller; otherwise layout is
		/// redone at once with the stored window size.
		/// </summary>
		public void SetShownParts(IEnumerable<object> parts)
		{
			hrFFTBarGraphVisible = false;
			for (int i = 0; i < graphNum; i++)
			{
				plotGraph[i].visible = false;
			}

			int hrffOffset = hrFFTBarGraph != null ? 1 : 0;

			foreach (int id in parts)
			{
				if (id == 0 && hrFFTBarGraph != null)
				{
					hrFFTBarGraphVisible = true;
					if (hrFFTBarGraphNeedsLayout || hrFFTSubSessionTrendsTableNeedsLayout)
					{
						NeedLayout = true;
					}
				}
				else
				{
					plotGraph[id - hrffOffset].visible = true;
					if (plotGraph[id - hrffOffset].needsLayout || plotGraph[id - hrffOffset].statTableNeedsLayout)
					{
						NeedLayout = true;
					}
				}
			}

			if (!NeedLayout)
			{
				DoLayout(windowSize);
			}
		}

		/// <summary>
		/// A part counts as fully visible only when both its min and max corners lie inside rect; a
		/// hidden part never does.
		/// </summary>
		public bool IsPartEntirelyVisibleInRect(object part, Rect rect)
		{
			int hrffOffset = hrFFTBarGraph != null ? 1 : 0;

			int id = (int)part;
			if (id == 0 && hrFFTBarGraph != null)
			{
				if (!hrFFTBarGraphVisible)
					return false;
				else
					return rect.Contains(hrFFTBarGraphRect.min) && rect.Contains(hrFFTBarGraphRect.max);
			}

			if (!plotGraph[id - hrffOffset].visible)
				return false;

			return rect.Contains(graphRects[id - hrffOffset].min) && rect.Contains(graphRects[id - hrffOffset].max);
		}

		/// <summary>
		/// Shared column styling: base colour header at 60% alpha, white header text at 80%, clear
		/// cells with dark grey text, size 14 for both.
		/// </summary>
		static CellGridView.Column CreateSubSessionStatsColumn(CellGridView gridView, string headerTitle)
		{
			var column = gridView.AddColumn(headerTitle, string.Empty);
			var headerBackgroundColor = MMComponentFactory.Instance.BaseColor;
			headerBackgroundColor.a = 0.6f;
			column.HeaderBackgroundColor = headerBackgroundColor;
			var headerTextColor = Color.white;
			headerTextColor.a = 0.8f;
			column.HeaderTextColor = headerTextColor;
			column.CellBackgroundColor = Color.clear;
			column.CellTextColor = new Color(0.247f, 0.247f, 0.247f, 0.8f);
			column.HeaderFontSize = column.CellFontSize = 14;
			return column;
		}

		static CellGridView.Column CreateSubSessionStatsColumn(CellGridView gridView, string headerTitle, float percentWidth)
		{
			var column = CreateSubSessionStatsColumn(gridView, headerTitle);
			column.PercentWidth = percentWidth;
			return column;
		}

		static CellGridView.Column CreateSubSessionStatsColumn(CellGridView gridView, string headerTitle, bool wordWrapHeader, bool wordWrapCells)
		{
			var column = CreateSubSessionStatsColumn(gridView, headerTitle);
			column.WordWrapHeader = wordWrapHeader;
			column.WordWrapCells = wordWrapCells;
			return column;
		}

		/// <summary>
		/// The order of Statistic values must match the stat columns: CreateSubSessionStatsTable
		/// makes columns for values 0..5 and SetCellValue indexes them by the cast value.
		/// </summary>
		static string GetSubSessionMeasurementStatisticUserFriendlyName(SubSessionReview.SubSession.Measurement.Statistic statistic)
		{
			switch (statistic)
			{
				case SubSessionReview.SubSession.Measurement.Statistic.Average:
					return "Average";
				case SubSessionReview.SubSession.Measurement.Statistic.Max:
					return "Max";
				case SubSessionReview.SubSession.Measurement.Statistic.Min:
					return "Min";
				case SubSessionReview.SubSession.Measurement.Statistic.Change:
					return "Change";
				case SubSessionReview.SubSession.Measurement.Statistic.Start:
					return "Start";
				case SubSessionReview.SubSession.Measurement.Statistic.End:
					return "End";
			}
			return "UNKNOWN STATISTIC!";
		}

		/// <summary>
		/// Builds one line per available trend, with a line break before every line but the first.
		/// Times in seconds become milliseconds, so an AVNN of 0.8123 prints as 812.3 ms; band
		/// powers get a share of total power only when the total is positive.
		/// </summary>
		private void CreateHRFFTGraphLegend(SpectralTrends trends, SessionSegments subSessions)
		{
			var result = new StringBuilder();

			if (trends.AVNN.HasValue)
			{
				if (result.Length > 0)
					result.AppendLine();
				result.Append(trends.AVNN.Value.Name);
				result.AppendFormat(" {0:#0.0} ms", 1000f * trends.AVNN.Value.Value);
			}
			if (trends.SDNN.HasValue)
			{
				if (result.Length > 0)
					result.AppendLine();
				result.Append(trends.SDNN.Value.Name);
				result.AppendFormat(" {0:#0.0} ms", 1000f * trends.SDNN.Value.Value);
			}
			if (trends.rMSSD.HasValue)
			{
				if (result.Length > 0)
					result.AppendLine();
				result.Append(trends.rMSSD.Value.Name);
				result.AppendFormat(" {0:#0.0} ms", 1000f * trends.rMSSD.Value.Value);
			}
			if (trends.NN50.HasValue)
			{
				if (result.Length > 0)
					result.AppendLine();
				result.Append(trends.NN50.Value.Name);
				result.Append(' ');
				// NN50 prints as a floored count, and pNN50 as a percentage with one decimal:
				// 0.123 prints as 12.3%.
				result.Append(Mathf.FloorToInt(trends.NN50.Value.Value));
				if (trends.pNN50.HasValue)
				{
					result.AppendFormat(" ({0:#0.0%})", trends.pNN50.Value.Value);
				}
			}

			float? totalPower = null;
			if (trends.TotalPower.HasValue)
			{
				if (result.Length > 0)
					result.AppendLine();
				result.Append(trends.TotalPower.Value.Name);
				result.Append(' ');
				result.Append(Mathf.RoundToInt(trends.TotalPower.Value.Value));
				result.Append(" ms2");
				totalPower = trends.TotalPower.Value.Value;
			}
			if (trends.VLFPower.HasValue)
			{
				if (result.Length > 0)
					result.AppendLine();
				result.Append(trends.VLFPower.Value.Name);
				result.Append(' ');
				result.Append(Mathf.RoundToInt(trends.VLFPower.Value.Value));
				result.Append(" ms2");
				if (totalPower.HasValue && totalPower.Value > 0)
				{
					result.AppendFormat(" ({0:#0.0%})", trends.VLFPower.Value.Value / totalPower.Value);
				}
			}
			float? lfPower = null;
			if (trends.LFPower.HasValue)
			{
				lfPower = trends.LFPower.Value.Value;
				if (result.Length > 0)
					result.AppendLine();
				result.Append(trends.LFPower.Value.Name);
				result.Append(' ');
				result.Append(Mathf.RoundToInt(trends.LFPower.Value.Value));
				result.Append(" ms2");
				if (totalPower.HasValue && totalPower.Value > 0)
				{
					result.AppendFormat(" ({0:#0.0%})", trends.LFPower.Value.Value / totalPower.Value);
				}
			}
			float? hfPower = null;
			if (trends.HFPower.HasValue)
			{
				hfPower = trends.HFPower.Value.Value;
				if (result.Length > 0)
					result.AppendLine();
				result.Append(trends.HFPower.Value.Name);
				result.Append(' ');
				result.Append(Mathf.RoundToInt(trends.HFPower.Value.Value));
				result.Append(" ms2");
				if (totalPower.HasValue && totalPower.Value > 0)
				{
					result.AppendFormat(" ({0:#0.0%})", trends.HFPower.Value.Value / totalPower.Value);
				}
			}

			// The ratio line needs HF above zero: LF 600 and HF 400 print as 1.500.
			if (hfPower.HasValue && hfPower.Value > 0 && lfPower.HasValue)
			{
				if (result.Length > 0)
					result.AppendLine();
				result.AppendFormat("LF/HF {0:F3}", lfPower.Value / hfPower.Value);
			}

			if (result.Length > 0)
				result.AppendLine();
			// Always present, so the legend is never empty.
			result.Append("Welch Method");
			int? fftWindowSize = null;
			if (trends.WindowSize.HasValue)
			{
				fftWindowSize = (int)trends.WindowSize.Value.Value;
				if (result.Length > 0)
					result.AppendLine();
				result.AppendFormat("Window size {0} sec", fftWindowSize);

				float? minWindowSize = null;
				float? maxWindowSize = null;
				// Finds the smallest and largest window size across segments; the first value
				// found seeds both.
				foreach (var subSession in subSessions)
				{
					var windowSize = subSession.SpectralTrends.WindowSize;
					if (windowSize.HasValue)
					{
                                        if (minWindowSize == null && maxWindowSize == null) {
                                            minWindowSize = maxWindowSize = windowSize.Value.Value;
                                        } else {
											var value = windowSize.Value.Value;

                                            if (value < minWindowSize) {
                                                minWindowSize = windowSize.Value.Value;
                                            } else if (value > maxWindowSize) {
                                                maxWindowSize = windowSize.Value.Value;
                                            }
                                        }
					}
				}
				if (minWindowSize.HasValue && maxWindowSize.HasValue)
				{
					result.AppendLine();
					result.AppendFormat("Marker window {0}-{1} sec", minWindowSize, maxWindowSize);
				}
			}
			if (trends.WindowOverlap.HasValue && fftWindowSize.HasValue)
			{
				if (result.Length > 0)
					result.AppendLine();
				// Overlap is shown as a fraction of the window: 30 over a 60-second window prints
				// as 50 percent.
				result.AppendFormat("Overlap {0:P0}", trends.WindowOverlap.Value.Value / fftWindowSize);
			}
			if (trends.SmoothnessLambda.HasValue)
			{
				if (result.Length > 0)
					result.AppendLine();
				result.AppendFormat("Lambda {0:F0}", trends.SmoothnessLambda.Value.Value);
			}
			hrFFTBarGraphLegend = result.ToString();
		}

		/// <summary>
		/// Declaration order is the column order of the trends table, COUNT is the number of
		/// columns, and the values before TOTPWR are the columns still filled for segments without
		/// spectral values.
		/// </summary>
		enum SubSessionFFTTrends
		{
			AVNN,
			SDNN,
			rMSSD,
			NN50,
			MAX_MIN,
			TOTPWR,
			VLF,
			LF,
			HF,
			LF_HF,
			COUNT
		}

		/// <summary>
		/// Builds the table only when segments exist: Name, Start Time and Length, then one column
		/// per trend. Start and end are rounded before subtracting, so 12.6 to 70.4 gives a length
		/// of 70 - 13 = 57.
		/// </summary>
		private void FillHRFFTSubSessionTrendsTable(SessionSegments subSessions)
		{
			if (subSessions.Count > 0)
			{
				hrFFTSubSessionTrendsTable = new CellGridView();
				var nameColumn = CreateSubSessionStatsColumn(hrFFTSubSessionTrendsTable, "Name", true, true);
				nameColumn.PercentWidth = 0.25f;
				nameColumn.CellAlignment = TextAnchor.MiddleLeft;
				var startTimeColumn = CreateSubSessionStatsColumn(hrFFTSubSessionTrendsTable, "Start Time", true, false);
				var lengthColumn = CreateSubSessionStatsColumn(hrFFTSubSessionTrendsTable, "Length", true, false);
				var valueColumnCount = (int)SubSessionFFTTrends.COUNT;
				var valueColumns = new CellGridView.Column[valueColumnCount];
				for (var index = 0; index < valueColumnCount; ++index)
				{
					string headerName;
					switch ((SubSessionFFTTrends)index)
					{
						case SubSessionFFTTrends.MAX_MIN:
							headerName = "MAX - MIN";
							break;
						case SubSessionFFTTrends.TOTPWR:
							headerName = "TOT PWR";
							break;
						case SubSessionFFTTrends.LF_HF:
							headerName = "LF / HF";
							break;
						default:
							headerName = ((SubSessionFFTTrends)index).ToString();
							break;
					}
					valueColumns[index] = CreateSubSessionStatsColumn(hrFFTSubSessionTrendsTable, headerName, true, false);
				}

				CellGridView.Row row = null;
				foreach (var subSession in subSessions)
				{
					row = hrFFTSubSessionTrendsTable.AddRow(string.Empty);
					row.SetCellValue(nameColumn, subSession.Name);
					var startTimeInt = Mathf.RoundToInt(subSession.StartTime);
					var endTimeInt = Mathf.RoundToInt(subSession.EndTime);
					row.SetCellValue(startTimeColumn, Calc.GetTimeLabel(startTimeInt));
					row.SetCellValue(lengthColumn, Calc.GetTimeLabel(endTimeInt - startTimeInt));
					// A segment counts as having spectral values when its total power is present.
					var subSessionHasFFTValues = (GetTrendValue(subSession.SpectralTrends, SubSessionFFTTrends.TOTPWR) != null);
					for (var index = 0; index < valueColumnCount; ++index)
					{
						var subSessionFFTTrendValue = (SubSessionFFTTrends)index;
						var value = string.Empty;
						// Without spectral values, the first five columns are still filled, the
						// TOTPWR, VLF and LF cells together read "Length too short", and the
						// others stay empty.
						if (subSessionHasFFTValues || index < (int)SubSessionFFTTrends.TOTPWR)
						{
							value = TrendValueToString(subSessionFFTTrendValue, GetTrendValue(subSession.SpectralTrends, subSessionFFTTrendValue));
						}
						else if (subSessionFFTTrendValue == SubSessionFFTTrends.TOTPWR)
						{
							value = "Length";
						}
						else if (subSessionFFTTrendValue == SubSessionFFTTrends.VLF)
						{
							value = " too ";
						}
						else if (subSessionFFTTrendValue == SubSessionFFTTrends.LF)
						{
							value = "short";
						}
						row.SetCellValue(valueColumns[index], value);
					}
				}

				hrFFTSubSessionTrendsTableNeedsLayout = true;
			}
		}

		/// <summary>
		/// Returns null for a missing trend; LF_HF is derived and is null unless both bands exist
		/// and HF is above zero.
		/// </summary>
		float? GetTrendValue(SpectralTrends trends, SubSessionFFTTrends valueType)
		{
			switch (valueType)
			{
				case SubSessionFFTTrends.AVNN:
					if (!trends.AVNN.HasValue) return null;
					return trends.AVNN.Value.Value;
				case SubSessionFFTTrends.SDNN:
					if (!trends.SDNN.HasValue) return null;
					return trends.SDNN.Value.Value;
				case SubSessionFFTTrends.rMSSD:
					if (!trends.rMSSD.HasValue) return null;
					return trends.rMSSD.Value.Value;
				case SubSessionFFTTrends.NN50:
					if (!trends.NN50.HasValue) return null;
					return trends.NN50.Value.Value;
				case SubSessionFFTTrends.MAX_MIN:
					return trends.HeartRateRange;
				case SubSessionFFTTrends.TOTPWR:
					if (!trends.TotalPower.HasValue) return null;
					return trends.TotalPower.Value.Value;
				case SubSessionFFTTrends.VLF:
					if (!trends.VLFPower.HasValue) return null;
					return trends.VLFPower.Value.Value;
				case SubSessionFFTTrends.LF:
					if (!trends.LFPower.HasValue) return null;
					return trends.LFPower.Value.Value;
				case SubSessionFFTTrends.HF:
					if (!trends.HFPower.HasValue) return null;
					return trends.HFPower.Value.Value;
				case SubSessionFFTTrends.LF_HF:
					var lf = GetTrendValue(trends, SubSessionFFTTrends.LF);
					var hf = GetTrendValue(trends, SubSessionFFTTrends.HF);
					if (!lf.HasValue || !hf.HasValue || hf.Value <= 0) return null;
					return lf.Value / hf.Value;
				default:
					return null;
			}
		}

		/// <summary>
		/// Formats a cell value: LF/HF with three decimals, MAX_MIN with two, time measures as
		/// milliseconds with one decimal, counts and powers rounded to integers, and null as empty.
		/// </summary>
		string TrendValueToString(SubSessionFFTTrends trend, float? value)
		{
			switch (trend)
			{
				case SubSessionFFTTrends.LF_HF:
					if (!value.HasValue) return string.Empty;
					return value.Value.ToString("F3");
				case SubSessionFFTTrends.MAX_MIN:
					if (!value.HasValue) return string.Empty;
					return value.Value.ToString("F2");
				case SubSessionFFTTrends.AVNN:
				case SubSessionFFTTrends.SDNN:
				case SubSessionFFTTrends.rMSSD:
					if (!value.HasValue) return string.Empty;
					return $"{1000 * value.Value:#0.0}";
				case SubSessionFFTTrends.NN50:
				case SubSessionFFTTrends.TOTPWR:
				case SubSessionFFTTrends.VLF:
				case SubSessionFFTTrends.LF:
				case SubSessionFFTTrends.HF:
					if (!value.HasValue) return string.Empty;
					return Mathf.RoundToInt(value.Value).ToString();
			}
			return string.Empty;
		}

		/// <summary>
		/// Builds one table per graph, adding a row only for segments that have this graph's
		/// measurement; Min and Max are filled only when both exist, and a table with no rows is
		/// replaced by null.
		/// </summary>
		void CreateSubSessionStatsTable(SessionSegments subSessions)
		{
			subSessionStatTables = new CellGridView[graphNum];
			for (int i = 0; i < graphNum; ++i)
			{
				subSessionStatTables[i] = new CellGridView();
				var nameColumn = CreateSubSessionStatsColumn(subSessionStatTables[i], "Name", true, true);
				nameColumn.PercentWidth = 0.25f;
				nameColumn.CellAlignment = TextAnchor.MiddleLeft;
				var startTimeColumn = CreateSubSessionStatsColumn(subSessionStatTables[i], "Start Time", true, false);
				var lengthColumn = CreateSubSessionStatsColumn(subSessionStatTables[i], "Length", true, false);
				var statColumnCount = 6;
				var statColumns = new CellGridView.Column[statColumnCount];
				for (int j = 0; j < statColumnCount; ++j)
				{
					statColumns[j] = CreateSubSessionStatsColumn(subSessionStatTables[i], GetSubSessionMeasurementStatisticUserFriendlyName((SubSessionReview.SubSession.Measurement.Statistic)j), true, false);
				}

				var validRowCount = 0;
				foreach (var subSession in subSessions)
				{
					var measurement = subSession[measurementTypes[i]];
					if (measurement != null)
					{
						var row = subSessionStatTables[i].AddRow(string.Empty);
						++validRowCount;
						row.SetCellValue(nameColumn, subSession.Name);
						var startTimeInt = Mathf.RoundToInt(subSession.StartTime);
						var endTimeInt = Mathf.RoundToInt(subSession.EndTime);
						row.SetCellValue(startTimeColumn, Calc.GetTimeLabel(startTimeInt));
						row.SetCellValue(lengthColumn, Calc.GetTimeLabel(endTimeInt - startTimeInt));
						if (measurement.Value.Min != null && measurement.Value.Max != null)
						{
							SetCellValue(row, statColumns, SubSessionReview.SubSession.Measurement.Statistic.Min, measurement.Value);
							SetCellValue(row, statColumns, SubSessionReview.SubSession.Measurement.Statistic.Max, measurement.Value);
						}
						SetCellValue(row, statColumns, SubSessionReview.SubSession.Measurement.Statistic.Average, measurement.Value);
						SetCellValue(row, statColumns, SubSessionReview.SubSession.Measurement.Statistic.Start, measurement.Value);
						SetCellValue(row, statColumns, SubSessionReview.SubSession.Measurement.Statistic.End, measurement.Value);
						SetCellValue(row, statColumns, SubSessionReview.SubSession.Measurement.Statistic.Change, measurement.Value);
					}
				}
				if (validRowCount == 0)
				{
					subSessionStatTables[i] = null;
				}
				else
				{
					plotGraph[i].statTableNeedsLayout = true;
				}
			}
		}

		/// <summary>
		/// Fills one statistic cell: percent-based values are scaled and rounded, so 0.456 shows as
		/// "46%"; other values use two decimals and a null value leaves the cell empty.
		/// </summary>
		void SetCellValue(
			CellGridView.Row row,
			CellGridView.Column[] statColumns,
			SubSessionReview.SubSession.Measurement.Statistic statisticType,
			SegmentMeasurementStats statistics
		)
		{
			float? value = null;
			switch (statisticType)
			{
				case SubSessionReview.SubSession.Measurement.Statistic.Average:
					value = statistics.Average;
					break;
				case SubSessionReview.SubSession.Measurement.Statistic.Max:
					value = statistics.Max;
					break;
				case SubSessionReview.SubSession.Measurement.Statistic.Min:
					value = statistics.Min;
					break;
				case SubSessionReview.SubSession.Measurement.Statistic.Start:
					value = statistics.Start;
					break;
				case SubSessionReview.SubSession.Measurement.Statistic.End:
					value = statistics.End;
					break;
				case SubSessionReview.SubSession.Measurement.Statistic.Change:
					value = statistics.Change;
					break;
			}

			string valueString = null;
			if (value != null && statistics.isValuesInPercent)
			{
				valueString = valueString = Mathf.RoundToInt(value.Value * 100).ToString() + "%";
			}

			if (value == null)
			{
				valueString = string.Empty;
			}
			else if (valueString == null)
			{
				valueString = value.Value.ToString("F2");
			}

			row.SetCellValue(statColumns[(int)statisticType], valueString);
		}

		/// <summary>
		/// Forwards the font provider to every graph and every existing table.
		/// </summary>
		public FontProvider FontProvider
		{
			set
			{
				for (int i = 0; i < graphNum; i++)
				{
					plotGraph[i].impl.FontProvider = value;
					if (subSessionStatTables != null && subSessionStatTables[i] != null)
					{
						subSessionStatTables[i].FontProvider = value;
					}
				}
				if (hrFFTBarGraph != null)
				{
					hrFFTBarGraph.FontProvider = value;
				}
				if (hrFFTSubSessionTrendsTable != null)
				{
					hrFFTSubSessionTrendsTable.FontProvider = value;
				}
			}
		}

		/// <summary>
		/// Takes the centred 0.9 sizing from Calc.SizeRectInRect and caps the gaps above and below
		/// at maxPadding: gaps of 10 with a cap of 6 move the top and bottom 6 from the edges. The
		/// width is left as sized.
		/// </summary>
		static Rect MakeInsetRect(Rect outerRect, float maxPadding)
		{
			var result = Calc.SizeRectInRect(outerRect, 0.9f, 0.9f, Calc.Align.CenterCenter);
			if (result.y - outerRect.y > maxPadding)
			{
				result.y = outerRect.y + maxPadding;
			}
			if (outerRect.yMax - result.yMax > maxPadding)
			{
				result.yMax = outerRect.yMax - maxPadding;
			}
			return result;
		}

		/// <summary>
		/// Width-to-height limits: the larger ratio gives the base (shortest) height in scroll
		/// mode, the smaller one caps how tall a graph may grow.
		/// </summary>
		public const float GraphMinAspectRatio = 2.5f;
		public const float GraphMaxAspectRatio = 3.5f;
		/// <summary>
		/// Cap on vertical inset around each graph, in millimetres, applied only in print layouts.
		/// </summary>
		const int MaxPaddingMillis = 5;
		/// <summary>
		/// Merged artifact list shared with every plot graph and used when saving.
		/// </summary>
		private List<SVSession.ArtifactDataSection> artifactDataSections;
		private List<SVSession.SessionMarker> sessionMarkers;
		/// <summary>
		/// Passed to every plot graph in Init as comments to ignore.
		/// </summary>
		private static readonly string[] commentsToIgnore = new string[]
		{
			"Error measuring heart rate (movement error)"
		};
		bool expandScrollableContent = false;
		int? dpi = null;
		/// <summary>
		/// Height from the last layout; a different new height forces every item to relayout.
		/// </summary>
		float actualGraphHeight = 0;
		Vector2 intrinsicContentSize = Vector2.zero;
		Vector2 windowSize = Vector2.zero;
		bool isEditMode = false;
		/// <summary>
		/// Changing the mode forwards it to each graph and requests a layout; in edit mode the bar
		/// graph and all tables are left out of layout and drawing. Requires Init first, since it
		/// iterates plotGraph.
		/// </summary>
		public bool IsEditMode
		{
			get
			{
				return isEditMode;
			}
			set
			{
				if (isEditMode != value)
				{
					isEditMode = value;
					foreach (var graph in plotGraph)
					{
						graph.impl.IsEditMode = isEditMode;
					}
					NeedLayout = true;
				}
			}
		}

		/// <summary>
		/// Also the handler for graph marker events: sorts the markers through
		/// SVSession.SortMarkers and gives every graph the same list.
		/// </summary>
		void SetSessionMarkers(IEnumerable<SVSession.SessionMarker> markers)
		{
			sessionMarkers = SVSession.SortMarkers(markers).ToList();
			foreach (var graph in plotGraph)
			{
				graph.impl.SetSessionMarkers(sessionMarkers);
			}
		}

		/// <summary>
		/// Also the handler for graph artifact events: sorts the sections, drops sections shorter
		/// than 0.05, and merges a section into the one before it when it starts before that one
		/// ends.
		/// </summary>
		void SetDataArtifacts(IEnumerable<SVSession.ArtifactDataSection> artifacts)
		{
			this.artifactDataSections = artifacts.ToList();
			this.artifactDataSections.Sort();
			int index = 0;
			while (index < artifactDataSections.Count)
			{
				//remove section that are too small
				var dataSectionSize = artifactDataSections[index].Duration;
				// Example: 1.0-2.0, 1.8-3.0 and 5.0-5.02 become 1.0-3.0, and the last is dropped
				// as too short; the index does not advance after a merge, so chains of overlaps
				// collapse together.
				if (dataSectionSize < 0.05f)
				{
					artifactDataSections.RemoveAt(index);
					continue;
				}
				if (index < artifactDataSections.Count -1 
					&& artifactDataSections[index +1].StartTime <= artifactDataSections[index].EndTime)
				{
					var newDataSection = new SVSession.ArtifactDataSection();
					newDataSection.StartTime = Mathf.Min(artifactDataSections[index].StartTime, artifactDataSections[index +1].StartTime);
					newDataSection.EndTime = Mathf.Max(artifactDataSections[index].EndTime, artifactDataSections[index +1].EndTime);

					artifactDataSections[index] = newDataSection;
					artifactDataSections.RemoveAt(index+1);
					continue;
				}
				++index;
			}

			foreach (var graph in plotGraph)
			{
				graph.impl.SetDataArtifacts(artifactDataSections);
			}
		}

		/// <summary>
		/// Refuses to save, returning false, when the artifacts would leave less than
		/// minSessionDuration: 600 seconds minus artifacts of 100 and 50 leaves 450. The edit is
		/// sent only if the client is connected, yet true is returned either way.
		/// </summary>
		public bool SaveSessionChanges(string sessionFileName, float minSessionDuration = 0)
		{

			//make sure artifacts don't completely clear the session
			var sessionOriginalDuration = session.GetOriginalDuration();
			foreach (var artifact in artifactDataSections)
			{
				sessionOriginalDuration -= artifact.Duration;
			}
			if (sessionOriginalDuration < minSessionDuration )
			{
				return false;
			}
			
			if (SVClient.instance != null && SVClient.instance.IsConnected())
			{
				SVClient.instance.SVEditSession(sessionFileName, artifactDataSections, sessionMarkers);
			}
			return true;
		}

		/// <summary>
		/// Clears all artifacts, drops markers added in this view, and returns the others to their
		/// original timestamp with state None before saving with no minimum duration.
		/// </summary>
		public void RestoreOriginalSession(string sessionFileName)
		{
			artifactDataSections.Clear();

			var updatedMarkers = new List<SVSession.SessionMarker>();
			foreach (var marker in sessionMarkers)
			{
				if (marker.State != SVSession.SessionMarker.MarkerState.Added)
				{
					var restoredMarker = marker;
					restoredMarker.TimeStamp = restoredMarker.OriginalTimeStamp;
					restoredMarker.State = SVSession.SessionMarker.MarkerState.None;
					updatedMarkers.Add(restoredMarker);
				}
			}
			SetSessionMarkers(updatedMarkers);
			SaveSessionChanges(sessionFileName, 0);
		}

		/// <summary>
		/// Discards local edits by reloading artifacts and markers from the session.
		/// </summary>
		public void SkipLocalSessionChanges()
		{
			SetDataArtifacts(session.ArtifactSections);
			SetSessionMarkers(session.GetMarkers());
		}
		
		/// <summary>
		/// Places the new marker at the centre of the first graph's visible x range (120..180 gives
		/// 150) and marks it Added, so RestoreOriginalSession removes it.
		/// </summary>
		public void AddMarker(string markerText)
		{
			var graph = plotGraph.Where(g=> g.impl!=null).Select(g=>g.impl).FirstOrDefault();
			if (graph != null)
			{
				//take the center of the visible window
				var xAxisVisibleRange = graph.GetXAxisVisibleRange();
				var xPosition = (xAxisVisibleRange.Min + xAxisVisibleRange.Max)/2;

				sessionMarkers.Add(new SVSession.SessionMarker {
					Name = markerText, 
					TimeStamp = xPosition, 
					OriginalTimeStamp = xPosition,
					IsSubsession = true,
					State = SVSession.SessionMarker.MarkerState.Added
				});
				
				SetSessionMarkers(sessionMarkers);
			}
		}
		
		/// <summary>
		/// The remaining setters forward the same value to every plot graph.
		/// </summary>
		public PlotGraph.MarkerPlacement MarkerPlacement
		{
			set
			{
				for (int i = 0; i < graphNum; i++)
				{
					plotGraph[i].impl.CurrentMarkerPlacement = value;
				}
			}
		}
		
		public bool ShowMarkerText
		{
			set
			{
				for (int i = 0; i < graphNum; i++)
				{
					plotGraph[i].impl.ShowMarkerText = value;
				}
			}
		}

		public void ShowMarkers(PlotGraph.MarkerType shownMarkerTypes)
		{
			for (int i = 0; i < graphNum; i++)
			{
				plotGraph[i].impl.ShowMarkers(shownMarkerTypes);
			}
		}
		public void HideMarkers(PlotGraph.MarkerType hiddenMarkerTypes)
		{
			for (int i = 0; i < graphNum; i++)
			{
				plotGraph[i].impl.HideMarkers(hiddenMarkerTypes);
			}
		}
		
		public PlotGraph.MarkerType ShownMarkerTypes
		{
			set
			{
				for (int i = 0; i < graphNum; i++)
				{
					plotGraph[i].impl.ShownMarkerTypes = value;
				}
			}
		}

		/// <summary>
		/// This view always asks for portrait pages.
		/// </summary>
		public MMPageBase.Orientation PreferredOrientation
		{
			get { return MMPageBase.Orientation.Portrait; }
		}
	}
}
