/*
 * A contract for a screen area that hosts a graph. Callers give it a frame through Layout and read
 * back rectangles such as Frame, GraphRect and ControlPanelRect.
 */
using UnityEngine;

/// <summary>
/// A place on screen that hosts a graph.
/// </summary>
public interface IGraphSite {
    void ResetAll();

    bool GUIEnabled { get; set; }

    int GUIDepth { get; set; }

    Rect Frame { get; }

    Rect GraphRect { get; }

    bool Visible { get; set; }

    Vector2 FrameOrigin { get; set; }

    GameObject GameObject { get; }

    string LabelText { get; }

    void Layout(Rect frame);

    /// <summary>
    /// Read this together with HasToggleAutoRangeButton, which tells whether the auto-range button
    /// exists at all.
    /// </summary>
    Rect ToggleAutoRangeButtonFrame { get; }

    float ToggleAutorangeButtonPercentHeight { get; set; }

    bool HasToggleAutoRangeButton { get; }

    void ReserveSpaceForLabel(Vector2 size);

    bool DrawBorder { get; set; }

    bool ShowAxisLabelsY { get; set; }

    Rect ControlPanelRect { get; }
}
