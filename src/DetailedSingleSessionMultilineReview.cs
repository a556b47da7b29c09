/*
 * Builds a stack of PlotGraph line charts for one session that share a single
 * PlotGraphTimeScroller as their X axis, then lays them out and draws them through Unity's
 * immediate-mode GUI. Init sorts the requested measurement types into GraphLineGroup buckets by
 * y-axis range and merges buckets down towards three graphs. It then gathers the EMG lines into
 * one graph, creates one PlotGraph component per bucket on a shared GameObject, and colours each
 * line through the Lerp hue mapper. Session must be set before Init, and Init must run before
 * Layout, FontProvider or PassOnGUI, since only Init creates the time scroller. Layout computes
 * stacked rectangles and aligns the plot areas; PassOnGUI then renders the scroller, the
 * separators and each visible graph.
 */
using System;
using System.Text;
using UnityEngine;
using System.Collections.Generic;

public sealed class DetailedSingleSessionMultilineReview : DetailedSingleSessionView, IDetailedSingleSessionViewLineGraphs, IPlotGraphExternalAxis
{

	public DetailedSingleSessionMultilineReview() {}

	/// <summary>
	/// Upper limit, in millimetres, on the gap that MakeInsetRect leaves above and below each graph
	/// in DoLayout when a dpi is known; it is converted to pixels with dpi / 25.4.
	/// </summary>
	const int MaxPaddingMillis = 5;

	/// <summary>
	/// Min aspect ratio in bounds in the following instances of plot: Bilateral Imbalance Report, Bilateral Imbalance Report Printed, Recovery Time Report, Recovery Time Report Printed.
	/// </summary>
	public const float GraphMinAspectRatio = 2.5f;
	/// <summary>
	/// Max aspect ratio in bounds in the following instances of plot: Bilateral Imbalance Report, Bilateral Imbalance Report Printed, Recovery Time Report, Recovery Time Report Printed.
	/// </summary>
	public const float GraphMaxAspectRatio = 3.5f;

	#region Private Types

	/// <summary>
	/// Per-graph slot in plotGraph. It holds the PlotGraph component, whether SetShownParts has it
	/// shown, and whether DoLayout must run its full BeginLayout/layout/EndLayout pass rather than
	/// only moving it.
	/// </summary>
	struct PlotGraphComponent
	{
		public PlotGraph impl;
		public bool visible;
		public bool needsLayout;
	}

	/// <summary>
	/// Bucket of measurement lines drawn in one graph. measurementTypes and measurementDataRanges
	/// are parallel arrays whose first itemCount entries are used, and dataRange is the merged y
	/// range of those entries. units (stored as "" for null) must match for two buckets to merge.
	/// Because this is a struct, a copy taken from a LinkedListNode must be written back after
	/// edits, and copies share the same arrays.
	/// </summary>
	struct GraphLineGroup
	{
		public PlotGraph.MeasurementsType[] measurementTypes;
		public TeldeTix.Math.Range[] measurementDataRanges;
		public int itemCount;
		public TeldeTix.Math.Range dataRange;
		public readonly string units;

		public GraphLineGroup(string units)
		{
			this.units = units ?? "";
			measurementTypes = null;
			measurementDataRanges = null;
			itemCount = 0;
			dataRange = default(TeldeTix.Math.Range);
		}

		/// <summary>
		/// Appends one line. The first line sets dataRange outright; later ones must pass
		/// Range.CanBeMerged with the current dataRange, otherwise an error is logged and the line
		/// is not added at all.
		/// </summary>
		public void AddGraphLine(PlotGraph.MeasurementsType measurementType, TeldeTix.Math.Range dataRange)
		{
			if (itemCount != 0) {
				if (!TeldeTix.Math.Range.CanBeMerged(this.dataRange, dataRange)) {
						Debug.LogError("Data range " + this.dataRange.ToString() + " cannot be merged with " + dataRange.ToString());
					return;
				}
				this.dataRange = TeldeTix.Math.Range.Merge(this.dataRange, dataRange);
			}
			else
				this.dataRange = dataRange;
			// Both arrays start with capacity 1 and double when full, so capacities run 1, 2, 4,
			// and so on, always staying at least itemCount.
			if (measurementTypes == null)
				measurementTypes = new PlotGraph.MeasurementsType[1];
			else if (itemCount == measurementTypes.Length)
				Array.Resize(ref measurementTypes, itemCount * 2);
			if (measurementDataRanges == null)
				measurementDataRanges = new TeldeTix.Math.Range[1];
			else if (itemCount == measurementDataRanges.Length)
				Array.Resize(ref measurementDataRanges, itemCount * 2);
			measurementTypes[itemCount] = measurementType;
			measurementDataRanges[itemCount] = dataRange;
			++itemCount;
		}

		/// <summary>
		/// Removes every entry of measurementType by compacting the kept entries to the front of
		/// the same arrays, and rebuilds dataRange from the kept ranges only. The out value is the
		/// range of the last removed entry, or default if none was removed. Returns true when
		/// anything was removed.
		/// </summary>
		public bool TryRemoveGraphLine(PlotGraph.MeasurementsType measurementType, out TeldeTix.Math.Range dataRange)
		{
			dataRange = default(TeldeTix.Math.Range);
			if (measurementTypes == null || measurementDataRanges == null)
				return false;
			this.dataRange = default(TeldeTix.Math.Range);
			int x = itemCount;
			itemCount = 0;
			for (int i = 0; i < x; ++i) {
				if (measurementType != measurementTypes[i]) {
					measurementTypes[itemCount] = measurementTypes[i];
					measurementDataRanges[itemCount] = measurementDataRanges[i];
					if (itemCount != 0)
						this.dataRange = TeldeTix.Math.Range.Merge(this.dataRange, measurementDataRanges[i]);
					else
						this.dataRange = measurementDataRanges[i];
					++itemCount;
				}
				else
					dataRange = measurementDataRanges[i];
			}
			// An emptied group drops its arrays, so a later AddGraphLine starts again from
			// capacity 1 and ContainsGraphLine returns false.
			if (itemCount == 0) {
				measurementTypes = null;
				measurementDataRanges = null;
			}
			return itemCount != x;
		}

		public void RemoveGraphLine(PlotGraph.MeasurementsType measurementType)
		{
			TeldeTix.Math.Range x;
			TryRemoveGraphLine(measurementType, out x);
		}

		public bool ContainsGraphLine(PlotGraph.MeasurementsType measurementType)
		{
			if (measurementTypes == null)
				return false;
			for (int i = 0; i < itemCount; ++i)
				if (measurementTypes[i] == measurementType)
					return true;
			return false;
		}

		public static bool CanBeMerged(GraphLineGroup left, GraphLineGroup right)
		{
			return left.units == right.units && TeldeTix.Math.Range.CanBeMerged(left.dataRange, right.dataRange);
		}

