/// <summary>
/// T must be a reference type so that Clip can return null while an entry is not loaded.
/// </summary>
public abstract class Playlist<T> where T : class {
    /// Notification signature for clients registering to be notified of any selection changes
    public delegate void PlaylistSelectionChangeHandler(Playlist<T> sender);
    public abstract class Entry {
        /// <summary>
        /// Gets a value indicating whether this <see cref="T:Playlist`1.Entry"/> is ready.
        /// </summary>
        /// <value><c>true</c> if ready; otherwise, <c>false</c>.</value>
        public abstract bool Ready { get; }

        /// <summary>
        /// Gets the clip.
        /// </summary>
        /// <value>The clip.</value>
        public abstract T Clip { get; }
    }

    /// <summary>
    /// Gets the current entry.
    /// </summary>
    /// <value>The current entry.</value>
    public abstract Entry CurrentEntry { get; }

    /// Event to notify anyone interested of any changes to selection
    public event PlaylistSelectionChangeHandler SelectionChangeHandler;

    /// Notify all registered clients of any selection changes
    protected void NotifyOfSelectionChange() {
        // An event with no subscribers is null. Handlers run synchronously in subscription order,
        // and an exception from one stops the rest from running.
        if (SelectionChangeHandler != null) {
            // Notify all registed clients of any changes in selection
            SelectionChangeHandler(this);
        }
    }
}
