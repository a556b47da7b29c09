/*
 * Contracts for display control signals and display pausing. A receiver raises events when a named
 * signal arrives or is cleared and can return a signal by name. A display manager hands out pause
 * handles per display.
 */
namespace TeldeTix {
    public delegate void DisplayControlSignalClearedDelegate(string signalName);

    public delegate void DisplayControlSignalReceivedDelegate(DynamicProperty signal);

    public interface IDisplayControlSignalsReceiver {
        event DisplayControlSignalReceivedDelegate DisplayControlSignalReceived;

        event DisplayControlSignalClearedDelegate DisplayControlSignalCleared;

        DynamicProperty GetDisplayControlSignal(string signalName);
    }

    public interface IServerDisplayManager {
        /// <summary>
        /// The returned handle represents the pause. Calling Release on it is how the holder ends
        /// the pause.
        /// </summary>
        IServerDisplayPause AcquireDisplayPause(string displayName);
    }

    public interface IServerDisplayPause {
        void Release();
    }
}
