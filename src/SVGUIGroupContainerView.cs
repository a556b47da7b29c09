/*
 * Lays out element groups in a titled, scrollable panel and draws them with Unity's immediate-mode
 * GUI. Setters and the Add methods only raise guiNeedsLayout; the next PassOnGUI or Bounds read
 * runs Layout. Layout picks a uniform element size and a column count, stacks each group as a
 * header over rows of its items, then sizes and centers the title and scroll view inside frame.
 * PassOnGUI draws the title, runs every group and item inside a scroll view, and reports Active
 * and Hover items through the two callbacks. GetVisibleRect and GetVisibleScreenRect map an item's
 * content frame back through the scroll position.
 */
using UnityEngine;
using System.Collections;
using TeldeTix;
using Font = TeldeTix.UnityEngine.Font;
using Resources = TeldeTix.Resources;

public class SVGUIGroupContainerView
{
    #region internal types and constants

    /// <summary>
    /// Receives the item that reported Active or Hover; the hover callback is also called with null
    /// after a pass in which no item was hovered.
    /// </summary>
    public delegate void ElementStateDelegate(SVGUIElement element);

    /// <summary>
    /// Vertical gap in pixels between the bottom of the title and the top of the scroll view;
    /// Layout also counts it when centering the block vertically.
    /// </summary>
    protected static readonly float contentSpacing = 15.0f;
    /// <summary>
    /// Title padding on all four sides as a fraction of the frame width, e.g. a 600-pixel frame
    /// gives (int)(0.015 * 600) = 9 pixels.
    /// </summary>
    protected static readonly float titlePaddingPercent = 0.015f;
    /// <summary>
    /// Font size used to fetch the title font and passed to the non-wrapping title measurement.
    /// </summary>
    protected static readonly int originalTitleFontSize = 22;

    #endregion



    #region fields

    protected ElementStateDelegate elementSelectionCallback;
    protected ElementStateDelegate elementHoverCallback;

    /// <summary>
    /// Outer area given through Frame; Layout places the title and scroll view inside it.
    /// </summary>
    protected Rect frame = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Content rectangle passed to GUI.BeginScrollView; Layout sets only its width and height, so x
    /// and y stay 0 and item frames are in scroll-content coordinates.
    /// </summary>
    protected Rect bounds = new Rect(0, 0, 0, 0);

    protected Rect scrollViewRect = new Rect(0, 0, 0, 0);
    protected Rect titleRect = new Rect(0, 0, 0, 0);

    /// <summary>
    /// Rectangle from the title's top to the scroll view's bottom, returned by Bounds.
    /// </summary>
    protected Rect controlBounds = new Rect(0, 0, 0, 0);

    protected Vector2 interElementSpacing = new Vector2(0, 0);

    protected Vector2 scrollPosition = new Vector2(0, 0);

    /// <summary>
    /// Filled by AddElement(s) and counted by ElementCount; Layout and PassOnGUI read only
    /// containedGroups.
    /// </summary>
    protected ArrayList containedElements = new ArrayList();


    protected string title = "";
    protected GUIStyle titleStyle = new GUIStyle();
    protected Font originalTitleFont;

    /// <summary>
    /// Set by every change that affects geometry; cleared only after Layout has run.
    /// </summary>
    protected bool guiNeedsLayout = true;

    /// <summary>
    /// Scroll bar sizes after Layout: copied from the skin, then set to 0 on the axis whose bar is
    /// not needed, so hit tests and visible rects only exclude bars that show.
    /// </summary>
    protected Vector2 horizontalScrollBarSize;
    protected Vector2 verticalScrollBarSize;

    protected bool allowHorizontalScrolling = true;

    protected int maxColumnCount;

    /// <summary>
    /// Raw scroll bar sizes of the current GUI.skin, copied just before each Layout.
    /// </summary>
    protected Vector2 GUISkinHorizontalScrollBarSize;
    protected Vector2 GUISkinVerticalScrollBarSize;

    /// <summary>
    /// Holds SVGUIElementGroup objects; Layout and PassOnGUI cast or enumerate every entry as that
    /// type.
    /// </summary>
    protected ArrayList containedGroups = new ArrayList();

    protected bool useTargetSize = false;
    protected Vector2 targetSize = new Vector2(400.0f, 300.0f);

