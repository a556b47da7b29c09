/*
 * Draws a toggle button that shows or hides the bottom graphs of a BottomGraphsManager, keeping
 * the button's state and label in step with the manager's visible height and enabled flag. A
 * change that affects placement only sets needsLayout; the next OnGUI or GUIRect read recomputes
 * the position through OnBottomGraphsLayoutChanged. Clicks are read from the button's transitional
 * states after it draws. Both clicks and the BottomGraphsVisible setter go through
 * HideBottomGraphs or RestoreBottomGraphs, which raise BottomGraphsVisibilityChanged. Manager
 * event handlers are detached around each write this class makes to the manager.
 */
using UnityEngine;

public class ShowHideBottomGraphsButton : MonoBehaviour {
	/// <summary>
	/// Stays true until the position matches the current paddings, labels, screen and graph layout.
	/// </summary>
	private bool needsLayout = true;
	private BottomGraphsManager bottomGraphsManager;
	private ToggleButton toggleButton;

	/// <summary>
	/// The button's Off side means the graphs are shown, with the label hide, and a click in
	/// progress counts as its destination state. A hidden button, meaning no manager, reports
	/// false.
	/// </summary>
	public bool BottomGraphsVisible {
		get {
			if(!toggleButton.Visible) return false;
			return toggleButton.ToggleState == ToggleButton.ToggleStateType.Off || toggleButton.ToggleState == ToggleButton.ToggleStateType.FromOnToOff;
		}
		// Flips the button and applies the change as a non-user action; does nothing when there is
		// no manager or no change.
		set {
			if(!toggleButton.Visible || BottomGraphsVisible == value) return;

			toggleButton.Toggle();
			if(value) RestoreBottomGraphs(false);
			else HideBottomGraphs(false);
		}
	}
	private bool fitsIntoSliderGraph = true;
	public bool FitsIntoSliderGraph {
		get { return fitsIntoSliderGraph; }
		set {
			if(fitsIntoSliderGraph != value) {
				fitsIntoSliderGraph = value;
				needsLayout = true;
			}
		}
	}

	private float rightPadding;
	public float RightPadding {
		get { return rightPadding; }
		set {
			if(Mathf.Approximately(rightPadding, value)) return;
			rightPadding = value;
			needsLayout = true;
		}
	}

	private float topPadding;
	public float TopPadding {
		get { return topPadding; }
		set {
			if(Mathf.Approximately(topPadding, value)) return;
			topPadding = value;
			needsLayout = true;
		}
	}
	private float bottomPadding;
	public float BottomPadding {
		get { return bottomPadding; }
		set {
			if(Mathf.Approximately(bottomPadding, value)) return;
			bottomPadding = value;
			needsLayout = true;
		}
	}

	private float? rightAnchor;
	public float? RightAnchor {
		set {
			// While layout is pending, the next OnBottomGraphsLayoutChanged applies the anchor.
			// Otherwise only x changes now: the right edge goes to the anchor, or back to the
			// padding rule when the anchor is cleared.
			if(rightAnchor != value) {
				rightAnchor = value;

				if(!needsLayout && toggleButton.Visible) {
					if(rightAnchor == null) SetAnchorlessPosition();
					else {
						Vector2 pos = toggleButton.Position;
						Vector2 bounds = toggleButton.Bounds.size;

						pos.x = rightAnchor.Value - bounds.x;
						toggleButton.Position = pos;
					}
				}
			}
		}
	}

	/// <summary>
	/// Screen size last seen while the graphs were hidden, the case where the button is placed
	/// against the screen corner.
	/// </summary>
	private float prevScreenWidth;
	private float prevScreenHeight;

	private string show;
	private string hide;
	public delegate void BottomGraphsVisibilityChangedDelegate(ShowHideBottomGraphsButton sender, bool userAction);
	public void SetText(string show, string hide) { DoSetText(show, hide, true); }
	/// <summary>
	/// Null or empty labels fall back to Show and Hide. A new label retitles the button only if
	/// that label is currently displayed, and only when fullUpdate is set; Awake passes false
	/// because InitializeToggleButtonState sets the title right afterwards.
	/// </summary>
	private void DoSetText(string show, string hide, bool fullUpdate) {
		if(string.IsNullOrEmpty(show)) show = "Show";
		if(string.IsNullOrEmpty(hide)) hide = "Hide";

		if(this.show != show) {
			this.show = show;
			if(fullUpdate && toggleButton.Visible && (toggleButton.ToggleState == ToggleButton.ToggleStateType.On || toggleButton.ToggleState == ToggleButton.ToggleStateType.FromOffToOn)) {
				toggleButton.Title = show;
				needsLayout = true;
			}
		}
		if(this.hide != hide) {
			this.hide = hide;
			if(fullUpdate && toggleButton.Visible && (toggleButton.ToggleState == ToggleButton.ToggleStateType.Off || toggleButton.ToggleState == ToggleButton.ToggleStateType.FromOnToOff)) {
				toggleButton.Title = hide;
				needsLayout = true;
			}
		}
	}
	public PushButton.BackgroundType Style {
		set {
			toggleButton.Background = value;
		}
	}
	public BottomGraphsManager BottomGraphsManager {
		get { return bottomGraphsManager; }
		set {
			bottomGraphsManager = value;
			InitializeToggleButtonState();
		}
	}

