// Part of the stand-in engine: Resources, AssetBundle, TextAsset and the scene manager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        public TextAsset(byte[] bytes) { m_Bytes = bytes ?? new byte[0]; }
        public string text => System.Text.Encoding.UTF8.GetString(m_Bytes);
        public byte[] bytes => m_Bytes;
        public long dataSize => m_Bytes.Length;
        public override string ToString() => text;
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        public Object asset => m_Asset;
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> s_Registered = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<(string, Type), Object> s_Placeholders = new Dictionary<(string, Type), Object>();

        internal static void Register(string path, Object asset)
        {
            lock (s_Registered) s_Registered[Normalize(path)] = asset;
            if (asset is GameObject go) MarkAsset(go);
        }
        internal static void MarkAsset(GameObject go)
        {
            go.m_IsAsset = true;
            Runtime.Unregister(go);
            foreach (Transform c in go.transform) MarkAsset(c.gameObject);
        }
        internal static void ResetPlaceholders() { lock (s_Placeholders) s_Placeholders.Clear(); }
        static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        internal static IEnumerable<Object> LoadedOfType(Type type)
        {
            lock (s_Registered) return s_Registered.Values.Where(type.IsInstanceOfType).ToList();
        }

        /// <summary>The registered asset of that path as the asked type (a prefab's component), or null.</summary>
        internal static Object Registered(string path, Type type)
        {
            Object o;
            lock (s_Registered) if (!s_Registered.TryGetValue(Normalize(path), out o)) return null;
            return AsType(o, type);
        }
        internal static Object AsType(Object o, Type type)
        {
            if (o == null) return null;
            if (type == null || type.IsInstanceOfType(o)) return o;
            if (o is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }

        /// <summary>A blank asset of the asked type, the same one for the same name.</summary>
        internal static Object Placeholder(string path, Type type)
        {
            if (type == null || type == typeof(Object)) type = UntypedGuess(Normalize(path));
            lock (s_Placeholders)
            {
                if (s_Placeholders.TryGetValue((path, type), out var cached) && cached != null) return cached;
                Object o = MakeBlank(Path.GetFileName(Normalize(path)), type);
                if (o != null) s_Placeholders[(path, type)] = o;
                return o;
            }
        }

        // An untyped load names no type: fonts live under Fonts/, sounds are named so; the rest are textures.
        static Type UntypedGuess(string path)
        {
            string p = path.ToLowerInvariant();
            string ext = Path.GetExtension(p);
            if (p.StartsWith("fonts/") || p.Contains("font") || ext == ".ttf" || ext == ".otf") return typeof(Font);
            if (p.Contains("audio") || p.Contains("sound") || p.Contains("music") || p.Contains("voice") || ext == ".wav" || ext == ".mp3" || ext == ".ogg") return typeof(AudioClip);
            if (p.Contains("material") || ext == ".mat") return typeof(Material);
            if (p.Contains("prefab") || ext == ".prefab") return typeof(GameObject);
            return typeof(Object);
        }

        internal static Object MakeBlank(string name, Type type)
        {
            Object o;
            if (type == typeof(Texture2D) || type == typeof(Texture) || type == typeof(Object)) o = new Texture2D(64, 64);
            else if (type == typeof(Texture3D)) o = new Texture3D(8, 8, 8, TextureFormat.RGBA32, false);
            else if (type == typeof(Cubemap)) o = new Cubemap(64, TextureFormat.RGBA32, false);
            else if (type == typeof(Sprite)) o = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            else if (type == typeof(Font)) o = new Font(name);
            else if (type == typeof(AudioClip)) o = AudioClip.Create(name, 44100 * 10, 1, 44100, false);
            else if (type == typeof(Material)) o = new Material(Shader.Find("Standard"));
            else if (type == typeof(Shader)) o = Shader.Find(name);
            else if (type == typeof(TextAsset)) o = new TextAsset("");
            else if (type == typeof(GameObject)) { var go = new GameObject(name); MarkAsset(go); o = go; }
            else if (type == typeof(Mesh)) o = new Mesh();
            else if (type == typeof(AnimationClip)) o = new AnimationClip();
            else if (type == typeof(GUISkin)) o = ScriptableObject.CreateInstance<GUISkin>();
            else if (type == typeof(PhysicMaterial)) o = new PhysicMaterial();
            else if (type == typeof(Video.VideoClip)) o = new Video.VideoClip();
            else if (type == typeof(RenderTexture)) o = new RenderTexture(256, 256, 24);
            else if (typeof(Component).IsAssignableFrom(type) && !type.IsAbstract)
            {
                var go = new GameObject(name); MarkAsset(go);
                o = go.AddComponent(type);
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract) o = ScriptableObject.CreateInstance(type);
            else if (!type.IsAbstract && typeof(Object).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null) o = (Object)Activator.CreateInstance(type);
            else return null;
            o.name = name;
            return o;
        }

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            // A path with nothing registered gives a blank placeholder asset in this stub, unlike
            // Unity, which returns null.
            return Registered(path, systemTypeInstance) ?? Placeholder(path, systemTypeInstance);
        }
        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        /// <summary>
        /// The request is already complete when returned, unlike Unity, which finishes the load
        /// over later frames.
        /// </summary>
        public static ResourceRequest LoadAsync(string path, Type type) => new ResourceRequest { m_Asset = Load(path, type), m_Done = true };
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string folder = Normalize(path);
            List<KeyValuePair<string, Object>> all;
            lock (s_Registered) all = s_Registered.ToList();
            return all.Where(kv => folder.Length == 0 || kv.Key.Equals(folder, StringComparison.OrdinalIgnoreCase) || kv.Key.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase))
                .Select(kv => AsType(kv.Value, systemTypeInstance)).Where(o => o != null).ToArray();
        }
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        public static Object GetBuiltinResource(Type type, string path) => Load(path, type);
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfTypeAll<T>();
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which unloads the asset from memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }
        /// <summary>
        /// Nothing is unloaded here and the operation is done at once, unlike Unity, which frees
        /// assets no longer referenced.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { m_Done = true };
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundle m_Bundle;
        public AssetBundle assetBundle => m_Bundle;
    }

    public class AssetBundleRequest : ResourceRequest
    {
        internal Object[] m_All = new Object[0];
        public Object[] allAssets => m_All;
    }

    /// <summary>A bundle opened from a file. Its assets are the ones the host registered under the bundle's name, or blanks of the asked type.</summary>
    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();
        internal string m_Path;
        internal static void ResetLoaded() { lock (s_Loaded) s_Loaded.Clear(); }

        public bool isStreamedSceneAssetBundle => false;

        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0, 0);
        public static AssetBundle LoadFromFile(string path, uint crc) => LoadFromFile(path, crc, 0);
        /// <summary>
        /// The crc and offset are ignored and the file's contents are never read, unlike Unity,
        /// which checks a nonzero crc and reads the bundle from the offset.
        /// </summary>
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            string full = Path.GetFullPath(path);
            lock (s_Loaded)
            {
                if (s_Loaded.Any(b => b.m_Path == full))
                {
                    Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                    return null;
                }
                var bundle = new AssetBundle { m_Path = full, name = Path.GetFileName(path) };
                s_Loaded.Add(bundle);
                return bundle;
            }
        }
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => LoadFromFileAsync(path, 0, 0);
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc) => LoadFromFileAsync(path, crc, 0);
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc, ulong offset)
        {
            var request = new AssetBundleCreateRequest { m_Bundle = LoadFromFile(path, crc, offset) };
            request.Complete();
            return request;
        }
        /// <summary>
        /// The bytes are ignored, so invalid data still gives a bundle, unlike Unity, which returns
        /// null for it.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary) => new AssetBundle { name = "memory" };
        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary) { var r = new AssetBundleCreateRequest { m_Bundle = LoadFromMemory(binary) }; r.Complete(); return r; }
        public static AssetBundle[] GetAllLoadedAssetBundles() { lock (s_Loaded) return s_Loaded.ToArray(); }
        public static void UnloadAllAssetBundles(bool unloadAllObjects) { lock (s_Loaded) s_Loaded.Clear(); }

        string Key(string assetName) => name + "/" + assetName;
        public bool Contains(string assetName) => Resources.Registered(Key(assetName), null) != null;
        public string[] GetAllAssetNames()
        {
            string prefix = name + "/";
            lock (Resources.s_Registered) return Resources.s_Registered.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Select(k => k.Substring(prefix.Length)).ToArray();
        }
        public string[] GetAllScenePaths() => new string[0];

        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type)
        {
            if (m_Destroyed || name == null) return null;
            // A name the bundle lacks gives a blank placeholder in this stub, unlike Unity, which
            // returns null.
            return Resources.Registered(Key(name), type) ?? Resources.Placeholder(Key(name), type);
        }
        public AssetBundleRequest LoadAssetAsync(string name) => LoadAssetAsync(name, typeof(Object));
        public AssetBundleRequest LoadAssetAsync<T>(string name) => LoadAssetAsync(name, typeof(T));
        public AssetBundleRequest LoadAssetAsync(string name, Type type)
        {
            var asset = LoadAsset(name, type);
            var r = new AssetBundleRequest { m_Asset = asset, m_All = asset != null ? new[] { asset } : new Object[0] };
            r.Complete();
            return r;
        }
        public Object[] LoadAllAssets() => LoadAllAssets(typeof(Object));
        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();
        public Object[] LoadAllAssets(Type type) => GetAllAssetNames().Select(n => Resources.Registered(Key(n), type)).Where(o => o != null).ToArray();
        public AssetBundleRequest LoadAllAssetsAsync() => LoadAllAssetsAsync(typeof(Object));
        public AssetBundleRequest LoadAllAssetsAsync(Type type)
        {
            var all = LoadAllAssets(type);
            var r = new AssetBundleRequest { m_Asset = all.FirstOrDefault(), m_All = all };
            r.Complete();
            return r;
        }
        /// <summary>
        /// unloadAllLoadedObjects is ignored, so assets already loaded stay alive, unlike Unity,
        /// which destroys them when it is true.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            lock (s_Loaded) s_Loaded.Remove(this);
            m_Destroyed = true;
        }
        public AsyncOperation UnloadAsync(bool unloadAllLoadedObjects) { Unload(unloadAllLoadedObjects); return new AsyncOperation { m_Done = true }; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle; // build index + 1; 0 = no scene
        internal Scene(int buildIndex) { m_Handle = buildIndex + 1; }
        public int handle => m_Handle;
        public int buildIndex => m_Handle - 1;
        public string name => SceneManager.NameOf(buildIndex);
        public string path => name != null ? "Assets/Scenes/" + name + ".unity" : "";
        public bool isLoaded => m_Handle > 0 && SceneManager.s_Loaded.Contains(buildIndex);
        public bool isDirty => false;
        public int rootCount => GetRootGameObjects().Length;
        public bool IsValid() => m_Handle > 0 && SceneManager.NameOf(buildIndex) != null;
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return Runtime.AllGameObjects().Where(g => g.transform.parent == null && g.m_Scene.m_Handle == h && !g.m_DontDestroy).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode { get; set; }
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; }
    }

    public static class SceneManager
    {
        internal static readonly List<KeyValuePair<string, Action>> s_Table = new List<KeyValuePair<string, Action>>();
        internal static readonly HashSet<int> s_Loaded = new HashSet<int>();
        internal static Scene s_Active;
        internal static float s_LevelLoadTime;
        internal class Pending { public int index; public LoadSceneMode mode; public AsyncOperation op; }
        internal static Pending s_Pending;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static void Reset()
        {
            s_Loaded.Clear(); s_Active = default; s_LevelLoadTime = 0; s_Pending = null;
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null;
        }

        internal static string NameOf(int index) { lock (s_Table) return index >= 0 && index < s_Table.Count ? s_Table[index].Key : null; }
        internal static int IndexOf(string name)
        {
            if (name == null) return -1;
            string n = Path.GetFileNameWithoutExtension(name);
            lock (s_Table) return s_Table.FindIndex(kv => string.Equals(kv.Key, n, StringComparison.OrdinalIgnoreCase));
        }

        public static int sceneCount => s_Loaded.Count;
        public static int sceneCountInBuildSettings { get { lock (s_Table) return s_Table.Count; } }
        public static Scene GetActiveScene() => s_Active;
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            var old = s_Active; s_Active = scene;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }
        public static Scene GetSceneAt(int index) => new Scene(s_Loaded.OrderBy(i => i).ElementAt(index));
        public static Scene GetSceneByName(string name) { int i = IndexOf(name); return i >= 0 && s_Loaded.Contains(i) ? new Scene(i) : default; }
        public static Scene GetSceneByBuildIndex(int buildIndex) => s_Loaded.Contains(buildIndex) ? new Scene(buildIndex) : default;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Request(IndexOf(sceneName), sceneName, mode);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => Request(sceneBuildIndex, "#" + sceneBuildIndex, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Request(IndexOf(sceneName), sceneName, mode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => Request(sceneBuildIndex, "#" + sceneBuildIndex, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters p) => LoadSceneAsync(sceneName, p.loadSceneMode);
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.isLoaded) return null;
            foreach (var g in scene.GetRootGameObjects()) Runtime.DestroyNow(g);
            s_Loaded.Remove(scene.buildIndex);
            sceneUnloaded?.Invoke(scene);
            return new AsyncOperation { m_Done = true };
        }

        static AsyncOperation Request(int index, string label, LoadSceneMode mode)
        {
            if (NameOf(index) == null)
            {
                Debug.LogError("Scene '" + label + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation();
            // A new request replaces one still pending, so only the last is loaded and the earlier
            // operation never completes, unlike Unity, which loads each in turn.
            s_Pending = new Pending { index = index, mode = mode, op = op };
            return op;
        }

        /// <summary>Loads the requested scene (called by the player between frames).</summary>
        internal static void ProcessPending()
        {
            while (s_Pending != null)
            {
                var p = s_Pending; s_Pending = null;
                Load(p.index, p.mode);
                p.op.Complete();
            }
        }

        internal static void Load(int index, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var g in Runtime.AllGameObjects())
                    if (g.transform.parent == null && !g.m_DontDestroy && !g.m_Destroyed) Runtime.DestroyNow(g);
                foreach (var old in s_Loaded.ToList()) sceneUnloaded?.Invoke(new Scene(old));
                s_Loaded.Clear();
                Resources.ResetPlaceholders();
            }
            var scene = new Scene(index);
            s_Loaded.Add(index);
            var previous = s_Active;
            if (mode == LoadSceneMode.Single) s_Active = scene;
            s_LevelLoadTime = Time.time;
            Action build;
            lock (s_Table) build = s_Table[index].Value;
            var before = s_Active;
            s_Active = scene; // objects built now belong to the new scene
            Runtime.BeginDeferred();
            try { build?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { Runtime.EndDeferred(); }
            if (mode != LoadSceneMode.Single) s_Active = before;
            if (mode == LoadSceneMode.Single && previous != scene) activeSceneChanged?.Invoke(previous, scene);
            Runtime.SendToAll("OnLevelWasLoaded", index);
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
