/*
 * Shows a results page that compares two heart-rate statistics, one for the "BaseLine" session
 * type and one for "SpoonBending", as percentage labels and a two-bar chart. PassUpdate polls
 * SVClient every frame. It requests and reads the baseline value before the spoon-bending one,
 * clamps each into 0–1, and reruns LayoutPage so the bar rectangles match. LayoutPage turns the
 * content area into rectangles for labels, the grid and the bars. PassOnGUIPage draws the text
 * with immediate-mode GUI, while the nested BarGraphRenderer, on an extra camera created in
 * InitPage, reads the page's grid and bar rectangles and draws them with GL after rendering.
 * CleanupPage destroys that camera object.
 */
using UnityEngine;
using TeldeTix;
using TeldeTix.SessionStatistics;
using TeldeTix.UnityEngine;

public class PageBaselineAndPostMiniGame : PageBase
{
    /// <summary>
    /// The same parameter object is passed when requesting statistics and when looking them up with
    /// GetStatistic, so both calls describe one statistic; each request sends a single-element
    /// array of it.
    /// </summary>
    private static readonly TeldeTix.SessionStatistics.StatisticParameter statisticParameter = new TeldeTix.SessionStatistics.StatisticParameter(
        TeldeTix.SessionStatistics.StatisticType.PercentToTargetAverage, 
        TeldeTix.SessionStatistics.StatisticMethod.Total, 
        TeldeTix.SessionStatistics.StatisticOrderModifier.Last, 1);

    GameObject performanceGraph;
    LineGraphComplex lineGraph;

    /// <summary>
    /// Filled in by LayoutPage; graphBarBaseLineRect, graphBarSpoonBendingRect and rectGrid end up
    /// converted by Calc.RectToGUI for GL drawing, while the other rects stay in GUI label space.
    /// </summary>
    Rect graphRect = new Rect();
    Rect graphTitleRect = new Rect();
    Rect graphYAxisLabels = new Rect();
    Rect graphXAXisBaseLine = new Rect();
    Rect graphXAXisSpoonBending = new Rect();
    Rect graphBarBaseLineRect = new Rect();
    Rect graphBarSpoonBendingRect = new Rect();
    
    /// <summary>
    /// Full-height bar slots, copied before the bars are scaled, so the large percentage text is
    /// centred on the whole slot rather than on the filled part.
    /// </summary>
    Rect baseLineNumbers = new Rect();
    Rect spoonBendingNumbers = new Rect();

    Rect label0Percent = new Rect();
    Rect label50Percent = new Rect();
    Rect label100Percent = new Rect();
    Rect rectGrid = new Rect();

    TeldeTix.UnityEngine.GUIStyle textStyle;
    TeldeTix.UnityEngine.GUIStyle bigTextStyle;

    /// <summary>
    /// Once received, both averages are clamped by PassUpdate to 0–1; until then they are 0, so the
    /// bars have zero height and the labels read 0%.
    /// </summary>
    float baseLineHRVAverage = 0f;
    float spoonBendingHRVAverage = 0f;
    /// <summary>
    /// Per statistic, the request flag ensures the request is sent once, and the received flag ends
    /// polling; the spoon-bending pair is only used after the baseline value is received.
    /// </summary>
    bool baseLineHRVAverageReceived = false;
    bool baseLineHRVAverageRequested = false;
    bool spoonBendingHRVAverageReceived = false;
    bool spoonBendingHRVAverageRequested = false;

    TeldeTix.UnityEngine.GUIStyle titleTextStyle;

    /// <summary>
    /// Attached to the extra camera created in InitPage; OnPostRender runs after that camera
    /// renders, which comes after the main camera because of its higher depth, so the lines and
    /// bars land on top of the scene.
    /// </summary>
    private class BarGraphRenderer : MonoBehaviour
    {
        public PageBaselineAndPostMiniGame ownerPage;