	/// <summary>
	/// Brings the layout up to date before reporting, and returns an empty rect while the button is
	/// hidden.
	/// </summary>
	public UnityEngine.Rect GUIRect {
		get {
			UnityEngine.Rect res = new UnityEngine.Rect();
			if(needsLayout && bottomGraphsManager != null)
				OnBottomGraphsLayoutChanged(bottomGraphsManager);
			if(toggleButton.Visible) {
				res.position = toggleButton.Position;
				res.size = toggleButton.Bounds.size;
			}
			return res;
		}
	}

	/// <summary>
	/// Counts the graphs as visible when their height percent is above 0 and the manager is
	/// enabled. It then snaps the manager fully shown or fully hidden to match, and toggles the
	/// button to the agreeing side. Runs with events detached because the height and enabledness
	/// handlers call back into this method; the EnableEvents at the end is also where handlers are
	/// first attached.
	/// </summary>
	private void InitializeToggleButtonState() {
		toggleButton.Visible = bottomGraphsManager != null;
		if(bottomGraphsManager != null) {
			DisableEvents();
			if(bottomGraphsManager.VisibleHeightPercent > 0f && bottomGraphsManager.enabled) {
				toggleButton.Title = hide;
				bottomGraphsManager.VisibleHeightPercent = 1f;
				if(toggleButton.ToggleState == ToggleButton.ToggleStateType.On || toggleButton.ToggleState == ToggleButton.ToggleStateType.FromOffToOn)
					toggleButton.Toggle();
			} else {
				toggleButton.Title = show;
				bottomGraphsManager.VisibleHeightPercent = 0f;
				bottomGraphsManager.enabled = false;
				if(toggleButton.ToggleState == ToggleButton.ToggleStateType.Off || toggleButton.ToggleState == ToggleButton.ToggleStateType.FromOnToOff)
					toggleButton.Toggle();
			}
			EnableEvents();
		}
		needsLayout = true;
	}

	public event BottomGraphsVisibilityChangedDelegate BottomGraphsVisibilityChanged;

	void Awake() {
		// The button is created here, so members that use toggleButton depend on Awake having run.
		toggleButton = new ToggleButton(false);
		toggleButton.ButtonKind = ToggleButton.Kind.UpDown;
		toggleButton.FontSize = 13;

		DoSetText(null, null, false);
		InitializeToggleButtonState();
	}

	void OnGUI() {
		// Only while the graphs are hidden does the position depend directly on screen size, so it
		// is polled here; otherwise the manager's LayoutChanged drives relayout.
		if(!BottomGraphsVisible) {
			if(prevScreenWidth != Screen.width || prevScreenHeight != Screen.height) {
				prevScreenWidth = Screen.width;
				prevScreenHeight = Screen.height;

				needsLayout = true;
			}
		}
		UnityEngine.GUI.depth = 300;
		if(needsLayout && bottomGraphsManager != null)
			OnBottomGraphsLayoutChanged(bottomGraphsManager);
		if(bottomGraphsManager != null) {
			if(bottomGraphsManager.ContentColor != null)
				UnityEngine.GUI.color = bottomGraphsManager.ContentColor.Value;
		}
		toggleButton.OnGUI();
		// A transitional state just after drawing means the user clicked this frame: leaving On
		// restores the graphs, and leaving Off hides them.
		switch(toggleButton.ToggleState) {
			case ToggleButton.ToggleStateType.FromOnToOff: RestoreBottomGraphs(true); break;
			case ToggleButton.ToggleStateType.FromOffToOn: HideBottomGraphs(true); break;
		}
	}

	/// <summary>
	/// With events detached, clears the line graphs and collapses and disables the manager, then
	/// notifies listeners.
	/// </summary>
	private void HideBottomGraphs(bool userAction) {
		needsLayout = true;
		DisableEvents();
		toggleButton.Title = show;
		bottomGraphsManager.ClearLineGraphs();
		bottomGraphsManager.VisibleHeightPercent = 0f;
		bottomGraphsManager.enabled = false;
		EnableEvents();

		if(BottomGraphsVisibilityChanged != null)
			BottomGraphsVisibilityChanged(this, userAction);
	}
	private void RestoreBottomGraphs(bool userAction) {
		needsLayout = true;
		DisableEvents();
		toggleButton.Title = hide;
		bottomGraphsManager.VisibleHeightPercent = 1f;
		bottomGraphsManager.enabled = true;
		EnableEvents();

		if(BottomGraphsVisibilityChanged != null)
			BottomGraphsVisibilityChanged(this, userAction);
	}

