/*
 * A push button that keeps an on/off state and matches its icon, its title (once SetTitles is
 * used) and, if ToggleChangesBackground is set, its normal background to that state. When
 * PassOnGUI sees the base state Active, the toggle state moves into a transitional value. The
 * first later pass without Active settles it, so a caller such as ToggleContainer can spot the
 * frame of a press by reading ToggleState right after OnGUI. Toggle and the ToggleState setter
 * flip the state at once, with no transitional step. Within this class, icon and title change only
 * through ShowAsOn, which also flags needsLayout.
 */
using UnityEngine;

public class ToggleButton : PushButton {

	public enum Kind
	{
		Default, 	//built in button style
		Bulb, 		//lightbulb - up and down arrows
		UpDown,		//up and down arrows
		LeftRight,	//left and right arrows
		RightLeft	//right and left arrows
	}
	
	/// <summary>
	/// FromOffToOn and FromOnToOff last from the pass that sees a press until the first pass
	/// without Active. The state is never stored as None here, and SetCurrentImage and Toggle do
	/// nothing for it.
	/// </summary>
	public enum ToggleStateType
	{
		None,
		FromOnToOff,
		FromOffToOn,
		On,
		Off,
	}
	
	protected ToggleButton.Kind kind = ToggleButton.Kind.UpDown;
	protected ToggleButton.ToggleStateType toggleState = ToggleButton.ToggleStateType.Off;
	
	protected Texture iconOn;
	protected Texture iconOff;

	protected string titleOn = "";
	protected string titleOff = "";

	protected bool toggleChangesBackground;

	/// <summary>
	/// Copies of the base style's normal and hover background and text colour, taken at
	/// construction. With ToggleChangesBackground set, style.normal is swapped between these two,
	/// so the hover look marks the on state.
	/// </summary>
	protected GUIStyleState normalStyleState;
	protected GUIStyleState hoverStyleState;

	protected bool usingTitles;

	/// <summary>
	/// kind starts as UpDown, so setting Default here runs the ButtonKind setter, which clears both
	/// icons. It also calls SetCurrentImage while toggleState still holds its initial Off, because
	/// the line that applies isOn comes after.
	/// </summary>
	public ToggleButton(bool isOn)
	{
		ButtonKind = ToggleButton.Kind.Default;
		
		toggleState = isOn ? ToggleButton.ToggleStateType.On : ToggleButton.ToggleStateType.Off;

		normalStyleState = new GUIStyleState();
		normalStyleState.background = style.normal.background;
		normalStyleState.textColor = style.normal.textColor;

		hoverStyleState = new GUIStyleState();
		hoverStyleState.background = style.hover.background;
		hoverStyleState.textColor = style.hover.textColor;
	}
	
	/// <summary>
	/// usingTitles is never reset, so after this call every later ShowAsOn also rewrites Title.
	/// </summary>
	public void SetTitles(string on, string off)
	{
		usingTitles = true;
		titleOn = on;
		titleOff = off;
		SetCurrentImage();
	}

	public void SetIcons(string iconOnImageName, string iconOffImageName)
	{
		iconOn = TeldeTix.Resources.Load<Texture>(iconOnImageName);
		iconOff = TeldeTix.Resources.Load<Texture>(iconOffImageName);
		SetCurrentImage();
	}
	
	public ToggleButton.Kind ButtonKind
	{
		get {
			return kind;
		}
		// Icons are reloaded only when the kind actually changes. Assigning the same kind again
		// keeps icons set earlier by SetIcons.
		set {
			if (value != kind)
			{
				kind = value;
				
				if (kind == ToggleButton.Kind.Bulb)
				{
					iconOn = TeldeTix.Resources.Load<Texture>("gui/bulb_on");
					iconOff = TeldeTix.Resources.Load<Texture>("gui/bulb_off");
				}
				else if (kind == ToggleButton.Kind.UpDown)
				{
					iconOn = TeldeTix.Resources.Load<Texture>("gui/arrow_up");
					iconOff = TeldeTix.Resources.Load<Texture>("gui/arrow_down");
				}
				else if (kind == ToggleButton.Kind.LeftRight)
				{
					iconOn = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
					iconOff = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretLeft");
				}
				else if (kind == ToggleButton.Kind.RightLeft)
				{
					iconOn = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretLeft");
					iconOff = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
				}
				else
				{
					iconOn = null;
					iconOff = null;
				}
				
				SetCurrentImage();
			}
		}
	}
	