		public override string ToString()
		{
			return "{ units: '" + units + "', datarange: " + dataRange.ToString() + " }";
		}

		/// <summary>
		/// Builds a group with fresh arrays holding left's lines followed by right's, plus their
		/// merged dataRange. If one side is empty, the other is copied alone; if both are empty,
		/// the result has no lines. Incompatible groups log an error and return default.
		/// </summary>
		public static GraphLineGroup Merge(GraphLineGroup left, GraphLineGroup right)
		{
			if (!CanBeMerged(left, right)) {
				Debug.LogError("Group " + left.ToString() + " cannot be merged with " + right.ToString());
				return default(GraphLineGroup);
			}
			GraphLineGroup result = new GraphLineGroup(left.units);
			if (left.itemCount != 0 && right.itemCount != 0) {
				result.dataRange = TeldeTix.Math.Range.Merge(left.dataRange, right.dataRange);
				result.itemCount = left.itemCount + right.itemCount;
				result.measurementTypes = new PlotGraph.MeasurementsType[result.itemCount];
				result.measurementDataRanges = new TeldeTix.Math.Range[result.itemCount];
				Array.Copy(left.measurementTypes, result.measurementTypes, left.itemCount);
				Array.Copy(right.measurementTypes, 0, result.measurementTypes, left.itemCount, right.itemCount);
				Array.Copy(left.measurementDataRanges, result.measurementDataRanges, left.itemCount);
				Array.Copy(right.measurementDataRanges, 0, result.measurementDataRanges, left.itemCount, right.itemCount);
			} else {
				GraphLineGroup source = left.itemCount != 0 ? left : right;
				if (source.itemCount != 0) {
					result.dataRange = source.dataRange;
					result.itemCount = source.itemCount;
					result.measurementTypes = new PlotGraph.MeasurementsType[result.itemCount];
					result.measurementDataRanges = new TeldeTix.Math.Range[result.itemCount];
					Array.Copy(source.measurementTypes, result.measurementTypes, source.itemCount);
					Array.Copy(source.measurementDataRanges, result.measurementDataRanges, source.itemCount);
				}
			}
			return result;
		}
	}

	/// <summary>
	/// Maps a value in [0, 1] onto the union of a set of float intervals, skipping the gaps between
	/// them, so evenly spaced inputs land evenly over the covered length only. Init uses it to
	/// spread hues over two hue bands.
	/// </summary>
	private struct Lerp
	{
		struct Subrange
		{
			public float start;
			public float end;
		}

		/// <summary>
		/// subranges is kept sorted by start, with subrangeCount entries in use; size is the sum of
		/// their lengths and is kept in step by AddSubrange.
		/// </summary>
		Subrange[] subranges;
		int subrangeCount;
		float size;

		private static Subrange Merge(Subrange left, Subrange right)
		{
			var start = Mathf.Min(left.start, right.start);
			var end = Mathf.Max(left.end, right.end);

			return new Subrange { start = start, end = end };
		}

		private static bool SubrangesIntersect(Subrange left, Subrange right)
		{
			return (!(left.end < right.start)) && (!(right.end < left.start));
		}


		/// <summary>
		/// Returns the position for a new interval: the first stored interval it touches (with
		/// merge set; endpoints that meet count as touching), or else the first one that starts
		/// after its end, or subrangeCount when it lies past all of them.
		/// </summary>
		int GetInsertionIndex(Subrange newSubrange, out bool merge)
		{
			merge = false;
			if (subrangeCount == 0)
				return 0;
			if (newSubrange.end < subranges[0].start)
				return 0;
			if (newSubrange.start > subranges[subrangeCount - 1].end)
				return subrangeCount;
			for (int i = 0; i < subrangeCount; ++i) {
				if (SubrangesIntersect(newSubrange, subranges[i])) {
					merge = true;
					return i;
				}
				if (newSubrange.end < subranges[i].start)
					return i;
			}
			return subrangeCount;
		}

		/// <summary>
		/// Adds an interval, swapping reversed bounds first. A touching interval is widened in
		/// place and size is adjusted by the change in its length; otherwise the new interval is
		/// inserted at its sorted position.
		/// </summary>
		public void AddSubrange(float start, float end)
		{
			if (start > end) {
				float t = start;
				start = end;
				end = t;
			}
			Subrange newSubrange = new Subrange { start = start, end = end };
			bool merge;
			int index = GetInsertionIndex(newSubrange, out merge);
			if (merge) {
				size -= subranges[index].end - subranges[index].start;
				subranges[index] = Merge(newSubrange, subranges[index]);
				size += subranges[index].end - subranges[index].start;
				return;
			}
			if (subranges == null)
				subranges = new Subrange[1];
			else if (subrangeCount == subranges.Length)
				Array.Resize(ref subranges, subrangeCount * 2);
			// Carries the new entry forward by swapping, which shifts every entry from index
			// onwards one slot to the right; the resize above guarantees that slot subrangeCount
			// exists.
			for (int i = index; i <= subrangeCount; ++i) {
				Subrange t = subranges[i];
				subranges[i] = newSubrange;
				newSubrange = t;
			}
			size += end - start;
			++subrangeCount;
		}

		/// <summary>
		/// Clamps value to [0, 1], scales it by the total covered length and walks the intervals
		/// until that length is used up. With Init's bands [0.044, 0.139] and [0.223, 0.79], size
		/// is 0.662. Apply(0.5) gives 0.331, which passes the first band (0.095) and lands 0.236
		/// into the second, returning 0.459; Apply(1) returns 0.79. With no intervals it logs an
		/// error and returns 0.
		/// </summary>
		public float Apply(float value)
		{
			if (subrangeCount == 0) {
				Debug.LogError("No subranges to work with");
				return 0;
			}
			value = Mathf.Clamp01(value);
			float upValue = value * size;
			float downValue = 0;
			for (int i = 0; i < subrangeCount; ++i) {
				float subrangeSize = subranges[i].end - subranges[i].start;
				if (upValue <= downValue + subrangeSize)
					return subranges[i].start + (upValue - downValue);
				downValue += subrangeSize;
			}
			return subranges[subrangeCount - 1].end;
		}
	}

	#endregion

	#region Public Section

	/// <summary>
	/// Raised from PassOnGUI whenever the time scroller's Render reports any action flag.
	/// </summary>
	public event Action<IPlotGraphExternalAxis> VisibleTimeRangeChanged;

	/// <summary>
	/// Init reads Session for axis ranges and hands it to each PlotGraph, so it must be set before
	/// Init; changing it afterwards only flags NeedLayout and does not rebuild the graphs.
	/// </summary>
	public SVSession Session {
		get {
			return session; 
		}
		set {
			session = value; 
			NeedLayout = true;
		}
	}


	public GUIStyle GraphBGStyle {
		get { return graphBGStyle; } 
		set {
			graphBGStyle = value; 
			NeedLayout = true;
		}
	}

