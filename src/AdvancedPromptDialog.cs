using UnityEngine;

/// <summary>
/// <para>
/// <see cref="AdvancedPromptDialog"/> is an extension of <see cref="PromptDialog"/> class providing for
/// extra funcionality over basic extensible prompt dialog <see cref="PromptDialog"/>.
/// </para>
/// <para>
/// It supports the possibility to hava a persistent button in the dialog window which doesn' terminates
/// the dialog loop. Also supports a button with a list of options, in which a specific option can be selected.
/// You can also control the scrolling of the list of options in the button.
/// </para>
/// </summary>
public class AdvancedPromptDialog : PromptDialog {

	//--------------------------------------------------------------------------------------------
	// Constructors & Destructors Region - START
	//--------------------------------------------------------------------------------------------

	#region Constructors and Destructors

	#endregion Constructors and Destructors

	//--------------------------------------------------------------------------------------------
	// Constructors & Destructors Region - END
	//--------------------------------------------------------------------------------------------


	//--------------------------------------------------------------------------------------------
	// Public Properties Region - START
	//--------------------------------------------------------------------------------------------

	#region Public Properties

	/// <summary>
	/// Show or not the dialog.
	/// </summary>
	public override bool Visible {
		// Reads through to the base dialog; only the setter adds behaviour, so the getter stays a
		// plain pass-through.
		get {
			return base.Visible;
		}
		set {
			// The previous value is captured before assigning, so a hidden-to-shown transition can
			// be told apart from a repeated show.
			bool prevValue = base.Visible;

			base.Visible = value;

			// Only on a hidden-to-shown change is the remembered selection reset, so a fresh
			// opening never reports a choice from the previous session.
			if (!prevValue && visible) {
				lastSelection.First = -1;
				lastSelection.Second = -1;
			}
		}
	}

	/// <summary>
	/// The index of the selected button option, if exists, otherwise -1.
	/// </summary>
	public int SelectedOptionIndex {
		get {
			// Second holds the option index of a dropdown pick, or a 0/1 toggle for a persistent
			// button; -1 means nothing selected since the dialog was last shown.
			return lastSelection.Second;
		}
		private set {

		}
	}

	#endregion Public Properties

	//--------------------------------------------------------------------------------------------
	// Public Properties Region - END
	//--------------------------------------------------------------------------------------------


	//--------------------------------------------------------------------------------------------
	// Fields Region - START
	//--------------------------------------------------------------------------------------------

	#region Fields

	/// <summary>
	/// Whether the mouse position of the current event was replaced and must be restored.
	/// </summary>
	protected bool ignoreCurrentEvent;

	/// <summary>
	/// The buttons in the dialog.
	/// </summary>
	private ButtonData[] buttonsData = new ButtonData[8];

	/// <summary>
	/// First is the button index and Second the option index (or toggle state); both are -1 when
	/// nothing is selected.
	/// </summary>
	protected Util.Pair<int, int> lastSelection = new Util.Pair<int, int>(-1, -1);

	/// <summary>
	/// Holds the real mouse position while the event's position is replaced, so OnWindowPostRender
	/// can put it back.
	/// </summary>
	protected Vector2 mousePosition = new Vector2(-1, -1);

	#endregion Fields

	//--------------------------------------------------------------------------------------------
	// Fields Region - END
	//--------------------------------------------------------------------------------------------


	//--------------------------------------------------------------------------------------------
	// Methods Region - START
	//--------------------------------------------------------------------------------------------

	#region Methods

	#region Public Methods

	/// <summary>
	/// Add a button to the dialog.
	/// If a list of options is passed, a combox box type of button will be created.
	/// </summary>
	/// <param name="title">The title of the button</param>
	/// <param name="options">The options list, if any</param>
	/// <param name="id">An ID for the button</param>
	/// <param name="isScrollable">Set a scroll list on the options</param>
	/// <param name="anchor">Where in the dialog will the button be placed</param>
	public void AddButton(string title, string[] options, object id, bool isScrollable = false,
		ButtonAnchor anchor = ButtonAnchor.Top) {
		// The button data array must stay parallel to the base button list; it doubles when full,
		// e.g. 8 becomes 16, so indices from the base class stay valid.
		if (actualButtonCount == buttonsData.Length) {
			System.Array.Resize(ref buttonsData, buttonsData.Length * 2);
		}

		// A plain button is stored first, so a null or empty options array still gives an ordinary
		// closing button.
		buttonsData[actualButtonCount] = new ButtonData();

		if (options != null && options.Length > 0) {
			// The option index is stored as each item's data, so a pick can be reported later as
			// an int index.
			buttonsData[actualButtonCount] = ButtonData.DropdownList(new DropdownList());

			buttonsData[actualButtonCount].dropdownList.IsScrollable = isScrollable;

			for (int i = 0; i < options.Length; ++i) {
				buttonsData[actualButtonCount].dropdownList.Add(options[i], i);
			}
		}

		// The base call comes last, because the slot above is written at the current
		// actualButtonCount, which the base is expected to advance.
		base.AddButton(title, id, anchor);
	}

