/*
 * Loads assets from one asset bundle found relative to a working directory reported by SVClient,
 * and falls back to Unity's built-in Resources when the bundle lacks an asset. Start waits frame
 * by frame for the client to connect and report the directory, then builds the bundle path and
 * loads it asynchronously. Until that finishes, Load logs an error and returns null. Destroying
 * the singleton unloads the bundle together with its assets.
 */
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace TeldeTix
{
    public sealed class Resources : Singleton<Resources>
    {
        private string assetBundlesDirectory = "";
        private global::UnityEngine.AssetBundle assetBundle;

        IEnumerator Start()
        {
            while (SVClient.instance == null || !SVClient.instance.IsConnected())
                yield return null;

            RequestResult<string> requestResult;
            // Issues a fresh directory request every frame until one reports complete; the
            // implicit conversion below then yields the string.
            while (!(requestResult = SVClient.instance.SVGetWorkingDirectory()).IsComplete)
                yield return null;

            string path = requestResult;

            // Strips one trailing separator so that GetDirectoryName returns the parent of the
            // working directory rather than the directory itself. For example, /a/b/ becomes /a/b,
            // whose parent is /a.
            char last = path[path.Length - 1];
            if (last == Path.DirectorySeparatorChar || last == Path.AltDirectorySeparatorChar)
                path = path.Substring(0, path.Length - 1);

            path = Path.GetDirectoryName(path);
            path = Path.Combine(path, "LimbusStandalone");
            path = Path.Combine(path, "Asset Bundles");
            // Kept with a trailing separator so callers can append file names directly; it is set
            // before the bundle loads, even if loading later fails.
            assetBundlesDirectory = path + Path.DirectorySeparatorChar;
            path = Path.Combine(path, "Resources");
            string assetBundlePath = Path.Combine(path, "default");

            AssetBundleCreateRequest bundleLoadRequest = global::UnityEngine.AssetBundle.LoadFromFileAsync(assetBundlePath);
            yield return bundleLoadRequest;

            assetBundle = bundleLoadRequest.assetBundle;
            if (assetBundle == null)
                Debug.LogError("Failed to load bundle " + assetBundlePath);
        }

        protected override void OnPreDestroy()
        {
            if (assetBundle != null)
            {
                assetBundle.Unload(true);
                assetBundle = null;
            }
        }

        public static T Load<T>(string path) where T : global::UnityEngine.Object
        {
            // Callers get null with a logged error both before the singleton exists and while
            // Start is still waiting for the bundle.
            if (!IsAlive)
            {
                Debug.LogError("Resources instance not initialized");
                return default(T);
            }
            global::UnityEngine.AssetBundle assetBundle = Instance.assetBundle;
            if (assetBundle == null)
            {
                Debug.LogError("Resources asset bundle not loaded");
                return default(T);
            }
            T result = assetBundle.LoadAsset<T>(path);
            // An asset missing from the bundle is looked up by the same path in Unity's Resources.
            if (result == null)
                result = global::UnityEngine.Resources.Load<T>(path);
            return result;
        }

        /// <summary>
        /// Loaded becomes true only after Start has finished loading the bundle successfully.
        /// </summary>
        public static bool Loaded => IsAlive && Instance.assetBundle != null;
        public static string AssetBundlesDirectory => IsAlive ? Instance.assetBundlesDirectory : "";
        public static bool Enabled
        {
            get => IsAlive ? Instance.enabled : false;
            set
            {
                if (IsAlive || value)
                    Instance.enabled = value;
            }
        }
    }
}