	public TeldeTix.UnityEngine.GUIStyle GraphTitleStyle {
		get;
		set;
	}

	public TeldeTix.UnityEngine.GUIStyle GraphLegendStyle {
		get;
		set;
	}
				
	public int GraphTitleFontSize {
		get { return graphTitleFontSize; }
		set {
			graphTitleFontSize = value; 
			NeedLayout = true;
		}
	}
			
	public GraphColorSchemes.SchemeType? FixedColorScheme
	{
		get { return fixedColorScheme; }
		set
		{
			fixedColorScheme = value; 
			NeedLayout = true;
		}
	}
	
	public float GraphMarginsYPercent { 
		get { return graphMarginsYPercent; }
		set {
			graphMarginsYPercent = value; 
			NeedLayout = true;
		}
	}

	public int GraphMarginsYMillis { 
		get { return graphMarginsYMillis; }
		set {
			graphMarginsYMillis = value; 
			NeedLayout = true;
		}
	}
	
	public float GraphRectXPercent { 
		get { return graphRectXPercent; }
		set {
			graphRectXPercent = value; 
			NeedLayout = true;
		}
	}

	public float GraphMarginRight { 
		get { return graphMarginRight; }
		set {
			graphMarginRight = value; 
			NeedLayout = true;
		}
	}

	/// <summary>
	/// Set by Init and by the layout-affecting setters, and cleared by Layout; SetShownParts reads
	/// it to decide whether it may re-run DoLayout itself.
	/// </summary>
	public bool NeedLayout { get; private set; }