	/// <summary>
	/// Add a button to the dialog.
	/// If a list of options is passed, a combox box type of button will be created.
	/// </summary>
	/// <param name="title">The title of the button</param>
	/// <param name="closesDialogOnClick">Wether this button terminates the dialog loop or not</param>
	/// <param name="id">An ID for the button</param>
	/// <param name="anchor">Where in the dialog will the button be placed</param>
	public void AddButton(string title, bool closesDialogOnClick, object id,
		ButtonAnchor anchor = ButtonAnchor.Top) {
		if (actualButtonCount == buttonsData.Length) {
			System.Array.Resize(ref buttonsData, buttonsData.Length * 2);
		}

		// Persistent buttons keep the dialog loop running; a plain ButtonData closes it.
		buttonsData[actualButtonCount] = closesDialogOnClick ? new ButtonData() : ButtonData.PersistentButton;

		base.AddButton(title, id, anchor);
	}

	/// <summary>
	/// Add the spacer button.
	/// </summary>
	/// <param name="anchor">Where in the dialog will the button be placed</param>
	public new void AddButtonSpacer(ButtonAnchor anchor = ButtonAnchor.Top) {
		if (actualButtonCount == buttonsData.Length) {
			System.Array.Resize(ref buttonsData, buttonsData.Length * 2);
		}

		// Spacers still take a slot, keeping button data indices aligned with the base button
		// indices.
		buttonsData[actualButtonCount] = new ButtonData();

		base.AddButtonSpacer(anchor);
	}

	/// <summary>
	/// Render the dialog.
	/// </summary>
	/// <returns>The ID of the button which terminates the dialog</returns>
	public override object Render() {
		// The base result is reinterpreted here, so a click on a dropdown or persistent button
		// does not end the dialog.
		object res = base.Render();

		if (res != null) {
			// Clicking a dropdown button only opens its list; the actual pick arrives through
			// lastSelection in OnWindowPostRender, so the click result is discarded.
			if (buttonsData[lastPressedButtonIndex].dropdownList != null) {
				lastResult = null;
				res = null;
			} else if (buttonsData[lastPressedButtonIndex].persistent) {
				lastResult = null;

				lastSelection.First = lastPressedButtonIndex;
				// Each click on a persistent button flips Second between 0 and 1, so repeated
				// clicks on it are still seen as a change by callers that compare with the
				// previous result.
				lastSelection.Second = lastSelection.Second == 0 ? 1 : 0;
			} else {
				lastSelection.First = -1;
				lastSelection.Second = -1;
			}
		} else if (lastSelection.First >= 0) {
			// With no click this frame, a remembered selection is reported again as that button's
			// ID, every frame until a closing button resets it.
			res = buttonsIDs[lastSelection.First];
		}

		return res;
	}

	#endregion Public Methods

	#region Protected Methods

	/// <summary>
	/// Unused.
	/// </summary>
	protected override void OnPostButtonDraw(int buttonIndex) {
		return;
	}

	/// <summary>
	/// By default the Unity mouse position is relative to current GUI control (window in our case).
	/// It doesn't account for controls inside the window and can't work with received mouse position data.
	/// So for these cases we need to provide the mouse position relative to the entire screen.
	/// </summary>
	protected override void OnWindowPreRender() {
		// While a dropdown list is open, the window's controls must not react to the mouse, so the
		// event position is moved off every control for the window pass.
		ignoreCurrentEvent = false;

		for (int i = 0; i < actualButtonCount; i++) {
			if (buttonsData[i].dropdownList != null && buttonsData[i].dropdownList.Visible) {
				mousePosition = Event.current.mousePosition;
				ignoreCurrentEvent = true;
				Event.current.mousePosition = new Vector2(-1, -1);

				// The hovered index is kept only when it belongs to the open list's button; any
				// other hover is cleared so that list is not opened too.
				if (hoveredButtonIndex == i) {
					break;
				}

				hoveredButtonIndex = -1;

				break;
			}
		}
	}

