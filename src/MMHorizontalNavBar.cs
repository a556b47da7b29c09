/*
 * Lays out and drives a single row of PushButtons built from a list of titles. The title
 * constructor chains to the parameterless one, so the caret textures are loaded before SetButtonUp
 * assigns them. Layout measures every visible button against a common width, gives them all the
 * largest fitted size, and places them left to right. PassOnGUI then draws each button and reports
 * presses through lastClickedButtonIndex and the OnButtonClicked hook. Visible, Position and
 * AcceptsUserInput keep that click state and the buttons in step with the bar.
 */
using System.Collections.Generic;
using UnityEngine;

public class MMHorizontalNavBar : SVGUIElement
{
    protected Texture buttonIcon;
    protected Texture buttonIconHover;
    protected List<PushButton> buttons = new List<PushButton>();
    /// <summary>
    /// -1 means no button has been pressed since the bar was created or since it last became
    /// visible.
    /// </summary>
    protected int lastClickedButtonIndex = -1;
    protected float buttonSpacing = 1f;
    protected bool useButtonIcon = true;
    /// <summary>
    /// When true, the row is aligned to the bottom-right of the bar and the buttons auto-fit in
    /// both directions. When false, the row is centred and the bar's bounds shrink to fit it.
    /// </summary>
    protected bool fillFrame = true;

    public MMHorizontalNavBar()
    {
        buttonIcon = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
        buttonIconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
    }
    public MMHorizontalNavBar(string[] buttonTitles, bool _useButtonIcon = true) : this()
    {
        // Must be assigned before the loop, because SetButtonUp reads it to decide whether each
        // button gets the caret icons.
        useButtonIcon = _useButtonIcon;

        for (int i = 0; i < buttonTitles.Length; i++)
        {
            PushButton button = new PushButton();

            button.Title = buttonTitles[i];

            SetButtonUp(button);

            buttons.Add(button);
        }
    }

    /// <summary>
    /// Gives a button the black background and, only when useButtonIcon is set, the normal and
    /// hover icons loaded by the parameterless constructor.
    /// </summary>
    protected void SetButtonUp(PushButton button)
    {
        button.Background = PushButton.BackgroundType.Black;

        if (useButtonIcon)
        {
            button.Icon = buttonIcon;
            button.IconHover = buttonIconHover;
        }
    }

    /// <summary>
    /// The bar claims exactly the size it is offered, and Layout then fits the buttons inside it.
    /// </summary>
    public override Vector2 GetSizeThatFits(Vector2 size)
    {
        return size;
    }

    protected override void Layout()
    {
        // Bounds are kept in the bar's own coordinates, so the origin is reset to zero, and the
        // button frames below are placed in this space.
        bounds = frame;
        bounds.x = 0f;
        bounds.y = 0f;

        // Make all buttons the same size
        float count = buttons.Count;
        float visibleButtonsCount = 0;
        for (int i = 0; i < buttons.Count; i++)
        {
            if (buttons[i].Visible) visibleButtonsCount++;
        }

        if (visibleButtonsCount > 0)
        {
            // The trial width divides by the count of all buttons, hidden ones included. Example:
            // width 400, three buttons and spacing 1 give (400 - 2) / 3 = 132.67, floored to 132.
            float expectedButtonWidthOriginal = (bounds.width - (buttonSpacing * (count - 1))) / count;
            float expectedButtonWidth = Mathf.Floor(expectedButtonWidthOriginal);

            Vector2[] buttonSizeThatFits = new Vector2[buttons.Count];
            Vector2 finalButtonSize = new Vector2(0, 0);                
            Vector2 tempFrameSize = new Vector2(expectedButtonWidth, bounds.height);

            for (int i = 0; i < buttons.Count; i++)
            {
                if (buttons[i].Visible)
                {                        
                    buttons[i].AutoFitsByWidth = fillFrame;
                    buttons[i].AutoFitsByHeight = fillFrame;

                    // Each visible button reports the size it wants within the trial width. The
                    // largest width and largest height across them become the shared size, so all
                    // buttons end up equal even when one needs more than the trial width.
                    buttonSizeThatFits[i] = buttons[i].GetSizeThatFits(tempFrameSize);

                    if (buttonSizeThatFits[i].x > finalButtonSize.x)
                    {
                        finalButtonSize.x = buttonSizeThatFits[i].x;
                    }

                    if (buttonSizeThatFits[i].y > finalButtonSize.y)
                    {
                        finalButtonSize.y = buttonSizeThatFits[i].y;
                    }
                }
            }

            finalButtonSize.x = Mathf.Floor(finalButtonSize.x);

            // Layout the buttons
            float totalWidth = (visibleButtonsCount * finalButtonSize.x) + ((visibleButtonsCount - 1) * buttonSpacing);
            float posX = 0;
            float posY = 0;

            if (fillFrame)
            {
                // Right-aligns the row: with a bounds width of 400 and a total of 398, posX =
                // floor(400 - 398) = 2, and posY puts the buttons on the bottom edge.
                posX = Mathf.Floor(bounds.x + bounds.width - totalWidth);
                posY = bounds.y + bounds.height - finalButtonSize.y;
            }
            else
            {
                // Centres the row, then shrinks bounds to exactly the row's size.
                posX = Mathf.Floor(bounds.x + (bounds.width / 2f) - (totalWidth / 2f));

                posY = bounds.y + (bounds.height / 2f) - (finalButtonSize.y / 2f);

                bounds.width = totalWidth;
                bounds.height = finalButtonSize.y;
            }

            for (int i = 0; i < buttons.Count; i++)
            {
                if (buttons[i].Visible)
                {
                    if (!fillFrame)
                    {
                        buttons[i].AutoFitsByWidth = true;
                        buttons[i].AutoFitsByHeight = true;
                    }

                    buttons[i].Frame = new Rect(posX, posY, finalButtonSize.x, finalButtonSize.y);

                    // Only visible buttons advance posX, so hidden buttons leave no gap.
                    posX += finalButtonSize.x + buttonSpacing;
                }
            }
        }
    }