	/// <summary>
	/// Rebuilds all graphs from scratch. It destroys the previous GameObject, creates the time
	/// scroller, buckets measurementTypes by y range and regroups them, then creates and colours
	/// one PlotGraph per non-empty bucket. users restricts which users' data each graph asks for.
	/// </summary>
	public void Init(
		SessionStats sessionStats,
		SessionSegments subSessions,
		PlotGraph.MeasurementsType[] measurementTypes,
		params PlotGraph.UserNumber[] users)
	{
		Cleanup();

		float xAxisMin, xAxisMax;
		PlotGraph.GetXAxisRange(Session, out xAxisMin, out xAxisMax, true);
		timeScroller = new PlotGraphTimeScroller(
			PlotGraphTimeScroller.ViewMode.MediumZoomButtons,
			xAxisMin, xAxisMax, 10.0f);
		
		// groups is kept ordered by increasing y-range width, so the widest range ends up last,
		// which the creation loop below places at the top.
		LinkedList<GraphLineGroup> groups = new LinkedList<GraphLineGroup>();
		for (int measTypeIndex = 0; measTypeIndex < measurementTypes.Length; ++measTypeIndex) {
			string units;
			bool isPercentage;
			PlotGraph.GetYAxisCharacteristics(Session, measurementTypes[measTypeIndex], out isPercentage, out units, users);
			// Percentage measurements get the fixed range 0..1 and units "%", while all others use
			// the computed y-axis range and empty units, so percentages never share a bucket with
			// other measurements.
			var yAxisRange = (!isPercentage) ?
				PlotGraph.CalculateYAxisRange(Session, measurementTypes[measTypeIndex], SessionReview.CurrentSummary, true, users)
				: new TeldeTix.Math.Range(0, 1);
			GraphLineGroup group = new GraphLineGroup(isPercentage ? "%" : null);
			group.AddGraphLine(measurementTypes[measTypeIndex], yAxisRange);
			// Appends when the new width is at least the last bucket's width; otherwise inserts
			// before the first wider bucket. Example: with widths 5 and 20 already present, a
			// width of 10 goes between them, and a tie goes after the equal one. The inner loop
			// always finds a node, since the last one is wider.
			if (groups.Last == null)
				groups.AddLast(group);
			else {
				float range = Mathf.Abs(yAxisRange.Max - yAxisRange.Min);
				float smallerRange = Mathf.Abs(groups.Last.Value.dataRange.Max - groups.Last.Value.dataRange.Min);
				if (range >= smallerRange)
					groups.AddLast(group);
				else {
					for (LinkedListNode<GraphLineGroup> node = groups.First; node != null; node = node.Next) {
						smallerRange = Mathf.Abs(node.Value.dataRange.Max - node.Value.dataRange.Min);
						if (range < smallerRange) {
							groups.AddBefore(node, group);
							break;
						}
					}
				}
			}
		}

		// Merges buckets pairwise until there are at most three or no compatible pair is left.
		RegroupGraphLines(groups, 3);
		
		{
			// Collects the bucket holding each EMG measurement so the EMG lines can be pulled into
			// the EMGAbsolute bucket and drawn in one graph; the scan stops early once all five
			// are found.
			LinkedListNode<GraphLineGroup> node_EMGAbsolute = null;
			LinkedListNode<GraphLineGroup> node_EMGRMS = null;
			LinkedListNode<GraphLineGroup> node_EMGAbsoluteChannel2 = null;
			LinkedListNode<GraphLineGroup> node_EMGRaw = null;
			LinkedListNode<GraphLineGroup> node_EMGRawChannel2 = null;
			
			LinkedListNode<GraphLineGroup> groupIt = groups.First;
			while (groupIt != null) {
				GraphLineGroup group = groupIt.Value;
				if (group.ContainsGraphLine(PlotGraph.MeasurementsType.EMGAbsolute))
					node_EMGAbsolute = groupIt;
				if (group.ContainsGraphLine(PlotGraph.MeasurementsType.EMGRMS))
					node_EMGRMS = groupIt;
				if (group.ContainsGraphLine(PlotGraph.MeasurementsType.EMGAbsoluteChannel2))
					node_EMGAbsoluteChannel2 = groupIt;
				if (group.ContainsGraphLine(PlotGraph.MeasurementsType.EMGRaw))
					node_EMGRaw = groupIt;
				if (group.ContainsGraphLine(PlotGraph.MeasurementsType.EMGRawChannel2))
					node_EMGRawChannel2 = groupIt;
				if (node_EMGAbsolute != null && node_EMGRMS != null && node_EMGAbsoluteChannel2 != null && node_EMGRaw != null && node_EMGRawChannel2 != null)
					break;
				groupIt = groupIt.Next;
			}
			
			// Performs the same move that MoveGraphToGroup does for the other EMG types: EMGRMS is
			// taken out of its bucket and added, with its range, to the EMGAbsolute bucket.
			if (node_EMGAbsolute != node_EMGRMS && node_EMGAbsolute != null && node_EMGRMS != null) {
				GraphLineGroup group = node_EMGRMS.Value;
				TeldeTix.Math.Range graphLineDataRange;
				if (group.TryRemoveGraphLine(PlotGraph.MeasurementsType.EMGRMS, out graphLineDataRange)) {
					// Node values are structs, so the edited copy is written back, or the node is
					// removed when no line is left in it.
					if (group.itemCount == 0)
						groups.Remove(node_EMGRMS);
					else
						node_EMGRMS.Value = group;
					group = node_EMGAbsolute.Value;
					group.AddGraphLine(PlotGraph.MeasurementsType.EMGRMS, graphLineDataRange);
					node_EMGAbsolute.Value = group;
				}
			}

			MoveGraphToGroup(PlotGraph.MeasurementsType.EMGAbsoluteChannel2, node_EMGAbsoluteChannel2, node_EMGAbsolute);
			MoveGraphToGroup(PlotGraph.MeasurementsType.EMGRaw, node_EMGRaw, node_EMGAbsolute);
			MoveGraphToGroup(PlotGraph.MeasurementsType.EMGRawChannel2, node_EMGRawChannel2, node_EMGAbsolute);
		}

		
		// One slot per bucket; slots for empty buckets keep their defaults (no component, not
		// visible), because graphIndex still advances past them.
		graphNum = groups.Count;
		plotGraph = new PlotGraphComponent[graphNum];
		
		// All PlotGraph components live on this one GameObject, together with a camera that never
		// clears the screen; Cleanup destroys it and with it every graph.
		go = new GameObject("ECGGraph");
		go.AddComponent<Camera>();
		go.GetComponent<Camera>().clearFlags = CameraClearFlags.Nothing;
		// Walks the buckets from last to first, so the widest-range or most recently merged bucket
		// becomes graph 0, which DoLayout places at the top.
		var groupNode = groups.Last;
		for (int graphIndex = 0; graphIndex < graphNum; ++graphIndex) {
			GraphLineGroup groupToInit = groupNode.Value;
			if (groupToInit.itemCount == 0) {
				groupNode = groupNode.Previous;
				continue;
			}
			plotGraph[graphIndex].impl = go.AddComponent<PlotGraph>();
			plotGraph[graphIndex].impl.CommentsToIgnore = commentsToIgnore;
			plotGraph[graphIndex].impl.SetWantedUsers(users);
			plotGraph[graphIndex].visible = true;
			plotGraph[graphIndex].needsLayout = true;
			plotGraph[graphIndex].impl.SetMeasurementTypes(groupToInit.measurementTypes, groupToInit.itemCount);
			plotGraph[graphIndex].impl.typeAxisX = PlotGraph.AxisXLabelType.AutoTimeStamps;
			plotGraph[graphIndex].impl.showAxisYLabels = true;
			plotGraph[graphIndex].impl.pointSize = 5;
			plotGraph[graphIndex].impl.AAsize = 1.5f;
			plotGraph[graphIndex].impl.ShownMarkerTypes = shownMarkerTypes;
			plotGraph[graphIndex].impl.ShowMarkerText = showMarkerText;
			plotGraph[graphIndex].impl.CurrentMarkerPlacement = markerPlacement;
			plotGraph[graphIndex].impl.showAxisXLabels = false;
			plotGraph[graphIndex].impl.HideControls(PlotGraph.Controls.All);
			// Each graph takes its visible time window from this view, whose VisibleMin,
			// VisibleMax and GridData come from the shared time scroller.
			plotGraph[graphIndex].impl.ExternalXAxis = this;
			plotGraph[graphIndex].impl.init(Session, SessionReview.CurrentSummary);

			plotGraph[graphIndex].impl.LegendShown = PlotGraph.Legend.Shown.Always;

			// Only the percentage graph shows units on its y-axis labels; for the others, the
			// units are appended to each legend title below.
			plotGraph[graphIndex].impl.ShowYAxisLabelsUnits = groupToInit.units == "%";
			
			// Colors
			float v_magic = 0.99f;
			float s_magic = 0.72f;
			float h_magic_0 = 0.044f;
			float h_magic_1 = 0.79f;
			float h_magic_2 = 0.139f;
			float h_magic_3 = 0.223f;

			// Hues are drawn from two bands with a gap between them, and line colours are then
			// spread over those bands by position.
			var hr = new Lerp();
			hr.AddSubrange(h_magic_0, h_magic_2);
			hr.AddSubrange(h_magic_3, h_magic_1);
			
			// When several users are shown, or the only user is not user 1, every line's legend
			// names the user and each user gets its own slice of the hue domain.
			if (plotGraph[graphIndex].impl.ActualUsers.Count > 1 ||
				!plotGraph[graphIndex].impl.ActualUsers.Contains(PlotGraph.User.Number(1))) {
				// Splits [0, 1] into one slice per user, with gaps of half a nominal slice.
				// Example with 2 users: the nominal step is 0.5, delta is 0.25 and the step
				// becomes (1 - 0.25) / 2 = 0.375. User 0 uses [0, 0.375], and user 1 starts at
				// 0.375 + 0.25 = 0.625 and uses [0.625, 1]. With one user, the slice is the whole
				// range.
				float userStep = 1.0f / plotGraph[graphIndex].impl.ActualUsers.Count;
				float delta = userStep / 2;
				userStep = (1.0f - delta * (plotGraph[graphIndex].impl.ActualUsers.Count - 1)) / plotGraph[graphIndex].impl.ActualUsers.Count;
				StringBuilder sb = new StringBuilder();
				for (int measTypeIt = 0; measTypeIt < groupToInit.itemCount; ++measTypeIt) {
					var attributes = sessionStats.GetAttributes(groupToInit.measurementTypes[measTypeIt]);
					sb.Length = 0;
					sb.Append(attributes.Title);
					float userHueOffset = 0.0f;
					for (int userIndex = 0; userIndex < plotGraph[graphIndex].impl.ActualUsers.Count; ++userIndex) {
						string units = attributes.Units;
						if (string.IsNullOrEmpty(units))
							units = attributes.ShortUnits;
						// caretPos marks where the per-user suffix starts, so the suffix can be
						// cut off again and the title reused for the next user.
						int caretPos = sb.Length;
						// With a title, the suffix is " (User N)" plus ", units" when the y-axis
						// does not show them; without a title, only "(User N)" is used.
						if (sb.Length != 0) {
							sb.Append(" (User ");
							sb.Append(plotGraph[graphIndex].impl.ActualUsers[userIndex].Value);
							sb.Append(')');
							if (!plotGraph[graphIndex].impl.ShowYAxisLabelsUnits)
								if (!string.IsNullOrEmpty(units)) {
									sb.Append(',');
									sb.Append(' ');
									sb.Append(units);
								}
						} else {
							sb.Append("(User ");
							sb.Append(plotGraph[graphIndex].impl.ActualUsers[userIndex].Value);
							sb.Append(')');
						}

						// Within the user's slice, line k of n sits at k / (n - 1), with the
						// divisor at least 1, and the result is mapped through the hue bands;
						// saturation and value are fixed.
						var color = GraphTrainingPageGroupTraining.HSVToRGB(hr.Apply(Mathf.Lerp(userHueOffset, userHueOffset + userStep, measTypeIt / (float) Math.Max(groupToInit.itemCount - 1, 1))),
							s_magic, v_magic, 1f);
						plotGraph[graphIndex].impl.SetUserAttributes(groupToInit.measurementTypes[measTypeIt], PlotGraph.User.Index(userIndex), color, sb.ToString());
						
						sb.Remove(caretPos, sb.Length - caretPos);
						
						userHueOffset += userStep + delta;
					}
				}
			} else {
				// For single user 1, titles get ", units" appended unless the axis shows units or
				// either the title or the units are empty.
				for (int measTypeIt = 0; measTypeIt < groupToInit.itemCount; ++measTypeIt) {
					var attributes = sessionStats.GetAttributes(groupToInit.measurementTypes[measTypeIt]);
					string title = attributes.Title;
					string units = attributes.Units;
					if (string.IsNullOrEmpty(units))
						units = attributes.ShortUnits;
					if (!plotGraph[graphIndex].impl.ShowYAxisLabelsUnits && !string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(units)) {
						title += ", ";
						title += units;
					}

					// Several lines are spread from the first hue band's start (0.044) to the
					// second band's end (0.79); a lone line keeps the graph's default colour.
					var color =  groupToInit.itemCount > 1 ?
						GraphTrainingPageGroupTraining.HSVToRGB(hr.Apply(measTypeIt / (float) (groupToInit.itemCount - 1)), s_magic, v_magic, 1f)
						: plotGraph[graphIndex].impl.DefaultLineColor;
				    plotGraph[graphIndex].impl.SetUserAttributes(groupToInit.measurementTypes[measTypeIt]
						, PlotGraph.User.Index(0), color, title);
				}
			}
			
			groupNode = groupNode.Previous;
		}

		NeedLayout = true;
	}
	
