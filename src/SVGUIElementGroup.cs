/*
 * Draws a group heading as a caption label over the element's bounds; the item array is only
 * stored and handed back, not drawn by this class. GetSizeThatFits reports the caption size with
 * padding and a trailing gap, and PassOnGUI draws the label in that area minus the gap.
 */
using UnityEngine;
using TeldeTix;

/// <summary>
/// Represents a captioned group heading.
/// </summary>
public	class				SVGUIElementGroup	: SVGUIElement
{
	protected	SVGUIElement[]	items;
	protected	string			caption;
    
    public int    AfterGroupSpacing
    {
        get
        {
            return afterGroupSpacing;
        }
        
        set
        {
            // Negative values are ignored and the old value is kept.
            if(value >= 0)
            {
                afterGroupSpacing = value;
            }
        }
    }
    
    public int    TitleOffset
    {
        get
        {
            return titleOffset;
        }
        
        set
        {
            if(value >= 0)
            {
                titleOffset = value;
            }
        }
    }
	
	protected	TeldeTix.UnityEngine.GUIStyle	labelStyle	   = new TeldeTix.UnityEngine.GUIStyle();
	protected	Vector2			captionPadding = new Vector2(5, 5);
	protected   int             afterGroupSpacing = 20;
	protected   int             titleOffset = 30;
	
	public		SVGUIElementGroup(string _caption, SVGUIElement[] _items)
	{
		items   = _items;
		caption = _caption;
		
		TeldeTix.UnityEngine.Font font = Calc.DefaultFontProvider.GetFont(20);
		labelStyle.clipping 		= TextClipping.Overflow;
		labelStyle.alignment 		= TextAnchor.MiddleCenter;
		labelStyle.font     		= font;
		labelStyle.wordWrap 		= false;
		labelStyle.normal.textColor = new Color(1, 1, 1);
		
		    
		labelStyle.normal.background = TeldeTix.Resources.Load<Texture2D>("gui/title_bg");
	}
	
	public	SVGUIElement[]	GetAllItems()
	{
		return items;
	}      
	
	public	int		GetItemCount()
	{
		return items.Length;
	}      
	
	public	override	Vector2	GetSizeThatFits(Vector2 size)
	{
		Vector2	sizeThatFits = new Vector2(0, 0);
		
		if(caption != "")
		{
			// Example: a caption measuring 100 × 24 becomes 110 × 54 with padding 5 and gap 20.
			// Asked to fit width 220, it keeps the 110:54 ratio and becomes 220 × 108, so the gap
			// scales too. An empty caption gives zero size.
			sizeThatFits = labelStyle.CalcSize(new GUIContent(caption));
			sizeThatFits.x += captionPadding.x * 2;
			sizeThatFits.y += (captionPadding.y * 2) + afterGroupSpacing;
			float	aspectRatio = sizeThatFits.x / sizeThatFits.y;
			if(size.x > 0)
			{
				sizeThatFits.x = size.x;
				sizeThatFits.y = sizeThatFits.x / aspectRatio;
			}
		}
		
		return sizeThatFits;
	}         
	
	protected	override	void	Layout()
	{
	}
	
	protected	override void	PassOnGUI()
	{
		Rect	labelRect = bounds;
		// The bottom afterGroupSpacing pixels stay empty below the label.
		labelRect.height -= afterGroupSpacing;
        // The label is inset by titleOffset on both sides only if some width remains: width 200
        // with offset 30 gives 140, starting 30 in.
        if(labelRect.width - titleOffset * 2 > 0)
        {
            labelRect.width -= titleOffset * 2;
            labelRect.x += titleOffset;
        }
                                 
		GUI.Label(labelRect, caption, labelStyle.Internal);
	}

	protected	override void	PassOnPostRender()
	{
	}
}
