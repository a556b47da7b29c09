/*
 * Lays out, animates and drives a page of graph views around a table of value cells. The page
 * holds top-left and top-right graphs in one or two rows, an optional extra column at the top
 * right, an optional bottom-left graph and a switchable set of bottom-right graphs beside the
 * table. Configure stores a Setup and resets the buttons and slide states. Layout computes every
 * rectangle, Render draws the buttons and acts on clicks, and Update advances slides and retries a
 * deferred run. Run, stop, reset, pause and resume reach graphs implementing IRunnableGraph
 * through AllGraphs; a null TopRightGraph1 means unconfigured, and most members then return early.
 */
using System.Collections.Generic;
using UnityEngine;

using Environment = System.Environment;

using TeldeTix;
using TeldeTix.Diagnostics;

using Object = UnityEngine.Object;
using Texture = UnityEngine.Texture;

using System;

public class GraphTrainingPioneerGraphManager
{
	/// <summary>
	/// Value-type bundle of layout fractions, font sizes and graph slots handed to Configure. The
	/// manager keeps its own copy, so later edits to a caller's Setup have no effect, but the
	/// arrays and graph objects inside are shared references.
	/// </summary>
	public struct Setup
	{
		/// <summary>
		/// Built through the private constructor with loadDefault true. A plain new Setup() instead
		/// leaves every number at zero and every slot null, which is what DestroyGraphs assigns to
		/// return the manager to its unconfigured state.
		/// </summary>
		public static readonly Setup Default = new Setup(true);

		/// <summary>
		/// Fraction of bounds width for the top-right graphs plus any extra column; the top-left
		/// column gets the rest, e.g. 1000 wide with 0.92 leaves 80 pixels for the top-left column
		/// including its spacing.
		/// </summary>
		public float TopRightGraphPercentWidth { get; set; }
		/// <summary>
		/// Fraction of bounds width given to the extra top-right column when its first graph is
		/// visible; that width comes out of the top-right graphs, not out of the top-left column.
		/// </summary>
		public float TopRightAdditionalGraphPercentWidth { get; set; }
		/// <summary>
		/// Width fraction of the bottom-right graph, used only when a BottomLeftGraph exists;
		/// otherwise that graph fills from the left bound up to the table.
		/// </summary>
		public float BottomRightGraphPercentWidth { get; set; }

		/// <summary>
		/// Lower bound and starting value of the table-width search in Layout, as a fraction of
		/// bounds width.
		/// </summary>
		public float TableOfCellsDefaultPercentWidth { get; set; }
		/// <summary>
		/// Upper bound of that search; ignored when a BottomLeftGraph exists, in which case the
		/// search range collapses to the default width.
		/// </summary>
		public float TableOfCellsMaxPercentWidth { get; set; }

		/// <summary>
		/// Divisor of bounds width that gives the smallest bottom-row height, e.g. 1000 / 6 floors
		/// to 166; capped by the maximum height below.
		/// </summary>
		public float BottomGraphsDefaultRatio { get; set; }
		/// <summary>
		/// Largest share of bounds height the bottom row may take during the height search; 600 *
		/// 0.5 gives 300.
		/// </summary>
		public float BottomGraphsMaxPercentHeight { get; set; }

		/// <summary>
		/// Multiplied by the content height, not width, to give the pixel gap around and between
		/// all graphs; 640 * 0.02 = 12.8.
		/// </summary>
		public float GraphSpacingPercent { get; set; }
		/// <summary>
		/// Font sizes handed to every table cell before each table layout pass; LayoutTableOfCells
		/// then applies the smallest size any cell reports to all cells.
		/// </summary>
		public int CellButtonFontSize { get; set; }
		/// <summary>
		/// The target the Layout search tries to keep: a table layout whose smallest reported value
		/// font falls below this makes the search try a taller bottom row or a wider table.
		/// </summary>
		public int CellValueFontSize { get; set; }
		public int CellLabelFontSize { get; set; }
		/// <summary>
		/// Slide acceleration in visibility fraction per second squared; hiding starts at this
		/// speed and speeds up, showing slows down by it.
		/// </summary>
		public float OptionalPagePartSlidingAccelerationPercent { get; set; }
		/// <summary>
		/// Height of the toggle buttons as a fraction of bounds height; also used to give the top
		/// graphs' autorange buttons the same pixel height.
		/// </summary>
		public float ToggleVisibilityButtonPercentHeight { get; set; }
		/// <summary>
		/// Share of the top area height, after one spacing, given to the lower top row
		/// (TopRightGraph2 and TopLeftGraph2) when either exists; the first-row graphs take the
		/// rest.
		/// </summary>
		public float TopRightGraph2PercentHeight { get; set; }

		/// <summary>
		/// Pixel gap between table cells, horizontally and vertically.
		/// </summary>
		public float CellSpacing { get; set; }
		/// <summary>
		/// Cells per table row; LayoutTableOfCells divides by it, so it must not be zero.
		/// </summary>
		public int CellsPerRow { get; set; }

		/// <summary>
		/// TopRightGraph1 doubles as the configured flag, and Layout, ResetGraphs and DestroyGraphs
		/// use TopLeftGraph1 without a null check, so both are expected whenever a layout is
		/// configured.
		/// </summary>
		public IGraphSite TopLeftGraph1 { get; set; }
		public IGraphSite TopLeftGraph2 { get; set; }

		public IGraphSite TopRightGraph1 { get; set; }
		public IGraphSite TopRightGraph2 { get; set; }

		/// <summary>
		/// Single extra top-right graph; when set it takes precedence over TopRightAdditionalGraphs
		/// in AllGraphs, Layout and the enable and depth setters, which use else-if.
		/// </summary>
		public IGraphSite TopRightAdditionalGraph { get; set; }
		/// <summary>
		/// Stacked extra graphs; entry 0 is placed at the top, and its visibility and position
		/// stand for the whole column in Layout and the toggle logic.
		/// </summary>
		public IGraphSite[] TopRightAdditionalGraphs { get; set; }

		public IGraphSite BottomLeftGraph { get; set; }
		/// <summary>
		/// Alternatives for the bottom-right slot; only one is visible at a time, the first becomes
		/// active on Configure, and with two or more a dropdown picks among them.
		/// </summary>
		public IGraphSite[] BottomRightGraphs { get; set; }

		/// <summary>
		/// One table slot; an entry whose View is null leaves no cell but still counts toward row
		/// breaks.
		/// </summary>
		public struct TableCell
		{
			/// <summary>
			/// When true the cell keeps the button font it already has instead of the table-wide
			/// minimum; null counts as false.
			/// </summary>
			public bool? KeepOwnButtonFontSize { get; set; }
			public DisplayCell View { get; set; }
		}
		/// <summary>
		/// Cells in row-major order, CellsPerRow per row.
		/// </summary>
		public TableCell[] Table { get; set; }

		/// <summary>
		/// When true, RunGraphs, StopGraphs and ResetGraphs only log an error, while PauseGraphs
		/// and ResumeGraphs skip their running checks and consistency resets.
		/// </summary>
		public bool ReviewMode { get; set; }

		/// <summary>
		/// Field-by-field copy; graph slots and arrays are reference types, so both Setups share
		/// the same graph objects and arrays.
		/// </summary>
		public Setup(Setup other)
		{
			// Assigning a zeroed struct first satisfies the struct constructor's
			// definite-assignment rule before any auto-property setter runs.
			this = new Setup();

			BottomGraphsDefaultRatio = other.BottomGraphsDefaultRatio;
			BottomGraphsMaxPercentHeight = other.BottomGraphsMaxPercentHeight;
			TopRightGraphPercentWidth = other.TopRightGraphPercentWidth;
			TopRightAdditionalGraphPercentWidth = other.TopRightAdditionalGraphPercentWidth;
			BottomRightGraphPercentWidth = other.BottomRightGraphPercentWidth;
			TableOfCellsDefaultPercentWidth = other.TableOfCellsDefaultPercentWidth;
			TableOfCellsMaxPercentWidth = other.TableOfCellsMaxPercentWidth;
			GraphSpacingPercent = other.GraphSpacingPercent;
			CellButtonFontSize = other.CellButtonFontSize;
			CellValueFontSize = other.CellValueFontSize;
			CellLabelFontSize = other.CellLabelFontSize;
			OptionalPagePartSlidingAccelerationPercent = other.OptionalPagePartSlidingAccelerationPercent;
			ToggleVisibilityButtonPercentHeight = other.ToggleVisibilityButtonPercentHeight;
			TopRightGraph2PercentHeight = other.TopRightGraph2PercentHeight;
			CellSpacing = other.CellSpacing;
			CellsPerRow = other.CellsPerRow;
			TopLeftGraph1 = other.TopLeftGraph1;
			TopLeftGraph2 = other.TopLeftGraph2;
			TopRightGraph1 = other.TopRightGraph1;
			TopRightGraph2 = other.TopRightGraph2;
			TopRightAdditionalGraph = other.TopRightAdditionalGraph;
			TopRightAdditionalGraphs = other.TopRightAdditionalGraphs;
			BottomLeftGraph = other.BottomLeftGraph;
			BottomRightGraphs = other.BottomRightGraphs;
			Table = other.Table;
			ReviewMode = other.ReviewMode;
		}
		/// <summary>
		/// Private so that only Default uses it; with loadDefault false it yields the same all-zero
		/// Setup as new Setup().
		/// </summary>
		private Setup(bool loadDefault)
		{
			this = new Setup();

			if (loadDefault)
			{
				BottomGraphsDefaultRatio = 6f;
				BottomGraphsMaxPercentHeight = 0.5f;
				TopRightGraphPercentWidth = 0.92f;
				TopRightAdditionalGraphPercentWidth = 0.46f;
				BottomRightGraphPercentWidth = 0.61f;
				TableOfCellsDefaultPercentWidth = 0.31f;
				TableOfCellsMaxPercentWidth = 0.5f;
				GraphSpacingPercent = 0.02f;
				CellButtonFontSize = 15;
				CellValueFontSize = 28;
				CellLabelFontSize = 11;
				OptionalPagePartSlidingAccelerationPercent = 1.1f;
				ToggleVisibilityButtonPercentHeight = 0.04f;
				TopRightGraph2PercentHeight = 0.5f;
				CellSpacing = 1;
				CellsPerRow = 3;
				TopLeftGraph1 = null;
				TopLeftGraph2 = null;
				TopRightGraph1 = null;
				TopRightGraph2 = null;
				TopRightAdditionalGraph = null;
				TopRightAdditionalGraphs = null;
				BottomLeftGraph = null;
				BottomRightGraphs = null;
				Table = null;
				ReviewMode = false;
			}
		}
	}

	/// <summary>
	/// Returns a copy of the stored struct, so changing it does not touch the manager; pass a
	/// changed copy back through Configure instead.
	/// </summary>
	public Setup CurrentSetup
	{
		get { return setup; }
	}
	/// <summary>
	/// Starts as Default with no graphs, so until Configure supplies TopRightGraph1 the public
	/// members do nothing.
	/// </summary>
	private Setup setup = Setup.Default;

	/// <summary>
	/// Pixel gap recomputed by each Layout from GraphSpacingPercent and the content height, and
	/// reused by the per-frame slide updates.
	/// </summary>
	private float graphSpacing;

