/*
 * Wraps Unity's asynchronous bundle loading so callers can ask for assets before the bundle file
 * has finished loading. LoadFromFile starts an asynchronous file load and keeps only the resulting
 * creation request. LoadAssetAsync then returns one of two wrappers. If the bundle is ready, it
 * returns a thin wrapper around Unity's asset request. If the bundle is still loading, it returns
 * a deferred wrapper that starts the asset load itself once the bundle arrives. Both wrappers
 * share one abstract request type that is also a yield instruction, so coroutines can wait on
 * either. Unload clears the stored creation request, and if loading is still running it hooks a
 * handler that unloads the bundle when it arrives.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TeldeTix
{
    /// <summary>
    /// The only state is the creation request; once Unload sets it to null, every LoadAssetAsync
    /// overload returns null and further Unload calls do nothing.
    /// </summary>
    public sealed class AssetBundle
    {
        /// <summary>
        /// Asynchronous asset bundle load operation.
        /// </summary>
        public abstract class AssetBundleRequest : CustomYieldInstruction
        {
            /// <summary>
            /// Members mirror Unity's asset request so that each implementation can forward to it,
            /// or to the creation request while no asset request exists yet.
            /// </summary>
            public abstract Object asset { get; }
            public abstract Object[] allAssets { get; }
            public abstract bool allowSceneActivation { get; set; }
            public abstract bool isDone { get; }
            public abstract int priority { get; set; }
            public abstract float progress { get; }
            public abstract event Action<AssetBundleRequest> completed;
        }

        /// <summary>
        /// Asynchronous asset bundle load operation which uses a asset bundle creation request.
        /// </summary>
        private class AssetBundleCreateRequestImpl : AssetBundleRequest
        {
            /// <summary>
            /// Only stores the still-running creation request and the asset lookup arguments; no
            /// asset load can start here because the bundle object does not exist yet.
            /// </summary>
            public AssetBundleCreateRequestImpl(
                AssetBundleCreateRequest assetBundleCreateRequest,
                string assetName,
                Type assetType)
            {
                this.assetBundleCreateRequest = assetBundleCreateRequest;
                this.assetName = assetName;
                this.assetType = assetType;
            }

            /// <summary>
            /// Lazily starts the second stage. It does nothing if the asset load already started,
            /// or if the bundle is not available because it is still loading or failed to open.
            /// Once started, it copies allowSceneActivation and priority from the creation request,
            /// so values set before the bundle arrived carry over.
            /// </summary>
            private void GetAssetBundleRequest()
            {
                if (assetBundleRequest != null)
                    return;
                if (assetBundleCreateRequest.assetBundle == null)
                    return;
                if (assetType != null)
                    assetBundleRequest = assetBundleCreateRequest.assetBundle.LoadAssetAsync(assetName, assetType);
                else
                    assetBundleRequest = assetBundleCreateRequest.assetBundle.LoadAssetAsync(assetName);
                if (assetBundleRequest != null)
                {
                    assetBundleRequest.allowSceneActivation = assetBundleCreateRequest.allowSceneActivation;
                    assetBundleRequest.priority = assetBundleCreateRequest.priority;
                    // The completed add accessor can only hook the creation request while no asset
                    // request exists, so the asset request is hooked here, and only when someone
                    // is listening.
                    if (m_completed != null)
                        assetBundleRequest.completed += OnAssetBundleRequestCompleted;
                }
            }

            public override Object asset
            {
                get
                {
                    // Reading the asset can itself start the asset load if the bundle has arrived;
                    // the result is null while the bundle is loading, if it failed, or until the
                    // asset load finishes.
                    GetAssetBundleRequest();
                    if (assetBundleRequest == null)
                        return null;
                    return assetBundleRequest.asset;
                }
            }
            public override Object[] allAssets
            {
                get
                {
                    GetAssetBundleRequest();
                    if (assetBundleRequest == null)
                        return null;
                    return assetBundleRequest.allAssets;
                }
            }
            /// <summary>
            /// Like priority below, this routes to whichever request is current: the creation
            /// request before the asset load starts, the asset request afterwards.
            /// </summary>
            public override bool allowSceneActivation
            {
                get
                {
                    if (assetBundleRequest != null)
                        return assetBundleRequest.allowSceneActivation;
                    return assetBundleCreateRequest.allowSceneActivation;
                }
                set
                {
                    if (assetBundleRequest != null)
                        assetBundleRequest.allowSceneActivation = value;
                    else
                        assetBundleCreateRequest.allowSceneActivation = value;
                }
            }
            /// <summary>
            /// Done means both stages are done. If the bundle finished but could not be opened, no
            /// asset request can be made, so this reports done with a null asset instead of waiting
            /// forever.
            /// </summary>
            public override bool isDone
            {
                get
                {
                    if (assetBundleRequest != null)
                        return assetBundleRequest.isDone;
                    if (!assetBundleCreateRequest.isDone)
                        return false;
                    // Polling isDone is one of the paths that starts the asset load, so a
                    // coroutine waiting on keepWaiting drives the second stage even with no
                    // completed subscriber.
                    GetAssetBundleRequest();
                    if (assetBundleRequest == null)
                        return true;
                    return assetBundleRequest.isDone;
                }
            }
            public override int priority
            {
                get
                {
                    if (assetBundleRequest != null)
                        return assetBundleRequest.priority;
                    return assetBundleCreateRequest.priority;
                }
                set
                {
                    if (assetBundleRequest != null)
                        assetBundleRequest.priority = value;
                    else
                        assetBundleCreateRequest.priority = value;
                }
            }
            /// <summary>
            /// Maps both stages onto one 0 to 1 range: bundle loading covers 0 to 0.6 and asset
            /// loading covers 0.6 to 1. For example, a bundle at 0.5 gives 0.3, and an asset at 0.5
            /// gives 0.6 + 0.2 = 0.8.
            /// </summary>
            public override float progress
            {
                get
                {
                    if (assetBundleRequest != null)
                        return 0.6f + assetBundleRequest.progress * 0.4f;
                    return assetBundleCreateRequest.progress * 0.6f;
                }
            }

            /// <summary>
            /// Raises completed at once only when there is no second stage to wait for (the bundle
            /// failed) or the asset request already finished. Otherwise the asset request's own
            /// completion, hooked in GetAssetBundleRequest, raises it later.
            /// </summary>
            private void OnAssetBundleCreateRequestCompleted(AsyncOperation sender)
            {
                GetAssetBundleRequest();
                if (assetBundleRequest == null || assetBundleRequest.isDone)
                    if (m_completed != null)
                        m_completed(this);
            }
            private void OnAssetBundleRequestCompleted(AsyncOperation sender)
            {
                if (m_completed != null)
                    m_completed(this);
            }
            private readonly AssetBundleCreateRequest assetBundleCreateRequest;
            /// <summary>
            /// Stays null until the bundle is available and GetAssetBundleRequest has started the
            /// asset load.
            /// </summary>
            private global::UnityEngine.AssetBundleRequest assetBundleRequest;
            private readonly string assetName;
            private readonly Type assetType;

            /// <summary>
            /// Backing delegate; its changes between null and non-null in the accessors decide when
            /// the underlying Unity events are hooked and unhooked.
            /// </summary>
            private event Action<AssetBundleRequest> m_completed;
            /// <summary>
            /// The first subscriber hooks the underlying requests once, so any number of
            /// subscribers share a single Unity callback.
            /// </summary>
            public override event Action<AssetBundleRequest> completed
            {
                add
                {
                    if (m_completed == null)
                    {
                        if (assetBundleRequest != null)
                            assetBundleRequest.completed += OnAssetBundleRequestCompleted;
                        assetBundleCreateRequest.completed += OnAssetBundleCreateRequestCompleted;
                    }
                    m_completed += value;
                    // If the bundle already finished, the asset load is started now; because
                    // m_completed is already non-null, the new asset request gets its completion
                    // hook.
                    if (assetBundleCreateRequest.isDone)
                        GetAssetBundleRequest();
                }
                // Underlying events are unhooked only when the last subscriber leaves, which
                // mirrors the first-subscriber logic in add.
                remove
                {
                    m_completed -= value;
                    if (m_completed == null)
                    {
                        if (assetBundleRequest != null)
                            assetBundleRequest.completed -= OnAssetBundleRequestCompleted;
                        assetBundleCreateRequest.completed -= OnAssetBundleCreateRequestCompleted;
                    }
                }
            }

            /// <summary>
            /// Lets coroutines yield on this object; evaluating isDone each frame also starts the
            /// asset load once the bundle is ready.
            /// </summary>
            public override bool keepWaiting => !isDone;
        }

        /// <summary>
        /// Asynchronous asset bundle load operation which directly uses a asset bundle request.
        /// </summary>
        private class AssetBundleRequestImpl : AssetBundleRequest
        {
            /// <summary>
            /// Used only when the bundle had already loaded, so every member forwards straight to
            /// Unity's request.
            /// </summary>
            public AssetBundleRequestImpl(global::UnityEngine.AssetBundleRequest assetBundleRequest)
            {
                this.assetBundleRequest = assetBundleRequest;
            }

            public override Object asset => assetBundleRequest.asset;
            public override Object[] allAssets => assetBundleRequest.allAssets;
            public override bool allowSceneActivation
            {
                get => assetBundleRequest.allowSceneActivation;
                set => assetBundleRequest.allowSceneActivation = value;
            }
            public override bool isDone => assetBundleRequest.isDone;
            public override int priority
            {
                get => assetBundleRequest.priority;
                set => assetBundleRequest.priority = value;
            }
            public override float progress => assetBundleRequest.progress;

            private void OnCompleted(AsyncOperation sender)
            {
                if (m_completed != null)
                    m_completed(this);
            }
            private readonly global::UnityEngine.AssetBundleRequest assetBundleRequest;

            private event Action<AssetBundleRequest> m_completed;
            /// <summary>
            /// Same first-subscriber and last-subscriber hooking as the deferred wrapper, but with
            /// a single underlying request.
            /// </summary>
            public override event Action<AssetBundleRequest> completed
            {
                add
                {
                    if (m_completed == null)
                        assetBundleRequest.completed += OnCompleted;
                    m_completed += value;
                }
                remove
                {
                    m_completed -= value;
                    if (m_completed == null)
                        assetBundleRequest.completed -= OnCompleted;
                }
            }

            public override bool keepWaiting => !assetBundleRequest.isDone;
        }

        /// <summary>
        /// Private: instances come only from LoadFromFile, which passes a non-null creation
        /// request.
        /// </summary>
        private AssetBundle(AssetBundleCreateRequest assetBundleCreateRequest)
        {
            this.assetBundleCreateRequest = assetBundleCreateRequest;
        }

        /// <summary>
        /// Loads asset bundle contents from a file on disk.  This will not create a GameObject in the scene.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            // Starts the file load immediately and asynchronously; nothing here waits for the
            // file.
            AssetBundleCreateRequest assetBundleCreateRequest = global::UnityEngine.AssetBundle.LoadFromFileAsync(path);
            // A null request from Unity yields a null result rather than a wrapper that could
            // never complete.
            if (assetBundleCreateRequest == null)
            {
                return null;
            }
            return new AssetBundle(assetBundleCreateRequest);
        }

        /// <summary>
        /// Asynchronously loads an asset from the bundle.
        /// </summary>
        /// <returns>AssetBundleRequest for the currently running asynchronous load operation.  Use AssetBundleRequest to get the resulting asset.</returns>
        public AssetBundleRequest LoadAssetAsync(string name)
        {
            // While the bundle is still loading, this returns a deferred wrapper with a null type,
            // which later falls back to the untyped load. Once loaded, it returns a direct
            // wrapper, or null if the bundle failed to open or Unity returned no request.
            if (assetBundleCreateRequest == null)
                return null;
            if (!assetBundleCreateRequest.isDone)
                return new AssetBundleCreateRequestImpl(assetBundleCreateRequest, name, null);
            if (assetBundleCreateRequest.assetBundle == null)
                return null;
            global::UnityEngine.AssetBundleRequest assetBundleRequest = assetBundleCreateRequest.assetBundle.LoadAssetAsync(name);
            if (assetBundleRequest == null)
                return null;
            return new AssetBundleRequestImpl(assetBundleRequest);
        }

        /// <summary>
        /// Asynchronously loads an asset from the bundle.
        /// </summary>
        /// <param name="name">Name of the asset to be loaded.</param>
        /// <param name="type">Type of the asset.</param>
        /// <returns>AssetBundleRequest for the currently running asynchronous load operation.  Use AssetBundleRequest to get the resulting asset.</returns>
        public AssetBundleRequest LoadAssetAsync(string name, Type type)
        {
            // Same branching as the untyped overload; the type is passed through to whichever load
            // runs.
            if (assetBundleCreateRequest == null)
                return null;
            if (!assetBundleCreateRequest.isDone)
                return new AssetBundleCreateRequestImpl(assetBundleCreateRequest, name, type);
            if (assetBundleCreateRequest.assetBundle == null)
                return null;
            global::UnityEngine.AssetBundleRequest assetBundleRequest = assetBundleCreateRequest.assetBundle.LoadAssetAsync(name, type);
            if (assetBundleRequest == null)
                return null;
            return new AssetBundleRequestImpl(assetBundleRequest);
        }

        /// <summary>
        /// Asynchronously loads an asset from the bundle.
        /// </summary>
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : global::UnityEngine.Object
        {
            // Forwards to the typed overload with typeof(T), so both paths filter by that type.
            return LoadAssetAsync(name, typeof(T));
        }

        /// <summary>
        /// Unloads all assets in the bundle.
        /// If the asynchronous loading has not completed, the bundle is unloaded once it completes.
        /// </summary>
        public void Unload()
        {
            if (assetBundleCreateRequest == null)
                return;
            if (!assetBundleCreateRequest.isDone)
            {
                // The handler is hooked before the field is cleared. Because the field stays null
                // from here on, the handler's sender check never matches, and the bundle is
                // unloaded as soon as it arrives.
                assetBundleCreateRequest.completed += OnAssetBundleCreateRequestCompleted;
                assetBundleCreateRequest = null;
                return;
            }
            // Unload(true) also destroys assets already loaded from the bundle; a bundle that
            // failed to open has nothing to unload.
            if (assetBundleCreateRequest.assetBundle != null)
                assetBundleCreateRequest.assetBundle.Unload(true);
            assetBundleCreateRequest = null;
        }

        /// <summary>
        /// Hooked only by Unload while loading is still running; the comparison leaves loaded any
        /// bundle whose request this instance still holds.
        /// </summary>
        private void OnAssetBundleCreateRequestCompleted(AsyncOperation sender)
        {
            AssetBundleCreateRequest assetBundleCreateRequest = sender as AssetBundleCreateRequest;
            if (assetBundleCreateRequest != this.assetBundleCreateRequest)
            {
                Debug.Log("Performing asset bundle asynchronous unload operation.");
                if (assetBundleCreateRequest.assetBundle != null)
                    assetBundleCreateRequest.assetBundle.Unload(true);
            }
        }

        private AssetBundleCreateRequest assetBundleCreateRequest;
    }
}
