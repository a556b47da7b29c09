/*
 * Builds a training page with a smoothness graph and an optional heart rate graph, fed either live
 * from the client's generic device or from a replayed session. DoInitialize creates both graphs
 * and restores the heart rate graph's visibility from PlayerPrefs, keeping the toggle button's
 * state opposite to that visibility, so on means hidden. PassOnGUIPage flips visibility on button
 * clicks, saves it and lays out again at once, while LayoutPage stacks the heart rate graph, the
 * button and the smoothness graph. Playback calls pass to both graphs, with Reset and Stop refused
 * during session review.
 */
#pragma warning disable 0618
using UnityEngine;
using TeldeTix;
using SessionPlayback = TeldeTix.SessionPlayback;
using TeldeTix.Biofeedback.Extensions;

[PrimaryFeedbackChannel("HRV")]
public class GraphTrainingPageSmoothness : GraphTrainingPageBase
{
    private readonly SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider;
    private readonly SessionPlayback.ISessionPlaybackControl playbackControl;
    private SmoothnessGraph smoothnessGraph;
	private HeartRateGraph heartRateGraph;
	/// <summary>
	/// PlayerPrefs key holding 1 when the heart rate graph is shown and 0 when hidden; a missing
	/// key means hidden.
	/// </summary>
	private const string BottomGraphVisibilityPrefName = "GraphTrainingScreen_HeartRateSmoothness_ShowBottomGraph";
	private ToggleButton toggleBottomGraphVisibilityButton = new ToggleButton(false);



    public GraphTrainingPageSmoothness() { DoInitialize(); }
    public GraphTrainingPageSmoothness(SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider, SessionPlayback.ISessionPlaybackControl playbackControl) : base(true)
    {
        this.playbackDataProvider = playbackDataProvider;
        this.playbackControl = playbackControl;
        DoInitialize();
    }
    private void DoInitialize()
	{
		// The smoothness graph gets its own root under the existing "/GUI Layout/Line Graphs"
		// object with a camera made for it, while the heart rate graph is created with that parent
		// directly.
		GameObject lineGraphRoot = new GameObject("Heart Rate Smoothness Line Graph");
		GameObject parent = GameObject.Find("/GUI Layout/Line Graphs");
		lineGraphRoot.transform.parent = parent.transform;
        CreateCameraForTheGraph(lineGraphRoot);
        smoothnessGraph = playbackDataProvider != null ? 
            SmoothnessGraph.Create(lineGraphRoot, playbackDataProvider, playbackControl, new LineGraphTraining.ConfigSettings(LineGraphTraining.ConfigSettings.Default) { AllowComments = true }) : 
            SmoothnessGraph.Create(lineGraphRoot, SVClient.instance.GenericDevice);
		smoothnessGraph.LabelText = TeldeTix.Project.Config.Current.SmoothnessWordingCapitalized;
        smoothnessGraph.DrawBorder = false;
		smoothnessGraph.ShowYAxisLabelsOnTheRight = true;
		smoothnessGraph.CommentsMinimalInterval = 1f;
		smoothnessGraph.CommentsMinimalIntervalIsAbsolute = false;

        // Only live GP8 readings use the channel's own time for urgent measurement reading.
        if (playbackDataProvider == null && SVClient.instance != null && SVClient.instance.IsConnected() &&
            SVClient.instance.DeviceExists("GP8"))
		{
			smoothnessGraph.UrgentMeasurementReadingMode = LineGraphTraining.UrgentMeasurementReading.Mode.UseChannelOwnTime;
		}

		toggleBottomGraphVisibilityButton.ButtonKind = ToggleButton.Kind.UpDown;

        heartRateGraph = playbackDataProvider != null ?
            HeartRateGraph.Create(parent, "Heart Rate Line Graph", HeartRateGraph.Measurement.Smooth, playbackDataProvider, playbackControl, LineGraphTraining.ConfigSettings.Default) :
            HeartRateGraph.Create(parent, "Heart Rate Line Graph", HeartRateGraph.Measurement.Smooth, SVClient.instance.GenericDevice);
		// Heart rate axes span 0 to 120 on X and 50 to 90 on Y, with label precision 2 on X and 0
		// on Y.
		heartRateGraph.AxisMin = new Vector2(0f, 50f);
		heartRateGraph.AxisMax = new Vector2(120f, 90f);
		heartRateGraph.LabelText = "Heart Rate";
		heartRateGraph.DrawBorder = true;
		heartRateGraph.AxisLabelPrecision = new Vector2(2f, 0f);
		heartRateGraph.ShowYAxisLabelsOnTheRight = true;
		heartRateGraph.AutoAddsPauseMarkers = false;
        heartRateGraph.ToggleAutorangeButtonPercentHeight *= 1.125f;

        // Visibility is restored from PlayerPrefs, and the default 0 hides the heart rate graph.
        heartRateGraph.Visible = PlayerPrefs.GetInt(BottomGraphVisibilityPrefName, 0) > 0;
		UpdateToggleBottomGraphVisibilityButton();

        // The button starts off, so it is toggled on for a hidden graph to keep on meaning hidden
        // for PassOnGUIPage.
        if (!heartRateGraph.Visible)
        {
            toggleBottomGraphVisibilityButton.Toggle();
        }
	}