	/// <summary>
	/// Page regions that can be slid away with a toggle button; Count sizes optionalPagePartsStates
	/// and bounds the loops in Render and Update.
	/// </summary>
	private enum OptionalPagePart
	{
		BottomGraphs,
		TopLeftGraph,
		TopRightAdditionalGraph,
		Count
	}
	/// <summary>
	/// Normal and Hidden are resting states; Disappearing and Appearing are advanced frame by frame
	/// by UpdateOptionalPartState.
	/// </summary>
	private enum OptionalPagePartVisibilityState
	{
		Normal,
		Disappearing,
		Appearing,
		Hidden
	}

	/// <summary>
	/// Per-part animation state kept in an array of structs; code writes through
	/// optionalPagePartsStates[n] directly, since copying an element into a local would change only
	/// the copy.
	/// </summary>
	private struct OptionalPagePartState
	{
		/// <summary>
		/// Rate of change of visibilityPercent per second.
		/// </summary>
		public float slidingSpeedPercent;
		/// <summary>
		/// 1 when the part is fully in place, 0 when fully slid away; Layout multiplies the part's
		/// extent by it to place the part partly off its slot.
		/// </summary>
		public float visibilityPercent;
		public OptionalPagePartVisibilityState visibilityState;
		/// <summary>
		/// A toggle whose on state means hidden: Render hides the part on FromOffToOn and restores
		/// it on FromOnToOff.
		/// </summary>
		public ToggleButton toggleVisibilityButton;

		/// <summary>
		/// Called by Configure for each part; resets it to fully visible and replaces the button,
		/// dropping any hidden state from an earlier configuration.
		/// </summary>
		public void Initialize()
		{
			visibilityPercent = 1;
			slidingSpeedPercent = 0;
			visibilityState = OptionalPagePartVisibilityState.Normal;
			toggleVisibilityButton = new ToggleButton(false);
		}

		/// <summary>
		/// Writes Visible only when it actually changes.
		/// </summary>
		public void SetVisible(bool visible)
		{
			if (toggleVisibilityButton.Visible != visible)
			{
				toggleVisibilityButton.Visible = visible;
			}
		}
	}

	/// <summary>
	/// When false, hiding and showing jump straight to their end state within the same call.
	/// </summary>
	private bool animated;
	/// <summary>
	/// Indexed by (int)OptionalPagePart.
	/// </summary>
	private OptionalPagePartState[] optionalPagePartsStates = new OptionalPagePartState[(int)OptionalPagePart.Count];
	/// <summary>
	/// After Layout, holds the cell table's area as returned by Calc.RectToGUI; LayoutTableOfCells
	/// and the bottom-row slide read and move it.
	/// </summary>
	private Rect tableRect = new Rect(0, 0, 0, 0);

	/// <summary>
	/// The bottom-right graph currently shown; table height, bottom-left graph, bottom toggle and
	/// selector are all positioned from it.
	/// </summary>
	private IGraphSite activeBottomRightGraph;
	/// <summary>
	/// Created only when there are at least two bottom-right graphs; null otherwise, and every use
	/// checks for that.
	/// </summary>
	private DropdownListButton bottomRightGraphSelectionButton;

	/// <summary>
	/// contentRect inset by graphSpacing on every side.
	/// </summary>
	private Rect bounds = new Rect(0, 0, 0, 0);
	/// <summary>
	/// Last rectangle passed to Layout; reused when a slide finishes, the bottom-right graph
	/// changes, or Configure runs again.
	/// </summary>
	private Rect contentRect = new Rect(0, 0, 0, 0);

	public void Configure(Setup setup)
	{
		this.setup = setup;

		// A deferred run from the previous setup would otherwise fire against the new graphs on
		// the next Update.
		delayedGraphCommand = DelayedGraphCommand.None;

		activeBottomRightGraph = null;
		bottomRightGraphSelectionButton = null;
		if (this.setup.BottomRightGraphs != null)
		{
			// An empty array is stored as null, so no active graph or selector is created.
			if (this.setup.BottomRightGraphs.Length == 0)
			{
				this.setup.BottomRightGraphs = null;
			}
			else
			{
				activeBottomRightGraph = this.setup.BottomRightGraphs[0];
				activeBottomRightGraph.Visible = true;
				// A single graph needs no selector; with two or more, the dropdown lists every
				// graph and carries the graph itself as the item payload that Render reads back.
				if (this.setup.BottomRightGraphs.Length > 1)
				{
					bottomRightGraphSelectionButton = new DropdownListButton();
					bottomRightGraphSelectionButton.Title = activeBottomRightGraph.LabelText;
					bottomRightGraphSelectionButton.Background = PushButton.BackgroundType.Black;
					bottomRightGraphSelectionButton.Icon = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
					bottomRightGraphSelectionButton.IconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
					bottomRightGraphSelectionButton.DropdownListScrollable = false;
					bottomRightGraphSelectionButton.AutoFitsByHeight = true;
					bottomRightGraphSelectionButton.AutoFitsByWidth = false;
					for (int n = 0; n < this.setup.BottomRightGraphs.Length; ++n)
					{
						bottomRightGraphSelectionButton.AddItem(this.setup.BottomRightGraphs[n].LabelText, this.setup.BottomRightGraphs[n]);
					}
				}
			}
		}
		// Every bottom-right graph except the first starts hidden, so only the active one draws.
		for (int n = 1; n < setup.BottomRightGraphs.Length; ++n)
		{
			this.setup.BottomRightGraphs[n].Visible = false;
		}

		// Each part starts shown, titled Hide, with a button kind chosen per part.
		optionalPagePartsStates[(int)OptionalPagePart.BottomGraphs].Initialize();
		optionalPagePartsStates[(int)OptionalPagePart.BottomGraphs].toggleVisibilityButton.Title = "Hide";
		optionalPagePartsStates[(int)OptionalPagePart.BottomGraphs].toggleVisibilityButton.ButtonKind = ToggleButton.Kind.UpDown;

		optionalPagePartsStates[(int)OptionalPagePart.TopLeftGraph].Initialize();
		optionalPagePartsStates[(int)OptionalPagePart.TopLeftGraph].toggleVisibilityButton.Title = "Hide";
		optionalPagePartsStates[(int)OptionalPagePart.TopLeftGraph].toggleVisibilityButton.ButtonKind = ToggleButton.Kind.LeftRight;

		optionalPagePartsStates[(int)OptionalPagePart.TopRightAdditionalGraph].Initialize();
		optionalPagePartsStates[(int)OptionalPagePart.TopRightAdditionalGraph].toggleVisibilityButton.Title = "Hide";
		optionalPagePartsStates[(int)OptionalPagePart.TopRightAdditionalGraph].toggleVisibilityButton.ButtonKind = ToggleButton.Kind.RightLeft;

		// contentRect has zero height until the first Layout, so a first Configure waits for the
		// caller's Layout while a later one re-lays out at once.
		if (contentRect.height > 0)
		{
			Layout(contentRect);
		}
	}

