/*
 * Shows five line graphs in a two-column grid, with a legend strip beside them once every graph is
 * running. The constructor builds one graph per entry of a fixed config list and applies the same
 * setting overrides to each. The page lifecycle calls (Start, Stop, Pause, Resume, Reset, Destroy,
 * Enabled, AddComment) are forwarded to every graph, most of them only after the base call
 * succeeds. PassUpdate polls the graphs until all of them run, builds legend entries from the
 * graph with the most lines, and then requests a relayout. LayoutPage and LayoutLegend share the
 * temporarily shrunk contentRect and the legendRect height, so the legend must be laid out before
 * the graph grid.
 */
using System;
using UnityEngine;

[PrimaryFeedbackChannel("HRV")]
public class GraphTrainingPageBFBLibTest : GraphTrainingPageBase
{
    /// <summary>
    /// One legend entry: a coloured square bullet and its label. LayoutLegend fills in the
    /// rectangles and DrawLegend reads them.
    /// </summary>
    private struct LegendItem
    {
        public Rect TextContentRect;
        public Color Color;
        public GUIContent TextContent;
        public Rect BulletRect;
    }


    private MultiLineGraph[] graphs;
    private const float GraphSpacingPercent = 0.02f;
    /// <summary>
    /// Each entry yields one graph, in this order. LayoutPage fills the grid row by row in the same
    /// order, so the fifth graph gets the last row to itself.
    /// </summary>
    private static readonly BFBLibTestGraphConfig.Type[] configTypes = new BFBLibTestGraphConfig.Type[] {
        BFBLibTestGraphConfig.Type.AverageHeartRateAutoSecondary,
        BFBLibTestGraphConfig.Type.HeartRateRangeAutoSecondary,
        BFBLibTestGraphConfig.Type.SmoothnessAutoSecondary,
        BFBLibTestGraphConfig.Type.HeartRateRangeSecondary,
        BFBLibTestGraphConfig.Type.ValenceSecondary,
        };


    private const float LegendHeightPercent = 0.04f;
    private const float LegendItemSpacingPercent = 0.2f;

    /// <summary>
    /// LayoutLegend resets its height to zero whenever no legend is shown. LayoutPage reserves
    /// space for the legend only when the height is positive.
    /// </summary>
    private Rect legendRect;
    private LegendItem[] legendItems;
    private Texture legendBackground;

    private TeldeTix.UnityEngine.GUIStyle legendItemTextStyle = new TeldeTix.UnityEngine.GUIStyle();
    private GUIStyle legendItemBulletStyle = new GUIStyle();

    public GraphTrainingPageBFBLibTest()
    {
        graphs = new MultiLineGraph[configTypes.Length];

        int graphIndex = 0;
        foreach (var configType in configTypes)
        {
            MultiLineGraph.ConfigSettings settings = BFBLibTestGraphConfig.Get(configType).Value;
            settings.LineCurrentValueTextBarFlags = MultiLineGraph.LineConfig.CurrentValueTextBarFlag.All;
            settings.AutoAddsPauseMarkers = true;
            settings.HasToggleAutoRangeButton = false;
            settings.AutoAdjustsYAxisRange = true;
            settings.HasYAxisControls = false;
            graphs[graphIndex] = MultiLineGraph.Create(SVClient.instance.GenericDevice, settings);

            graphIndex++;
        }

        legendItemTextStyle.font = Calc.DefaultFontProvider.GetFont(16);
        legendItemTextStyle.clipping = TextClipping.Overflow;
        legendItemTextStyle.alignment = TextAnchor.MiddleLeft;

        // The Standard colour scheme uses its own legend background texture, and every other
        // scheme uses the HighContrast one.
        legendBackground =
            SVClient.instance.GraphColorScheme == GraphColorSchemes.SchemeType.Standard
                ? TeldeTix.Resources.Load<Texture>("gui/ColorSchemes/Standard/single_number_bg")
                : TeldeTix.Resources.Load<Texture>("gui/ColorSchemes/HighContrast/single_number_bg");

        // A plain white background lets DrawLegend tint each bullet through GUI.backgroundColor.
        legendItemBulletStyle.normal.background = TeldeTix.Resources.Load<Texture2D>("gui/white");
    }

    /// <summary>
    /// Reset sets this, and so does PassUpdate once the legend entries are built. The next
    /// PassUpdate clears it and runs LayoutPage.
    /// </summary>
    private bool needsLayout = false;

