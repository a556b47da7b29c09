/*
 * Builds a button that opens a dropdown list of items while the pointer is over it, by pairing a
 * PushButton with a DropdownList. Items are added through the AddItem and AddSubmenuItem
 * overloads, which mark the layout as stale. Render is called on each GUI pass: it lays out
 * lazily, draws the button and then the list, and returns a RenderResult telling whether an item
 * was selected, newly entered or still hovered. The list is placed relative to the button inside a
 * frame that defaults to the whole screen, with its tip above the button first and below if that
 * does not fit. Clicks on the button itself are latched and read once through
 * CheckAndResetIsButtonClicked.
 */
using UnityEngine;


public class DropdownListButton
{
    /// <summary>
    /// Outcome of one Render pass; the default value (as created by new RenderResult()) has
    /// eventType None and a null item, which is what Render returns when nothing happened.
    /// </summary>
    public struct RenderResult
    {
        public enum EventType
        {
            None,
            Enter,
            Hover,
            Active
        }

        public readonly object dropdownListItem;
        public readonly EventType eventType;

        /// <summary>
        /// Private so that results other than the default None one come only from the Enter, Hover
        /// and Active factories.
        /// </summary>
        private RenderResult(EventType eventType, object dropdownListItem)
        {
            this.eventType = eventType;
            this.dropdownListItem = dropdownListItem;
        }

        public static RenderResult Enter(object dropdownListItem)
        {
            return new RenderResult(EventType.Enter, dropdownListItem);
        }

        public static RenderResult Hover(object dropdownListItem)
        {
            return new RenderResult(EventType.Hover, dropdownListItem);
        }

        public static RenderResult Active(object dropdownListItem)
        {
            return new RenderResult(EventType.Active, dropdownListItem);
        }

        /// <summary>
        /// Each As...Item accessor returns the item only when the event type matches and null
        /// otherwise, so a caller can test for one kind of event with a single null check.
        /// </summary>
        public object AsActiveItem()
        {
            return eventType == DropdownListButton.RenderResult.EventType.Active ? dropdownListItem : null;
        }

        public object AsHoveredItem()
        {
            return eventType == DropdownListButton.RenderResult.EventType.Hover ? dropdownListItem : null;
        }

        public object AsEnteredItem()
        {
            return eventType == DropdownListButton.RenderResult.EventType.Enter ? dropdownListItem : null;
        }
    }

    /// <summary>
    /// Set by Render when the button reports Active and kept until CheckAndResetIsButtonClicked
    /// reads it, so a click is seen exactly once even if it is polled on a later pass.
    /// </summary>
    private bool buttonClicked = false;
    /// <summary>
    /// Null means the list is laid out inside a rectangle covering the whole screen from (0,0).
    /// </summary>
    private Rect? dropdownListFrame = null;

    protected DropdownList dropdownList = new DropdownList();
    protected PushButton button = new PushButton();
    /// <summary>
    /// Set by every mutator that can change geometry; cleared only after Layout runs, in Render or
    /// in the layout-dependent getters at the end.
    /// </summary>
    protected bool needsLayout = true;
    private bool canShowDropdownList = true;

    public DropdownListButton()
    {
        // The list starts hidden and is shown only while the button or the list is hovered.
        this.dropdownList.Visible = false;
    }

    /// <summary>
    /// Each added item can change the list's size and so its placement, hence the layout is marked
    /// stale.
    /// </summary>
    public DropdownList.Item AddItem(string text, object data)
    {
        this.needsLayout = true;
        return this.dropdownList.Add(text, data);
    }

    public DropdownList.Item AddItem(string text, string description, object data)
    {
        this.needsLayout = true;
        return this.dropdownList.Add(text, description, data);
    }

    public DropdownList.Item AddItem(string text)
    {
        this.needsLayout = true;
        return this.dropdownList.Add(text);
    }

    public DropdownList.Item AddItem(string text, string description)
    {
        this.needsLayout = true;
        return this.dropdownList.Add(text, description);
    }

    public DropdownList.Item AddSubmenuItem(DropdownList.Item item, string text)
    {
        this.needsLayout = true;
        return this.dropdownList.AddSubmenuItem(item, text);
    }

    public DropdownList.Item AddSubmenuItem(DropdownList.Item item, string text, object data)
    {
        this.needsLayout = true;
        return this.dropdownList.AddSubmenuItem(item, text, data);
    }