    /// <summary>
    /// Extra vertical pixels between the end of one group and the next group's header.
    /// </summary>
    protected int groupVertInterSpacing = 50;

    #endregion


    #region construction

    /// <summary>
    /// Stores the target size settings, then builds the same title style as the parameterless
    /// constructor.
    /// </summary>
    public SVGUIGroupContainerView(bool _useTargetSize, Vector2 _targetSize)
    {
        this.targetSize = _targetSize;
        this.useTargetSize = _useTargetSize;

        this.titleStyle.normal.background = Resources.Load<Texture2D>("gui/title_bg");
        this.titleStyle.clipping = TextClipping.Overflow;
        this.titleStyle.alignment = TextAnchor.MiddleLeft;

        this.originalTitleFont = Calc.DefaultFontProvider.GetFont(SVGUIGroupContainerView.originalTitleFontSize);
        this.titleStyle.font = this.originalTitleFont.Resource;

        this.titleStyle.normal.textColor = Color.white;
        this.titleStyle.border.left = 1;
        this.titleStyle.border.right = 1;
    }

    /// <summary>
    /// Title style: background texture, overflowing middle-left white text, the font for size 22,
    /// and 1-pixel left and right borders.
    /// </summary>
    public SVGUIGroupContainerView()
    {
        this.titleStyle.normal.background = Resources.Load<Texture2D>("gui/title_bg");
        this.titleStyle.clipping = TextClipping.Overflow;
        this.titleStyle.alignment = TextAnchor.MiddleLeft;

        this.originalTitleFont = Calc.DefaultFontProvider.GetFont(SVGUIGroupContainerView.originalTitleFontSize);
        this.titleStyle.font = this.originalTitleFont.Resource;

        this.titleStyle.normal.textColor = Color.white;
        this.titleStyle.border.left = 1;
        this.titleStyle.border.right = 1;
    }

    #endregion



    #region methods

    public void AddElement(SVGUIElement element)
    {
        this.containedElements.Add(element);
        this.guiNeedsLayout = true;
    }

    public void AddElements(SVGUIElement[] elements)
    {
        this.containedElements.AddRange(elements);
        this.guiNeedsLayout = true;
    }

    public void AddGroup(SVGUIElementGroup _group)
    {
        // Adding a group is what makes its items laid out and drawn.
        this.containedGroups.Add(_group);
        this.guiNeedsLayout = true;
    }

    public void AddGroups(SVGUIElementGroup[] _groups)
    {
        // A null array adds nothing, but layout is still flagged.
        if (_groups != null)
            this.containedGroups.AddRange(_groups);
        this.guiNeedsLayout = true;
    }


    /// <summary>
    /// Clears only the element list; groups added with AddGroup(s) stay and keep being drawn.
    /// </summary>
    public void RemoveAll()
    {
        this.containedElements.Clear();
        this.guiNeedsLayout = true;
    }