    protected override void LayoutPage()
    {
        // contentRect is shrunk in place so LayoutLegend sees the inner area. It is restored at
        // the end so that repeated layouts don't keep shrinking it.
        Rect originalContentRect = contentRect;

        // The margin is 2% of the content height and is used both around the area and between
        // graphs. For example, a 500-pixel height gives a 10-pixel margin.
        float graphSpacingPixels = GraphSpacingPercent * contentRect.height;

        contentRect.x += graphSpacingPixels;
        contentRect.y += graphSpacingPixels;
        contentRect.width  -= 2 * graphSpacingPixels;
        contentRect.height -= 2 * graphSpacingPixels;

        LayoutLegend();

        float availableGraphsHeight = contentRect.height;
        // legendRect.height is zero when LayoutLegend showed no legend, so the graphs then take
        // the full inner height.
        if (legendRect.height > 0)
        {
            availableGraphsHeight -= legendRect.height + graphSpacingPixels;
        }

        // With five graphs, columns = 2 and rows = 5 / 2 = 2, plus 1 for the remainder, giving 3.
        int columns = Math.Min(2, graphs.Length);
        int rows = graphs.Length / columns;
        if (graphs.Length % columns != 0) rows++;

        Rect zone = new Rect(contentRect);

        zone.height = (availableGraphsHeight - ((rows-1) * graphSpacingPixels)) / rows;
        zone.width  = (contentRect.width  - ((columns-1) * graphSpacingPixels)) / columns;
        // The first row sits at the far end of the graph area from contentRect.y. Each finished
        // row steps zone.y back by one row height plus the spacing, so later rows move toward
        // contentRect.y.
        zone.y = contentRect.y + availableGraphsHeight - zone.height;

        int graphsPlacedIn_Row = 0;
        int rowIndex = 0;

        for (int graphIndex = 0; graphIndex < graphs.Length; graphIndex++)
        {
            graphs[graphIndex].Layout(zone);

            graphsPlacedIn_Row++;

            if (graphsPlacedIn_Row == columns)
            {
                graphsPlacedIn_Row = 0;
                zone.x = contentRect.x;
                zone.y -= zone.height + graphSpacingPixels;
                rowIndex++;

                // On entering the last row, the width is recomputed for the graphs still left
                // (graphs.Length - graphIndex - 1). With five graphs this happens after index 3,
                // leaving one graph, which gets the full contentRect.width. With four graphs, two
                // remain and the width does not change.
                if (rowIndex == rows-1) zone.width = (contentRect.width - ((graphs.Length - graphIndex - 1 - 1) * graphSpacingPixels)) / (graphs.Length - graphIndex-1);
            }
            else
            {
                zone.x += zone.width + graphSpacingPixels;
            }
        }

        contentRect = originalContentRect;
    }

    protected override void PassOnGUIPage()
    {
        DrawLegend();
    }

    /// <summary>
    /// Every graph is started with the same startTime, and only when the base start succeeds. Stop,
    /// Pause and Resume follow the same pattern.
    /// </summary>
    public override bool Start(float startTime = 0.0f)
    {
        bool success = base.Start(startTime);
        if (success)
        {
            for (int i = 0; i < graphs.Length; i++)
            {
                graphs[i].Run(startTime);
            }
        }

        return success;
    }

    public override void Reset()
    {
        base.Reset();

        for (int i = 0; i < graphs.Length; i++)
        {
            graphs[i].ResetAll();
        }

        // Graph data is cleared but the legend entries are kept. The flag makes the next
        // PassUpdate lay out the page again.
        needsLayout = true;
    }

    public override bool Stop()
    {
        bool success = base.Stop();
        if (success)
        {
            for (int i = 0; i < graphs.Length; i++)
            {
                graphs[i].Stop();
            }
        }

        return success;
    }

    public override bool Pause()
    {
        bool success = base.Pause();
        if (success)
        {
            for (int i = 0; i < graphs.Length; i++)
            {
                graphs[i].Pause();
            }
        }

        return success;
    }

    public override bool Resume()
    {
        bool success = base.Resume();
        if (success)
        {
            for (int i = 0; i < graphs.Length; i++)
            {
                graphs[i].Resume();
            }
        }

        return success;
    }

    public override void AddComment(string commentText)
    {
        for (int i = 0; i < graphs.Length; i++)
        {
            graphs[i].AddComment(commentText, -1f);
        }
    }

    public override void PassOnPostRenderPage()
    {
    }

    public override void Destroy()
    {
        base.Destroy();

        for (int i = 0; i < graphs.Length; i++)
        {
            GameObject.Destroy(graphs[i].gameObject);
        }
    }

    public override bool Enabled
    {
        set
        {
            // Graphs are updated only when the value actually changes. base.Enabled is assigned
            // afterwards so the comparison above still sees the old value.
            if (base.Enabled != value)
            {
                for (int i = 0; i < graphs.Length; i++)
                {
                    graphs[i].GUIEnabled = value;
                }
            }

            base.Enabled = value;
        }
    }