	/// <summary>
	/// Sets graphNum to 0 so every per-graph loop does nothing, and destroys the shared GameObject
	/// together with its graph components; the time scroller and the plotGraph array are kept.
	/// </summary>
	public void Cleanup()
	{
		graphNum = 0;
		if (go != null) {
			UnityEngine.Object.Destroy(go);
			go = null;
		}
	}

	/// <summary>
	/// Forces a full layout of every graph, stores the scroll and dpi settings for DoLayout, hides
	/// the scroller's controls while printing and clears NeedLayout. Returns the content size that
	/// DoLayout computes.
	/// </summary>
	public Vector2 Layout(Vector2 windowSize, bool expandScrollableContent, bool printJobInProgress, int? dpi = null)
	{
		for (int graphIndex = 0; graphIndex < graphNum; ++graphIndex)
			plotGraph[graphIndex].needsLayout = true;
		this.expandScrollableContent = expandScrollableContent;
		this.dpi = dpi;
		timeScroller.ShowControls = !printJobInProgress;
		NeedLayout = false;
		return DoLayout(windowSize);
	}

	/// <summary>
	/// Stacks the visible graphs top to bottom, each getting an equal share of the height left
	/// after the time scroller and margins, then places the time scroller under the last graph.
	/// Returns the total content height with windowSize.x as the width, and stores windowSize for
	/// SetShownParts.
	/// </summary>
	private Vector2 DoLayout(Vector2 windowSize)
	{
		float x = windowSize.x;
		float y = 0;

		float yMargin;
		float yMinMarginHard = float.MaxValue;
		// With a dpi, the gaps come from millimetres. Example: dpi 300 gives 11.81 px/mm, so
		// GraphMarginsYMillis 6 gives floor(11.81 * 6 / 3) = 23 px between graphs and an inset cap
		// of floor(11.81 * 5) = 59 px. Without a dpi, the gap is ceil(0.2% of the height), e.g. 2
		// px for 800, and the cap stays float.MaxValue, so MakeInsetRect clamps nothing.
		if (dpi.HasValue) {
			float pxPerMM = dpi.Value / 25.4f;
			yMargin = Mathf.Floor(pxPerMM * GraphMarginsYMillis / 3.0f);
			yMinMarginHard = Mathf.Floor(pxPerMM * MaxPaddingMillis);
		} else
			yMargin = Mathf.Ceil(windowSize.y * 0.002f);
		timeScroller.LayoutDimensionY();
		float controlsHeight = timeScroller.Size.y;
		// The graph height reserves one margin per graph and assumes at least one graph. Example:
		// height 800, scroller 40, 3 graphs and margin 2 give (800 - 40 - 6) / 3 = 251.33, floored
		// to 251.
		float graphHeightF = Mathf.Max(graphNum, 1);
		graphHeightF = (windowSize.y - controlsHeight - yMargin * graphHeightF) / graphHeightF;
		graphHeightF = Mathf.Floor(graphHeightF);
		// A height change means every shown graph must be laid out again, not just moved.
		if (actualGraphHeight != graphHeightF) {
			actualGraphHeight = graphHeightF;
			for (int i = 0; i < graphNum; ++i)
				if (plotGraph[i].visible)
					plotGraph[i].needsLayout = true;
		}

		float maxX = 0;
		float currentWindowY = 0;
		int labelsPixelIncrementSum = 0;
		int labelsPixelIncrementCount = 0;
		for (int graphIndex = 0; graphIndex < graphNum; ++graphIndex)
		{
			if (!plotGraph[graphIndex].visible)
				continue;
			// The rect's x is y, which is always 0, and its width is the whole window width.
			Rect unitRect = new Rect {
				x = y,
				y = currentWindowY,
				width = x,
				height = graphHeightF
			};
			unitRect = MakeInsetRect(unitRect, yMinMarginHard);
			// Graphs that need layout have their axes laid out first, so maxX can collect the
			// largest plot-area left edge; the others are only moved to their new position.
			if (plotGraph[graphIndex].needsLayout) {
				plotGraph[graphIndex].impl.BeginLayout(unitRect);
				plotGraph[graphIndex].impl.LayoutAxes();
				Rect r = plotGraph[graphIndex].impl.GraphRect;
				if (r.x > maxX)
					maxX = r.x;
				int labelsPixelIncrement = plotGraph[graphIndex].impl.XAxisLabelPixelIncrement;
				labelsPixelIncrementSum += labelsPixelIncrement;
				++labelsPixelIncrementCount;
			}
			else
				plotGraph[graphIndex].impl.Position = unitRect.position;
			currentWindowY += graphHeightF + yMargin;
		}
		// Drops the margin added after the last graph, so the scroller sits right under it.
		if (currentWindowY > 0)
			currentWindowY -= yMargin;
		
		// The scroller's label spacing is the integer average of the spacings of the graphs laid
		// out in this pass; it is left unchanged if none were laid out.
		if (labelsPixelIncrementCount != 0)
			timeScroller.LabelsPixelIncrement = labelsPixelIncrementSum / labelsPixelIncrementCount;
		
		float maxTextWidth = 0;
		for (int graphIndex = 0; graphIndex < graphNum; ++graphIndex)
		{
			// Second pass: for each freshly laid-out graph, the shortfall of its plot-area x from
			// maxX is passed to layout, and the time scroller is later placed at maxX.
			// maxTextWidth keeps the widest plot area after EndLayout and is used to size the
			// scroller.
			if (plotGraph[graphIndex].visible && plotGraph[graphIndex].needsLayout) {
				Rect r = plotGraph[graphIndex].impl.GraphRect;
				int increment = (int) Mathf.FloorToInt(maxX - r.x);
				plotGraph[graphIndex].impl.layout(increment);
				plotGraph[graphIndex].impl.EndLayout();
				r = plotGraph[graphIndex].impl.GraphRect;
				if (r.width > maxTextWidth)
					maxTextWidth = r.width;
				plotGraph[graphIndex].needsLayout = false;
			}
		}
		
		timeScroller.LayoutDimensionX(maxTextWidth);
		timeScroller.Position = new Vector2(maxX, currentWindowY);
		controlsHeight = timeScroller.Size.y;
		currentWindowY += controlsHeight;

		intrinsicContentSize = new Vector2(windowSize.x, currentWindowY);
		this.windowSize = windowSize;
		return intrinsicContentSize;
	}