    /// <summary>
    /// Must run inside OnGUI, since it reads GUI.skin and Event.current and draws with GUI calls.
    /// Each pass lays out if flagged, draws the title, then runs groups and items inside the scroll
    /// view.
    /// </summary>
    public void PassOnGUI()
    {
        if (this.guiNeedsLayout)
        {
            // Scroll bar sizes are taken from the skin active at layout time, so a skin change
            // shows up only on the next layout.
            this.GUISkinHorizontalScrollBarSize = new Vector2(GUI.skin.horizontalScrollbar.fixedWidth, GUI.skin.horizontalScrollbar.fixedHeight);
            this.GUISkinVerticalScrollBarSize = new Vector2(GUI.skin.verticalScrollbar.fixedWidth, GUI.skin.verticalScrollbar.fixedHeight);

            this.Layout();

            this.guiNeedsLayout = false;
        }

        // Height stays 0 for an empty title, because AdjustTitleRect only measures a non-empty
        // one.
        if (this.titleRect.height > 0)
            GUI.Label(titleRect, title, titleStyle);

        Vector2 oldMousePosition = Event.current.mousePosition;

        // True when the pointer is outside the scroll view or over the area of a showing scroll
        // bar. In that case items must not react to it.
        bool shouldCheckMousePosition = (oldMousePosition.x < scrollViewRect.xMin) || (oldMousePosition.x > scrollViewRect.xMax - verticalScrollBarSize.x) ||
                      (oldMousePosition.y < scrollViewRect.yMin) || (oldMousePosition.y > scrollViewRect.yMax - horizontalScrollBarSize.y);


        this.scrollPosition = GUI.BeginScrollView(scrollViewRect, this.scrollPosition, this.bounds);

        // Read again after BeginScrollView so the value saved for restoring is in scroll-content
        // coordinates, the space Event.current uses until EndScrollView.
        oldMousePosition = Event.current.mousePosition;
        SVGUIElement hoverElement = null;


        for (int j = 0; j < containedGroups.Count; j++)
        {
            // The item list is taken before the group's own OnGUI runs, so this pass uses the
            // items present at that point.
            SVGUIElement[] sGroup = (containedGroups[j] as SVGUIElementGroup).GetAllItems();

            (containedGroups[j] as SVGUIElementGroup).OnGUI();

            for (int i = 0; i < sGroup.Length; i++)
            {
                SVGUIElement element = sGroup[i];

                // Moves the pointer just above and left of the content so no item sees it; it is
                // set again before each item.
                if (shouldCheckMousePosition)
                    Event.current.mousePosition = new Vector2(this.bounds.xMin - 1, this.bounds.yMin - 1);

                // pass on the OnGUI call to the contained element
                SVGUIElement.State returnState = element.OnGUI();

                // Active fires the selection callback; Hover fires the hover callback and marks
                // the item. Other states fire nothing.
                if (returnState == SVGUIElement.State.Active)
                {
                    // callback selection handle
                    if (this.elementSelectionCallback != null)
                    {
                        this.elementSelectionCallback(element);
                    }
                }
                else if (returnState == SVGUIElement.State.Hover)
                {
                    // callback hover handle
                    if (this.elementHoverCallback != null)
                    {
                        this.elementHoverCallback(element);
                    }

                    // With several hovered items in one pass, the last one visited is kept.
                    hoverElement = element;
                }
            }
        }
        

        // Tells the hover listener that nothing is hovered now; this runs on every pass without a
        // hovered item.
        if (hoverElement == null && this.elementHoverCallback != null)
        {
            this.elementHoverCallback(hoverElement);
        }

        // Restores the pointer before EndScrollView so later GUI code sees the real position.
        if (shouldCheckMousePosition)
            Event.current.mousePosition = oldMousePosition;

        GUI.EndScrollView();
        
    }
    #endregion

    #region properties

    public Rect Frame
    {
        get { return frame; }
        // Rounds the stored frame through Calc.RoundRectParameters and flags a fresh layout.
        set
        {
            this.frame = value;
            Calc.RoundRectParameters(ref frame);

            this.guiNeedsLayout = true;
        }
    }


    public Vector2 Position
    {
        get { return new Vector2(titleRect.x, titleRect.y); }
        // Moves frame, title, scroll view and control bounds by the offset between the new point
        // and frame's current origin, without a new layout. The getter reports the title's origin,
        // which Layout may have centered away from frame's origin.
        set
        {
            float offsetX = value.x - this.frame.x;
            float offsetY = value.y - this.frame.y;

            this.scrollViewRect.y += offsetY;
            this.scrollViewRect.x += offsetX;

            this.titleRect.y += offsetY;
            this.titleRect.x += offsetX;

            this.frame.y += offsetY;
            this.frame.x += offsetX;

            this.controlBounds.x += offsetX;
            this.controlBounds.y += offsetY;
        }
    }


    public Rect Bounds
    {
        // Runs a pending layout before returning, so it reads GUI.skin and has to be called from
        // OnGUI.
        get
        {
            if (this.guiNeedsLayout)
            {
                this.GUISkinHorizontalScrollBarSize = new Vector2(GUI.skin.horizontalScrollbar.fixedWidth, GUI.skin.horizontalScrollbar.fixedHeight);
                this.GUISkinVerticalScrollBarSize = new Vector2(GUI.skin.verticalScrollbar.fixedWidth, GUI.skin.verticalScrollbar.fixedHeight);

                this.Layout();

                this.guiNeedsLayout = false;

            }

            return controlBounds;
        }

        private set
        {

        }
    }


    public ElementStateDelegate ElementSelectionCallback
    {
        get { return elementSelectionCallback; }
        set { this.elementSelectionCallback = value; }
    }

