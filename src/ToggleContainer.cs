/*
 * Groups ToggleButtons into a vertical radio group in which at most one button stays on. The first
 * added item starts on. RenderGUI draws each button and reads its ToggleState right after OnGUI: a
 * newly pressed button becomes active and the others are turned off, while a press on the active
 * button is undone. TogglePressed applies this rule, and ActiveButtonIndex lets callers choose the
 * active item.
 */
using UnityEngine;
using System.Collections.Generic;

public class ToggleContainer {

	private List<ToggleButton> buttons = new List<ToggleButton>();

	private int activeButtonIndex = -1;
	public int ActiveButtonIndex
	{
		get {
			return activeButtonIndex;
		}
		set {
			// Indexes past the end are clamped, e.g. 7 with three buttons becomes 2. A negative
			// value is kept as is, and TogglePressed then turns every button off.
			if (value >= buttons.Count)
			{
				value = buttons.Count - 1;
			}
			if (activeButtonIndex != value)
			{
				activeButtonIndex = value;
				TogglePressed(true);
			}
		}
	}

	private Vector2 containerPos;
	private Vector2 buttonsSize;

	public void AddItem(string buttonTitle)
	{
		ToggleButton newButton = new ToggleButton(false);
		newButton.Title = buttonTitle;
		newButton.ButtonKind = ToggleButton.Kind.Bulb;
		newButton.AutoFitsByWidth = true;
		newButton.AutoFitsByHeight = true;
		newButton.ToggleChangesBackground = true;
		
		// Only the first item added starts on. Later items keep the Off given by the constructor.
		if (activeButtonIndex < 0)
		{
			newButton.ToggleState = ToggleButton.ToggleStateType.On;
			activeButtonIndex = 0;
		}

		buttons.Add(newButton);
	}

	public void RenderGUI()
	{
		for (int i = 0; i < buttons.Count; i++)
		{
			buttons[i].OnGUI();

			ToggleButton.ToggleStateType toggleState = buttons[i].ToggleState;
			if (toggleState == ToggleButton.ToggleStateType.FromOffToOn)
			{
				activeButtonIndex = i;
				// activateToggle is false because the pressed button is already in FromOffToOn and
				// settles to On on its own next pass. Only the others are forced Off.
				TogglePressed();
			}
			if (toggleState == ToggleButton.ToggleStateType.FromOnToOff)
			{
				// A press on the active button starts FromOnToOff, and forcing it back On keeps
				// the selection.
				if (activeButtonIndex == i)
				{
					TogglePressed(true);
				}
			}
		}
	}

	public void Layout (Vector2 position, Vector2 buttonSize)
	{
		float offset = 0f;
		for (int i = 0; i < buttons.Count; i++)
		{
			// Buttons are stacked top-down, e.g. a height of 30 gives y, y+30, y+60.
			buttons[i].Frame = new Rect(position.x, position.y + offset, buttonSize.x, buttonSize.y);
			offset += buttonSize.y;
		}
	}

	public int ItemCount ()
	{
		return buttons.Count;
	}

	private void TogglePressed(bool activateToggle = false)
	{
		for (int i = 0; i < buttons.Count; i++)
		{
			if (activeButtonIndex != i)
			{
				buttons[i].ToggleState = ToggleButton.ToggleStateType.Off;
			}
			else
			{
				if (activateToggle)
				{
					buttons[i].ToggleState = ToggleButton.ToggleStateType.On;
				}
			}
		}
	}

}
