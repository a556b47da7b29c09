/*
 * Runs a breathing-pacer training page that shows a pacer graph above a breathing animation, and
 * the animation can be hidden. The constructor creates the animation paused, attaches the graph
 * under the shared line-graph container and may load an HRV channel set. LayoutPage splits the
 * content area according to showBreathingAnimation. PassOnGUIPage watches the toggle button and,
 * on each on/off transition, flips that flag and lays the page out again. Start, Stop, Pause and
 * Resume act on the graph and the animation only after the base call succeeds.
 */
using UnityEngine;

using static LineGraphTraining;
using TeldeTix;

public class GraphTrainingPagePacer: GraphTrainingPageBase {
	static protected readonly float toggleVisibilityButtonPercentHeight=(0.04f); // Height of a button as a percentage of content height
	
	protected PacerGraph mainGraph;
	private BreathingDemo breathingDemo;
	private ToggleButton toggleVisibilityButton;
	/// <summary>
	/// Chooses the layout branch; it starts true to match the button, which is created in its on
	/// state with the title "Hide".
	/// </summary>
	private bool showBreathingAnimation=true;
		
	public GraphTrainingPagePacer() {
		breathingDemo=BreathingDemo.Instance();
		// The animation is paced by the active user's seconds per breath and stays paused until
		// Start plays it.
		breathingDemo.Init(ActiveUser.instance.GetSecondsPerBreath());
		breathingDemo.SetBackgroundRender(false);
		breathingDemo.Pause();
		toggleVisibilityButton=new ToggleButton(true);
		toggleVisibilityButton.Title="Hide";
		toggleVisibilityButton.ButtonKind=ToggleButton.Kind.UpDown;

		GameObject graphGameObject;
		GameObject container;
			
		graphGameObject=new GameObject("Main HR Line Graph");
		container=GameObject.Find("/GUI Layout/Line Graphs");
		graphGameObject.transform.parent=container.transform;
		CreateCameraForTheGraph(graphGameObject);
		mainGraph=PacerGraph.Create(graphGameObject,SVClient.instance.GenericDevice);
		mainGraph.AxisMin=new Vector2(0f,-0.4f);
		mainGraph.AxisMax=new Vector2(60f,1.25f);
		mainGraph.LabelText="Pacer";
		mainGraph.DrawBorder=false;
		mainGraph.ShowYAxisLabelsOnTheRight=true;
		mainGraph.CommentsMinimalInterval=1f;
		mainGraph.CommentsMinimalIntervalIsAbsolute=false;
			
		// The HRV channel set is loaded only outside advanced graphing and calibration mode, and
		// only when an HRV feedback class exists and is active.
		if (SVClient.instance.mAdvancedGraphing == false && 
				GraphTrainingLayout.instance.CalibrationScreenMode == false &&
				SVClient.instance.FindFeedbackClass("HRV") != null && 
				SVClient.instance.IsFeedbackClassActive("HRV")) {
			SVClient.instance.LoadFeedbackChannelSet(new FeedbackChannelHandleSet(
				new FeedbackChannelHandle("HRV")));
		}
	}
	
