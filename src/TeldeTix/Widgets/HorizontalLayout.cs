/*
 * Arranges a row of IElement widgets inside a frame for Unity's immediate-mode GUI and draws them.
 * Elements live in an ordered list of Item structs whose spacer flags mark gaps. Callers address
 * elements through opaque handle objects, and CorrectElementHandles rewrites the index stored in
 * each handle, lazily, after inserts or removals shift positions. Size-affecting changes mark
 * needsLayout only while the layout is visible. Layout runs on demand from Render, ContentBounds
 * or GetElementFrame: it measures visible elements, shrinks them proportionally on overflow and
 * uses spacers to push elements towards the frame's edges.
 */
using static TeldeTix.Widgets.Primitives.Grid;
using TeldeTix.Widgets.Primitives;
using System.Collections.Generic;
using System;
using UnityEngine;

namespace TeldeTix.Widgets
{
	public class HorizontalLayout
	{
        /// <summary>
        /// When false, Render turns off input on each element while drawing it and then restores
        /// that element's own setting.
        /// </summary>
        public bool AcceptsUserInput { get; set; } = true;


        #region Associated types
        /// <summary>
        /// A reference type, so the caller's handle and the Item share one object and index updates
        /// made here are seen by the holder. The value int.MinValue marks a removed element.
        /// </summary>
        private class ElementOpaqueHandle
        {
            public int itemIndex;
        }

        /// <summary>
        /// A struct, so every change must be written back with items[i] = item, because editing the
        /// copy returned by the list indexer changes nothing. A null element marks a placeholder
        /// that holds a spacer in an otherwise empty layout. A gap between neighbours may be
        /// flagged on either side or on both, and Layout merges the flags.
        /// </summary>
        private struct Item
        {
            public IElement element;
            public bool visible;

            public bool hasSpacerBefore;
            public bool hasSpacerAfter;

            public ElementOpaqueHandle elementHandle;
        }
        #endregion

        /// <summary>
        /// Passed to every element's GetSizeThatFits in Layout. Changes made while hidden skip
        /// marking, but showing the layout marks it for layout anyway.
        /// </summary>
        public int? FontMaxSize { 
            get => fontMaxSize; 
            set
            {
                int? oldValue = fontMaxSize;
                if (oldValue == value) return;

                fontMaxSize = value;
                needsLayout = visible;
            }
        }

        public int? FontMinSize
        {
            get => fontMinSize;
            set
            {
                int? oldValue = fontMinSize;
                if (oldValue == value) return;

                fontMinSize = value;
                needsLayout = visible;
            }
        }



        #region Add/Append/Prepend Elements
        /// <summary>
        /// Handles three cases. An empty list gets the first item at index 0. A lone placeholder
        /// left by AppendElementSpacer is replaced in place, reusing its handle and recording the
        /// spacer as before the new element. Otherwise the item goes at the end and, if the last
        /// item has a trailing spacer, it also gets a leading one. Appending never shifts existing
        /// items, so no handle correction is needed.
        /// </summary>
        public object AppendElement<E, P>(P parameters) where E : IConfigurable<P>, IElement, new()
        {
            E element = new E();
            element.Configure(parameters);

            Item item = new Item();
            item.element = element; item.visible = true;

			if (items.Count == 0)
            {
                item.elementHandle = new ElementOpaqueHandle { itemIndex = 0 };
                items.Add(item);
            }
            else if (items.Count == 1 && items[0].element == null)
            {
                item.hasSpacerBefore = true;
                item.elementHandle = items[0].elementHandle;
                items[0] = item;
            }
            else
            {
                if (items[items.Count - 1].hasSpacerAfter) item.hasSpacerBefore = true;

                item.elementHandle = new ElementOpaqueHandle { itemIndex = items.Count };
                items.Add(item);
            }

            // The new item is always visible, so the count always grows; placeholders are never
            // counted.
            ++numVisibleElements;
            needsLayout = visible;

            return item.elementHandle;
        }

        /// <summary>
        /// Mirrors AppendElement&lt;E, P&gt; at the front: a lone placeholder's spacer becomes a
        /// trailing spacer of the new element. Otherwise inserting at index 0 shifts every existing
        /// item.
        /// </summary>
        public object PrependElement<E, P>(P parameters) where E : IConfigurable<P>, IElement, new()
        {
            E element = new E();
            element.Configure(parameters);

            Item item = new Item();
            item.element = element; item.visible = true;

