/*
 * Builds an immediate-mode popup menu that draws a list of text items, separators and nested
 * submenus, with optional arrow and mouse-wheel scrolling and side-panel descriptions. Adding
 * items or changing settings only marks the list as needing layout. Layout then measures the rows,
 * CalculateRectangles fits the box into the frame around Offset, ScrollList picks the window of
 * rows to draw, and LayoutDescriptionsAndSubmenus places descriptions and submenu offsets.
 * PassOnGUI draws the rows on each GUI pass, reports clicks through ItemSelectionHandler and
 * LastSelectedItemData, and runs the open submenu's OnGUI from inside its own. Each submenu is
 * another instance whose host is told of its layout-state changes, so the root reports NeedsLayout
 * while any submenu still waits for layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TeldeTix.UnityEngine;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;

/// <summary>
/// Instances made with the public constructor are root menus with a tip graphic. Submenus are
/// created by AddSubmenuItem with this list as host and have no tip.
/// </summary>
public class DropdownList : SVGUIElement
{
	/// <summary>
	/// Padding around the rows and at each side of the text, as a fraction of the tallest row;
	/// Layout floors the result.
	/// </summary>
	protected const float paddingPercent = 0.4f;
	/// <summary>
	/// Delay in seconds between the pointer entering a scroll arrow and the first automatic scroll
	/// step.
	/// </summary>
	protected const float timeToWaitPriorToScrolling = 0.3f;
	/// <summary>
	/// Interval in seconds between further automatic scroll steps while the pointer stays on an
	/// arrow.
	/// </summary>
	protected const float secondsPerScrolling = 0.12f;
	/// <summary>
	/// Scales the wheel delta into pixels; a row scrolls once the accumulated amount reaches one
	/// row height.
	/// </summary>
	protected const float scrollWheelSpeedMultiplier = 4f;

	public delegate void OnItemHover(DropdownList sender, Item item);
	public delegate void OnItemSelect(DropdownList sender, Item item);
	/// <summary>
	/// Raised from PassOnGUI when a non-submenu item that accepts input is clicked. Clicks inside a
	/// submenu raise that submenu instance's own event and reach this list only through
	/// LastSelectedItemData.
	/// </summary>
	public event OnItemSelect ItemSelectionHandler;

	/// <summary>
	/// Anchor of the list in frame coordinates; for a root list the tip is centred on it (see
	/// CalculateRectangles).
	/// </summary>
	protected Vector2 offset = new Vector2(0, 0);
	/// <summary>
	/// Every entry in insertion order, separators included. items holds the same entries without
	/// separators, so ItemCount and GetItemAt index real items only.
	/// </summary>
	private readonly List<AdvancedItem> allItems = new List<AdvancedItem>();
	private readonly List<AdvancedItem> items = new List<AdvancedItem>();
	/// <summary>
	/// Rebuilt from allItems by each Layout: hidden items are dropped and separators are kept only
	/// between two shown items. All scroll indices refer to this list.
	/// </summary>
	private List<AdvancedItem> visibleItems = new List<AdvancedItem>();
	/// <summary>
	/// Box behind the rows, in frame coordinates. Row rects are local to it because PassOnGUI draws
	/// them inside a GUI group.
	/// </summary>
	protected Rect itemsRect = new Rect(0f, 0f, 0f, 0f);
	/// <summary>
	/// The tip graphic's rect. Its size stays zero for submenus, which turns off the tip offsets in
	/// CalculateRectangles.
	/// </summary>
	protected Rect itemsTopRect = new Rect(0f, 0f, 0f, 0f);
	protected int itemFontSize = 14;
	protected GUIStyle itemStyle = new GUIStyle();
	protected GUIStyle inactiveItemStyle = new GUIStyle();
	protected GUIStyle hoveredItemStyle;
	protected Texture itemsBackground;
	protected Texture itemsBackgroundTop;
	protected Texture itemsBackgroundBottom;
	protected float padding;
	/// <summary>
	/// Inclusive range of visibleItems drawn this pass; both are -1 until the first layout.
	/// </summary>
	protected int firstItemIndexToDraw = -1;
	protected int lastItemIndexToDraw = -1;
	/// <summary>
	/// Data of the last clicked item, here or in any submenu. It is cleared whenever the list
	/// becomes visible again.
	/// </summary>
	private object lastSelectedItemData;

	/// <summary>
	/// Data of the item under the pointer during the last PassOnGUI; a submenu's hovered item wins
	/// over its parent row.
	/// </summary>
	private object hoveredItemData;

	/// <summary>
	/// When true the list opens upward, with its tip below the rows.
	/// </summary>
	protected bool tipIsAtBottom;
	protected float minWidth;
	/// <summary>
	/// Whether the box fits vertically inside the frame after CalculateRectangles, including after
	/// it has been trimmed to a scroll window.
	/// </summary>
	protected bool fitsIntoFrame;
	/// <summary>
	/// Number of rows the scroll window holds, arrow rows included; ScrollList subtracts the arrows
	/// from it.
	/// </summary>
	protected int totalItemCountToDraw;
	/// <summary>
	/// Time.time at which the hovered arrow next scrolls.
	/// </summary>
	protected float waitingEndTime;
	protected GUIStyle arrowItemStyle;
	protected GUIContent arrowUpGUIContent;
	protected GUIContent arrowDownGUIContent;
	protected bool isScrollable;
	/// <summary>
	/// Tallest measured row. In scrollable mode every row and arrow uses this height, so the window
	/// math can count rows.
	/// </summary>
	protected float maxItemHeight;
	/// <summary>
	/// Arrow rows reuse AdvancedItem only for Rect and Visible and are never put in any item list.
	/// </summary>
	private AdvancedItem arrowUp;
	private AdvancedItem arrowDown;
	protected ScrollingState scrollingState;
	protected float scrollWheelAmount;
	/// <summary>
	/// Parent list that is notified through SetNeedsLayout; null for a root list.
	/// </summary>
	private readonly DropdownList host;
	/// <summary>
	/// Submenu currently drawn beside this list. While it is set, this list's rows are drawn as
	/// labels and its arrows do not react.
	/// </summary>
	private DropdownList currentlyShownSubmenu;
	/// <summary>
	/// Count of submenus that reported needing layout and have not yet reported being laid out.
	/// </summary>
	private int numSubmenusNeedingLayout;

	private Texture submenuHintIcon;
	private Texture submenuHintIconOver;

	/// <summary>
	/// Loaded on first use and reloaded if the texture has since been destroyed; the hover version
	/// below works the same way.
	/// </summary>
	private Texture SubmenuHintIcon
	{
		get
		{
			if (submenuHintIcon == null)
			{
				submenuHintIcon = Resources.Load<Texture>(@"gui/arrow_right");
			}
			return submenuHintIcon;
		}
	}

	private Texture SubmenuHintIconOver
	{
		get
		{
			if (submenuHintIconOver == null)
			{
				submenuHintIconOver = Resources.Load<Texture>(@"gui/white_arrow_right");
			}
			return submenuHintIconOver;
		}
	}

	private static UnityEngine.GUIStyle commonStandardDescriptionStyle;
	private static UnityEngine.GUIStyle commonAltDescriptionStyle;
	private GUIStyle altDescriptionStyle;
	/// <summary>
	/// Per-list copy of the shared flipped style, so font size and wordWrap changes made for this
	/// list leave other lists alone. It is rebuilt when its background is gone.
	/// </summary>
	private GUIStyle AltDescriptionStyle
	{
		get
		{
			if (altDescriptionStyle == null || altDescriptionStyle.normal.background == null)
			{
				altDescriptionStyle = new GUIStyle(CommonAltDescriptionStyle);
				SetDescriptionStyleFontSize(altDescriptionStyle, itemFontSize + 1);
			}
			return altDescriptionStyle;
		}
	}
	private GUIStyle standardDescriptionStyle;
	/// <summary>
	/// Per-list copy of the shared standard description style, rebuilt when its background texture
	/// is missing. Its font is one size above the item font.
	/// </summary>
	private GUIStyle StandardDescriptionStyle
	{
		get
		{
			if (standardDescriptionStyle == null || standardDescriptionStyle.normal.background == null)
			{
				standardDescriptionStyle = new GUIStyle(CommonStandardDescriptionStyle);
				SetDescriptionStyleFontSize(standardDescriptionStyle, itemFontSize + 1);
			}
			return standardDescriptionStyle;
		}
	}

	/// <summary>
	/// Shared description panel style: a nine-slice background made more opaque by
	/// ChangeTransparency, and white word-wrapped text that overflows rather than being clipped at
	/// the rect edge.
	/// </summary>
	private static UnityEngine.GUIStyle CommonStandardDescriptionStyle
	{
		get
		{
			if (commonStandardDescriptionStyle == null || commonStandardDescriptionStyle.normal.background == null)
			{
				commonStandardDescriptionStyle = new UnityEngine.GUIStyle();
				commonStandardDescriptionStyle.normal.background = ChangeTransparency(TeldeTix.Resources.Load<Texture2D>(@"gui/MainMenu/MMOverItem"), 1.8f);
				commonStandardDescriptionStyle.hover.background = commonStandardDescriptionStyle.normal.background;
				commonStandardDescriptionStyle.border.left = 15;
				commonStandardDescriptionStyle.border.top = 36;
				commonStandardDescriptionStyle.border.bottom = 2;
				commonStandardDescriptionStyle.border.right = 1;
				commonStandardDescriptionStyle.normal.textColor = Color.white;
				commonStandardDescriptionStyle.clipping = TextClipping.Overflow;
				commonStandardDescriptionStyle.alignment = TextAnchor.MiddleLeft;
				commonStandardDescriptionStyle.wordWrap = true;
			}
			return commonStandardDescriptionStyle;
		}
	}
	
	/// <summary>
	/// Copies the standard style, then swaps in the flipped texture and swaps the top and bottom
	/// borders to match it. It is used when a description would run past the bottom of the frame.
	/// </summary>
	private static UnityEngine.GUIStyle CommonAltDescriptionStyle
	{
		get
		{
			if (commonAltDescriptionStyle == null || commonAltDescriptionStyle.normal.background == null)
			{
				commonAltDescriptionStyle = new UnityEngine.GUIStyle(CommonStandardDescriptionStyle);
				commonAltDescriptionStyle.normal.background = ChangeTransparency(TeldeTix.Resources.Load<Texture2D>(@"gui/MainMenu/MMOverItemFlipped"), 1.8f);
				commonAltDescriptionStyle.hover.background = commonAltDescriptionStyle.normal.background;
				commonAltDescriptionStyle.border.top = 2;
				commonAltDescriptionStyle.border.bottom = 36;
			}
			return commonAltDescriptionStyle;
		}
	}


	/// <summary>
	/// Sets the font and derives padding from its line height: the left padding also clears the
	/// left border, and the bottom padding is at least 22. With a line height of 16 and border.left
	/// 15, the padding becomes 31 left, 16 right, 16 top and 22 bottom.
	/// </summary>
	private static void SetDescriptionStyleFontSize(GUIStyle style, int fontSize)
	{
		style.font = Calc.DefaultFontProvider.GetFont(fontSize);
		style.padding.left = style.border.left + (int)style.lineHeight;
		style.padding.right = (int)style.lineHeight;
		style.padding.top = (int)style.lineHeight;
		style.padding.bottom = Math.Max((int)style.lineHeight, 22);
	}

	private static UnityEngine.GUIStyle separatorStyle;
	/// <summary>
	/// Builds a 16 by 2 texture in code: one dim column at each end (alpha 0.3 on the left, 0.6 on
	/// the right) and alpha 0.75 between. The one-pixel borders mean only the middle stretches with
	/// width.
	/// </summary>
	private static UnityEngine.GUIStyle SeparatorStyle
	{
		get
		{
			if (separatorStyle == null || separatorStyle.normal.background == null || separatorStyle.hover.background == null)
			{
				separatorStyle = new UnityEngine.GUIStyle();
				separatorStyle.border.left = 1;
				separatorStyle.border.right = 1;
				Texture2D separatorTexture = new Texture2D(16, 2, TextureFormat.ARGB32, false);
				Color baseColor = new Color(0.258f, 0.262f, 0.266f, 0.75f);
				Color edgeColor = baseColor;
				edgeColor.a = 0.3f;
				Color inset3 = baseColor;
				inset3.a = 0.6f;
				for (int x = 0; x < separatorTexture.width; x++)
				{
					for (int y = 0; y < separatorTexture.height; y++)
					{
						Color finalColor = baseColor;

						if (x < separatorStyle.border.left)
						{
							finalColor = edgeColor;
						}
						else if (x >= separatorTexture.width - separatorStyle.border.right)
						{
							finalColor = inset3;
						}

						separatorTexture.SetPixel(x, y, finalColor);
						separatorTexture.SetPixel(x, y, finalColor);
					}
				}

				separatorTexture.Apply();
				// Kept across scene loads so the cached static style keeps a valid background.
				GameObject.DontDestroyOnLoad(separatorTexture);
				separatorStyle.normal.background = separatorTexture;
				separatorStyle.hover.background = separatorTexture;
				// Parity check: if fullHeight and the texture height differ in odd/even,
				// fullHeight grows by one so the texture can sit exactly centred. Here 6 + 2 = 8
				// and both are even, so top and bottom padding become 4 - 1 = 3 and the row is 8
				// high.
				int paddingAmountForCenter = 6;
				int fullHeight = paddingAmountForCenter + separatorTexture.height;
				bool incEven = (separatorTexture.height & 1) == 0;
				bool fullEven = (fullHeight & 1) == 0;
				if (separatorTexture.height > 1)
				{
					if ((incEven && !fullEven) || (!incEven && fullEven))
					{
						fullHeight++;
					}
				}
				separatorStyle.padding.top = (fullHeight / 2) - (separatorTexture.height / 2);
				separatorStyle.padding.bottom = separatorStyle.padding.top;
				separatorStyle.padding.left = 4;
				separatorStyle.padding.right = 4;
				separatorStyle.fixedHeight = fullHeight;
				separatorStyle.stretchWidth = true;
				separatorStyle.stretchHeight = false;
			}

			return separatorStyle;
		}
	}

	/// <summary>
	/// Returns a new texture in which each non-transparent pixel moves toward full opacity: alpha
	/// gains (1 - alpha) / changeAmount. With alpha 0.4 and 1.8 the result is 0.4 + 0.6 / 1.8 ≈
	/// 0.73. Pixels at or below 0.01 alpha stay as they are, so fully clear areas remain clear. The
	/// source texture must be readable for GetPixels.
	/// </summary>
	static Texture2D ChangeTransparency(Texture2D sourceTex, float changeAmount)
	{
		Texture2D toReturn = new Texture2D(sourceTex.width, sourceTex.height, TextureFormat.ARGB32, false);
		Color[] pixelsToEdit = sourceTex.GetPixels();

		for (int i = 0; i < pixelsToEdit.Length; i++)
		{
			if (pixelsToEdit[i].a > 0.01f)
			{
				pixelsToEdit[i].a = Mathf.Clamp01(pixelsToEdit[i].a + ((1f - pixelsToEdit[i].a) / changeAmount));
			}
		}

		toReturn.SetPixels(pixelsToEdit);
		toReturn.Apply();
		GameObject.DontDestroyOnLoad(toReturn);
		return toReturn;
	}
	/// <summary>
	/// Draws the separator texture at its own 2-pixel height, inset by the style's side padding and
	/// centred vertically in the row. The shared style's fixedHeight is the full row height used
	/// for measuring, so it is swapped to the texture height for the GUI.Box call and restored
	/// afterwards.
	/// </summary>
	private void DrawSeparator(Rect rect)
	{
		rect.x += SeparatorStyle.padding.left;
		rect.width -= SeparatorStyle.padding.right + SeparatorStyle.padding.left;

		rect.y = rect.y + (rect.height / 2f) - (SeparatorStyle.normal.background.height / 2f);
		rect.height = SeparatorStyle.normal.background.height;
		float originalFixedHeight = SeparatorStyle.fixedHeight;
		SeparatorStyle.fixedHeight = SeparatorStyle.normal.background.height;
		GUI.Box(rect, GUIContent.none, SeparatorStyle);
		SeparatorStyle.fixedHeight = originalFixedHeight;
	}

	/// <summary>
	/// Returns the offered size unchanged; the list sizes itself in Layout instead.
	/// </summary>
	public override Vector2 GetSizeThatFits(Vector2 size)
	{
		return size;
	}

	/// <summary>
	/// Measures one entry and appends it. The row is 1.5 times the content height, the box widens
	/// to the widest row, and maxItemHeight and the summed height grow. A submenu item reserves
	/// room for the hint arrow, sized to content height / 1.8 at the icon's aspect ratio: a
	/// 20-pixel text row gives a row 30 high and an icon about 11 high. Only sizes are set here;
	/// Layout assigns positions.
	/// </summary>
	private void AddVisibleItem(AdvancedItem item)
	{
		float submenuIconAspectRatio = 0f;
		// Reset so a row without a submenu keeps a zero-height hint rect, which layout and drawing
		// treat as having no icon.
		item.SubmenuHintIconRect = new Rect();

		if (item.Submenu != null)
		{
			Texture submenuHint = SubmenuHintIcon;
			if (submenuHint != null)
			{
				submenuIconAspectRatio = (float)submenuHint.width / (float)submenuHint.height;
			}
		}
		Rect rect = new Rect();
		Vector2 v = new Vector2();

		if (item.IsSeparator)
		{
			v = SeparatorStyle.CalcSize(GUIContent.none);
		}
		else
		{
			v = itemStyle.CalcSize(new GUIContent(item.Text));
		}
		if (submenuIconAspectRatio != 0f)
		{
			item.SubmenuHintIconRect.height = v.y / 1.8f;
			item.SubmenuHintIconRect.width = item.SubmenuHintIconRect.height * submenuIconAspectRatio;

			v.x += item.SubmenuHintIconRect.width;
		}
		if (itemsRect.width < v.x)
		{
			itemsRect.width = v.x;
		}
		rect.height = v.y * 1.5f;
		if (rect.height > maxItemHeight)
		{
			maxItemHeight = rect.height;
		}
		item.Rect = rect;
		itemsRect.height += rect.height;

		visibleItems.Add(item);
	}

	/// <summary>
	/// Full layout. Settings are pushed to submenus first and scrolling is reset. Side padding on
	/// the styles is zeroed so measured widths exclude it; the padding derived from the tallest row
	/// is written back once positions are fixed.
	/// </summary>
	protected override void Layout()
	{
		for (int i = 0; i < this.allItems.Count; i++)
		{
			AdvancedItem item = this.allItems[i];
			if (item.Submenu != null)
			{
				item.Submenu.Frame = frame;
				item.Submenu.MinWidth = minWidth;
				item.Submenu.FontSize = itemFontSize;
				item.Submenu.IsScrollable = isScrollable;
			}
		}

		scrollingState = ScrollingState.None;
		scrollWheelAmount = 0f;

		bounds = frame;
		bounds.x = 0f;
		bounds.y = 0f;
		itemsRect.height = 0f;
		itemsRect.width = 0f;

		Rect rect = new Rect(0f, 0f, 0f, 0f);

		itemStyle.padding.left = 0;
		itemStyle.padding.right = 0;
		inactiveItemStyle.padding.left = 0;
		inactiveItemStyle.padding.right = 0;
		hoveredItemStyle.padding.left = 0;
		hoveredItemStyle.padding.right = 0;
		arrowItemStyle.padding.left = 0;
		arrowItemStyle.padding.right = 0;

		Vector2 v = new Vector2(0f, 0f);
		
		maxItemHeight = 0f;

		visibleItems.Clear();

		AdvancedItem separatorItem = null;

		// Separators are held back until a shown item follows. Leading, trailing and repeated
		// separators, and those next to only hidden items, therefore never appear.
		for (int i = 0; i < this.allItems.Count; i++)
		{
			if (this.allItems[i].IsSeparator)
			{
				if (visibleItems.Count == 0 || visibleItems[visibleItems.Count - 1].IsSeparator)
				{
					continue;
				}
				separatorItem = this.allItems[i];
			}
			else if (this.allItems[i].Visible)
			{
				if (separatorItem != null)
				{
					AddVisibleItem(separatorItem);
					separatorItem = null;
				}
				AddVisibleItem(this.allItems[i]);
			}
		}

		// In scrollable mode the arrows are measured too and every row uses the tallest height, so
		// the box height is simply rows times maxItemHeight.
		if (isScrollable)
		{
			v = arrowItemStyle.CalcSize(arrowUpGUIContent);
			if (itemsRect.width < v.x)
			{
				itemsRect.width = v.x;
			}
			rect.height = v.y * 1.5f;
			arrowUp.Rect = rect;
			if (rect.height > maxItemHeight)
			{
				maxItemHeight = rect.height;
			}
	
			v = arrowItemStyle.CalcSize(arrowDownGUIContent);
			if (itemsRect.width < v.x)
			{
				itemsRect.width = v.x;
			}
			rect.height = v.y * 1.5f;
			arrowDown.Rect = rect;
			if (rect.height > maxItemHeight)
			{
				maxItemHeight = rect.height;
			}
	
			itemsRect.height = visibleItems.Count * maxItemHeight;

		}
		// With a tallest row of 30, padding is floor(12.0) = 12, and the box gains 24 in width
		// and, later, 24 in height.
		padding = Mathf.Floor(paddingPercent * maxItemHeight);

		if (itemsRect.width < minWidth)
		{
			itemsRect.width = minWidth;
		}
		
		itemsRect.width += padding * 2f;

		rect.width = itemsRect.width;

		rect.y = padding;
		// Rows stack downward from the top padding. A submenu hint icon is right-aligned inside
		// the right padding and centred vertically in its row.
		for (int i = 0; i < visibleItems.Count; i++)
		{
			rect.height = isScrollable ? maxItemHeight : visibleItems[i].Rect.height;
			Rect hintRect = visibleItems[i].SubmenuHintIconRect;
			if (hintRect.height != 0f)
			{
				hintRect.x = rect.width - padding - hintRect.width;
				hintRect.y = rect.y + ((rect.height - hintRect.height) / 2f);
				visibleItems[i].SubmenuHintIconRect = hintRect;
			}
			visibleItems[i].Rect = rect;
			rect.y += rect.height;
		}

		// Both arrows start at the first row position; ScrollList moves them when scrolling is
		// needed.
		if (isScrollable)
		{
			rect.y = padding;
			rect.height = maxItemHeight;
			arrowUp.Rect = rect;
			arrowDown.Rect = rect;
		}

		itemsRect.height += padding * 2f;

		// Must run before the padding is put back on the styles and before descriptions are
		// placed, since both depend on the final itemsRect.
		CalculateRectangles();

		itemStyle.padding.left = (int)padding;
		itemStyle.padding.right = (int)padding;
		inactiveItemStyle.padding.left = (int)padding;
		inactiveItemStyle.padding.right = (int)padding;
		hoveredItemStyle.padding.left = (int)padding;
		hoveredItemStyle.padding.right = (int)padding;
		arrowItemStyle.padding.left = (int)padding;
		arrowItemStyle.padding.right = (int)padding;

		LayoutDescriptionsAndSubmenus();
	}

	/// <summary>
	/// Positions the box and tip against Offset and the frame, then decides whether everything fits
	/// or a scroll window is needed. bounds is reset to the frame at the origin first and ends as
	/// the box plus the tip.
	/// </summary>
	protected void CalculateRectangles()
	{
		if (isScrollable)
		{
			itemsRect.height = visibleItems.Count * maxItemHeight + padding * 2f;
		}

		bounds = frame;
		bounds.x = 0f;
		bounds.y = 0f;
		// With a tip, the box shifts left by half the tip width plus padding, so the tip (placed
		// padding in from the box's left edge) is centred on offset.x. Without a tip, the box
		// starts padding above offset.y, so its first row lines up with offset.y.
		itemsRect.x = bounds.x + offset.x;
		if (itemsTopRect.width != 0f)
		{
			itemsRect.x -= itemsTopRect.width / 2f + padding;
		}
		itemsRect.y = bounds.y + offset.y + (itemsTopRect.height != 0f ? itemsTopRect.height : -padding);

		itemsTopRect.x = itemsRect.x + padding;
		itemsTopRect.y = bounds.y + offset.y;

		// Keeps the box inside the frame horizontally. It is pushed left from the right edge while
		// the tip stays at least padding inside the box's right side, or it is clamped to the left
		// edge and the tip moves with it.
		if (itemsRect.x + itemsRect.width > bounds.x + bounds.width)
		{
			itemsRect.x = bounds.x + bounds.width - itemsRect.width;

			if (itemsTopRect.width != 0f)
			{
				if (itemsTopRect.x + itemsTopRect.width > itemsRect.x + itemsRect.width - padding)
				{
					itemsTopRect.x = itemsRect.x + itemsRect.width - padding - itemsTopRect.width;
				}
			}
		}
		else if (itemsRect.x < bounds.x)
		{
			itemsRect.x = bounds.x;
			itemsTopRect.x = itemsRect.x + padding;
		}
		
		// Opening upward places the box above the tip, which ends at offset.y.
		if(tipIsAtBottom)
		{
			itemsRect.y = bounds.y + offset.y - itemsRect.height - itemsTopRect.height;
			itemsTopRect.y = bounds.y + offset.y - itemsTopRect.height;
			fitsIntoFrame = itemsRect.y >= bounds.y;
		}
		else
		{
			fitsIntoFrame = itemsRect.y + itemsRect.height <= bounds.y + bounds.height;
		}
		
		// Trims the window by enough rows to cover the overflow. With 10 rows of 30 overflowing by
		// 45, ceil(45 / 30) = 2 rows go and 8 remain, and the box becomes 2 * padding + 240 high.
		// An upward list is then rebuilt above the tip and scrolled to its end; a downward one
		// starts at the top. If no row would remain, all rows are drawn without arrows and
		// fitsIntoFrame stays false.
		if (!fitsIntoFrame && isScrollable)
		{
			if (tipIsAtBottom)
			{
				firstItemIndexToDraw = 0;
				lastItemIndexToDraw = 0;
		
				float deficit = bounds.y - itemsRect.y;
				totalItemCountToDraw = visibleItems.Count - Mathf.CeilToInt(deficit / maxItemHeight);
				if (totalItemCountToDraw > 0)
				{
					fitsIntoFrame = true;
					itemsRect.height = padding * 2f + (totalItemCountToDraw * maxItemHeight);
					itemsRect.y = bounds.y + offset.y - itemsRect.height - itemsTopRect.height;
					ScrollList(visibleItems.Count);
				}
			}
			else
			{
				firstItemIndexToDraw = 0;
				lastItemIndexToDraw = 0;
				
				float deficit = itemsRect.y + itemsRect.height - (bounds.y + bounds.height);
				totalItemCountToDraw = visibleItems.Count - Mathf.CeilToInt(deficit / maxItemHeight);
				if (totalItemCountToDraw > 0)
				{
					fitsIntoFrame = true;
					itemsRect.height = padding * 2f + (totalItemCountToDraw * maxItemHeight);
					ScrollList(0);
				}
			}
			
			if (!fitsIntoFrame)
			{
				firstItemIndexToDraw = 0;
				lastItemIndexToDraw = visibleItems.Count - 1;
				totalItemCountToDraw = visibleItems.Count;
				arrowUp.Visible = false;
				arrowDown.Visible = false;
			}
		}
		else
		{
			firstItemIndexToDraw = 0;
			lastItemIndexToDraw = visibleItems.Count - 1;
			totalItemCountToDraw = visibleItems.Count;
			arrowUp.Visible = false;
			arrowDown.Visible = false;
		}

		// bounds also covers the tip: below the box when opening upward, above it otherwise.
		if (tipIsAtBottom)
		{
			bounds = itemsRect;
			bounds.height += itemsTopRect.height;
		}
		else
		{
			bounds = itemsRect;
			bounds.height += itemsTopRect.height;
			bounds.y -= itemsTopRect.height;
		}
	}

	/// <summary>
	/// One GUI pass. It draws the tip and background, handles arrow clicks, arrow hover and the
	/// wheel, and draws rows as buttons, or as labels while a submenu is open. It then shows the
	/// hovered item's description, runs the chosen submenu's OnGUI and reconciles that submenu's
	/// state with this list's.
	/// </summary>
	protected override void PassOnGUI()
	{
		hoveredItemData = null;

		if (itemsTopRect.height != 0f)
			GUI.DrawTexture(itemsTopRect, tipIsAtBottom ? itemsBackgroundBottom : itemsBackgroundTop);
		GUI.DrawTexture(itemsRect, itemsBackground);

		AdvancedItem hoveredItem = null;
		AdvancedItem selectedSubmenuParentItem = null;
		AdvancedItem actualSubmenuParentItem = null;

		// Checked before BeginGroup, in the parent's coordinates. The mousePosition read after it
		// is local to the box, matching the row rects.
		bool mouseOverList = itemsRect.Contains(Event.current.mousePosition);
		GUI.BeginGroup(itemsRect);

		Vector2 mousePosition = Event.current.mousePosition;
		// Arrows react only while no submenu is open. Hovering starts a 0.3 second wait, then
		// scrolls one row every 0.12 seconds until the pointer leaves.
		if (arrowUp.Visible && currentlyShownSubmenu == null)
		{
			if (GUI.Button(arrowUp.Rect, arrowUpGUIContent, arrowItemStyle.Internal))
			{
				ScrollList(-1);
				state = State.Hover;
			}
			else if (arrowUp.Rect.Contains(mousePosition))
			{
				if (scrollingState == ScrollingState.None)
				{
					waitingEndTime = Time.time + timeToWaitPriorToScrolling;
					scrollingState = ScrollingState.ScrollingUp;
				}
				else if (scrollingState == ScrollingState.ScrollingUp)
				{
					if (waitingEndTime <= Time.time)
					{
						ScrollList(-1);
		
						waitingEndTime = Time.time + secondsPerScrolling;
					}
				}
			}
			else
			{
				if (scrollingState == ScrollingState.ScrollingUp)
				{
					scrollingState = ScrollingState.None;
				}

				// Upward wheel input is handled here only while the up arrow is visible. The
				// accumulated amount resets if it had been going down. CeilToInt rounds negatives
				// toward zero, so -70 with rows of 30 scrolls -2 and leaves -10.
				if (scrollingState == ScrollingState.None)
				{
					if (mouseOverList && Event.current.type == EventType.ScrollWheel)
					{
						if (Event.current.delta.y < 0)
						{
							if (scrollWheelAmount > 0f)
							{
								scrollWheelAmount = 0f;
							}
							scrollWheelAmount += Event.current.delta.y * scrollWheelSpeedMultiplier;
						
							if (scrollWheelAmount <= -maxItemHeight)
							{
								int itemCountToScroll = Mathf.CeilToInt(scrollWheelAmount / maxItemHeight);
								ScrollList(itemCountToScroll);
								scrollWheelAmount -= itemCountToScroll * maxItemHeight;
							}
						}
					}
				}
			}
		}
		else
		{
			if (scrollingState == ScrollingState.ScrollingUp)
			{
				scrollingState = ScrollingState.None;
			}
			// Without an active up arrow, leftover upward wheel movement is dropped. With a
			// submenu open the arrow is still drawn, as a label.
			if (scrollWheelAmount < 0f)
			{
				scrollWheelAmount = 0f;
			}
			if (arrowUp.Visible)
			{
				GUI.Label(arrowUp.Rect, arrowUpGUIContent, arrowItemStyle.Internal);
			}
		}

		if(arrowDown.Visible && currentlyShownSubmenu == null)
		{
			if (GUI.Button(arrowDown.Rect, arrowDownGUIContent, arrowItemStyle.Internal))
			{
				ScrollList(1);
				state = State.Hover;
			}
			else if (arrowDown.Rect.Contains(mousePosition))
			{
				if (scrollingState == ScrollingState.None)
				{
					waitingEndTime = Time.time + timeToWaitPriorToScrolling;
					scrollingState = ScrollingState.ScrollingDown;
				}
				else if (scrollingState == ScrollingState.ScrollingDown)
				{
					if (waitingEndTime <= Time.time)
					{
						ScrollList(1);
		
						waitingEndTime = Time.time + secondsPerScrolling;
					}
				}
			}
			else
			{
				if (scrollingState == ScrollingState.ScrollingDown)
				{
					scrollingState = ScrollingState.None;
				}

				// Mirror of the upward case: FloorToInt on a positive amount of 70 with rows of 30
				// scrolls 2 and leaves 10.
				if (scrollingState == ScrollingState.None)
				{
					if (mouseOverList && Event.current.type == EventType.ScrollWheel)
					{
						if (Event.current.delta.y > 0)
						{
							if (scrollWheelAmount < 0f)
							{
								scrollWheelAmount = 0f;
							}
							scrollWheelAmount += Event.current.delta.y * scrollWheelSpeedMultiplier;
						
							if (scrollWheelAmount >= maxItemHeight)
							{
								int itemCountToScroll = Mathf.FloorToInt(scrollWheelAmount / maxItemHeight);
								ScrollList(itemCountToScroll);
								scrollWheelAmount -= itemCountToScroll * maxItemHeight;
							}
						}
					}
				}
			}
		}
		else
		{
			if (scrollingState == ScrollingState.ScrollingDown)
			{
				scrollingState = ScrollingState.None;
			}
			if (scrollWheelAmount > 0f)
			{
				scrollWheelAmount = 0f;
			}
			if (arrowDown.Visible)
			{
				GUI.Label(arrowDown.Rect, arrowDownGUIContent, arrowItemStyle.Internal);
			}
		}
		
		for (int i = firstItemIndexToDraw; i <= lastItemIndexToDraw; i++)
		{
			if (visibleItems[i].IsSeparator)
			{
				DrawSeparator(visibleItems[i].Rect);
			}
			else
			{
				UnityEngine.GUIStyle itemStyleToUse = visibleItems[i].Active ? itemStyle.Internal : inactiveItemStyle.Internal;
				bool isHoverableSubmenu = false;

				bool mouseOverItem = visibleItems[i].Rect.Contains(mousePosition);

				// The row that owns the open submenu keeps the hovered look, if active, while the
				// pointer is inside the submenu. The flag also switches its hint arrow to the
				// highlighted icon.
				if (actualSubmenuParentItem == null && currentlyShownSubmenu != null && currentlyShownSubmenu == visibleItems[i].Submenu)
				{
					actualSubmenuParentItem = visibleItems[i];
					if (visibleItems[i].Active)
					{
						itemStyleToUse = hoveredItemStyle.Internal;
						isHoverableSubmenu = true;
					}
				}

				if (mouseOverItem)
				{
					hoveredItem = visibleItems[i];
				}

				// While a submenu is open, rows are labels, so clicks select nothing here.
				if (currentlyShownSubmenu != null)
				{
					GUI.Label(visibleItems[i].Rect, visibleItems[i].Text, itemStyleToUse);
					if (visibleItems[i].SubmenuHintIconRect.height != 0f)
					{
						Texture tex = isHoverableSubmenu ? SubmenuHintIconOver : SubmenuHintIcon;
						GUI.DrawTexture(visibleItems[i].SubmenuHintIconRect, tex);
					}
				}
				else
				{
					bool clicked = GUI.Button(visibleItems[i].Rect, visibleItems[i].Text, itemStyleToUse);
					if (visibleItems[i].SubmenuHintIconRect.height != 0f)
					{
						Texture tex = (mouseOverItem || isHoverableSubmenu) ? SubmenuHintIconOver : SubmenuHintIcon;
						GUI.DrawTexture(visibleItems[i].SubmenuHintIconRect, tex);
					}

					// Clicking a submenu row only marks this list hovered; the submenu opens on
					// hover instead.
					if (clicked && visibleItems[i].Submenu != null)
					{
						state = State.Hover;
						clicked = false;
					}
					if (clicked && visibleItems[i].AcceptsUserInput)
					{
						if (ItemSelectionHandler != null)
						{
							ItemSelectionHandler(this, visibleItems[i]);
						}
						lastSelectedItemData = visibleItems[i].Data;
					}
					// Any hovered row becomes the candidate here, whether it has a submenu or not.
					if (mouseOverItem)
					{
						selectedSubmenuParentItem = visibleItems[i];
					}
				}
			}
		}
		GUI.EndGroup();
		// Drawn after EndGroup because DescriptionRect is in frame coordinates.
		if (ShowDescriptions && selectedSubmenuParentItem != null && !string.IsNullOrEmpty(selectedSubmenuParentItem.Description))
		{
			GUI.Box(selectedSubmenuParentItem.DescriptionRect, selectedSubmenuParentItem.Description, selectedSubmenuParentItem.DescriptionStyle.Internal);
		}

		// With no hovered row, the open submenu's parent stays the candidate, so the submenu
		// remains open while the pointer is inside it.
		if (selectedSubmenuParentItem == null)
		{
			selectedSubmenuParentItem = actualSubmenuParentItem;
		}
		else
		{
			hoveredItemData = selectedSubmenuParentItem.Data;
		}
		if (selectedSubmenuParentItem != null
			&& selectedSubmenuParentItem.Submenu != null
			&& selectedSubmenuParentItem.AcceptsUserInput)
		{
			if (currentlyShownSubmenu != null && currentlyShownSubmenu != selectedSubmenuParentItem.Submenu)
			{
				currentlyShownSubmenu.Visible = false;
			}
			currentlyShownSubmenu = selectedSubmenuParentItem.Submenu;
			actualSubmenuParentItem = selectedSubmenuParentItem;

			selectedSubmenuParentItem.Submenu.Visible = true;
			selectedSubmenuParentItem.Submenu.ShowDescriptions = this.ShowDescriptions;
			// Nested call: the submenu draws, handles its own input and may run its own submenu. A
			// selection made there closes it and is copied into this list's LastSelectedItemData.
			State submenuState = selectedSubmenuParentItem.Submenu.OnGUI();
			if (selectedSubmenuParentItem.Submenu.HoveredItemData != null)
			{
				hoveredItemData = selectedSubmenuParentItem.Submenu.HoveredItemData;
			}
			if (selectedSubmenuParentItem.Submenu.LastSelectedItemData != null)
			{
				selectedSubmenuParentItem.Submenu.Visible = false;
				currentlyShownSubmenu = null;
				actualSubmenuParentItem = null;

				lastSelectedItemData = selectedSubmenuParentItem.Submenu.LastSelectedItemData;
			}

			// While this list is hovered or active, the submenu closes only if it is not hovered
			// and the pointer is off its parent row. Otherwise the submenu closes unless hovered,
			// and its state becomes this list's state, so callers see hover inside the submenu as
			// hover on the menu.
			if (state == State.Hover || state == State.Active)
			{
				switch (submenuState)
				{
				case State.Hover:
				case State.Active:
					break;
				default:
					if ((hoveredItem == null || hoveredItem != actualSubmenuParentItem) && currentlyShownSubmenu != null)
					{
						currentlyShownSubmenu.Visible = false;
						currentlyShownSubmenu = null;
					}
					break;
				}
			}
			else
			{
				if (submenuState != State.Hover && currentlyShownSubmenu != null)
				{
					selectedSubmenuParentItem.Submenu.Visible = false;
					currentlyShownSubmenu = null;
				}
				state = submenuState;
			}
		}
		else if (currentlyShownSubmenu != null)
		{
			// The candidate row has no submenu or does not accept input, so any open submenu
			// closes.
			currentlyShownSubmenu.Visible = false;

			currentlyShownSubmenu = null;
		}
	}

	/// <summary>
	/// Public view of an entry. Data and Rect cannot be assigned through this type; the list moves
	/// rows through AdvancedItem.
	/// </summary>
	public class Item
	{
		protected string text = string.Empty;
		protected bool active = true;
		protected bool acceptsUserInput = true;
		protected bool visible = true;
		protected object data;
		protected Rect rect = new Rect(0f, 0f, 0f, 0f);

		public virtual string Text
		{
			get
			{
				return text;
			}
			set
			{
				text = value;
			}
		}

		public virtual bool Active
		{
			get
			{
				return active;
			}
			set
			{
				active = value;
			}
		}

		public virtual bool AcceptsUserInput
		{
			get
			{
				return acceptsUserInput;
			}
			set
			{
				acceptsUserInput = value;
			}
		}

		public virtual bool Visible
		{
			get
			{
				return visible;
			}
			set
			{
				visible = value;
			}
		}

		public object Data
		{
			get
			{
				return this.data;
			}
			private set
			{
			}
		}

		public Rect Rect
		{
			get
			{
				return rect;
			}
			private set
			{
			}
		}

		public virtual string Description
		{
			get;
			set;
		}

		/// <summary>
		/// Base items have no children; AdvancedItem reports its submenu's entries.
		/// </summary>
		public virtual int ChildCount
		{
			get
			{
				return 0;
			}
		}

		public virtual Item GetChildAt(int index)
		{
			return null;
		}
	}

	/// <summary>
	/// Entry type used for items, separators and arrow rows. Setters report real changes through
	/// AdvancedItemChangeHandler. Hiding, disabling or blocking input on an item also hides its
	/// submenu.
	/// </summary>
	private class AdvancedItem : Item
	{
		public enum ChangeType
		{
			Text,
			Description,
			Visible,
			Active,
			AcceptsUserInput
		}

		public delegate void OnAdvancedItemChange(AdvancedItem sender, ChangeType changeType);

		public event OnAdvancedItemChange AdvancedItemChangeHandler;

		public AdvancedItem(string text, string description, object data)
		{
			this.text = text;
			this.Description = description;
			this.data = data;
		}

		private AdvancedItem()
		{
		}

		/// <summary>
		/// Separators have no text, data or change subscription and are only ever stored in
		/// allItems.
		/// </summary>
		public static AdvancedItem CreateSeparator()
		{
			return new AdvancedItem() { isSeparator = true };
		}

		private bool isSeparator = false;
		public bool IsSeparator
		{
			get
			{
				return this.isSeparator;
			}
		}

		public override string Text
		{
			get
			{
				return base.Text;
			}
			set
			{
				string oldText = base.Text;
				base.Text = value;

				// Compares with the field after assignment, so setting the same text raises no
				// event.
				if (oldText != text && AdvancedItemChangeHandler != null)
				{
					AdvancedItemChangeHandler(this, ChangeType.Text);
				}
			}
		}

		public override bool Active
		{
			get
			{
				return base.Active;
			}
			set
			{
				bool oldActive = base.Active;
				base.Active = value;

				// A disabled item must not keep its submenu open; the owner then sees the hidden
				// submenu in OnAdvancedItemChange and forgets it.
				if (!active && Submenu != null)
				{
					Submenu.Visible = false;
				}

				if (oldActive != active && AdvancedItemChangeHandler != null)
				{
					AdvancedItemChangeHandler(this, ChangeType.Active);
				}
			}
		}

		public override bool AcceptsUserInput
		{
			get
			{
				return base.AcceptsUserInput;
			}
			set
			{
				bool oldAcceptsInput = base.AcceptsUserInput;
				base.AcceptsUserInput = value;

				if (!acceptsUserInput && Submenu != null)
				{
					Submenu.Visible = false;
				}

				if (oldAcceptsInput != acceptsUserInput && AdvancedItemChangeHandler != null)
				{
					AdvancedItemChangeHandler(this, ChangeType.AcceptsUserInput);
				}
			}
		}

		public override bool Visible
		{
			get
			{
				return base.Visible;
			}
			set
			{
				bool oldVisible = base.Visible;
				base.Visible = value;

				if (!visible && Submenu != null)
				{
					Submenu.Visible = false;
				}

				if (oldVisible != visible && AdvancedItemChangeHandler != null)
				{
					AdvancedItemChangeHandler(this, ChangeType.Visible);
				}
			}
		}

		/// <summary>
		/// Hides the base Rect with a settable one over the same field, so Layout and ScrollList
		/// can move rows while Item.Rect reads the same value.
		/// </summary>
		public new Rect Rect
		{
			get
			{
				return base.rect;
			}
			set
			{
				base.rect = value;
			}
		}

		/// <summary>
		/// Public fields so callers can change single coordinates in place. A zero-height hint rect
		/// means no hint icon is drawn.
		/// </summary>
		public Rect SubmenuHintIconRect;

		public Rect DescriptionRect;
		public GUIStyle DescriptionStyle;

		public DropdownList Submenu;

		/// <summary>
		/// Only the setter is overridden; the getter stays the base auto-property.
		/// </summary>
		public override string Description
		{
			set
			{
				string oldDescription = base.Description;
				base.Description = value;
				if (oldDescription != base.Description && AdvancedItemChangeHandler != null)
				{
					AdvancedItemChangeHandler(this, ChangeType.Description);
				}
			}
		}

		/// <summary>
		/// Counts and indexes the submenu's real items, separators excluded.
		/// </summary>
		public override int ChildCount
		{
			get
			{
				if (Submenu == null)
				{
					return 0;
				}
				else
				{
					return Submenu.ItemCount;
				}
			}
		}

		public override Item GetChildAt(int index)
		{
			if (Submenu == null)
			{
				return null;
			}
			else
			{
				return Submenu.GetItemAt(index);
			}
		}
	}

	/// <summary>
	/// Which arrow is currently driving timed scrolling; the wheel is used only while this is None.
	/// </summary>
	protected enum ScrollingState
	{
		None,
		ScrollingUp,
		ScrollingDown
	}

	/// <summary>
	/// Root list: it has no host, so it loads the tip textures.
	/// </summary>
	public DropdownList() : this(null)
	{
	}

	/// <summary>
	/// Sets up the styles. Inactive rows use the dim colour at 0.8 alpha, and the hovered style
	/// copies the hover look into normal so a row can be drawn highlighted without the pointer on
	/// it. The tip is shown at half its texture size, and only for a root. The final call reports
	/// the initial layout state to the host.
	/// </summary>
	private DropdownList(DropdownList host)
	{
		this.host = host;
		this.ShowDescriptions = true;

		itemStyle.font = Calc.DefaultFontProvider.GetFont(itemFontSize);
		Color dimText = new Color(0.247f, 0.247f, 0.247f, 1f);
		GetNormalTextColor(ref dimText);
		itemStyle.normal.textColor = dimText;
		Color bright = new Color(1, 1, 1, 1f);
		GetHoverTextColor(ref bright);
		itemStyle.hover.textColor = bright;
		itemStyle.hover.background = TeldeTix.Resources.Load<Texture2D>(@"gui/MainMenu/MMLeftButtonOver");
		itemStyle.alignment = TextAnchor.MiddleLeft;

		inactiveItemStyle = new GUIStyle(itemStyle);
		inactiveItemStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 0.8f);

		hoveredItemStyle = new GUIStyle(itemStyle);
		hoveredItemStyle.normal.textColor = hoveredItemStyle.hover.textColor;
		hoveredItemStyle.normal.background = hoveredItemStyle.hover.background;

		itemsBackground = TeldeTix.Resources.Load<Texture>(@"gui/MainMenu/MMOverSection");
		if (host == null)
		{
			itemsBackgroundTop = TeldeTix.Resources.Load<Texture>(@"gui/MainMenu/MMOverSectionTop");
			itemsBackgroundBottom = TeldeTix.Resources.Load<Texture>(@"gui/MainMenu/MMOverSectionBottom");
			float tipScale = 0.5f;
			itemsTopRect.width = itemsBackgroundTop.width * tipScale;
			itemsTopRect.height = itemsBackgroundTop.height * tipScale;
		}

		layoutChangesBounds = true;
		arrowUp = new AdvancedItem(string.Empty, null, null);
		arrowUp.Visible = false;
		arrowDown = new AdvancedItem(string.Empty, null, null);
		arrowDown.Visible = false;

		arrowItemStyle = new GUIStyle(itemStyle);
		arrowItemStyle.imagePosition = ImagePosition.ImageOnly;
		arrowItemStyle.alignment = TextAnchor.MiddleCenter;

		arrowUpGUIContent = new GUIContent(TeldeTix.Resources.Load<Texture>(@"gui/arrow_up"));
		arrowDownGUIContent = new GUIContent(TeldeTix.Resources.Load<Texture>(@"gui/arrow_down"));

		OnNeedsLayoutSet();
	}

	/// <summary>
	/// Values of zero or less, or equal to the current size, are ignored. Description styles use
	/// one size larger.
	/// </summary>
	public int FontSize
	{
		get
		{
			return itemFontSize;
		}
		set
		{
			if (value > 0 && value != itemFontSize)
			{
				itemFontSize = value;
				itemStyle.font = Calc.DefaultFontProvider.GetFont(itemFontSize);
				inactiveItemStyle.font = itemStyle.font;
				hoveredItemStyle.font = itemStyle.font;
				SetDescriptionStyleFontSize(StandardDescriptionStyle, itemFontSize + 1);
				SetDescriptionStyleFontSize(AltDescriptionStyle, itemFontSize + 1);
				if (!needsLayout)
				{
					needsLayout = true;
					OnNeedsLayoutSet();
				}
			}
		}
	}

	/// <summary>
	/// Setting Offset places the list. A pending layout runs in full; otherwise only the rectangles
	/// and descriptions are recomputed. Submenus are placed through this same setter from
	/// LayoutDescriptionsAndSubmenus.
	/// </summary>
	public Vector2 Offset
	{
		get
		{
			return offset;
		}
		set
		{
			offset = value;
			if (needsLayout)
			{
				Layout();
				needsLayout = false;
				OnNeedsLayoutSet();
			}
			else
			{
				CalculateRectangles();
				LayoutDescriptionsAndSubmenus();
			}
		}
	}

	public object LastSelectedItemData
	{
		get
		{
			return lastSelectedItemData;
		}
	}
        
	public object HoveredItemData
	{
		get
		{
			return hoveredItemData;
		}
	}

	/// <summary>
	/// Showing clears the last selection so a new one can be detected. Hiding clears the open
	/// submenu and hover data, and on a visible-to-hidden change also hides every submenu.
	/// </summary>
	public override bool Visible
	{
		get
		{
			return base.Visible;
		}
		set
		{
			bool wasVisible = base.Visible;

			base.Visible = value;
			if (!wasVisible && visible)
			{
				lastSelectedItemData = null;
			}
			if (!visible)
			{
				currentlyShownSubmenu = null;
				hoveredItemData = null;
			}

			if (!visible && wasVisible)
			{
				for (int i = 0; i < this.allItems.Count; i++)
				{
					AdvancedItem item = this.allItems[i];
					if (item.Submenu != null)
					{
						item.Submenu.Visible = false;
					}
				}
			}
		}
	}

	/// <summary>
	/// Pairs with OnNeedsLayoutSet in each submenu. Callers report only on a change (they test
	/// needsLayout before setting it, or clear it after Layout), so increments and decrements
	/// match. An unmatched decrement is logged and ignored.
	/// </summary>
	private void SetNeedsLayout(DropdownList child, bool needsLayout)
	{
		if (needsLayout)
		{
			numSubmenusNeedingLayout++;
		}
		else if (numSubmenusNeedingLayout != 0)
		{
			numSubmenusNeedingLayout--;
		}
		else
		{
			Debug.LogError(@"numSubmenusNeedingLayout is 0");
		}
	}

	protected override void OnNeedsLayoutSet()
	{
		if (host != null)
		{
			host.SetNeedsLayout(this, needsLayout);
		}
	}

	/// <summary>
	/// Also true while any submenu awaits layout, so the root's owner relays out when a nested list
	/// changes.
	/// </summary>
	public override bool NeedsLayout
	{
		get
		{
			if (base.NeedsLayout)
			{
				return true;
			}
			return numSubmenusNeedingLayout != 0;
		}
	}

	/// <summary>
	/// Runs a pending layout first so the returned tip rect is current; FitsIntoFrame,
	/// NumItemsShown and ItemHeight do the same.
	/// </summary>
	public Rect TipRect
	{
		get
		{
			if (needsLayout)
			{
				Layout();
				needsLayout = false;
				OnNeedsLayoutSet();
			}
			return itemsTopRect;
		}
		private set
		{
		}
	}
	
	public bool TipIsAtBottom
	{
		get
		{
			return tipIsAtBottom;
		}
		set
		{
			if (tipIsAtBottom != value)
			{
				tipIsAtBottom = value;
				if (!needsLayout)
				{
					needsLayout = true;
					OnNeedsLayoutSet();
				}
			}
		}
	}

	/// <summary>
	/// Negative widths become 0. Approximately avoids a relayout for tiny float differences.
	/// </summary>
	public float MinWidth
	{
		get
		{
			return minWidth;
		}
		set
		{
			float newValue = value;
			if (newValue < 0f)
			{
				newValue = 0f;
			}
			if (!Mathf.Approximately(minWidth, newValue))
			{
				minWidth = newValue;
				if (!needsLayout)
				{
					needsLayout = true;
					OnNeedsLayoutSet();
				}
			}
		}
	}

	public bool FitsIntoFrame
	{
		get
		{
			if (needsLayout)
			{
				Layout();
				needsLayout = false;
				OnNeedsLayoutSet();
			}
			return fitsIntoFrame;
		}
		private set
		{
		}
	}

	public bool IsScrollable
	{
		get
		{
			return isScrollable;
		}
		set
		{
			if (isScrollable != value)
			{
				isScrollable = value;
				if (!needsLayout)
				{
					needsLayout = true;
					OnNeedsLayoutSet();
				}
			}
		}
	}

	/// <summary>
	/// Moves the scroll window by itemCountToScroll rows (negative scrolls up) and re-stacks the
	/// shown rows and arrows. Each visible arrow takes one of totalItemCountToDraw rows. First
	/// index 1 is skipped (forward to 2, back to 0), because an up arrow there would only replace
	/// row 0.
	/// </summary>
	protected void ScrollList(int itemCountToScroll)
	{
		int oldTotalItemCountToDraw = totalItemCountToDraw;
		firstItemIndexToDraw += itemCountToScroll;
		if (firstItemIndexToDraw == 1)
		{
			if (itemCountToScroll > 0)
			{
				firstItemIndexToDraw = 2;
			}
			else if (itemCountToScroll < 0)
			{
				firstItemIndexToDraw = 0;
			}
		}

		int fudge = 1;
		if (firstItemIndexToDraw > 0)
		{
			fudge++;
		}

		// Clamps so the window does not run past the end. With 10 rows, a window of 8 and first =
		// 3: fudge is 2 and 3 + 8 - 2 = 9 reaches 9, so first = 9 - 6 = 3. The up arrow then takes
		// one row, last = 3 + 7 - 1 = 9, and the down arrow hides.
		if (firstItemIndexToDraw + totalItemCountToDraw - fudge >= visibleItems.Count - 1)
		{
			firstItemIndexToDraw = Math.Max(visibleItems.Count - 1 - (totalItemCountToDraw - fudge), 0);
		}
		else if (firstItemIndexToDraw < 0)
		{
			firstItemIndexToDraw = 0;
		}

		if (firstItemIndexToDraw > 0)
		{
			arrowUp.Visible = true;

			oldTotalItemCountToDraw--;
		}
		else
		{
			arrowUp.Visible = false;
		}

		lastItemIndexToDraw = firstItemIndexToDraw + oldTotalItemCountToDraw - 1;

		// Not at the end yet, so one row goes to the down arrow. If that would leave only the last
		// row hidden, scrolling down shows it without the arrow and scrolling up hides one more
		// row to keep the arrow. From the top with 10 rows and a window of 8: last = 7, minus 1
		// gives 6, and rows 0 to 6 plus the arrow fill 8 rows.
		if (lastItemIndexToDraw < visibleItems.Count - 1)
		{
			lastItemIndexToDraw -= 1;
			if (lastItemIndexToDraw == visibleItems.Count - 2)
			{
				if (itemCountToScroll > 0)
				{
					lastItemIndexToDraw = visibleItems.Count - 1;
					arrowDown.Visible = false;
				}
				else if (itemCountToScroll < 0)
				{
					lastItemIndexToDraw = visibleItems.Count - 3;
					arrowDown.Visible = true;
				}
			}
			else
			{
				arrowDown.Visible = true;
			}
		}
		else
		{
			arrowDown.Visible = false;
			lastItemIndexToDraw = visibleItems.Count - 1;
		}

		// Re-stacks from the top padding: up arrow, rows, down arrow. Description rects and
		// submenu offsets follow the rows.
		Rect rect = new Rect(0f, 0f, 0f, 0f);
		float yPos = padding;
		if(arrowUp.Visible)
		{
			rect = arrowUp.Rect;
			rect.y = yPos;
			arrowUp.Rect = rect;
			yPos += rect.height;
		}

		Rect frame = Frame;
		for (int i = firstItemIndexToDraw; i <= lastItemIndexToDraw; i++)
		{
			rect = visibleItems[i].Rect;
			rect.y = yPos;
			visibleItems[i].Rect = rect;
			Rect hintRect = visibleItems[i].SubmenuHintIconRect;
			if (hintRect.height != 0f)
			{
				hintRect.y = rect.y + ((rect.height - hintRect.height) / 2f);
				visibleItems[i].SubmenuHintIconRect = hintRect;
			}

			if(!string.IsNullOrEmpty(visibleItems[i].Description))
			{
				//Calc align description to center mouse hover
				visibleItems[i].DescriptionRect.y = itemsRect.y + rect.y + (rect.height / 2f) - 24;
				visibleItems[i].DescriptionStyle = StandardDescriptionStyle;
				// Flips to the alternative style when the panel would pass the frame bottom,
				// placing it so it ends 24 below the row centre.
				if (visibleItems[i].DescriptionRect.yMax > frame.height)
				{
					visibleItems[i].DescriptionStyle = AltDescriptionStyle;
					visibleItems[i].DescriptionRect.y = itemsRect.y + rect.y + (rect.height / 2f) - visibleItems[i].DescriptionRect.height + 24;
				}
			}
			if (visibleItems[i].Submenu != null)
			{
				visibleItems[i].Submenu.Offset = new Vector2(Mathf.Floor(itemsRect.xMax) - 1f, itemsRect.y + rect.y);
			}

			yPos += rect.height;
		}

		if(arrowDown.Visible)
		{
			rect = arrowDown.Rect;
			rect.y = yPos;
			arrowDown.Rect = rect;
			yPos += rect.height;
		}
	}

	/// <summary>
	/// Counts real items only, not separators.
	/// </summary>
	public int ItemCount
	{
		get
		{
			return items.Count;
		}
	}

	/// <summary>
	/// Indexes real items in insertion order; List indexing throws for an index outside the list.
	/// </summary>
	public Item GetItemAt(int index)
	{
		return items[index];
	}

	public bool ShowDescriptions
	{
		get;
		set;
	}

	/// <summary>
	/// Places each shown submenu just right of the box, overlapping it by one pixel, with its first
	/// row level with the parent row, and sizes each description panel. A panel is measured on one
	/// line and wrapped to the room right of the box only when it is too wide. It starts left of
	/// the box edge by the style's left border and sits 24 above the row centre, flipping to the
	/// alternative style when it would pass the frame bottom.
	/// </summary>
	private void LayoutDescriptionsAndSubmenus()
	{
		Rect frame = Frame;
		// A hidden item's submenu is laid out too, or it stays counted as needing layout and this list is laid out (and scrolled back) every frame.
		foreach (AdvancedItem hiddenItem in items)
			if (hiddenItem.Submenu != null && !visibleItems.Contains(hiddenItem))
				hiddenItem.Submenu.Offset = Vector2.zero;
		for (int i = 0; i < visibleItems.Count; i++)
		{
			AdvancedItem item = visibleItems[i];
			Rect itemRect = item.Rect;
			if (item.Submenu != null)
			{
				item.Submenu.Offset = new Vector2(Mathf.Floor(itemsRect.xMax) - 1f, itemsRect.y + itemRect.y);
			}

			if (!string.IsNullOrEmpty(item.Description))
			{
				item.DescriptionStyle = StandardDescriptionStyle;
				bool originalWordWrap = item.DescriptionStyle.wordWrap;
				float availableWidth = Mathf.Round(frame.width - itemsRect.xMax);
				GUIContent descriptionContent = new GUIContent(item.Description);
				item.DescriptionStyle.wordWrap = false;
				Vector2 descriptionSize = item.DescriptionStyle.CalcSize(descriptionContent);
				if (descriptionSize.x > availableWidth)
				{
					item.DescriptionStyle.wordWrap = true;
					descriptionSize.x = availableWidth;
					descriptionSize.y = item.DescriptionStyle.CalcHeight(descriptionContent, descriptionSize.x);
				}
				item.DescriptionRect.x = itemsRect.xMax - item.DescriptionStyle.border.left;
				item.DescriptionRect.y = itemsRect.y + itemRect.y + (itemRect.height / 2f) - 24;
				item.DescriptionRect.width = descriptionSize.x;
				item.DescriptionRect.height = descriptionSize.y;
				// The style is shared by this list's items, so the wrap setting used for measuring
				// is put back.
				item.DescriptionStyle.wordWrap = originalWordWrap;
				if (item.DescriptionRect.yMax > frame.height)
				{
					item.DescriptionStyle = AltDescriptionStyle;
					item.DescriptionRect.y = itemsRect.y + itemRect.y + (itemRect.height / 2f) - item.DescriptionRect.height + 24;
				}
			}
		}
	}

	/// <summary>
	/// Rows drawn, arrows excluded; never negative.
	/// </summary>
	public int NumItemsShown
	{
		get
		{
			if (needsLayout)
			{
				Layout();
				needsLayout = false;
				OnNeedsLayoutSet();
			}
			return Math.Max(lastItemIndexToDraw - firstItemIndexToDraw + 1, 0);
		}
	}

	/// <summary>
	/// Zero unless scrollable; otherwise the uniform row height.
	/// </summary>
	public float ItemHeight
	{
		get
		{
			if (!isScrollable)
			{
				return 0f;
			}
			if (needsLayout)
			{
				Layout();
				needsLayout = false;
				OnNeedsLayoutSet();
			}
			return maxItemHeight;
		}
	}


	/// <summary>
	/// Item data defaults to the text when not given.
	/// </summary>
	public Item Add(string text)
	{
		return Add(text, null, text);
	}

	public Item Add(string text, object data)
	{
		return Add(text, null, data);
	}

	public Item Add(string text, string description)
	{
		return Add(text, description, text);
	}

	/// <summary>
	/// A separator requested by AddSeparator is inserted here, just before the new item, so a
	/// separator is never stored last.
	/// </summary>
	public Item Add(string text, string description, object data)
	{
		if (addSeparator)
		{
			addSeparator = false;
			allItems.Add(AdvancedItem.CreateSeparator());
		}

		AdvancedItem item = new AdvancedItem(text, description, data);
		item.AdvancedItemChangeHandler += OnAdvancedItemChange;
		items.Add(item);
		allItems.Add(item);
		
		if (!needsLayout)
		{
			needsLayout = true;
			OnNeedsLayoutSet();
		}

		return item;
	}

	/// <summary>
	/// Unsubscribes before clearing, so removed items no longer trigger relayouts here.
	/// </summary>
	public void RemoveAll()
	{
		for (int i = 0; i < items.Count; i++)
		{
			items[i].AdvancedItemChangeHandler -= OnAdvancedItemChange;
		}

		items.Clear();
		allItems.Clear();
		if (!needsLayout)
		{
			needsLayout = true;
			OnNeedsLayoutSet();
		}
	}

	public Item AddSubmenuItem(Item item, string text)
	{
		return AddSubmenuItem(item, text, null, text);
	}

	public Item AddSubmenuItem(Item item, string text, object data)
	{
		return AddSubmenuItem(item, text, null, data);
	}

	public Item AddSubmenuItem(Item item, string text, string description)
	{
		return AddSubmenuItem(item, text, description, text);
	}

	/// <summary>
	/// Returns null for a null item or one that is not an AdvancedItem. The submenu is created
	/// hidden on first use, with this list as host and its frame, width, font and scrolling copied;
	/// Layout keeps copying them later.
	/// </summary>
	public Item AddSubmenuItem(Item item, string text, string description, object data)
	{
		if (item == null)
		{
			return null;
		}
		AdvancedItem advancedItem = item as AdvancedItem;
		if (advancedItem == null)
		{
			return null;
		}

		if (advancedItem.Submenu == null)
		{
			advancedItem.Submenu = new DropdownList(this);
			advancedItem.Submenu.Visible = false;
			advancedItem.Submenu.Frame = frame;
			advancedItem.Submenu.MinWidth = minWidth;
			advancedItem.Submenu.FontSize = itemFontSize;
			advancedItem.Submenu.IsScrollable = isScrollable;
		}

		return advancedItem.Submenu.Add(text, description, data);
	}

	private bool addSeparator = false;
	/// <summary>
	/// Only sets a flag. Nothing happens on an empty list or right after a separator, and repeated
	/// calls still give one separator.
	/// </summary>
	public void AddSeparator()
	{
		if (allItems.Count == 0)
		{
			return;
		}
		if (allItems[allItems.Count - 1].IsSeparator)
		{
			return;
		}
		addSeparator = true;
	}

	/// <summary>
	/// Does nothing unless the item already has a submenu.
	/// </summary>
	public void AddSubmenuSeparator(Item item)
	{
		if (item == null)
		{
			return;
		}
		AdvancedItem advancedItem = item as AdvancedItem;
		if (advancedItem == null)
		{
			return;
		}

		if (advancedItem.Submenu != null)
		{
			advancedItem.Submenu.AddSeparator();
		}
	}

	/// <summary>
	/// An open submenu that has been hidden is forgotten. Active and input changes keep row sizes,
	/// so only text, description and visibility changes request layout.
	/// </summary>
	private void OnAdvancedItemChange(AdvancedItem sender, AdvancedItem.ChangeType changeType)
	{
		if (currentlyShownSubmenu != null && sender.Submenu == currentlyShownSubmenu && !currentlyShownSubmenu.Visible)
		{
			currentlyShownSubmenu = null;
		}
		if (changeType != AdvancedItem.ChangeType.Active && changeType != AdvancedItem.ChangeType.AcceptsUserInput)
		{
			if (!needsLayout)
			{
				needsLayout = true;
				OnNeedsLayoutSet();
			}
		}
	}

	/// <summary>
	/// Replaces the passed colour with the popup colour from the current project config, so the
	/// default given in the constructor is overwritten.
	/// </summary>
	private void GetNormalTextColor(ref Color color)
	{
		color = TeldeTix.Project.Config.Current.PopupNormalTextColor;
	}

	private void GetHoverTextColor(ref Color color)
	{
		color = TeldeTix.Project.Config.Current.PopupHoverTextColor;
	}
}
