// Part of the stand-in engine: immediate-mode GUI (GUI, GUIUtility). Controls record what they draw and react to scripted input events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>One control drawn in a frame: kind, absolute rect (GUI coordinates, y down) and text.</summary>
    public struct ScreenEntry
    {
        public string kind; public Rect rect; public string text;
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} \"{5}\"",
            kind, Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y), Mathf.RoundToInt(rect.width), Mathf.RoundToInt(rect.height), (text ?? "").Replace("\n", "\\n").Replace("\"", "\\\""));
    }

    /// <summary>Groups, scroll views and GUI.matrix: maps between the current GUI space and the screen.</summary>
    static class GUIClip
    {
        struct Clip { public Vector2 offset; public Rect visible; }
        static readonly Stack<Clip> s_Stack = new Stack<Clip>();
        internal static Matrix4x4 s_Matrix = Matrix4x4.identity;

        internal static void Reset() { s_Stack.Clear(); s_Matrix = Matrix4x4.identity; }
        static Vector2 Offset => s_Stack.Count > 0 ? s_Stack.Peek().offset : Vector2.zero;
        internal static Rect Visible => s_Stack.Count > 0 ? s_Stack.Peek().visible : new Rect(-1e6f, -1e6f, 2e6f, 2e6f);

        internal static void Push(Rect rect, Vector2 scroll)
        {
            Vector2 o = Offset;
            var abs = new Rect(rect.x + o.x, rect.y + o.y, rect.width, rect.height);
            Rect vis = Intersect(abs, Visible);
            s_Stack.Push(new Clip { offset = abs.position - scroll, visible = vis });
        }
        internal static void Pop() { if (s_Stack.Count > 0) s_Stack.Pop(); }
        internal static int Depth => s_Stack.Count;
        internal static void PopTo(int depth) { while (s_Stack.Count > depth) s_Stack.Pop(); }

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.xMin, b.xMin), y0 = Math.Max(a.yMin, b.yMin), x1 = Math.Min(a.xMax, b.xMax), y1 = Math.Min(a.yMax, b.yMax);
            return Rect.MinMaxRect(x0, y0, Math.Max(x0, x1), Math.Max(y0, y1));
        }

        /// <summary>A point of the current GUI space (inside groups) to screen coordinates.</summary>
        internal static Vector2 ToScreen(Vector2 local) => s_Matrix.MultiplyPoint3x4(local + Offset);
        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)s_Matrix.inverse.MultiplyPoint3x4(screen) - Offset;
        internal static Vector2 Unclip(Vector2 local) => local + Offset;
        internal static Vector2 ClipPoint(Vector2 abs) => abs - Offset;

        /// <summary>The visible part of a local rect in screen coordinates, or null when clipped away.</summary>
        internal static Rect? ScreenRect(Rect local)
        {
            Vector2 o = Offset;
            Rect abs = Intersect(new Rect(local.x + o.x, local.y + o.y, local.width, local.height), Visible);
            if (abs.width <= 0 && local.width > 0 || abs.height <= 0 && local.height > 0) return null;
            Vector3 a = s_Matrix.MultiplyPoint3x4(new Vector3(abs.xMin, abs.yMin)), b = s_Matrix.MultiplyPoint3x4(new Vector3(abs.xMax, abs.yMax));
            Vector3 c = s_Matrix.MultiplyPoint3x4(new Vector3(abs.xMin, abs.yMax)), d = s_Matrix.MultiplyPoint3x4(new Vector3(abs.xMax, abs.yMin));
            return Rect.MinMaxRect(Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)),
                                   Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x)), Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y)));
        }

        /// <summary>Whether the current event's mouse position falls in a local rect and in the visible area.</summary>
        internal static bool Hit(Rect local, Vector2 screenPoint)
        {
            Vector2 p = ToLocal(screenPoint);
            if (!local.Contains(p)) return false;
            return Visible.Contains(p + Offset);
        }
    }

    /// <summary>The list of controls drawn in the frame's repaint pass.</summary>
    static class GUIRecorder
    {
        internal static List<ScreenEntry> s_Current = new List<ScreenEntry>();
        internal static List<ScreenEntry> s_LastFrame = new List<ScreenEntry>();
        internal static List<ScreenEntry> s_Windows = new List<ScreenEntry>(); // windows are drawn over everything else
        internal static void Reset() { s_Current = new List<ScreenEntry>(); s_LastFrame = new List<ScreenEntry>(); s_Windows = new List<ScreenEntry>(); }
        internal static void BeginFrame() { s_Current = new List<ScreenEntry>(); s_Windows = new List<ScreenEntry>(); }
        internal static void EndFrame() { s_Current.AddRange(s_Windows); s_LastFrame = s_Current; }
        internal static void Record(string kind, Rect local, string text)
        {
            var e = Event.current;
            if (e == null || e.type != EventType.Repaint) return;
            var r = GUIClip.ScreenRect(local);
            if (r == null) return;
            (GUIInput.s_WindowDepth > 0 ? s_Windows : s_Current).Add(new ScreenEntry { kind = kind, rect = r.Value, text = text ?? "" });
        }
    }

    /// <summary>Input handling shared by the controls: which click is in progress and which text field has focus.</summary>
    static class GUIInput
    {
        internal static Vector2 s_PressScreen;        // where the current click went down
        internal static bool s_PressUsed;             // a control took the press
        internal static string s_FocusKey;            // focused text field: "name:" + control name, or "owner#index"
        internal static bool s_FocusTaken;            // a text field took focus during this MouseDown pass
        internal static string s_FocusedName = "";
        internal static string s_NextControlName;
        internal static object s_Owner;               // script whose OnGUI is running
        internal static int s_ControlIndex;           // controls drawn so far by that script in this pass
        internal static int s_HotControl, s_KeyboardControl;
        internal static bool s_ClickInWindow;        // the event falls on a window drawn last frame: windows are on top
        internal static int s_WindowDepth;           // inside a window function now
        internal static bool Blocked => s_ClickInWindow && s_WindowDepth == 0;

        internal static void Reset()
        {
            s_PressScreen = Vector2.zero; s_PressUsed = false; s_FocusKey = null; s_FocusTaken = false;
            s_FocusedName = ""; s_NextControlName = null; s_Owner = null; s_ControlIndex = 0; s_HotControl = 0; s_KeyboardControl = 0;
        }

        internal static string TakeName() { var n = s_NextControlName; s_NextControlName = null; return n; }
        internal static string ControlKey(string name) => name != null ? "name:" + name : (s_Owner?.GetHashCode() ?? 0) + "#" + s_ControlIndex;

        /// <summary>A clickable control: true on MouseUp when the press and the release fall in it.</summary>
        internal static bool Clicked(Rect rect)
        {
            var e = Event.current;
            if (e == null || !GUI.enabled || Blocked) return false;
            if (e.type == EventType.MouseDown && GUIClip.Hit(rect, e.m_ScreenMouse)) { e.Use(); return false; }
            if (e.type == EventType.MouseUp && GUIClip.Hit(rect, e.m_ScreenMouse) && GUIClip.Hit(rect, s_PressScreen))
            {
                e.Use();
                GUI.changed = true;
                return true;
            }
            return false;
        }
        internal static bool Pressed(Rect rect)
        {
            var e = Event.current;
            if (e == null || !GUI.enabled || Blocked) return false;
            if (e.type == EventType.MouseDown && GUIClip.Hit(rect, e.m_ScreenMouse)) { e.Use(); return true; }
            return false;
        }
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);
        internal static GUISkin s_DefaultSkin;
        static GUISkin s_Skin;
        internal static readonly Dictionary<object, int> s_Depths = new Dictionary<object, int>();

        internal static void ResetState()
        {
            s_Skin = null; color = Color.white; backgroundColor = Color.white; contentColor = Color.white;
            enabled = true; changed = false; tooltip = ""; GUIClip.Reset();
        }

        public static GUISkin skin
        {
            get { if (s_Skin == null) { if (s_DefaultSkin == null) { s_DefaultSkin = ScriptableObject.CreateInstance<GUISkin>(); s_DefaultSkin.name = "GameSkin"; } s_Skin = s_DefaultSkin; } return s_Skin; }
            set { s_Skin = value; }
        }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static string tooltip { get; set; } = "";
        public static Matrix4x4 matrix { get => GUIClip.s_Matrix; set => GUIClip.s_Matrix = value; }
        public static int depth
        {
            get { lock (s_Depths) return GUIInput.s_Owner != null && s_Depths.TryGetValue(GUIInput.s_Owner, out var d) ? d : 0; }
            set { if (GUIInput.s_Owner != null) lock (s_Depths) s_Depths[GUIInput.s_Owner] = value; }
        }
        internal static int DepthOf(object owner) { lock (s_Depths) return s_Depths.TryGetValue(owner, out var d) ? d : 0; }

        static string Text(GUIContent c) => c == null ? "" : (c.text.Length > 0 ? c.text : (c.image != null ? c.image.name : ""));

        /// <summary>The tooltip of the control under the mouse becomes GUI.tooltip.</summary>
        static void Tooltip(Rect position, GUIContent content)
        {
            var e = Event.current;
            if (content != null && !string.IsNullOrEmpty(content.tooltip) && e != null && GUIClip.Hit(position, e.m_ScreenMouse)) tooltip = content.tooltip;
        }

        // ---- labels and boxes ----
        public static void Label(Rect position, string text) => Label(position, GUIContent.Temp(text), skin.label);
        public static void Label(Rect position, Texture image) => Label(position, GUIContent.Temp(image), skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, GUIContent.Temp(text), style);
        public static void Label(Rect position, Texture image, GUIStyle style) => Label(position, GUIContent.Temp(image), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) { GUIInput.s_ControlIndex++; GUIRecorder.Record("label", position, Text(content)); Tooltip(position, content); }

        public static void Box(Rect position, string text) => Box(position, GUIContent.Temp(text), skin.box);
        public static void Box(Rect position, Texture image) => Box(position, GUIContent.Temp(image), skin.box);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, GUIContent.Temp(text), style);
        public static void Box(Rect position, Texture image, GUIStyle style) => Box(position, GUIContent.Temp(image), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) { GUIInput.s_ControlIndex++; GUIRecorder.Record("box", position, Text(content)); Tooltip(position, content); }

        // ---- textures ----
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true, 0);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image, scaleMode, alphaBlend, 0);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            if (image == null) return;
            GUIRecorder.Record("texture", position, image.name);
        }
        /// <summary>
        /// This overload and the next drop the color and the border settings; the texture is
        /// recorded the same as a plain DrawTexture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) => DrawTexture(position, image, scaleMode, alphaBlend, imageAspect);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, float borderRadius) => DrawTexture(position, image, scaleMode, alphaBlend, imageAspect);
        /// <summary>
        /// The texCoords argument is ignored, unlike Unity, which draws only that part of the
        /// texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => DrawTexture(position, image);

        // ---- buttons ----
        public static bool Button(Rect position, string text) => Button(position, GUIContent.Temp(text), skin.button);
        public static bool Button(Rect position, Texture image) => Button(position, GUIContent.Temp(image), skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, GUIContent.Temp(text), style);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Button(position, GUIContent.Temp(image), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            GUIInput.s_ControlIndex++; GUIInput.TakeName();
            GUIRecorder.Record("button", position, Text(content));
            Tooltip(position, content);
            return GUIInput.Clicked(position);
        }

        public static bool RepeatButton(Rect position, string text) => RepeatButton(position, GUIContent.Temp(text), skin.button);
        public static bool RepeatButton(Rect position, Texture image) => RepeatButton(position, GUIContent.Temp(image), skin.button);
        public static bool RepeatButton(Rect position, GUIContent content) => RepeatButton(position, content, skin.button);
        public static bool RepeatButton(Rect position, string text, GUIStyle style) => RepeatButton(position, GUIContent.Temp(text), style);
        public static bool RepeatButton(Rect position, Texture image, GUIStyle style) => RepeatButton(position, GUIContent.Temp(image), style);
        /// <summary>
        /// Here a repeat button is true only on the MouseDown that hits it. Unity's stays true on
        /// every event while the button is held.
        /// </summary>
        public static bool RepeatButton(Rect position, GUIContent content, GUIStyle style)
        {
            GUIInput.s_ControlIndex++; GUIInput.TakeName();
            GUIRecorder.Record("repeatbutton", position, Text(content));
            return GUIInput.Pressed(position);
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, GUIContent.Temp(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, Texture image) => Toggle(position, value, GUIContent.Temp(image), skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, GUIContent.Temp(text), style);
        public static bool Toggle(Rect position, bool value, Texture image, GUIStyle style) => Toggle(position, value, GUIContent.Temp(image), style);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            GUIInput.s_ControlIndex++; GUIInput.TakeName();
            GUIRecorder.Record(value ? "toggle-on" : "toggle", position, Text(content));
            Tooltip(position, content);
            return GUIInput.Clicked(position) ? !value : value;
        }
        public static bool Toggle(Rect position, int id, bool value, GUIContent content, GUIStyle style) => Toggle(position, value, content, style);

        public static int Toolbar(Rect position, int selected, string[] texts) => Toolbar(position, selected, GUIContent.Temp(texts), skin.button);
        public static int Toolbar(Rect position, int selected, Texture[] images) => Toolbar(position, selected, GUIContent.Temp(images), skin.button);
        public static int Toolbar(Rect position, int selected, GUIContent[] contents) => Toolbar(position, selected, contents, skin.button);
        public static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style) => Toolbar(position, selected, GUIContent.Temp(texts), style);
        public static int Toolbar(Rect position, int selected, Texture[] images, GUIStyle style) => Toolbar(position, selected, GUIContent.Temp(images), style);
        public static int Toolbar(Rect position, int selected, GUIContent[] contents, GUIStyle style) => Grid("toolbar", position, selected, contents, contents?.Length ?? 1);

        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount) => SelectionGrid(position, selected, GUIContent.Temp(texts), xCount, skin.button);
        public static int SelectionGrid(Rect position, int selected, Texture[] images, int xCount) => SelectionGrid(position, selected, GUIContent.Temp(images), xCount, skin.button);
        public static int SelectionGrid(Rect position, int selected, GUIContent[] content, int xCount) => SelectionGrid(position, selected, content, xCount, skin.button);
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount, GUIStyle style) => SelectionGrid(position, selected, GUIContent.Temp(texts), xCount, style);
        public static int SelectionGrid(Rect position, int selected, Texture[] images, int xCount, GUIStyle style) => SelectionGrid(position, selected, GUIContent.Temp(images), xCount, style);
        public static int SelectionGrid(Rect position, int selected, GUIContent[] contents, int xCount, GUIStyle style) => Grid("grid", position, selected, contents, xCount);

        static int Grid(string kind, Rect position, int selected, GUIContent[] contents, int xCount)
        {
            GUIInput.s_ControlIndex++; GUIInput.TakeName();
            if (contents == null || contents.Length == 0) return selected;
            xCount = Math.Max(1, xCount);
            int rows = (contents.Length + xCount - 1) / xCount;
            float w = position.width / xCount, h = position.height / rows;
            int result = selected;
            for (int i = 0; i < contents.Length; i++)
            {
                var cell = new Rect(position.x + (i % xCount) * w, position.y + (i / xCount) * h, w, h);
                GUIRecorder.Record(i == selected ? kind + "-on" : kind, cell, Text(contents[i]));
                if (GUIInput.Clicked(cell)) result = i;
            }
            return result;
        }

        // ---- text fields ----
        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => TextControl("textfield", position, text, maxLength, false, null);
        public static string TextArea(Rect position, string text) => TextArea(position, text, -1, skin.textArea);
        public static string TextArea(Rect position, string text, int maxLength) => TextArea(position, text, maxLength, skin.textArea);
        public static string TextArea(Rect position, string text, GUIStyle style) => TextArea(position, text, -1, style);
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => TextControl("textarea", position, text, maxLength, true, null);
        public static string PasswordField(Rect position, string password, char maskChar) => PasswordField(position, password, maskChar, -1, skin.textField);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength) => PasswordField(position, password, maskChar, maxLength, skin.textField);
        public static string PasswordField(Rect position, string password, char maskChar, GUIStyle style) => PasswordField(position, password, maskChar, -1, style);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) => TextControl("passwordfield", position, password, maxLength, false, maskChar);

        internal static string TextControl(string kind, Rect position, string text, int maxLength, bool multiline, char? mask)
        {
            text = text ?? "";
            GUIInput.s_ControlIndex++;
            string name = GUIInput.TakeName();
            string key = GUIInput.ControlKey(name);
            bool focused = GUIInput.s_FocusKey == key;
            if (focused) GUIInput.s_FocusedName = name ?? "";
            GUIRecorder.Record(kind, position, mask.HasValue ? new string(mask.Value, text.Length) : text);
            var e = Event.current;
            if (e == null || !enabled) return text;
            if (e.type == EventType.MouseDown && !GUIInput.Blocked && GUIClip.Hit(position, e.m_ScreenMouse))
            {
                GUIInput.s_FocusKey = key; GUIInput.s_FocusTaken = true; GUIInput.s_FocusedName = name ?? "";
                GUIInput.s_KeyboardControl = key.GetHashCode() | 1;
                // The click puts the caret (here: at the end of the text), and the field's editor keeps it from then on.
                var clicked = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIInput.s_KeyboardControl);
                clicked.text = text; clicked.MoveTextEnd(); clicked.controlID = GUIInput.s_KeyboardControl;
                e.Use();
                return text;
            }
            if (focused && e.type == EventType.KeyDown)
            {
                // Editing goes through the focused field's TextEditor, so scripts may read and move its cursor.
                var te = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                // As the engine's, text the script set is taken with the caret kept (clamped); a field focused without a click starts at the end.
                if (te.text != text) { te.text = text; if (te.controlID != GUIUtility.keyboardControl) { te.MoveTextEnd(); te.controlID = GUIUtility.keyboardControl; } }
                te.position = position; te.multiline = multiline; te.isPasswordField = mask.HasValue;
                if (e.keyCode == KeyCode.Backspace) te.Backspace();
                else if (e.keyCode == KeyCode.Delete) te.Delete();
                else if (e.keyCode == KeyCode.LeftArrow) te.MoveLeft();
                else if (e.keyCode == KeyCode.RightArrow) te.MoveRight();
                else if (e.keyCode == KeyCode.Home) te.MoveTextStart();
                else if (e.keyCode == KeyCode.End) te.MoveTextEnd();
                else if (e.character == '\n' || e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    if (multiline) te.Insert('\n');
                    else return text; // Return is left to the script (it reads Event.current)
                }
                else if (e.character != '\0' && !char.IsControl(e.character)) te.Insert(e.character);
                else return text;
                string result = te.text;
                if (maxLength >= 0 && result.Length > maxLength) { result = result.Substring(0, maxLength); te.text = result; }
                e.Use();
                if (result != text) changed = true;
                return result;
            }
            return text;
        }

        public static void SetNextControlName(string name) { GUIInput.s_NextControlName = name; }
        public static string GetNameOfFocusedControl() => GUIInput.s_FocusKey != null && GUIInput.s_FocusKey.StartsWith("name:") ? GUIInput.s_FocusKey.Substring(5) : GUIInput.s_FocusKey != null ? GUIInput.s_FocusedName : "";
        public static void FocusControl(string name) { GUIInput.s_FocusKey = string.IsNullOrEmpty(name) ? null : "name:" + name; GUIInput.s_FocusedName = name ?? ""; GUIInput.s_KeyboardControl = 0; }
        /// <summary>
        /// These four do nothing in this stub. Unity changes which window has focus and the order
        /// windows are drawn in.
        /// </summary>
        public static void FocusWindow(int windowID) { }
        public static void UnfocusWindow() { }
        public static void BringWindowToFront(int windowID) { }
        public static void BringWindowToBack(int windowID) { }

        // ---- sliders and scrollbars ----
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => HorizontalSlider(position, value, leftValue, rightValue, skin.horizontalSlider, skin.horizontalSliderThumb);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) => Slider("hslider", position, value, 0, leftValue, rightValue, true);
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) => VerticalSlider(position, value, topValue, bottomValue, skin.verticalSlider, skin.verticalSliderThumb);
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue, GUIStyle slider, GUIStyle thumb) => Slider("vslider", position, value, 0, topValue, bottomValue, false);
        public static float HorizontalScrollbar(Rect position, float value, float size, float leftValue, float rightValue) => HorizontalScrollbar(position, value, size, leftValue, rightValue, skin.horizontalScrollbar);
        public static float HorizontalScrollbar(Rect position, float value, float size, float leftValue, float rightValue, GUIStyle style) => ClampScroll(Slider("hscrollbar", position, value, size, leftValue, rightValue, true), size, leftValue, rightValue);
        public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue) => VerticalScrollbar(position, value, size, topValue, bottomValue, skin.verticalScrollbar);
        public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue, GUIStyle style) => ClampScroll(Slider("vscrollbar", position, value, size, topValue, bottomValue, false), size, topValue, bottomValue);
        // A scrollbar keeps its value within the scrollable range, as the engine's does.
        static float ClampScroll(float value, float size, float start, float end) => start < end ? Mathf.Clamp(value, start, Mathf.Max(start, end - size)) : Mathf.Clamp(value, end, Mathf.Max(end, start - size));
        public static float Slider(Rect position, float value, float size, float start, float end, GUIStyle slider, GUIStyle thumb, bool horiz, int id) => Slider(horiz ? "hslider" : "vslider", position, value, size, start, end, horiz);

        /// <summary>
        /// The value only jumps to the clicked point on MouseDown. Unlike Unity's slider, dragging
        /// the thumb does not move it.
        /// </summary>
        static float Slider(string kind, Rect position, float value, float size, float start, float end, bool horizontal)
        {
            GUIInput.s_ControlIndex++; GUIInput.TakeName();
            GUIRecorder.Record(kind, position, value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            var e = Event.current;
            if (e == null || !enabled || GUIInput.Blocked || e.type != EventType.MouseDown || !GUIClip.Hit(position, e.m_ScreenMouse)) return value;
            Vector2 p = GUIClip.ToLocal(e.m_ScreenMouse);
            float t = horizontal ? Mathf.InverseLerp(position.xMin, position.xMax, p.x) : Mathf.InverseLerp(position.yMin, position.yMax, p.y);
            float range = end - start;
            float v = start + (range - (range >= 0 ? size : -size)) * t;
            e.Use();
            if (v != value) changed = true;
            return v;
        }

        // ---- groups, scroll views, windows ----
        public static void BeginGroup(Rect position) => BeginGroup(position, GUIContent.none, GUIStyle.none);
        public static void BeginGroup(Rect position, string text) => BeginGroup(position, GUIContent.Temp(text), GUIStyle.none);
        public static void BeginGroup(Rect position, Texture image) => BeginGroup(position, GUIContent.Temp(image), GUIStyle.none);
        public static void BeginGroup(Rect position, GUIContent content) => BeginGroup(position, content, GUIStyle.none);
        public static void BeginGroup(Rect position, GUIStyle style) => BeginGroup(position, GUIContent.none, style);
        public static void BeginGroup(Rect position, string text, GUIStyle style) => BeginGroup(position, GUIContent.Temp(text), style);
        public static void BeginGroup(Rect position, Texture image, GUIStyle style) => BeginGroup(position, GUIContent.Temp(image), style);
        public static void BeginGroup(Rect position, GUIContent content, GUIStyle style)
        {
            if (Text(content).Length > 0) GUIRecorder.Record("group", position, Text(content));
            GUIClip.Push(position, Vector2.zero);
        }
        public static void EndGroup() => GUIClip.Pop();
        public static void BeginClip(Rect position) => GUIClip.Push(position, Vector2.zero);
        /// <summary>
        /// The renderOffset and resetOffset arguments are ignored.
        /// </summary>
        public static void BeginClip(Rect position, Vector2 scrollOffset, Vector2 renderOffset, bool resetOffset) => GUIClip.Push(position, -scrollOffset);
        public static void EndClip() => GUIClip.Pop();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical, null, null);
        /// <summary>
        /// The scrollbar styles and alwaysShow flags are ignored, and no scrollbars are drawn or
        /// clickable. Only the wheel scrolls, and only vertically.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            var e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && GUIClip.Hit(position, e.m_ScreenMouse))
            {
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0, Math.Max(0, viewRect.height - position.height));
                e.Use();
            }
            GUIRecorder.Record("scrollview", position, "");
            s_ScrollViews.Push(position);
            GUIClip.Push(position, scrollPosition + viewRect.position); // content at viewRect.position shows at the view's top-left
            return scrollPosition;
        }
        static readonly Stack<Rect> s_ScrollViews = new Stack<Rect>();
        public static void EndScrollView() => EndScrollView(true);
        public static void EndScrollView(bool handleScrollWheel) { if (s_ScrollViews.Count > 0) s_ScrollViews.Pop(); GUIClip.Pop(); }
        public static void ScrollTo(Rect position) { }
        public static bool ScrollTowards(Rect position, float maxDelta) => false;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => DoWindow(id, clientRect, func, GUIContent.Temp(text), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, Texture image) => DoWindow(id, clientRect, func, GUIContent.Temp(image), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => DoWindow(id, clientRect, func, content, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => DoWindow(id, clientRect, func, GUIContent.Temp(text), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, Texture image, GUIStyle style) => DoWindow(id, clientRect, func, GUIContent.Temp(image), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style) => DoWindow(id, clientRect, func, title, style);
        /// <summary>
        /// In this stub ModalWindow is drawn as an ordinary window, and hasModalWindow is always
        /// false. In Unity a modal window blocks input to everything behind it.
        /// </summary>
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => DoWindow(id, clientRect, func, GUIContent.Temp(text), skin.window);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, Texture image) => DoWindow(id, clientRect, func, GUIContent.Temp(image), skin.window);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, GUIContent content) => DoWindow(id, clientRect, func, content, skin.window);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => DoWindow(id, clientRect, func, GUIContent.Temp(text), style);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) => DoWindow(id, clientRect, func, content, style);

        internal static Rect DoWindow(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style)
        {
            GUIInput.s_WindowDepth++;
            GUIRecorder.Record("window", clientRect, Text(title));
            GUIInput.s_WindowDepth--;
            int depthBefore = GUIClip.Depth;
            var savedColor = color; var savedEnabled = enabled;
            GUIClip.Push(clientRect, Vector2.zero);
            GUILayoutUtility.BeginWindowLayout(clientRect, style);
            GUIInput.s_WindowDepth++;
            try { func?.Invoke(id); }
            finally
            {
                GUIInput.s_WindowDepth--;
                GUILayoutUtility.EndWindowLayout();
                GUIClip.PopTo(depthBefore);
                color = savedColor; enabled = savedEnabled;
            }
            // A click inside the window is the window's, not the controls' drawn behind it.
            var e = Event.current;
            if (e != null && e.type == EventType.MouseDown && GUIClip.Hit(clientRect, e.m_ScreenMouse)) e.Use();
            return clientRect;
        }
        /// <summary>
        /// Both DragWindow calls do nothing here, so Window always returns the rect it was given.
        /// In Unity, dragging moves the window and the returned rect follows.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
    }

    public class GUIUtility
    {
        /// <summary>
        /// Nothing in this stub sets hotControl. Unity's controls take it while the mouse is held
        /// on them.
        /// </summary>
        public static int hotControl { get => GUIInput.s_HotControl; set => GUIInput.s_HotControl = value; }
        /// <summary>
        /// Setting a nonzero id while no field has focus still reads back as 0. Unity reports the
        /// id that was set.
        /// </summary>
        public static int keyboardControl
        {
            get => GUIInput.s_FocusKey == null ? 0 : GUIInput.s_KeyboardControl != 0 ? GUIInput.s_KeyboardControl : (GUIInput.s_FocusKey.GetHashCode() | 1);
            set { if (value == 0) { GUIInput.s_FocusKey = null; GUIInput.s_KeyboardControl = 0; } else GUIInput.s_KeyboardControl = value; }
        }
        /// <summary>
        /// A plain string here, not the system clipboard that Unity reads and writes.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
        public static bool hasModalWindow => false;
        static int s_NextId = 1000;
        /// <summary>
        /// IDs here come from a counter that only grows until ResetState, and the hint, focus type
        /// and rect are ignored. Unity gives the same IDs from one event to the next when controls
        /// are called in the same order.
        /// </summary>
        public static int GetControlID(FocusType focus) => ++s_NextId;
        public static int GetControlID(int hint, FocusType focus) => ++s_NextId;
        public static int GetControlID(GUIContent contents, FocusType focus) => ++s_NextId;
        public static int GetControlID(FocusType focus, Rect position) => ++s_NextId;
        public static int GetControlID(int hint, FocusType focus, Rect position) => ++s_NextId;

        static readonly Dictionary<(Type, int), object> s_StateObjects = new Dictionary<(Type, int), object>();
        public static object GetStateObject(Type t, int controlID)
        {
            lock (s_StateObjects)
            {
                if (!s_StateObjects.TryGetValue((t, controlID), out var o) || o == null)
                    s_StateObjects[(t, controlID)] = o = Activator.CreateInstance(t);
                return o;
            }
        }
        public static object QueryStateObject(Type t, int controlID) { lock (s_StateObjects) return s_StateObjects.TryGetValue((t, controlID), out var o) ? o : null; }
        internal static void ResetState() { lock (s_StateObjects) s_StateObjects.Clear(); s_NextId = 1000; }

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUIClip.ToScreen(guiPoint);
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GUIClip.ToLocal(screenPoint);
        public static Rect GUIToScreenRect(Rect guiRect) { var p = GUIToScreenPoint(guiRect.position); return new Rect(p, guiRect.size); }
        public static Rect ScreenToGUIRect(Rect screenRect) { var p = ScreenToGUIPoint(screenRect.position); return new Rect(p, screenRect.size); }
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 p = GUIClip.Unclip(pivotPoint);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            Vector2 p = GUIClip.Unclip(pivotPoint);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.identity, new Vector3(scale.x, scale.y, 1)) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
        public static void ExitGUI() => throw new ExitGUIException();
    }

    public sealed class ExitGUIException : Exception { }
}