	protected override void LayoutPage () {
		Rect thumbnailGraphRect=contentRect;
		// The graph takes the top 1/2.5 of the content and the animation the rest; for a content
		// height of 500, that is 200 for the graph and 300 for the animation.
		thumbnailGraphRect.height=(contentRect.height/2.5f);
		Rect breathingDemoRect=thumbnailGraphRect;
		breathingDemoRect.height=(contentRect.height-thumbnailGraphRect.height);
		breathingDemoRect.y+=thumbnailGraphRect.height;
		breathingDemoRect=Calc.RectToGUI(Calc.SizeRectInRect(breathingDemoRect,
				// Scale the breathing animation.		
				0.75f,0.95f,
				Calc.Align.CenterCenter,
				new Vector2(0,0),
				// Determine the width and height so that we would keep them in the original proportions.
				breathingDemo.GetOriginalProportions(),
				// We want horizontal and vertical representation independently on each other.
				false));

		Rect toggleVisibilityButtonFrame=new Rect(0,0,200f,50f);
		toggleVisibilityButtonFrame.x=thumbnailGraphRect.x;
		if (showBreathingAnimation) {
			// With the animation shown, the Y range is -0.15 to 1.35; the hidden branch restores
			// the constructor's -0.4 to 1.25.
			mainGraph.AxisMin=new Vector2(mainGraph.AxisMin.x,-0.15f);
			mainGraph.AxisMax=new Vector2(mainGraph.AxisMax.x,1.35f);
			breathingDemo.SetRect(breathingDemoRect);
			toggleVisibilityButtonFrame.y=breathingDemoRect.y+breathingDemoRect.height
					-toggleVisibilityButton.Bounds.height;
		} else {
			thumbnailGraphRect=contentRect;
			mainGraph.AxisMin=new Vector2(mainGraph.AxisMin.x,-0.4f);
			mainGraph.AxisMax=new Vector2(mainGraph.AxisMax.x,1.25f);
			// When hidden, the graph fills the content less 45 (a 50-high button minus 5), so a
			// 500-high area gives a 455-high graph.
			thumbnailGraphRect.height-=(toggleVisibilityButtonFrame.height-5f);
			toggleVisibilityButtonFrame.y=breathingDemoRect.y;			
		}
		toggleVisibilityButton.Frame=toggleVisibilityButtonFrame;
		Debug.Log(toggleVisibilityButton.Frame);
		Debug.Log(toggleVisibilityButton.Bounds);
		
		mainGraph.Layout(thumbnailGraphRect);
	}
	
	protected override void PassOnGUIPage () {
		// First render UI.
		toggleVisibilityButton.OnGUI();

		// There can be four states, we usually only care about .FromOnToOff and .FromOffToOn.
		ToggleButton.ToggleStateType newState=toggleVisibilityButton.ToggleState;
		// Only the two transition states act; any other state falls through to render the
		// animation this frame.
		if (newState == ToggleButton.ToggleStateType.FromOnToOff) {
			showBreathingAnimation=false;
			breathingDemo.SetBackgroundRender(true);
			toggleVisibilityButton.Title="Show";
			// Returning after the relayout skips Render for this frame.
			LayoutPage();
			return;

		} else if (newState == ToggleButton.ToggleStateType.FromOffToOn) {
			showBreathingAnimation=true;
			breathingDemo.SetBackgroundRender(false);
			toggleVisibilityButton.Title="Hide";
			LayoutPage();
			return;
			
		}

		breathingDemo.Render();
	}
	
	public override void PassUpdate () {
	}
	
	public override bool Start (float startTime=0f) {
		bool success=base.Start(startTime);
		if (success) {
			mainGraph.Run(startTime);
			breathingDemo.Play();
		}
		return success;
	}

    public override void Reset () {
		base.Reset();
		mainGraph.ResetAll();
	}

    public override bool Stop () {
		bool success=base.Stop();
		if (success) {
			mainGraph.Stop();
			// Stop only pauses the animation, so Resume or Start can play it again.
			breathingDemo.Pause();
		}
		return success;
	}
	
    public override bool Pause () {
		bool success=base.Pause();
		if (success) {
			mainGraph.Pause();
			breathingDemo.Pause();
		}
		return success;
	}
	
    public override bool Resume () {
		bool success=base.Resume();
		if (success) {
			mainGraph.Resume();
			breathingDemo.Play();
		}
		return success;
	}

	public override void AddComment(string commentText) {
		mainGraph.AddComment(commentText,-1f);
	}
	
	public override void PassOnPostRenderPage () {
	}
	
	public override void Destroy () {
		base.Destroy();
		UnityEngine.GameObject.Destroy(this.mainGraph.gameObject);
	}
	
	public override bool Enabled {
		set{
			if (this.Enabled != value) {
				// GUIEnabled is pushed to the graph only when the value changes, while the base
				// always receives it.
				mainGraph.GUIEnabled=value;
			}
			base.Enabled=value;
		}
	}
}