			if (items.Count == 0)
			{
                item.elementHandle = new ElementOpaqueHandle {  itemIndex = 0 };
                items.Add(item);
            }
			else if (items.Count == 1 && items[0].element == null)
			{
                item.hasSpacerAfter = true;
                item.elementHandle = items[0].elementHandle;
                items[0] = item;
			}
            else
			{
                if (items[0].hasSpacerBefore) item.hasSpacerAfter = true;

                item.elementHandle = new ElementOpaqueHandle { itemIndex = 0 };
                items.Insert(0, item);
                // Every existing item moved up by one, and their handles keep the old index until
                // CorrectElementHandles runs.
                elementHandlesNeedCorrecting = true;
            }


            ++numVisibleElements;
            needsLayout = visible;

            return item.elementHandle;
        }

        /// <summary>
        /// Same steps as the configured overload, without a Configure call.
        /// </summary>
        public object AppendElement<E>() where E : IElement, new()
        {
            E element = new E();

            Item item = new Item();
            item.element = element; item.visible = true;

            if (items.Count == 0)
            {
                item.elementHandle = new ElementOpaqueHandle { itemIndex = 0 };
                items.Add(item);
            }
            else if (items.Count == 1 && items[0].element == null)
            {
                item.hasSpacerBefore = true;
                item.elementHandle = items[0].elementHandle;
                items[0] = item;
            }
            else
            {
                if (items[items.Count - 1].hasSpacerAfter) item.hasSpacerBefore = true;

                item.elementHandle = new ElementOpaqueHandle { itemIndex = items.Count };
                items.Add(item);
            }

            ++numVisibleElements;
            needsLayout = visible;

            return item.elementHandle;
        }

        /// <summary>
        /// Same steps as the configured PrependElement, without a Configure call.
        /// </summary>
        public object PrependElement<E>() where E : IElement, new()
        {
            E element = new E();

            Item item = new Item();
            item.element = element; item.visible = true;

            if (items.Count == 0)
            {
                item.elementHandle = new ElementOpaqueHandle { itemIndex = 0 };
                items.Add(item);
            }
            else if (items.Count == 1 && items[0].element == null)
            {
                item.hasSpacerAfter = true;
                item.elementHandle = items[0].elementHandle;
                items[0] = item;
            }
            else
            {
                if (items[0].hasSpacerBefore) item.hasSpacerAfter = true;

                item.elementHandle = new ElementOpaqueHandle { itemIndex = 0 };
                items.Insert(0, item);
                elementHandlesNeedCorrecting = true;
            }


            ++numVisibleElements;
            needsLayout = visible;

            return item.elementHandle;
        }

        /// <summary>
        /// With no items, this creates a placeholder with a null element and returns its handle,
        /// and later appends fill it; a repeat call returns that same handle. Otherwise no item is
        /// added: the last item gets hasSpacerAfter, and the handle returned is that neighbour's,
        /// so it identifies the element beside the spacer.
        /// </summary>
        public object AppendElementSpacer()
		{
            if (items.Count == 0)
            {
                Item item = new Item();
                item.visible = true;
                item.elementHandle = new ElementOpaqueHandle { itemIndex = 0 };
                items.Add(item);

                return item.elementHandle;
            }
            else if (items.Count == 1 && items[0].element == null)
            {
                return items[0].elementHandle;
            }
            else
			{
                Item item = items[items.Count - 1];
                item.hasSpacerAfter = true;
                items[items.Count - 1] = item;
                needsLayout = visible;

                return item.elementHandle;
            }
		}

        /// <summary>
        /// Mirrors AppendElementSpacer at the front by marking hasSpacerBefore on the first item.
        /// </summary>
        public object PrependElementSpacer()
        {
            if (items.Count == 0)
            {
                Item item = new Item();
                item.visible = true;
                item.elementHandle = new ElementOpaqueHandle { itemIndex = 0 };
                items.Add(item);

                return item.elementHandle;
            }
            else if (items.Count == 1 && items[0].element == null)
            {
                return items[0].elementHandle;
            }
            else
            {
                Item item = items[0];
                item.hasSpacerBefore = true;
                items[0] = item;
                needsLayout = visible;

                return item.elementHandle;
            }
        }
        #endregion

        #region Insert Elements
        public object InsertElementAfterSpacer<E, P>(object elementHandle, P parameters) where E : IConfigurable<P>, IElement, new()
        {
            // Stale handles are fixed before the index is read; a removed element's handle holds
            // int.MinValue and fails the range check below.
            CorrectElementHandles();

            // The cast throws InvalidCastException for any object that is not an
            // ElementOpaqueHandle.
            int elementIndex = ((ElementOpaqueHandle)elementHandle).itemIndex;
            if (elementIndex < 0 || elementIndex >= items.Count)
                throw new ArgumentException("index " + elementIndex + " out of range");



            E newElement = new E();
            newElement.Configure(parameters);

            return DoInsertElementAfterSpacer(elementIndex, newElement);
        }

        public object InsertElementAfterSpacer<E>(object elementHandle) where E : IElement, new()
        {
            CorrectElementHandles();

