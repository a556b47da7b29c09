using UnityEngine;

namespace TeldeTix.Input
{
    public delegate void KeyboardEventHandler(IKeyboardMonitor sender,
                                              KeyboardEventArgs keyboardEventArgs);

    /// <summary>
    /// GetKeyDown and GetKeyUp report a transition, while GetKey reports the current state. A key
    /// held down keeps GetKey true, but GetKeyDown is true only when the key changes from up to
    /// down.
    /// </summary>
    public interface IKeyboardMonitor
    {
        event KeyboardEventHandler KeyStateChanged;

        /// <summary>
        /// Tests whether the keyboard key identified by <paramref name="key"/>
        /// has transitioned from the <see cref="KeyState.Up"/> state to the
        /// <see cref="KeyState.Down"/> one.
        /// </summary>
        /// <param name="key">The key to test.</param>
        /// <returns><c>true</c>, if the key has transitioned to the <see cref="KeyState.Down"/> state, else <c>false</c>.</returns>
        bool GetKeyDown(KeyCode key);

        /// <summary>
        /// Tests whether the keyboard key identified by <paramref name="key"/>
        /// has transitioned from the <see cref="KeyState.Down"/> state to the
        /// <see cref="KeyState.Up"/> one.
        /// </summary>
        /// <param name="key">The key to test.</param>
        /// <returns><c>true</c>, if the key has transitioned to the <see cref="KeyState.Up"/> state, else <c>false</c>.</returns>
        bool GetKeyUp(KeyCode key);

        /// <summary>
        /// Tests whether the keyboard key identified by <paramref name="key"/>
        /// is in the <see cref="KeyState.Down"/> state.
        /// </summary>
        /// <param name="key">The key to test.</param>
        /// <returns><c>true</c>, if the key is in the <see cref="KeyState.Down"/> state, else <c>false</c>.</returns>
        bool GetKey(KeyCode key);
    }

    /// <summary>
    /// Up is 1 and Down is 2, and there is no zero member, so a default KeyState is neither up nor
    /// down.
    /// </summary>
    public enum KeyState
    {
        Up = 1,
        Down = 1 << 1,
    };
}
