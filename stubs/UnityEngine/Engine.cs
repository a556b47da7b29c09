// Part of the stand-in engine: Time, Screen, Application, PlayerPrefs, Debug, Input, Cursor and other engine services.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public static class Time
    {
        internal static float s_Time, s_UnscaledTime, s_DeltaTime = 0.02f, s_UnscaledDeltaTime = 0.02f;
        internal static int s_FrameCount;
        internal static float s_TimeScale = 1f;
        internal static float s_FixedDeltaTime = 0.02f;

        // The wall clock since the player started: it runs on within a frame, as the engine's does.
        static readonly System.Diagnostics.Stopwatch s_Clock = System.Diagnostics.Stopwatch.StartNew();

        internal static void Reset()
        {
            s_Clock.Restart();
            s_Time = s_UnscaledTime = 0; s_FrameCount = 0; s_TimeScale = 1f; s_FixedDeltaTime = 0.02f;
            s_DeltaTime = s_UnscaledDeltaTime = 0.02f;
        }

        /// <summary>One frame: a fixed step of game time, scaled by timeScale.</summary>
        internal static void Advance()
        {
            s_FrameCount++;
            // Every frame advances by the fixed 0.02 s step, unlike Unity, which measures the real
            // frame time. After three frames at timeScale 0.5, time is 0.03 and unscaledTime is
            // 0.06.
            s_UnscaledDeltaTime = FrameStep;
            s_DeltaTime = FrameStep * s_TimeScale;
            s_UnscaledTime += s_UnscaledDeltaTime;
            s_Time += s_DeltaTime;
        }
        internal const float FrameStep = 0.02f;

        public static float time => s_Time;
        public static double timeAsDouble => s_Time;
        public static float timeSinceLevelLoad => s_Time - SceneManagement.SceneManager.s_LevelLoadTime;
        public static float deltaTime => s_DeltaTime;
        public static float unscaledTime => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        /// <summary>
        /// This is the plain deltaTime, while Unity smooths it over recent frames.
        /// </summary>
        public static float smoothDeltaTime => s_DeltaTime;
        /// <summary>
        /// This follows time, while Unity gives the time of the latest fixed step.
        /// </summary>
        public static float fixedTime => s_Time;
        public static float fixedUnscaledTime => s_UnscaledTime;
        public static float fixedDeltaTime { get => s_FixedDeltaTime; set => s_FixedDeltaTime = value; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get => s_TimeScale; set => s_TimeScale = Math.Max(0, value); }
        public static int frameCount => s_FrameCount;
        public static int renderedFrameCount => s_FrameCount;
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;
        public static int captureFramerate { get; set; }
        /// <summary>
        /// This is always false, while Unity reports true inside FixedUpdate.
        /// </summary>
        public static bool inFixedTimeStep => false;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum ScreenOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }

    public static class Screen
    {
        internal static int s_Width = 1920, s_Height = 1080;
        public static int width => s_Width;
        public static int height => s_Height;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool lockCursor { get; set; }
        public static bool showCursor { get => Cursor.visible; set => Cursor.visible = value; }
        public static int sleepTimeout { get; set; }
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Landscape;
        public static Resolution currentResolution => new Resolution { width = s_Width, height = s_Height, refreshRate = 60 };
        /// <summary>
        /// Only the current resolution is listed, while Unity lists every mode the monitor
        /// supports.
        /// </summary>
        public static Resolution[] resolutions => new[] { currentResolution };
        public static Rect safeArea => new Rect(0, 0, s_Width, s_Height);
        public static void SetResolution(int width, int height, bool fullscreen) { s_Width = width; s_Height = height; fullScreen = fullscreen; }
        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate) => SetResolution(width, height, fullscreen);
        public static void SetResolution(int width, int height, FullScreenMode mode) { SetResolution(width, height, mode != FullScreenMode.Windowed); fullScreenMode = mode; }
    }

    public class Display
    {
        public static Display[] displays => new[] { main };
        public static Display main { get; } = new Display();
        public int renderingWidth => Screen.width;
        public int renderingHeight => Screen.height;
        public int systemWidth => Screen.width;
        public int systemHeight => Screen.height;
        public bool active => true;
        /// <summary>
        /// This does nothing, while Unity turns on the extra display.
        /// </summary>
        public void Activate() { }
        public void Activate(int width, int height, int refreshRate) { }
        public void SetRenderingResolution(int w, int h) { }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, OSXWebPlayer = 3, OSXDashboardPlayer = 4, WindowsWebPlayer = 5,
        WindowsEditor = 7, IPhonePlayer = 8, XBOX360 = 10, PS3 = 9, Android = 11, LinuxPlayer = 13, LinuxEditor = 16,
        WebGLPlayer = 17, WSAPlayerX86 = 18, WSAPlayerX64 = 19, WSAPlayerARM = 20, PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32
    }
    public enum SystemLanguage { Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hugarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown, Hungarian = 18 }
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        internal static string s_DataFolder = Path.Combine(Path.GetTempPath(), "unity-standin");
        internal static bool s_QuitRequested;
        internal static string s_OpenedUrl;

        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static bool isFocused => true;
        public static bool isBatchMode => false;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;
        public static string dataPath => Path.Combine(s_DataFolder, "Data");
        public static string persistentDataPath => s_DataFolder;
        public static string temporaryCachePath => Path.Combine(s_DataFolder, "Temp");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string consoleLogPath => Path.Combine(s_DataFolder, "Player.log");
        public static string version => "1.0";
        public static string unityVersion => "2021.3.0f1";
        public static string productName => "Client";
        public static string companyName => "DefaultCompany";
        public static string identifier => "com.DefaultCompany.Client";
        public static string absoluteURL => "";
        public static bool genuine => true;
        public static bool genuineCheckAvailable => false;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event Action<bool> focusChanged;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
        [Obsolete] public static void RegisterLogCallback(LogCallback handler) { logMessageReceived += handler; }

        static bool s_Cancelled;
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            // The engine asks OnApplicationQuit receivers and wantsToQuit handlers; either may cancel.
            s_Cancelled = false;
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    if (!f()) s_Cancelled = true;
            if (s_Cancelled) return;
            s_QuitRequested = true;
        }
        [Obsolete] public static void CancelQuit() { s_Cancelled = true; s_QuitRequested = false; }
        internal static bool QuitCancelled => s_Cancelled;
        internal static void CancelQuitReset() => s_Cancelled = false;
        internal static void RaiseQuitting() => quitting?.Invoke();
        internal static void ResetEvents() { wantsToQuit = null; quitting = null; focusChanged = null; logMessageReceived = null; logMessageReceivedThreaded = null; }

        public static void OpenURL(string url)
        {
            s_OpenedUrl = url;
            Player.WriteLine("OpenURL " + url);
        }

        // Old level API, served by the scene manager.
        [Obsolete] public static void LoadLevel(int index) => SceneManagement.SceneManager.LoadScene(index);
        [Obsolete] public static void LoadLevel(string name) => SceneManagement.SceneManager.LoadScene(name);
        [Obsolete] public static AsyncOperation LoadLevelAsync(int index) => SceneManagement.SceneManager.LoadSceneAsync(index);
        [Obsolete] public static AsyncOperation LoadLevelAsync(string name) => SceneManagement.SceneManager.LoadSceneAsync(name);
        [Obsolete] public static void LoadLevelAdditive(string name) => SceneManagement.SceneManager.LoadScene(name, SceneManagement.LoadSceneMode.Additive);
        [Obsolete] public static void LoadLevelAdditive(int index) => SceneManagement.SceneManager.LoadScene(index, SceneManagement.LoadSceneMode.Additive);
        [Obsolete] public static AsyncOperation LoadLevelAdditiveAsync(string name) => SceneManagement.SceneManager.LoadSceneAsync(name, SceneManagement.LoadSceneMode.Additive);
        [Obsolete] public static int loadedLevel => SceneManagement.SceneManager.GetActiveScene().buildIndex;
        [Obsolete] public static string loadedLevelName => SceneManagement.SceneManager.GetActiveScene().name;
        [Obsolete] public static bool isLoadingLevel => SceneManagement.SceneManager.s_Pending != null;
        [Obsolete] public static int levelCount => SceneManagement.SceneManager.sceneCountInBuildSettings;
        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.IndexOf(levelName) >= 0;
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => levelIndex >= 0 && levelIndex < SceneManagement.SceneManager.sceneCountInBuildSettings;
        [Obsolete] public static void CaptureScreenshot(string filename) => ScreenCapture.CaptureScreenshot(filename);
        [Obsolete] public static void ExternalCall(string functionName, params object[] args) { }
        /// <summary>
        /// This is always true, while Unity reports whether the user granted the permission.
        /// </summary>
        public static bool HasUserAuthorization(UserAuthorization mode) => true;
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) => new AsyncOperation { m_Done = true };
    }

    public enum UserAuthorization { WebCam = 1, Microphone = 2 }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        public static void CaptureScreenshot(string filename, int superSize)
        {
            // No pixels are rendered: write a blank image of the screen's size so callers find the file.
            try
            {
                var tex = new Texture2D(Screen.width, Screen.height);
                File.WriteAllBytes(filename, tex.EncodeToPNG());
            }
            catch (Exception e) { Debug.LogException(e); }
        }
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height);
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_Prefs = new Dictionary<string, object>();
        static string FilePath => Path.Combine(Application.s_DataFolder, "PlayerPrefs.txt");

        internal static void Load()
        {
            lock (s_Prefs)
            {
                s_Prefs.Clear();
                if (!File.Exists(FilePath)) return;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    // kind <tab> key <tab> value, key and value escaped.
                    var parts = line.Split('\t');
                    if (parts.Length != 3) continue;
                    string key = Unescape(parts[1]), val = Unescape(parts[2]);
                    switch (parts[0])
                    {
                        case "i": if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) s_Prefs[key] = i; break;
                        case "f": if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) s_Prefs[key] = f; break;
                        default: s_Prefs[key] = val; break;
                    }
                }
            }
        }

        public static void Save()
        {
            lock (s_Prefs)
            {
                var sb = new StringBuilder();
                foreach (var kv in s_Prefs)
                {
                    string kind = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                    string val = kv.Value is float fl ? fl.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                    sb.Append(kind).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(val)).Append('\n');
                }
                Directory.CreateDirectory(Application.s_DataFolder);
                File.WriteAllText(FilePath, sb.ToString());
            }
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        static void Set(string key, object value) { lock (s_Prefs) s_Prefs[key] = value; }
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) { lock (s_Prefs) return s_Prefs.TryGetValue(key, out var v) && v is int i ? i : defaultValue; }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) { lock (s_Prefs) return s_Prefs.TryGetValue(key, out var v) && v is float f ? f : defaultValue; }
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) { lock (s_Prefs) return s_Prefs.TryGetValue(key, out var v) && v is string s ? s : defaultValue; }
        public static bool HasKey(string key) { lock (s_Prefs) return s_Prefs.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (s_Prefs) s_Prefs.Remove(key); }
        public static void DeleteAll() { lock (s_Prefs) s_Prefs.Clear(); }
    }

    public class PlayerPrefsException : Exception { public PlayerPrefsException(string error) : base(error) { } }
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception inner) : base(message, inner) { }
    }
    public class MissingReferenceException : Exception { public MissingReferenceException() { } public MissingReferenceException(string m) : base(m) { } }
    public class MissingComponentException : Exception { public MissingComponentException() { } public MissingComponentException(string m) : base(m) { } }
    public class UnassignedReferenceException : Exception { public UnassignedReferenceException() { } public UnassignedReferenceException(string m) : base(m) { } }

    public interface ILogger { void Log(LogType logType, object message); bool logEnabled { get; set; } LogType filterLogType { get; set; } }
    class PlayerLogger : ILogger
    {
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;
        public void Log(LogType logType, object message) => Debug.Write(logType, message, null);
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new PlayerLogger();
        [Obsolete] public static ILogger logger => unityLogger;
        public static bool isDebugBuild => true;
        public static bool developerConsoleVisible { get; set; }

        internal static void Write(LogType type, object message, Object context)
        {
            // Unlike Unity, filterLogType is never checked here, and log handlers always get an
            // empty stack trace where Unity passes the trace.
            if (!unityLogger.logEnabled) return;
            string text = message is string s ? s : message == null ? "Null" : Convert.ToString(message, CultureInfo.InvariantCulture);
            string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "Warning: " : type == LogType.Exception ? "" : "Error: ";
            Player.WriteLine(prefix + text);
            try { Application.RaiseLog(text, "", type); } catch { }
        }

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogFormat(Object context, string format, params object[] args) => Write(LogType.Log, string.Format(format, args), context);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
        public static void LogWarningFormat(Object context, string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), context);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
        public static void LogErrorFormat(Object context, string format, params object[] args) => Write(LogType.Error, string.Format(format, args), context);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.ToString(), context);
        }
        public static void LogAssertion(object message) => Write(LogType.Assert, message, null);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message, null); }
        public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message, null); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) Write(LogType.Assert, message, context); }
        public static void AssertFormat(bool condition, string format, params object[] args) { if (!condition) Write(LogType.Assert, string.Format(format, args), null); }
        public static void Break() { }
        public static void ClearDeveloperConsole() { }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333, JoystickButton4 = 334, JoystickButton5 = 335,
        JoystickButton6 = 336, JoystickButton7 = 337, JoystickButton8 = 338, JoystickButton9 = 339
    }

    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }
    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
        public int tapCount { get; set; }
    }

    /// <summary>Input state, fed by the player's script each frame.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>(), s_Up = new HashSet<KeyCode>();
        internal static Vector3 s_MousePosition;
        internal static string s_InputString = "";
        internal static Vector2 s_ScrollDelta;

        internal static void Reset()
        {
            s_Held.Clear(); s_Down.Clear(); s_Up.Clear();
            s_MousePosition = Vector3.zero; s_InputString = ""; s_ScrollDelta = Vector2.zero;
        }
        internal static void ClearFrame() { s_Down.Clear(); s_Up.Clear(); s_InputString = ""; s_ScrollDelta = Vector2.zero; }

        public static Vector3 mousePosition => s_MousePosition;
        public static Vector2 mouseScrollDelta => s_ScrollDelta;
        public static bool mousePresent => true;
        public static bool anyKey => s_Held.Count > 0 || s_Down.Count > 0;
        public static bool anyKeyDown => s_Down.Count > 0;
        public static string inputString => s_InputString;
        public static bool multiTouchEnabled { get; set; }
        public static bool simulateMouseWithTouches { get; set; }
        public static bool imeIsSelected => false;
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static Vector2 compositionCursorPos { get; set; }
        public static string compositionString => "";
        public static int touchCount => 0;
        public static Touch[] touches => new Touch[0];
        public static Touch GetTouch(int index) => throw new ArgumentOutOfRangeException(nameof(index));
        public static bool touchSupported => false;
        public static Vector3 acceleration => Vector3.zero;
        public static DeviceOrientation deviceOrientation => DeviceOrientation.Unknown;
        public static bool GetKey(KeyCode key) => s_Held.Contains(key) || s_Down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
        public static bool GetKey(string name) => TryKey(name, out var k) && GetKey(k);
        public static bool GetKeyDown(string name) => TryKey(name, out var k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => TryKey(name, out var k) && GetKeyUp(k);
        internal static bool TryKeyQuiet(string name, out KeyCode key)
        {
            try { return TryKey(name, out key); }
            catch (ArgumentException) { key = KeyCode.None; return false; }
        }
        internal static bool TryKey(string name, out KeyCode key)
        {
            key = KeyCode.None;
            if (string.IsNullOrEmpty(name)) return false;
            var n = name.Trim().ToLowerInvariant();
            if (n.Length == 1 && n[0] >= 'a' && n[0] <= 'z') { key = (KeyCode)n[0]; return true; }
            if (n.Length == 1 && n[0] >= '0' && n[0] <= '9') { key = KeyCode.Alpha0 + (n[0] - '0'); return true; }
            var map = new Dictionary<string, KeyCode>
            {
                ["space"] = KeyCode.Space, ["return"] = KeyCode.Return, ["enter"] = KeyCode.KeypadEnter, ["escape"] = KeyCode.Escape,
                ["up"] = KeyCode.UpArrow, ["down"] = KeyCode.DownArrow, ["left"] = KeyCode.LeftArrow, ["right"] = KeyCode.RightArrow,
                ["tab"] = KeyCode.Tab, ["backspace"] = KeyCode.Backspace, ["delete"] = KeyCode.Delete,
                ["left shift"] = KeyCode.LeftShift, ["right shift"] = KeyCode.RightShift, ["left ctrl"] = KeyCode.LeftControl, ["right ctrl"] = KeyCode.RightControl,
                ["left alt"] = KeyCode.LeftAlt, ["right alt"] = KeyCode.RightAlt, ["home"] = KeyCode.Home, ["end"] = KeyCode.End,
                ["page up"] = KeyCode.PageUp, ["page down"] = KeyCode.PageDown, ["insert"] = KeyCode.Insert,
            };
            if (map.TryGetValue(n, out key)) return true;
            if (n.Length >= 2 && n[0] == 'f' && int.TryParse(n.Substring(1), out var f) && f >= 1 && f <= 15) { key = KeyCode.F1 + (f - 1); return true; }
            if (Enum.TryParse(name, true, out key)) return true;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        // Axes and buttons of the default input manager.
        static float Axis(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return (GetKey(KeyCode.RightArrow) || GetKey(KeyCode.D) ? 1 : 0) - (GetKey(KeyCode.LeftArrow) || GetKey(KeyCode.A) ? 1 : 0);
                case "Vertical": return (GetKey(KeyCode.UpArrow) || GetKey(KeyCode.W) ? 1 : 0) - (GetKey(KeyCode.DownArrow) || GetKey(KeyCode.S) ? 1 : 0);
                case "Mouse ScrollWheel": return s_ScrollDelta.y;
                // An axis not listed gives 0 here, while Unity throws an ArgumentException for
                // axes that are not set up. Mouse X and Mouse Y always give 0 here.
                default: return 0f;
            }
        }
        /// <summary>
        /// GetAxis returns the raw value, without the smoothing Unity applies.
        /// </summary>
        public static float GetAxis(string axisName) => Axis(axisName);
        public static float GetAxisRaw(string axisName) => Axis(axisName);
        static KeyCode[] ButtonKeys(string buttonName)
        {
            switch (buttonName)
            {
                case "Fire1": return new[] { KeyCode.LeftControl, KeyCode.Mouse0 };
                case "Fire2": return new[] { KeyCode.LeftAlt, KeyCode.Mouse1 };
                case "Fire3": return new[] { KeyCode.LeftShift, KeyCode.Mouse2 };
                case "Jump": return new[] { KeyCode.Space };
                case "Submit": return new[] { KeyCode.Return, KeyCode.KeypadEnter };
                case "Cancel": return new[] { KeyCode.Escape };
                // An unknown button gives no keys, so every button query is false, while Unity
                // throws an ArgumentException.
                default: return new KeyCode[0];
            }
        }
        public static bool GetButton(string buttonName) => ButtonKeys(buttonName).Any(GetKey);
        public static bool GetButtonDown(string buttonName) => ButtonKeys(buttonName).Any(GetKeyDown);
        public static bool GetButtonUp(string buttonName) => ButtonKeys(buttonName).Any(GetKeyUp);
        public static string[] GetJoystickNames() => new string[0];
        public static void ResetInputAxes() { s_Held.Clear(); s_Down.Clear(); s_Up.Clear(); }
    }

    public enum IMECompositionMode { Auto = 0, On = 1, Off = 2 }
    public enum DeviceOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, FaceUp = 5, FaceDown = 6 }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        internal static Texture2D s_Texture;
        /// <summary>
        /// The hotspot and cursor mode are ignored, while Unity uses the hotspot as the click
        /// point.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { s_Texture = texture; }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier => Environment.MachineName;
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => "PC";
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => "CPU";
        public static int systemMemorySize => 8192;
        public static int graphicsMemorySize => 1024;
        public static string graphicsDeviceName => "Stand-in";
        public static string graphicsDeviceVendor => "Stand-in";
        public static string graphicsDeviceVersion => "Stand-in";
        public static int graphicsShaderLevel => 50;
        public static bool supportsImageEffects => true;
        public static bool supportsRenderTextures => true;
        public static bool supportsComputeShaders => false;
        public static int maxTextureSize => 16384;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static string[] names => new[] { "Low", "Medium", "High" };
        static int s_Level = 2;
        public static int GetQualityLevel() => s_Level;
        public static void SetQualityLevel(int index) => s_Level = index;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => s_Level = index;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150;
        public static int pixelLightCount { get; set; } = 4;
        public static AnisotropicFiltering anisotropicFiltering { get; set; }
        public static int masterTextureLimit { get; set; }
        public static float lodBias { get; set; } = 1;
        public static ColorSpace activeColorSpace => ColorSpace.Gamma;
    }
    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static float ambientIntensity { get; set; } = 1;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var opts = new System.Text.Json.JsonSerializerOptions { IncludeFields = true, WriteIndented = prettyPrint };
            return System.Text.Json.JsonSerializer.Serialize(obj, obj.GetType(), opts);
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            var opts = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };
            return System.Text.Json.JsonSerializer.Deserialize(json, type, opts);
        }
        public static void FromJsonOverwrite(string json, object target)
        {
            var src = FromJson(json, target.GetType());
            if (src == null) return;
            foreach (var f in target.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                f.SetValue(target, f.GetValue(src));
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawIcon(Vector3 center, string name) { }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool enabled { get; set; }
        public static void BeginSample(string name) { }
        public static void BeginSample(string name, Object targetObject) { }
        public static void EndSample() { }
        /// <summary>
        /// Every memory query returns the managed heap size from GC, while Unity reports a separate
        /// figure for each.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetTotalMemory(false);
        public static uint GetTotalAllocatedMemory() => (uint)GC.GetTotalMemory(false);
        public static uint GetMonoUsedSize() => (uint)GC.GetTotalMemory(false);
    }
}

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception { public AssertionException(string message, string userMessage) : base(message + (userMessage != null ? " " + userMessage : "")) { } }
    public static class Assert
    {
        public static bool raiseExceptions = true;
        static void Fail(string message, string userMessage)
        {
            if (raiseExceptions) throw new AssertionException(message, userMessage);
            Debug.LogAssertion(message + " " + userMessage);
        }
        public static void IsTrue(bool condition) => IsTrue(condition, null);
        public static void IsTrue(bool condition, string message) { if (!condition) Fail("Value was False", message); }
        public static void IsFalse(bool condition) => IsFalse(condition, null);
        public static void IsFalse(bool condition, string message) { if (condition) Fail("Value was True", message); }
        public static void IsNull(object value) => IsNull(value, null);
        public static void IsNull(object value, string message) { if (!(value == null || (value is Object o && o == null))) Fail("Value was not Null", message); }
        public static void IsNotNull(object value) => IsNotNull(value, null);
        public static void IsNotNull(object value, string message) { if (value == null || (value is Object o && o == null)) Fail("Value was Null", message); }
        public static void AreEqual<T>(T expected, T actual) => AreEqual(expected, actual, null);
        public static void AreEqual<T>(T expected, T actual, string message) { if (!Equals(expected, actual)) Fail($"Values are not equal. Expected: {expected} == {actual}", message); }
        public static void AreNotEqual<T>(T expected, T actual) => AreNotEqual(expected, actual, null);
        public static void AreNotEqual<T>(T expected, T actual, string message) { if (Equals(expected, actual)) Fail($"Values are equal. Expected: {expected} != {actual}", message); }
        public static void AreApproximatelyEqual(float expected, float actual) { if (!Mathf.Approximately(expected, actual)) Fail($"Values are not close enough. {expected} {actual}", null); }
    }
}

namespace UnityEngine.XR
{
    public static class XRSettings
    {
        public static bool enabled { get; set; }
        public static bool isDeviceActive => false;
        public static string loadedDeviceName => "";
        public static string[] supportedDevices => new string[0];
        public static float eyeTextureResolutionScale { get; set; } = 1;
        public static void LoadDeviceByName(string deviceName) { }
        public static void LoadDeviceByName(string[] prioritizedDeviceNameList) { }
    }
    public static class XRDevice
    {
        public static bool isPresent => false;
    }
}
