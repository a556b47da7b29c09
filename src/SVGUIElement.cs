/*
 * Base class for GUI elements drawn through Unity's immediate-mode GUI. Each OnGUI call first lays
 * out if needed, then hit-tests the mouse to update a Normal/Hover/Active/Leave state, then draws
 * the subclass content inside a GUI group placed at the frame. Subclasses supply Layout, PassOnGUI
 * and GetSizeThatFits. Setters for frame, visibility and auto-fit only mark needsLayout and call
 * OnNeedsLayoutSet, so layout waits until the next OnGUI, or the next Bounds read when
 * layoutChangesBounds is true.
 */
using UnityEngine;

public abstract class SVGUIElement
{
	/// <summary>
	/// None is returned only while hidden. Leave is reported for one pass after the mouse exits a
	/// Hover or Active element, and after that the state is Normal.
	/// </summary>
	public enum State {
		None,
		Normal,
		Hover,
		Leave,
		Active
	};
	

	/// <summary>
	/// Called once per Unity GUI event and returns the element's state for that event.
	/// </summary>
	public SVGUIElement.State OnGUI() {
		Event curEvent = Event.current;

		if (visible == false) {
			prevMouseDownUpEvent = null;
			return State.None;
		}

		// Layout runs before the hit-test so that bounds matches the current frame.
		if (needsLayout) {
			Layout();
			needsLayout = false;
			OnNeedsLayoutSet();
		}

		{
			// A frame height of zero or less falls back to bounds.height, which gives a drawable
			// group when Layout has computed the height.
			Rect effectiveFrame = frame;
			if (effectiveFrame.height <= 0) {
				effectiveFrame.height = bounds.height;
			}
		
			Vector2 mouseScreenPos = curEvent.mousePosition;
			// The edges count as inside. Example: with frame at (100,50) and bounds (0,0,200,30),
			// a mouse at (150,60) hits, and mousePos becomes (50,10).
			if (GUI.enabled &&
				acceptsUserInput &&
				mouseScreenPos.x >= (this.frame.x + bounds.x) &&
				mouseScreenPos.x <= (this.frame.x + bounds.x + bounds.width) &&
				mouseScreenPos.y >= (this.frame.y + bounds.y) &&
				mouseScreenPos.y <= (this.frame.y + bounds.y + bounds.height)) {
				mousePos.x = mouseScreenPos.x - this.frame.x - bounds.x;
				mousePos.y = mouseScreenPos.y - this.frame.y - bounds.y;
		
				bool allowSnapIn = true;
		
				// A left-button release inside the element makes it Active for that event only;
				// the next event inside sets Hover again.
				if (curEvent.isMouse && 
					curEvent.button == 0 &&
					curEvent.type == EventType.MouseUp &&
					allowSnapIn) {
					state = State.Active;
				}
				else {
					state = State.Hover;
				}
		
				if (curEvent.type == EventType.MouseDown ||
					curEvent.type == EventType.MouseUp) {
					prevMouseDownUpEvent = curEvent.type;
				}
			}
			else {
				// After Leave has been reported once, the next pass outside sets Normal.
				if (state == State.Hover ||
					state == State.Active) {
					state = State.Leave;
				}
				else {
					state = State.Normal;
				}
		
				if (curEvent.isMouse) {
					prevMouseDownUpEvent = null;
				}
			}
		
		
			GUI.BeginGroup(effectiveFrame);
			mouseScreenPos = curEvent.mousePosition;
			// While input is off, the mouse is moved to float.MaxValue during PassOnGUI so child
			// controls see no hover or click. The saved position, which is group-relative after
			// BeginGroup, is restored before EndGroup.
			if (acceptsUserInput == false) {
				curEvent.mousePosition = new Vector2(
					float.MaxValue,
					float.MaxValue);
			}

			PassOnGUI();

			if (acceptsUserInput == false) {
				curEvent.mousePosition = mouseScreenPos;
			}
			GUI.EndGroup();
		}

		return state;
	}

	protected virtual void PassOnPostRender() {
	}
	
	public abstract Vector2 GetSizeThatFits(Vector2 size);
	
	public Rect Bounds
	{
		get
		{
			// When layoutChangesBounds is set, reading Bounds forces a pending layout so callers
			// get up-to-date bounds.
			if (layoutChangesBounds == true &&
				needsLayout) {
				Layout();
				needsLayout = false;
				OnNeedsLayoutSet();
			}
			return bounds;
		}
		private set {}
	}
	
	public Rect Frame {
		get {
			return frame;
		}
		// Only the size is copied into bounds; the bounds origin stays wherever Layout put it.
		set {
			frame = value;
			bounds.width = frame.width;
			bounds.height = frame.height;
			if (needsLayout != true) {
				needsLayout = true;
				OnNeedsLayoutSet();
			}
		}
	}

	public virtual bool AutoFitsByHeight {
		get {
			return autoFitsByHeight;
		}
		set {
			if (autoFitsByHeight != value) {
				this.autoFitsByHeight = value;
				if (needsLayout != true) {
					needsLayout = true;
					OnNeedsLayoutSet();
				}
			}
		}
	}

	public virtual bool AutoFitsByWidth
	{
		get
		{
			return autoFitsByWidth;
		}
		set
		{
			if (autoFitsByWidth != value) {
				autoFitsByWidth = value;
				if (needsLayout != true) {
					needsLayout = true;
					OnNeedsLayoutSet();
				}
			}
		}
	}

	public virtual bool Visible
	{
		get
		{
			return visible;
		}
		set
		{
			// An element shown again is laid out on its next draw; hiding it resets state to None.
			if (visible == false &&
			    value == true &&
			    needsLayout != true) {
				needsLayout = true;
				OnNeedsLayoutSet();
			}

			visible = value;
			if (visible == false)
			{
				state = State.None;
			}
		}
	}

	public virtual bool AcceptsUserInput
	{
		get
		{
			return acceptsUserInput;
		}
		set
		{
			acceptsUserInput = value;
		}
	}

	public object Tag
	{
		get
		{
			return tag;
		}
		set
		{
			tag = value;
		}
	}

	public bool Enabled {
		get
		{
			return enabled;
		}
		set
		{
			enabled = value;
		}
	}

	public virtual bool NeedsLayout
	{
		get
		{
			return needsLayout;
		}
		private set
		{

		}
	}

	protected virtual void OnNeedsLayoutSet() {
	}
	
	protected abstract void Layout();
	
	protected abstract void PassOnGUI();
	
	protected Rect frame = new Rect(0.0f, 0.0f, 0.0f, 0.0f);
	protected Rect bounds = new Rect(0.0f, 0.0f, 0.0f, 0.0f);
	protected SVGUIElement.State state = State.Normal;
	protected Vector2 mousePos = new Vector2(0.0f, 0.0f);

	protected bool needsLayout = true;
	protected bool visible = true;
	protected bool enabled = true;
	protected bool acceptsUserInput = true;
	
	protected bool autoFitsByHeight = false;
	protected bool autoFitsByWidth = false;
	
	protected object tag = null;

	protected bool layoutChangesBounds = false;

	private EventType? prevMouseDownUpEvent = null;
}
