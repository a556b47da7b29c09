using UnityEngine;
using TeldeTix;

public class SimpleBar {
    /// <summary>
    /// Lower and upper ends of the range; value is kept clamped between them by the Value setter.
    /// </summary>
    protected float low;
    protected float high;
    protected float value;
    protected string units = "";

    protected Color  barColor = Color.clear;

    protected Rect rect = new Rect(0,0,0,0);
    protected Rect barRect = new Rect(0, 0, 0, 0);

    protected bool showBorder = true;
    protected Color borderColor = Color.clear;

    protected string labelText = "";
    protected TeldeTix.UnityEngine.GUIStyle labelTextStyle = new TeldeTix.UnityEngine.GUIStyle();

    protected int valuePrecision = 2;

    public SimpleBar()
    { 
		// The label starts white, size 16, centred and allowed to overflow its rect, so text wider
		// than the bar is not cut off.
		labelTextStyle.font = Calc.DefaultFontProvider.GetFont(16);
        labelTextStyle.normal.textColor = new Color(1, 1, 1, 1);
        labelTextStyle.clipping = TextClipping.Overflow;
        labelTextStyle.alignment = TextAnchor.MiddleCenter;
	}

    public float Value {
        get { return value; }
        set
        {
            // Clamping before formatting keeps both the label and the bar height inside the range,
            // e.g. 250 with a range of 0 to 200 is stored as 200.
            this.value = Mathf.Clamp(value, low, high);
            string s = Calc.GetPrecisionString(valuePrecision);
            s = "{0" + s + "}";
            if (units == "%")
            {
                // The percent unit shows the position within the range rather than the raw value,
                // e.g. low 0, high 200, value 50 gives 0.25 and a label built from 25 followed by
                // "%".
                float percent = (this.value - low) / (high - low);
                labelText = string.Format(s+"%", percent*100);
            }
            else
            {
                labelText = string.Format(s + " " + units, this.value);
            }
            // Relayout with the current rect so the bar height follows the new value.
            Layout(rect);
        }
    }

    public string Units
    {
        get { return units; }
        set
        {
            units = value;
            // Reassigning the stored value reruns clamping, label formatting and layout with the
            // new setting; the Precision, Low and High setters do the same.
            Value = this.value;
        }
    }

    public int ValuePrecision {
        get { return valuePrecision; }
        set
        {
            valuePrecision = value;
            Value = this.value;
        }
    }

    public float Low
    {
        get { return low; }
        set
        {
            low = value;
            Value = this.value;
        }
    }
    public float High
    {
        get { return high; }
        set
        {
            high = value;
            Value = this.value;
        }
    }

    public Color TextColor
    {
        get { return labelTextStyle.normal.textColor; }
        set
        {
            labelTextStyle.normal.textColor = value;
        }
    }
    public Color BorderColor
    {
        get { return borderColor; }
        set
        {
            borderColor = value;
        }
    }
    public Color BarColor
    {
        get { return barColor; }
        set
        {
            barColor = value;
        }
    }
    public bool ShowBorder
    {
        get { return showBorder; }
        set
        {
            showBorder = value;
        }
    }

    public void PassUpdate()
    {
    }

    public void GUIBar()
    {
        // GUI.Label only draws inside Unity's OnGUI pass, and the rect is converted by
        // Calc.RectToGUI before drawing.
        GUI.Label(Calc.RectToGUI(rect), labelText, labelTextStyle.Internal);
    }
    public void PassOnPostRender()
    {
        GL.PushMatrix();
        // The pixel matrix lets the rect coordinates be used directly as screen pixels, and the
        // pop at the end restores the caller's matrix.
        GL.LoadPixelMatrix();

        GL.Begin(GL.QUADS);
        GL.Color(barColor);
        GL.Vertex3(barRect.x, barRect.y + barRect.height, 0);
        GL.Vertex3(barRect.x, barRect.y, 0);
        GL.Vertex3(barRect.x + barRect.width, barRect.y, 0);
        GL.Vertex3(barRect.x + barRect.width, barRect.y + barRect.height, 0);
        GL.End();


        if(showBorder)
        {
            // Each pair of vertices is one line segment, so four pairs outline the full rect.
            GL.Begin(GL.LINES);
            GL.Color(borderColor);

            GL.Vertex3(rect.x, rect.y + rect.height, 0);
            GL.Vertex3(rect.x, rect.y, 0);

            GL.Vertex3(rect.x, rect.y, 0);
            GL.Vertex3(rect.x + rect.width, rect.y, 0);

            GL.Vertex3(rect.x + rect.width, rect.y, 0);
            GL.Vertex3(rect.x + rect.width, rect.y + rect.height, 0);

            GL.Vertex3(rect.x + rect.width, rect.y + rect.height, 0);
            GL.Vertex3(rect.x, rect.y + rect.height, 0);
            
            GL.End();
        }

        GL.PopMatrix();
    }

    public void Layout(Rect inRect)
    {
        rect = inRect;
        barRect = rect;

        float percent =(value-low) / (high-low);

        // Only the height is scaled, e.g. rect height 100 with low 0, high 200 and value 50 gives
        // a bar 25 high sharing the rect's x, y and width.
        barRect.height = percent * rect.height;
    }
}