	/// <summary>
	/// Full layout pass. It first binary-searches the table width and bottom-row height for the
	/// largest cell value font, then places the bottom-left graph, the top graphs above the bottom
	/// toggle, the extra column and the top-left column, and finally widens the table to the top
	/// graphs' right edge and lays the cells out again. Slide offsets come from each part's
	/// visibilityPercent, so calling it mid-animation keeps parts partly slid.
	/// </summary>
	public void Layout(Rect newContentRect)
	{
		contentRect = newContentRect;
		bounds = contentRect;
		// Spacing comes from height, e.g. a 1040 x 640 content rect gives 12.8 and bounds of
		// 1014.4 x 614.4.
		graphSpacing = setup.GraphSpacingPercent * bounds.height;
		bounds.x += graphSpacing;
		bounds.y += graphSpacing;
		bounds.width -= 2 * graphSpacing;
		bounds.height -= 2 * graphSpacing;
		// Unconfigured: only contentRect, bounds and graphSpacing are updated.
		if (setup.TopRightGraph1 == null)
		{
			return;
		}

		float totalLayoutWidth = bounds.width;

		// Table-width search range, e.g. bounds width 1000 gives 310 to 500 with the default
		// fractions, or 310 to 310 when a bottom-left graph exists.
		float minTableRectWidth = Mathf.Floor(totalLayoutWidth * setup.TableOfCellsDefaultPercentWidth);
		float maxTableRectWidth = ((setup.BottomLeftGraph != null) ? minTableRectWidth : Mathf.Floor(totalLayoutWidth * setup.TableOfCellsMaxPercentWidth));
		tableRect.width = minTableRectWidth;

		float bottomGraphsHeight = 0;
		// Stays null if the bottom row is hidden, which ends the search after one pass.
		LayoutTableOfCellsResult? proposedLayoutTableOfCellsResult = null;

		// Best candidate so far; its Size is seeded with the starting width and minimum height so
		// the first tie-break has something to compare against.
		OptimalTableLayout optimalLayoutTableOfCells = new OptimalTableLayout();
		optimalLayoutTableOfCells.Size = new Vector2(tableRect.width, bounds.width / setup.BottomGraphsDefaultRatio);

		// Set once the width search converges on a candidate other than the last one tried; the
		// outer loop then replays one pass at the stored best size and stops.
		bool optimalLayoutTableOfCellsFound = false;

		// Largest smallest-value-font seen so far; null until the first candidate.
		int? optimalCellValueFontSize = null;
		// Outer loop: binary search on tableRect.width between minTableRectWidth and
		// maxTableRectWidth, halving the gap each step and converging when it is under 2 pixels.
		while (true)
		{
			// Height range is rebuilt for each width, e.g. 600 high and 1000 wide gives 300 and
			// 166; the minimum is clamped so the range is never inverted.
			float maxBottomGraphsHeight = Mathf.Floor(bounds.height * setup.BottomGraphsMaxPercentHeight);
			float minBottomGraphsHeight = Mathf.Floor(bounds.width / setup.BottomGraphsDefaultRatio);
			if (minBottomGraphsHeight > maxBottomGraphsHeight)
			{
				minBottomGraphsHeight = maxBottomGraphsHeight;
			}
			// During the final replay the stored best height is kept instead of restarting at the
			// minimum.
			if (!optimalLayoutTableOfCellsFound)
			{
				bottomGraphsHeight = minBottomGraphsHeight;
			}
			// Inner loop: binary search on bottomGraphsHeight for the smallest height whose cells
			// still reach CellValueFontSize.
			while (true)
			{
				// Table sits flush with the right bound; the bottom-right graph goes to its left
				// with one spacing between.
				tableRect.x = bounds.x + bounds.width - tableRect.width;

				Rect rightBottomGraphRect = bounds;
				// With a bottom-left graph the right graph has a fixed width fraction; without one
				// it spans from the left bound to the table.
				if (setup.BottomLeftGraph != null)
				{
					rightBottomGraphRect.width = setup.BottomRightGraphPercentWidth * totalLayoutWidth;
				}
				else
				{
					rightBottomGraphRect.width = tableRect.x - graphSpacing - bounds.x;
				}
				rightBottomGraphRect.x = tableRect.x - graphSpacing - rightBottomGraphRect.width;
				rightBottomGraphRect.height = bottomGraphsHeight;
        // Every alternative gets the same rect, so any of them can become active with a matching
        // layout.
        for (int n = 0; n < setup.BottomRightGraphs.Length; ++n)
        {
          setup.BottomRightGraphs[n].Layout(rightBottomGraphRect);
        }

				// Height from the active graph's frame bottom to its plot top plus one spacing; at
				// visibilityPercent 1 the frame starts one spacing above contentRect.y, and as
				// visibility falls it is shifted by up to that whole height.
				float unanchoredGraphsHeight = activeBottomRightGraph.GraphRect.y + activeBottomRightGraph.GraphRect.height - activeBottomRightGraph.Frame.y + graphSpacing;
				float anchorY = contentRect.y + optionalPagePartsStates[(int)OptionalPagePart.BottomGraphs].visibilityPercent * unanchoredGraphsHeight - unanchoredGraphsHeight;
				Vector2 frameOrigin = activeBottomRightGraph.FrameOrigin;
				frameOrigin.y = anchorY + graphSpacing;
				activeBottomRightGraph.FrameOrigin = frameOrigin;
				
				// The table matches the active graph's plot area vertically and is then converted
				// with Calc.RectToGUI.
				tableRect.height = activeBottomRightGraph.GraphRect.height;
				tableRect.y = activeBottomRightGraph.GraphRect.y;
				tableRect = Calc.RectToGUI(tableRect);

				// A hidden bottom row needs no table, so proposedLayoutTableOfCellsResult stays
				// unset for this pass.
				if (optionalPagePartsStates[(int)OptionalPagePart.BottomGraphs].visibilityState == OptionalPagePartVisibilityState.Hidden)
				{
					break;
				}

				LayoutTableOfCellsResult? layoutTableOfCellsResult = LayoutTableOfCells();
				proposedLayoutTableOfCellsResult = layoutTableOfCellsResult;
				if (optimalLayoutTableOfCellsFound)
				{
					break;
				}
				// Font fell short: the lower half is ruled out, so raise the floor and try halfway
				// to the max, e.g. 166 becomes floor(166 + 134 / 2) = 233.
				if (layoutTableOfCellsResult.Value.ActualCellValueFontSize < setup.CellValueFontSize)
				{
					if (maxBottomGraphsHeight - bottomGraphsHeight < 2)
					{
						break;
					}
					minBottomGraphsHeight = bottomGraphsHeight;
					bottomGraphsHeight = Mathf.Floor(bottomGraphsHeight + (maxBottomGraphsHeight - bottomGraphsHeight) / 2);
					continue;
				}
				// Font fits: try halfway toward the floor to find a smaller height, unless the
				// range is already under 2 pixels.
				if (bottomGraphsHeight - minBottomGraphsHeight < 2)
				{
					break;
				}
				maxBottomGraphsHeight = bottomGraphsHeight;
				bottomGraphsHeight = Mathf.Floor(bottomGraphsHeight - (bottomGraphsHeight - minBottomGraphsHeight) / 2);
			}

			if (!proposedLayoutTableOfCellsResult.HasValue)
			{
				break;
			}
			if (optimalLayoutTableOfCellsFound)
			{
				break;
			}
			// Tie-break: a larger smallest value font always wins. On equal fonts, a candidate
			// smaller in both width and height than the best wins unless it clips labels while the
			// best does not; otherwise it wins only if it removes clipping the best had.
			bool proposedLayoutTableOfCellsIsOptimal = false;
			if (!optimalCellValueFontSize.HasValue ||
				optimalCellValueFontSize.Value < proposedLayoutTableOfCellsResult.Value.ActualCellValueFontSize ||
				optimalCellValueFontSize.Value == proposedLayoutTableOfCellsResult.Value.ActualCellValueFontSize &&
				(optimalLayoutTableOfCells.Size.x > tableRect.width && optimalLayoutTableOfCells.Size.y > bottomGraphsHeight ?
				!proposedLayoutTableOfCellsResult.Value.CellLabelFontSizeNeedsDecreasing || optimalLayoutTableOfCells.CellLabelFontSizeNeedsDecreasing :
				!proposedLayoutTableOfCellsResult.Value.CellLabelFontSizeNeedsDecreasing && optimalLayoutTableOfCells.CellLabelFontSizeNeedsDecreasing))
			{
				optimalLayoutTableOfCells.Size = new Vector2(tableRect.width, bottomGraphsHeight);
				optimalLayoutTableOfCells.CellLabelFontSizeNeedsDecreasing = proposedLayoutTableOfCellsResult.Value.CellLabelFontSizeNeedsDecreasing;
				optimalCellValueFontSize = proposedLayoutTableOfCellsResult.Value.ActualCellValueFontSize;
				proposedLayoutTableOfCellsIsOptimal = true;
			}

			// Fits with no clipped labels: narrow the table toward the minimum to leave more room
			// for the graphs.
			if (proposedLayoutTableOfCellsResult.Value.ActualCellValueFontSize >= setup.CellValueFontSize &&
				!proposedLayoutTableOfCellsResult.Value.CellLabelFontSizeNeedsDecreasing)
			{
				if (tableRect.width - minTableRectWidth >= 2)
				{
					maxTableRectWidth = tableRect.width;
					tableRect.width = Mathf.Floor(tableRect.width - (tableRect.width - minTableRectWidth) / 2);
					continue;
				}
				else if (!proposedLayoutTableOfCellsIsOptimal)
				{
					// Converged on something other than the best: restore the best width and
					// height and replay once so the cells end up laid out at that size.
					optimalLayoutTableOfCellsFound = true;
					tableRect.width = optimalLayoutTableOfCells.Size.x;
					bottomGraphsHeight = optimalLayoutTableOfCells.Size.y;
					continue;
				}
				else
				{
				  break;
				}
			}
			// Otherwise the table is too narrow: widen halfway toward the maximum, e.g. 310
			// becomes floor(310 + 190 / 2) = 405.
			if (maxTableRectWidth - tableRect.width >= 2)
			{
				minTableRectWidth = tableRect.width;
				tableRect.width = Mathf.Floor(tableRect.width + (maxTableRectWidth - tableRect.width) / 2);
			}
			else if (!proposedLayoutTableOfCellsIsOptimal)
			{
				optimalLayoutTableOfCellsFound = true;
				tableRect.width = optimalLayoutTableOfCells.Size.x;
				bottomGraphsHeight = optimalLayoutTableOfCells.Size.y;
			}
			else
			{
			  // Converged and the last candidate is the best, so its layout already stands.
			  break;
			}
		}

		// The bottom-left graph takes the active graph's plot rect but spans from the left bound
		// to one spacing before the active graph's frame.
		if (setup.BottomLeftGraph != null)
		{
			Rect topBottomGraphRect = activeBottomRightGraph.GraphRect;
			topBottomGraphRect.x = bounds.x;
			topBottomGraphRect.width = activeBottomRightGraph.Frame.x - graphSpacing - topBottomGraphRect.x;
			setup.BottomLeftGraph.Layout(topBottomGraphRect);
		}

		// Placed now because the top area's height below is measured down to this button's
		// position.
		LayoutOptionalPartVisibilityToggle(OptionalPagePart.BottomGraphs);

		Rect topGraphRect = bounds;
		// Width fraction of the extra column; zero when its graph, or its first stacked graph, is
		// absent or hidden.
		float groupWidth = 0;
		if (setup.TopRightAdditionalGraph != null && setup.TopRightAdditionalGraph.Visible ||
			setup.TopRightAdditionalGraphs != null && setup.TopRightAdditionalGraphs.Length > 0 && setup.TopRightAdditionalGraphs[0].Visible)
		{
			groupWidth = setup.TopRightAdditionalGraphPercentWidth;
		}
		// The two groupWidth terms cancel, so the top-left column is always bounds.width * (1 -
		// TopRightGraphPercentWidth), e.g. 1000 * 0.08 = 80, and its anchor moves left by up to
		// that width as visibilityPercent goes to 0.
		float unanchoredTopLeftGraphWidth = bounds.width - (totalLayoutWidth * (setup.TopRightGraphPercentWidth - groupWidth)) - totalLayoutWidth * groupWidth;
		float anchorTopLeftX = contentRect.x + optionalPagePartsStates[(int)OptionalPagePart.TopLeftGraph].visibilityPercent * unanchoredTopLeftGraphWidth - unanchoredTopLeftGraphWidth;
		bottomGraphsHeight = bounds.height - 2 * graphSpacing;
		topGraphRect.y = bounds.y + bounds.height;
		// The top-right graphs start right of the top-left column's slot and stop before the extra
		// column.
		topGraphRect.x = anchorTopLeftX + unanchoredTopLeftGraphWidth + graphSpacing;
		topGraphRect.width = bounds.x + bounds.width - topGraphRect.x - totalLayoutWidth * groupWidth;
		// Converts the bottom toggle's GUI y back with Screen.height to find the lower edge of the
		// top area, one spacing past the button; the top area spans from there to the top bound.
		var topGraphRectBottomGraphs = Screen.height - optionalPagePartsStates[(int)OptionalPagePart.BottomGraphs].toggleVisibilityButton.Position.y + graphSpacing;
		topGraphRect.height = topGraphRect.y - topGraphRectBottomGraphs;
		topGraphRect.y = topGraphRectBottomGraphs;		
		// With a second row, the lower row gets TopRightGraph2PercentHeight of the height left
		// after one spacing, e.g. (400 - 12) * 0.5 = 194.
		if (setup.TopLeftGraph2 != null || setup.TopRightGraph2 != null)
		{
			topGraphRect.height = (topGraphRect.height - graphSpacing) * setup.TopRightGraph2PercentHeight;
		}
		if (setup.TopRightGraph2 != null)
		{
			setup.TopRightGraph2.Layout(topGraphRect);
			// Keeps the autorange button at the toggle buttons' pixel height: 0.04 * 600 / 240
			// gives 0.1 of a 240-pixel frame.
			setup.TopRightGraph2.ToggleAutorangeButtonPercentHeight = setup.ToggleVisibilityButtonPercentHeight * bounds.height / setup.TopRightGraph2.Frame.height;
			topGraphRect.y += topGraphRect.height + graphSpacing;
			// Rescales the lower-row height by (1 - p) / p to give the first row the remaining
			// share, so with 0.5 both rows match.
			topGraphRect.height *= (1 - setup.TopRightGraph2PercentHeight) / setup.TopRightGraph2PercentHeight;
		}
		setup.TopRightGraph1.Layout(topGraphRect);
		setup.TopRightGraph1.ToggleAutorangeButtonPercentHeight = setup.ToggleVisibilityButtonPercentHeight * bounds.height / setup.TopRightGraph1.Frame.height;
		if (setup.TopRightAdditionalGraph != null)
		{
			// Single extra graph: one column just right of TopRightGraph1's frame.
			Rect rightTopGraphRect = new Rect(setup.TopRightGraph1.Frame);
			rightTopGraphRect.x += rightTopGraphRect.width + graphSpacing;
			rightTopGraphRect.width = totalLayoutWidth * groupWidth;
			setup.TopRightAdditionalGraph.Layout(rightTopGraphRect);
		}
		else if (setup.TopRightAdditionalGraphs != null)
		{
			Rect rightTopGraphRect = new Rect(setup.TopRightGraph1.Frame);
			rightTopGraphRect.x += rightTopGraphRect.width + graphSpacing;
			rightTopGraphRect.width = totalLayoutWidth * groupWidth;
			float origY;
			// With a second row the column spans both rows, from TopRightGraph2's frame up to the
			// top of TopRightGraph1's.
			if (setup.TopRightGraph2 != null)
			{
				Rect topTopGraphRect = setup.TopRightGraph2.Frame;
				rightTopGraphRect.height = rightTopGraphRect.yMax - topTopGraphRect.y;
				rightTopGraphRect.y = topTopGraphRect.y;
			}
			origY = rightTopGraphRect.y;
			// The column is split evenly; three graphs over 300 pixels get 100 each.
			if (setup.TopRightAdditionalGraphs.Length > 0)
			{
				rightTopGraphRect.height = rightTopGraphRect.height / setup.TopRightAdditionalGraphs.Length;
			}
			for (int n = 0; n < setup.TopRightAdditionalGraphs.Length; ++n)
			{
				// Entry 0 gets the highest y, e.g. origY + 200 for three entries of 100, and the
				// last entry sits at origY.
				rightTopGraphRect.y = origY + (setup.TopRightAdditionalGraphs.Length - n - 1) * rightTopGraphRect.height;
				setup.TopRightAdditionalGraphs[n].Layout(rightTopGraphRect);
			}
		}

		// Placed again because its x comes from GetRightSideTopGraph, which changed once the top
		// graphs were laid out.
		LayoutOptionalPartVisibilityToggle(OptionalPagePart.BottomGraphs);

		// Finds the right edge of the top graphs so the table can be widened to end there.
		if (setup.TopRightAdditionalGraph != null)
		{
			topGraphRect = setup.TopRightAdditionalGraph.GraphRect;
		}
		else if (setup.TopRightAdditionalGraphs != null && setup.TopRightAdditionalGraphs.Length > 0)
		{
			topGraphRect = setup.TopRightAdditionalGraphs[0].GraphRect;
		}
		else
		{
			topGraphRect = setup.TopRightGraph1.GraphRect;
			if (setup.TopRightGraph2 != null)
			{
				Rect rightUpperTopGraphRect = setup.TopRightGraph2.GraphRect;
				if (rightUpperTopGraphRect.x < topGraphRect.x)
				{
					topGraphRect.x = rightUpperTopGraphRect.x;
				}
				if (rightUpperTopGraphRect.xMax > topGraphRect.xMax)
				{
					topGraphRect.xMax = rightUpperTopGraphRect.xMax;
				}
			}
		}
		// Table now reaches the right edge of the rightmost top graph, past where the search left
		// it.
		tableRect.width = topGraphRect.x + topGraphRect.width - tableRect.x;

		// Top-left graphs take the vertical extent of the top-right plot areas and their x from
		// the slide anchor.
		topGraphRect = setup.TopRightGraph1.GraphRect;
		topGraphRect.width = unanchoredTopLeftGraphWidth - graphSpacing;
		topGraphRect.x = anchorTopLeftX + graphSpacing;
		setup.TopLeftGraph1.Layout(topGraphRect);		
		if (setup.TopLeftGraph2 != null)
		{
			// Borrows TopRightGraph2's plot rect for its vertical placement.
			topGraphRect = setup.TopRightGraph2.GraphRect;
			topGraphRect.width = unanchoredTopLeftGraphWidth - graphSpacing;
			topGraphRect.x = anchorTopLeftX + graphSpacing;
			setup.TopLeftGraph2.Layout(topGraphRect);
		}

		LayoutOptionalPartVisibilityToggle(OptionalPagePart.TopLeftGraph);
		LayoutOptionalPartVisibilityToggle(OptionalPagePart.TopRightAdditionalGraph);

		// Final cell layout at the widened table size.
		if (optionalPagePartsStates[(int)OptionalPagePart.BottomGraphs].visibilityState != OptionalPagePartVisibilityState.Hidden)
		{
			LayoutTableOfCells();
		}
	}