	/// <summary>
	/// Draws the time scroller first, so its flags drive this frame's scroll events, then draws the
	/// separators and each visible graph. offset and windowSize describe the scrolled viewport in
	/// content coordinates.
	/// </summary>
	public void PassOnGUI(Vector2 offset, float? markTime, bool isMouseOverView, bool acceptUserInput)
	{
		// Built lazily from GUI.skin, which is only reachable during OnGUI; vertical padding is
		// removed for the separator boxes.
		if (boxStyle == null) {
			boxStyle = new GUIStyle(GUI.skin.box);
			boxStyle.padding.top = 0;
			boxStyle.padding.bottom = 0;
		}
		
		// A markTime outside the visible window moves the window so the mark sits one grid step
		// after its left edge.
		if (markTime.HasValue &&
		    (markTime.Value < timeScroller.CurrentTime ||
		     markTime.Value > timeScroller.CurrentTime + timeScroller.VisibleTimeRange)
		    ) {
			timeScroller.CurrentTime = markTime.Value - timeScroller.GridData.increment;
		}

		// When input is not accepted, the mouse is moved just outside the scroller for its Render
		// call, so the scroller ignores hover and clicks; the position is restored before the
		// graphs are drawn.
		Vector2 originalMousePosition = Event.current.mousePosition;
		if (!acceptUserInput)
			Event.current.mousePosition = timeScroller.Position - Vector2.one; // position just outside the time scroller
		var timeScrollerFlags = timeScroller.Render();
		if (!acceptUserInput)
			Event.current.mousePosition = originalMousePosition;
		// True when the Scroll bit is set; StartedScrolling and StoppedScrolling fire only when
		// that bit changes between set and unset.
		if ((timeScrollerFlags | PlotGraphTimeScroller.ActionFlag.Scroll) == timeScrollerFlags) {
			if (!timeScrollerScrollingInProgress) {
				timeScrollerScrollingInProgress = true;
				if (StartedScrolling != null)
					StartedScrolling(this);
			}
		} else if (timeScrollerScrollingInProgress) {
			timeScrollerScrollingInProgress = false;
			if (StoppedScrolling != null)
				StoppedScrolling(this);
		}

		if (timeScrollerFlags != 0 && VisibleTimeRangeChanged != null)
			VisibleTimeRangeChanged(this);

		{
			
			int row = 0;
			float lastRowEndY = 0;
			// Between each pair of consecutive visible graphs, draws a box at 30% alpha filling
			// the gap from the previous graph's bottom to this graph's top, across this graph's
			// width; GUI.color is restored afterwards.
			for (int graphIndex = 0; graphIndex < graphNum; ++graphIndex) {
				if (plotGraph[graphIndex].visible) {
					Rect graphRect = plotGraph[graphIndex].impl.GetGraphRect();

					if (row != 0) {
						Color originalColor = GUI.color;
						float originalAlpha = originalColor.a;
						originalColor.a = 0.3f;
						GUI.color = originalColor;
						GUI.Box(new Rect {
							x = graphRect.x,
							y = lastRowEndY,
							width = graphRect.width,
							height = graphRect.y - lastRowEndY,
						}, GUIContent.none, boxStyle);
						originalColor.a = originalAlpha;
						GUI.color = originalColor;
					}
					row++;
					
					lastRowEndY = graphRect.yMax;
				}
			}

			// Each graph is told which part of its Frame lies in the viewport, as fractions of its
			// size. Example: a frame spanning y 300..550, with offset.y 400 and windowSize.y 800,
			// clips to 400..550, giving y 0.4 and height 0.6. A graph outside the viewport on an
			// axis keeps 0 on that axis.
			for (int graphIndex = 0; graphIndex < graphNum; ++graphIndex) {
				if (plotGraph[graphIndex].visible) {
					plotGraph[graphIndex].impl.MarkTime = markTime;
					Rect visibleRect = new Rect();
					Rect plotGraphClinetFrame = plotGraph[graphIndex].impl.Frame;
					{
						var min = Mathf.Max(offset.x, plotGraphClinetFrame.x);
						var max = Mathf.Min(offset.x + windowSize.x, plotGraphClinetFrame.xMax);
						if (max > min)
						{
							visibleRect.x = (min - plotGraphClinetFrame.x) / plotGraphClinetFrame.width;
							visibleRect.width = (max - min) / plotGraphClinetFrame.width;
						}
					}
					{
						var min = Mathf.Max(offset.y, plotGraphClinetFrame.y);
						var max = Mathf.Min(offset.y + windowSize.y, plotGraphClinetFrame.yMax);
						if (max > min)
						{
							visibleRect.y = (min - plotGraphClinetFrame.y) / plotGraphClinetFrame.height;
							visibleRect.height = (max - min) / plotGraphClinetFrame.height;
						}
					}
					plotGraph[graphIndex].impl.render(visibleRect, isMouseOverView);
				}
			}
		}
	}

	public event Action<IPlotGraphExternalAxis> StartedScrolling;
	public event Action<IPlotGraphExternalAxis> StoppedScrolling;

	/// <summary>
	/// Reports one part per graph slot, with Id equal to the slot index and an empty description,
	/// and returns the slot count; parts may be null to get only the count.
	/// </summary>
	public int GetAllParts(ICollection<MMPageBase.Part> parts)
	{
		int result = graphNum;
		if (parts != null)
			for (int p = 0; p < graphNum; ++p)
				parts.Add(new MMPageBase.Part {
					Id = p,
					Description = "",
				});
		return result;
	}

