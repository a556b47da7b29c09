// Stand-in for the HSBColor helper (a Unity community script): a colour as hue, saturation, brightness and alpha, converted to RGB.
using System;
using UnityEngine;

[Serializable]
public struct HSBColor
{
    /// <summary>
    /// Hue, saturation, brightness and alpha, each 0..1.
    /// </summary>
    public float h;
    public float s;
    public float b;
    public float a;

    public HSBColor(float h, float s, float b, float a)
    {
        this.h = h;
        this.s = s;
        this.b = b;
        this.a = a;
    }

    public HSBColor(float h, float s, float b)
        : this(h, s, b, 1f)
    {
    }

    public static Color ToColor(HSBColor hsbColor)
    {
        float brightness = Mathf.Clamp01(hsbColor.b);
        float saturation = Mathf.Clamp01(hsbColor.s);
        if (saturation <= 0f)
        {
            return new Color(brightness, brightness, brightness, hsbColor.a);
        }

        float sector = (hsbColor.h - Mathf.Floor(hsbColor.h)) * 6f;
        int index = (int)Mathf.Floor(sector) % 6;
        float fraction = sector - Mathf.Floor(sector);
        float p = brightness * (1f - saturation);
        float q = brightness * (1f - saturation * fraction);
        float t = brightness * (1f - saturation * (1f - fraction));

        switch (index)
        {
            case 0: return new Color(brightness, t, p, hsbColor.a);
            case 1: return new Color(q, brightness, p, hsbColor.a);
            case 2: return new Color(p, brightness, t, hsbColor.a);
            case 3: return new Color(p, q, brightness, hsbColor.a);
            case 4: return new Color(t, p, brightness, hsbColor.a);
            default: return new Color(brightness, p, q, hsbColor.a);
        }
    }
}