    public DropdownList.Item AddSubmenuItem(DropdownList.Item item, string text, string description)
    {
        this.needsLayout = true;
        return this.dropdownList.AddSubmenuItem(item, text, description);
    }

    public DropdownList.Item AddSubmenuItem(DropdownList.Item item, string text, string description, object data)
    {
        this.needsLayout = true;
        return this.dropdownList.AddSubmenuItem(item, text, description, data);
    }

    public void AddSeparatorItem()
    {
        this.dropdownList.AddSeparator();
        this.needsLayout = true;
    }

    public void AddSubmenuSeparator(DropdownList.Item item)
    {
        this.dropdownList.AddSubmenuSeparator(item);
        this.needsLayout = true;
    }

    /// <summary>
    /// Read-and-clear: a second call after a click returns false until Render latches another
    /// click.
    /// </summary>
    public bool CheckAndResetIsButtonClicked()
    {
        if (this.buttonClicked)
        {
            this.buttonClicked = false;
            return true;
        }
        return false;
    }

    public RenderResult Render()
    {
        // Stays as the default None result unless one of the branches below replaces it.
        var resultEvent = new RenderResult();

        // When the button is hidden nothing is drawn, no layout runs and None is returned.
        if (this.button.Visible)
        {
            if (needsLayout)
            {
                Layout();
                needsLayout = false;
            }

            // The list can become stale on its own; only its position is recomputed here, leaving
            // its frame and MinWidth as Layout last set them.
            if (this.dropdownList.NeedsLayout)
            {
                AdjustDropdownListLayout();
            }

            // If a button that ignores input still marks the event Used while drawing, the old
            // type is put back so later GUI code still gets to handle the event.
            var oldEventType = Event.current.type;
            var buttonState = this.button.OnGUI();
            if (buttonState == SVGUIElement.State.Active)
                this.buttonClicked = true;

            if (!this.button.AcceptsUserInput && Event.current.type == EventType.Used)
            {
                Event.current.type = oldEventType;
            }

            // Opening the list before drawing it lets it appear on the same pass as the button
            // hover.
            if (this.canShowDropdownList && buttonState == SVGUIElement.State.Hover)
            {
                this.dropdownList.Visible = true;
            }

            // Remembered before the list's OnGUI so the hovered item can be compared afterwards to
            // tell Enter from Hover.
            var hoveredDropdownListItemBefore = this.dropdownList.HoveredItemData;

            // With input off the list is not drawn at all and counts as Normal.
            SVGUIElement.State dropdownListState = this.button.AcceptsUserInput ? this.dropdownList.OnGUI() : SVGUIElement.State.Normal;

            // A selection wins over hover handling: the list closes and Active is returned, with
            // no Enter or Hover reported on that pass.
            if (this.dropdownList.Visible && this.dropdownList.LastSelectedItemData != null)
            {
                this.dropdownList.Visible = false;
                resultEvent = DropdownListButton.RenderResult.Active(this.dropdownList.LastSelectedItemData);
            }
            else if (this.button.AcceptsUserInput)
            {
                // The list stays open while the pointer is over either the button or the list;
                // leaving both closes it, and CanShowDropdownList false keeps it closed.
                this.dropdownList.Visible = this.canShowDropdownList && (dropdownListState == SVGUIElement.State.Hover || buttonState == SVGUIElement.State.Hover);

                // Enter when the hovered item changed on this pass (including from none), Hover
                // when it is the same: null then A gives Enter(A), and A again on the next pass
                // gives Hover(A).
                if (this.dropdownList.HoveredItemData != null)
                {
                    if (hoveredDropdownListItemBefore == this.dropdownList.HoveredItemData)
                    {
                        resultEvent = DropdownListButton.RenderResult.Hover(this.dropdownList.HoveredItemData);
                    }
                    else
                    {
                        resultEvent = DropdownListButton.RenderResult.Enter(this.dropdownList.HoveredItemData);
                    }
                }
            }
        }

        return resultEvent;
    }

    protected void Layout()
    {
        // The list frame is fixed here, and MinWidth is a third of the button's width, e.g. a
        // 300-wide button gives a list at least 100 wide.
        var dropdownListFrame = this.dropdownListFrame != null ? this.dropdownListFrame.Value : new Rect(0.0F, 0.0F, Screen.width, Screen.height);
        Rect buttonFrame = this.button.Frame;
        // The button's size is taken from Bounds rather than Frame for the placement math.
        buttonFrame.width = this.button.Bounds.width;
        buttonFrame.height = this.button.Bounds.height;
        this.dropdownList.Frame = dropdownListFrame;
        AdjustDropdownListLayout();

        this.dropdownList.MinWidth = buttonFrame.width / 3.0f;
    }