	/// <summary>
	/// Draws the three toggle buttons and the bottom-right selector and acts on their state changes
	/// this frame.
	/// </summary>
	public void Render()
	{
		if (setup.TopRightGraph1 == null)
		{
			return;
		}

		// With no extra column at all, its toggle is hidden.
		if (setup.TopRightAdditionalGraph == null && setup.TopRightAdditionalGraphs == null)
		{
			optionalPagePartsStates[(int)OptionalPagePart.TopRightAdditionalGraph].SetVisible(false);
		}

		for (int n = 0; n < (int)OptionalPagePart.Count; ++n)
		{
			OptionalPagePart part = (OptionalPagePart)n;

			optionalPagePartsStates[n].toggleVisibilityButton.OnGUI();
			var toggleState = optionalPagePartsStates[n].toggleVisibilityButton.ToggleState;
			// A toggle switching to on means hide; switching back to off means restore.
			if (toggleState == ToggleButton.ToggleStateType.FromOnToOff)
			{
				RestoreOptionalPart(part);
			}
			else
			if (toggleState == ToggleButton.ToggleStateType.FromOffToOn)
			{
				HideOptionalPart(part);
			}
		}

		if (bottomRightGraphSelectionButton != null)
		{
			// The selector returns the chosen item's payload, which Configure set to the graph
			// itself; the cast gives null when nothing usable was chosen.
			IGraphSite graph = bottomRightGraphSelectionButton.Render().AsActiveItem() as IGraphSite;
			if (graph != null)
			{
				ActivateBottomRightGraph(graph);
			}
		}
	}

	/// <summary>
	/// True in every state except Hidden, so the row counts as visible while it slides.
	/// </summary>
	public bool BottomGraphsVisible
	{
		get { return optionalPagePartsStates[(int)OptionalPagePart.BottomGraphs].visibilityState != OptionalPagePartVisibilityState.Hidden; }
	}

	/// <summary>
	/// to be called at every update cycle
	/// </summary>
	public void Update()
	{
		if (setup.TopRightGraph1 == null)
		{
			return;
		}

		// Retries a deferred run before advancing each part's slide.
		if (delayedGraphCommand == DelayedGraphCommand.Run)
		{
			DoRunGraphs();
		}

		for (int n = 0; n < (int)OptionalPagePart.Count; ++n)
		{
			OptionalPagePart part = (OptionalPagePart)n;
			UpdateOptionalPartState(part);
		}
	}
  
	/// <summary>
	/// startTime seeds the shared StartTimer, and time-axis graphs start from its reading; if some
	/// graph cannot run yet, the run is deferred and retried by Update.
	/// </summary>
	public void RunGraphs(float startTime = 0)
	{
		if (setup.ReviewMode)
		{
			Debug.LogError("RunGraphs method not supported in review mode");
			return;
		}
		if (setup.TopRightGraph1 == null)
		{
			return;
		}

		StartTimer.Start(startTime);
		DoRunGraphs();
	}
	/// <summary>
	/// Does nothing when AllGraphsCanRun has no value. When it is false the run is queued as
	/// DelayedGraphCommand.Run and Update calls back here each frame; once all can run, graphs
	/// receive StartTimer.Time at that moment rather than the original startTime.
	/// </summary>
	private void DoRunGraphs()
	{
		if (!AllGraphsCanRun.HasValue)
			return;
		if (!AllGraphsCanRun.Value)
		{
			if (delayedGraphCommand == DelayedGraphCommand.None)
			{
				delayedGraphCommand = DelayedGraphCommand.Run;
			}
			return;
		}
		foreach (IGraphSite graph in AllGraphs)
			RunGraph(graph, StartTimer.Time);
		// If the run left the graphs not all running, everything is reset.
		if (AllGraphsRunning.HasValue)
			if (!AllGraphsRunning.Value)
				ResetGraphs();
		// Clears the queued run once it has gone through.
		if (delayedGraphCommand == DelayedGraphCommand.Run)
		{
			delayedGraphCommand = DelayedGraphCommand.None;
		}
	}

  /// <summary>
  /// Tri-state aggregate over AllGraphs combined with the And extension; the loop stops at the
  /// first false, and null or non-runnable graphs contribute null from their helper.
  /// </summary>
  private bool? AllGraphsRunning
  {
    get
    {
      bool? result = null;
      foreach (IGraphSite graph in AllGraphs)
      {
        result = result.And(IsGraphRunning(graph));
        if (result.HasValue && !result.Value)
          break;
      }
      return result;
    }
  }

	/// <summary>
	/// Same aggregation over GraphCanRun; gates DoRunGraphs.
	/// </summary>
	private bool? AllGraphsCanRun
	{
		get
		{
			bool? result = null;
			foreach (IGraphSite graph in AllGraphs)
			{
				result = result.And(GraphCanRun(graph));
				if (result.HasValue && !result.Value)
					break;
			}
			return result;
		}
	}

	private bool? AllGraphsStopped
	{
		get
		{
			bool? result = null;
			foreach (IGraphSite graph in AllGraphs)
			{
				result = result.And(IsGraphStopped(graph));
				if (result.HasValue && !result.Value)
					break;
			}
			return result;
		}
	}

	private bool? AllGraphsPaused
  {
    get
    {
      bool? result = null;
      foreach (IGraphSite graph in AllGraphs)
      {
        result = result.And(IsGraphPaused(graph));
        if (result.HasValue && !result.Value)
          break;
      }
      return result;
    }
  }

  private bool? AllGraphsResumed
  {
    get
    {
      bool? result = null;
      foreach (IGraphSite graph in AllGraphs)
      {
        result = result.And(IsGraphResumed(graph));
        if (result.HasValue && !result.Value)
          break;
      }
      return result;
    }
  }

  /// <summary>
  /// Returns TopRightGraph1's running state, but first resets every graph when they are neither all
  /// running nor all stopped, so reading it can have side effects; in review mode that reset only
  /// logs an error.
  /// </summary>
  public bool? GraphsRunning
  {
    get
    {
      if (setup.TopRightGraph1 == null)
      {
        return null;
      }
      if (AllGraphsRunning.HasValue)
			if (!AllGraphsRunning.Value)
			if (AllGraphsStopped.HasValue)
			if (!AllGraphsStopped.Value)
			{
        ResetGraphs();
			}
      return IsGraphRunning(setup.TopRightGraph1);
    }
  }

