// Part of the stand-in engine: IMGUI data types (Event, GUIContent, GUIStyle, GUISkin, Font, TextEditor).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
        DragUpdated = 9, DragPerform = 10, DragExited = 15, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14,
        ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21, TouchDown = 30, TouchUp = 31, TouchMove = 32, TouchEnter = 33, TouchLeave = 34, TouchStationary = 35
    }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }
    public enum FocusType { Native = 0, Keyboard = 1, Passive = 2 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ImagePosition { ImageLeft = 0, ImageAbove = 1, ImageOnly = 2, TextOnly = 3 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public sealed class Event
    {
        EventType m_Type;
        internal Vector2 m_ScreenMouse; // GUI coordinates of the screen (y down), before GUI.matrix and groups
        public Event() { m_Type = EventType.Ignore; }
        public Event(Event other)
        {
            m_Type = other.m_Type; rawType = other.rawType; m_ScreenMouse = other.m_ScreenMouse; delta = other.delta; button = other.button;
            modifiers = other.modifiers; keyCode = other.keyCode; character = other.character; clickCount = other.clickCount; commandName = other.commandName;
        }
        internal Event(EventType t) { m_Type = t; rawType = t; }

        [ThreadStatic] static Event s_Current;
        public static Event current { get => s_Current; set => s_Current = value; }

        public EventType type { get => m_Type; set => m_Type = value; }
        public EventType rawType { get; private set; }
        public Vector2 mousePosition
        {
            get => GUIClip.ToLocal(m_ScreenMouse);
            set => m_ScreenMouse = GUIClip.ToScreen(value);
        }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public EventModifiers modifiers { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int clickCount { get; set; }
        public float pressure { get; set; }
        public string commandName { get; set; } = "";
        public int displayIndex { get; set; }
        public bool shift { get => (modifiers & EventModifiers.Shift) != 0; set => Mod(EventModifiers.Shift, value); }
        public bool control { get => (modifiers & EventModifiers.Control) != 0; set => Mod(EventModifiers.Control, value); }
        public bool alt { get => (modifiers & EventModifiers.Alt) != 0; set => Mod(EventModifiers.Alt, value); }
        public bool command { get => (modifiers & EventModifiers.Command) != 0; set => Mod(EventModifiers.Command, value); }
        public bool capsLock { get => (modifiers & EventModifiers.CapsLock) != 0; set => Mod(EventModifiers.CapsLock, value); }
        public bool numeric { get => (modifiers & EventModifiers.Numeric) != 0; set => Mod(EventModifiers.Numeric, value); }
        public bool functionKey => (modifiers & EventModifiers.FunctionKey) != 0;
        void Mod(EventModifiers m, bool on) { modifiers = on ? modifiers | m : modifiers & ~m; }
        public bool isKey => m_Type == EventType.KeyDown || m_Type == EventType.KeyUp;
        public bool isMouse => m_Type == EventType.MouseDown || m_Type == EventType.MouseUp || m_Type == EventType.MouseMove || m_Type == EventType.MouseDrag || m_Type == EventType.ContextClick;
        public bool isScrollWheel => m_Type == EventType.ScrollWheel;
        public void Use()
        {
            if (m_Type == EventType.Repaint || m_Type == EventType.Layout) return;
            m_Type = EventType.Used;
        }
        /// <summary>
        /// Gives the event's own type for any control ID, unlike Unity, which hides mouse and key
        /// events from controls that don't hold hot or keyboard control.
        /// </summary>
        public EventType GetTypeForControl(int controlID) => m_Type;
        public static Event KeyboardEvent(string key)
        {
            var e = new Event(EventType.KeyDown);
            if (Input.TryKey(key.TrimStart('^', '%', '#', '&'), out var k)) e.keyCode = k;
            return e;
        }
        /// <summary>
        /// Always reports an empty queue (0 here, false from PopEvent), unlike Unity, which hands
        /// out events still waiting to be processed.
        /// </summary>
        public static int GetEventCount() => 0;
        public static bool PopEvent(Event outEvent) => false;
        public override string ToString() => "Event:" + m_Type;
    }

    [Serializable]
    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public string tooltip = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? ""; this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
        /// <summary>
        /// Builds a new instance on each read, unlike Unity, where this is one shared static
        /// instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
        internal static GUIContent Temp(string t) => new GUIContent(t);
        internal static GUIContent Temp(Texture i) => new GUIContent(i);
        internal static GUIContent[] Temp(string[] texts) => texts.Select(t => new GUIContent(t)).ToArray();
        internal static GUIContent[] Temp(Texture[] images) => images.Select(t => new GUIContent(t)).ToArray();
    }

    [Serializable]
    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        public Texture2D[] scaledBackgrounds = new Texture2D[0];
        internal GUIStyleState Copy() { var c = (GUIStyleState)MemberwiseClone(); c.scaledBackgrounds = (Texture2D[])scaledBackgrounds.Clone(); return c; }
    }

    [Serializable]
    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), margin = new RectOffset(), padding = new RectOffset(), overflow = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public TextClipping clipping;
        public ImagePosition imagePosition;
        public Vector2 contentOffset;
        public float fixedWidth, fixedHeight;
        public bool stretchWidth = true, stretchHeight;
        [Obsolete] public Vector2 clipOffset { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding); overflow = Copy(other.overflow);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition; contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }
        static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);
        public static GUIStyle none => new GUIStyle();

        // A simple font metric: average glyph width 0.55 em, line height 1.25 em.
        internal int EffectiveFontSize => fontSize > 0 ? fontSize : (font != null && font.fontSize > 0 ? font.fontSize : 13);
        internal float CharWidth => EffectiveFontSize * 0.55f;
        public float lineHeight => (float)Math.Round(EffectiveFontSize * 1.25f);
        public bool isHeightDependantOnWidth => wordWrap && fixedHeight == 0;

        static string Plain(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text ?? "";
            return System.Text.RegularExpressions.Regex.Replace(text, "</?(b|i|size|color|material|quad)(=[^>]*)?>", "");
        }

        internal List<string> Lines(string text, float width)
        {
            var result = new List<string>();
            foreach (var raw in Plain(text).Split('\n'))
            {
                if (!wordWrap || width <= 0) { result.Add(raw); continue; }
                int maxChars = Math.Max(1, (int)(width / CharWidth));
                string line = "";
                foreach (var word in raw.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (candidate.Length > maxChars && line.Length > 0) { result.Add(line); line = word; }
                    else line = candidate;
                }
                result.Add(line);
            }
            return result;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            var lines = Lines(text, 0);
            float w = text.Length == 0 ? 0 : lines.Max(l => l.Length) * CharWidth;
            float h = text.Length == 0 ? (content?.image != null ? 0 : lineHeight) : lines.Count * lineHeight;
            if (content?.image != null && imagePosition != ImagePosition.TextOnly)
            {
                float iw = content.image.width, ih = content.image.height;
                if (imagePosition == ImagePosition.ImageAbove) { w = Math.Max(w, iw); h += ih; }
                else { w += iw; h = Math.Max(h, ih); }
            }
            w = (float)Math.Ceiling(w) + padding.horizontal;
            h = (float)Math.Ceiling(h) + padding.vertical;
            if (fixedWidth > 0) w = fixedWidth;
            if (fixedHeight > 0) h = fixedHeight;
            return new Vector2(w, h);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            var lines = Lines(content?.text ?? "", width - padding.horizontal);
            float h = lines.Count * lineHeight;
            if (content?.image != null) h = Math.Max(h, content.image.height);
            return (float)Math.Ceiling(h) + padding.vertical;
        }
        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            maxWidth = CalcSize(content).x;
            minWidth = wordWrap ? Math.Min(maxWidth, (content?.text ?? "").Split(' ').Select(w => w.Length).DefaultIfEmpty(0).Max() * CharWidth + padding.horizontal) : maxWidth;
        }
        public Vector2 CalcScreenSize(Vector2 contentSize) => new Vector2(
            fixedWidth > 0 ? fixedWidth : (float)Math.Ceiling(contentSize.x + padding.horizontal),
            fixedHeight > 0 ? fixedHeight : (float)Math.Ceiling(contentSize.y + padding.vertical));
        public Vector2 GetCursorPixelPosition(Rect position, GUIContent content, int cursorStringIndex)
        {
            string t = content?.text ?? "";
            return new Vector2(position.x + padding.left + Math.Min(cursorStringIndex, t.Length) * CharWidth, position.y + padding.top);
        }
        public int GetCursorStringIndex(Rect position, GUIContent content, Vector2 cursorPixelPosition)
        {
            string t = content?.text ?? "";
            return Mathf.Clamp(Mathf.RoundToInt((cursorPixelPosition.x - position.x - padding.left) / CharWidth), 0, t.Length);
        }

        /// <summary>
        /// Draw overloads only record the rect and text, unlike Unity, which renders the style's
        /// background and content.
        /// </summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUIRecorder.Record("style", position, "");
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUIRecorder.Record("style", position, content?.text);
        public void Draw(Rect position, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUIRecorder.Record("style", position, text);
        public void Draw(Rect position, Texture image, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUIRecorder.Record("style", position, image != null ? image.name : "");
        public void Draw(Rect position, GUIContent content, int controlID) => GUIRecorder.Record("style", position, content?.text);
        public void Draw(Rect position, GUIContent content, int controlID, bool on) => GUIRecorder.Record("style", position, content?.text);
        public void DrawCursor(Rect position, GUIContent content, int controlID, int character) { }
        public void DrawWithTextSelection(Rect position, GUIContent content, int controlID, int firstSelectedCharacter, int lastSelectedCharacter) => GUIRecorder.Record("style", position, content?.text);
        public override string ToString() => "GUIStyle '" + name + "'";
    }

    [Serializable]
    public sealed class GUISettings
    {
        public bool doubleClickSelectsWord { get; set; } = true;
        public bool tripleClickSelectsLine { get; set; } = true;
        public Color cursorColor { get; set; } = Color.white;
        public float cursorFlashSpeed { get; set; } = -1;
        public Color selectionColor { get; set; } = new Color(0.5f, 0.5f, 1f);
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(string className)
        {
            var t = Runtime.FindType(className);
            return t != null ? CreateInstance(t) : null;
        }
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            Runtime.CallOnCreate(o);
            return o;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public void SetDirty() { }
    }

    [Serializable]
    public sealed class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle box = Make("box"), label = Make("label"), textField = Make("textfield"), textArea = Make("textarea"),
            button = Make("button"), toggle = Make("toggle"), window = Make("window"),
            horizontalSlider = Make("horizontalslider"), horizontalSliderThumb = Make("horizontalsliderthumb"),
            verticalSlider = Make("verticalslider"), verticalSliderThumb = Make("verticalsliderthumb"),
            horizontalScrollbar = Make("horizontalscrollbar"), horizontalScrollbarThumb = Make("horizontalscrollbarthumb"),
            horizontalScrollbarLeftButton = Make("horizontalscrollbarleftbutton"), horizontalScrollbarRightButton = Make("horizontalscrollbarrightbutton"),
            verticalScrollbar = Make("verticalscrollbar"), verticalScrollbarThumb = Make("verticalscrollbarthumb"),
            verticalScrollbarUpButton = Make("verticalscrollbarupbutton"), verticalScrollbarDownButton = Make("verticalscrollbardownbutton"),
            scrollView = Make("scrollview");
        public GUIStyle[] customStyles = new GUIStyle[0];
        readonly Dictionary<string, GUIStyle> m_Missing = new Dictionary<string, GUIStyle>(StringComparer.OrdinalIgnoreCase);
        public GUISettings settings { get; } = new GUISettings();

        public GUISkin()
        {
            foreach (var s in new[] { box, button, textField, textArea, window, toggle })
            {
                s.padding = new RectOffset(6, 6, 3, 3); s.margin = new RectOffset(4, 4, 4, 4); s.border = new RectOffset(6, 6, 6, 6);
                s.normal.textColor = new Color(0.9f, 0.9f, 0.9f);
            }
            label.padding = new RectOffset(2, 2, 1, 2); label.margin = new RectOffset(4, 4, 2, 2); label.wordWrap = true;
            label.normal.textColor = new Color(0.9f, 0.9f, 0.9f);
            button.alignment = TextAnchor.MiddleCenter; box.alignment = TextAnchor.UpperCenter; window.alignment = TextAnchor.UpperCenter;
            textArea.wordWrap = true; window.padding = new RectOffset(8, 8, 20, 8);
            toggle.normal.background = new Texture2D(14, 14) { name = "toggle" };
            horizontalSlider.fixedHeight = 12; horizontalSliderThumb.fixedWidth = 10; horizontalSliderThumb.fixedHeight = 12;
            verticalSlider.fixedWidth = 12; verticalSliderThumb.fixedWidth = 12; verticalSliderThumb.fixedHeight = 10;
            horizontalScrollbar.fixedHeight = 15; verticalScrollbar.fixedWidth = 15;
        }
        static GUIStyle Make(string n) => new GUIStyle { name = n };

        IEnumerable<GUIStyle> All() => new[] { box, label, textField, textArea, button, toggle, window, horizontalSlider, horizontalSliderThumb,
            verticalSlider, verticalSliderThumb, horizontalScrollbar, horizontalScrollbarThumb, horizontalScrollbarLeftButton, horizontalScrollbarRightButton,
            verticalScrollbar, verticalScrollbarThumb, verticalScrollbarUpButton, verticalScrollbarDownButton, scrollView }.Concat(customStyles ?? new GUIStyle[0]);

        public GUIStyle FindStyle(string styleName) => All().FirstOrDefault(s => s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase));
        public GUIStyle GetStyle(string styleName)
        {
            var s = FindStyle(styleName);
            if (s != null) return s;
            // Unknown names get one blank style each, kept so that changes made to it last; warned about once.
            lock (m_Missing)
            {
                if (!m_Missing.TryGetValue(styleName ?? "", out s))
                {
                    Debug.LogWarning("Unable to find style '" + styleName + "' in skin '" + name + "'");
                    m_Missing[styleName ?? ""] = s = new GUIStyle { name = styleName ?? "" };
                }
                return s;
            }
        }
        public IEnumerator<GUIStyle> GetEnumerator() => All().GetEnumerator();
    }

    public class TextEditor
    {
        public GUIContent content = new GUIContent();
        public Rect position;
        public GUIStyle style = GUIStyle.none;
        public bool multiline, hasHorizontalCursorPos, isPasswordField;
        public Vector2 scrollOffset;
        public int controlID;
        public Vector2 graphicalCursorPos => style.GetCursorPixelPosition(position, content, cursorIndex);
        public Vector2 graphicalSelectCursorPos => style.GetCursorPixelPosition(position, content, selectIndex);
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public string text { get => content.text; set { content.text = value ?? ""; cursorIndex = Math.Min(cursorIndex, content.text.Length); selectIndex = Math.Min(selectIndex, content.text.Length); } }
        public bool hasSelection => cursorIndex != selectIndex;
        public string SelectedText => hasSelection ? text.Substring(Math.Min(cursorIndex, selectIndex), Math.Abs(cursorIndex - selectIndex)) : "";
        public void SelectAll() { selectIndex = 0; cursorIndex = text.Length; }
        public void SelectNone() { selectIndex = cursorIndex; }
        public void MoveTextEnd() { cursorIndex = selectIndex = text.Length; }
        public void MoveTextStart() { cursorIndex = selectIndex = 0; }
        /// <summary>
        /// Jumps to the end of the whole text, unlike Unity, which stops at the end of the current
        /// line in multiline text.
        /// </summary>
        public void MoveLineEnd() => MoveTextEnd();
        public void MoveLineStart() => MoveTextStart();
        public void MoveRight() { cursorIndex = selectIndex = Math.Min(text.Length, cursorIndex + 1); }
        public void MoveLeft() { cursorIndex = selectIndex = Math.Max(0, cursorIndex - 1); }
        public bool DeleteSelection()
        {
            if (!hasSelection) return false;
            int a = Math.Min(cursorIndex, selectIndex), n = Math.Abs(cursorIndex - selectIndex);
            text = text.Remove(a, n);
            cursorIndex = selectIndex = a;
            return true;
        }
        public void ReplaceSelection(string replace) { DeleteSelection(); int at = cursorIndex; text = text.Insert(at, replace); cursorIndex = selectIndex = at + replace.Length; }
        public void Insert(char c) => ReplaceSelection(c.ToString());
        public bool Backspace() { if (DeleteSelection()) return true; if (cursorIndex == 0) return false; int at = cursorIndex - 1; text = text.Remove(at, 1); cursorIndex = selectIndex = at; return true; }
        public bool Delete() { if (DeleteSelection()) return true; if (cursorIndex >= text.Length) return false; text = text.Remove(cursorIndex, 1); return true; }
        public void Copy() { GUIUtility.systemCopyBuffer = SelectedText; }
        public bool Paste() { ReplaceSelection(GUIUtility.systemCopyBuffer ?? ""); return true; }
        public bool Cut() { Copy(); return DeleteSelection(); }
        public void OnFocus() => SelectAll();
        public void OnLostFocus() => SelectNone();
    }

    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        [Obsolete] public float width;
        public int advance { get; set; }
        public int glyphWidth { get; set; }
        public int glyphHeight { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
        public int bearing { get; set; }
        public Vector2 uvBottomLeft { get; set; }
        public Vector2 uvBottomRight { get; set; }
        public Vector2 uvTopLeft { get; set; }
        public Vector2 uvTopRight { get; set; }
        [Obsolete] public Rect uv;
        [Obsolete] public Rect vert;
        [Obsolete] public bool flipped;
    }

    public sealed class Font : Object
    {
        public Font() { fontSize = 13; }
        public Font(string name) { this.name = name; fontSize = 13; }
        public int fontSize { get; set; }
        public int lineHeight => (int)Math.Round(fontSize * 1.25f);
        public int ascent => fontSize;
        public bool dynamic => true;
        public Material material { get; set; }
        public string[] fontNames { get; set; } = new string[0];
        public CharacterInfo[] characterInfo { get; set; } = new CharacterInfo[0];
        public static event Action<Font> textureRebuilt;
        /// <summary>
        /// Always true, unlike Unity, which reports whether the font really has the glyph.
        /// </summary>
        public bool HasCharacter(char c) => true;
        /// <summary>
        /// Empty body, unlike Unity, which renders the requested glyphs into the font texture.
        /// </summary>
        public void RequestCharactersInTexture(string characters) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        public bool GetCharacterInfo(char ch, out CharacterInfo info) => GetCharacterInfo(ch, out info, fontSize, FontStyle.Normal);
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) => GetCharacterInfo(ch, out info, size, FontStyle.Normal);
        /// <summary>
        /// Always succeeds with made-up metrics (advance of 0.55 of the size, so 7 at size 13),
        /// unlike Unity, which returns false for a glyph not yet in the font texture.
        /// </summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            int s = size > 0 ? size : (fontSize > 0 ? fontSize : 13);
            int adv = (int)Math.Round(s * 0.55f);
            info = new CharacterInfo { index = ch, size = s, style = style, advance = adv, glyphWidth = adv, glyphHeight = s, minX = 0, maxX = adv, minY = 0, maxY = s };
            return true;
        }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames.FirstOrDefault() ?? "Arial") { fontSize = size };
        /// <summary>
        /// Fixed one-name list, unlike Unity, which asks the system for its installed fonts.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => new[] { "Arial" };
    }
}