	/// <summary>
	/// Returns how many graphs are shown and, if parts is not null, adds the index of each shown
	/// graph as a boxed int, which is the form SetShownParts and IsPartEntirelyVisibleInRect cast
	/// back.
	/// </summary>
	public int GetShownParts(ICollection<object> parts)
	{
		int result = 0;
		for (int p = 0; p < graphNum; ++p)
			if (plotGraph[p].visible)
				++result;
		if (parts != null) {
			int indexInAll = 0;
			for (int p = 0; p < graphNum; ++p) {
				if (plotGraph[p].visible)
					parts.Add(indexInAll);
				++indexInAll;
			}
		}
		return result;
	}

	public UnityEngine.Vector2 IntrinsicContentSize { 
		get { return intrinsicContentSize; }
	}

	/// <summary>
	/// Shows exactly the graph indices listed in parts and hides the rest; each element must be an
	/// int within 0..graphNum - 1. A newly shown graph that still needs a full layout raises
	/// NeedLayout for the caller. Unless NeedLayout ends up true, the stack is re-laid out at once
	/// with the last windowSize.
	/// </summary>
	public void SetShownParts(IEnumerable<object> parts)
	{
		for (int p = 0; p < graphNum; ++p)
			plotGraph[p].visible = false;
		int index = 0;
		foreach (int p in parts) {
			plotGraph[p - index].visible = true;
			if (plotGraph[p - index].needsLayout)
				NeedLayout = true;
		}
		if (!NeedLayout)
			DoLayout(windowSize);
	}

	/// <summary>
	/// part is a graph index; returns true only when that graph is shown and both corners of its
	/// Frame lie within rect.
	/// </summary>
	public bool IsPartEntirelyVisibleInRect(object part, UnityEngine.Rect rect)
	{
		int indexInShown = 0;
		int indexInAll = (int)part;
		if (!plotGraph[indexInAll - indexInShown].visible)
			return false;
		if (rect.Contains(plotGraph[indexInAll - indexInShown].impl.Frame.min))
			return rect.Contains(plotGraph[indexInAll - indexInShown].impl.Frame.max);
		return false;
	}

	/// <summary>
	/// Pushes the font provider to every graph and to the time scroller; nothing is stored, so
	/// graphs built by a later Init do not receive it.
	/// </summary>
	public FontProvider FontProvider {
		set {
			for (int p = 0; p < graphNum; ++p)
				plotGraph[p].impl.FontProvider = value;
			timeScroller.FontProvider = value;
		}
	}

	/// <summary>
	/// Takes the rectangle that Calc.SizeRectInRect gives for factors 0.98 and 1.0 centred in
	/// outerRect, then limits the gap above and below it to maxPadding.
	/// </summary>
	private static Rect MakeInsetRect(Rect outerRect, float maxPadding)
	{
		Rect inRect = Calc.SizeRectInRect(outerRect, 0.98f, 1.0f, Calc.Align.CenterCenter);
		if (inRect.y - outerRect.y > maxPadding)
			inRect.y = outerRect.y + maxPadding;
		if (outerRect.yMax - inRect.yMax > maxPadding)
			inRect.yMax = outerRect.yMax - maxPadding;
		return inRect;
	}

	public bool IsEditMode {
		get;
		set;
	}

	public bool SaveSessionChanges(string sessionFileName, float minSessionDuration = 0.0f)
	{
		Debug.LogError("Not implemented");
		return true;
	}

	public void RestoreOriginalSession(string sessionFileName)
	{
		Debug.LogError("Not implemented");
	}
	
	public void SkipLocalSessionChanges()
	{
		Debug.LogError("Not implemented");
	}
	
	public void AddMarker(string markerText)
	{
		Debug.LogError("Not implemented");
	}

	/// <summary>
	/// Stored so that graphs created by a later Init use it, and applied to the current graphs.
	/// </summary>
	public PlotGraph.MarkerPlacement MarkerPlacement {
		set {
			markerPlacement = value;
			for (int p = 0; p < graphNum; ++p)
				plotGraph[p].impl.CurrentMarkerPlacement = value;
		}
	}

	public bool ShowMarkerText {
		set {
			showMarkerText = value;
			for (int p = 0; p < graphNum; ++p)
				plotGraph[p].impl.ShowMarkerText = value;
		}
	}
	
	/// <summary>
	/// Adds the given marker types to the stored mask with bitwise OR and tells each graph to show
	/// them.
	/// </summary>
	public void ShowMarkers(PlotGraph.MarkerType shownMarkerTypes)
	{
		this.shownMarkerTypes |= shownMarkerTypes;
		for (int p = 0; p < graphNum; ++p)
			plotGraph[p].impl.ShowMarkers(shownMarkerTypes);
	}

	/// <summary>
	/// Clears the given bits from the stored mask and tells each graph to hide them.
	/// </summary>
	public void HideMarkers(PlotGraph.MarkerType hiddenMarkerTypes)
	{
		shownMarkerTypes &= ~hiddenMarkerTypes;
		for (int p = 0; p < graphNum; ++p)
			plotGraph[p].impl.HideMarkers(hiddenMarkerTypes);
	}

	public PlotGraph.MarkerType ShownMarkerTypes {
		set {
			shownMarkerTypes = value;
			for (int p = 0; p < graphNum; ++p)
				plotGraph[p].impl.ShownMarkerTypes = value;
		}
	}

	/// <summary>
	/// The visible window is [CurrentTime, CurrentTime + VisibleTimeRange] of the shared time
	/// scroller.
	/// </summary>
	public float VisibleMin {
		get { return timeScroller.CurrentTime; }
	}

	public float VisibleMax {
		get { return timeScroller.CurrentTime + timeScroller.VisibleTimeRange; }
	}
	
	public Calc.GraphAxis GridData {
		get {
			return timeScroller.GridData;
		}
	}

	public bool ScrollingInProgress {
		get { return timeScrollerScrollingInProgress; }
	}

	public MMPageBase.Orientation PreferredOrientation {
		get { return MMPageBase.Orientation.Landscape; }
	}

	#endregion

	#region Private Section

	/// <summary>
	/// Moves one line type from oldGroupNode's bucket to newGroupNode's, removing the old node from
	/// its list when it becomes empty. Nothing happens when either node is null, both are the same
	/// bucket, or the old bucket does not hold the type.
	/// </summary>
	static void MoveGraphToGroup(PlotGraph.MeasurementsType graphMeasurementType, LinkedListNode<GraphLineGroup> oldGroupNode, LinkedListNode<GraphLineGroup> newGroupNode)
	{
		if (newGroupNode == oldGroupNode ||
			newGroupNode == null || oldGroupNode == null)
			return;
		
		GraphLineGroup oldGroup = oldGroupNode.Value;
		TeldeTix.Math.Range graphLineDataRange;
		if (oldGroup.TryRemoveGraphLine(graphMeasurementType, out graphLineDataRange)) {
			if (oldGroup.itemCount == 0)
				oldGroupNode.List.Remove(oldGroupNode);
			else
				oldGroupNode.Value = oldGroup;
			
			GraphLineGroup newGroup = newGroupNode.Value;
			newGroup.AddGraphLine(graphMeasurementType, graphLineDataRange);
			newGroupNode.Value = newGroup;
		}
	}