            int elementIndex = ((ElementOpaqueHandle)elementHandle).itemIndex;
            if (elementIndex < 0 || elementIndex >= items.Count)
                throw new ArgumentException("index " + elementIndex + " out of range");



            E newElement = new E();
            return DoInsertElementAfterSpacer(elementIndex, newElement);
        }

        /// <summary>
        /// Places the new element right after the spacer next to the given item. When the item has
        /// spacers on both sides, only the leading one is used.
        /// </summary>
        private object DoInsertElementAfterSpacer<E>(int elementIndex, E newElement) where E : IElement
        {
            ElementOpaqueHandle resultHandle = null;

            // We must insert a new element between the specified element and the spacer: -->[element][spacer] DO_IT [element][new-element][spacer]
            Item item = items[elementIndex];
            // A real element forces a new item, while a placeholder is filled in place below.
            if (item.element != null)
            {
                Item newItem = new Item();
                newItem.element = newElement; newItem.visible = true;
                newItem.elementHandle = new ElementOpaqueHandle();

				// The new item inherits the leading spacer and is inserted at the existing item's
				// index, pushing that item one place up.
				if (item.hasSpacerBefore)
				{
                    // [Spacer][Element] DO_IT [Spacer][New-Element][Element]
                    item.hasSpacerBefore = false;
                    items[elementIndex] = item;

                    newItem.hasSpacerBefore = true;
                    newItem.elementHandle.itemIndex = elementIndex;
                    items.Insert(elementIndex, newItem);
                }
				else if (item.hasSpacerAfter)
				{
                    // [Element][Spacer] DO_IT [Element][New-Element][Spacer]
                    if (elementIndex + 1 < items.Count)
                    {
                        // The following item's leading flag is cleared and the new item gets one,
                        // while the existing item keeps hasSpacerAfter. In Layout the gap then
                        // sits between the existing element and the new one, and the following
                        // item no longer starts a spacer break.
                        Item nextItem = items[elementIndex + 1];
                        nextItem.hasSpacerBefore = false;
                        items[elementIndex + 1] = nextItem;
                    }
                    
                    newItem.hasSpacerBefore = true;
                    newItem.elementHandle.itemIndex = elementIndex + 1;
                    items.Insert(elementIndex + 1, newItem);
                }
                else
                {
                    // All spacers must have been placed *before* calling this function, which means [Element] DO_IT [Element][New-Element]
                    newItem.elementHandle.itemIndex = elementIndex + 1;
                    items.Insert(elementIndex + 1, newItem);
                }


                // Once we've inserted an item, the existing element handles may or may not have become obsolete
                elementHandlesNeedCorrecting = true;


                resultHandle = newItem.elementHandle;
            }
            else
            {
                // A placeholder is filled in place, keeping its handle and index, and its spacer
                // is recorded as before the element.
                item.element = newElement;
                item.hasSpacerBefore = true;
                items[elementIndex] = item;

                resultHandle = item.elementHandle;
            }


            // resultHandle.itemIndex already equals the result's final position, so this reads the
            // new or filled item. A placeholder hidden earlier with SetElementShown stays
            // uncounted.
            if (items[resultHandle.itemIndex].visible) ++numVisibleElements;
            needsLayout = visible;

            return resultHandle;
        }


        public object InsertElement<E, P>(object elementHandle, P parameters, bool beforeExisting = true) where E : IConfigurable<P>, IElement, new()
        {
            CorrectElementHandles();

            int elementIndex = ((ElementOpaqueHandle)elementHandle).itemIndex;
            if (elementIndex < 0 || elementIndex >= items.Count)
                throw new ArgumentException("index " + elementIndex + " out of range");



            E newElement = new E();
            newElement.Configure(parameters);

            return DoInsertElement(elementIndex, newElement, beforeExisting);
        }

        public object InsertElement<E>(object elementHandle, bool beforeExisting = true) where E : IElement, new()
        {
            CorrectElementHandles();

            int elementIndex = ((ElementOpaqueHandle)elementHandle).itemIndex;
            if (elementIndex < 0 || elementIndex >= items.Count)
                throw new ArgumentException("index " + elementIndex + " out of range");



            E newElement = new E();
            return DoInsertElement(elementIndex, newElement, beforeExisting);
        }

        /// <summary>
        /// With beforeExisting, the new item takes the existing item's index and its leading
        /// spacer; otherwise it goes one place after and takes the trailing spacer. Either way the
        /// spacer stays on the outer side of the pair. For example, [spacer][A] with beforeExisting
        /// becomes [spacer][new][A].
        /// </summary>
        private object DoInsertElement<E>(int elementIndex, E newElement, bool beforeExisting = true) where E : IElement
        {
            ElementOpaqueHandle resultHandle = null;


