/*
 * Draws a table of string cells with Unity's immediate-mode GUI. CellGridView keeps the text in a
 * column-major table. Its nested AdvancedColumn objects own the GUI styles, measure text and draw
 * headers and cells, and AdvancedRow objects hold each row's height. Callers build the grid with
 * AddColumn and AddRow, change cells through a Row's SetCellValue, and restyle columns through
 * Column properties; these changes reach the grid through column and row events or a needsLayout
 * flag. Render runs Layout first when that flag is set: Layout sizes columns from percentages,
 * measures headers and rows, and adds a vertical scrollbar when the rows overflow the frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CellGridView
{
    /// <summary>
    /// Columns are only appended, so a column's position here matches its Index and the position of
    /// its list in cellTable.
    /// </summary>
    protected List<AdvancedColumn> columns = new List<AdvancedColumn>();
    protected List<AdvancedRow> rows = new List<AdvancedRow>();
    /// <summary>
    /// Area requested by the caller; layout results go into bounds, which can end up narrower or
    /// shorter than this.
    /// </summary>
    protected Rect frame = new Rect(0, 0, 0, 0);
    protected bool needsLayout = true;
    /// <summary>
    /// Vertical scroll offset in pixels, subtracted from every cell's y when drawing.
    /// </summary>
    protected float scrollPos = 0;
    /// <summary>
    /// A width of zero means no scrollbar; Render uses the width as that flag.
    /// </summary>
    protected Rect verticalScrollBarRect = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Sum of all row heights, i.e. the full content height below the header strip.
    /// </summary>
    protected float extent = 0f;
    /// <summary>
    /// Frame after layout: narrowed by the scrollbar width, or shortened to fit the rows when they
    /// don't overflow.
    /// </summary>
    protected Rect bounds = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Bounds minus the header strip; Render uses it as the clipping group for the cells.
    /// </summary>
    protected Rect cellsRect = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Kept equal to columns × rows by AddColumn and AddRow; RenderCells uses it as its loop count.
    /// </summary>
    protected int cellCount = 0;
    protected float headerHeight = 0;

    /// <summary>
    /// Indexed as cellTable[column][row].
    /// </summary>
    protected List<List<string>> cellTable = new List<List<string>>();

    /// <summary>
    /// A font-size change from a column only flags the grid; its row heights are remeasured on the
    /// next Layout.
    /// </summary>
    protected void OnColumnCellFontSizeChange(int columnIndex)
    {
        needsLayout = true;
    }

    /// <summary>
    /// A wrap change rebuilds the column's cell style, so all row heights must be remeasured by
    /// Layout.
    /// </summary>
    protected void OnColumnCellWordWrapChange(int columnIndex)
    {
        needsLayout = true;
    }

    /// <summary>
    /// Handler for AdvancedRow.SetCellValue. The row only ever grows here, never shrinks; extent
    /// and the scrollbar are recalculated only when Layout next runs.
    /// </summary>
    protected void OnCellValueChange(int columnIndex, int rowIndex, string newValue)
    {
        cellTable[columnIndex][rowIndex] = newValue;
        Vector2 cellRect = columns[columnIndex].CalcCellSize(newValue);
        if (cellRect.y > rows[rowIndex].Height)
        {
            rows[rowIndex].Height = cellRect.y;
        }
    }

    /// <summary>
    /// The new column gets Index = current count and one default value per existing row. Example:
    /// with 3 rows, adding a second column adds 3 to cellCount (3 → 6). It is returned as the
    /// public Column type.
    /// </summary>
    public Column AddColumn(string columnName, string defaultCellValue)
    {
        AdvancedColumn newColumn = new AdvancedColumn(columnName, columns.Count, this);
        newColumn.ColumnCellFontSizeChangeHandler += new AdvancedColumn.ColumnCellFontSizeChangeDelegate(OnColumnCellFontSizeChange);
        newColumn.ColumnCellWordWrapChangeHandler += new AdvancedColumn.ColumnCellWordWrapChangeDelegate(OnColumnCellWordWrapChange);
        columns.Add(newColumn);
        int rowCount = rows.Count;
        List<string> column = new List<string>();
        for (int i = 0; i < rowCount; i++)
        {
            column.Add(defaultCellValue);
        }
        cellCount += rowCount;
        cellTable.Add(column);
        needsLayout = true;
        return newColumn;
    }

    /// <summary>
    /// Appends the default value to every column's list and sets the row height to the tallest
    /// measured default. A column that has not yet built its cell style measures as zero, so before
    /// the first Layout this height can be 0 until Layout remeasures.
    /// </summary>
    public Row AddRow(string defaultValue)
    {
        Vector2 cellRect = new Vector2(0f, 0f);
        float cellHeight = 0f;
        for (int i = 0; i < cellTable.Count; i++)
        {
            cellTable[i].Add(defaultValue);
            cellRect = columns[i].CalcCellSize(defaultValue);
            if (cellRect.y > cellHeight)
            {
                cellHeight = cellRect.y;
            }
        }
        cellCount += cellTable.Count;

        AdvancedRow newRow = new AdvancedRow(this, rows.Count);
        newRow.CellValueChangeHandler += new AdvancedRow.CellValueChangeDelegate(OnCellValueChange);
        newRow.Height = cellHeight;
        rows.Add(newRow);
        needsLayout = true;
        return newRow;
    }

    /// <summary>
    /// When true, Render hides the pointer from the grid's controls for this pass.
    /// </summary>
    public bool IgnoreMouseInput { get; set; }

    public void Render()
    {
        if (needsLayout)
        {
            Layout();
            needsLayout = false;
        }
        
        // The real position is saved so it can be restored at the end. Moving the pointer just
        // past the frame's bottom-right corner keeps the scrollbar and headers from reacting to
        // hover or clicks.
        Vector2 realMousePos = UnityEngine.Event.current.mousePosition;
        if (IgnoreMouseInput)
        {
            UnityEngine.Event.current.mousePosition = new Vector2(frame.xMax + 1f, frame.yMax + 1f);
        }
        
        // The visible height is passed as the thumb size and extent as the bottom value, so
        // scrolling stops when the last row reaches the bottom.
        if (verticalScrollBarRect.width > 0)
        {
            scrollPos = UnityEngine.GUI.VerticalScrollbar(verticalScrollBarRect, scrollPos, verticalScrollBarRect.height, 0f, extent);
        }
        else
        {
            // Without a scrollbar the offset is reset, so cells are not left shifted after the
            // content shrinks to fit.
            scrollPos = 0;
        }

        // Headers are drawn outside the group, at the absolute Origin each column received in
        // Layout.
        for (int i = 0; i < columns.Count; i++)
        {
            columns[i].RenderHeader();
        }
        
        // The group clips cells to cellsRect and makes its top-left (0,0), so RenderCells works in
        // local coordinates.
        UnityEngine.GUI.BeginGroup(cellsRect);

        if (IgnoreMouseInput)
        {
            // Mouse coordinates are local inside the group, so the hiding point is recomputed
            // relative to cellsRect.
            UnityEngine.Event.current.mousePosition = new Vector2(cellsRect.width + 1f, cellsRect.height + 1f);
        }

        RenderCells();

        UnityEngine.GUI.EndGroup();
        
        if (IgnoreMouseInput)
        {
            UnityEngine.Event.current.mousePosition = realMousePos;
        }
    }
    
    /// <summary>
    /// Example: frame width 600, column A with PercentWidth 0.5, and B and C without. This leaves
    /// 0.5 to share, so B and C get 150 each and A gets 300, at x offsets 0, 300 and 450. If the
    /// rows then overflow and the scrollbar is 15 wide, the same split over 585 gives 292.5, 146.25
    /// and 146.25.
    /// </summary>
    protected void Layout()
    {
        Vector2 origin = new Vector2(frame.x, frame.y);
        // Fraction left for columns without a custom width; clamped at 0, so if custom widths
        // exceed 100% the other columns get zero width.
        float availablePercentage = 1f;
        int columnsWithDefaultWidths = 0;
        bounds = frame;
        verticalScrollBarRect = frame;
        verticalScrollBarRect.width = 0f;

        extent = 0f;
        headerHeight = 0f;
        for (int i = 0; i < columns.Count; i++)
        {
            if (columns[i].CustomPercentWidth)
            {
                availablePercentage -= columns[i].PercentWidth;
                if (availablePercentage < 0f)
                {
                    availablePercentage = 0f;
                }
            }
            else
            {
                columnsWithDefaultWidths++;
            }
        }

        // Order matters: the Width setter marks the column dirty, and the HeaderHeight read then
        // re-lays out the column. That read builds its styles on first use and measures the header
        // at the new width. CalculateRowHeights must come after, because CalcCellSize needs the
        // cell style.
        for (int i = 0; i < columns.Count; i++)
        {
            if (columns[i].CustomPercentWidth)
            {
                columns[i].Width = columns[i].PercentWidth * frame.width;
            }
            else
            {
                // This branch runs only when at least one column lacks a custom width, so the
                // divisor is at least 1.
                columns[i].Width = availablePercentage / columnsWithDefaultWidths * frame.width;
            }
            columns[i].Origin = origin;
            origin.x += columns[i].Width;
            if (columns[i].HeaderHeight > headerHeight)
            {
                headerHeight = columns[i].HeaderHeight;
            }
        }
        CalculateRowHeights();
        
        // The rows overflow the space below the header. Widths are redone for the narrower bounds
        // because wrapped text changes height with width. headerHeight and extent are zeroed
        // first, because they are recomputed and CalculateRowHeights adds into extent.
        if (extent > bounds.height - headerHeight)
        {
            // The scrollbar takes the skin's fixed width along the right edge and runs from under
            // the header to the frame bottom.
            verticalScrollBarRect.width = UnityEngine.GUI.skin.verticalScrollbar.fixedWidth;
            verticalScrollBarRect.x = frame.x + frame.width - verticalScrollBarRect.width;
            verticalScrollBarRect.y += headerHeight;
            verticalScrollBarRect.height -= headerHeight;
            bounds.width -= verticalScrollBarRect.width;
            origin.x = frame.x;
            headerHeight = 0f;
            extent = 0f;
            for(int i = 0; i < columns.Count; i++)
            {
                if(columns[i].CustomPercentWidth)
                {
                    columns[i].Width = (columns[i].PercentWidth) * bounds.width;
                }
                else
                {
                    columns[i].Width = availablePercentage / columnsWithDefaultWidths * bounds.width;
                }
                
                columns[i].Origin = origin;
                origin.x += columns[i].Width;
                if(columns[i].HeaderHeight > headerHeight)
                {
                    headerHeight = columns[i].HeaderHeight;
                }
            }
            
            CalculateRowHeights();
        }
        else
        {
            // No overflow: the grid shrinks to its content. Example: 20-pixel header and rows
            // totalling 100 give a height of 120, whatever the frame height.
            bounds.height = extent + headerHeight;
        }
        
        cellsRect = bounds;
        cellsRect.y += headerHeight;
        cellsRect.height -= headerHeight;
    }

    public int CellCount
    {
        get => cellCount;
        private set { }
    }
    
    /// <summary>
    /// Walks the cells row by row, using cellCount as the total. x resets to 0 after the last
    /// column of each row and y advances by that row's height. Each cell's y is shifted up by
    /// scrollPos, and the group clips what falls outside. The GUI background colour is set per
    /// column and restored at the end.
    /// </summary>
    protected void RenderCells()
    {
        Color bgColor = UnityEngine.GUI.backgroundColor;
        int col = 0;
        int row = 0;
        Rect cellRect = new Rect(0f, 0f, 0f, 0f);
        float y = 0f;
        float x = 0f;
        for (int i = 0; i < cellCount; i++)
        {
            AdvancedColumn column = columns[col];
            AdvancedRow cellRow = rows[row];
            UnityEngine.GUI.backgroundColor = column.CellBackgroundColor;
            cellRect.x = x;
            cellRect.y = y - scrollPos;
            cellRect.width = column.Width;
            cellRect.height = cellRow.Height;
            column.RenderCell(cellRect, cellTable[col][row]);
            col++;
            x += column.Width;
            if (col >= columns.Count)
            {
                y += cellRow.Height;
                x = 0;
                row++;
                col = 0;
            }
        }
        UnityEngine.GUI.backgroundColor = bgColor;
    }
    
    /// <summary>
    /// Each row's height is the tallest cell in that row across all columns. Every height is added
    /// to extent, so callers must zero extent first.
    /// </summary>
    protected void CalculateRowHeights()
    {
        Vector2 rect = new Vector2(0f, 0f);
        for (int i = 0; i < rows.Count; i++)
        {
            float cHeight = 0f;
            for (int j = 0; j < columns.Count; j++)
            {
                rect = columns[j].CalcCellSize(cellTable[j][i]);
                if (rect.y > cHeight)
                {
                    cHeight = rect.y;
                }
                // Pushes the grid-wide header height into every column so all headers draw at one
                // height. This runs once per row, so with no rows each column keeps its own
                // measured height.
                columns[j].HeaderHeight = headerHeight;
            }
            rows[i].Height = cHeight;
            extent += cHeight;
        }
    }
    
    public Rect Frame
    {
        get => frame;
        // Assigning a new frame forces a full Layout on the next Render or Bounds read.
        set
        {
            frame = value;
            needsLayout = true;
        }
    }

    public Rect Bounds
    {
        // Forces layout so callers can read the fitted size before the first Render.
        get
        {
            if (needsLayout)
            {
                Layout();
                needsLayout = false;
            }
            return bounds;
        }
        private set { }
    }

    /// <summary>
    /// Moves the grid without a relayout by keeping every rect's offset from the frame. Example:
    /// frame at (10,10) with cellsRect.y = 40, moved to (50,100), gives cellsRect.y = 100 + 30 =
    /// 130. frame.position is updated last because the formulas read the old frame.
    /// </summary>
    public Vector2 Position
    {
        get => frame.position;
        set
        {
            bounds.x = value.x + (bounds.x - frame.x);
            bounds.y = value.y + (bounds.y - frame.y);
            
            verticalScrollBarRect.x = value.x + (verticalScrollBarRect.x - frame.x);
            verticalScrollBarRect.y = value.y + (verticalScrollBarRect.y - frame.y);
            
            cellsRect.x = value.x + (cellsRect.x - frame.x);
            cellsRect.y = value.y + (cellsRect.y - frame.y);

            for (int i = 0; i < columns.Count; i++)
            {
                Vector2 colPosition = columns[i].Origin;
                colPosition.x = value.x + (colPosition.x - frame.x);
                colPosition.y = value.y + (colPosition.y - frame.y);
                columns[i].Origin = colPosition;
            }
            frame.position = value;
        }
    }
    
    /// <summary>
    /// Pushed only to existing columns. The grid does not keep the provider, so columns added later
    /// start with Calc.DefaultFontProvider.
    /// </summary>
    public FontProvider FontProvider
    {
        set
        {
            needsLayout = true;
            for(int i = 0; i < columns.Count; i++)
            {
                columns[i].FontProvider = value;
            }
        }
    }


    /// <summary>
    /// Caller-facing column settings. The setters here only store values; AdvancedColumn's
    /// overrides also push them into its GUI styles or mark it for relayout.
    /// </summary>
    public abstract class Column
    {
        protected string name = string.Empty;
        protected float percentWidth = 1f;
        protected Color headerBackgroundColor = UnityEngine.Color.clear;
        protected Color cellBackgroundColor = UnityEngine.Color.clear;
        protected Color cellTextColor = UnityEngine.Color.grey;
        protected Color headerTextColor = UnityEngine.Color.grey;
        protected int headerFontSize = 16;
        protected int cellFontSize = 16;
        protected bool wordWrapCells = false;
        protected bool wordWrapHeader = false;
        protected int index;
        protected UnityEngine.TextAnchor headerAlignment = UnityEngine.TextAnchor.MiddleCenter;
        protected UnityEngine.TextAnchor cellAlignment = UnityEngine.TextAnchor.MiddleCenter;

        protected FontProvider fontProvider;
        
        public Column(string _name)
        {
            name = _name;
            fontProvider = Calc.DefaultFontProvider;
        }

        public virtual string Name { get { return name; } set { name = value; } }
        /// <summary>
        /// Clamped to 0..1, e.g. 1.5 becomes 1 and -0.2 becomes 0.
        /// </summary>
        public virtual float PercentWidth
        {
            get { return percentWidth; }
            set
            {
                percentWidth = Mathf.Clamp01(value);
            }
        }

        public virtual UnityEngine.Color HeaderBackgroundColor { get { return headerBackgroundColor; } set { headerBackgroundColor = value; } }
        public virtual UnityEngine.Color CellBackgroundColor { get { return cellBackgroundColor; } set { cellBackgroundColor = value; } }
        public virtual UnityEngine.Color CellTextColor { get { return cellTextColor; } set { cellTextColor = value; } }
        public virtual UnityEngine.Color HeaderTextColor { get { return headerTextColor; } set { headerTextColor = value; } }
        public virtual int CellFontSize { get { return cellFontSize; } set { cellFontSize = value; } }
        public virtual int HeaderFontSize { get { return headerFontSize; } set { headerFontSize = value; } }
        public virtual UnityEngine.TextAnchor HeaderAlignment { get { return headerAlignment; } set { headerAlignment = value; } }
        public virtual UnityEngine.TextAnchor CellAlignment { get { return cellAlignment; } set { cellAlignment = value; } }
        public virtual bool WordWrapHeader { get { return wordWrapHeader; } set { wordWrapHeader = value; } }
        public virtual bool WordWrapCells { get { return wordWrapCells; } set { wordWrapCells = value; } }
        public int Index 
        {
            get => index;
            private set { }
        }

        public virtual FontProvider FontProvider
        {
            get { return fontProvider; }
            set
            {
                // A null provider falls back to Calc.DefaultFontProvider, so GetFont always has a
                // provider to call.
                fontProvider = value != null ? value : Calc.DefaultFontProvider;
            }
        }
    }

    /// <summary>
    /// Caller-facing row handle; the cell text itself lives in the grid's cellTable.
    /// </summary>
    public abstract class Row
    {
        protected int index;
        public abstract void SetCellValue(CellGridView.Column column, string value);
        
        public int Index
        {
            get => index;
            private set { }
        }
    }


    /// <summary>
    /// Owns the header and cell GUI styles for one column, measures text with them, and reports
    /// font and wrap changes to the grid through its events.
    /// </summary>
    protected class AdvancedColumn : Column
    {
        /// <summary>
        /// Both styles stay null until Layout runs; setting one back to null makes the next Layout
        /// rebuild it.
        /// </summary>
        protected TeldeTix.UnityEngine.GUIStyle headerStyle;
        protected TeldeTix.UnityEngine.GUIStyle cellStyle;
        protected Vector2 columnOrigin = new Vector2(0f , 0f);
        protected float columnWidth;
        /// <summary>
        /// The column's own dirty flag, separate from the grid's; it covers only the styles and
        /// header height.
        /// </summary>
        protected bool needsLayout = true;
        protected float headerHeight = 0f;
        /// <summary>
        /// Becomes true the first time PercentWidth is assigned, even with 1, and is never reset.
        /// </summary>
        protected bool customPercentWidth = false;
        protected CellGridView owner;

        public AdvancedColumn(string columnName, int columnIndex, CellGridView columnOwner) : base(columnName)
        {
            index = columnIndex;
            owner = columnOwner;
        }
        
        /// <summary>
        /// The text field's return value is discarded, so the header always shows name.
        /// </summary>
        public void RenderHeader()
        {
            if (needsLayout)
            {
                Layout();
                needsLayout = false;
            }

            var bgColor = UnityEngine.GUI.backgroundColor;
            Rect headerRect = new Rect(columnOrigin.x, columnOrigin.y, columnWidth, headerHeight);
            UnityEngine.GUI.backgroundColor = headerBackgroundColor;
            
            if (!headerStyle.wordWrap)
            {
                UnityEngine.GUI.TextField(headerRect, name, headerStyle.Internal);   
            }
            else
            {
                UnityEngine.GUI.TextArea(headerRect, name, headerStyle.Internal);
            }
            UnityEngine.GUI.backgroundColor = bgColor;
        }
        
        /// <summary>
        /// Each style is copied from the skin's textArea when wrapping or its textField otherwise.
        /// Every state gets the same white texture and text colour, so hover, focus and press look
        /// like normal. Text overflows instead of clipping.
        /// </summary>
        protected void Layout()
        {
            if (headerStyle == null)
            {
                headerStyle = new TeldeTix.UnityEngine.GUIStyle(wordWrapHeader ? UnityEngine.GUI.skin.textArea : UnityEngine.GUI.skin.textField);
                headerStyle.font = fontProvider.GetFont(headerFontSize);
                
                headerStyle.normal.textColor = headerTextColor;
                headerStyle.clipping = UnityEngine.TextClipping.Overflow;
                headerStyle.normal.background = TeldeTix.Resources.Load<UnityEngine.Texture2D>("gui/white");
                headerStyle.alignment = headerAlignment;
                headerStyle.focused.background = headerStyle.normal.background;
                headerStyle.active.background = headerStyle.normal.background;
                headerStyle.onActive.background = headerStyle.normal.background;
                headerStyle.onFocused.background = headerStyle.normal.background;
                headerStyle.onHover.background = headerStyle.normal.background;
                headerStyle.hover.background = headerStyle.normal.background;
                
                SetTextColor(headerStyle, headerTextColor);
                headerStyle.wordWrap = wordWrapHeader;
            }
            
            if (cellStyle == null)
            {
                cellStyle = new TeldeTix.UnityEngine.GUIStyle(wordWrapCells ? UnityEngine.GUI.skin.textArea : UnityEngine.GUI.skin.textField);
                cellStyle.font = fontProvider.GetFont(cellFontSize);
                
                cellStyle.normal.textColor = cellTextColor;
                cellStyle.clipping = UnityEngine.TextClipping.Overflow;
                cellStyle.normal.background = TeldeTix.Resources.Load<UnityEngine.Texture2D>("gui/white");
                cellStyle.alignment = cellAlignment;
                cellStyle.focused.background = cellStyle.normal.background;
                cellStyle.active.background = cellStyle.normal.background;
                cellStyle.onActive.background = cellStyle.normal.background;
                cellStyle.onFocused.background = cellStyle.normal.background;
                cellStyle.onHover.background = cellStyle.normal.background;
                cellStyle.hover.background = cellStyle.normal.background;

                SetTextColor(cellStyle, cellTextColor);
                cellStyle.wordWrap = wordWrapCells;
            }

            LayoutHeader();
        }

        /// <summary>
        /// With wrapping, the height is measured at the current column width; otherwise it is the
        /// natural single-line height.
        /// </summary>
        protected void LayoutHeader()
        {
            if (headerStyle.wordWrap)
            {
                headerHeight = headerStyle.CalcHeight(new UnityEngine.GUIContent(name), columnWidth);
            }
            else
            {
                headerHeight = headerStyle.CalcSize(new UnityEngine.GUIContent(name)).y;
            }
        }

        /// <summary>
        /// Copies one text colour into every state, so text never changes colour on hover or focus.
        /// </summary>
        protected static void SetTextColor(TeldeTix.UnityEngine.GUIStyle style, Color textColor)
        {
            style.normal.textColor = textColor;
            style.hover.textColor = style.normal.textColor;
            style.onHover.textColor = style.normal.textColor;
            style.onFocused.textColor = style.normal.textColor;
            style.onActive.textColor = style.normal.textColor;
            style.active.textColor = style.normal.textColor;
            style.focused.textColor = style.normal.textColor;
        }

        public CellGridView Owner
        {
            get => owner;
            private set { }
        }
        
        public Vector2 Origin
        {
            get
            {
                return columnOrigin;
            }
            set
            {
                columnOrigin = value;
            }
        }

        /// <summary>
        /// Setting a width marks the column dirty, because a wrapped header's height depends on it.
        /// </summary>
        public float Width
        {
            get
            {
                return columnWidth;
            }
            set
            {
                columnWidth = value;
                needsLayout = true;
            }
        }
        
        /// <summary>
        /// A new name changes the header text and so its measured height.
        /// </summary>
        public override string Name
        {
            set
            {
                base.Name = value;
                needsLayout = true;
            }
            get { return base.Name; }
        }

        /// <summary>
        /// Any assignment switches the column to a custom width in the grid's Layout.
        /// </summary>
        public override float PercentWidth
        {
            set
            {
                base.PercentWidth = value;
                customPercentWidth = true;
            }
            get { return base.PercentWidth; }
        }

        /// <summary>
        /// Only the colour changes, so no remeasure is needed.
        /// </summary>
        public override UnityEngine.Color CellTextColor
        {
            get { return base.CellTextColor; }
            set
            {
                base.CellTextColor = value;
                if(cellStyle != null)
                {
                    SetTextColor(cellStyle, cellTextColor);
                }
            }
        }

        public override UnityEngine.Color HeaderTextColor
        {
            get { return base.HeaderTextColor; }
            set
            {
                base.HeaderTextColor = value;
                if(headerStyle != null)
                {
                    SetTextColor(headerStyle, headerTextColor);
                }
            }
        }

        /// <summary>
        /// Acts only when the size actually changes. It refetches the font, tells the grid to
        /// remeasure rows, and marks this column dirty.
        /// </summary>
        public override int CellFontSize
        {
            get { return base.CellFontSize; }
            set
            {
                int oldCellFontSize = cellFontSize; 
                base.CellFontSize = value;
                if(oldCellFontSize != cellFontSize)
                {
                    if(cellStyle != null)
                    {
                        cellStyle.font = fontProvider.GetFont(cellFontSize);
                    }

                    if (ColumnCellFontSizeChangeHandler != null)
                    {
                        ColumnCellFontSizeChangeHandler(index);
                    }
                    
                    needsLayout = true;
                }
            }
        }
        
        /// <summary>
        /// Marks only this column dirty; the header is remeasured on its next RenderHeader or
        /// HeaderHeight read.
        /// </summary>
        public override int HeaderFontSize
        {
            get { return base.HeaderFontSize; }
            set
            {
                base.HeaderFontSize = value;
                if(headerStyle != null)
                {
                    headerStyle.font = fontProvider.GetFont(headerFontSize);
                }
                needsLayout = true;
            }
        }

        /// <summary>
        /// Refetches both fonts and reuses the font-size event so the grid remeasures rows for the
        /// new fonts.
        /// </summary>
        public override FontProvider FontProvider
        {
            get { return base.FontProvider; }
            set
            {
                base.FontProvider = value;
                if(headerStyle != null)
                {
                    headerStyle.font = fontProvider.GetFont(headerFontSize);
                }
                if(cellStyle != null)
                {
                    cellStyle.font = fontProvider.GetFont(cellFontSize);
                }

                if (ColumnCellFontSizeChangeHandler != null)
                {
                    ColumnCellFontSizeChangeHandler(index);
                }
                needsLayout = true;
            }
        }

        public override UnityEngine.TextAnchor HeaderAlignment
        {
            get { return base.HeaderAlignment; }
            set
            {
                base.HeaderAlignment = value;
                if(headerStyle != null)
                {
                    headerStyle.alignment = headerAlignment;
                }
            }
        }

        public override UnityEngine.TextAnchor CellAlignment
        {
            get { return base.CellAlignment; }
            set
            {
                base.CellAlignment = value;
                if(cellStyle != null)
                {
                    cellStyle.alignment = cellAlignment;
                }
            }
        }

        /// <summary>
        /// Dropping the style makes Layout rebuild it from the other skin base style.
        /// </summary>
        public override bool WordWrapHeader
        {
            get { return base.WordWrapHeader; }
            set
            {
                var oldWordWrapHeader = wordWrapHeader;
                base.WordWrapHeader = value;
                if(wordWrapHeader != oldWordWrapHeader)
                {
                    needsLayout = true;
                    headerStyle = null;
                }
            }
        }
        
        /// <summary>
        /// Until Layout rebuilds the cell style, CalcCellSize returns zero and RenderCell draws
        /// nothing, so the grid is told to relayout.
        /// </summary>
        public override bool WordWrapCells
        {
            get { return base.WordWrapCells; }
            set
            {
                var oldWordWrapCells = wordWrapCells;
                base.WordWrapCells = value;
                if(wordWrapCells != oldWordWrapCells)
                {
                    needsLayout = true;
                    cellStyle = null;

                    if (ColumnCellWordWrapChangeHandler != null)
                    {
                        ColumnCellWordWrapChangeHandler(index);
                    }
                }
            }
        }

        public bool CustomPercentWidth
        {
            get => customPercentWidth;
            private set { }
        }
        
        /// <summary>
        /// The getter lays out first if needed. The grid uses the setter to impose a shared height,
        /// which lasts until this column next lays out.
        /// </summary>
        public float HeaderHeight
        {
            get
            {
                if (needsLayout)
                {
                    Layout();
                    needsLayout = false;
                }
                return headerHeight; 
            }
            set { headerHeight = value; }
        }
        
        /// <summary>
        /// A wrapped cell takes the column width and a height for that width; an unwrapped cell
        /// uses its natural size. Without a cell style the size is (0,0).
        /// </summary>
        public Vector2 CalcCellSize(string cellValue)
        {
            Vector2 cellRect = new Vector2(0f, 0f);
            if (cellStyle != null)
            {
                if (cellStyle.wordWrap)
                {
                    cellRect.x = columnWidth;
                    cellRect.y = cellStyle.CalcHeight(new UnityEngine.GUIContent(cellValue), cellRect.x);
                }
                else
                {
                    cellRect = cellStyle.CalcSize(new UnityEngine.GUIContent(cellValue));
                }
            }
            return cellRect;
        }

        /// <summary>
        /// The edited text is discarded, so cells change only through SetCellValue.
        /// </summary>
        public void RenderCell(Rect inRect, string cellValue)
        {
            if (cellStyle != null)
            {
                if (!cellStyle.wordWrap)
                {
                    UnityEngine.GUI.TextField(inRect, cellValue, cellStyle.Internal);
                }
                else
                {
                    UnityEngine.GUI.TextArea(inRect, cellValue, cellStyle.Internal);
                }
            }
        }

        public event ColumnCellFontSizeChangeDelegate ColumnCellFontSizeChangeHandler;
        public event ColumnCellWordWrapChangeDelegate ColumnCellWordWrapChangeHandler;
        
        public delegate void ColumnCellFontSizeChangeDelegate(int columnIndex);
        public delegate void ColumnCellWordWrapChangeDelegate(int columnIndex);
    }
    
    /// <summary>
    /// Holds one row's height and forwards cell edits to its grid through CellValueChangeHandler.
    /// </summary>
    protected class AdvancedRow : Row
    {
        protected float height;
        protected CellGridView owner;

        public AdvancedRow(CellGridView rowOwner, int rowIndex)
        {
            index = rowIndex;
            owner = rowOwner;
        }
        
        /// <summary>
        /// Only forwards the edit; the grid stores the value and adjusts the height. A column from
        /// another grid, or of another type, is silently ignored.
        /// </summary>
        public override void SetCellValue(CellGridView.Column column, string value)
        {
            if (CheckColumn(column))
            {
                if (CellValueChangeHandler != null)
                {
                    CellValueChangeHandler(column.Index, index, value);
                }
            }
        }
        
        /// <summary>
        /// Set by the grid in AddRow, OnCellValueChange and CalculateRowHeights.
        /// </summary>
        public float Height
        {
            get { return height; }
            set { height = value; }
        }

        public event CellValueChangeDelegate CellValueChangeHandler;

        /// <summary>
        /// A column passes only if it is an AdvancedColumn owned by the same grid as this row.
        /// </summary>
        protected virtual bool CheckColumn(CellGridView.Column column)
        {
            return column is AdvancedColumn && (column as AdvancedColumn).Owner == owner;
        }
        
        public delegate void CellValueChangeDelegate(int columnIndex, int rowIndex, string newValue);
    }
}