    public ElementStateDelegate ElementHoverCallback
    {
        get { return elementHoverCallback; }
        set { this.elementHoverCallback = value; }
    }


    public Vector2 InterElementSpacing
    {
        get { return interElementSpacing; }
        set
        {
            this.interElementSpacing = value;
            this.guiNeedsLayout = true;
        }
    }

    public int MaxColumnCount
    {
        get { return this.maxColumnCount; }
        set
        {
            // Negative values are stored as 0, which Layout treats as no column limit.
            if (this.maxColumnCount != value)
            {
                this.maxColumnCount = Mathf.Max(value, 0);
                this.guiNeedsLayout = true;
            }
        }
    }

    public int GroupVertInterSpacing
    {
        get
        {
            return this.groupVertInterSpacing;
        }
        set
        {
            this.groupVertInterSpacing = value;
            this.guiNeedsLayout = true;
        }
    }

    #endregion


    #region helper methods

    /// <summary>
    /// Builds all geometry from frame, spacing and the groups' items. It chooses one size for every
    /// item, picks a column count, and sums group heights into bounds. It then places each group
    /// header and its items, decides which scroll bars show, and shrinks and centers the title and
    /// scroll view when the content is smaller than the frame.
    /// </summary>
    protected void Layout()
    {
        // assume that there will be a vertical scroll bar
        this.horizontalScrollBarSize = this.GUISkinHorizontalScrollBarSize;
        this.verticalScrollBarSize = this.GUISkinVerticalScrollBarSize;
        this.bounds.width = 0;
        this.bounds.height = 0;

        Vector2 maxElementSize = new Vector2(0, 0);
        Vector2 optimalElementSize = maxElementSize;

        // With a column limit and no horizontal scrolling, items are measured at the width that
        // fits exactly that many columns, e.g. frame 600, spacing 10, 3 columns gives (600 - 20) /
        // 3 = 193.3.
        if (this.maxColumnCount > 0 && this.allowHorizontalScrolling == false)
        {
            optimalElementSize.x = (this.frame.width - this.interElementSpacing.x * (this.maxColumnCount - 1)) / this.maxColumnCount;
            optimalElementSize = this.GetOptimalElementSizeThatFits(optimalElementSize);
        }
        else
        {
            optimalElementSize = this.GetOptimalElementSizeThatFits(maxElementSize);
        }

        // new title layout
        this.titleRect = new Rect(this.frame);
        // Height stays 0 unless AdjustTitleRect measures a non-empty title.
        this.titleRect.height = 0;

        this.titleStyle.padding.left = (int)(titlePaddingPercent * this.frame.width);
        this.titleStyle.padding.right = this.titleStyle.padding.left;
        this.titleStyle.padding.top = this.titleStyle.padding.left;
        this.titleStyle.padding.bottom = this.titleStyle.padding.left;

        this.scrollViewRect = new Rect(frame);

        // The title is measured at full frame width here; it is measured again if the scroll view
        // is narrowed further down.
        AdjustTitleRect();

        if (titleRect.height > 0.0f)
        {
            this.scrollViewRect.y = titleRect.y + titleRect.height + SVGUIGroupContainerView.contentSpacing;
        }
        else
        {
            this.scrollViewRect.y = titleRect.y;
        }
        this.scrollViewRect.height = frame.y + frame.height - scrollViewRect.y;

        // first we need to see how many elements can fit in
        int columns = 0;
        float rowsContained = 0;
        // A zero width means there are no items or none reported a size, so columns stays 0 and
        // nothing is placed.
        if (optimalElementSize.x > 0)
        {
            if (optimalElementSize.x > frame.width && this.allowHorizontalScrolling == false)
            {
                // our element is larger than the whole scroll view, 
                // and we don't allow horizontal scrolling so the element must be
                // squished to fit

                columns = 1;
                rowsContained = 1.0f;

                optimalElementSize = this.GetOptimalElementSizeThatFits(new Vector2(this.frame.width, 0));
            }
            else
            {
                // Number of item slots (width plus gap) that fit across the frame, e.g. frame 600
                // with items 130 wide and gap 10 gives 600 / 140 = 4.29.
                rowsContained = (float)this.frame.width / ((float)optimalElementSize.x + (float)this.interElementSpacing.x);
                // With horizontal scrolling the count rounds up (4.29 gives 5, so content is 5*130
                // + 4*10 = 690 wide and scrolls). Without it the count rounds down, and it is at
                // least 1.
                columns = allowHorizontalScrolling ? Mathf.CeilToInt(rowsContained) : Mathf.Max(Mathf.FloorToInt(rowsContained), 1);

                if (this.maxColumnCount > 0)
                {
                    if (columns > this.maxColumnCount)
                    {
                        columns = this.maxColumnCount;
                    }
                }
            }
        }



        // now we can figure out basic layout
        if (columns > 0)
        {
            // Content width is the columns and the gaps between them; height is rebuilt from the
            // groups below.
            this.bounds.width = columns * optimalElementSize.x + (columns - 1) * this.interElementSpacing.x;
            this.bounds.height = 0;
            int maxCollumnHeader = 0;
            

            foreach (SVGUIElementGroup group in containedGroups)
            {
                if (this.bounds.height > 0)
                {
                    this.bounds.height += groupVertInterSpacing;
                }

                // Despite its name, columnCount is the number of rows, a rounded-up division, e.g.
                // 7 items in 3 columns gives 2 + 1 = 3 rows.
                int columnCount = group.GetItemCount() / columns + (group.GetItemCount() % columns > 0 ? 1 : 0);
                Vector2 groupheadersize = group.GetSizeThatFits(new Vector2(0, 0));
                // Rows with gaps between them, one more gap below the header, and the header
                // height, e.g. 3 rows of 100 with gap 10 and header 30 gives 300 + 20 + 10 + 30 =
                // 360.
                int groupHeight = (int)(columnCount * optimalElementSize.y + (columnCount - 1) * this.interElementSpacing.y + this.interElementSpacing.y + groupheadersize.y);
                
                this.bounds.height += groupHeight;
                if (maxCollumnHeader == 0)
                    maxCollumnHeader = (int)groupheadersize.y;
            }

            //////////////////// scroll bar height && width stuff /////////////////////
            //// we need to lay our contained GUI elements out more vertically 
            if (this.allowHorizontalScrolling == false &&
                this.bounds.height > scrollViewRect.height)
            {
                // first see if we need to worry about vertically splicing the bounds
                if (optimalElementSize.x > scrollViewRect.width - verticalScrollBarSize.x - 1)
                {
                    // our element is larger than the whole scroll view, 
                    // and we don't allow horizontal scrolling so the element must be
                    // squished to fit

                    columns = 1;
                    rowsContained = 1.0f;

                    optimalElementSize = this.GetOptimalElementSizeThatFits(
                                                new Vector2(this.scrollViewRect.width - this.verticalScrollBarSize.x - 1, 0));
                }
                else
                {
                    // need to consider elements (for the most part) not overlapping 
                    //  the vertical scroll bar
                    rowsContained = (float)(this.scrollViewRect.width - this.verticalScrollBarSize.x - 1) /
                        (float)(optimalElementSize.x + this.interElementSpacing.x);

                    // When the content is taller than the view, a vertical bar will show, so
                    // columns are counted against the width left after the bar and one more pixel,
                    // rounding down.
                    columns = Mathf.Max(Mathf.FloorToInt(rowsContained), 1);

                    if (this.maxColumnCount > 0)
                    {
                        if (columns > this.maxColumnCount)
                        {
                            columns = this.maxColumnCount;
                        }
                    }
                }

                // readjust metrics
                this.bounds.width = (columns * optimalElementSize.x) + ((columns - 1) * this.interElementSpacing.x);
                // Width and height are rebuilt with the same rules as the first pass, using the
                // new column count and item size.
                this.bounds.height = 0;

                foreach (SVGUIElementGroup group in containedGroups)
                {
                    if (this.bounds.height > 0)
                    {
                        this.bounds.height += groupVertInterSpacing;
                    }

                    int columnCount = group.GetItemCount() / columns + (group.GetItemCount() % columns > 0 ? 1 : 0);
                    Vector2 groupheadersize = group.GetSizeThatFits(new Vector2(0, 0));
                    int groupHeight = (int)(columnCount * optimalElementSize.y + (columnCount - 1) * this.interElementSpacing.y + this.interElementSpacing.y + groupheadersize.y);

                    this.bounds.height += groupHeight;
                }

                

            }
            ////////////////////////

            Rect elementFrame = new Rect(this.bounds.x, this.bounds.y, optimalElementSize.x, optimalElementSize.y);
            Debug.Log(elementFrame);
            Vector2 headerFrame = new Vector2(this.bounds.x, this.bounds.y);
            Debug.Log(headerFrame);

            // Places groups top to bottom; headerFrame.y and elementFrame.y advance together and
            // track the next free row.
            foreach (SVGUIElementGroup group in containedGroups)
            {
                SVGUIElement[] elements = group.GetAllItems();

                Vector2 elementSize = group.GetSizeThatFits(new Vector2(0, 0));
                // Each group header spans the full content width at its own measured height.
                group.Frame = new Rect(headerFrame.x, headerFrame.y, this.bounds.width, elementSize.y);

                // The first row of items starts one vertical gap below the header.
                elementFrame.y += group.Frame.height + interElementSpacing.y;
                headerFrame.y += group.Frame.height + interElementSpacing.y;

               

                elementFrame.x = this.bounds.x;
                bool isendLine = false;
                foreach(SVGUIElement element in elements)
                {
                    
                    element.Frame = elementFrame;

                    elementFrame.x += optimalElementSize.x + interElementSpacing.x;
                    isendLine = false;

                    // Wraps to a new row when the next slot would pass the right edge of the
                    // content.
                    if (elementFrame.x + elementFrame.width > this.bounds.x + this.bounds.width)
                    {
                        elementFrame.x = this.bounds.x;

                        elementFrame.y += interElementSpacing.y + elementFrame.height;
                        headerFrame.y += interElementSpacing.y + elementFrame.height;
                        isendLine = true;
                        
                    }
                }

                // A partly filled last row still needs its height added. After a wrap that height
                // and one gap are already added, so only groupVertInterSpacing minus that gap is
                // added.
                if (!isendLine)
                {
                    headerFrame.y += elementFrame.height + groupVertInterSpacing;
                    elementFrame.y += elementFrame.height + groupVertInterSpacing;
                }
                else
                {
                    headerFrame.y += groupVertInterSpacing - interElementSpacing.y;
                    elementFrame.y += groupVertInterSpacing - interElementSpacing.y;
                }
            }
        }

        // A bar is dropped when content fits on its axis. Content that overflows one axis but fits
        // the other, after that first bar's space, drops the other bar.
        if (this.bounds.width <= scrollViewRect.width)
        {
            // stop horizontal scrollbars from showing up if it is not needed
            this.horizontalScrollBarSize.y = 0;
        }
        else if (this.bounds.height < scrollViewRect.height - this.horizontalScrollBarSize.y)
        {
            this.verticalScrollBarSize.x = 0;
        }

        if (this.bounds.height <= scrollViewRect.height)
        {
            // stop verticle scrollbars from showing up if it is not needed
            this.verticalScrollBarSize.x = 0;
        }
        else if (this.bounds.width < scrollViewRect.width - this.verticalScrollBarSize.x)
        {
            this.horizontalScrollBarSize.y = 0;
        }

        // Content narrower than the view: the view is narrowed to the content plus one pixel and
        // the vertical bar, and it is centered in frame with the title. The title is then measured
        // again, since its height can change with the new width.
        if (this.bounds.width < (this.scrollViewRect.width - this.verticalScrollBarSize.x))
        {
            this.horizontalScrollBarSize.y = 0;

            float width = this.bounds.width + 1 + verticalScrollBarSize.x;
            float offsetX = Mathf.Floor(this.frame.x + this.frame.width / 2.0f - width / 2.0f);
            this.titleRect.x = offsetX;
            this.scrollViewRect.x = offsetX;
            this.scrollViewRect.width = width;
            this.titleRect.width = width;
            AdjustTitleRect();

            if (titleRect.height > 0.0f)
            {
                this.scrollViewRect.y = titleRect.y + titleRect.height + SVGUIGroupContainerView.contentSpacing;
            }
            else
            {
                this.scrollViewRect.y = titleRect.y;
            }
            this.scrollViewRect.height = frame.y + frame.height - scrollViewRect.y;

        }

        // Content shorter than the view: the title and a view just tall enough for the content are
        // centered vertically in frame as one block.
        if (this.bounds.height < this.scrollViewRect.height - this.horizontalScrollBarSize.y)
        {
            float height = this.bounds.height + 1 + horizontalScrollBarSize.y;
            float offsetY = height + SVGUIGroupContainerView.contentSpacing + titleRect.height;

            // E.g. frame y 0 and height 500, content 200 tall, no horizontal bar, title 40: block
            // = 201 + 15 + 40 = 256 and the title top is floor(250 - 128) = 122.
            float centerY = Mathf.Floor(this.frame.y + this.frame.height / 2.0f - offsetY / 2.0f);
            this.titleRect.y = centerY;

            if (titleRect.height > 0.0f)
            {
                this.scrollViewRect.y = titleRect.y + titleRect.height + SVGUIGroupContainerView.contentSpacing;
            }
            else
            {
                this.scrollViewRect.y = titleRect.y;
            }

            this.scrollViewRect.height = height;
            
        }

        // Takes the title's x and width and stretches down to the bottom of the scroll view.
        this.controlBounds = this.titleRect;
        this.controlBounds.height = this.scrollViewRect.y + this.scrollViewRect.height - this.controlBounds.y;
    }