    private void AdjustDropdownListLayout()
    {
        var dropdownListFrame = this.dropdownListFrame != null ? this.dropdownListFrame.Value : new Rect(0.0F, 0.0F, Screen.width, Screen.height);
        Rect buttonFrame = this.button.Frame;
        buttonFrame.width = this.button.Bounds.width;
        buttonFrame.height = this.button.Bounds.height;

        // The offset and tip side are reset and then rebuilt from scratch, so no part of an
        // earlier placement carries over.
        this.dropdownList.Offset = Vector2.zero;

        // Position on top by default
        this.dropdownList.TipIsAtBottom = false;
        var tipRect = this.dropdownList.TipRect;
        // Offset is relative to the list frame; with the button at (50,400) sized 120x30, frame at
        // (0,0) and a tip rect of x 10, width 20, height 8, it is x = 50+10+10 = 70 and y =
        // 400+30-8 = 422.
        var offset = new Vector2(buttonFrame.x - dropdownListFrame.x + tipRect.x + tipRect.width / 2, buttonFrame.y - dropdownListFrame.y + buttonFrame.height - tipRect.height);
        this.dropdownList.Offset = offset;

        // With the same numbers the bottom placement gives y = 400+8 = 408; it is kept whether or
        // not it fits, as there is no third option.
        if (!this.dropdownList.FitsIntoFrame)
        {
            // try positioning it on bottom
            this.dropdownList.TipIsAtBottom = true;
            offset.y = buttonFrame.y - dropdownListFrame.y + tipRect.height;
            this.dropdownList.Offset = offset;
        }
    }
    
    #region Button properties

    public Texture Icon
    {
        get
        {
            return this.button.Icon;
        }
        set
        {
            this.button.Icon = value;
            // Our layout is marked stale only when the button itself reports that the change
            // affected its layout; the same pattern is used by the other button setters.
            if (this.button.NeedsLayout)
                this.needsLayout = true;
        }
    }

    public Texture IconHover
    {
        get
        {
            return this.button.IconHover;
        }
        set
        {
            this.button.IconHover = value;
            if (this.button.NeedsLayout)
                this.needsLayout = true;
        }
    }

    public Vector2 GetSizeThatFits(Vector2 size)
    {
        return this.button.GetSizeThatFits(size);
    }

    public string Title
    {
        get
        {
            return this.button.Title;
        }
        set
        {
            this.button.Title = value;
            if (this.button.NeedsLayout)
                this.needsLayout = true;
        }
    }

    public int ButtonFontSize
    {
        get
        {
            return this.button.FontSize;
        }
        set
        {
            this.button.FontSize = value;
            if (this.button.NeedsLayout)
                this.needsLayout = true;
        }
    }

    public int ButtonFontActualSize
    {
        get
        {
            return this.button.FontActualSize;
        }
    }
    #endregion

    #region DropdownList properties
    
    public int DropdownListFontSize
    {
        get
        {
            return this.dropdownList.FontSize;
        }
        set
        {
            this.dropdownList.FontSize = value;
            if (this.dropdownList.NeedsLayout)
                this.needsLayout = true;
        }
    }

    #endregion

    public Vector2 Position
    {
        get
        {
            return this.button.Position;
        }
        set
        {
            // Positions are compared by their integer parts, truncated toward zero; when neither
            // integer part changes the new value is dropped entirely and the button keeps its old
            // position.
            var oldPosition = this.button.Position;

            // Example: 10.2 to 10.8 keeps 10 and is ignored, and -0.5 to 0.5 both truncate to 0,
            // so that move is ignored too.
            int oldIntX = (oldPosition.x < 0.0f) ? Mathf.CeilToInt(oldPosition.x) : Mathf.FloorToInt(oldPosition.x);
            int newIntX = (value.x < 0.0f) ? Mathf.CeilToInt(value.x) : Mathf.FloorToInt(value.x);

            // An X change applies the whole new position at once, so Y needs no separate check in
            // that case.
            if (oldIntX != newIntX)
            {
                this.button.Position = value;
                this.needsLayout = true;
                return;
            }

            int oldIntY = (oldPosition.y < 0.0f) ? Mathf.CeilToInt(oldPosition.y) : Mathf.FloorToInt(oldPosition.y);
            int newIntY = (value.y < 0.0f) ? Mathf.CeilToInt(value.y) : Mathf.FloorToInt(value.y);

            if (oldIntY != newIntY)
            {
                this.button.Position = value;
                this.needsLayout = true;
                return;
            }
        }
    }