            // We must insert a new element before the specified element + its defined spacers
            Item item = items[elementIndex];
            if (item.element != null)
            {
                Item newItem = new Item();
                newItem.element = newElement; newItem.visible = true;
                newItem.elementHandle = new ElementOpaqueHandle();

				if (beforeExisting)
				{
					if (item.hasSpacerBefore)
					{
                        item.hasSpacerBefore = false;
                        items[elementIndex] = item;

                        newItem.hasSpacerBefore = true;
                    }

                    newItem.elementHandle.itemIndex = elementIndex;
                    items.Insert(elementIndex, newItem);
                }
                else
				{
					if (item.hasSpacerAfter)
					{
                        item.hasSpacerAfter = false;
                        items[elementIndex] = item;

                        newItem.hasSpacerAfter = true;
                    }

                    newItem.elementHandle.itemIndex = elementIndex + 1;
                    items.Insert(elementIndex + 1, newItem);
				}


                // Once we've inserted an item, the existing element handles may or may not have become obsolete
                elementHandlesNeedCorrecting = true;

                
                resultHandle = newItem.elementHandle;
            }
            else // This virtual "spacer" contained no element, so we may simply spam our element inside it
            {
                // For a placeholder target, beforeExisting plays no part.
                item.element = newElement;
                item.hasSpacerBefore = true;
                items[elementIndex] = item;

                resultHandle = item.elementHandle;
            }


            if (items[resultHandle.itemIndex].visible) ++numVisibleElements;
            needsLayout = visible;

            return resultHandle;
        }
        #endregion

        #region Configure Elements...?..?
        /// <summary>
        /// Casts the stored element to IConfigurable&lt;P&gt;; if the element does not implement it
        /// for this P, the cast throws InvalidCastException.
        /// </summary>
        public void ConfigureElement<P>(object elementHandle, P parameters)
        {
            CorrectElementHandles();

            int elementIndex = ((ElementOpaqueHandle)elementHandle).itemIndex;
            if (elementIndex < 0 || elementIndex >= items.Count)
                throw new ArgumentException("index " + elementIndex + " out of range");



            // Commands an IConfigurable element to perform whatever it deems neccesary based on new parameters
            IConfigurable<P> element = (IConfigurable<P>)(items[elementIndex].element);
            element.Configure(parameters);
        }

        public S GetElementState<S>(object elementHandle)
        {
            CorrectElementHandles();

            int elementIndex = ((ElementOpaqueHandle)elementHandle).itemIndex;
            if (elementIndex < 0 || elementIndex >= items.Count)
                throw new ArgumentException("index " + elementIndex + " out of range");



            // The element must implement IHavingReadonlyState<S>, otherwise the cast throws.
            return ((IHavingReadonlyState<S>)items[elementIndex].element).State;
        }
        #endregion

        #region Removing Elements
        public void RemoveAllElements()
        {
            // Invalidate all element handles
            for (int i = 0; i < items.Count; ++i)
            {
                // Setting every handle to int.MinValue makes any later call with them fail the
                // range check with ArgumentException.
                if (items[i].elementHandle != null)
                    items[i].elementHandle.itemIndex = int.MinValue;
            }

            // No items remain whose handles could need correcting.
            elementHandlesNeedCorrecting = false;
            items.Clear();
            numVisibleElements = 0;
            needsLayout = visible;
        }

        /// <summary>
        /// Removing the only item when it touches a spacer keeps that item as a placeholder with a
        /// null element, so its handle stays valid and a later append fills it. Otherwise the item
        /// is removed, its handle is invalidated, and its spacer state passes to the neighbours
        /// that close the gap.
        /// </summary>
        public void RemoveElement(object elementHandle)
        {
            CorrectElementHandles();

            int elementIndex = ((ElementOpaqueHandle)elementHandle).itemIndex;
            if (elementIndex < 0 || elementIndex >= items.Count)
                throw new ArgumentException("index " + elementIndex + " out of range");
            


            // Placeholders were never counted, so only a visible real element lowers the count.
            if (items[elementIndex].visible && items[elementIndex].element != null)
                --numVisibleElements;

            bool had_spacer = items[elementIndex].hasSpacerBefore || items[elementIndex].hasSpacerAfter;
            if (items.Count == 1 & had_spacer)
			{
                Item item = items[elementIndex];
                item.element = null;
                item.hasSpacerBefore = false;
                item.hasSpacerAfter = false;
                items[elementIndex] = item;
			}
			else
			{
				// Invalidate the handle
				if (items[elementIndex].elementHandle != null)
                    items[elementIndex].elementHandle.itemIndex = int.MinValue;

                // Removing the last item shifts nothing, so correction is needed only when an
                // earlier item goes.
                if (elementIndex != items.Count - 1) elementHandlesNeedCorrecting = true;
                items.RemoveAt(elementIndex);
                

                // Preserve any spacers
                if (elementIndex < items.Count)
                {
                    // These assignments overwrite both neighbours' flags with had_spacer. For
                    // example, in [A][spacer][B][C] stored as A.hasSpacerAfter and
                    // B.hasSpacerBefore, removing B leaves A.hasSpacerAfter and C.hasSpacerBefore
                    // true, so the gap remains between A and C.
                    Item item = items[elementIndex];
                    item.hasSpacerBefore = had_spacer;
                    items[elementIndex] = item;
                }
                if (elementIndex > 0)
                {
                    Item item = items[elementIndex-1];
                    item.hasSpacerAfter = had_spacer;
                    items[elementIndex-1] = item;
                }
            }
            

            needsLayout = visible;
        }
        #endregion