    protected override void PassOnGUI()
    {
        for (int i = 0; i < buttons.Count; i++)
        {
            // Every button is drawn on each pass. If several report Active in one pass,
            // OnButtonClicked runs for each of them and the highest index is the one left stored.
            if (buttons[i].OnGUI() == SVGUIElement.State.Active)
            {
                lastClickedButtonIndex = i;
                OnButtonClicked(i);
            }
        }
    }
    /// <summary>
    /// An empty hook, called after lastClickedButtonIndex is updated, that subclasses can override
    /// to react to a press.
    /// </summary>
    protected virtual void OnButtonClicked(int buttonIndex)
    {

    }

    public int LastClickedButtonIndex
    {
        get
        {
            return lastClickedButtonIndex;
        }
        private set
        {

        }
    }

	/// <summary>
    /// Gets or sets a value indicating whether the element is visible.
    /// </summary>
    public override bool Visible
    {
        get
        {
            return base.Visible;
        }
        set
        {
            bool prevVisible = base.Visible;
            base.Visible = value;
            // Clears the stored click only on a change from hidden to visible, so a reshown bar
            // does not report a press from before it was hidden.
            if (prevVisible == false && visible == true)
            {
                lastClickedButtonIndex = -1;
            }
        }
    }

    /// <summary>
    /// Spacing between each button.
    /// </summary>
    public float ButtonSpacing
    {
        get
        {
            return buttonSpacing;
        }
        set
        {
			// Mathf.Approximately skips the relayout request when the new spacing differs only by
			// float rounding.
			if (Mathf.Approximately(buttonSpacing, value) == false)
            {
                buttonSpacing = value;
                needsLayout   = true;
            }
        }
    }

    public Vector2 Position
    {
        get { return new Vector2(frame.x, frame.y);}
        set
        {
            // Moves the bar and every button by the same offset instead of requesting a layout, so
            // button sizes and spacing stay as last computed.
            float offsetX = value.x - frame.x;
            float offsetY = value.y - frame.y;

            frame.y += offsetY;
            frame.x += offsetX;

            Vector2 buttonPos = new Vector2(0f, 0f);
            for (int i = 0; i < buttons.Count; i++)
            {
                buttonPos = buttons[i].Position;
                buttonPos.x += offsetX;
                buttonPos.y += offsetY;
                buttons[i].Position = buttonPos;
            }
        }
    }

    public override bool AcceptsUserInput
    {
        set
        {
            bool previousAcceptsUserInput = base.AcceptsUserInput;
            base.AcceptsUserInput = value;
            // Buttons are updated only when the base value actually changed, and they receive the
            // value the base now holds.
            if (base.AcceptsUserInput != previousAcceptsUserInput)
            {
                for (int i = 0; i < buttons.Count; ++i)
                {
                    buttons[i].AcceptsUserInput = base.AcceptsUserInput;
                }
            }
        }
        get
        {
            return base.AcceptsUserInput;
        }
    }
}