  /// <summary>
  /// Stops every runnable graph, calls ResetAll on every other graph, and cancels a deferred run.
  /// </summary>
  public void StopGraphs()
  {
    if (setup.ReviewMode)
    {
      Debug.LogError("StopGraphs method not supported in review mode");
      return;
    }
    if (setup.TopRightGraph1 == null)
    {
      return;
    }

    delayedGraphCommand = DelayedGraphCommand.None;

    // Each slot: Stop when runnable, otherwise ResetAll.
    if (setup.TopLeftGraph1 is IRunnableGraph)
    {
      (setup.TopLeftGraph1 as IRunnableGraph).Stop();
    }
    else
    {
      setup.TopLeftGraph1.ResetAll();
    }
    if (setup.TopLeftGraph2 != null)
    {
      if (setup.TopLeftGraph2 is IRunnableGraph)
      {
        (setup.TopLeftGraph2 as IRunnableGraph).Stop();
      }
      else
      {
        setup.TopLeftGraph2.ResetAll();
      }
    }
    if (setup.TopRightGraph1 is IRunnableGraph)
    {
      (setup.TopRightGraph1 as IRunnableGraph).Stop();
    }
    else
    {
      setup.TopRightGraph1.ResetAll();
    }
    if (setup.TopRightGraph2 != null)
    {
      if (setup.TopRightGraph2 is IRunnableGraph)
      {
        (setup.TopRightGraph2 as IRunnableGraph).Stop();
      }
      else
      {
        setup.TopRightGraph2.ResetAll();
      }
    }
    if (setup.TopRightAdditionalGraph != null)
    {
      if (setup.TopRightAdditionalGraph is IRunnableGraph)
      {
        (setup.TopRightAdditionalGraph as IRunnableGraph).Stop();
      }
      else
      {
        setup.TopRightAdditionalGraph.ResetAll();
      }
    }
		if (setup.TopRightAdditionalGraphs != null)
		{
			for(int n = 0; n < setup.TopRightAdditionalGraphs.Length; ++n)
			{
				if (setup.TopRightAdditionalGraphs[n] is IRunnableGraph)
				{
					(setup.TopRightAdditionalGraphs[n] as IRunnableGraph).Stop();
				}
				else
				{
					setup.TopRightAdditionalGraphs[n].ResetAll();
				}
			}
		}
    if (setup.BottomLeftGraph != null)
    {
      if (setup.BottomLeftGraph is IRunnableGraph)
      {
        (setup.BottomLeftGraph as IRunnableGraph).Stop();
      }
      else
      {
        setup.BottomLeftGraph.ResetAll();
      }
    }
    for (int n = 0; n < setup.BottomRightGraphs.Length; ++n)
    {
      if (setup.BottomRightGraphs[n] is IRunnableGraph)
      {
        (setup.BottomRightGraphs[n] as IRunnableGraph).Stop();
      }
      else
      {
        setup.BottomRightGraphs[n].ResetAll();
      }
    }
  }

  /// <summary>
  /// ResetAll on every graph slot and drops any deferred run; the consistency checks in the status
  /// properties call it when graphs disagree.
  /// </summary>
  public void ResetGraphs()
  {
    if (setup.ReviewMode)
    {
      Debug.LogError("ResetGraphs method not supported in review mode");
      return;
    }
    if (setup.TopRightGraph1 == null)
    {
      return;
    }

    delayedGraphCommand = DelayedGraphCommand.None;

    setup.TopLeftGraph1.ResetAll();
    setup.TopRightGraph1.ResetAll();
    if (setup.TopLeftGraph2 != null)
    {
      setup.TopLeftGraph2.ResetAll();
    }
    if (setup.TopRightGraph2 != null)
    {
      setup.TopRightGraph2.ResetAll();
    }
    if (setup.TopRightAdditionalGraph != null)
    {
      setup.TopRightAdditionalGraph.ResetAll();
    }
		if (setup.TopRightAdditionalGraphs != null)
		{
			for (int n = 0; n < setup.TopRightAdditionalGraphs.Length; ++n)
			{
				setup.TopRightAdditionalGraphs[n].ResetAll();
			}
		}
    if (setup.BottomLeftGraph != null)
    {
      setup.BottomLeftGraph.ResetAll();
    }
    for (int n = 0; n < setup.BottomRightGraphs.Length; ++n)
    {
      setup.BottomRightGraphs[n].ResetAll();
    }
  }

  /// <summary>
  /// Outside review mode it does nothing unless TopRightGraph1 reports running, and afterwards
  /// resets everything if not all graphs ended up paused; review mode pauses every runnable graph
  /// without those checks.
  /// </summary>
  public void PauseGraphs()
  {
    if (setup.TopRightGraph1 == null)
    {
      return;
    }

    if (!setup.ReviewMode)
    {
      if (!GraphsRunning.HasValue || !GraphsRunning.Value)
      {
        return;
      }
    }

    foreach (IGraphSite graph in AllGraphs)
    {
      PauseGraph(graph);
    }
  
    if (!setup.ReviewMode)
    {
      if (AllGraphsPaused.HasValue)
      if (!AllGraphsPaused.Value)
      {
        ResetGraphs();
      }
    }
  }

  /// <summary>
  /// Returns TopRightGraph1's pause state after a consistency check: with all graphs running it
  /// resets when they are split between paused and unpaused, otherwise it resets when they are
  /// split between running and stopped.
  /// </summary>
  public bool? GraphsPaused
  {
    get
    {
      if (setup.TopRightGraph1 == null)
      {
        return null;
      }
      if (AllGraphsRunning.HasValue && AllGraphsRunning.Value)
      {
        if (AllGraphsPaused.HasValue)
        if (!AllGraphsPaused.Value)
        if (AllGraphsResumed.HasValue)
        if (!AllGraphsResumed.Value)
        {
          ResetGraphs();
        }
      }
      else
			if (AllGraphsStopped.HasValue)
      if (!AllGraphsStopped.Value)
      {
        ResetGraphs();
      }
      return IsGraphPaused(setup.TopRightGraph1);
    }
  }

  /// <summary>
  /// Mirror of PauseGraphs: needs TopRightGraph1 running outside review mode, and resets everything
  /// if not all graphs ended up unpaused.
  /// </summary>
  public void ResumeGraphs()
  {
    if (setup.TopRightGraph1 == null)
    {
      return;
    }

    if (!setup.ReviewMode)
    {
      if (!GraphsRunning.HasValue || !GraphsRunning.Value)
      {
        return;
      }
    }

    foreach (IGraphSite graph in AllGraphs)
    {
      ResumeGraph(graph);
    }
  
    if (!setup.ReviewMode)
    {
      if (AllGraphsResumed.HasValue)
      if (!AllGraphsResumed.Value)
      {
        ResetGraphs();
      }
    }
  }

  /// <summary>
  /// Destroys every graph's GameObject and replaces the setup with an all-zero Setup, leaving
  /// TopRightGraph1 null so the manager stays unconfigured until the next Configure.
  /// </summary>
  public void DestroyGraphs()
  {
    if (setup.TopRightGraph1 == null)
    {
      return;
    }

    Object.Destroy(setup.TopLeftGraph1.GameObject);
    Object.Destroy(setup.TopRightGraph1.GameObject);
    if (setup.TopLeftGraph2 != null)
    {
      Object.Destroy(setup.TopLeftGraph2.GameObject);
    }
    if (setup.TopRightGraph2 != null)
    {
      Object.Destroy(setup.TopRightGraph2.GameObject);
    }
    if (setup.TopRightAdditionalGraph != null)
    {
      Object.Destroy(setup.TopRightAdditionalGraph.GameObject);
    }
		if (setup.TopRightAdditionalGraphs != null)
		{
			for (int n = 0; n < setup.TopRightAdditionalGraphs.Length; ++n)
			{
				Object.Destroy(setup.TopRightAdditionalGraphs[n].GameObject);
			}
		}
    if (setup.BottomLeftGraph != null)
    {
      Object.Destroy(setup.BottomLeftGraph.GameObject);
    }
    for (int n = 0; n < setup.BottomRightGraphs.Length; ++n)
    {
      Object.Destroy(setup.BottomRightGraphs[n].GameObject);
    }

    setup = new Setup();
  }

  /// <summary>
  /// Best table width and bottom-row height found by the Layout search, with the clipping flag its
  /// tie-break compares.
  /// </summary>
  private struct OptimalTableLayout
  {
    public Vector2 Size { get; set; }
    public bool CellLabelFontSizeNeedsDecreasing { get; set; }
  }

  /// <summary>
  /// What one LayoutTableOfCells pass achieved: the smallest value font any cell reported and
  /// whether any label was clipped.
  /// </summary>
  private struct LayoutTableOfCellsResult
  {
    public bool CellLabelFontSizeNeedsDecreasing { get; set; }
    public int ActualCellValueFontSize { get; set; }
  }

  /// <summary>
  /// Splits tableRect into a CellsPerRow grid, gives each cell its rect and the configured fonts,
  /// then applies the smallest label, value and button font any cell reports to all cells so the
  /// table is uniform.
  /// </summary>
  private LayoutTableOfCellsResult LayoutTableOfCells()
  {
    int totalCellCount = 0;
    for (int n = 0; n < setup.Table.Length; ++n)
    {
      if (setup.Table[n].View != null)
      {
        ++totalCellCount;
      }
    }
    // columnCount holds the number of grid rows rounded up: 7 cells at 3 per row give 7 / 3 = 2
    // with remainder 1, so 3, and each cell is (width - 2 * spacing) / 3 wide and (height - 2 *
    // spacing) / 3 high.
    int rowCount = totalCellCount / setup.CellsPerRow;
    int columnCount = (totalCellCount % setup.CellsPerRow == 0) ? rowCount : rowCount + 1;

    Rect rect = new Rect(tableRect.x, tableRect.y, (tableRect.width - setup.CellSpacing * (setup.CellsPerRow - 1)) / setup.CellsPerRow, (tableRect.height - setup.CellSpacing * (columnCount - 1)) / columnCount);

    int minCellLabelFontSize = int.MaxValue;
    int minCellValueFontSize = int.MaxValue;
    int minCellButtonFontSize = int.MaxValue;

    // Starts one row above, so the first row break moves it to tableRect.y + CellSpacing; rows
    // then step by height plus spacing.
    rect.y -= rect.height;
    for (int n = 0; n < setup.Table.Length; ++n)
    {
      if (setup.Table[n].View != null)
      {
        // Row breaks use the Table index including null entries, while x advances only for
        // non-null cells.
        if (n % setup.CellsPerRow == 0)
        {
          rect.y += rect.height + setup.CellSpacing;
          rect.x = tableRect.x;
        }
        // Fonts are set before Rect and read back after it, so the minimum is taken over what each
        // view reports once it has its rect.
        setup.Table[n].View.LabelFontSize = setup.CellLabelFontSize;
        setup.Table[n].View.ValueFontSize = setup.CellValueFontSize;
        setup.Table[n].View.ButtonFontSize = setup.CellButtonFontSize;
        setup.Table[n].View.Rect = rect;
        if (setup.Table[n].View.LabelFontSize < minCellLabelFontSize)
        {
          minCellLabelFontSize = setup.Table[n].View.LabelFontSize;
        }
        if (setup.Table[n].View.ValueFontSize < minCellValueFontSize)
        {
          minCellValueFontSize = setup.Table[n].View.ValueFontSize;
        }
        if (setup.Table[n].View.ButtonFontSize < minCellButtonFontSize)
        {
          minCellButtonFontSize = setup.Table[n].View.ButtonFontSize;
        }
        rect.x += rect.width + setup.CellSpacing;
      }
    }

    LayoutTableOfCellsResult result = new LayoutTableOfCellsResult();
    result.ActualCellValueFontSize = minCellValueFontSize;
    result.CellLabelFontSizeNeedsDecreasing = false;
    // Second pass applies the minima to every cell; a cell with KeepOwnButtonFontSize true keeps
    // the button font it has.
    for (int n = 0; n < setup.Table.Length; ++n)
    {
      if (setup.Table[n].View != null)
      {
        setup.Table[n].View.LabelFontSize = minCellLabelFontSize;
        setup.Table[n].View.ValueFontSize = minCellValueFontSize;
        if (!(setup.Table[n].KeepOwnButtonFontSize ?? false))
        {
          setup.Table[n].View.ButtonFontSize = minCellButtonFontSize;
        }
        // Clipping is checked after the shared sizes are applied; one clipped label marks the
        // whole layout.
        if (setup.Table[n].View.IsLabelClipped)
        {
          result.CellLabelFontSizeNeedsDecreasing = true;
        }
      }
    }

    return result;
  }