    public string Title
    {
        get { return title; }
        set
        {
            this.title = value;
            // Changing the title can change its measured height and the whole layout.
            this.guiNeedsLayout = true;
        }
    }

    public bool WordWrapTitle
    {
        get { return titleStyle.wordWrap; }
        set
        {
            this.titleStyle.wordWrap = value;
            this.guiNeedsLayout = true;
        }
    }
    /// <summary>
    /// Converts an item's content frame to GUI coordinates outside the scroll view: view origin
    /// plus frame minus scroll position. Each edge is clamped to the view area that excludes
    /// showing scroll bars.
    /// </summary>
    public Rect GetVisibleScreenRect(SVGUIElement element)
    {
        Rect elementFrame = element.Frame;
        Rect visibleFrame = new Rect(0, 0, 0, 0);

        // x calculation
        float left = this.scrollViewRect.x + elementFrame.x - this.scrollPosition.x;
        float right = this.scrollViewRect.x + elementFrame.x + elementFrame.width - scrollPosition.x;

        if (left < this.scrollViewRect.x)
        {
            left = this.scrollViewRect.x;
        }
        else if (left > 
            this.scrollViewRect.x + this.scrollViewRect.width - this.verticalScrollBarSize.x)
        {
            left = this.scrollViewRect.x + this.scrollViewRect.width - this.verticalScrollBarSize.x;
        }

        if (right > 
            this.scrollViewRect.x + this.scrollViewRect.width - this.verticalScrollBarSize.x)
        {
            right = this.scrollViewRect.x + this.scrollViewRect.width - this.verticalScrollBarSize.x;
        }
        else if (right < this.scrollViewRect.x)
        {
            right = this.scrollViewRect.x;
        }

        // An item fully left or right of the view clamps both edges to the same border, giving
        // width 0.
        visibleFrame.width = right - left;
        visibleFrame.x = left;

        // y calculation
        float top = this.scrollViewRect.y + elementFrame.y - scrollPosition.y;
        float bottom = this.scrollViewRect.y + elementFrame.y + elementFrame.height - scrollPosition.y;

        if (top < this.scrollViewRect.y)
        {
            top = this.scrollViewRect.y;
        }
        else if (top > 
            this.scrollViewRect.y + this.scrollViewRect.height - this.horizontalScrollBarSize.y)
        {
            top = this.scrollViewRect.y + this.scrollViewRect.height - this.horizontalScrollBarSize.y;
        }

        if (bottom > this.scrollViewRect.y + this.scrollViewRect.height - this.horizontalScrollBarSize.y)
        {
            bottom = this.scrollViewRect.y + this.scrollViewRect.height - this.horizontalScrollBarSize.y;
        }
        else if (bottom < this.scrollViewRect.y)
        {
            bottom = this.scrollViewRect.y;
        }

        visibleFrame.height = bottom - top;
        visibleFrame.y = top;

        return visibleFrame;
    }