        #region Remove Spacers
        /// <summary>
        /// Clears only this item's trailing flag; if the next item also flags the gap on its
        /// leading side, Layout still sees a spacer there.
        /// </summary>
        public void RemoveSpacerAfterElement(object elementHandle)
        {
            CorrectElementHandles();

            int elementIndex = ((ElementOpaqueHandle)elementHandle).itemIndex;
            if (elementIndex < 0 || elementIndex >= items.Count)
                throw new ArgumentException("index " + elementIndex + " out of range");



            Item item = items[elementIndex];
            if (!item.hasSpacerAfter) return;

            item.hasSpacerAfter = false;
            items[elementIndex] = item;
            needsLayout = visible;
        }

        /// <summary>
        /// Clears only this item's leading flag; a trailing flag on the previous item still puts a
        /// gap there in Layout.
        /// </summary>
        public void RemoveSpacerBeforeElement(object elementHandle)
        {
            CorrectElementHandles();

            int elementIndex = ((ElementOpaqueHandle)elementHandle).itemIndex;
            if (elementIndex < 0 || elementIndex >= items.Count)
                throw new ArgumentException("index " + elementIndex + " out of range");



            Item item = items[elementIndex];
            if (!item.hasSpacerBefore) return;

            item.hasSpacerBefore = false;
            items[elementIndex] = item;
            needsLayout = visible;
        }
        #endregion


        /// <summary>
        /// When the current layout is still valid and shown, this re-aligns the existing content
        /// size in the frame without measuring elements again; otherwise the next Layout applies
        /// the new alignment.
        /// </summary>
        public TextAnchor Alignment 
        {
            get => alignment;
            set 
            {
                if (alignment == value) return;

                alignment = value;
                if (!needsLayout && visible) 
                    contentBounds = Utils.AlignSizeInRect(contentBounds.size, frame, alignment);
            }
        }

        // Rect outlining the contents defined by this layout, relative to its own frame's origin
        public Rect ContentBounds 
        { 
            get
            {
                // Runs Layout lazily, then converts the stored bounds, which are kept in the
                // frame's parent space, into coordinates relative to the frame.
                if (needsLayout && Layout())
                    needsLayout = false;

                Rect result = contentBounds;
                result.x = result.x - frame.x;
                result.y = result.y - frame.y;
                return result;
            }
        }

        public int TotalElementCount => items.Count;
        public int NumVisibleElements => numVisibleElements;

        public Rect Frame 
        {
            // Width and height are floored and the origin is rounded to whole pixels. A size
            // change of one pixel or more forces a new layout, while a pure move only re-aligns.
            // For example, going from 300.4 to 300.9 wide floors to 300 both times, so no layout
            // runs.
            set
            {
                Rect oldFrame = frame;
                frame = value;

                frame.width = Mathf.Floor(frame.width);
                frame.height = Mathf.Floor(frame.height);
                frame.x = Mathf.Round(frame.x);
                frame.y = Mathf.Round(frame.y);

                if (Mathf.Abs(frame.width - oldFrame.width) >= 1f || Mathf.Abs(frame.height - oldFrame.height) >= 1f)
                    needsLayout = visible;
                else if (!needsLayout && visible) 
                    contentBounds = Utils.AlignSizeInRect(contentBounds.size, frame, alignment);
            }
            get => frame;
        }

        public float ElementMarginPercent
        {
            set
			{
                // The value is clamped to 0..1, and a nearly equal value leaves the layout
                // untouched.
                float newValue = Mathf.Clamp01(value);
                if (Mathf.Approximately(elementMarginPercent, newValue)) return;

                elementMarginPercent = newValue;
                needsLayout = visible;
			}

            get => elementMarginPercent;
        }