  /// <summary>
  /// Distance from the right edge of the rightmost top plot area to the content rect's right edge;
  /// 0 when unconfigured.
  /// </summary>
  public float RightPadding
  {
    get
    {
      if (setup.TopRightGraph1 == null)
      {
        return 0;
      }
      return (contentRect.x + contentRect.width - GetRightSideTopGraph());
    }
  }

  /// <summary>
  /// Write-only; sets GUIEnabled on every graph slot, with the single extra graph taking precedence
  /// over the array.
  /// </summary>
  public bool GraphsEnabled
  {
    set
    {
      if (setup.TopRightGraph1 == null)
      {
        return;
      }

      setup.TopLeftGraph1.GUIEnabled = value;
      setup.TopRightGraph1.GUIEnabled = value;
      if (setup.TopLeftGraph2 != null)
      {
        setup.TopLeftGraph2.GUIEnabled = value;
      }
      if (setup.TopRightGraph2 != null)
      {
        setup.TopRightGraph2.GUIEnabled = value;
      }
      if (setup.TopRightAdditionalGraph != null)
      {
        setup.TopRightAdditionalGraph.GUIEnabled = value;
      }
      else
      if (setup.TopRightAdditionalGraphs != null)
      {
        for(int n = 0; n < setup.TopRightAdditionalGraphs.Length; ++n)
        {
          setup.TopRightAdditionalGraphs[n].GUIEnabled = value;
        }
      }
      if (setup.BottomLeftGraph != null)
      {
        setup.BottomLeftGraph.GUIEnabled = value;
      }
      for (int n = 0; n < setup.BottomRightGraphs.Length; ++n)
      {
        setup.BottomRightGraphs[n].GUIEnabled = value;
      }
    }
  }

  /// <summary>
  /// Starts sliding a part away. Animated, speed starts at the acceleration value and grows each
  /// frame; from full visibility with the default 1.1 it takes about 0.68 seconds. Unanimated,
  /// visibility drops to 0 and the same call finishes the hide and re-lays out the page.
  /// </summary>
  private void HideOptionalPart(OptionalPagePart part)
  {
    int n = (int)part;
  
    switch (part)
    {
      case OptionalPagePart.TopLeftGraph:
        optionalPagePartsStates[n].toggleVisibilityButton.Title = "Show";
        break;
      // The bottom toggle is right-aligned to the top graphs' right edge.
      case OptionalPagePart.BottomGraphs:
        optionalPagePartsStates[n].toggleVisibilityButton.Title = "Show";
        Vector2 position = optionalPagePartsStates[n].toggleVisibilityButton.Position;
        position.x = GetRightSideTopGraph() - optionalPagePartsStates[n].toggleVisibilityButton.Bounds.width;
        optionalPagePartsStates[n].toggleVisibilityButton.Position = position;
        break;
      case OptionalPagePart.TopRightAdditionalGraph:
        optionalPagePartsStates[n].toggleVisibilityButton.Title = "Show";
        break;
    }

    optionalPagePartsStates[n].visibilityState = OptionalPagePartVisibilityState.Disappearing;
    if (animated)
    {
      optionalPagePartsStates[n].slidingSpeedPercent = setup.OptionalPagePartSlidingAccelerationPercent;
    }
    else
    {
      optionalPagePartsStates[n].visibilityPercent = 0;
      UpdateOptionalPartState(part);
    }
  }

  /// <summary>
  /// Makes the part's graphs visible first so they draw while sliding back in.
  /// </summary>
  private void RestoreOptionalPart(OptionalPagePart part)
  {
    int n = (int)part;
  
    switch (part)
    {
      case OptionalPagePart.TopLeftGraph:
        optionalPagePartsStates[n].toggleVisibilityButton.Title = "Hide";
        setup.TopLeftGraph1.Visible = true;
        if (setup.TopLeftGraph2 != null)
        {
          setup.TopLeftGraph2.Visible = true;
        }
        break;
      case OptionalPagePart.BottomGraphs:
        optionalPagePartsStates[n].toggleVisibilityButton.Title = "Hide";
        if (setup.BottomLeftGraph != null)
        {
          setup.BottomLeftGraph.Visible = true;
        }
        // Re-lays the cells so they are positioned before they reappear.
        activeBottomRightGraph.Visible = true;
        if (bottomRightGraphSelectionButton != null)
        {
          bottomRightGraphSelectionButton.Visible = true;
        }
        Vector2 position = optionalPagePartsStates[n].toggleVisibilityButton.Position;
        position.x = GetRightSideTopGraph() - optionalPagePartsStates[n].toggleVisibilityButton.Bounds.width;
        optionalPagePartsStates[n].toggleVisibilityButton.Position = position;
        LayoutTableOfCells();
        break;
      case OptionalPagePart.TopRightAdditionalGraph:
        optionalPagePartsStates[n].toggleVisibilityButton.Title = "Hide";
        if (setup.TopRightAdditionalGraph != null)
        {
          setup.TopRightAdditionalGraph.Visible = true;
        }
				else
				if (setup.TopRightAdditionalGraphs != null)
				{
					for (int i = 0; i < setup.TopRightAdditionalGraphs.Length; ++i)
					{
						setup.TopRightAdditionalGraphs[i].Visible = true;
					}
				}
        break;
    }

    // From rest the start speed is a * sqrt(2 / a) = sqrt(2a), which under deceleration a covers
    // exactly a visibility of 1 before stopping: with 1.1 about 1.48 per second over about 1.35
    // seconds. A part still disappearing keeps its current speed and turns back.
    if (animated)
    {
      if (optionalPagePartsStates[n].visibilityState != OptionalPagePartVisibilityState.Disappearing)
      {
        optionalPagePartsStates[n].slidingSpeedPercent = setup.OptionalPagePartSlidingAccelerationPercent * Mathf.Sqrt(2 / setup.OptionalPagePartSlidingAccelerationPercent);
      }
      optionalPagePartsStates[n].visibilityState = OptionalPagePartVisibilityState.Appearing;
    }
    else
    {
      // Unanimated: jump to full and let UpdateOptionalPartState finish at once, which sets Normal
      // and re-lays out the page.
      optionalPagePartsStates[n].visibilityPercent = 1;
      optionalPagePartsStates[n].visibilityState = OptionalPagePartVisibilityState.Appearing;
      UpdateOptionalPartState(part);
    }
  }

  /// <summary>
  /// Sets a toggle button's frame for the part's current visibilityPercent; parts other than the
  /// three handled cases are ignored.
  /// </summary>
  private void LayoutOptionalPartVisibilityToggle(OptionalPagePart part)
  {
    int index = (int)part;
    Rect rect = new Rect(0, 0, 0, 0);

    switch (part)
    {
      default:
        return;
      // Top-left: the button shares TopRightGraph1's autorange button row, and its x moves by Lerp
      // from the top-right plot's left edge at 0 to the top-left frame's left edge at 1.
      case OptionalPagePart.TopLeftGraph:
        rect = Calc.RectToGUI(setup.TopRightGraph1.ToggleAutoRangeButtonFrame);
        rect.x = Mathf.Lerp(setup.TopRightGraph1.GraphRect.x, setup.TopLeftGraph1.Frame.x, optionalPagePartsStates[index].visibilityPercent);
        rect.width = bounds.width;
        optionalPagePartsStates[index].toggleVisibilityButton.Frame = rect;
        break;
      // Bottom row: height matches the active graph's autorange button when it has one, else
      // ToggleVisibilityButtonPercentHeight of bounds; the button is right-aligned to the top
      // graphs and sits just past the active plot area, or level with its autorange button.
      case OptionalPagePart.BottomGraphs:
        {
          rect.width = bounds.width;
          Rect? rToggleAutoRangeButtonFrame = activeBottomRightGraph.HasToggleAutoRangeButton ?
            (Rect?)Calc.RectToGUI(activeBottomRightGraph.ToggleAutoRangeButtonFrame) :
            (Rect?)null;
          if (rToggleAutoRangeButtonFrame.HasValue)
          {
            rect.height = rToggleAutoRangeButtonFrame.Value.height;
            optionalPagePartsStates[index].toggleVisibilityButton.AutoFitsByHeight = true;
          }
          else
          {
            rect.height = setup.ToggleVisibilityButtonPercentHeight * bounds.height;
            optionalPagePartsStates[index].toggleVisibilityButton.AutoFitsByHeight = false;
          }
          optionalPagePartsStates[index].toggleVisibilityButton.Frame = rect;
          Vector2 pos = new Vector2(
            GetRightSideTopGraph() - optionalPagePartsStates[index].toggleVisibilityButton.Bounds.width,
						Screen.height - (activeBottomRightGraph.GraphRect.y + activeBottomRightGraph.GraphRect.height + graphSpacing) - optionalPagePartsStates[index].toggleVisibilityButton.Bounds.height);
          if (rToggleAutoRangeButtonFrame.HasValue)
          {
            pos.y = rToggleAutoRangeButtonFrame.Value.y;
          }
          optionalPagePartsStates[index].toggleVisibilityButton.Position = pos;
          // The selector fills the same row from the plot's left edge up to the toggle.
          if (bottomRightGraphSelectionButton != null)
          {
            bottomRightGraphSelectionButton.Frame = new Rect(
              activeBottomRightGraph.GraphRect.x,
              pos.y,
              pos.x - activeBottomRightGraph.GraphRect.x,
              optionalPagePartsStates[index].toggleVisibilityButton.Bounds.height);
          }
        }
        break;
      // Extra column: x moves from 2 pixels past TopRightGraph1's autorange button at 0 to the
      // extra graph's plot left edge at 1; with no extra graph the frame stays at zero apart from
      // its width.
      case OptionalPagePart.TopRightAdditionalGraph:
				if (setup.TopRightAdditionalGraph != null)
        {
          rect = Calc.RectToGUI(setup.TopRightGraph1.ToggleAutoRangeButtonFrame);
          rect.x = Mathf.Lerp(setup.TopRightGraph1.ToggleAutoRangeButtonFrame.x + setup.TopRightGraph1.ToggleAutoRangeButtonFrame.width + 2, setup.TopRightAdditionalGraph.GraphRect.x, optionalPagePartsStates[index].visibilityPercent);
        }
        else
				if (setup.TopRightAdditionalGraphs != null && setup.TopRightAdditionalGraphs.Length > 0)
				{
          rect = Calc.RectToGUI(setup.TopRightGraph1.ToggleAutoRangeButtonFrame);
          rect.x = Mathf.Lerp(setup.TopRightGraph1.ToggleAutoRangeButtonFrame.x + setup.TopRightGraph1.ToggleAutoRangeButtonFrame.width + 2, setup.TopRightAdditionalGraphs[0].GraphRect.x, optionalPagePartsStates[index].visibilityPercent);
        }
        rect.width = bounds.width;
        optionalPagePartsStates[index].toggleVisibilityButton.Frame = rect;
        break;
    }
  }