    /// <summary>
    ///  Used to get the visible portion of an element
    /// </summary>
    /// <param name="element"> Element to be got </param>
    /// <returns> The rectangle of the visible portion of the element </returns>
    public Rect GetVisibleRect(SVGUIElement element)
    {
        // Same clamping as GetVisibleScreenRect, but the result is relative to the scroll view's
        // top-left corner instead of outside coordinates.
        Rect elementFrame = element.Frame;
        Rect visibleFrame = new Rect(0, 0, 0, 0);

        // x calculation
        float left = elementFrame.x - this.scrollPosition.x;
        float right = elementFrame.x + elementFrame.width - this.scrollPosition.x;

        if (left < 0)
        {
            left = 0;
        }
        else if (left > this.scrollViewRect.width - this.verticalScrollBarSize.x)
        {
            left = this.scrollViewRect.width - this.verticalScrollBarSize.x;
        }

        if (right > this.scrollViewRect.width - this.verticalScrollBarSize.x)
        {
            right = this.scrollViewRect.width - this.verticalScrollBarSize.x;
        }
        else if (right < 0)
        {
            right = 0;
        }

        visibleFrame.width = right - left;
        visibleFrame.x = left;

        // y calculation
        float top = elementFrame.y - this.scrollPosition.y;
        float bottom = elementFrame.y + elementFrame.height - this.scrollPosition.y;

        if (top < 0)
        {
            top = 0;
        }
        else if (top > this.scrollViewRect.height - this.horizontalScrollBarSize.y)
        {
            top = this.scrollViewRect.height - this.horizontalScrollBarSize.y;
        }

        if (bottom > this.scrollViewRect.height - this.horizontalScrollBarSize.y)
        {
            bottom = this.scrollViewRect.height - this.horizontalScrollBarSize.y;
        }
        else if (bottom < 0)
        {
            bottom = 0;
        }

        visibleFrame.height = bottom - top;
        visibleFrame.y = top;

        return visibleFrame;
    }