        public bool Visible 
        {
            set
            {
                // Hiding clears needsLayout and collapses the content to zero size. Showing marks
                // layout as needed, which picks up changes made while hidden, since those skip
                // marking.
                if (visible == value) return;

                visible = value;
                needsLayout = visible;

                if (!visible)
                {
                    contentBounds.size = Vector2.zero;
                    contentBounds = Utils.AlignSizeInRect(contentBounds.size, frame, alignment);
                }
            }

            get => visible;
        }

        /// <summary>
        /// Measures the visible elements, fixes one shared font size and gives each element a frame
        /// relative to contentBounds, which ends in the frame's parent space. It returns true on
        /// every path.
        /// </summary>
        private bool Layout()
        {
            contentBounds.size = Vector2.zero;
            
            // With no visible element, a zero-size content rect is aligned in the frame and no
            // element is touched.
            if (numVisibleElements == 0)
            {
                contentBounds = Utils.AlignSizeInRect(contentBounds.size, frame, alignment);
                return true;
            }

            // Sets the margin between neighbours as a fraction of frame width, rounded up. For
            // example, width 800 at the default 0.00125 gives 1 pixel, and width 400 gives 0.5,
            // rounded up to 1.
            float fpixelMargin = Mathf.Ceil(frame.width * elementMarginPercent);

            // Query desireable dimensions of our elements, we will use these values to determine how we must arrange the elements.
            int numFontBreaks_gibGuaranteedFontSize = int.MaxValue;
            // visibleItems holds copies, so the spacer flags normalised here never change the
            // items list.
            Vector2[] elementDimensionsArray = new Vector2[numVisibleElements];
            Item[] visibleItems = new Item[numVisibleElements];
            {
                contentBounds.width = (numVisibleElements - 1) * fpixelMargin; // set to total margins, we'll be adding widths afterwards

                // Counts the visible non-first elements that have a leading spacer.
                // arrangementBreakIdx keeps the last such position, or numVisibleElements when
                // there is none.
                int numUniqueSpacerArrangements = 0;
                int arrangementBreakIdx = numVisibleElements;

                int actualVisibleElementIdx = 0;

                // Spacer flags of hidden items pass to the next visible item (leading) or the
                // previous visible item (trailing), so hiding an element keeps its gap.
                bool nextSpacerBefore = false;
                bool nextSpacerAfter = false;
                for (int itemIdx = 0; itemIdx < items.Count; ++itemIdx)
                {
                    if (items[itemIdx].hasSpacerBefore)
                        nextSpacerBefore = true;

					if (!items[itemIdx].visible)
					{
                        if (items[itemIdx].hasSpacerAfter)
                            nextSpacerAfter = true;
                        continue;
                    }

                    visibleItems[actualVisibleElementIdx] = items[itemIdx];

                    visibleItems[actualVisibleElementIdx].hasSpacerBefore = nextSpacerBefore;
                    nextSpacerBefore = false;

                    if (actualVisibleElementIdx != 0)
                    {
                        if (visibleItems[actualVisibleElementIdx].hasSpacerBefore)
                        {
                            arrangementBreakIdx = actualVisibleElementIdx;
                            ++numUniqueSpacerArrangements;
                        }

                        // The previous visible item's trailing flag is settled only now, after any
                        // hidden items between the two have been seen.
                        visibleItems[actualVisibleElementIdx - 1].hasSpacerAfter = nextSpacerAfter;
                    }
                    nextSpacerAfter = visibleItems[actualVisibleElementIdx].hasSpacerAfter;


                    // Aside from the margins, the caller's 'frame.width' is always the upper bounds on the widths our elements are allowed to occupy
                    // By constraining all our elements to the min font size (if so constrained), we should acquire the most uniform look (what about lots of single-character elements being bundled together though?)
                    int numFontBreaks;
                    // First pass: each element may use the whole frame width. The smallest
                    // positive numFontBreaks reported is kept for all elements, and the row height
                    // is the tallest element's.
                    Vector2 dimensions = items[itemIdx].element.GetSizeThatFits(frame.width, null, fontMinSize, fontMaxSize, out numFontBreaks);
                    contentBounds.width += dimensions.x;

                    if (numFontBreaks > 0 && numFontBreaks < numFontBreaks_gibGuaranteedFontSize)
                        numFontBreaks_gibGuaranteedFontSize = numFontBreaks;
                    if (dimensions.y > contentBounds.height)
                        contentBounds.height = dimensions.y;

                    elementDimensionsArray[actualVisibleElementIdx] = dimensions;
                    ++actualVisibleElementIdx;
                }
                // The final visible item's trailing flag also takes in any hidden items after it.
                visibleItems[actualVisibleElementIdx - 1].hasSpacerAfter = nextSpacerAfter;

                // If our requested elements exceed our bounds, scale them all down horizontally (proportionally) so that they all fit width-to-width
                if (contentBounds.width > frame.width)
                {
                    // Overflow pass: each element is measured again with a width budget
                    // proportional to its first-pass width. For example, with frame 300, desired
                    // widths 200 and 200 and a 1-pixel margin total 401, so each element is
                    // offered 300*200/401, about 149.6. The font value and the height are
                    // recomputed from this pass.
                    float rawTotalWidth = contentBounds.width;

                    // Restart font break calc'n
                    numFontBreaks_gibGuaranteedFontSize = int.MaxValue;
                    contentBounds.width = (numVisibleElements - 1) * fpixelMargin; // set to total margins, we'll be adding widths afterwards
                    contentBounds.height = 0f;
                    for (int i = 0; i < visibleItems.Length; ++i)
                    {
                        int numFontBreaks;
                        Vector2 dimensions = visibleItems[i].element.GetSizeThatFits(frame.width * elementDimensionsArray[i].x / rawTotalWidth, null, fontMinSize, fontMaxSize, out numFontBreaks);
                        contentBounds.width += dimensions.x;

                        if (numFontBreaks > 0 && numFontBreaks < numFontBreaks_gibGuaranteedFontSize)
                            numFontBreaks_gibGuaranteedFontSize = numFontBreaks;
                        if (dimensions.y > contentBounds.height)
                            contentBounds.height = dimensions.y;

                        elementDimensionsArray[i].x = dimensions.x;
                    }
                }

                // Now that we've bounded the real width, align + follow spacer logic
                contentBounds = Utils.AlignSizeInRect(contentBounds.size, frame, alignment);

                Vector2 rollingElementPosition = Vector2.zero;
                // totalWidthLeft counts down as elements are placed; at the break it gives the x
                // that makes the remaining elements end at the frame's right edge.
                float totalWidthLeft = contentBounds.width;

                // Any spacer widens contentBounds to the full frame. A leading spacer right-aligns
                // the row, spacers on both ends centre it, and a trailing one alone keeps it at
                // the left. A single interior break with no edge spacers splits the row, while
                // edge spacers or several breaks disable the split.
                if (visibleItems[0].hasSpacerBefore || visibleItems[visibleItems.Length - 1].hasSpacerAfter || numUniqueSpacerArrangements != 0)
                {
                    if (visibleItems[0].hasSpacerBefore || visibleItems[visibleItems.Length - 1].hasSpacerAfter || numUniqueSpacerArrangements != 1)
                        arrangementBreakIdx = numVisibleElements;

                    if (visibleItems[0].hasSpacerBefore && visibleItems[visibleItems.Length - 1].hasSpacerAfter)
                        rollingElementPosition.x += (frame.width - contentBounds.width) / 2f;
                    else if (visibleItems[0].hasSpacerBefore)
                        rollingElementPosition.x += frame.width - contentBounds.width;


                    contentBounds.x = frame.x;
                    contentBounds.width = frame.width;
                }
            
                for (int i = 0; i < visibleItems.Length; ++i)
                {
                    // For example, with frame 500, widths 100 and 150, margin 1 and a break at 1,
                    // the content width is 251. After the first element totalWidthLeft is 150, so
                    // the second element starts at 350 and ends at 500.
                    if (arrangementBreakIdx == i)
                        rollingElementPosition.x = frame.width - totalWidthLeft;


                    // Min and max are both pinned to the shared value, or both set to null when no
                    // element reported a positive one.
                    visibleItems[i].element.FontMinSize = numFontBreaks_gibGuaranteedFontSize == int.MaxValue ? (int?) null : numFontBreaks_gibGuaranteedFontSize;
                    visibleItems[i].element.FontMaxSize = numFontBreaks_gibGuaranteedFontSize == int.MaxValue ? (int?) null : numFontBreaks_gibGuaranteedFontSize;
                    // Element frames are relative to contentBounds, which Render uses as the GUI
                    // group, and every element gets the full row height.
                    visibleItems[i].element.Frame = new Rect { position = rollingElementPosition, width = elementDimensionsArray[i].x, height = contentBounds.height };

                    float widthOccupied = elementDimensionsArray[i].x + fpixelMargin;
                    rollingElementPosition.x += widthOccupied;
                    totalWidthLeft -= widthOccupied;
                }
			}
            return true;
        }

