/// <summary>
/// Represents a GUI element that may render with a main text and/or a caption.
/// </summary>
public abstract class MMTextGUIElement : SVGUIElement
{
	/// <summary>
	/// The main text to render with this GUI element.
	/// </summary>
	public virtual string Text
	{
		get
		{
			return text;
		}
		set
		{
			// Setting an equal value does not trigger a new layout.
			if (text != value)
			{
				text = value;
				needsLayout = true;
			}
		}
	}

	/// <summary>
	/// The caption text to render with this GUI element.
	/// </summary>
	public virtual string Caption
	{
		get
		{
			return caption;
		}
		set
		{
			if (caption != value)
			{
				caption = value;
				needsLayout = true;
			}
		}
	}

	/// <summary>
	/// Starts empty rather than null so the change check and renderers get a string.
	/// </summary>
	protected string text = string.Empty;

	protected string caption = string.Empty;
}
