using System;

/// <summary>
/// An axis of a plot graph that can be shown outside of the graph itself.
/// </summary>
public interface IPlotGraphExternalAxis {
    /// <summary>
    /// The currently visible range of the axis, for drawing it outside the graph.
    /// </summary>
    float VisibleMin { get; }

    float VisibleMax { get; }

    Calc.GraphAxis GridData { get; }

    /// <summary>
    /// Raised when the visible range moves, so external axes can redraw.
    /// </summary>
    event Action<IPlotGraphExternalAxis> VisibleTimeRangeChanged;

    event Action<IPlotGraphExternalAxis> StartedScrolling;

    event Action<IPlotGraphExternalAxis> StoppedScrolling;

    bool ScrollingInProgress { get; }
}