        void OnPostRender()
        {
            // Needs the material created by LineGraphGrid.CreateLineMaterial in InitPage; DrawBar
            // relies on this pass still being active.
            LineGraphGrid.gridMaterial.SetPass(0);

            GL.PushMatrix();
            // With the pixel matrix, vertices are screen pixel coordinates, which is why the page
            // converts these rects with Calc.RectToGUI.
            GL.LoadPixelMatrix();

            float z = 0f;

            // Ten vertices form five line segments, taken in pairs: the four sides of the grid and
            // a divider at half width between the two bars.
            GL.Begin(GL.LINES);
            GL.Color(new Color(0f, 0f, 0.0f, 0.4f));
            // top rect
            GL.Vertex3(ownerPage.rectGrid.x, ownerPage.rectGrid.y, z);
            GL.Vertex3(ownerPage.rectGrid.x + ownerPage.rectGrid.width, ownerPage.rectGrid.y, z);
            // right vertical
            GL.Vertex3(ownerPage.rectGrid.x + ownerPage.rectGrid.width, ownerPage.rectGrid.y, z);
            GL.Vertex3(ownerPage.rectGrid.x + ownerPage.rectGrid.width, ownerPage.rectGrid.y + ownerPage.rectGrid.height, z);
            // bottom rect
            GL.Vertex3(ownerPage.rectGrid.x + ownerPage.rectGrid.width, ownerPage.rectGrid.y + ownerPage.rectGrid.height, z);
            GL.Vertex3(ownerPage.rectGrid.x, ownerPage.rectGrid.y + ownerPage.rectGrid.height, z);
            // left vertical
            GL.Vertex3(ownerPage.rectGrid.x, ownerPage.rectGrid.y + ownerPage.rectGrid.height, z);
            GL.Vertex3(ownerPage.rectGrid.x, ownerPage.rectGrid.y, z);
            // vertical line through the middle to seperate the bars
            GL.Vertex3(ownerPage.rectGrid.x + ownerPage.rectGrid.width / 2f, ownerPage.rectGrid.y, z);
            GL.Vertex3(ownerPage.rectGrid.x + ownerPage.rectGrid.width / 2f, ownerPage.rectGrid.y + ownerPage.rectGrid.height, z);

            GL.End();

            GL.PopMatrix();

            // The colour comes from the rounded percentage: below 30 red, 30 to 69 blue, 70 and
            // above green, all half transparent. Example: an average of 0.65 gives 65, so blue;
            // 0.7 gives 70, so green.
            int temp = Mathf.RoundToInt(ownerPage.baseLineHRVAverage * 100f);
            Color barColor = new Color(0, 1, 0, 0.5f);
            if (temp < 30)
                barColor = new Color(1, 0, 0, 0.5f);
            else if (temp < 70)
                barColor = new Color(0, 0, 1, 0.5f);

            DrawBar(ownerPage.graphBarBaseLineRect, barColor);

            // Same thresholds and colours for the spoon-bending bar.
            temp = Mathf.RoundToInt(ownerPage.spoonBendingHRVAverage * 100f);
            barColor = new Color(0, 1, 0, 0.5f);
            if (temp < 30)
                barColor = new Color(1, 0, 0, 0.5f);
            else if (temp < 70)
                barColor = new Color(0, 0, 1, 0.5f);

            DrawBar(ownerPage.graphBarSpoonBendingRect, barColor);
        }

        /// <summary>
        /// Fills rect with color as one quad in pixel coordinates; it sets no material pass itself,
        /// so it depends on the SetPass call made earlier in OnPostRender.
        /// </summary>
        private void DrawBar(Rect rect, Color color)
        {
            GL.PushMatrix();
            GL.LoadPixelMatrix();

            float z = 0f;

            GL.Begin(GL.QUADS);
            GL.Color(color);
            GL.Vertex3(rect.x, rect.y, z);
            GL.Vertex3(rect.x, rect.y + rect.height, z);
            GL.Vertex3(rect.x + rect.width, rect.y + rect.height, z);
            GL.Vertex3(rect.x + rect.width, rect.y, z);
            GL.End();

            GL.PopMatrix();
        }
    }
    
    GameObject barGraphRendererGO;

    /// <summary>
    /// Gets called when the page is created with given the graphlayout
    /// </summary>
    /// <param name="graphLayout"></param>
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        // Base style for small centred labels; wordWrap with Overflow clipping lets long text wrap
        // without being cut at the rect edge.
        textStyle = new TeldeTix.UnityEngine.GUIStyle();
        textStyle.font = Calc.DefaultFontProvider.GetFont(14);
        textStyle.wordWrap = true;
        textStyle.normal.textColor = new Color(0.1f, 0.1f, 0.0f, 1f);
        textStyle.clipping = TextClipping.Overflow;
        textStyle.alignment = TextAnchor.MiddleCenter;