    private void DrawLegend()
    {
        // This is the same condition LayoutLegend checks before computing the rectangles drawn
        // here: at least two entries and a running page.
        if (legendItems == null || legendItems.Length < 2 || !isRunning) return;

        GUI.DrawTexture(legendRect, legendBackground);

        Color originalBgColor = GUI.backgroundColor;

        for (int lineIndex = 0; lineIndex < legendItems.Length; lineIndex++)
        {
            // The white bullet is tinted with the entry colour, and the colour is restored
            // straight away so later GUI calls are not tinted.
            GUI.backgroundColor = legendItems[lineIndex].Color;
            GUI.Box(legendItems[lineIndex].BulletRect, String.Empty, legendItemBulletStyle);
            GUI.backgroundColor = originalBgColor;

            legendItemTextStyle.normal.textColor = legendItems[lineIndex].Color;
            GUI.Label(legendItems[lineIndex].TextContentRect, legendItems[lineIndex].TextContent, legendItemTextStyle.Internal);
        }

        GUI.backgroundColor = originalBgColor;
    }

    private void LayoutLegend()
    {
        // The height is zeroed first so that an early return leaves LayoutPage with no legend
        // space reserved.
        legendRect.height = 0.0f;

        if (legendItems == null || legendItems.Length < 2 || !isRunning) return;

        legendRect.x = contentRect.x;
        legendRect.height = contentRect.height * LegendHeightPercent;
        // Subtracting the far edge of contentRect from Screen.height converts it into a GUI y
        // coordinate, which counts down from the top of the screen. This places the legend in the
        // strip that LayoutPage leaves beyond the graph grid.
        legendRect.y = Screen.height - (contentRect.y + contentRect.height);

        // The inner padding is 20% of the legend height. For example, an inner content height of
        // 500 gives a 20-pixel legend and 4-pixel padding.
        float legendItemSpacing = legendRect.height * LegendItemSpacingPercent;

        Rect legendItemAvailableZone = legendRect;
        legendItemAvailableZone.x += legendItemSpacing;
        legendItemAvailableZone.y += legendItemSpacing;
        legendItemAvailableZone.height -= (legendItemSpacing * 2);

        for (int lineIndex = 0; lineIndex < legendItems.Length; lineIndex++)
        {
            LegendItem legend = legendItems[lineIndex];

            Vector2 textSize = legendItemTextStyle.CalcSize(legend.TextContent);

            // The bullet is a square half the label's height, centred vertically in the padded
            // zone. A 4-pixel gap follows it before the label.
            legend.BulletRect.width = textSize.y / 2.0f;
            legend.BulletRect.height = legend.BulletRect.width;
            legend.BulletRect.x = legendItemAvailableZone.x;
            legend.BulletRect.y = legendItemAvailableZone.y + (legendItemAvailableZone.height / 2.0f) - (legend.BulletRect.height / 2.0f);

            legendItemAvailableZone.x += legend.BulletRect.width + 4;

            legend.TextContentRect = legendItemAvailableZone;
            legend.TextContentRect.width = textSize.x;

            // The zone moves past the label plus one padding, so all items sit side by side on one
            // line with no wrapping.
            legendItemAvailableZone.x += legendItemSpacing + legend.TextContentRect.width;

            // LegendItem is a struct, so the edited copy has to be written back into the array.
            legendItems[lineIndex] = legend;
        }

        // The width runs from the legend's left edge to just past the last item, including its
        // trailing padding.
        legendRect.width = legendItemAvailableZone.x - legendRect.x;
    }

    public override void PassUpdate()
    {
        if (needsLayout)
        {
            needsLayout = false;
            LayoutPage();
        }

        // Legend entries are built only once, after every graph reports IsRunning. Until then this
        // block runs again on each update.
        if (legendItems == null)
        {
            bool gotAllLines = false;

            MultiLineGraph multiLineGraph = null;
            int maxLines = 0;

            for (int graphIndex = 0; graphIndex < graphs.Length; graphIndex++)
            {
                // If any graph is not running yet, the scan stops with gotAllLines false and
                // nothing is built this update.
                gotAllLines = graphs[graphIndex].IsRunning;

                if (!gotAllLines) break;

                // The strict comparison keeps the first graph among those tied for the most lines.
                if (graphs[graphIndex].LineCount > maxLines)
                {
                    maxLines = graphs[graphIndex].LineCount;
                    multiLineGraph = graphs[graphIndex];
                }
            }

            if (gotAllLines)
            {
                legendItems = new LegendItem[multiLineGraph.LineCount];
                for (int lineIndex = 0; lineIndex < multiLineGraph.LineCount; lineIndex++)
                {
                    var line = multiLineGraph.GetLine(lineIndex);
                    LegendItem legendItem = new LegendItem();

                    legendItem.Color = line.NormalColor;
                    legendItem.TextContent = new GUIContent(line.LegendText);

                    legendItems[lineIndex] = legendItem;
                }

                // Layout waits until the next PassUpdate, which then reserves the legend strip.
                needsLayout = true;
            }
        }
    }
}
