// Part of the stand-in engine: the objects alive, their life cycle (Awake/OnEnable/Start/...), messages, destruction, coroutines, Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    static class Runtime
    {
        static List<GameObject> gameObjects = new List<GameObject>();
        static List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        static List<MonoBehaviour> startQueue = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

        internal static void Reset()
        {
            gameObjects = new List<GameObject>();
            pendingDestroy = new List<KeyValuePair<Object, float>>();
            startQueue = new List<MonoBehaviour>();
            s_Deferring = 0; s_Deferred = new List<Component>(); s_DeferredSet = new HashSet<Component>();
            Coroutines.Reset();
            Invoker.Reset();
        }

        internal static void Register(GameObject go) { lock (gameObjects) gameObjects.Add(go); }
        internal static void Unregister(GameObject go) { lock (gameObjects) gameObjects.Remove(go); }
        internal static List<GameObject> AllGameObjects() { lock (gameObjects) return gameObjects.Where(g => !g.m_Destroyed).ToList(); }

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            var gos = AllGameObjects().Where(g => includeInactive || g.activeInHierarchy);
            if (type == typeof(GameObject) || type == typeof(Object)) return gos;
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
                return gos.SelectMany(g => g.m_Components).Where(c => !c.m_Destroyed && type.IsInstanceOfType(c)
                    && (includeInactive || !(c is Behaviour b) || b.enabled)).Cast<Object>();
            return Resources.LoadedOfType(type);
        }

        internal static GameObject FindGameObject(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var all = AllGameObjects().Where(g => g.activeInHierarchy).ToList();
            if (name.IndexOf('/') < 0) return all.FirstOrDefault(g => g.name == name);
            bool rooted = name.StartsWith("/");
            var parts = name.Trim('/').Split('/');
            foreach (var g in all)
            {
                if (g.name != parts[0]) continue;
                if (rooted && g.transform.parent != null) continue;
                var t = parts.Length > 1 ? g.transform.Find(string.Join("/", parts.Skip(1))) : g.transform;
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        internal static Type FindType(string name)
        {
            lock (typeCache)
            {
                if (typeCache.TryGetValue(name, out var t)) return t;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        t = asm.GetType(name) ?? asm.GetTypes().FirstOrDefault(x => x.Name == name && typeof(Component).IsAssignableFrom(x));
                    }
                    catch (ReflectionTypeLoadException) { }
                    if (t != null) break;
                }
                typeCache[name] = t;
                return t;
            }
        }

        internal static void RequireComponents(GameObject go, Type type)
        {
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (t != null && go.GetComponent(t) == null && !t.IsAbstract) go.AddComponent(t);
        }

        // ---- messages ----
        internal static MethodInfo FindMethod(Type type, string name)
        {
            lock (methodCache)
            {
                if (methodCache.TryGetValue((type, name), out var m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                {
                    var candidates = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition).ToList();
                    m = candidates.FirstOrDefault(x => x.GetParameters().Length == 0) ?? candidates.FirstOrDefault();
                    if (m != null) break;
                }
                methodCache[(type, name)] = m;
                return m;
            }
        }

        /// <summary>Calls a message on one script; exceptions are logged and swallowed as the engine does. Returns whether the script has it.</summary>
        internal static bool Call(MonoBehaviour mb, string name, object arg = null, bool passArg = false)
        {
            var m = FindMethod(mb.GetType(), name);
            if (m == null) return false;
            try
            {
                var ps = m.GetParameters();
                object[] args = null;
                if (ps.Length == 1) args = new[] { arg ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) };
                object result = m.Invoke(m.IsStatic ? null : mb, args);
                if (result is IEnumerator routine && m.ReturnType == typeof(IEnumerator) && mb.m_GameObject != null && mb.m_GameObject.activeInHierarchy)
                    Coroutines.Start(mb, routine, null);
            }
            catch (TargetInvocationException e) when (e.InnerException is ExitGUIException) { }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
            catch (ArgumentException e) { Debug.LogException(e, mb); }
            return true;
        }

        /// <summary>Awake and OnEnable of a ScriptableObject made at run time.</summary>
        internal static void CallOnCreate(ScriptableObject o)
        {
            foreach (var message in new[] { "Awake", "OnEnable" })
            {
                var m = FindMethod(o.GetType(), message);
                if (m == null || m.GetParameters().Length != 0) continue;
                try { m.Invoke(m.IsStatic ? null : o, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, o); }
            }
        }

        internal static bool SendMessageTo(GameObject go, string methodName, object value)
        {
            bool received = false;
            foreach (var c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed)
                    received |= Call(mb, methodName, value, true);
            return received;
        }

        // ---- life cycle ----
        // While a scene is built, components wait, as in a scene file: Awake and OnEnable come after all
        // objects exist and their fields are set.
        static int s_Deferring;
        static List<Component> s_Deferred = new List<Component>();
        static HashSet<Component> s_DeferredSet = new HashSet<Component>();
        internal static bool Deferring => s_Deferring > 0;
        internal static void BeginDeferred() => s_Deferring++;
        internal static void EndDeferred()
        {
            if (--s_Deferring > 0) return;
            var list = s_Deferred;
            s_Deferred = new List<Component>(); s_DeferredSet = new HashSet<Component>();
            foreach (var c in list)
            {
                if (c.m_Destroyed || c.m_GameObject == null || !c.m_GameObject.activeInHierarchy) continue;
                if (c is MonoBehaviour mb) Attached(mb);
                else if (!(c is Behaviour b) || b.m_Enabled) c.EngineEnabled();
            }
        }
        internal static bool Defer(Component c)
        {
            if (s_Deferring == 0) return false;
            if (s_DeferredSet.Add(c)) s_Deferred.Add(c);
            return true;
        }

        internal static void Attached(MonoBehaviour mb)
        {
            if (!mb.m_GameObject.activeInHierarchy || mb.m_GameObject.m_IsAsset) return;
            Awake(mb);
            if (mb.m_Enabled && !mb.m_Destroyed) { Call(mb, "OnEnable"); QueueStart(mb); }
        }

        static void Awake(MonoBehaviour mb)
        {
            if (mb.m_Awoken) return;
            mb.m_Awoken = true;
            Call(mb, "Awake");
        }

        static void QueueStart(MonoBehaviour mb)
        {
            if (mb.m_Started || mb.m_StartQueued) return;
            mb.m_StartQueued = true;
            startQueue.Add(mb);
        }

        internal static void EnabledChanged(MonoBehaviour mb, bool enabled)
        {
            if (enabled) { Awake(mb); Call(mb, "OnEnable"); QueueStart(mb); }
            else if (mb.m_Awoken) Call(mb, "OnDisable");
        }

        /// <summary>The object's active-in-hierarchy state changed: tell the scripts of it and of its children that follow it.</summary>
        internal static void ActiveChanged(GameObject go, bool active)
        {
            if (go.m_IsAsset) return;
            var affected = new List<GameObject>();
            Collect(go, affected);
            if (active && s_Deferring > 0)
            {
                // Built in a scene now: woken when the build ends.
                foreach (var g in affected) foreach (var c in g.m_Components) if (!(c is Transform)) Defer(c);
                return;
            }
            if (active)
            {
                // Awake for all first, then OnEnable, as the engine does when a hierarchy becomes active.
                foreach (var g in affected)
                    foreach (var c in g.m_Components.ToArray())
                        if (!(c is MonoBehaviour) && !c.m_Destroyed && (!(c is Behaviour b) || b.m_Enabled)) c.EngineEnabled();
                foreach (var g in affected)
                    foreach (var c in g.m_Components.ToArray())
                        if (c is MonoBehaviour mb && !mb.m_Destroyed && g.activeInHierarchy)
                        {
                            Awake(mb);
                            if (mb.m_Enabled && !mb.m_Destroyed && g.activeInHierarchy) { Call(mb, "OnEnable"); QueueStart(mb); }
                        }
            }
            else
            {
                foreach (var g in affected)
                    foreach (var c in g.m_Components.ToArray())
                        if (!(c is MonoBehaviour) && !c.m_Destroyed && (!(c is Behaviour b) || b.m_Enabled)) c.EngineDisabled();
                foreach (var g in affected)
                    foreach (var c in g.m_Components.ToArray())
                        if (c is MonoBehaviour mb && !mb.m_Destroyed)
                        {
                            if (mb.m_Enabled && mb.m_Awoken) Call(mb, "OnDisable");
                            Coroutines.Stop(mb, x => true);
                        }
            }
        }

        static void Collect(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (var child in go.transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) Collect(child.m_GameObject, list);
        }

        internal static void RunStarts()
        {
            while (startQueue.Count > 0)
            {
                var batch = startQueue.ToList();
                startQueue.Clear();
                foreach (var mb in batch)
                {
                    mb.m_StartQueued = false;
                    if (mb.m_Started || mb.m_Destroyed || !mb.isActiveAndEnabled) continue;
                    mb.m_Started = true;
                    Call(mb, "Start");
                }
            }
        }

        /// <summary>Scripts that receive per-frame messages now: alive, active, enabled and started.</summary>
        internal static List<MonoBehaviour> LiveScripts()
        {
            var list = new List<MonoBehaviour>();
            foreach (var g in AllGameObjects())
            {
                if (!g.activeInHierarchy) continue;
                foreach (var c in g.m_Components)
                    if (c is MonoBehaviour mb && mb.m_Enabled && mb.m_Started && !mb.m_Destroyed) list.Add(mb);
            }
            return list;
        }

        internal static void Broadcast(string message, List<MonoBehaviour> scripts, object arg = null)
        {
            foreach (var mb in scripts)
                if (!mb.m_Destroyed && mb.m_Enabled && mb.m_GameObject.activeInHierarchy)
                    Call(mb, message, arg);
        }

        /// <summary>Sends a message to every script of every object, active or not started (OnApplicationQuit, OnLevelWasLoaded).</summary>
        internal static void SendToAll(string message, object arg = null)
        {
            foreach (var g in AllGameObjects())
                foreach (var c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_Destroyed && mb.m_Awoken) Call(mb, message, arg);
        }

        // ---- destruction ----
        internal static void ScheduleDestroy(Object obj, float delay)
        {
            lock (pendingDestroy) pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0, delay)));
        }

        internal static void ProcessDestroys()
        {
            List<Object> due;
            lock (pendingDestroy)
            {
                due = pendingDestroy.Where(p => p.Value <= Time.time).Select(p => p.Key).ToList();
                pendingDestroy.RemoveAll(p => p.Value <= Time.time);
            }
            foreach (var o in due) if (!o.m_Destroyed) DestroyNow(o);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Transform t) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject '" + t.name + "' instead.");
            else if (obj is Component c) DestroyComponent(c, c.m_GameObject != null && c.m_GameObject.activeInHierarchy);
            else obj.OnDestroyInternal();
        }

        static void DestroyGameObject(GameObject go)
        {
            bool active = go.activeInHierarchy;
            foreach (var child in go.transform.m_Children.ToArray()) DestroyGameObject(child.m_GameObject);
            foreach (var c in go.m_Components.ToArray())
                if (!(c is Transform)) DestroyComponent(c, active);
            go.transform.m_Parent?.m_Children.Remove(go.transform);
            go.transform.m_Parent = null;
            go.transform.OnDestroyInternal();
            go.OnDestroyInternal();
            lock (gameObjects) gameObjects.Remove(go);
        }

        static void DestroyComponent(Component c, bool active)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (active && mb.m_Enabled && mb.m_Awoken) Call(mb, "OnDisable");
                if (mb.m_Awoken) Call(mb, "OnDestroy");
                Coroutines.Stop(mb, x => true);
                Invoker.Cancel(mb, null);
            }
            c.OnDestroyInternal();
            c.m_GameObject?.RemoveComponent(c);
        }
    }

    static class Coroutines
    {
        enum Wait { Frame, Seconds, EndOfFrame, Fixed, Other }
        static List<Coroutine> running = new List<Coroutine>();

        internal static void Reset() { running = new List<Coroutine>(); waits = new Dictionary<Coroutine, (Wait, int)>(); }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var c = new Coroutine { owner = owner, root = routine, methodName = methodName };
            c.stack.Push(routine);
            running.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (var c in running.ToArray())
                if (c.owner == (object)owner && which(c)) { c.finished = true; running.Remove(c); }
        }

        static Dictionary<Coroutine, (Wait kind, int frame)> waits = new Dictionary<Coroutine, (Wait, int)>();

        static void Step(Coroutine c)
        {
            while (!c.finished)
            {
                if (c.owner == null || c.owner.m_Destroyed) { Finish(c); return; }
                var top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, c.owner); Finish(c); return; }
                if (c.finished) return; // stopped from inside
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                object y = top.Current;
                c.waitingOn = y;
                switch (y)
                {
                    case null: SetWait(c, Wait.Frame); return;
                    case WaitForSeconds w: c.waitUntil = Time.time + w.m_Seconds; SetWait(c, Wait.Seconds); return;
                    case WaitForEndOfFrame _: SetWait(c, Wait.EndOfFrame); return;
                    case WaitForFixedUpdate _: SetWait(c, Wait.Fixed); return;
                    case Coroutine _: SetWait(c, Wait.Other); return;
                    case AsyncOperation _: SetWait(c, Wait.Other); return;
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    default: SetWait(c, Wait.Frame); return;
                }
            }
        }

        static void SetWait(Coroutine c, Wait kind) { waits[c] = (kind, Time.frameCount); }

        static void Finish(Coroutine c)
        {
            c.finished = true;
            running.Remove(c);
            waits.Remove(c);
        }

        static bool Ready(Coroutine c, Wait kind, int frame)
        {
            switch (kind)
            {
                case Wait.Frame: return frame < Time.frameCount;
                case Wait.Seconds: return Time.time >= c.waitUntil && frame < Time.frameCount;
                case Wait.Other:
                    if (c.waitingOn is Coroutine other) return other.finished;
                    if (c.waitingOn is AsyncOperation op) return op.isDone;
                    return true;
                default: return true;
            }
        }

        /// <summary>Resumes the coroutines waiting for this point of the frame.</summary>
        internal static void Tick(bool endOfFrame, bool fixedStep)
        {
            foreach (var c in running.ToArray())
            {
                if (c.finished || !waits.TryGetValue(c, out var w)) continue;
                if (endOfFrame != (w.kind == Wait.EndOfFrame)) continue;
                if (fixedStep != (w.kind == Wait.Fixed)) continue;
                if (!Ready(c, w.kind, w.frame)) continue;
                waits.Remove(c);
                Step(c);
            }
        }
    }

    static class Invoker
    {
        class Entry { public MonoBehaviour mb; public string method; public float time, repeat; }
        static List<Entry> entries = new List<Entry>();

        internal static void Reset() { entries = new List<Entry>(); }
        internal static void Add(MonoBehaviour mb, string method, float time, float repeat) =>
            entries.Add(new Entry { mb = mb, method = method, time = Time.time + Math.Max(0, time), repeat = repeat });
        internal static void Cancel(MonoBehaviour mb, string method) => entries.RemoveAll(e => e.mb == (object)mb && (method == null || e.method == method));
        internal static bool IsInvoking(MonoBehaviour mb, string method) => entries.Any(e => e.mb == (object)mb && (method == null || e.method == method));

        internal static void Tick()
        {
            foreach (var e in entries.ToArray())
            {
                if (e.mb.m_Destroyed) { entries.Remove(e); continue; }
                if (Time.time < e.time || !entries.Contains(e)) continue;
                if (e.repeat > 0) e.time += e.repeat; else entries.Remove(e);
                if (!Runtime.Call(e.mb, e.method))
                    Debug.LogError("Trying to Invoke method: " + e.mb.GetType().Name + "." + e.method + " couldn't be called.");
            }
        }
    }
}