    /// <summary>
    /// Layout uses this to choose between rounding the column count up and forcing all columns into
    /// the frame width.
    /// </summary>
    public bool AllowHorizontalScrolling
    {
        get { return this.allowHorizontalScrolling; }
        set
        {
            this.allowHorizontalScrolling = value;
            this.guiNeedsLayout = true;
        }
    }

    /// <summary>
    /// Sets titleRect.height from the measured text plus top and bottom padding, at titleRect's
    /// current width. An empty title leaves the height unchanged.
    /// </summary>
    protected void AdjustTitleRect()
    {
        if (this.title != "")
        {
            Vector2 size = new Vector2(0, 0);

            // The original font is restored before measuring, so each measurement starts from the
            // same font.
            this.titleStyle.font = this.originalTitleFont.Resource;

            float width = titleRect.width - titleStyle.padding.left - titleStyle.padding.right;
            if (this.titleStyle.wordWrap)
            {
                int usedFontSize = 0;

                size = Calc.CalcSize(
                    title,
                    titleStyle,
                    width,
                    out usedFontSize);
            }
            else
            {
                // Without word wrap, the text is fitted into the frame height less padding at base
                // size 22.
                float height = frame.height - titleStyle.padding.top - titleStyle.padding.bottom;

                int usedFontSize = 0;

                size = Calc.CalcSize(titleStyle,
                    title,
                    new Vector2(width, height),
                    originalTitleFontSize,
                    out usedFontSize);
            }
            this.titleRect.height = size.y + titleStyle.padding.top + titleStyle.padding.bottom;
        }
    }

    /// <summary>
    /// Asks every item in every group for its size at sizeToFit and keeps the largest width and
    /// largest height separately. Both can come from different items; with no items the result is
    /// (0, 0).
    /// </summary>
    protected Vector2 GetOptimalElementSizeThatFits(Vector2 sizeToFit)
    {
        Vector2 size = new Vector2(0, 0);
        foreach (SVGUIElementGroup group in this.containedGroups)
        {
            SVGUIElement[] sGroup = group.GetAllItems();

            for (int i = 0; i < sGroup.Length; i++)
            {
                SVGUIElement element = sGroup[i];

                Vector2 calcedSize = element.GetSizeThatFits(sizeToFit);

                if (calcedSize.x > size.x)
                {
                    size.x = calcedSize.x;
                }

                if (calcedSize.y > size.y)
                {
                    size.y = calcedSize.y;
                }
            }
        }

        return size;
    }

    #endregion

    /// <summary>
    /// Counts only items added with AddElement(s), not the items inside groups.
    /// </summary>
    public int ElementCount
    {
        get { return this.containedElements.Count; }
        private set { }
    }
}