        // Copy of textStyle that differs only in alignment, so the title sits at the bottom of its
        // rect, just above the grid.
        titleTextStyle = new TeldeTix.UnityEngine.GUIStyle(textStyle);
        titleTextStyle.alignment = TextAnchor.LowerCenter;

        // Large, non-wrapping style for the percentage figures drawn over each bar slot.
        bigTextStyle = new TeldeTix.UnityEngine.GUIStyle();
        bigTextStyle.font = Calc.DefaultFontProvider.GetFont(40);
        bigTextStyle.wordWrap = false;
        bigTextStyle.normal.textColor = new Color(0.0f, 0.0f, 0.5f, 1f);
        bigTextStyle.clipping = TextClipping.Overflow;
        bigTextStyle.alignment = TextAnchor.MiddleCenter;

        // Must run before the first OnPostRender, which calls SetPass on the material this
        // creates.
        LineGraphGrid.CreateLineMaterial();

        barGraphRendererGO = new GameObject("Baseline and post mini-game bar graph");
        // The extra camera only triggers BarGraphRenderer.OnPostRender; clearing nothing and
        // culling every layer leaves the main camera's image intact.
        Camera cam = barGraphRendererGO.AddComponent<Camera>();
        if (cam != null)
        {
            cam.clearFlags = CameraClearFlags.Nothing;
            cam.cullingMask = 0;
            // One above the main camera so that it renders later; without a main camera the depth
            // is 0.
            cam.depth = Camera.main != null ? Camera.main.depth + 1 : 0;
        }
        else
        {
            Debug.LogError("Failed to create a camera for the bar graph");
        }

