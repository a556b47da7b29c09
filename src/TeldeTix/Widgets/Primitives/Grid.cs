/*
 * Lays out and draws a set of IMGUI elements, either in one row or in a fixed number of columns,
 * optionally inside a scroll view. Elements are stored in a list of items, each with a visibility
 * flag. A dictionary maps caller-supplied keys to list indices, while elements added with a
 * default key carry their list position as an Index key instead. Content, visibility and sizing
 * setters set needsLayout. Layout then measures the visible elements through GetSizeThatFits,
 * picks one shared cell size and font size, and writes each element's Frame relative to the scroll
 * view rect. Render runs any pending layout and draws the visible elements between
 * GUI.BeginScrollView and GUI.EndScrollView, and Bounds and GetElementFrameByIndex also run a
 * pending layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TeldeTix.Widgets.Primitives
{

/// <summary>
/// Wraps an int so that a list position can serve as an element key with its own type, distinct
/// from plain int keys. The implicit conversions let it be compared and indexed like an int.
/// </summary>
public struct Index
{
    public int value;
    
    public static implicit operator Index(int value)
    {
        return new Index
        {
            value = value
        };
    }
    
    public static implicit operator int(Index index)
    {
        return index.value;
    }
    
    public override string ToString()
    {
        return value.ToString();
    }
    
    /// <summary>
    /// Two Index values are equal when their wrapped ints are equal. Any other object is compared
    /// through int.Equals on the wrapped value.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj is Index other)
            return value == other.value;
        
        return value.Equals(obj);
    }
    
    public override int GetHashCode()
    {
        return value.GetHashCode();
    }
}

/// <summary>
/// Frames written to elements are relative to the scroll view content, and each element also
/// receives the scroll view's screen position as its ScreenSpaceOrigin. The order of items is the
/// layout order, left to right and then top to bottom.
/// </summary>
public class Grid
{
    /// <summary>
    /// Hidden items stay in the list and keep their index, so index-based calls reach them while
    /// layout and Render skip them.
    /// </summary>
    private List<Item> items = new List<Item>();
    /// <summary>
    /// Holds only keys passed to AddElement; elements added without a key or with a default key
    /// have no entry. Keys are boxed, so lookups rely on the key type's Equals and GetHashCode.
    /// </summary>
    private Dictionary<object, int> elementIndexByKeyDictionary = new Dictionary<object, int>();

    /// <summary>
    /// Kept in step with the visible flags by every add, remove and show call, and used as the
    /// element count in spacing and row arithmetic.
    /// </summary>
    private int numVisibleItems = 0;
    
    private Rect frame;
    private TextAnchor anchor;
    private Vector2 anchorOrigin = Vector2.zero;
    /// <summary>
    /// Starts true so that the first Render, Bounds or GetElementFrameByIndex call performs a
    /// layout.
    /// </summary>
    private bool needsLayout = true;

    private int minSpacingPixels = 1;
    /// <summary>
    /// The grid's actual on-screen rect after layout, which may be smaller than frame; it is
    /// positioned through anchor and anchorOrigin.
    /// </summary>
    private Rect scrollViewRect;
    /// <summary>
    /// Full size of the laid-out content; its position stays at zero because Layout resets it to
    /// default and only sets its size.
    /// </summary>
    private Rect scrollViewContentBounds;
    /// <summary>
    /// Set when only the position of the scroll view rect moves (anchor changes), so Render can
    /// push new ScreenSpaceOrigin values without a full layout.
    /// </summary>
    private bool scrollViewRectChanged;
    private bool allowScrolling = true;
    private Vector2 scrollPosition = Vector2.zero;
    /// <summary>
    /// Both scrollbar styles are taken from GUI.skin in Render, because the skin is read during a
    /// GUI pass; until then they are null.
    /// </summary>
    private GUIStyle horizontalScrollbarStyle;
    private GUIStyle verticalScrollbarStyle;
    private float preferredSpacingPercent = 0f;
    private int columnFixedCount = 0;
    private bool hasScrollbar = false;
    private bool forceEqualElementWidths = true;
    /// <summary>
    /// Optional font size bounds passed to every GetSizeThatFits call during measurement.
    /// </summary>
    private int? fontMinSize;
    private int? fontMaxSize;
    private bool elementForceExpandWidth;

    public Grid()
    {
        AcceptsUserInput = true;
    }

    /// <summary>
    /// Zero selects single-row layout; a positive value fixes the number of columns and lets rows
    /// grow.
    /// </summary>
    public int ColumnFixedCount
    {
        get => columnFixedCount;
        set
        {
            if (columnFixedCount == value)
                return;
            
            columnFixedCount = value;
            needsLayout = true;
        }
    }
    
    public int? FontMaxSize
    {
        get => fontMaxSize;
        set
        {
            if (fontMaxSize == value)
                return;
            
            fontMaxSize = value;
            needsLayout = true;
        }
    }
    
    public int? FontMinSize
    {
        get => fontMinSize;
        set
        {
            if (fontMinSize == value)
                return;
            
            fontMinSize = value;
            needsLayout = true;
        }
    }
    
    public bool AcceptsUserInput { get; set; }

    /// <summary>
    /// hasScrollbar is cleared here because the next layout decides afresh whether a scrollbar is
    /// needed.
    /// </summary>
    public bool AllowScrolling
    {
        get => allowScrolling;
        set
        {
            if (allowScrolling == value)
                return;
            
            allowScrolling = value;
            hasScrollbar = false;
            
            needsLayout = true;
        }
    }
    
    /// <summary>
    /// Clears both the list and the key map together, so no key is left pointing at a removed
    /// index.
    /// </summary>
    public void RemoveAllElements()
    {
        items.Clear();
        elementIndexByKeyDictionary.Clear();
        
        numVisibleItems = 0;
        
        needsLayout = true;
    }
    
    /// <summary>
    /// Index-keyed elements after the removed one keep their old Key values; only dictionary-held
    /// indices are shifted.
    /// </summary>
    public void RemoveElementByIndex(Index elementIndex)
    {
        if (elementIndex < 0 || elementIndex >= items.Count)
            throw new ArgumentException("index " + elementIndex + " out of range");
        
        // The visible count is adjusted before removal, while the item's flag can still be read.
        if (items[elementIndex].visible)
            numVisibleItems--;
        
        items.RemoveAt(elementIndex);
        
        // The key mapped to the removed index is dropped. Indices stored for items after it are
        // shifted down by one.
        foreach (var key in new List<object>(elementIndexByKeyDictionary.Keys))
        {
            if (elementIndexByKeyDictionary[key] == elementIndex)
            {
                elementIndexByKeyDictionary.Remove(key);
            }
            else if (elementIndexByKeyDictionary[key] > elementIndex)
                elementIndexByKeyDictionary[key]--;
        }
        
        needsLayout = true;
    }
    
    /// <summary>
    /// The element gets no key, so it can only be reached through index-based calls.
    /// </summary>
    public void AddElementWithoutKey<E>() where E : IElement, new()
    {
        var item = new Item
        {
            element = new E(),
            visible = true
        };
        
        items.Add(item);
        
        numVisibleItems++;
        
        needsLayout = true;
    }
    
    public void AddElementWithDefaultKey<E>() 
        where E : IElement, IAssociatedWithKey<Index>, new()
    {
        // The default key is the list position the element is about to occupy, which is
        // items.Count before the Add. The key is stored on the element, not in the dictionary.
        var item = new Item
        {
            element = new E(),
            visible = true
        };
        
        ((IAssociatedWithKey<Index>) item.element).Key = items.Count;
        
        items.Add(item);
        
        numVisibleItems++;
        
        needsLayout = true;
    }

    public void AddElement<E, K>(K key) where E : IElement, IAssociatedWithKey<K>, new()
    {
        // Boxing once lets the same object serve for the duplicate check and the dictionary entry.
        var box = (object) key;
        
        // A duplicate key is rejected before any element is created, so a failed call leaves the
        // grid unchanged.
        if (elementIndexByKeyDictionary.ContainsKey(box))
            throw new ArgumentException("element with key " + key + " already exists");
        
        var item = new Item()
        {
            element = new E(),
            visible = true
        };
        
        ((IAssociatedWithKey<K>) item.element).Key = key;
        
        // The stored index is items.Count taken before the Add, which is the position the new item
        // receives.
        elementIndexByKeyDictionary.Add(box, items.Count);
        
        items.Add(item);
        
        numVisibleItems++;
        
        needsLayout = true;
    }
    
    public void AddElementWithoutKey<E, P>(P parameters) where E : IConfigurable<P>, IElement, new()
    {
        var element = new E();
        
        var item = new Item
        {
            element = element,
            visible = true
        };
        
        // Configure runs before the item joins the list, so if it throws, the grid is left
        // unchanged.
        element.Configure(parameters);
        
        items.Add(item);
        
        numVisibleItems++;
        
        needsLayout = true;
    }
    
    public void AddElementWithDefaultKey<E, P>(P parameters) 
        where E : IConfigurable<P>, IAssociatedWithKey<Index>, IElement, new()
    {
        var element = new E();
        
        var item = new Item
        {
            element = element,
            visible = true
        };

        // The key is assigned before Configure, so the element already knows its position while it
        // is configured.
        element.Key = items.Count;
        
        element.Configure(parameters);
        
        items.Add(item);
        
        numVisibleItems++;
        
        needsLayout = true;
    }
    
    public void AddElement<E, K, P>(K key, P parameters) where E : IConfigurable<P>, IAssociatedWithKey<K>, IElement, new()
    {
        var box = (object) key;
        
        if (elementIndexByKeyDictionary.ContainsKey(box))
            throw new ArgumentException("element with key " + key + " already exists");
        
        var element = new E();
        
        var item = new Item()
        {
            element = element,
            visible = true
        };
        
        // The key is set before Configure, and the dictionary entry is added only after Configure
        // returns, so a throwing Configure leaves no dangling key.
        element.Key = key;
        
        element.Configure(parameters);
        
        elementIndexByKeyDictionary.Add(box, items.Count);
        
        items.Add(item);
        
        numVisibleItems++;
        
        needsLayout = true;
    }
    
    /// <summary>
    /// Changing the anchor only moves rects, so it sets scrollViewRectChanged rather than
    /// needsLayout.
    /// </summary>
    public TextAnchor Anchor
    {
        get => anchor;
        set
        {
            if (anchor == value)
                return;
            
            anchor = value;
            
            // Both rects are re-placed by Utils.AlignSizeToOrigin from their current sizes,
            // anchorOrigin and the new anchor.
            frame = Utils.AlignSizeToOrigin(frame.size, anchorOrigin, anchor);
            scrollViewRect = Utils.AlignSizeToOrigin(scrollViewRect.size, anchorOrigin, anchor);
            
            scrollViewRectChanged = true;
        }
    }
    
    public Vector2 AnchorOrigin
    {
        get => anchorOrigin;
        set
        {
            if (anchorOrigin == value)
                return;
            
            anchorOrigin = value;
            
            frame = Utils.AlignSizeToOrigin(frame.size, anchorOrigin, anchor);
            scrollViewRect = Utils.AlignSizeToOrigin(scrollViewRect.size, anchorOrigin, anchor);
            
            scrollViewRectChanged = true;
        }
    }
    
    public Rect Frame => frame;

    /// <summary>
    /// Sizes are floored to whole pixels, for example 100.7 by 50.2 becomes 100 by 50. A value that
    /// floors to the current size triggers no relayout. Only the size changes; the frame's position
    /// is left as it is.
    /// </summary>
    public Vector2 FrameSize
    {
        set
        {
            var res = new Vector2(Mathf.Floor(value.x), Mathf.Floor(value.y));
            
            if (frame.size == res)
                return;
            
            frame.size = res;
            
            needsLayout = true;
        }
    }

    /// <summary>
    /// Exposes whether the next Render, Bounds or GetElementFrameByIndex call will lay out again.
    /// </summary>
    public bool NeedsLayout => needsLayout;

    public float PreferredSpacingPercent
    {
        get => preferredSpacingPercent;
        set
        {
            if (preferredSpacingPercent == value)
                return;
            
            preferredSpacingPercent = value;
            needsLayout = true;
        }
    }

    public int MinSpacingPixels
    {
        get => minSpacingPixels;
        set
        {
            if (minSpacingPixels == value)
                return;
            
            minSpacingPixels = value;
            needsLayout = true;
        }
    }
    
    /// <summary>
    /// Contract the grid needs from each element: it measures through GetSizeThatFits, then assigns
    /// fonts, Frame and ScreenSpaceOrigin before calling Render.
    /// </summary>
    public interface IElement
    {
        int? FontMaxSize { set; get; }
        
        int? FontMinSize { set; get; }
        
        Rect Frame { set; get; }
        
        Vector2 ScreenSpaceOrigin { set; get; }
        
        void Update(float deltaTime);
        
        /// <summary>
        /// A null width or height means unconstrained in that direction. The font size used is
        /// reported through actualFontSize, and values of zero or less are ignored by the grid.
        /// </summary>
        Vector2 GetSizeThatFits(float? width, float? height, int? fontMinSize, int? fontMaxSize, out int actualFontSize);

        bool AcceptsUserInput { set; get; }
        
        void Render();
    }
    
    /// <summary>
    /// Item is a struct, so changing a field of a copy taken from the list has no effect until the
    /// copy is written back.
    /// </summary>
    private struct Item
    {
        public IElement element;
        public bool visible;
    }

    /// <summary>
    /// Returns the largest width and the largest height over all visible elements, giving one cell
    /// size that fits each of them. It also returns the smallest positive font size reported, or
    /// null when none is positive, so that all cells can share one font.
    /// </summary>
    private Vector2 GetElementOptimalSize(float? preferredWidth, float? preferredHeight, float maxHeight, out int? fontSize)
    {
        fontSize = null;
        var optimalSize = Vector2.zero;
        var mixFontSize = 0;

        for (var i = 0; i < items.Count; i++)
        {
            if (!items[i].visible)
                continue;

            int curFontSize;
            var curSize = items[i].element.GetSizeThatFits(preferredWidth, preferredHeight, fontMinSize, fontMaxSize, out curFontSize);

            // A measured size is clamped to the preferred size, so one oversized element cannot
            // widen every cell.
            if (preferredWidth != null && curSize.x > preferredWidth.Value)
                curSize.x = preferredWidth.Value;

            if (preferredHeight != null && curSize.y > preferredHeight.Value)
                curSize.y = preferredHeight.Value;

            // Without a height constraint, an element taller than maxHeight is measured again with
            // maxHeight as its height, so it can reflow or shrink its font, and the result is then
            // clamped.
            if (preferredHeight == null && curSize.y > maxHeight)
            {
                curSize = items[i].element.GetSizeThatFits(preferredWidth, maxHeight, fontMinSize, fontMaxSize,
                    out curFontSize);

                if (preferredWidth != null && curSize.x > preferredWidth.Value)
                    curSize.x = preferredWidth.Value;

                if (curSize.y > maxHeight)
                    curSize.y = maxHeight;
            }

            if (curSize.x > optimalSize.x)
                optimalSize.x = curSize.x;

            if (curSize.y > optimalSize.y)
                optimalSize.y = curSize.y;

            // mixFontSize stays 0 until a positive size is seen, so zero acts as an empty marker
            // and non-positive reports are skipped.
            if (curFontSize <= 0) continue;
            
            if (mixFontSize == 0 || mixFontSize > curFontSize)
                mixFontSize = curFontSize;
        }

        if (mixFontSize > 0)
            fontSize = mixFontSize;
        
        return optimalSize;
    }
    
    /// <summary>
    /// Used only when scrolling is off and no column count is set. Elements either share one equal
    /// width, or get widths that follow their measured sizes and are scaled down proportionally
    /// when the row would overflow the frame.
    /// </summary>
    private void LayoutElementsInSingleLine(float spacing, bool forceEqualWidths)
    {
        var optimalSize = Vector2.zero;

        if (forceEqualWidths)
        {
            // The frame width minus the gaps is split evenly, for example (400 - 5 * 3) / 4 =
            // 96.25 for four elements with 5 px spacing.
            var preferredWidth = (frame.width - spacing * (numVisibleItems - 1)) / numVisibleItems;
            int? fontSize;
            optimalSize = GetElementOptimalSize(preferredWidth, null, frame.height, out fontSize);

            scrollViewContentBounds.height = optimalSize.y;
            scrollViewContentBounds.width = numVisibleItems * optimalSize.x + spacing * (numVisibleItems - 1);
            
            scrollViewRect.size = scrollViewContentBounds.size;
            scrollViewRect = Utils.AlignSizeToOrigin(scrollViewRect.size, anchorOrigin, anchor);

            var elemLayout = new Rect
            {
                size = optimalSize
            };
            
            for (var i = 0; i < items.Count; i++)
            {
                if (!items[i].visible)
                    continue;

                // Setting min and max to the same size pins every element to the shared font
                // chosen during measurement.
                items[i].element.FontMaxSize = fontSize;
                items[i].element.FontMinSize = fontSize;
                items[i].element.ScreenSpaceOrigin = scrollViewRect.position;

                items[i].element.Frame = elemLayout;
                
                // Cells advance by the common width plus spacing, so the element at step k starts
                // at k * (width + spacing).
                elemLayout.x += optimalSize.x + spacing;
            }

            return;
        }
        
        // int.MaxValue marks that no positive font size was reported; it becomes null when fonts
        // are assigned.
        var minimalFontSize = int.MaxValue;
        
        optimalSize.x = (numVisibleItems - 1) * spacing;
        
        // Indexed by list position, so entries for hidden items stay 0 and are never read.
        var sizeFractions = new float[items.Count];

        for (var i = 0; i < items.Count; i++)
        {
            if (!items[i].visible)
                continue;

            int fontSize;
            // Each element is measured with the full frame width first, and measured again with
            // the frame height as a limit only if it comes out too tall.
            var elemSize = items[i].element.GetSizeThatFits(frame.width, null, fontMinSize, fontMaxSize, out fontSize);
            if (elemSize.y > frame.height)
                elemSize = items[i].element.GetSizeThatFits(frame.width, frame.height, fontMinSize, fontMaxSize,
                    out fontSize);

            optimalSize.x += elemSize.x;

            if (fontSize > 0 && fontSize < minimalFontSize)
                minimalFontSize = fontSize;
            
            if (elemSize.y > optimalSize.y)
                optimalSize.y = elemSize.y;

            sizeFractions[i] = elemSize.x;
        }

        // On overflow each element is measured again with a width proportional to its first-pass
        // share. For example, widths 300 and 150 with 10 px spacing total 460; in a 400 px frame
        // they are offered 400 * 300 / 460 ≈ 260.9 and 400 * 150 / 460 ≈ 130.4.
        if (optimalSize.x > frame.width)
        {
            // The divisor is the first-pass total, which includes the spacing, and the minimum
            // font size and height are recomputed from the new measurements.
            var sizeFractionsSum = optimalSize.x;
            
            minimalFontSize = int.MaxValue;

            optimalSize.x = (numVisibleItems - 1) * spacing;
            optimalSize.y = 0f;

            for (var i = 0; i < items.Count; i++)
            {
                if (!items[i].visible)
                    continue;

                int fontSize;
                var elemSize = items[i].element.GetSizeThatFits(frame.width * sizeFractions[i] / sizeFractionsSum, null,
                    fontMinSize, fontMaxSize, out fontSize);
                
                if (elemSize.y > frame.height)
                    elemSize = items[i].element.GetSizeThatFits(frame.width * sizeFractions[i] / sizeFractionsSum,
                        frame.height, fontMinSize, fontMaxSize, out fontSize);

                optimalSize.x += elemSize.x;

                if (fontSize > 0 && fontSize < minimalFontSize)
                    minimalFontSize = fontSize;
                
                if (elemSize.y > optimalSize.y)
                    optimalSize.y = elemSize.y;

                sizeFractions[i] = elemSize.x;
            }
        }

        // The content and the scroll view have the same size here, since this path never shows a
        // scrollbar.
        scrollViewContentBounds.size = optimalSize;
        scrollViewRect.size = optimalSize;
        scrollViewRect = Utils.AlignSizeToOrigin(scrollViewRect.size, anchorOrigin, anchor);

        var elemFrame = new Rect
        {
            height = optimalSize.y
        };

        for (var i = 0; i < items.Count; i++)
        {
            if (!items[i].visible)
                continue;

            // The sentinel becomes null, so elements whose font size was never reported keep no
            // font bound.
            items[i].element.FontMaxSize = minimalFontSize == int.MaxValue ? (int?) null : minimalFontSize;
            items[i].element.FontMinSize = minimalFontSize == int.MaxValue ? (int?) null : minimalFontSize;

            elemFrame.width = sizeFractions[i];
            items[i].element.ScreenSpaceOrigin = scrollViewRect.position;
            items[i].element.Frame = elemFrame;

            elemFrame.x += elemFrame.width + spacing;
        }
    }
    
    /// <summary>
    /// Returns false, leaving needsLayout set, when a scrolling layout needs a scrollbar style that
    /// Render has not yet captured. A fixed-column layout needs the vertical style and a single-row
    /// layout needs the horizontal style.
    /// </summary>
    private bool Layout()
    {
        if (verticalScrollbarStyle == null && allowScrolling && columnFixedCount != 0)
            return false;

        if (horizontalScrollbarStyle == null && allowScrolling && columnFixedCount == 0)
            return false;
            
        scrollViewRectChanged = false;
        
        // Previous sizes and scrollbar state are cleared, so each branch below starts from zero.
        scrollViewContentBounds = default(Rect);
        scrollViewRect.size = Vector2.zero;
        hasScrollbar = false;
        
        // With nothing visible, a zero-size rect is still aligned so that Bounds reports the
        // anchor position.
        if (numVisibleItems == 0)
        {
            scrollViewRect = Utils.AlignSizeToOrigin(scrollViewRect.size, anchorOrigin, anchor);
            
            return true;
        }

        // Spacing is a percentage of the smaller frame side, but at least minSpacingPixels and a
        // whole number of pixels. For example, 0.05 of min(400, 100) gives 5.
        var spacing = Mathf.Floor(Mathf.Max(minSpacingPixels,
            preferredSpacingPercent * Mathf.Min(frame.width, frame.height)));
        
        if (!allowScrolling)
        {
            if (columnFixedCount == 0)
            {
                LayoutElementsInSingleLine(spacing, forceEqualElementWidths);
                
                return true;
            }
            
            // Without scrolling, the whole frame is divided into fixed cells: the column width
            // from the frame width and the row height from the frame height.
            var preferredWidth = (frame.width - spacing * (columnFixedCount - 1)) / columnFixedCount;
            
            // The row count rounds up, so 7 elements in 3 columns give 7 / 3 = 2 plus 1 for the
            // remainder, which is 3 rows.
            var numRows = numVisibleItems / columnFixedCount;
            
            if (numVisibleItems % columnFixedCount != 0)
                numRows++;
            
            // For example, a 200 px frame with 3 rows and 6 px spacing gives (200 - 12) / 3 ≈ 62.7
            // per row.
            var preferredHeight = (frame.height - spacing * (numRows - 1)) / numRows;
            
            int? fontSize;
            // float.MaxValue disables the re-measure branch; a preferred height is given anyway.
            var optimalSize = GetElementOptimalSize(preferredWidth, preferredHeight, float.MaxValue, out fontSize);

            scrollViewContentBounds.height = numRows * optimalSize.y + spacing * (numRows - 1);
            
            // With ElementForceExpandWidth each column takes its full share of the frame;
            // otherwise it takes the widest element's width.
            scrollViewContentBounds.width =
                columnFixedCount * (elementForceExpandWidth ? preferredWidth : optimalSize.x) + 
                spacing * (columnFixedCount - 1);
            
            scrollViewRect.size = scrollViewContentBounds.size;
            scrollViewRect = Utils.AlignSizeToOrigin(scrollViewRect.size, anchorOrigin, anchor);

            var elemFrame = new Rect { size = optimalSize };

            if (elementForceExpandWidth)
                elemFrame.width = preferredWidth;

            var xEndOffset = 0f;

            // For right anchors the incomplete last row is shifted so that it ends at the right
            // edge. With 7 elements in 3 columns, 9 - 7 = 2 cells are empty, so the last row
            // starts 2 * (cell width + spacing) in.
            if (anchor == TextAnchor.UpperRight || anchor == TextAnchor.MiddleRight || anchor == TextAnchor.LowerRight)
            {
                var offsetCount = numRows * columnFixedCount - numVisibleItems;
                if (offsetCount != 0)
                    xEndOffset = offsetCount * ((elementForceExpandWidth ? preferredWidth : optimalSize.x) + spacing);
            }
            
            // A single row is also the last row, so it starts at the offset directly.
            if (numRows == 1)
                elemFrame.x = xEndOffset;

            var curRow = 0;
            var column = 0;
            
            for (var i = 0; i < items.Count; i++)
            {
                if (!items[i].visible)
                    continue;

                items[i].element.FontMaxSize = fontSize;
                items[i].element.FontMinSize = fontSize;
                items[i].element.ScreenSpaceOrigin = scrollViewRect.position;

                items[i].element.Frame = elemFrame;
                elemFrame.x += elemFrame.width + spacing;
                column++;
                
                if (column == columnFixedCount)
                {
                    curRow++;
                    column = 0;
                    // Only the row reached when the last row begins gets the right-anchor offset;
                    // every other row starts at x = 0.
                    elemFrame.x = curRow == numRows - 1 ? xEndOffset : 0;
                    elemFrame.y += elemFrame.height + spacing;
                }
            }
        }
        else if (columnFixedCount == 0)
        {
            // The first pass gives elements the full frame height, as if no scrollbar were shown.
            int? fontSize;
            var optimalSize = GetElementOptimalSize(null, null, frame.height, out fontSize);
            
            scrollViewContentBounds.width = numVisibleItems * optimalSize.x + spacing * (numVisibleItems - 1);

            // If the row is too wide, elements are measured again with the height reduced by the
            // horizontal scrollbar plus 1 px. The scrollbar is kept only if the row still
            // overflows after that.
            if (scrollViewContentBounds.width > frame.width)
            {
                optimalSize = GetElementOptimalSize(null, null, frame.height - (horizontalScrollbarStyle.fixedHeight + 1f), out fontSize);
                scrollViewContentBounds.width = numVisibleItems * optimalSize.x + spacing * (numVisibleItems - 1);
                hasScrollbar = scrollViewContentBounds.width > frame.width;
            }
            
            scrollViewContentBounds.height = optimalSize.y;

            // With a scrollbar the view takes the frame width and adds the scrollbar height below
            // the content; otherwise it shrinks to the content.
            if (hasScrollbar)
            {
                scrollViewRect.width = frame.width;
                scrollViewRect.height = scrollViewContentBounds.height + horizontalScrollbarStyle.fixedHeight + 1f;
            }
            else
                scrollViewRect.size = scrollViewContentBounds.size;
            
            scrollViewRect = Utils.AlignSizeToOrigin(scrollViewRect.size, anchorOrigin, anchor);

            var elemFrame = new Rect
            {
                size = optimalSize
            };
            
            for (var i = 0; i < items.Count; i++)
            {
                if (!items[i].visible)
                    continue;

                items[i].element.FontMaxSize = fontSize;
                items[i].element.FontMinSize = fontSize;
                items[i].element.ScreenSpaceOrigin = scrollViewRect.position;

                items[i].element.Frame = elemFrame;
                
                elemFrame.x += optimalSize.x + spacing;
            }
        }
        else
        {
            // Columns share the frame width; rows may grow past the frame height and scroll
            // vertically.
            var preferredWidth = (frame.width - spacing * (columnFixedCount - 1)) / columnFixedCount;
            
            var numRows = numVisibleItems / columnFixedCount;
            
            if (numVisibleItems % columnFixedCount != 0)
                numRows++;
            
            int? fontSize;
            var optimalSize = GetElementOptimalSize(preferredWidth, null, frame.height, out fontSize);

            scrollViewContentBounds.height = numRows * optimalSize.y + spacing * (numRows - 1);

            // When the rows overflow, the columns are narrowed by the vertical scrollbar width
            // plus 1 px and measured again, and the scrollbar is kept only if the rows still
            // overflow.
            if (scrollViewContentBounds.height > frame.height)
            {
                preferredWidth = (frame.width - (verticalScrollbarStyle.fixedWidth + 1f) - spacing * (columnFixedCount - 1)) / columnFixedCount;
                
                optimalSize = GetElementOptimalSize(preferredWidth, null, frame.height, out fontSize);

                scrollViewContentBounds.height = numRows * optimalSize.y + spacing * (numRows - 1);
                hasScrollbar = scrollViewContentBounds.height > frame.height;
            }
            
            scrollViewContentBounds.width =
                columnFixedCount * (elementForceExpandWidth ? preferredWidth : optimalSize.x) + 
                spacing * (columnFixedCount - 1);

            // With a scrollbar the view takes the frame height, and its width includes the
            // scrollbar so the columns keep their size.
            if (hasScrollbar)
            {
                scrollViewRect.width = scrollViewContentBounds.width + verticalScrollbarStyle.fixedWidth + 1f;
                scrollViewRect.height = frame.height;
            }
            else
                scrollViewRect.size = scrollViewContentBounds.size;

            scrollViewRect = Utils.AlignSizeToOrigin(scrollViewRect.size, anchorOrigin, anchor);
            
            var elemFrame = new Rect { size = optimalSize };

            if (elementForceExpandWidth)
                elemFrame.width = preferredWidth;

            var column = 0;
            
            for (var i = 0; i < items.Count; i++)
            {
                if (!items[i].visible)
                    continue;

                items[i].element.FontMaxSize = fontSize;
                items[i].element.FontMinSize = fontSize;
                items[i].element.ScreenSpaceOrigin = scrollViewRect.position;

                items[i].element.Frame = elemFrame;
                elemFrame.x += elemFrame.width + spacing;
                column++;
                
                if (column == columnFixedCount)
                {
                    column = 0;
                    elemFrame.x = 0;
                    elemFrame.y += elemFrame.height + spacing;
                }
            }
        }
        
        return true;
    }
    
    /// <summary>
    /// Must be called during a GUI pass, since it reads GUI.skin and Event.current and opens a
    /// scroll view. If layout is still pending after the attempt, nothing is drawn.
    /// </summary>
    public void Render()
    {
        horizontalScrollbarStyle = global::UnityEngine.GUI.skin.horizontalScrollbar;
        verticalScrollbarStyle = global::UnityEngine.GUI.skin.verticalScrollbar;
        
        if (needsLayout)
        {
            if (Layout())
                needsLayout = false;
        }

        if (needsLayout)
            return;

        // After an anchor change, only the origins need updating; element frames are relative and
        // stay valid.
        if (scrollViewRectChanged)
        {
            scrollViewRectChanged = false;

            for (var i = 0; i < items.Count; i++)
            {
                if (!items[i].visible)
                    continue;

                items[i].element.ScreenSpaceOrigin = scrollViewRect.position;
            }
        }

        // The scrollbar strip is removed from the area counted as inside, so a pointer over the
        // scrollbar is treated as outside the elements.
        float vScrollbarWidth = hasScrollbar && columnFixedCount != 0 ? 
            verticalScrollbarStyle.fixedWidth + 1f : 0f;
        
        float hScrollbarHeight = hasScrollbar && columnFixedCount == 0 ? 
            horizontalScrollbarStyle.fixedHeight + 1f : 0f;

        var mousePos = Event.current.mousePosition;
        
        // True when the pointer is outside the element area of the scroll view.
        var overridingScrollWheelEvent =
            mousePos.x < scrollViewRect.x || mousePos.x > scrollViewRect.x + scrollViewRect.width - vScrollbarWidth ||
            mousePos.y < scrollViewRect.y || mousePos.y > scrollViewRect.y + scrollViewRect.height - hScrollbarHeight;
        
        scrollPosition = global::UnityEngine.GUI.BeginScrollView(scrollViewRect, scrollPosition, scrollViewContentBounds);
        
        // Inside the scroll view the pointer is in content coordinates; this value is kept to
        // restore it after the elements are drawn.
        mousePos = Event.current.mousePosition;
        var allowUserInput = true;
        
        for (var i = 0; i < items.Count; i++)
        {
            if (!items[i].visible)
                continue;

            var item = items[i].element;

            // The pointer is moved just above and left of the content before each element is
            // drawn, so elements do not react to a pointer that is outside the grid.
            if (overridingScrollWheelEvent)
                Event.current.mousePosition = new Vector2(scrollViewContentBounds.x - 1f, scrollViewContentBounds.y - 1f);
            
            // The grid's AcceptsUserInput set to false blocks input for each element only while it
            // renders; the element's own flag is restored afterwards.
            allowUserInput = item.AcceptsUserInput;
            if (item.AcceptsUserInput && !AcceptsUserInput)
                item.AcceptsUserInput = false;
            
            item.Render();
            item.AcceptsUserInput = allowUserInput;
        }

        // The real pointer position is restored before the scroll view closes.
        if (overridingScrollWheelEvent)
            Event.current.mousePosition = mousePos;
        
        global::UnityEngine.GUI.EndScrollView();
    }

    /// <summary>
    /// Hidden elements are updated as well; only layout and rendering skip them.
    /// </summary>
    public void Update(float deltaTime)
    {
        for (var i = 0; i < items.Count; i++)
            items[i].element.Update(deltaTime);
    }

    public int ElementCount => items.Count;

    public int NumVisibleElements => numVisibleItems;

    /// <summary>
    /// Throws InvalidCastException for an element that does not implement IAssociatedWithKey.
    /// </summary>
    public object GetElementKeyByIndex(Index elementIndex)
    {
        if (elementIndex < 0 || elementIndex >= items.Count)
            throw new ArgumentException("index " + elementIndex + " out of range");
        
        return ((IAssociatedWithKey) items[elementIndex].element).Key;
    }

    /// <summary>
    /// The requested S must match a state type the element exposes; otherwise the cast throws
    /// InvalidCastException.
    /// </summary>
    public S GetElementStateByIndex<S>(Index elementIndex)
    {
        if (elementIndex < 0 || elementIndex >= items.Count)
            throw new ArgumentException("index " + elementIndex + " out of range");

        return ((IHavingReadonlyState<S>)items[elementIndex].element).State;
    }

    public void SetElementStateByIndex<S>(Index elementIndex, S newState)
    {
        if (elementIndex < 0 || elementIndex >= items.Count)
            throw new ArgumentException("index " + elementIndex + " out of range");

        ((IHavingState<S>)items[elementIndex].element).State = newState;
    }

    public bool SetElementShownByIndex(Index elementIndex, bool shown)
    {
        if (elementIndex < 0 || elementIndex >= items.Count)
            throw new ArgumentException("index " + elementIndex + " out of range");

        var item = items[elementIndex];

        // A call that changes nothing returns false and does not request a relayout.
        if (item.visible == shown)
            return false;

        item.visible = shown;

        if (item.visible)
            numVisibleItems++;
        else
            numVisibleItems--;

        // The modified struct copy is written back, otherwise the visibility change would be lost.
        items[elementIndex] = item;
        
        needsLayout = true;

        return true;
    }

    public void ConfigureElementByIndex<P>(Index elementIndex, P parameters)
    {
        if (elementIndex < 0 || elementIndex >= items.Count)
            throw new ArgumentException("index " + elementIndex + " out of range");

        ((IConfigurable<P>)items[elementIndex].element).Configure(parameters);
    }
    
    /// <summary>
    /// Each keyed accessor checks that the element found under the key still stores that key, which
    /// catches a dictionary entry whose index has drifted to another element.
    /// </summary>
    public void ConfigureElement<P>(object key, P parameters)
    {
        int index;
        if (!elementIndexByKeyDictionary.TryGetValue(key, out index))
            throw new ArgumentException("element with key " + key + " doesn't exist");

        var element = items[index].element;
        var keyHavingElement = (IAssociatedWithKey) element;
        
        if (!keyHavingElement.Key.Equals(key))
            throw new InvalidOperationException("element with key " + key + " stores an invalid key of " + keyHavingElement.Key);

        ((IConfigurable<P>) element).Configure(parameters);
    }
    
    public S GetElementState<S>(object key)
    {
        int index;
        if (!elementIndexByKeyDictionary.TryGetValue(key, out index))
            throw new ArgumentException("element with key " + key + " doesn't exist");

        var element = items[index].element;
        var keyHavingElement = (IAssociatedWithKey) element;
        
        if (!keyHavingElement.Key.Equals(key))
            throw new InvalidOperationException("element with key " + key + " stores an invalid key of " + keyHavingElement.Key);

        return ((IHavingReadonlyState<S>) element).State;
    }

    public void SetElementState<S>(object key, S newState)
    {
        int index;
        if (!elementIndexByKeyDictionary.TryGetValue(key, out index))
            throw new ArgumentException("element with key " + key + " doesn't exist");

        var element = items[index].element;
        var keyHavingElement = (IAssociatedWithKey) element;
        
        if (!keyHavingElement.Key.Equals(key))
            throw new InvalidOperationException("element with key " + key + " stores an invalid key of " + keyHavingElement.Key);

        ((IHavingState<S>) element).State = newState;
    }

    public bool SetElementShown(object key, bool shown)
    {
        int index;
        if (!elementIndexByKeyDictionary.TryGetValue(key, out index))
            throw new ArgumentException("element with key " + key + " doesn't exist");

        var item = items[index];

        // An unchanged flag returns false before the key check, so that check runs only when
        // visibility actually changes.
        if (item.visible == shown)
            return false;

        var keyHavingItem = (IAssociatedWithKey) item.element;
        
        if (!keyHavingItem.Key.Equals(key))
            throw new InvalidOperationException("element with key " + key + " stores an invalid key of " + keyHavingItem.Key);

        item.visible = shown;

        if (item.visible)
            numVisibleItems++;
        else
            numVisibleItems--;

        items[index] = item;
        
        needsLayout = true;

        return true;
    }

    /// <summary>
    /// Affects only fixed-column layouts, where cells take the full column width instead of the
    /// widest element's width.
    /// </summary>
    public bool ElementForceExpandWidth
    {
        get => elementForceExpandWidth;
        set
        {
            if (elementForceExpandWidth == value)
                return;
            
            elementForceExpandWidth = value;
            needsLayout = true;
        }
    }

    /// <summary>
    /// Affects only the non-scrolling single-row layout, choosing equal-width cells or widths that
    /// follow each element's measured size.
    /// </summary>
    public bool ForceEqualElementWidths
    {
        get => forceEqualElementWidths;
        set
        {
            if (forceEqualElementWidths == value)
                return;
            
            forceEqualElementWidths = value;
            needsLayout = true;
        }
    }

    /// <summary>
    /// Reading Bounds may run a pending layout; the result is the placed scroll view rect, not the
    /// requested frame.
    /// </summary>
    public Rect Bounds
    {
        get
        {
            if (needsLayout)
            {
                if (Layout())
                    needsLayout = false;
            }

            return scrollViewRect;
        }
    }

    /// <summary>
    /// Keys follow their elements: dictionary entries are re-pointed, and an element without one
    /// that has an Index key gets its new position written.
    /// </summary>
    public void SwapElementsByIndex(Index first, Index second)
    {
        if (first < 0 || first >= items.Count)
            throw new ArgumentException("index " + first + " out of range");

        if (second < 0 || second >= items.Count)
            throw new ArgumentException("index " + second + " out of range");

        if (first == second)
            return;
        
        var tmp = items[first];
        items[first] = items[second];
        items[second] = tmp;

        object firstKey = null;
        object secondKey = null;
        
        // The keys are only read inside the loop; the entries are updated after it, so the
        // enumeration is not disturbed.
        foreach (var key in elementIndexByKeyDictionary.Keys)
        {
            if (elementIndexByKeyDictionary[key] == first)
                firstKey = key;
            
            else if (elementIndexByKeyDictionary[key] == second)
                secondKey = key;
        }

        if (firstKey != null)
            elementIndexByKeyDictionary[firstKey] = second;
        else
        {
            // At this point items[second] holds the element that was at first, so it receives
            // second as its key.
            if (items[second].element is IAssociatedWithKey<Index> firstKeyAssociated)
                firstKeyAssociated.Key = second;
        }
            
        if (secondKey != null)
            elementIndexByKeyDictionary[secondKey] = first;        
        else
        {
            if (items[first].element is IAssociatedWithKey<Index> secondKeyAssociated)
                secondKeyAssociated.Key = first;
        }

        needsLayout = true;
    }
    
    /// <summary>
    /// Runs any pending layout first, then converts the element's content-relative frame to the
    /// scroll view's coordinates by adding the scroll view rect's position.
    /// </summary>
    public Rect GetElementFrameByIndex(Index elementIndex)
    {
        if (elementIndex < 0 || elementIndex >= items.Count)
            throw new ArgumentException("index " + elementIndex + " out of range");

        if (needsLayout)
        {
            if (Layout())
                needsLayout = false;
        }

        var frame = items[elementIndex].element.Frame;

        frame.x += scrollViewRect.x;
        frame.y += scrollViewRect.y;

        return frame;
    }
}

}
