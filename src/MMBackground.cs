/*
 * Draws one texture, loaded from a resource path, across the element's bounds. The constructors
 * chain so the image loads first, then keepAspect switches to crop scaling, and the three-argument
 * form sets alpha blending last.
 */
using UnityEngine;

public class MMBackground : SVGUIElement
{
	protected Texture backgroundImage = null;
	protected ScaleMode scaleMode = ScaleMode.StretchToFill;
    protected bool alphaBlend = true;
	
	public MMBackground()
	{
	}

    public MMBackground(string imagePath, bool keepAspect, bool _alphaBlend) : this(imagePath, keepAspect)
    {
        alphaBlend = _alphaBlend;
    }

    public MMBackground(string imagePath, bool keepAspect) : this(imagePath)
	{
		if (keepAspect)
		{
			scaleMode = ScaleMode.ScaleAndCrop;
		}	
	}
	
	public MMBackground(string imagePath)
	{
		backgroundImage = TeldeTix.Resources.Load<Texture>(imagePath);
	}
	
	protected override void PassOnGUI()
	{
		// Nothing is drawn when the load returned null.
		if (backgroundImage != null)
		{
			GUI.DrawTexture(bounds, backgroundImage, scaleMode, alphaBlend);
		}
	}

	public override Vector2 GetSizeThatFits(Vector2 size)
	{
		return size;
	}

	protected override void Layout()
	{
	}
}
