// Part of the stand-in engine: the player (the host program). It holds the scene table, runs the frame loop and reads the input script.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    public class PlayerOptions
    {
        public TextReader Script;                  // input script lines, or null (run until quit or frame limit)
        public int FrameLimit;                     // 0 = no limit
        public int ScreenWidth = 1920, ScreenHeight = 1080;
        public string DataFolder;                  // PlayerPrefs file, persistentDataPath; created if missing
        public string FirstScene;                  // null = build index 0
        public TextWriter Output = Console.Out;    // Debug.Log, `screen` dumps, OpenURL notes
        public bool RealTime = true;               // pace frames in real time (tests may turn it off)
    }

    public static class Player
    {
        static readonly object s_OutputLock = new object();
        static TextWriter s_Output = Console.Out;

        internal static void WriteLine(string line)
        {
            lock (s_OutputLock)
            {
                s_Output.WriteLine(line);
                s_Output.Flush();
            }
        }

        /// <summary>Adds a scene; its build index is the order of adding. build() creates the scene's root objects.</summary>
        public static void AddScene(string name, Action build)
        {
            lock (SceneManagement.SceneManager.s_Table)
            {
                var table = SceneManagement.SceneManager.s_Table;
                int i = table.FindIndex(kv => kv.Key == name);
                if (i >= 0) table[i] = new KeyValuePair<string, Action>(name, build);
                else table.Add(new KeyValuePair<string, Action>(name, build));
            }
        }

        /// <summary>Resources.Load(path) returns the asset; for a prefab, Load&lt;T&gt;() with a component T returns its component.</summary>
        public static void AddResource(string path, Object asset) => Resources.Register(path, asset);

        /// <summary>Resets the engine, loads the first scene and runs frames until quit, the end of the script or the frame limit.</summary>
        public static int Run(PlayerOptions options)
        {
            options = options ?? new PlayerOptions();
            s_Output = options.Output ?? Console.Out;
            ResetEngine(options);

            int first = options.FirstScene != null ? SceneManagement.SceneManager.IndexOf(options.FirstScene) : 0;
            if (SceneManagement.SceneManager.NameOf(first) == null)
            {
                WriteLine("Error: no scene " + (options.FirstScene ?? "with build index 0") + " to start from.");
                return 1;
            }
            SceneManagement.SceneManager.Load(first, SceneManagement.LoadSceneMode.Single);

            var script = new ScriptReader(options.Script);
            var clock = Stopwatch.StartNew();
            long frames = 0;
            bool scriptQuit = false;
            int forceQuitAt = -1;
            while (true)
            {
                if (options.FrameLimit > 0 && Time.frameCount >= options.FrameLimit) break;
                if (forceQuitAt >= 0 && Time.frameCount >= forceQuitAt) break;
                var events = new List<Event>();
                Input.ClearFrame();
                if (s_PendingKeyUps.Count > 0) { foreach (var k in s_PendingKeyUps) { Input.s_Held.Remove(k); Input.s_Up.Add(k); } s_PendingKeyUps.Clear(); }
                Time.Advance();
                if (!script.Step(events, out scriptQuit))
                {
                    if (scriptQuit)
                    {
                        // As when the user closes the window: the program may run its own shutdown first
                        // (OnApplicationQuit, CancelQuit, wantsToQuit); after 10 s of frames it is ended.
                        forceQuitAt = Time.frameCount + (int)(10f / Time.FrameStep);
                        Application.Quit();
                    }
                    else if (options.FrameLimit <= 0 && forceQuitAt < 0) break;
                }
                RunFrame(events);
                if (Application.s_QuitRequested)
                {
                    Application.s_QuitRequested = false;
                    if (Quit(false)) return 0;
                }
                frames++;
                if (options.RealTime)
                {
                    long due = (long)(frames * Time.FrameStep * 1000);
                    long wait = due - clock.ElapsedMilliseconds;
                    if (wait > 0) Thread.Sleep((int)wait);
                }
            }
            Quit(true);
            return 0;
        }

        static readonly HashSet<KeyCode> s_PendingKeyUps = new HashSet<KeyCode>();

        static void ResetEngine(PlayerOptions options)
        {
            string folder = options.DataFolder ?? Path.Combine(Path.GetTempPath(), "unity-standin");
            Directory.CreateDirectory(folder);
            Application.s_DataFolder = Path.GetFullPath(folder);
            Application.s_QuitRequested = false;
            Application.ResetEvents();
            Screen.s_Width = options.ScreenWidth > 0 ? options.ScreenWidth : 1920;
            Screen.s_Height = options.ScreenHeight > 0 ? options.ScreenHeight : 1080;
            Runtime.Reset();
            Time.Reset();
            Input.Reset();
            s_PendingKeyUps.Clear();
            SceneManagement.SceneManager.Reset();
            PlayerPrefs.Load();
            GUI.ResetState();
            GUI.s_DefaultSkin = null;
            lock (GUI.s_Depths) GUI.s_Depths.Clear();
            GUIRecorder.Reset();
            GUIInput.Reset();
            GUIUtility.ResetState();
            Resources.ResetPlaceholders();
            AssetBundle.ResetLoaded();
            Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            Screen.fullScreen = true;
            AudioListener.volume = 1f; AudioListener.pause = false;
            Physics.gravity = new Vector3(0, -9.81f, 0);
            QualitySettings.vSyncCount = 1;
            Debug.unityLogger.logEnabled = true;
            Event.current = null;
        }

        /// <summary>Sends OnApplicationQuit; unless forced, a script may cancel. Then everything is destroyed and the prefs saved.</summary>
        static bool Quit(bool force)
        {
            Application.CancelQuitReset();
            Runtime.SendToAll("OnApplicationQuit");
            if (!force && Application.QuitCancelled) return false;
            try { Application.RaiseQuitting(); } catch (Exception e) { Debug.LogException(e); }
            // As the engine unloads at quit: OnDisable for every object first, while all are still alive; then OnDestroy.
            foreach (var g in Runtime.AllGameObjects())
                if (g.transform.parent == null && !g.m_Destroyed) g.SetActive(false);
            foreach (var g in Runtime.AllGameObjects())
                if (g.transform.parent == null && !g.m_Destroyed) Runtime.DestroyNow(g);
            try { PlayerPrefs.Save(); } catch (Exception e) { Debug.LogException(e); }
            return true;
        }

        // ---------------- one frame ----------------
        static void Phase(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void RunFrame(List<Event> events)
        {
            Phase(Runtime.RunStarts);
            if (Time.timeScale > 0)
            {
                // Here FixedUpdate, the physics step and the fixed-step coroutines run exactly
                // once per frame while timeScale is above zero. Unity runs them as many times as
                // whole fixed steps fit into the elapsed time, which can be zero or several times
                // in one frame.
                Phase(() => Runtime.Broadcast("FixedUpdate", Runtime.LiveScripts()));
                Phase(() => Physics.StepAll(Time.fixedDeltaTime * Time.timeScale));
                Phase(() => Coroutines.Tick(false, true));
            }
            Phase(Runtime.RunStarts);
            Phase(() => Runtime.Broadcast("Update", Runtime.LiveScripts()));
            Phase(Invoker.Tick);
            Phase(() => Coroutines.Tick(false, false));
            Phase(() => Video.VideoPlayer.TickAll());
            Phase(() => ParticleSystem.StepAll(Time.deltaTime));
            Phase(() => Runtime.Broadcast("LateUpdate", Runtime.LiveScripts()));
            Phase(() => RunGUI(events));
            Phase(() => Coroutines.Tick(true, false));
            Phase(Runtime.ProcessDestroys);
            Phase(SceneManagement.SceneManager.ProcessPending);
        }

        /// <summary>OnGUI once per input event (topmost depth first), then Layout and Repaint (back to front).</summary>
        static void RunGUI(List<Event> events)
        {
            var scripts = Runtime.LiveScripts().Where(mb => Runtime.FindMethod(mb.GetType(), "OnGUI") != null).ToList();
            var topFirst = scripts.Select((mb, i) => (mb, i)).OrderBy(x => GUI.DepthOf(x.mb)).ThenByDescending(x => x.i).Select(x => x.mb).ToList();
            var backToFront = scripts.Select((mb, i) => (mb, i)).OrderByDescending(x => GUI.DepthOf(x.mb)).ThenBy(x => x.i).Select(x => x.mb).ToList();
            try
            {
                foreach (var e in events)
                {
                    GUIInput.s_FocusTaken = false;
                    if (e.type == EventType.MouseDown) GUIInput.s_PressScreen = e.m_ScreenMouse;
                    GUIInput.s_ClickInWindow = e.isMouse && GUIRecorder.s_LastFrame.Any(s => s.kind == "window" && s.rect.Contains(e.m_ScreenMouse));
                    GUIInput.s_WindowDepth = 0;
                    foreach (var mb in topFirst) OnGUI(mb, e);
                    if (e.rawType == EventType.MouseDown && !GUIInput.s_FocusTaken) { GUIInput.s_FocusKey = null; GUIInput.s_KeyboardControl = 0; }
                }
                // Here Layout is sent only once a frame, just before Repaint, and input events get
                // no Layout pass of their own. Unity sends a Layout event ahead of every input
                // event as well as ahead of Repaint.
                foreach (var mb in backToFront) OnGUI(mb, new Event(EventType.Layout) { m_ScreenMouse = MouseGUI });
                GUIRecorder.BeginFrame();
                foreach (var mb in backToFront) OnGUI(mb, new Event(EventType.Repaint) { m_ScreenMouse = MouseGUI });
                GUIRecorder.EndFrame();
            }
            finally
            {
                GUIInput.s_ClickInWindow = false;
                Event.current = null;
                GUIInput.s_Owner = null;
                GUI.ResetState();
            }
        }

        static Vector2 MouseGUI => new Vector2(Input.s_MousePosition.x, Screen.height - Input.s_MousePosition.y);

        static void OnGUI(MonoBehaviour mb, Event e)
        {
            if (mb.m_Destroyed || !mb.isActiveAndEnabled) return;
            Event.current = e;
            GUI.ResetState();
            GUILayoutUtility.Reset();
            GUIInput.s_Owner = mb;
            GUIInput.s_ControlIndex = 0;
            GUIInput.s_NextControlName = null;
            Runtime.Call(mb, "OnGUI");
        }

        // ---------------- the input script ----------------
        /// <summary>Reads the script as the frames go: one command a line; `wait` spans frames, input commands take one frame each.</summary>
        class ScriptReader
        {
            readonly TextReader m_Reader;
            readonly BlockingCollection<string> m_Lines; // lines of the console, read on a thread so frames go on meanwhile
            bool m_Ended;
            int m_WaitFrames;
            float m_WaitUntil = -1;

            public ScriptReader(TextReader reader)
            {
                m_Reader = reader;
                m_Ended = reader == null;
                if (reader != null && ReferenceEquals(reader, Console.In))
                {
                    m_Lines = new BlockingCollection<string>();
                    var t = new Thread(() =>
                    {
                        string l;
                        while ((l = reader.ReadLine()) != null) m_Lines.Add(l);
                        m_Lines.CompleteAdding();
                    }) { IsBackground = true, Name = "Player script reader" };
                    t.Start();
                }
            }

            /// <summary>
            /// Prepares this frame's input. Returns false when the script is over (quit set when it said `quit`);
            /// a run without a script goes on.
            /// </summary>
            public bool Step(List<Event> events, out bool quit)
            {
                quit = false;
                if (m_Reader == null) return true;
                if (m_WaitFrames > 0) { m_WaitFrames--; return true; }
                if (m_WaitUntil >= 0) { if (Time.unscaledTime < m_WaitUntil) return true; m_WaitUntil = -1; }
                if (m_Ended) return false;
                while (true)
                {
                    string line;
                    if (m_Lines != null)
                    {
                        if (m_Lines.IsCompleted) { m_Ended = true; return false; }
                        if (!m_Lines.TryTake(out line)) return true; // nothing typed yet: the frame runs
                    }
                    else
                    {
                        line = m_Reader.ReadLine();
                        if (line == null) { m_Ended = true; return false; }
                    }
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    switch (Execute(line, events))
                    {
                        case Outcome.Continue: continue;
                        case Outcome.Frame: return true;
                        case Outcome.Quit: quit = true; m_Ended = true; return false;
                    }
                }
            }

            enum Outcome { Continue, Frame, Quit }

            Outcome Execute(string line, List<Event> events)
            {
                var args = Split(line);
                string cmd = args.Count > 0 ? args[0].ToLowerInvariant() : "";
                switch (cmd)
                {
                    case "quit":
                        return Outcome.Quit;
                    case "screen":
                        foreach (var e in GUIRecorder.s_LastFrame) WriteLine(e.ToString());
                        WriteLine("-- end screen");
                        return Outcome.Continue;
                    case "wait":
                        if (args.Count == 2)
                        {
                            string a = args[1];
                            if (a.EndsWith("s", StringComparison.OrdinalIgnoreCase) && float.TryParse(a.Substring(0, a.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float secs))
                            {
                                m_WaitUntil = Time.unscaledTime + secs;
                                return Outcome.Frame;
                            }
                            if (int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= 0)
                            {
                                m_WaitFrames = Math.Max(0, n - 1);
                                return n == 0 ? Outcome.Continue : Outcome.Frame;
                            }
                        }
                        break;
                    case "click":
                        if (args.Count == 3 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                            && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                        {
                            Click(new Vector2(x, y), events);
                            return Outcome.Frame;
                        }
                        if (args.Count == 2)
                        {
                            var target = FindControl(args[1]);
                            if (target == null) { WriteLine("click: no control with text \"" + args[1] + "\" on the screen"); return Outcome.Continue; }
                            Click(target.Value.rect.center, events);
                            return Outcome.Frame;
                        }
                        break;
                    case "press":
                    case "move":
                    case "release":
                        if (args.Count == 3 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float px)
                            && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float py))
                        {
                            // The mouse button held down (press), the pointer moved with it held or not (move), let go (release).
                            Input.s_MousePosition = new Vector3(px, Screen.height - py, 0);
                            bool held = Input.s_Held.Contains(KeyCode.Mouse0);
                            var type = cmd == "press" ? EventType.MouseDown : cmd == "release" ? EventType.MouseUp : held ? EventType.MouseDrag : EventType.MouseMove;
                            events.Add(new Event(type) { m_ScreenMouse = new Vector2(px, py), button = 0, clickCount = 1 });
                            if (cmd == "press") { Input.s_Down.Add(KeyCode.Mouse0); Input.s_Held.Add(KeyCode.Mouse0); }
                            if (cmd == "release") { Input.s_Held.Remove(KeyCode.Mouse0); Input.s_Up.Add(KeyCode.Mouse0); }
                            return Outcome.Frame;
                        }
                        break;
                    case "key":
                        if (args.Count == 2 && (Enum.TryParse(args[1], true, out KeyCode key) || Input.TryKeyQuiet(args[1], out key)) && key != KeyCode.None)
                        {
                            var down = new Event(EventType.KeyDown) { keyCode = key, m_ScreenMouse = MouseGUI };
                            var up = new Event(EventType.KeyUp) { keyCode = key, m_ScreenMouse = MouseGUI };
                            events.Add(down); events.Add(up);
                            Input.s_Down.Add(key); Input.s_Held.Add(key);
                            s_PendingKeyUps.Add(key);
                            return Outcome.Frame;
                        }
                        break;
                    case "type":
                        if (args.Count == 2)
                        {
                            foreach (char c in args[1])
                            {
                                var e = new Event(EventType.KeyDown) { character = c, m_ScreenMouse = MouseGUI };
                                if (c == '\n') e.keyCode = KeyCode.Return;
                                events.Add(e);
                            }
                            Input.s_InputString = args[1];
                            return Outcome.Frame;
                        }
                        break;
                }
                WriteLine("Error: unknown script line: " + line);
                return Outcome.Continue;
            }

            float s_LastClickTime = -10;
            Vector2 s_LastClick;

            void Click(Vector2 gui, List<Event> events)
            {
                Input.s_MousePosition = new Vector3(gui.x, Screen.height - gui.y, 0);
                // A second click on the same spot within half a second is a double click.
                int count = Time.unscaledTime - s_LastClickTime <= 0.5f && (gui - s_LastClick).magnitude <= 4 ? 2 : 1;
                s_LastClickTime = count == 2 ? -10 : Time.unscaledTime; s_LastClick = gui;
                events.Add(new Event(EventType.MouseDown) { m_ScreenMouse = gui, button = 0, clickCount = count });
                events.Add(new Event(EventType.MouseUp) { m_ScreenMouse = gui, button = 0, clickCount = count });
                Input.s_Down.Add(KeyCode.Mouse0);
                s_PendingKeyUps.Add(KeyCode.Mouse0);
            }

            static ScreenEntry? FindControl(string text)
            {
                var list = GUIRecorder.s_LastFrame;
                for (int i = list.Count - 1; i >= 0; i--) if (list[i].text == text) return list[i];
                for (int i = list.Count - 1; i >= 0; i--) if (list[i].text.IndexOf(text, StringComparison.Ordinal) >= 0) return list[i];
                return null;
            }

            /// <summary>Words, with "quoted text" (\" and \\ escapes, \n a newline) as one argument.</summary>
            static List<string> Split(string line)
            {
                var result = new List<string>();
                int i = 0;
                while (i < line.Length)
                {
                    if (char.IsWhiteSpace(line[i])) { i++; continue; }
                    var sb = new StringBuilder();
                    if (line[i] == '"')
                    {
                        i++;
                        while (i < line.Length && line[i] != '"')
                        {
                            if (line[i] == '\\' && i + 1 < line.Length)
                            {
                                char n = line[++i];
                                sb.Append(n == 'n' ? '\n' : n == 't' ? '\t' : n);
                            }
                            else sb.Append(line[i]);
                            i++;
                        }
                        i++;
                    }
                    else while (i < line.Length && !char.IsWhiteSpace(line[i])) sb.Append(line[i++]);
                    result.Add(sb.ToString());
                }
                return result;
            }
        }
    }
}
