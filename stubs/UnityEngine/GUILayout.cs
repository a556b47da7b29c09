// Part of the stand-in engine: automatic IMGUI layout (GUILayout), stacking elements simply in one pass.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Type { fixedWidth, fixedHeight, minWidth, maxWidth, minHeight, maxHeight, stretchWidth, stretchHeight, alignStart, alignMiddle, alignEnd, alignJustify, equalSize, spacing }
        internal Type type; internal object value;
        internal GUILayoutOption(Type type, object value) { this.type = type; this.value = value; }
    }

    public class GUILayoutUtility
    {
        internal class Group
        {
            public Vector2 origin;      // top-left in the current GUI space
            public float width, height; // space available
            public bool vertical;
            public float cursor;        // used along the axis
            public float extent;        // used across the axis
            public int clipDepth;       // GUI clips pushed with it (areas, scroll views)
            public bool scroll;
        }
        static readonly Stack<Group> s_Groups = new Stack<Group>();
        static Rect s_LastRect;

        internal static void Reset()
        {
            s_Groups.Clear();
            s_Groups.Push(new Group { origin = Vector2.zero, width = Screen.width, height = Screen.height, vertical = true });
            s_LastRect = new Rect(0, 0, 1, 1);
        }
        static Group Top { get { if (s_Groups.Count == 0) Reset(); return s_Groups.Peek(); } }

        static float Opt(GUILayoutOption[] options, GUILayoutOption.Type t, float fallback)
        {
            if (options != null) foreach (var o in options) if (o != null && o.type == t) return Convert.ToSingle(o.value);
            return fallback;
        }
        static bool? OptBool(GUILayoutOption[] options, GUILayoutOption.Type t)
        {
            if (options != null) foreach (var o in options) if (o != null && o.type == t) return Convert.ToInt32(o.value) != 0;
            return null;
        }

        /// <summary>Takes the next rect of the current group for an element of the given content size.</summary>
        internal static Rect Next(float contentWidth, float contentHeight, GUIStyle style, bool stretchWidth, GUILayoutOption[] options)
        {
            var g = Top;
            RectOffset m = style?.margin ?? new RectOffset();
            bool stretchW = OptBool(options, GUILayoutOption.Type.stretchWidth) ?? stretchWidth;
            bool stretchH = OptBool(options, GUILayoutOption.Type.stretchHeight) ?? (style?.stretchHeight ?? false);
            float avail = g.vertical ? g.width - m.horizontal : Math.Max(0, g.width - g.cursor - m.horizontal);
            float w = style != null && style.fixedWidth > 0 ? style.fixedWidth : (stretchW && g.vertical ? Math.Max(avail, contentWidth) : contentWidth);
            float h = style != null && style.fixedHeight > 0 ? style.fixedHeight : (stretchH && !g.vertical ? Math.Max(contentHeight, g.height - m.vertical) : contentHeight);
            w = Opt(options, GUILayoutOption.Type.fixedWidth, w);
            h = Opt(options, GUILayoutOption.Type.fixedHeight, h);
            w = Math.Max(w, Opt(options, GUILayoutOption.Type.minWidth, 0));
            w = Math.Min(w, Opt(options, GUILayoutOption.Type.maxWidth, float.MaxValue));
            h = Math.Max(h, Opt(options, GUILayoutOption.Type.minHeight, 0));
            h = Math.Min(h, Opt(options, GUILayoutOption.Type.maxHeight, float.MaxValue));
            Rect r;
            if (g.vertical)
            {
                r = new Rect(g.origin.x + m.left, g.origin.y + g.cursor + m.top, w, h);
                g.cursor += h + m.vertical;
                g.extent = Math.Max(g.extent, w + m.horizontal);
            }
            else
            {
                r = new Rect(g.origin.x + g.cursor + m.left, g.origin.y + m.top, w, h);
                g.cursor += w + m.horizontal;
                g.extent = Math.Max(g.extent, h + m.vertical);
            }
            s_LastRect = r;
            return r;
        }

        internal static Rect Content(GUIContent content, GUIStyle style, bool stretchWidth, GUILayoutOption[] options)
        {
            Vector2 size = style.CalcSize(content);
            float fixedW = Opt(options, GUILayoutOption.Type.fixedWidth, -1);
            if (style.wordWrap && Top.vertical) size.y = style.CalcHeight(content, fixedW > 0 ? fixedW : Top.width);
            else if (style.wordWrap && fixedW > 0) size.y = style.CalcHeight(content, fixedW);
            return Next(size.x, size.y, style, stretchWidth, options);
        }

        internal static void BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            var parent = Top;
            float w = Opt(options, GUILayoutOption.Type.fixedWidth, parent.vertical ? parent.width : Math.Max(0, parent.width - parent.cursor));
            float h = Opt(options, GUILayoutOption.Type.fixedHeight, parent.vertical ? Math.Max(0, parent.height - parent.cursor) : parent.height);
            Vector2 at = parent.vertical ? new Vector2(parent.origin.x, parent.origin.y + parent.cursor) : new Vector2(parent.origin.x + parent.cursor, parent.origin.y);
            RectOffset pad = style?.padding ?? new RectOffset();
            s_Groups.Push(new Group { origin = at + new Vector2(pad.left, pad.top), width = w - pad.horizontal, height = h - pad.vertical, vertical = vertical, clipDepth = GUIClip.Depth });
            s_GroupStyles.Push((style, options));
        }
        static readonly Stack<(GUIStyle, GUILayoutOption[])> s_GroupStyles = new Stack<(GUIStyle, GUILayoutOption[])>();

        internal static void EndGroup()
        {
            if (s_Groups.Count <= 1) return;
            var g = s_Groups.Pop();
            var (style, options) = s_GroupStyles.Count > 0 ? s_GroupStyles.Pop() : (null, null);
            RectOffset pad = style?.padding ?? new RectOffset();
            float w = (g.vertical ? g.extent : g.cursor) + pad.horizontal;
            float h = (g.vertical ? g.cursor : g.extent) + pad.vertical;
            Rect r = Next(w, h, null, false, options);
            if (style != null && style != GUIStyle.none && (style.normal.background != null || style.name.Length > 0)) GUIRecorder.Record("box", r, "");
        }

        internal static void BeginArea(Rect screenRect, GUIContent content, GUIStyle style)
        {
            GUI.BeginGroup(screenRect, content, style);
            RectOffset pad = style?.padding ?? new RectOffset();
            s_Groups.Push(new Group { origin = new Vector2(pad.left, pad.top), width = screenRect.width - pad.horizontal, height = screenRect.height - pad.vertical, vertical = true, clipDepth = GUIClip.Depth });
            s_GroupStyles.Push((null, null));
        }
        internal static void EndArea()
        {
            if (s_Groups.Count > 1) { s_Groups.Pop(); if (s_GroupStyles.Count > 0) s_GroupStyles.Pop(); }
            GUI.EndGroup();
        }

        internal static void BeginWindowLayout(Rect clientRect, GUIStyle style)
        {
            RectOffset pad = style?.padding ?? new RectOffset();
            s_Groups.Push(new Group { origin = new Vector2(pad.left, pad.top), width = clientRect.width - pad.horizontal, height = clientRect.height - pad.vertical, vertical = true });
            s_GroupStyles.Push((null, null));
            s_WindowDepth.Push(s_Groups.Count);
        }
        static readonly Stack<int> s_WindowDepth = new Stack<int>();
        internal static void EndWindowLayout()
        {
            int depth = s_WindowDepth.Count > 0 ? s_WindowDepth.Pop() : 2;
            while (s_Groups.Count >= depth && s_Groups.Count > 1) { s_Groups.Pop(); if (s_GroupStyles.Count > 0) s_GroupStyles.Pop(); }
        }

        internal static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysH, bool alwaysV, GUIStyle hStyle, GUIStyle vStyle, GUIStyle background, GUILayoutOption[] options)
        {
            var g = Top;
            float h = g.vertical ? Math.Max(20, g.height - g.cursor) : g.height;
            Rect r = Next(g.vertical ? g.width : Math.Max(20, g.width - g.cursor), h, null, true, options);
            // The scrolled view has a fixed height here, whatever is laid out inside it. Unity's
            // layout scroll view fits the view to its laid-out content.
            var view = new Rect(0, 0, Math.Max(0, r.width - 16), 100000);
            // The background style is not passed on, so this stub draws no scroll view background,
            // unlike Unity.
            Vector2 pos = GUI.BeginScrollView(r, scrollPosition, view, alwaysH, alwaysV, hStyle, vStyle);
            s_Groups.Push(new Group { origin = Vector2.zero, width = view.width, height = 100000, vertical = true, scroll = true });
            s_GroupStyles.Push((null, null));
            return pos;
        }
        internal static void EndScrollView()
        {
            if (s_Groups.Count > 1) { s_Groups.Pop(); if (s_GroupStyles.Count > 0) s_GroupStyles.Pop(); }
            GUI.EndScrollView();
        }

        internal static void Space(float pixels)
        {
            var g = Top;
            g.cursor += pixels;
        }

        public static Rect GetLastRect() => s_LastRect;
        public static Rect GetRect(float width, float height) => Next(width, height, null, false, null);
        public static Rect GetRect(float width, float height, GUIStyle style) => Next(width, height, style, false, null);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => Next(width, height, null, false, options);
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) => Next(width, height, style, false, options);
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight) => Next(minWidth, minHeight, null, maxWidth > minWidth, null);
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style) => Next(minWidth, minHeight, style, maxWidth > minWidth, null);
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, params GUILayoutOption[] options) => Next(minWidth, minHeight, null, maxWidth > minWidth, options);
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style, params GUILayoutOption[] options) => Next(minWidth, minHeight, style, maxWidth > minWidth, options);
        public static Rect GetRect(GUIContent content, GUIStyle style) => Content(content, style, style.stretchWidth, null);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Content(content, style, style.stretchWidth, options);
        public static Rect GetAspectRect(float aspect) { var g = Top; float w = g.vertical ? g.width : 100; return Next(w, w / aspect, null, false, null); }
    }

    public class GUILayout
    {
        // ---- options ----
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Type.fixedWidth, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Type.fixedHeight, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Type.minWidth, minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(GUILayoutOption.Type.maxWidth, maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Type.minHeight, minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption(GUILayoutOption.Type.maxHeight, maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Type.stretchWidth, expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Type.stretchHeight, expand ? 1 : 0);

        static GUISkin Skin => GUI.skin;

        // ---- elements ----
        public static void Label(string text, params GUILayoutOption[] options) => Label(GUIContent.Temp(text), Skin.label, options);
        public static void Label(Texture image, params GUILayoutOption[] options) => Label(GUIContent.Temp(image), Skin.label, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content, Skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(GUIContent.Temp(text), style, options);
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) => Label(GUIContent.Temp(image), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(GUILayoutUtility.Content(content, style, false, options), content, style);

        public static void Box(string text, params GUILayoutOption[] options) => Box(GUIContent.Temp(text), Skin.box, options);
        public static void Box(Texture image, params GUILayoutOption[] options) => Box(GUIContent.Temp(image), Skin.box, options);
        public static void Box(GUIContent content, params GUILayoutOption[] options) => Box(content, Skin.box, options);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => Box(GUIContent.Temp(text), style, options);
        public static void Box(Texture image, GUIStyle style, params GUILayoutOption[] options) => Box(GUIContent.Temp(image), style, options);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Box(GUILayoutUtility.Content(content, style, true, options), content, style);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(GUIContent.Temp(text), Skin.button, options);
        public static bool Button(Texture image, params GUILayoutOption[] options) => Button(GUIContent.Temp(image), Skin.button, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, Skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(GUIContent.Temp(text), style, options);
        public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) => Button(GUIContent.Temp(image), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(GUILayoutUtility.Content(content, style, true, options), content, style);

        public static bool RepeatButton(string text, params GUILayoutOption[] options) => RepeatButton(GUIContent.Temp(text), Skin.button, options);
        public static bool RepeatButton(Texture image, params GUILayoutOption[] options) => RepeatButton(GUIContent.Temp(image), Skin.button, options);
        public static bool RepeatButton(GUIContent content, params GUILayoutOption[] options) => RepeatButton(content, Skin.button, options);
        public static bool RepeatButton(string text, GUIStyle style, params GUILayoutOption[] options) => RepeatButton(GUIContent.Temp(text), style, options);
        public static bool RepeatButton(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.RepeatButton(GUILayoutUtility.Content(content, style, true, options), content, style);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, GUIContent.Temp(text), Skin.toggle, options);
        public static bool Toggle(bool value, Texture image, params GUILayoutOption[] options) => Toggle(value, GUIContent.Temp(image), Skin.toggle, options);
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => Toggle(value, content, Skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, GUIContent.Temp(text), style, options);
        public static bool Toggle(bool value, Texture image, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, GUIContent.Temp(image), style, options);
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(GUILayoutUtility.Content(content, style, true, options), value, content, style);

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, Skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, Skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.TextField(GUILayoutUtility.Content(GUIContent.Temp(text ?? ""), style, true, options), text, maxLength, style);
        public static string TextArea(string text, params GUILayoutOption[] options) => TextArea(text, -1, Skin.textArea, options);
        public static string TextArea(string text, int maxLength, params GUILayoutOption[] options) => TextArea(text, maxLength, Skin.textArea, options);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => TextArea(text, -1, style, options);
        public static string TextArea(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.TextArea(GUILayoutUtility.Content(GUIContent.Temp(text ?? ""), style, true, options), text, maxLength, style);
        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options) => PasswordField(password, maskChar, -1, Skin.textField, options);
        public static string PasswordField(string password, char maskChar, int maxLength, params GUILayoutOption[] options) => PasswordField(password, maskChar, maxLength, Skin.textField, options);
        public static string PasswordField(string password, char maskChar, GUIStyle style, params GUILayoutOption[] options) => PasswordField(password, maskChar, -1, style, options);
        public static string PasswordField(string password, char maskChar, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.PasswordField(GUILayoutUtility.Content(GUIContent.Temp(new string(maskChar, (password ?? "").Length)), style, true, options), password, maskChar, maxLength, style);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(GUILayoutUtility.Next(100, 12, Skin.horizontalSlider, true, options), value, leftValue, rightValue);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(GUILayoutUtility.Next(100, 12, slider, true, options), value, leftValue, rightValue, slider, thumb);
        public static float VerticalSlider(float value, float topValue, float bottomValue, params GUILayoutOption[] options) =>
            GUI.VerticalSlider(GUILayoutUtility.Next(12, 100, Skin.verticalSlider, false, options), value, topValue, bottomValue);
        public static float VerticalSlider(float value, float topValue, float bottomValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) =>
            GUI.VerticalSlider(GUILayoutUtility.Next(12, 100, slider, false, options), value, topValue, bottomValue, slider, thumb);
        public static float HorizontalScrollbar(float value, float size, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.HorizontalScrollbar(GUILayoutUtility.Next(100, 15, Skin.horizontalScrollbar, true, options), value, size, leftValue, rightValue);
        public static float VerticalScrollbar(float value, float size, float topValue, float bottomValue, params GUILayoutOption[] options) =>
            GUI.VerticalScrollbar(GUILayoutUtility.Next(15, 100, Skin.verticalScrollbar, false, options), value, size, topValue, bottomValue);

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => Toolbar(selected, GUIContent.Temp(texts), Skin.button, options);
        public static int Toolbar(int selected, Texture[] images, params GUILayoutOption[] options) => Toolbar(selected, GUIContent.Temp(images), Skin.button, options);
        public static int Toolbar(int selected, GUIContent[] contents, params GUILayoutOption[] options) => Toolbar(selected, contents, Skin.button, options);
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options) => Toolbar(selected, GUIContent.Temp(texts), style, options);
        public static int Toolbar(int selected, GUIContent[] contents, GUIStyle style, params GUILayoutOption[] options)
        {
            float w = 0, h = 0;
            foreach (var c in contents) { var s = style.CalcSize(c); w += s.x; h = Math.Max(h, s.y); }
            return GUI.Toolbar(GUILayoutUtility.Next(w, h, style, true, options), selected, contents, style);
        }
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => SelectionGrid(selected, GUIContent.Temp(texts), xCount, Skin.button, options);
        public static int SelectionGrid(int selected, GUIContent[] contents, int xCount, params GUILayoutOption[] options) => SelectionGrid(selected, contents, xCount, Skin.button, options);
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options) => SelectionGrid(selected, GUIContent.Temp(texts), xCount, style, options);
        public static int SelectionGrid(int selected, GUIContent[] contents, int xCount, GUIStyle style, params GUILayoutOption[] options)
        {
            xCount = Math.Max(1, xCount);
            float w = 0, h = 0;
            foreach (var c in contents) { var s = style.CalcSize(c); w = Math.Max(w, s.x); h = Math.Max(h, s.y); }
            int rows = (contents.Length + xCount - 1) / xCount;
            return GUI.SelectionGrid(GUILayoutUtility.Next(w * xCount, h * rows, style, true, options), selected, contents, xCount, style);
        }

        public static void Space(float pixels) => GUILayoutUtility.Space(pixels);
        /// <summary>
        /// FlexibleSpace does nothing in this stub, so later elements are not pushed toward the far
        /// edge. In Unity it takes up all space left over in the group.
        /// </summary>
        public static void FlexibleSpace() { }

        // ---- groups ----
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, null, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, style, options);
        /// <summary>
        /// The text, image or content passed to these BeginHorizontal and BeginVertical overloads
        /// is dropped in this stub. Unity draws it with the style as the group's background.
        /// </summary>
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, style, options);
        public static void BeginHorizontal(Texture image, GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, style, options);
        public static void BeginHorizontal(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, style, options);
        public static void EndHorizontal() => GUILayoutUtility.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, null, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, style, options);
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, style, options);
        public static void BeginVertical(Texture image, GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, style, options);
        public static void BeginVertical(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, style, options);
        public static void EndVertical() => GUILayoutUtility.EndGroup();

        public static void BeginArea(Rect screenRect) => GUILayoutUtility.BeginArea(screenRect, GUIContent.none, GUIStyle.none);
        public static void BeginArea(Rect screenRect, string text) => GUILayoutUtility.BeginArea(screenRect, GUIContent.Temp(text), GUIStyle.none);
        public static void BeginArea(Rect screenRect, Texture image) => GUILayoutUtility.BeginArea(screenRect, GUIContent.Temp(image), GUIStyle.none);
        public static void BeginArea(Rect screenRect, GUIContent content) => GUILayoutUtility.BeginArea(screenRect, content, GUIStyle.none);
        public static void BeginArea(Rect screenRect, GUIStyle style) => GUILayoutUtility.BeginArea(screenRect, GUIContent.none, style);
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) => GUILayoutUtility.BeginArea(screenRect, GUIContent.Temp(text), style);
        public static void BeginArea(Rect screenRect, Texture image, GUIStyle style) => GUILayoutUtility.BeginArea(screenRect, GUIContent.Temp(image), style);
        public static void BeginArea(Rect screenRect, GUIContent content, GUIStyle style) => GUILayoutUtility.BeginArea(screenRect, content, style);
        public static void EndArea() => GUILayoutUtility.EndArea();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => GUILayoutUtility.BeginScrollView(scrollPosition, false, false, null, null, null, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => GUILayoutUtility.BeginScrollView(scrollPosition, alwaysShowHorizontal, alwaysShowVertical, null, null, null, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => GUILayoutUtility.BeginScrollView(scrollPosition, false, false, horizontalScrollbar, verticalScrollbar, null, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style) => GUILayoutUtility.BeginScrollView(scrollPosition, false, false, null, null, style, null);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginScrollView(scrollPosition, false, false, null, null, style, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => GUILayoutUtility.BeginScrollView(scrollPosition, alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar, null, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options) => GUILayoutUtility.BeginScrollView(scrollPosition, alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar, background, options);
        public static void EndScrollView() => GUILayoutUtility.EndScrollView();

        /// <summary>
        /// This stub ignores the layout options of every Window overload. Unity uses them to size
        /// the window's layout.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) => GUI.DoWindow(id, screenRect, func, GUIContent.Temp(text), GUI.skin.window);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, Texture image, params GUILayoutOption[] options) => GUI.DoWindow(id, screenRect, func, GUIContent.Temp(image), GUI.skin.window);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, params GUILayoutOption[] options) => GUI.DoWindow(id, screenRect, func, content, GUI.skin.window);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DoWindow(id, screenRect, func, GUIContent.Temp(text), style);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.DoWindow(id, screenRect, func, content, style);
    }
}