	//	...event handler....................................................................
	protected override void OnInitialize()
	{
		//make sure that graphs are scrolled to start
        if (playbackDataProvider != null)
        {
            // Start then Pause parks a replayed session at time 0 without running the graphs.
            Start();
            Pause();
        }
    }



	//	...layouting........................................................................
	protected override void LayoutPage()
	{
		// contentRect is inset by 1.5% of its height for this layout only and restored at the end.
		var prevContentRect = contentRect;
		var spacing = 0.015f*contentRect.height;
		contentRect.x += spacing;
		contentRect.y += spacing;
		contentRect.width -= 2*spacing;
		contentRect.height -= 2*spacing;
		var windowRect = contentRect;

		toggleBottomGraphVisibilityButton.AutoFitsByWidth = false;
		toggleBottomGraphVisibilityButton.AutoFitsByHeight = false;

		if (heartRateGraph.Visible)
		{
			// With an auto-range button, the heart rate graph takes the first half from
			// contentRect.y, and the toggle shares that button's row, spanning from the graph's
			// left edge to the button.
			if (heartRateGraph.HasToggleAutoRangeButton)
			{
				windowRect.height = (contentRect.height - spacing)/2;
				heartRateGraph.Layout(windowRect);
				var heartRateGraphAutoRangeButtonRect = Calc.RectToGUI(heartRateGraph.ToggleAutoRangeButtonFrame);
				var heartRateGraphRect = heartRateGraph.GraphRect;

				toggleBottomGraphVisibilityButton.AutoFitsByHeight = true;
                toggleBottomGraphVisibilityButton.Frame = new Rect(heartRateGraphRect.x, heartRateGraphAutoRangeButtonRect.y,
					heartRateGraphAutoRangeButtonRect.x - heartRateGraphRect.x, heartRateGraphAutoRangeButtonRect.height);

				windowRect.y += windowRect.height + spacing;
			}
			else
			{
				// Otherwise the button is 4% of the content high and placed just above the heart
				// rate plot area in GUI space; the graphs split the height left after the button
				// and two gaps, and the smoothness graph starts one gap above whichever of the
				// graph frame and the button reaches higher.
				toggleBottomGraphVisibilityButton.Frame = new Rect(0, 0, contentRect.width, 0.04f*contentRect.height);
				windowRect.height = (contentRect.height - toggleBottomGraphVisibilityButton.Bounds.height -
					2*spacing)/2;
				heartRateGraph.Layout(windowRect);
				var heartRateGraphRect = heartRateGraph.GraphRect;
				toggleBottomGraphVisibilityButton.Position = new Vector2(heartRateGraphRect.x, Screen.height -
					heartRateGraphRect.yMax - spacing - toggleBottomGraphVisibilityButton.Bounds.height);
				windowRect.y = Mathf.Max(heartRateGraph.Frame.yMax, Screen.height - toggleBottomGraphVisibilityButton.Position.y) + spacing;
			}
		}
		else
		{
			// With the graph hidden, the button sits at the bottom of the content area and the
			// smoothness graph starts one gap above it.
			toggleBottomGraphVisibilityButton.Frame = new Rect(0, 0, contentRect.width, 0.04f*contentRect.height);
			toggleBottomGraphVisibilityButton.Position = new Vector2(contentRect.x, Screen.height - contentRect.y -
				toggleBottomGraphVisibilityButton.Bounds.height);
			windowRect.y = windowRect.y + (spacing + toggleBottomGraphVisibilityButton.Bounds.height);
		}

		// The smoothness graph always fills from windowRect.y up to the top of the content area.
		windowRect.height = contentRect.yMax - windowRect.y;
		smoothnessGraph.Layout(windowRect);
		// A hidden heart rate graph is laid out in the same rect as the smoothness graph.
		if (!heartRateGraph.Visible)
			heartRateGraph.Layout(windowRect);

		contentRect = prevContentRect;
	}