  /// <summary>
  /// Per-frame slide step between full layouts: moves the sliding part to its anchor for the
  /// current visibilityPercent and resizes neighbours by the same pixel delta, skipping the work
  /// when the move is under a pixel. A full Layout runs only when the slide ends.
  /// </summary>
  private void UpdateOptionalPartLayout(OptionalPagePart part)
  {
    int index = (int)part;

    switch (part)
    {
      default:
        return;
      // Top-left: the column moves to its anchor and the top-right graphs grow or shrink on the
      // left by the same amount, keeping their right edges.
      case OptionalPagePart.TopLeftGraph:
        {
          float currentGraphX = setup.TopLeftGraph1.Frame.x - graphSpacing;
          float totalGraphWidth = setup.TopLeftGraph1.Frame.width + graphSpacing;
          float anchorX = contentRect.x + optionalPagePartsStates[index].visibilityPercent * totalGraphWidth - totalGraphWidth;
          if (Mathf.Abs(anchorX - currentGraphX) >= 1)
          {
            Vector2 origin = setup.TopLeftGraph1.FrameOrigin;
            origin.x = anchorX + graphSpacing;
            setup.TopLeftGraph1.FrameOrigin = origin;

            Rect rect = setup.TopRightGraph1.Frame;
            float diff = currentGraphX - anchorX;
            rect.width += diff;
            rect.x -= diff;
            setup.TopRightGraph1.Layout(rect);

            if (setup.TopLeftGraph2 != null)
            {
              origin = setup.TopLeftGraph2.FrameOrigin;
              origin.x = anchorX + graphSpacing;
              setup.TopLeftGraph2.FrameOrigin = origin;
            }
            if (setup.TopRightGraph2 != null)
            {
              rect = setup.TopRightGraph2.Frame;
              rect.width += diff;
              rect.x -= diff;
              setup.TopRightGraph2.Layout(rect);
            }

            origin = optionalPagePartsStates[index].toggleVisibilityButton.Position;
            origin.x = Mathf.Lerp(setup.TopRightGraph1.GraphRect.x, setup.TopLeftGraph1.Frame.x, optionalPagePartsStates[index].visibilityPercent);
            optionalPagePartsStates[index].toggleVisibilityButton.Position = origin;
          }
          break;
        }
      // Bottom row: the active graph moves vertically; the table, bottom-left graph and every cell
      // view follow by the same delta, and the top graphs stretch by it, re-splitting the two rows
      // with TopRightGraph2PercentHeight.
      case OptionalPagePart.BottomGraphs:
        {
          float currentGraphY = activeBottomRightGraph.Frame.y - graphSpacing;
          float totalUnanchoredGraphHeight = activeBottomRightGraph.GraphRect.y + activeBottomRightGraph.GraphRect.height - activeBottomRightGraph.Frame.y + graphSpacing;
          float anchorY = contentRect.y + optionalPagePartsStates[index].visibilityPercent * totalUnanchoredGraphHeight - totalUnanchoredGraphHeight;
          if (Mathf.Abs(totalUnanchoredGraphHeight - currentGraphY) >= 1)
          {
            Vector2 origin = activeBottomRightGraph.FrameOrigin;
            origin.y = anchorY + graphSpacing;
            activeBottomRightGraph.FrameOrigin = origin;
            
            tableRect.y = activeBottomRightGraph.GraphRect.y;
            tableRect = Calc.RectToGUI(tableRect);

            if (setup.BottomLeftGraph != null)
            {
              origin = setup.BottomLeftGraph.FrameOrigin;
              origin.y = activeBottomRightGraph.GraphRect.y;
              setup.BottomLeftGraph.FrameOrigin = origin;
            }

            float diff = currentGraphY - anchorY;
            Rect rect = setup.TopRightGraph1.Frame;
            if (setup.TopRightGraph2 != null)
            {
              Rect rectOffset = setup.TopRightGraph2.Frame;
              rect.y = rectOffset.y;
              rect.height += graphSpacing + rectOffset.height;
            }
            else if (setup.TopLeftGraph2 != null)
            {
              Rect rectOffset = setup.TopLeftGraph2.Frame;
              rect.y = rectOffset.y;
              rect.height += graphSpacing + rectOffset.height;
            }
            // diff is added to the height and subtracted from y, so the top area takes the space
            // the bottom row gives up and hands it back when the row returns.
            rect.height += diff;
            rect.y -= diff;

            Rect rectLower = new Rect();
            if (setup.TopRightGraph2 != null)
            {
              rectLower = setup.TopRightGraph2.Frame;
              rectLower.height = (rect.height - graphSpacing) * setup.TopRightGraph2PercentHeight;
              rectLower.y = rect.y;
              setup.TopRightGraph2.Layout(rectLower);
            }
            if (setup.TopLeftGraph2 != null)
            {
              rectLower = setup.TopLeftGraph2.Frame;
              rectLower.height = (rect.height - graphSpacing) * setup.TopRightGraph2PercentHeight;
              rectLower.y = rect.y;
              setup.TopLeftGraph2.Layout(rectLower);
            }
            // rectLower has a height only when a lower row exists; the first row then starts one
            // spacing past it.
            if (rectLower.height != 0)
            {
              rect.y += rectLower.height + graphSpacing;
              rect.height -= rectLower.height + graphSpacing;
            }

            rectLower = setup.TopRightGraph1.Frame;
            rectLower.y = rect.y;
            rectLower.height = rect.height;
            setup.TopRightGraph1.Layout(rectLower);

            rectLower = setup.TopLeftGraph1.Frame;
            rectLower.y = rect.y;
            rectLower.height = rect.height;
            setup.TopLeftGraph1.Layout(rectLower);

            for (int n = 0; n < setup.Table.Length; ++n)
            {
              if (setup.Table[n].View != null)
              {
                Vector2 pos = setup.Table[n].View.Position;
                pos.y += diff;
                setup.Table[n].View.Position = pos;
              }
            }

            // Autorange buttons are rescaled because the frames' heights changed.
            setup.TopRightGraph1.ToggleAutorangeButtonPercentHeight = setup.ToggleVisibilityButtonPercentHeight * bounds.height / setup.TopRightGraph1.Frame.height;
            if (setup.TopRightGraph2 != null)
            {
              setup.TopRightGraph2.ToggleAutorangeButtonPercentHeight = setup.ToggleVisibilityButtonPercentHeight * bounds.height / setup.TopRightGraph2.Frame.height;
            }

            origin = optionalPagePartsStates[index].toggleVisibilityButton.Position;
			origin.y = Screen.height - (activeBottomRightGraph.GraphRect.y + activeBottomRightGraph.GraphRect.height + graphSpacing) - optionalPagePartsStates[index].toggleVisibilityButton.Bounds.height;
            optionalPagePartsStates[index].toggleVisibilityButton.Position = origin;
          }
          break;
        }
      // Extra column: anchored to the content's right edge, the first extra graph moves right as
      // visibility falls and the top-right graphs widen by the same delta.
      case OptionalPagePart.TopRightAdditionalGraph:
				if (setup.TopRightAdditionalGraph != null || (
					setup.TopRightAdditionalGraphs != null && setup.TopRightAdditionalGraphs.Length > 0))
        {
          IGraphSite topTopGraph = setup.TopRightAdditionalGraph != null ? setup.TopRightAdditionalGraph : setup.TopRightAdditionalGraphs[0];
          float currentGraphX = topTopGraph.Frame.x - graphSpacing;
          float totalGraphWidth = topTopGraph.Frame.width + graphSpacing;
          float anchorX = contentRect.x + contentRect.width - optionalPagePartsStates[index].visibilityPercent * totalGraphWidth;
          if (Mathf.Abs(anchorX - currentGraphX) >= 1)
          {
            Vector2 origin = topTopGraph.FrameOrigin;
            origin.x = anchorX + graphSpacing;
            topTopGraph.FrameOrigin = origin;

            float diff = anchorX - currentGraphX;
            Rect rect = setup.TopRightGraph1.Frame;
            rect.width += diff;
            setup.TopRightGraph1.Layout(rect);

            if (setup.TopRightGraph2 != null)
            {
              rect = setup.TopRightGraph2.Frame;
              rect.width += diff;
              setup.TopRightGraph2.Layout(rect);
            }

            origin = optionalPagePartsStates[index].toggleVisibilityButton.Position;
            origin.x = Mathf.Lerp(setup.TopRightGraph1.ToggleAutoRangeButtonFrame.x + setup.TopRightGraph1.ToggleAutoRangeButtonFrame.width + 2, topTopGraph.GraphRect.x, optionalPagePartsStates[index].visibilityPercent);
            optionalPagePartsStates[index].toggleVisibilityButton.Position = origin;
          }
        }
        break;
    }
  }

  /// <summary>
  /// Advances one part's slide by Time.deltaTime. Appearing slows down and ends at Normal when
  /// speed reaches 0 or visibility 1; Disappearing speeds up and ends at Hidden at 0. Both ends
  /// clamp visibility and run a full Layout; in between only UpdateOptionalPartLayout runs.
  /// </summary>
  private void UpdateOptionalPartState(OptionalPagePart part)
  {
    int n = (int)part;
    if (optionalPagePartsStates[n].visibilityState == OptionalPagePartVisibilityState.Appearing)
    {
      optionalPagePartsStates[n].visibilityPercent += optionalPagePartsStates[n].slidingSpeedPercent * UnityEngine.Time.deltaTime;
      optionalPagePartsStates[n].slidingSpeedPercent -= setup.OptionalPagePartSlidingAccelerationPercent * UnityEngine.Time.deltaTime;
      if (optionalPagePartsStates[n].slidingSpeedPercent <= 0 || optionalPagePartsStates[n].visibilityPercent >= 1)
      {
        optionalPagePartsStates[n].slidingSpeedPercent = 0;
        optionalPagePartsStates[n].visibilityState = OptionalPagePartVisibilityState.Normal;
        optionalPagePartsStates[n].visibilityPercent = 1;
        Layout(contentRect);
      }
      else
      {
        UpdateOptionalPartLayout(part);
      }
    }
    else if (optionalPagePartsStates[n].visibilityState == OptionalPagePartVisibilityState.Disappearing)
    {
      optionalPagePartsStates[n].visibilityPercent -= optionalPagePartsStates[n].slidingSpeedPercent * UnityEngine.Time.deltaTime;
      optionalPagePartsStates[n].slidingSpeedPercent += setup.OptionalPagePartSlidingAccelerationPercent * UnityEngine.Time.deltaTime;
      if (optionalPagePartsStates[n].visibilityPercent <= 0)
      {
        optionalPagePartsStates[n].slidingSpeedPercent = 0;
        optionalPagePartsStates[n].visibilityState = OptionalPagePartVisibilityState.Hidden;
        optionalPagePartsStates[n].visibilityPercent = 0;
        // Graphs are made invisible only once fully slid away, so they keep drawing during the
        // slide.
        switch (part)
        {
          case OptionalPagePart.TopLeftGraph:
            setup.TopLeftGraph1.Visible = false;
            if (setup.TopLeftGraph2 != null)
            {
              setup.TopLeftGraph2.Visible = false;
            }
            break;
          case OptionalPagePart.BottomGraphs:
            if (setup.BottomLeftGraph != null)
            {
              setup.BottomLeftGraph.Visible = false;
            }
            activeBottomRightGraph.Visible = false;
            if (bottomRightGraphSelectionButton != null)
            {
              bottomRightGraphSelectionButton.Visible = false;
            }
            break;
          case OptionalPagePart.TopRightAdditionalGraph:
            if (setup.TopRightAdditionalGraph != null ||
								setup.TopRightAdditionalGraphs != null)
            {
							if (setup.TopRightAdditionalGraph != null)
							{
								setup.TopRightAdditionalGraph.Visible = false;
							}
							else
							{
								for (int i = 0; i < setup.TopRightAdditionalGraphs.Length; ++i)
								{
									setup.TopRightAdditionalGraphs[i].Visible = false;
								}
							}
            }
            break;
        }
        Layout(contentRect);
      }
      else
      {
        UpdateOptionalPartLayout(part);
      }
    }
  }