	/// <summary>
	/// Merges one pair of buckets per call and recurses until there are at most minGroupCount
	/// buckets or no pair passes CanBeMerged. allEmpty selects the scoring: null or false scores
	/// pairs by overlap, and true scores them by the narrowness of the merged range. The merged
	/// bucket is appended at the end of the list.
	/// </summary>
	static void RegroupGraphLines(LinkedList<GraphLineGroup> existingGroups, int minGroupCount, bool? allEmpty = null)
	{
		// Fewer than two buckets leave nothing to merge.
		if (existingGroups.Count < 2 || existingGroups.Count <= minGroupCount)
			return;

		bool grouped = false;
		
		LinkedListNode<GraphLineGroup> best0 = null;
		LinkedListNode<GraphLineGroup> best1 = null;
	
		float bestCriterion = 0;

		var it0 = existingGroups.First;
		var end = existingGroups.Last;

		bool allZero = true;
		// Tries every pair with it0 before it1; it0 never reaches the last node, since that node
		// has no later partner.
		while (it0 != end) {
			bool bestFound = false;
			var it1 = it0.Next;
			while (it1 != null) {
				if (!GraphLineGroup.CanBeMerged(it0.Value, it1.Value)) { // implementation of Merge() does check DataRange for compatibility
					it1 = it1.Next;
					continue;
				}
				allZero = false;
				// Buckets with units (the "%" ones) are merged with their first compatible partner
				// at once, with no scoring.
				if (it0.Value.units.Length != 0) {
					bestFound = true;
					best0 = it0;
					best1 = it1;
					break;
				} else if (!allEmpty.GetValueOrDefault())
				{
					// In overlap mode, a pair of empty ranges is skipped.
					if (it0.Value.dataRange.Type == TeldeTix.Math.RangeType.Empty 
						&& it1.Value.dataRange.Type == TeldeTix.Math.RangeType.Empty)
					{
						it1 = it1.Next;
						continue;
					}

					allEmpty = false;
					// The score is the smaller of the two ratios own width / merged width, which
					// favours pairs whose ranges nearly coincide. Example: [0, 10] and [5, 15]
					// merge to width 15, giving ratios of 1.5 and 1.5 and a score of 0.67, while
					// [0, 10] and [0, 100] score 1 / max(10, 1) = 0.1. An empty side counts as
					// ratio 0.
					TeldeTix.Math.Range mergedDataRange = TeldeTix.Math.Range.Merge(it0.Value.dataRange, it1.Value.dataRange);
					float relativeMergedRange = Mathf.Abs(mergedDataRange.Max - mergedDataRange.Min);
					float leftRelativeRange = it0.Value.dataRange.Type != TeldeTix.Math.RangeType.Empty ?
						relativeMergedRange / Mathf.Abs(it0.Value.dataRange.Max - it0.Value.dataRange.Min) : 0;
					float rightRelativeRange = it1.Value.dataRange.Type != TeldeTix.Math.RangeType.Empty ?
						relativeMergedRange / Mathf.Abs(it1.Value.dataRange.Max - it1.Value.dataRange.Min) : 0;
					float dataRangesIntersection = 1.0f / Mathf.Max(leftRelativeRange, rightRelativeRange);
						if (dataRangesIntersection > bestCriterion) {
							bestCriterion = dataRangesIntersection;
						best0 = it0;
						best1 = it1;
					}
				}
				else
				{
					// Narrowness mode: a pair whose merged range reports Empty is merged at once;
					// otherwise, the pair with the smallest merged width wins.
					var merged = TeldeTix.Math.Range.Merge(it0.Value.dataRange, it1.Value.dataRange);
					if (merged.Type == TeldeTix.Math.RangeType.Empty) {
						bestFound = true;
						best0 = it0;
						best1 = it1;
						break;
					}
					var mergedWeight = 1.0f / Mathf.Abs(merged.Max - merged.Min);
					if (mergedWeight > bestCriterion) {
						bestCriterion = mergedWeight;
						best0 = it0;
						best1 = it1;
					}
				}
				it1 = it1.Next;
			}
			if (bestFound)
				break;
			it0 = it0.Next;
		}
		
		// No pair passed CanBeMerged, so the recursion stops here.
		if (allZero)
			return;

		grouped = false;
		if (best0 != null && best1 != null) {
			GraphLineGroup mergedGroup = GraphLineGroup.Merge(best0.Value, best1.Value);
			existingGroups.Remove(best0);
			existingGroups.Remove(best1);
			existingGroups.AddLast(mergedGroup);
			grouped = true;
		}
		// A pass that merged nothing switches the next call to narrowness mode, and once in that
		// mode the recursion stays there.
		if (allEmpty.HasValue)
			RegroupGraphLines(existingGroups, minGroupCount, allEmpty.Value || !grouped);
		else
			RegroupGraphLines(existingGroups, minGroupCount, !grouped ? (bool?) true : null);
	}
	
	/// <summary>
	/// Handed to every PlotGraph through CommentsToIgnore in Init.
	/// </summary>
	private static readonly string[] commentsToIgnore = new[] { "Error measuring heart rate (movement error)" };

	private SVSession session;
	private GUIStyle graphBGStyle;
	private float graphMarginsYPercent;
	private int graphMarginsYMillis;
	private float graphRectXPercent;
	private float graphMarginRight;
	private int graphNum;
	/// <summary>
	/// Indexed from top to bottom, with length graphNum as of the last Init.
	/// </summary>
	private PlotGraphComponent[] plotGraph;
	private GameObject go;
	private PlotGraph.MarkerPlacement markerPlacement;
	private PlotGraphTimeScroller timeScroller;
	private bool expandScrollableContent;
	private int? dpi;
	private const bool AllGraphsOnOnePage = true;
	private float actualGraphHeight;
	private GUIStyle boxStyle;
	private bool timeScrollerScrollingInProgress;

	private int graphTitleFontSize = 14;
	private GraphColorSchemes.SchemeType? fixedColorScheme = GraphColorSchemes.SchemeType.HighContrast;

	private UnityEngine.Vector2 intrinsicContentSize = UnityEngine.Vector2.zero;
	private UnityEngine.Vector2 windowSize = UnityEngine.Vector2.zero;

	/// <summary>
	/// Kept so graphs built by the next Init start with the current marker settings; starts as Any.
	/// </summary>
	PlotGraph.MarkerType shownMarkerTypes = PlotGraph.MarkerType.Any;

	private bool showMarkerText = true;
	
	#endregion
}
