using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Row of push buttons laid out like the main-menu nav bar, where each button carries a tag, so a
/// page finds its buttons and reads clicks by tag rather than by index.
/// </summary>
public class HorizontalTaggedButtonStrip<T> : MMHorizontalNavBar
{
	/// <summary>
	/// Button visibility at the last layout; a button shown or hidden since then makes the strip
	/// lay out again.
	/// </summary>
	private List<bool> laidOutVisibility = new List<bool>();

	/// <summary>
	/// Buttons are added left to right in call order.
	/// </summary>
	public PushButton AddButton(string title, T tag)
	{
		PushButton button = new PushButton();
		button.Title = title;
		button.Tag = tag;
		SetButtonUp(button);
		buttons.Add(button);
		needsLayout = true;
		return button;
	}

	/// <summary>
	/// Returns null when no button was added with the tag.
	/// </summary>
	public PushButton GetButton(T tag)
	{
		for (int i = 0; i < buttons.Count; i++)
		{
			if (EqualityComparer<T>.Default.Equals((T)buttons[i].Tag, tag))
			{
				return buttons[i];
			}
		}
		return null;
	}

	/// <summary>
	/// The button clicked in the last GUI pass, or null when the pass had no button click.
	/// </summary>
	public PushButton LastClickedButton
	{
		get
		{
			if (lastClickedButtonIndex >= 0 && lastClickedButtonIndex < buttons.Count)
			{
				return buttons[lastClickedButtonIndex];
			}
			return null;
		}
	}

	public T LastClickedButtonTag
	{
		get
		{
			PushButton button = LastClickedButton;
			return button != null ? (T)button.Tag : default(T);
		}
	}

	public override bool NeedsLayout
	{
		get
		{
			if (!needsLayout && VisibilityChanged())
			{
				needsLayout = true;
			}
			return needsLayout;
		}
	}

	protected override void Layout()
	{
		base.Layout();
		laidOutVisibility.Clear();
		for (int i = 0; i < buttons.Count; i++)
		{
			laidOutVisibility.Add(buttons[i].Visible);
		}
	}

	/// <summary>
	/// The click is forgotten at the start of each pass, so a click on the strip between buttons
	/// does not repeat the previous button.
	/// </summary>
	protected override void PassOnGUI()
	{
		lastClickedButtonIndex = -1;
		base.PassOnGUI();
	}

	private bool VisibilityChanged()
	{
		if (laidOutVisibility.Count != buttons.Count)
		{
			return true;
		}
		for (int i = 0; i < buttons.Count; i++)
		{
			if (laidOutVisibility[i] != buttons[i].Visible)
			{
				return true;
			}
		}
		return false;
	}
}