        public bool NeedsLayout => needsLayout;

        public void Render()
		{
            if (!visible) return;


            // Since we only allow our elements to be rendered inside our frame, our frame must unconditionally be within the bounds of GUI.contentRect
            if (needsLayout && Layout())
                needsLayout = false;

            if (needsLayout) return;
            // If we've reached this point, our content within ContentBounds is now definitely valid

            bool wasElementAcceptsUserInput = true;
            // GUI.BeginGroup makes element frames relative to contentBounds and clips drawing to
            // it, and the EndGroup below must pair with it.
            global::UnityEngine.GUI.BeginGroup(contentBounds);
            {
                for (int itemIdx = 0; itemIdx < items.Count; ++itemIdx)
                {
                    if (items[itemIdx].element != null && items[itemIdx].visible)
                    {
                        IElement element = items[itemIdx].element;
                        // Input is only ever switched off here, never on, and each element's own
                        // setting is restored after it renders.
                        wasElementAcceptsUserInput = element.AcceptsUserInput;
                        if (element.AcceptsUserInput && !AcceptsUserInput)
                            element.AcceptsUserInput = false;

                        element.Render();

                        element.AcceptsUserInput = wasElementAcceptsUserInput;
                    }
                }
            }
            global::UnityEngine.GUI.EndGroup();
        }

