// Stand-in for the RTLSupport plug-in: puts right-to-left text (Hebrew, Arabic...) into the left-to-right order the GUI draws, and wraps, aligns and edits such text.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class RTLSupport
{
    /// <summary>
    /// True when text holds a character of a right-to-left script.
    /// </summary>
    public static bool IsAnyCharacterRTL(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        foreach (char c in text)
        {
            if (IsRTL(c))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns text in display order for a left-to-right renderer, line by line: right-to-left runs
    /// are reversed (brackets mirrored), numbers and left-to-right words keep their order, and a
    /// line that starts with a right-to-left letter reads from the right. Text without
    /// right-to-left characters comes back unchanged.
    /// </summary>
    public static string FixTextDirection(string text)
    {
        if (!IsAnyCharacterRTL(text))
        {
            return text;
        }
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            lines[i] = FixLine(lines[i]);
        }
        return string.Join("\n", lines);
    }

    private static bool IsRTL(char c)
    {
        return (c >= '\u0590' && c <= '\u08FF') || (c >= '\uFB1D' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF');
    }

    private static bool IsLTR(char c)
    {
        return !IsRTL(c) && char.IsLetterOrDigit(c);
    }

    /// <summary>
    /// True when the first letter of text belongs to a right-to-left script.
    /// </summary>
    private static bool StartsRTL(string text)
    {
        foreach (char c in text)
        {
            if (IsRTL(c))
            {
                return true;
            }
            if (IsLTR(c))
            {
                return false;
            }
        }
        return false;
    }

    private static string FixLine(string line)
    {
        bool carriageReturn = line.EndsWith("\r");
        if (carriageReturn)
        {
            line = line.Substring(0, line.Length - 1);
        }
        if (!IsAnyCharacterRTL(line))
        {
            return carriageReturn ? line + "\r" : line;
        }

        bool baseRTL = StartsRTL(line);
        int n = line.Length;

        // Direction of each character: strong ones as they are, neutrals (spaces, punctuation)
        // from the strong characters on both sides when those agree, else from the line.
        var rtl = new bool[n];
        var strong = new bool[n];
        for (int i = 0; i < n; i++)
        {
            strong[i] = IsRTL(line[i]) || IsLTR(line[i]);
            rtl[i] = IsRTL(line[i]);
        }
        for (int i = 0; i < n; )
        {
            if (strong[i])
            {
                i++;
                continue;
            }
            int end = i;
            while (end < n && !strong[end])
            {
                end++;
            }
            bool before = i > 0 ? rtl[i - 1] : baseRTL;
            bool after = end < n ? rtl[end] : baseRTL;
            bool direction = before == after ? before : baseRTL;
            for (int j = i; j < end; j++)
            {
                rtl[j] = direction;
            }
            i = end;
        }

        // Embedding levels: right-to-left is odd. Each run at or above a level, from the highest
        // level down to 1, is reversed.
        int baseLevel = baseRTL ? 1 : 0;
        var levels = new int[n];
        for (int i = 0; i < n; i++)
        {
            levels[i] = baseLevel == 0 ? (rtl[i] ? 1 : 0) : (rtl[i] ? 1 : 2);
        }
        var chars = line.ToCharArray();
        for (int i = 0; i < n; i++)
        {
            if (levels[i] % 2 == 1)
            {
                chars[i] = Mirror(chars[i]);
            }
        }
        int maxLevel = baseLevel == 0 ? 1 : 2;
        for (int level = maxLevel; level >= 1; level--)
        {
            for (int i = 0; i < n; )
            {
                if (levels[i] < level)
                {
                    i++;
                    continue;
                }
                int end = i;
                while (end < n && levels[end] >= level)
                {
                    end++;
                }
                System.Array.Reverse(chars, i, end - i);
                System.Array.Reverse(levels, i, end - i);
                i = end;
            }
        }
        string result = new string(chars);
        return carriageReturn ? result + "\r" : result;
    }

    private static char Mirror(char c)
    {
        switch (c)
        {
            case '(': return ')';
            case ')': return '(';
            case '[': return ']';
            case ']': return '[';
            case '{': return '}';
            case '}': return '{';
            case '<': return '>';
            case '>': return '<';
            default: return c;
        }
    }

    /// <summary>
    /// Text that may be right-to-left, kept in logical order and handed out in display order,
    /// wrapped to a width and aligned to the side it reads from.
    /// </summary>
    public class BidirectionalText
    {
        private string text = "";
        private string cachedText;
        private float cachedWidth;
        private string cachedDisplay;

        public string Text
        {
            get { return text; }
            set { text = value ?? ""; }
        }

        /// <summary>
        /// Mirrors a left or right alignment when the text reads from the right.
        /// </summary>
        public TextAnchor GetAlignment(TextAnchor alignment)
        {
            if (!StartsRTL(text))
            {
                return alignment;
            }
            switch (alignment)
            {
                case TextAnchor.UpperLeft: return TextAnchor.UpperRight;
                case TextAnchor.UpperRight: return TextAnchor.UpperLeft;
                case TextAnchor.MiddleLeft: return TextAnchor.MiddleRight;
                case TextAnchor.MiddleRight: return TextAnchor.MiddleLeft;
                case TextAnchor.LowerLeft: return TextAnchor.LowerRight;
                case TextAnchor.LowerRight: return TextAnchor.LowerLeft;
                default: return alignment;
            }
        }

        /// <summary>
        /// The text to draw with style in the given width. Right-to-left text is first broken into
        /// lines that fit (when the style wraps), since the GUI would otherwise wrap the reversed
        /// text from its wrong end, and each line is then put in display order.
        /// </summary>
        public string GetTextToDisplay(GUIStyle style, float width)
        {
            if (!IsAnyCharacterRTL(text))
            {
                return text;
            }
            if (text == cachedText && width == cachedWidth)
            {
                return cachedDisplay;
            }
            var lines = new List<string>();
            foreach (string paragraph in text.Split('\n'))
            {
                if (style == null || !style.wordWrap || width <= 0f)
                {
                    lines.Add(FixTextDirection(paragraph));
                    continue;
                }
                var line = new StringBuilder();
                foreach (string word in paragraph.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && style.CalcSize(new GUIContent(FixTextDirection(candidate))).x > width)
                    {
                        lines.Add(FixTextDirection(line.ToString()));
                        line.Length = 0;
                        line.Append(word);
                    }
                    else
                    {
                        line.Length = 0;
                        line.Append(candidate);
                    }
                }
                lines.Add(FixTextDirection(line.ToString()));
            }
            cachedText = text;
            cachedWidth = width;
            cachedDisplay = string.Join("\n", lines);
            return cachedDisplay;
        }
    }

    /// <summary>
    /// A named text field or text area that can be focused by code.
    /// </summary>
    public class TextControl
    {
        private readonly string controlName;
        private readonly bool multiLine;
        private readonly bool leftToRightOnly;

        private TextControl(string controlName, bool multiLine, bool leftToRightOnly)
        {
            this.controlName = controlName;
            this.multiLine = multiLine;
            this.leftToRightOnly = leftToRightOnly;
        }

        /// <param name="leftToRightOnly">Edit the text as typed, without right-to-left display.</param>
        public static TextControl CreateTextField(string controlName, bool leftToRightOnly = false)
        {
            return new TextControl(controlName, false, leftToRightOnly);
        }

        public static TextControl CreateTextArea(string controlName)
        {
            return new TextControl(controlName, true, false);
        }

        public bool IsFocused
        {
            get { return GUI.GetNameOfFocusedControl() == controlName; }
        }

        public void Focus()
        {
            GUI.FocusControl(controlName);
        }

        /// <summary>
        /// Draws the control and returns the edited text. While it is not being edited,
        /// right-to-left text is shown in display order.
        /// </summary>
        public string Render(Rect position, string text, GUIStyle style)
        {
            text = text ?? "";
            bool display = !leftToRightOnly && !IsFocused && Event.current != null && Event.current.type == EventType.Repaint;
            string shown = display ? FixTextDirection(text) : text;
            GUI.SetNextControlName(controlName);
            string edited = multiLine ? GUI.TextArea(position, shown, style) : GUI.TextField(position, shown, style);
            return display ? text : edited;
        }
    }
}