	/// <summary>
	/// A transitional state is shown as the state it is heading to. None leaves the image
	/// untouched.
	/// </summary>
	protected void SetCurrentImage()
	{
		if (toggleState == ToggleButton.ToggleStateType.On || toggleState == ToggleButton.ToggleStateType.FromOffToOn)
		{
			ShowAsOn(true);
		}
		else if (toggleState == ToggleButton.ToggleStateType.Off || toggleState == ToggleButton.ToggleStateType.FromOnToOff)
		{
			ShowAsOn(false);
		}
	}
		
	override protected void PassOnGUI()
	{
		base.PassOnGUI();
		
		// While the button stays Active over several passes, only the first pass flips the state.
		// Later passes find a transitional value, which matches neither branch.
		if (state == SVGUIElement.State.Active)
		{
			if (toggleState == ToggleButton.ToggleStateType.Off)
			{
				toggleState = ToggleButton.ToggleStateType.FromOffToOn;
				ShowAsOn(true);
				
				if (toggleChangesBackground)
				{
					style.normal = hoverStyleState;
				}
			}
			else if (toggleState == ToggleButton.ToggleStateType.On)
			{
				toggleState = ToggleButton.ToggleStateType.FromOnToOff;
				ShowAsOn(false);
				
				if (toggleChangesBackground)
				{
					style.normal = normalStyleState;
				}
			}
		}
		else
		{
			// The first pass without Active settles the transition, e.g. FromOffToOn becomes On.
			if (toggleState == ToggleButton.ToggleStateType.FromOffToOn)
			{
				toggleState = ToggleButton.ToggleStateType.On;
			}
			else if (toggleState == ToggleButton.ToggleStateType.FromOnToOff)
			{
				toggleState = ToggleButton.ToggleStateType.Off;
			}
		}
	}
	
	public bool ToggleChangesBackground
	{
		get {
			return toggleChangesBackground;
		}
		set {
			// style.normal only differs from normalStyleState while the button is on, so the
			// background is swapped only in that case. When off, only the flag is stored.
			if (toggleState == ToggleButton.ToggleStateType.On || toggleState == ToggleButton.ToggleStateType.FromOffToOn)
			{
				if (toggleChangesBackground && !value)
				{
					style.normal = normalStyleState;
				}
				else if (!toggleChangesBackground & value)
				{
					style.normal = hoverStyleState;
				}
			}
			toggleChangesBackground = value;
		}
	}

	protected void ShowAsOn(bool on)
	{
		if (on)
		{
			currentIcon = iconOn;

			if (usingTitles)
			{
				Title = titleOn;
			}
		}
		else
		{
			currentIcon = iconOff;

			if (usingTitles)
			{
				Title = titleOff;
			}
		}
		// Set on every call, even if the icon and title did not change.
		needsLayout = true;
	}
	
	public void Toggle()
	{
		// A transitional state is treated as the state it came from being reversed, e.g.
		// FromOnToOff goes to On.
		if (toggleState == ToggleButton.ToggleStateType.Off || toggleState == ToggleButton.ToggleStateType.FromOnToOff)
		{
			toggleState = ToggleButton.ToggleStateType.On;
			ShowAsOn(true);
			
			if (toggleChangesBackground)
			{
				style.normal = hoverStyleState;
			}
		}
		else if (toggleState == ToggleButton.ToggleStateType.On || toggleState == ToggleButton.ToggleStateType.FromOffToOn)
		{
			toggleState = ToggleButton.ToggleStateType.Off;
			ShowAsOn(false);
			
			if (toggleChangesBackground)
			{
				style.normal = normalStyleState;
			}
		}
	}

	public ToggleButton.ToggleStateType ToggleState
	{
		get {
			return toggleState;
		}
		set {
			if (value != toggleState)
			{
				// The opposite settled state is stored first so that Toggle lands on the requested
				// one, e.g. FromOnToOff → stored On → Toggle → Off. Any other value, None
				// included, ends as On, and Toggle also applies the icon, title and background.
				if (value == ToggleButton.ToggleStateType.Off || value == ToggleButton.ToggleStateType.FromOnToOff)
				{
					toggleState = ToggleButton.ToggleStateType.On;
				}
				else
				{
					toggleState = ToggleButton.ToggleStateType.Off;
				}
				Toggle();
			}
		}
	}
}
