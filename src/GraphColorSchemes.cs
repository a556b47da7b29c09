/*
 * Holds the graph colour schemes as static data. The static constructor builds a Standard and a
 * HighContrast scheme into a dictionary and makes Standard the default. get returns the scheme
 * registered for a type, or the default if none is registered. MapColor adjusts individual colours
 * for non-standard schemes, and each ColorScheme value forwards its own MapColor calls with its
 * Type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GraphColorSchemes
{
    private static readonly Dictionary<SchemeType, ColorScheme> schemes;
    public static readonly ColorScheme DefaultScheme;

    static GraphColorSchemes()
    {
        schemes = new Dictionary<SchemeType, ColorScheme>();

        var standardColor = new ColorScheme
        {
            Type = SchemeType.Standard,
            BackgroundTopColor = new Color(0.347f, 0.35f, 0.347f, 1f),
            BackgroundBottomColor = new Color(0.539f, 0.539f, 0.539f, 1f),
            IntermediaryGridStripesColor = new Color(0, 0, 0, 0.2f),
            PrimaryUserLineColor = new Color(1, 0.5f, 0, 1),
            SecondaryUserLineColor = new Color(0.541f, 0.819f, 0.933f, 1),
            ErrorLineColor = new Color(0.82f, 0.176f, 0.176f, 1),
            CommentLineColor = new Color(0.905f, 0.807f, 0.286f, 1),
            CommentTextColor = new Color(1, 1, 1, 1),
            BaseLineColor = new Color(1, 1, 1, 0.5f)
        };
        schemes.Add(SchemeType.Standard, standardColor);

        var lightColor = new ColorScheme
        {
            Type = SchemeType.HighContrast,
            BackgroundTopColor = new Color(1, 1, 1, 1),
            BackgroundBottomColor = new Color(1, 1, 1, 1),
            IntermediaryGridStripesColor = new Color(0, 0, 0, 0.05f),
            PrimaryUserLineColor = new Color(0.16f, 0.51f, 0.8f, 1),
            SecondaryUserLineColor = new Color(1, 0.5f, 0, 1),
            ErrorLineColor = new Color(0.82f, 0.176f, 0.176f, 1),
            CommentLineColor = new Color(0.961f, 0.563f, 0.043f, 1),
            CommentTextColor = new Color(0, 0, 0, 1),
            BaseLineColor = new Color(0, 0, 0, 0.5f)
        };
        schemes.Add(SchemeType.HighContrast, lightColor);

        DefaultScheme = standardColor;
    }

    public static ColorScheme get(SchemeType type)
    {
        // Every SchemeType member is registered above, so this fallback applies only to values
        // outside the enum, such as a cast integer.
        if (!schemes.TryGetValue(type, out var scheme))
        {
            return DefaultScheme;
        }

        return scheme;
    }

    /// <summary>
    /// Standard returns the colour unchanged. Any other scheme replaces yellow, compared by RGB
    /// only, with (255, 201, 14) while keeping the input alpha, and passes every other colour
    /// through.
    /// </summary>
    public static Color32 MapColor(SchemeType scheme, Color32 color)
    {
        if (scheme == SchemeType.Standard)
        {
            return color;
        }

        // Map Yellow to GoldenRod
        if (Equal(color, (Color32)Color.yellow, ignoreAlpha: true))
        {
            return new Color32(255, 201, 14, color.a);
        }

        return color;
    }
    public static Color MapColor(SchemeType scheme, Color color)
    {
        if (scheme == SchemeType.Standard)
        {
            return color;
        }

        // The Color32 copy is used only for its byte alpha in the returned colour, which converts
        // back to Color on return.
        Color32 color32 = color;
        // Map Yellow to GoldenRod
        if (Equal(color, Color.yellow, ignoreAlpha: true))
        {
            return new Color32(255, 201, 14, color32.a);
        }

        return color;
    }

    /// <summary>
    /// Byte-exact comparison of the RGB channels, with alpha included unless ignoreAlpha is set.
    /// </summary>
    private static bool Equal(Color32 first, Color32 second, bool ignoreAlpha = false)
    {
        return first.r == second.r &&
               first.g == second.g &&
               first.b == second.b &&
               ( ignoreAlpha || first.a == second.a);
    }
    /// <summary>
    /// Compares the whole colours first. When alpha is ignored and they differ, both alphas are set
    /// to 1 on the parameter copies and compared again, so only RGB decides.
    /// </summary>
    private static bool Equal(Color first, Color second, bool ignoreAlpha = false)
    {
        var equal = first == second;
        if (!ignoreAlpha || equal)
        {
            return equal;
        }
        first.a = 1;
        second.a = 1;
        equal = first == second;
        return equal;
    }
    /// <summary>
    /// Colour set for one scheme. Type decides how MapColor treats colours drawn with it, so a
    /// Standard scheme returns colours unchanged.
    /// </summary>
    public struct ColorScheme
    {
        public SchemeType Type;

        public Color BackgroundTopColor;
        public Color BackgroundBottomColor;
        public Color IntermediaryGridStripesColor;

        public Color PrimaryUserLineColor;
        public Color SecondaryUserLineColor;
        public Color ErrorLineColor;
        public Color CommentLineColor, CommentTextColor;
        public Color BaseLineColor;

        public Color32 MapColor(Color32 color)
        {
            return GraphColorSchemes.MapColor(Type, color);
        }

        public Color MapColor(Color color)
        {
            return GraphColorSchemes.MapColor(Type, color);
        }
    }

    public enum SchemeType
    {
        Standard,
        HighContrast,
    }
}