    public PushButton.BackgroundType Background
    {
        get { return button.Background; }
        set { button.Background = value; }
    }

    public Rect Bounds
    {
        get { return this.button.Bounds; }
        private set { }
    }
    
    /// <summary>
    /// Write-only; any new frame forces a full Layout on the next Render or layout-dependent read.
    /// </summary>
    public Rect DropdownListFrame
    {
        set { this.dropdownListFrame = value; this.needsLayout = true; }
    }

    public Rect Frame
    {
        get
        {
            return this.button.Frame;
        }
        set
        {
            this.button.Frame = value;
            if (this.button.NeedsLayout)
                this.needsLayout = true;
        }
    }
    
    public int Baseline
    {
        get { return this.button.Baseline; }
    }

    public bool Visible
    {
        get { return this.button.Visible; }
        set
        {
            this.button.Visible = value;
            if (this.button.NeedsLayout)
                this.needsLayout = true;
        }
    }

    public bool Enabled
    {
        get { return this.button.Enabled; }
        set
        {
            // Both parts are switched together so the list cannot stay usable while the button is
            // disabled.
            this.button.Enabled = value;
            this.dropdownList.Enabled = value;
        }
    }

    public bool DropdownListVisible
    {
        get { return this.dropdownList.Visible; }
        private set { }
    }
    
    public bool CanShowDropdownList
    {
        get { return this.canShowDropdownList; }
        set
        {
            // Turning this off hides an open list at once; turning it on does not show it, as
            // Render opens it on the next hover.
            if (this.canShowDropdownList != value)
            {
                this.canShowDropdownList = value;
                if (!this.canShowDropdownList)
                {
                    this.dropdownList.Visible = false;
                }
            }
        }
    }

    public bool DropdownListScrollable
    {
        get { return this.dropdownList.IsScrollable; }
        set
        {
            this.dropdownList.IsScrollable = value;
            // Scrolling changes the list's size, so our layout is marked stale if the list reports
            // it needs one.
            if (this.dropdownList.NeedsLayout)
                this.needsLayout = true;
        }
    }

    public bool AcceptsUserInput
    {
        get { return this.button.AcceptsUserInput; }
        set { this.button.AcceptsUserInput = value; }
    }

    public bool AutoFitsByHeight
    {
        get { return this.button.AutoFitsByHeight; }
        set
        {
            this.button.AutoFitsByHeight = value;
            if (this.button.NeedsLayout)
                this.needsLayout = true;
        }
    }

    public bool AutoFitsByWidth
    {
        get { return this.button.AutoFitsByWidth; }
        set
        {
            this.button.AutoFitsByWidth = value;
            if (this.button.NeedsLayout)
                this.needsLayout = true;
        }
    }

    public int ListItemCount
    {
        get { return this.dropdownList.ItemCount; }
    }

    public DropdownList.Item GetListItemAt(int index)
    {
        return this.dropdownList.GetItemAt(index);
    }

    public bool ShowDescriptions
    {
        get { return this.dropdownList.ShowDescriptions; }
        set { this.dropdownList.ShowDescriptions = value; }
    }

    public Rect DropdownListBounds
    {
        get
        {
            // Runs layout on demand so the value is current even before the first Render; the two
            // getters below do the same.
            if (needsLayout || this.dropdownList.NeedsLayout)
            {
                Layout();
                needsLayout = false;
            }
            return this.dropdownList.Bounds;
        }
    }

    public int DropdownListNumItemsShown
    {
        get
        {
            if (needsLayout || this.dropdownList.NeedsLayout)
            {
                Layout();
                needsLayout = false;
            }
            return this.dropdownList.NumItemsShown;
        }
    }

    public float DropdownListItemHeight
    {
        get
        {
            if (needsLayout || this.dropdownList.NeedsLayout)
            {
                Layout();
                needsLayout = false;
            }
            return this.dropdownList.ItemHeight;
        }
    }
}