  /// <summary>
  /// Write-only; sets depth on the Camera component of each graph's GameObject where one exists.
  /// </summary>
  public float CameraDepth
  {
    set
    {
      if (setup.TopRightGraph1 == null)
      {
        return;
      }

      var camera = setup.TopRightGraph1.GameObject.GetComponent<UnityEngine.Camera>();
      if (camera != null)
      {
        camera.depth = value;
      }
      if (setup.TopRightGraph2 != null)
      {
        camera = setup.TopRightGraph2.GameObject.GetComponent<UnityEngine.Camera>();
        if (camera != null)
        {
          camera.depth = value;
        }
      }
      if (setup.TopRightAdditionalGraph != null)
      {
        camera = setup.TopRightAdditionalGraph.GameObject.GetComponent<UnityEngine.Camera>();
        if (camera != null)
        {
          camera.depth = value;
        }
      }
			else
			if (setup.TopRightAdditionalGraphs != null)
			{
				for (int n = 0; n < setup.TopRightAdditionalGraphs.Length; ++n)
				{
					camera = setup.TopRightAdditionalGraphs[n].GameObject.GetComponent<UnityEngine.Camera>();
					if (camera != null)
					{
						camera.depth = value;
					}
				}
			}
      for (int n = 0; n < setup.BottomRightGraphs.Length; ++n)
      {
        camera = setup.BottomRightGraphs[n].GameObject.GetComponent<UnityEngine.Camera>();
        if (camera != null)
        {
          camera.depth = value;
        }
      }
      camera = setup.TopLeftGraph1.GameObject.GetComponent<UnityEngine.Camera>();
      if (camera != null)
      {
        camera.depth = value;
      }
      if (setup.TopLeftGraph2 != null)
      {
        camera = setup.TopLeftGraph2.GameObject.GetComponent<UnityEngine.Camera>();
        if (camera != null)
        {
          camera.depth = value;
        }
      }
      if (setup.BottomLeftGraph != null)
      {
        camera = setup.BottomLeftGraph.GameObject.GetComponent<UnityEngine.Camera>();
        if (camera != null)
        {
          camera.depth = value;
        }
      }
    }
  }

	/// <summary>
	/// Write-only; sets GUIDepth on every graph slot, the single extra graph taking precedence over
	/// the array.
	/// </summary>
	public int GUIDepth
  {
    set
    {
      if (setup.TopRightGraph1 == null)
      {
        return;
      }

					setup.TopRightGraph1.GUIDepth = value;
					setup.TopLeftGraph1.GUIDepth = value;
					if (setup.TopLeftGraph2 != null)
					{
						setup.TopLeftGraph2.GUIDepth = value;
					}
					if (setup.TopRightGraph2 != null)
					{
						setup.TopRightGraph2.GUIDepth = value;
					}
					if (setup.TopRightAdditionalGraph != null)
					{
						setup.TopRightAdditionalGraph.GUIDepth = value;
					}
					else
					if (setup.TopRightAdditionalGraphs != null)
					{
						for (int n = 0; n < setup.TopRightAdditionalGraphs.Length; ++n)
						{
							setup.TopRightAdditionalGraphs[n].GUIDepth = value;
						}
					}
					if (setup.BottomLeftGraph != null)
					{
						setup.BottomLeftGraph.GUIDepth = value;
					}
					for (int n = 0; n < setup.BottomRightGraphs.Length; ++n)
					{
						setup.BottomRightGraphs[n].GUIDepth = value;
					}
    }
  }
  
  public bool Animated
  {
    set
    {
      animated = value;
    }
    get
    {
      return animated;
    }
  }

  /// <summary>
  /// Swaps the visible bottom-right graph and re-runs Layout, since the table, bottom-left graph
  /// and bottom toggle are positioned from the active graph.
  /// </summary>
  private void ActivateBottomRightGraph(IGraphSite graph)
  {
    if (activeBottomRightGraph == graph)
    {
      return;
    }
    activeBottomRightGraph.Visible = false;
    activeBottomRightGraph = graph;
    activeBottomRightGraph.Visible = true;
    if (bottomRightGraphSelectionButton != null)
    {
      bottomRightGraphSelectionButton.Title = activeBottomRightGraph.LabelText;
    }
    Layout(contentRect);
  }

  /// <summary>
  /// Order: all bottom-right alternatives including hidden ones, then TopLeftGraph1,
  /// TopRightGraph1, the second row, the extra column and the bottom-left graph. The first two are
  /// yielded without a null check; the status helpers return null for null.
  /// </summary>
  private IEnumerable<IGraphSite> AllGraphs
  {
    get
    {
      for (int n = 0; n < setup.BottomRightGraphs.Length; ++n)
      {
        yield return setup.BottomRightGraphs[n];
      }
      yield return setup.TopLeftGraph1;
      yield return setup.TopRightGraph1;
      if (setup.TopLeftGraph2 != null)
      {
        yield return setup.TopLeftGraph2;
      }
      if (setup.TopRightGraph2 != null)
      {
        yield return setup.TopRightGraph2;
      }
      if (setup.TopRightAdditionalGraph != null)
			{
				yield return setup.TopRightAdditionalGraph;
			}
      else
      if (setup.TopRightAdditionalGraphs != null)
			{
				for (int n = 0; n < setup.TopRightAdditionalGraphs.Length; ++n)
				{
					yield return setup.TopRightAdditionalGraphs[n];
				}
			}
      if (setup.BottomLeftGraph != null)
      {
        yield return setup.BottomLeftGraph;
      }
    }
  }

  /// <summary>
  /// Right edge of the top graphs: the single extra graph's or first stacked graph's plot area if
  /// present, else the wider of the two top-right rows.
  /// </summary>
  private float GetRightSideTopGraph()
  {
    float result = 0;
		if (setup.TopRightAdditionalGraph != null)
		{
			result = setup.TopRightAdditionalGraph.GraphRect.x + setup.TopRightAdditionalGraph.GraphRect.width;
		}
		else
		if (setup.TopRightAdditionalGraphs != null && setup.TopRightAdditionalGraphs.Length > 0)
		{
			result = setup.TopRightAdditionalGraphs[0].GraphRect.x + setup.TopRightAdditionalGraphs[0].GraphRect.width;
		}
		else
		if (setup.TopRightGraph2 != null)
		{
      result = Mathf.Max(
        setup.TopRightGraph2.GraphRect.x + setup.TopRightGraph2.GraphRect.width,
        setup.TopRightGraph1.GraphRect.x + setup.TopRightGraph1.GraphRect.width);
		}
		else
		{
			result = setup.TopRightGraph1.GraphRect.x + setup.TopRightGraph1.GraphRect.width;
		}
    return result;
  }

  /// <summary>
  /// Non-runnable graphs are skipped; graphs whose x axis is not time always start at 0.
  /// </summary>
  private static void RunGraph<T>(T graph, float startTime = 0)
  {
    IRunnableGraph runnableGraph = graph as IRunnableGraph;
    if (runnableGraph == null)
    {
      return;
    }
    if (runnableGraph.XAxisIsTime)
    {
      runnableGraph.Run(startTime);
    }
    else
    {
      runnableGraph.Run(0);
    }
  }

  private static void PauseGraph<T>(T graph)
  {
    IRunnableGraph runnableGraph = graph as IRunnableGraph;
    if (runnableGraph == null)
    {
      return;
    }
    runnableGraph.Pause();
  }

  private static void ResumeGraph<T>(T graph)
  {
    IRunnableGraph runnableGraph = graph as IRunnableGraph;
    if (runnableGraph == null)
    {
      return;
    }
    runnableGraph.Resume();
  }

  /// <summary>
  /// Status helpers return null for a null or non-runnable graph, so such graphs report unknown
  /// rather than true or false.
  /// </summary>
  private static bool? IsGraphRunning<T>(T graph) where T : class
  {
    if (graph == null)
    {
      return null;
    }
    IRunnableGraph runnableGraph = graph as IRunnableGraph;
    if (runnableGraph == null)

    {
      return null;
    }
    return runnableGraph.IsRunning;
  }
  /// <summary>
  /// Negation of IsGraphRunning, passing null through.
  /// </summary>
  private static bool? IsGraphStopped<T>(T graph) where T : class
  {
    bool? isGraphRunning = IsGraphRunning<T>(graph);
    if (!isGraphRunning.HasValue)
    {
      return isGraphRunning;
    }
    return !isGraphRunning.Value;
  }
  private static bool? IsGraphPaused<T>(T graph) where T : class
  {
    if (graph == null)
    {
      return null;
    }
    IRunnableGraph runnableGraph = graph as IRunnableGraph;
    if (runnableGraph == null)
    {
      return null;
    }
    return runnableGraph.IsPaused;
  }
  /// <summary>
  /// Negation of IsGraphPaused, passing null through.
  /// </summary>
  private static bool? IsGraphResumed<T>(T graph) where T : class
  {
    bool? isGraphPaused = IsGraphPaused<T>(graph);
    if (!isGraphPaused.HasValue)
    {
      return isGraphPaused;
    }
    return !isGraphPaused.Value;
  }
  private static bool? GraphCanRun<T>(T graph) where T : class
  {
    if (graph == null)
    {
      return null;
    }
    IRunnableGraph runnableGraph = graph as IRunnableGraph;
    if (runnableGraph == null)
    {
      return null;
    }
    return runnableGraph.CanRun;
  }

  /// <summary>
  /// Run is set when DoRunGraphs found a graph not yet able to run; Update retries while it is set,
  /// and Configure, StopGraphs and ResetGraphs clear it.
  /// </summary>
  private enum DelayedGraphCommand
  {
    None,
    Run,
  }
  private DelayedGraphCommand delayedGraphCommand = DelayedGraphCommand.None;

  private TeldeTix.Diagnostics.StopWatch startTimer;
  /// <summary>
  /// Created lazily and paused at creation; RunGraphs starts it with the requested start time, and
  /// a deferred run reads its Time only when it finally fires.
  /// </summary>
  private TeldeTix.Diagnostics.StopWatch StartTimer
  {
    get
    {
      if (startTimer != null)
      {
        return startTimer;
      }
      else
      {
        startTimer = new TeldeTix.Diagnostics.StopWatch();
        startTimer.Pause();
        return startTimer;
      }
    }
  }
}