	/// <summary>
	/// Places the button in one of three ways: at the bottom-right screen corner when the graphs
	/// are hidden, inside the slider graph's vacant area, or just above the graph panel. Each case
	/// first sets Frame to the usable area, then reads Bounds to right-align the button, less the
	/// paddings. Also serves as the manager's LayoutChanged handler.
	/// </summary>
	private void OnBottomGraphsLayoutChanged(BottomGraphsManager sender) {
		needsLayout = false;

		UnityEngine.Rect r = new UnityEngine.Rect();
		if(!BottomGraphsVisible) {
			r.width = Screen.width;
			r.height = Screen.height;
			toggleButton.Frame = r;

			r.width = toggleButton.Bounds.width;
			r.height = toggleButton.Bounds.height;
			r.x = Screen.width - rightPadding - r.width;
			r.y = Screen.height - bottomPadding - r.height;
		} else if(fitsIntoSliderGraph) {
			UnityEngine.Rect areaRect = bottomGraphsManager.SliderGraphVacantAreaScreenRect;
			// Converts Unity screen coordinates (origin bottom-left) to GUI coordinates (origin
			// top-left): on a 1080-pixel screen, an area at y 100 with height 50 gets GUI y 1080 -
			// 150 = 930.
			areaRect.y = Screen.height - areaRect.yMax;

			// The height never drops below 5 pixels, even when the paddings exceed the area.
			r.size = new Vector2(bottomGraphsManager.GUIRect.width - rightPadding, Mathf.Max(5, areaRect.height - topPadding - bottomPadding));
			toggleButton.Frame = r;

			r.width = toggleButton.Bounds.width;
			r.height = toggleButton.Bounds.height;
			r.x = bottomGraphsManager.GUIRect.xMax - rightPadding - r.width;
			r.y = areaRect.y + topPadding;
		} else {
			UnityEngine.Rect areaRect = bottomGraphsManager.GUIRect;
			r.width = areaRect.width;
			r.height = Screen.height - areaRect.height;
			toggleButton.Frame = r;

			r.width = toggleButton.Bounds.width;
			r.height = toggleButton.Bounds.height;
			r.x = areaRect.xMax - rightPadding - r.width;
			// Here the bottom padding is the gap between the button and the top edge of the graph
			// panel.
			r.y = areaRect.y - bottomPadding - r.height;
		}
		// An anchor overrides only the horizontal placement.
		if(rightAnchor != null)
			r.x = rightAnchor.Value - r.width;

		toggleButton.Position = r.position;
	}
	/// <summary>
	/// Puts x back under the padding rule after the anchor is cleared, keeping y.
	/// </summary>
	private void SetAnchorlessPosition() {
		Vector2 pos = toggleButton.Position;
		Vector2 bounds = toggleButton.Bounds.size;

		if(!BottomGraphsVisible) {
			pos.x = Screen.width - rightPadding - bounds.x;
		} else {
			pos.x = bottomGraphsManager.GUIRect.xMax - rightPadding - bounds.x;
		}
		toggleButton.Position = pos;
	}

	/// <summary>
	/// Any outside change of height or enabledness resyncs the button.
	/// </summary>
	void OnBottomGraphsVisibleHeightPercentChanged(BottomGraphsManager sender) {
		InitializeToggleButtonState();
	}
	void OnBottomGraphsEnablednessChanged(BottomGraphsManager sender) {
		InitializeToggleButtonState();
	}

	/// <summary>
	/// Each call here comes right after DisableEvents, so no handler is attached twice.
	/// </summary>
	void EnableEvents() {
		if(bottomGraphsManager != null) {
			bottomGraphsManager.LayoutChanged += OnBottomGraphsLayoutChanged;
			bottomGraphsManager.VisibleHeightPercentChanged += OnBottomGraphsVisibleHeightPercentChanged;
			bottomGraphsManager.EnablednessChanged += OnBottomGraphsEnablednessChanged;
		}
	}
	void DisableEvents() {
		if(bottomGraphsManager != null) {
			bottomGraphsManager.LayoutChanged -= OnBottomGraphsLayoutChanged;
			bottomGraphsManager.VisibleHeightPercentChanged -= OnBottomGraphsVisibleHeightPercentChanged;
			bottomGraphsManager.EnablednessChanged -= OnBottomGraphsEnablednessChanged;
		}
	}

	/// <summary>
	/// Detaches so the manager stops calling into a destroyed component.
	/// </summary>
	void OnDestroy() {
		DisableEvents();
	}
}
