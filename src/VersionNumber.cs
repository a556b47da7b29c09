/*
 * Draws the version string as a label that is placed and sized relative to a logo texture drawn
 * elsewhere. The setters record the logo's on-screen rect, a point and a height given in the
 * logo's own pixel coordinates, an anchor and a minimum font size, and they mark the layout dirty.
 * Render lays the text out again only when it is dirty, then draws it. Layout scales the
 * logo-space point and height to screen space, picks the largest font that fits that height and
 * aligns the text rect to the scaled point by the anchor.
 */
using System;

using UnityEngine;

using TeldeTix;
using TeldeTix.Widgets;

public class VersionNumber
{
    /// <summary>
    /// Built once from the constant; the same content is both measured in Layout and drawn in
    /// Render.
    /// </summary>
    private readonly GUIContent guiContent = new GUIContent(Value);

    public const string Value = "2025.1.7";

    private Texture targetLogo;
    private Rect targetLogoRect;
    private int targetLogoCoordX;
    private int targetLogoCoordY;
    private int baseHeight;

    private TeldeTix.UnityEngine.GUIStyle textStyle;
    private Rect textRect;

    private int minFontSize;

    private TextAnchor textAnchor;

    // Set whenever a change requires the text to be laid out again.
    private bool needsLayout = true;

    public VersionNumber()
    {
        textStyle = new TeldeTix.UnityEngine.GUIStyle();
        textStyle.clipping = TextClipping.Overflow;
        textStyle.alignment = TextAnchor.MiddleLeft;
    }

    public Texture TargetLogo
    {
        get { return this.targetLogo; }
        // Unlike most setters, this one and TargetLogoRect mark the layout dirty even when the
        // value is unchanged.
        set
        {
            this.targetLogo = value;

            // We usually take changes to the logo as layout affecting.
            needsLayout = true;
        }
    }

    public TextAnchor TextAnchor
    {
        get { return this.textAnchor; }
        set
        {
            if (this.textAnchor == value)
            {
                return;
            }

            this.textAnchor = value;
            needsLayout = true;
        }
    }

    public Rect TargetLogoRect
    {
        get { return this.targetLogoRect; }
        set
        {
            this.targetLogoRect = value;
            needsLayout = true;
        }
    }

    public int TargetLogoCoordX
    {
        get { return this.targetLogoCoordX; }
        set
        {
            if (this.targetLogoCoordX == value)
            {
                return;
            }

            this.targetLogoCoordX = value;
            needsLayout = true;
        }
    }

    public int TargetLogoCoordY
    {
        get { return this.targetLogoCoordY; }
        set
        {
            if (this.targetLogoCoordY == value)
            {
                return;
            }

            this.targetLogoCoordY = value;
            needsLayout = true;
        }
    }

    public int BaseHeight
    {
        get { return this.baseHeight; }
        set
        {
            if (this.baseHeight == value)
            {
                return;
            }

            this.baseHeight = value;
            needsLayout = true;
        }
    }

    public Color TextColor
    {
        get
        {
            return textStyle.normal.textColor;
        }

        // Color does not change the text size, so this setter leaves the layout alone.
        set
        {
            textStyle.normal.textColor = value;
            textStyle.hover.textColor = value;
        }
    }

    public int MinFontSize
    {
        get
        {
            return this.minFontSize;
        }

        set
        {
            // Negative values are clamped, so -4 stores 0.
            int fontSize = System.Math.Max(value, 0);

            if (this.minFontSize == fontSize)
            {
                return;
            }

            this.minFontSize = fontSize;

            needsLayout = true;
        }
    }

    public void Render()
    {
        if (needsLayout)
        {
            needsLayout = false;
            Layout();
        }

        // A null logo leaves a zero-width rect, so nothing is drawn.
        if (textRect.width > 0f)
        {
            GUI.Label(textRect, guiContent, textStyle.Internal);
        }
    }

    private void Layout()
    {
        if (targetLogo == null)
        {
            textRect.size = Vector2.zero;
            return;
        }

        // Scale from the logo texture's pixels to its displayed rect; e.g. a 200x100 texture shown
        // at 400x50 gives (2, 0.5), so coordinate (50, 40) lands 100 and 20 pixels from the rect's
        // corner, and a BaseHeight of 30 caps the text height at 15.
        Vector2 logoToCurrent = new Vector2(this.targetLogoRect.width / (float)targetLogo.width,
            this.targetLogoRect.height / (float)targetLogo.height);

        Vector2 textLocation = new Vector2(logoToCurrent.x * this.targetLogoCoordX,
            logoToCurrent.y * this.targetLogoCoordY);

        float vertMaxHeight = (float)this.baseHeight * logoToCurrent.y;

        textRect.position = this.targetLogoRect.position + textLocation;

        // Calculate the largest font size we can find that's less than or equal to the maximum height passed in.

        int fontSize;
        textStyle.font = Calc.DefaultFontProvider.GetFont(32);
        textRect.size = Calc.CalcSize(textStyle, guiContent, new Vector2(float.MaxValue, vertMaxHeight), 32, out fontSize);

        // If the font size we're using right now is less than the minimum, apply the
        // minimum font size and use it no matter what.

        if (fontSize < minFontSize)
        {
            // This size is measured without the height cap, so the text may end up taller than
            // vertMaxHeight.
            textStyle.font = Calc.DefaultFontProvider.GetFont(minFontSize);
            textRect.size = textStyle.CalcSize(guiContent);
        }

        // Finally, align the rect based on anchor settings.

        textRect = Utils.AlignSizeToOrigin(textRect.size, textRect.position, this.textAnchor);
    }
}