        /// <summary>
        /// Returns false when the state is unchanged. Only real elements count towards
        /// numVisibleElements, so toggling a placeholder changes only its flag.
        /// </summary>
        public bool SetElementShown(object elementHandle, bool shown)
        {
            CorrectElementHandles();

            int elementIndex = ((ElementOpaqueHandle)elementHandle).itemIndex;
            if (elementIndex < 0 || elementIndex >= items.Count)
                throw new ArgumentException("index " + elementIndex + " out of range");



            Item i = items[elementIndex];
            bool isDifferent = i.visible != shown;
            if (!isDifferent) return false;

            i.visible = shown;
            if (i.element != null)
            {
                if (i.visible) ++numVisibleElements;
                else --numVisibleElements;
            }
            items[elementIndex] = i;
            needsLayout = visible;
            return true;
        }

        /// <summary>
        /// The element must implement IHavingState&lt;S&gt;, otherwise the cast throws.
        /// </summary>
        public void SetElementState<S>(object elementHandle, S newState)
        {
            CorrectElementHandles();

            int elementIndex = ((ElementOpaqueHandle)elementHandle).itemIndex;
            if (elementIndex < 0 || elementIndex >= items.Count)
                throw new ArgumentException("index " + elementIndex + " out of range");



            ((IHavingState<S>)items[elementIndex].element).State = newState;
        }


        /// <summary>
        /// A hidden layout returns contentBounds, which is zero-sized after hiding. A hidden
        /// element gets a zero-size rect at the content's right edge. Otherwise the layout is
        /// brought up to date and the group-relative frame is shifted back to parent space.
        /// </summary>
        public Rect GetElementFrame(object elementHandle)
		{
            CorrectElementHandles();

            int elementIndex = ((ElementOpaqueHandle)elementHandle).itemIndex;
            if (elementIndex < 0 || elementIndex >= items.Count)
                throw new ArgumentException("index " + elementIndex + " out of range");

            if (!visible) return contentBounds;


            if (!items[elementIndex].visible)
                return new Rect { x = contentBounds.xMax, y = contentBounds.y, size = Vector2.zero };


            if (needsLayout && Layout())
                needsLayout = false;

            // Converted back from group-relative to the same parent space as Frame.
            Rect result = items[elementIndex].element.Frame;
            result.x += contentBounds.x;
            result.y += contentBounds.y;
            return result;
        }

        /// <summary>
        /// Sets each live handle's index to its item's position; handles of removed items are no
        /// longer in the list and keep int.MinValue. With force, the rewrite runs even when nothing
        /// is flagged.
        /// </summary>
        private void CorrectElementHandles(bool force = false)
        {
            if (!force && !elementHandlesNeedCorrecting) return;

            elementHandlesNeedCorrecting = false;
            for (int i = 0; i < items.Count; ++i)
                if (items[i].elementHandle != null)
                    items[i].elementHandle.itemIndex = i;
        }

        
        /// <summary>
        /// Starts true so that the first Render, ContentBounds or GetElementFrame call lays out.
        /// </summary>
        private bool needsLayout = true;


        /// <summary>
        /// Ordered left to right and includes hidden items; a placeholder only ever exists as the
        /// sole item.
        /// </summary>
        private readonly List<Item> items = new List<Item>();
        private float elementMarginPercent = 0.00125f;
        private TextAnchor alignment = TextAnchor.MiddleCenter;
        private bool visible = true;

        private Rect frame;
        /// <summary>
        /// Kept in the same parent space as frame rather than relative to it; ContentBounds
        /// converts it.
        /// </summary>
        private Rect contentBounds;
        private bool elementHandlesNeedCorrecting = false;
        /// <summary>
        /// Counts visible items that hold a real element, and Layout sizes its arrays from it.
        /// </summary>
        private int numVisibleElements = 0;

        private int? fontMinSize;
        private int? fontMaxSize;
    }
}
