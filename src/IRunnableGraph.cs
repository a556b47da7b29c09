/// <summary>
/// A graph that can be run, paused, resumed and stopped.
/// </summary>
public interface IRunnableGraph {
    /// <summary>
    /// Run state control for a graph.
    /// </summary>
    bool IsPaused { get; }

    bool IsRunning { get; }

    void Stop();

    bool Pause();

    bool Resume();

    bool CanRun { get; }

    /// <summary>
    /// The offset shifts where the x axis starts.
    /// </summary>
    bool Run(float xAxisOffset = 0.0f);

    bool XAxisIsTime { get; }
}