	/// <summary>
	/// Restore previous event mouse position.
	/// </summary>
	protected override void OnWindowPostRender() {
		// The real position must be back before the dropdown lists draw, since they are handled
		// outside the window controls and need the true mouse position.
		if (ignoreCurrentEvent) {
			Event.current.mousePosition = mousePosition;
			ignoreCurrentEvent = false;
		}

		for (int i = 0; i < actualButtonCount; i++) {
			if (buttonsData[i].dropdownList != null) {
				if (hoveredButtonIndex == i) {
					buttonsData[i].dropdownList.Visible = true;
				}

				SVGUIElement.State state = buttonsData[i].dropdownList.OnGUI();

				// A pick is recorded only while the list is open, and the list then closes so the
				// same item is not recorded again next frame.
				if (buttonsData[i].dropdownList.Visible && buttonsData[i].dropdownList.LastSelectedItemData != null) {
					lastSelection.First = i;
					lastSelection.Second = (int)buttonsData[i].dropdownList.LastSelectedItemData;

					buttonsData[i].dropdownList.Visible = false;
				} else {
					// The list stays open while its button or the list itself is hovered, and
					// closes once the mouse leaves both.
					buttonsData[i].dropdownList.Visible = (hoveredButtonIndex == i) || (state == SVGUIElement.State.Hover);
				}
			}
		}
	}

	protected override void Layout() {
		base.Layout();

		Rect frame = windowRect;
		// The frame covers the window's client area below the title bar, in window-local
		// coordinates.
		frame.y = windowTitleHeight;
		frame.x = 0;
		frame.height -= windowTitleHeight;
		Vector2 offset = new Vector2(0, 0);

		for (int buttonIndex = 0; buttonIndex < actualButtonCount; buttonIndex++) {
			if (buttonsData[buttonIndex].dropdownList != null) {
				Rect buttonRect = GetButtonRect(buttonIndex);

				buttonsData[buttonIndex].dropdownList.Frame = frame;
				buttonsData[buttonIndex].dropdownList.Offset = offset;

				// We have to position the list of options under the selected button.
				buttonsData[buttonIndex].dropdownList.TipIsAtBottom = false;
				Rect tipRect = buttonsData[buttonIndex].dropdownList.TipRect;
				// The list's tip is centred on the tip rect's midpoint and placed at the button's
				// bottom edge, shifted up by the title height to match the frame's coordinates.
				Vector2 position = new Vector2(buttonRect.x + tipRect.x + tipRect.width / 2,
					buttonRect.y + buttonRect.height - tipRect.height - windowTitleHeight);
				buttonsData[buttonIndex].dropdownList.Offset = position;

				// If the list does not fit below the button, it flips to open upward with its tip
				// at the button's top edge.
				if (!buttonsData[buttonIndex].dropdownList.FitsIntoFrame) {
					buttonsData[buttonIndex].dropdownList.TipIsAtBottom = true;
					position.y = buttonRect.y + tipRect.height - windowTitleHeight;
					buttonsData[buttonIndex].dropdownList.Offset = position;
				}

				// The list is kept at least a third of the button's width.
				buttonsData[buttonIndex].dropdownList.MinWidth = buttonRect.width / 3;
			}
		}
	}

	#endregion Protected Methods

	#region Nested Classes

	/// <summary>
	/// The data of a dialog button.
	/// </summary>
	private struct ButtonData {

		#region Fields

		/// <summary>
		/// A dropdownlist button or a null reference.
		/// </summary>
		public readonly DropdownList dropdownList;

		/// <summary>
		/// A button that won't close the dialog loop.
		/// </summary>
		public readonly bool persistent;

		#endregion Fields

		#region Constructors and Destructors

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="dropdownList">A dropdownlist button or a null reference</param>
		/// <param name="persistent">A button that won't close the dialog loop</param>
		private ButtonData(DropdownList dropdownList, bool persistent) {
			this.dropdownList = dropdownList;
			this.persistent = persistent;
		}

		#endregion Constructors and Destructors

		#region Public Methods

		/// <summary>
		/// Create a button with a dropdownlist.
		/// </summary>
		/// <param name="dropdownList">The dropdownlist object</param>
		/// <returns>The button with the dropdownlist object</returns>
		public static ButtonData DropdownList(DropdownList dropdownList) {
			// Dropdown buttons are also marked persistent, though Render checks the dropdown first
			// and never reaches the persistent branch for them.
			return new ButtonData(dropdownList, persistent: true);
		}

		#endregion Public Methods

		#region Static Fields

		/// <summary>
		/// Preconfigured button which doesn't closes the dialog loop upon click.
		/// </summary>
		public static readonly ButtonData PersistentButton = new ButtonData(null, persistent: true);

		#endregion Static Fields
	}

	#endregion Nested Classes

	#endregion Methods

	//--------------------------------------------------------------------------------------------
	// Methods Region - END
	//--------------------------------------------------------------------------------------------
}