	//	...rendering........................................................................
	private void UpdateToggleBottomGraphVisibilityButton()
	{
		if (heartRateGraph.Visible)
			toggleBottomGraphVisibilityButton.Title = "Hide Heart Rate";
		else
			toggleBottomGraphVisibilityButton.Title = "Show Heart Rate";
	}
	protected override void PassOnGUIPage()
	{
		bool needsLayout = false;

		toggleBottomGraphVisibilityButton.OnGUI();
		// FromOffToOn hides the heart rate graph and FromOnToOff shows it, each saving the choice
		// and laying out again immediately.
		switch (toggleBottomGraphVisibilityButton.ToggleState)
		{
		case ToggleButton.ToggleStateType.FromOffToOn:
		{
			needsLayout = true;
			heartRateGraph.Visible = false;
			UpdateToggleBottomGraphVisibilityButton();
			PlayerPrefs.SetInt(BottomGraphVisibilityPrefName, 0);
			PlayerPrefs.Save();
		}
		break;

		case ToggleButton.ToggleStateType.FromOnToOff:
		{
			needsLayout = true;
			heartRateGraph.Visible = true;
			UpdateToggleBottomGraphVisibilityButton();
			PlayerPrefs.SetInt(BottomGraphVisibilityPrefName, 1);
			PlayerPrefs.Save();
		}
		break;
		}
		if (needsLayout)
			LayoutPage();
	}
	public override void PassUpdate() {}
	public override bool Start(float startTime = 0)
	{
		var result = base.Start(startTime);
        // Graphs run here only in live mode; in review the page does not run them.
        if (result && playbackDataProvider == null)
        {
            smoothnessGraph.Run(startTime);
            heartRateGraph.Run(startTime);
        }
        return result;
	}
	public override void Reset()
	{
        // Reset is refused while replaying a session.
        if (playbackDataProvider != null)
        {
            Debug.LogError("Reset method not supported in session review mode");
            return;
        }
        base.Reset();
		smoothnessGraph.ResetAll();
		heartRateGraph.ResetAll();
	}
	public override bool Stop()
	{
        if (playbackDataProvider != null)
        {
            // Stop is refused while replaying and returns false.
            Debug.LogError("Stop method not supported in session review mode");
            return false;
        }
        var result = base.Stop();
        if (result)
        {
            smoothnessGraph.Stop();
            heartRateGraph.Stop();
        }

		return result;
	}
	public override bool Pause()
	{
		// Both graphs pause only when the base page accepted the change.
		bool result = base.Pause();
		if (result)
		{
			smoothnessGraph.Pause();
			heartRateGraph.Pause();
		}
		return result;
	}
	public override bool Resume()
	{
		// Both graphs resume only when the base page accepted the change.
		bool result = base.Resume();
		if (result)
		{
			smoothnessGraph.Resume();
			heartRateGraph.Resume();
		}
		return result;
	}
	public override void AddComment(string commentText)
	{
		// Comments go to the smoothness graph only.
		smoothnessGraph.AddComment(commentText);
	}
	public override void PassOnPostRenderPage() {}
    public override void Destroy()
	{
		base.Destroy();
		Object.Destroy(smoothnessGraph.gameObject);
		Object.Destroy(heartRateGraph.gameObject);
	}
	public override bool Enabled
	{
		set
		{
			// GUIEnabled reaches both graphs only on an actual change.
			if (base.Enabled != value)
			{
				smoothnessGraph.GUIEnabled = value;
				heartRateGraph.GUIEnabled = value;
			}
			base.Enabled = value;
		}
	}
}
