using AssetBundle = TeldeTix.AssetBundle;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Manages a generic list of items that can be played back in a sequence of choice, for example, list of videos, list
/// of tips that are played back, etc. The playback order can be sequential, shuffled randomly, shuffle order, etc.
/// </summary>
/// <typeparam name="T">Type</typeparam>
public abstract class AdvancedPlaylist<T> : Playlist<T> where T : UnityEngine.Object {
    /// <summary>
    /// Base class for all Entry classes.
    /// </summary>
    public class Entry : Playlist<T>.Entry {
        /// <summary>
        /// Null means no load has been started, and Ready stays false until MakeCurrent issues a
        /// request.
        /// </summary>
        private AssetBundle.AssetBundleRequest assetBundleRequest;
        /// The actual content as defined in derived classes
        private T clip;

        /// <summary>
        /// Creates an entry without an asset name.
        /// </summary>
        public Entry() {
        }

        /// <summary>
        /// Gets the asset name.
        /// </summary>
        /// <value>The name of the asset.</value>
        public string AssetName { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:AdvancedPlaylist`1.Entry"/> class.
        /// </summary>
        /// <param name="assetName">Asset name.</param>
        public Entry(string assetName) {
            // AssetName may be null when the parameterless constructor is used, unless a derived
            // class sets it.
            AssetName = assetName;
        }

        /// <summary>
        /// Makes the current entry. Loads the asset from asset bundle.
        /// </summary>
        /// <param name="assetBundle">Asset bundle from the asset bundle manager.</param>
        public virtual void MakeCurrent(AssetBundle assetBundle) {
            // A request is issued at most once per entry until Reset is called, so repeated
            // MakeCurrent calls do not start duplicate loads. A null bundle leaves the entry not
            // ready.
            if (assetBundle != null && assetBundleRequest == null) {
                assetBundleRequest = assetBundle.LoadAssetAsync<T>(AssetName);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="T:AdvancedPlaylist`1.Entry"/> is ready.
        /// Checks to see if asset bundle request is valid to make sure that we do not encounter
        /// false-positive isDone returns which can happen when accessing asset we previously asked to load
        /// through asset bundle manager.
        /// </summary>
        /// <value><c>true</c> if ready; otherwise, <c>false</c>.</value>
        public override bool Ready => assetBundleRequest != null && assetBundleRequest.isDone;

        /// <summary>
        /// Gets the clip.
        /// </summary>
        /// <value>The clip.</value>
        public override T Clip {
            get {
                // The loaded object is cached on the first successful read. While the clip is
                // still null, each get checks the request again.
                if (clip == null && Ready) {
                    Object asset = assetBundleRequest.asset;
                    if (asset != null) {
                        // If the asset is not a T, this yields null, so Clip stays null even
                        // though Ready is true.
                        clip = asset as T;
                    }
                }

                return clip;
            }
        }

        /// <summary>
        /// Resets assetBundle request and clip to null.
        /// </summary>
        protected void Reset() {
            // Clearing both fields makes the next MakeCurrent start a fresh load instead of
            // reusing the old request or clip.
            assetBundleRequest = null;
            clip = null;
        }
    }
}