        BarGraphRenderer bgr = barGraphRendererGO.AddComponent<BarGraphRenderer>();
        // The renderer reads this page's fields on every render, so it needs this back reference
        // before the first frame.
        bgr.ownerPage = this;
    }

    public override void LayoutPage()
    {
        // The graph block is as high as 30% of the content width. Example: content 1000 wide gives
        // a block 300 high; the text box starts textMargin above its bottom edge and takes the
        // remaining height, then both are shrunk by textMargin.
        float graphPercentage = 0.3f;
        float graphWidth = mainContentRect.width * graphPercentage;

        graphRect = new Rect(mainContentRect.x, mainContentRect.y, mainContentRect.width, graphWidth);
        mainTextRect = new Rect(mainContentRect.x, mainContentRect.y + graphWidth - textMargin, mainContentRect.width, mainContentRect.height - graphRect.height);
        mainTextRect = Calc.ShrinkRect(mainTextRect, textMargin);
        graphRect = Calc.ShrinkRect(graphRect, textMargin);

        float graphXAxisLabelSpace = textMargin * 2f;
        // Height of one line of title text, measured on a sample that has both tall and descending
        // letters.
        float graphTitleHeight = titleTextStyle.CalcSize(new GUIContent("aqAQ")).y;

        // The title sits above the plot, right of the y-axis label column; its height is
        // textMargin minus one line of text.
        graphTitleRect = new Rect(graphRect.x + graphXAxisLabelSpace, graphRect.y, graphRect.width - graphXAxisLabelSpace, textMargin - graphTitleHeight);

        graphYAxisLabels = new Rect(graphRect.x, graphRect.y + textMargin, graphXAxisLabelSpace, graphRect.height - 2f * textMargin);

        Rect graphXAxisLabels = new Rect(graphRect.x + graphXAxisLabelSpace, graphRect.y + graphRect.height - textMargin, graphRect.width - graphXAxisLabelSpace, textMargin);
        graphXAXisBaseLine = new Rect(graphXAxisLabels.x, graphXAxisLabels.y, graphXAxisLabels.width / 2f, graphXAxisLabels.height);
        graphXAXisSpoonBending = new Rect(graphXAxisLabels.x + (graphXAxisLabels.width / 2f), graphXAxisLabels.y, graphXAxisLabels.width / 2f, graphXAxisLabels.height);

        // The plot area leaves out the y-label column on the left and a textMargin strip at the
        // top and bottom; each bar gets half of its width minus textMargin on both sides.
        Rect graphArea = new Rect(graphRect.x + graphXAxisLabelSpace, graphRect.y + textMargin, graphRect.width - graphXAxisLabelSpace, graphRect.height - 2f * textMargin);
        graphBarBaseLineRect = new Rect(graphArea.x + textMargin, graphArea.y, graphArea.width / 2f - (textMargin * 2f), graphArea.height);   // The bars are drawn from 100% to 0%
        baseLineNumbers = graphBarBaseLineRect;

        // Offset the y and height to make it match the value recorded in the result panel
        graphBarBaseLineRect.y = graphBarBaseLineRect.y + (graphBarBaseLineRect.height * (1f - baseLineHRVAverage));
        // Example: a slot 200 high with an average of 0.25 moves the top down by 150 and leaves a
        // height of 50, so the bottom edge of the bar stays at the bottom of the slot.
        graphBarBaseLineRect.height = graphBarBaseLineRect.height * baseLineHRVAverage;

        graphBarSpoonBendingRect = new Rect(graphArea.x + graphArea.width / 2f + textMargin, graphArea.y, graphArea.width / 2f - (textMargin * 2f), graphArea.height);   // The bars are drawn from 100% to 0%
        spoonBendingNumbers = graphBarSpoonBendingRect;
        // Offset the y and height to make it match the value recorded in the result panel
        graphBarSpoonBendingRect.y = graphBarSpoonBendingRect.y + (graphBarSpoonBendingRect.height * (1f - spoonBendingHRVAverage));
        graphBarSpoonBendingRect.height = graphBarSpoonBendingRect.height * spoonBendingHRVAverage;

        label100Percent = new Rect(graphYAxisLabels.x, graphYAxisLabels.y, graphXAxisLabelSpace, textMargin);
        label50Percent = new Rect(graphYAxisLabels.x, graphYAxisLabels.y + graphYAxisLabels.height / 2f - textMargin / 2f, graphXAxisLabelSpace, textMargin);
        label0Percent = new Rect(graphYAxisLabels.x, graphYAxisLabels.y + graphYAxisLabels.height - textMargin, graphXAxisLabelSpace, textMargin);

        // The grid outline starts at the right edge of the y-label column and spans both
        // half-width x-label slots, which is the full plot width, at the full slot height.
        rectGrid = Calc.RectToGUI(new Rect(graphYAxisLabels.x + graphYAxisLabels.width, graphYAxisLabels.y, graphXAXisBaseLine.width + graphXAXisBaseLine.width, baseLineNumbers.height));
        // Converted only after scaling, so GL draws the scaled bars.
        graphBarBaseLineRect = Calc.RectToGUI(graphBarBaseLineRect);
        graphBarSpoonBendingRect = Calc.RectToGUI(graphBarSpoonBendingRect);

        textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
        // Text-box content is set here rather than in InitPage, so it is set again on every
        // layout, including the reruns from PassUpdate.
        titleText = "Results";
        textBoxText = "You're doing very well!\n\nCompare the " + TeldeTix.Project.Config.Current.SmoothnessWording + " of your heart rate when you first started " + TeldeTix.Project.Config.Current.ProductName + " to the " + TeldeTix.Project.Config.Current.SmoothnessWording + " during the spoon bending game.";
        textBoxText += "\n\nBy passing the spoon bending game, you have unlocked the " + TeldeTix.Project.Config.Current.ProductName + " Main Menu, and can start exploring relaxing Environments, fun Games, and additional Coach workshops.";
        textBoxText += "\n\nA main menu button is now available in any coach section, located between quit and change user. If you return to this Coach for review, you will always be able to exit by pressing main menu.\n\nPress main menu to continue.";
        MainText = "";
    }

    public override void PassOnGUIPage()
    {
        // The x-axis labels sit under each half of the grid, matching the left (baseline) and
        // right (spoon-bending) bars.
        GUI.Label(graphXAXisBaseLine, "Start of Coach", textStyle.Internal);
        GUI.Label(graphXAXisSpoonBending, "Spoon Bending", textStyle.Internal);

        GUI.Label(label0Percent, "0%", textStyle.Internal);
        GUI.Label(label50Percent, "50%", textStyle.Internal);
        GUI.Label(label100Percent, "100%", textStyle.Internal);

        GUI.Label(graphTitleRect, "Your average heart rate " + TeldeTix.Project.Config.Current.SmoothnessWording + " when you started the coach and were learning about stress compared with your spoon bending.", titleTextStyle.Internal);

        // Rounded the same way as in BarGraphRenderer, so the printed number and the bar colour
        // agree.
        int temp = Mathf.RoundToInt(baseLineHRVAverage * 100f);
        GUI.Label(baseLineNumbers, temp.ToString() + "%", bigTextStyle.Internal);
        temp = Mathf.RoundToInt(spoonBendingHRVAverage * 100f);
        GUI.Label(spoonBendingNumbers, temp.ToString() + "%", bigTextStyle.Internal);
    }

    public override void PassUpdate()
    {
        // Runs every frame; while SVClient is missing or disconnected nothing happens, and the
        // same step is tried again on the next frame.
        if (!baseLineHRVAverageReceived)
        {
            if (SVClient.instance != null && SVClient.instance.IsConnected())
            {
                // Looked up every frame, including the first, before any request; on that first
                // frame the result is ignored because the method returns right after requesting.
                RequestResult<Statistic> result = SVClient.instance.GetStatistic(new TeldeTix.SessionStatistics.SessionTypeFilteringParameters { SessionTypeFilter = new TeldeTix.SessionStatistics.SessionTypeFilter("BaseLine", ""), StatisticFeedback = "HRV" }, statisticParameter);

                if (!baseLineHRVAverageRequested)
                {
                    baseLineHRVAverageRequested = true;
                    SVClient.instance.RequestStatistics(new TeldeTix.SessionStatistics.SessionTypeFilteringParameters { SessionTypeFilter = new TeldeTix.SessionStatistics.SessionTypeFilter("BaseLine", ""), StatisticFeedback = "HRV" }, new[] { statisticParameter });

                    Debug.Log("BaseLine summary requested.");
                    return;
                }
                // Once the result is complete, the value is stored, clamped into 0–1 and the page
                // is laid out again so the bar height follows it. Example: 1.3 becomes 1, and -0.2
                // becomes 0.
                if (result.IsComplete)
                {
                    Statistic summary = result;
                    baseLineHRVAverageReceived = true;
                    baseLineHRVAverage = summary.Data.Value;

                    if (baseLineHRVAverage > 1f)
                        baseLineHRVAverage = 1f;
                    else if (baseLineHRVAverage < 0f)
                        baseLineHRVAverage = 0f;

                    Debug.Log("BaseLine summary received.");
                    LayoutPage();
                }
            }
        }
        else if (!spoonBendingHRVAverageReceived)
        {
            // Reached only after the baseline value has arrived, so the two requests are made one
            // after the other.
            if (SVClient.instance != null && SVClient.instance.IsConnected())
            {
                RequestResult<Statistic> result = SVClient.instance.GetStatistic(new TeldeTix.SessionStatistics.SessionTypeFilteringParameters { SessionTypeFilter = new TeldeTix.SessionStatistics.SessionTypeFilter("SpoonBending", ""), StatisticFeedback = "HRV" }, statisticParameter);

                if (!spoonBendingHRVAverageRequested)
                {
                    spoonBendingHRVAverageRequested = true;
                    SVClient.instance.RequestStatistics(new TeldeTix.SessionStatistics.SessionTypeFilteringParameters { SessionTypeFilter = new TeldeTix.SessionStatistics.SessionTypeFilter("SpoonBending", ""), StatisticFeedback = "HRV" }, new[] { statisticParameter });

                    Debug.Log("SpoonBending summary requested.");
                    return;
                }
                // Handled the same way as the baseline result.
                if (result.IsComplete)
                {
                    Statistic summary = result;
                    spoonBendingHRVAverageReceived = true;
                    spoonBendingHRVAverage = summary.Data.Value;

                    if (spoonBendingHRVAverage > 1f)
                        spoonBendingHRVAverage = 1f;
                    else if (spoonBendingHRVAverage < 0f)
                        spoonBendingHRVAverage = 0f;

                    Debug.Log("SpoonBending summary received.");
                    LayoutPage();
                }
            }
        }
    }

    /// <summary>
    /// Gets called when the page is cleaned up
    /// </summary>
    public override void CleanupPage()
    {
        base.CleanupPage();
        // Destroying this object removes the camera and BarGraphRenderer together, which ends the
        // GL drawing.
        if (barGraphRendererGO != null)
        {
            GameObject.Destroy(barGraphRendererGO);
            // Set to null so that a repeated cleanup skips the destroy.
            barGraphRendererGO = null;
        }
        GameObject.Destroy(performanceGraph);
    }
}
