using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Encapsulates a detailed single session view with graphs, summaries, etc.
/// </summary>
public interface DetailedSingleSessionView {
    /// <summary>
    /// The session this view represents.
    /// </summary>
    SVSession                          Session                   { get; set; }

    /// <summary>
    /// The style to use for the graph background, optional.
    /// </summary>
    GUIStyle                           GraphBGStyle              { get; set; }

    /// <summary>
    /// The style to use for the title of the graph, probably required.
    /// </summary>
    TeldeTix.UnityEngine.GUIStyle GraphTitleStyle           { get; set; }

    /// <summary>
    /// The style to use for the legend of the graph.
    /// </summary>
    TeldeTix.UnityEngine.GUIStyle GraphLegendStyle          { get; set; }

    /// <summary>
    /// The font size for the title of the graph. Default: 16.
    /// </summary>
    int                                GraphTitleFontSize        { get; set; }

    /// <summary>
    /// The color scheme to use for drawing graphs. If <c>null</c>, the color scheme is determined by the type of the session graphed.
    /// </summary>
    GraphColorSchemes.SchemeType?      FixedColorScheme          { get; set; }


    /// <summary>
    /// Graph margin and placement settings used during layout.
    /// </summary>
    float                              GraphMarginsYPercent      { get; set; }
    float                              GraphRectXPercent         { get; set; }
    float                              GraphMarginRight          { get; set; }
    int                                GraphMarginsYMillis       { get; set; }


    /// <summary>
    /// Indicates if this object requires a <see cref="Layout"/> call before drawing. 
    /// </summary>
    /// <remarks>
    /// Some changes to the content of this object require a Layout call before calling OnGUI(). This
    /// property determines if such a call is necessary before drawing.
    /// </remarks>
    bool                               NeedLayout                { get; }

    /// <summary>
    /// Initializes the view and updates all appropriate graphs.
    /// </summary>
    /// <param name="stats">A set of x statistics for the view.</param>
    /// <param name="segments">All time-stamped segments for the view.</param>
    /// <param name="measurementTypes">Right now, at least one measurement is really required,
    /// otherwise no graph will be drawn. Normally just pass
    /// <see cref="PlotGraph.MeasurementsType.RRI"/> plus + maybe whatever else you
    /// are interested in visualizing.</param>
    /// <param name="users">It is likely you want to pass
    /// <see cref="PlotGraph.UserNumber.User1"/> here.</param>
    void Init(SessionStats stats, SessionSegments segments, PlotGraph.MeasurementsType[] measurementTypes,
        params PlotGraph.UserNumber[] users);

    /// <summary>
    /// Cleanup any left-over resources (such as render textures).
    /// You can't use this object after calling this method.
    /// </summary>
    void Cleanup();

    /// <summary>
    /// Perform layout operations, such as laying out internal controls.
    /// </summary>
    /// <param name="windowSize">The client window size. Width and height values in pixels.</param>
    /// <param name="expandScrollableContent">Whether scrollable content should be expanded or made to fit inside the client area. Since scroll views are not supported here, this parameter is ignored.</param>
    /// <param name="dpi">For print output, the DPI used in print output, or <see langword="null"/>.</param>
    Vector2 Layout(Vector2 windowSize, bool expandScrollableContent, bool printJobInProgress, int? dpi = null);

    /// <summary>
    /// Draw this view.
    /// </summary>
    /// <param name="offset">Normally (0,0).</param>
    /// <param name="markTime">Episode marker indicator time.</param>
    /// <param name="isMouseOverView">True if the mouse is over this view.</param>
    /// <param name="acceptUserInput">True to allow user to interact with the view.</param>
    void PassOnGUI(Vector2 offset, float? markTime, bool isMouseOverView, bool acceptUserInput);

    /// <summary>
    /// Gets the set of view parts currently displayed.
    /// </summary>
    /// <param name="parts">Collection to fill in with <see cref="MMPageBase.Part"/> objects.</param>
    /// <returns>Total number of parts available.</returns>
    int GetAllParts(ICollection<MMPageBase.Part> parts);

    /// <summary>
    /// Gets whether a particular part is entirely visible (not cut off) in a rectangle.
    /// </summary>
    /// <param name="part">The part to check. It should originally come from a previous <see cref="GetAllParts"/> call.</param>
    /// <param name="rect">The rectangle to check for visibility of the part.</param>
    /// <returns>Whether the part is entirely visible in the rectangle.</returns>
    bool IsPartEntirelyVisibleInRect(object part, Rect rect);

    /// <summary>
    /// Gets the set of parts currently displayed.
    /// </summary>
    /// <param name="parts">Collection to fill in with <see cref="MMPageBase.Part"/> objects.</param>
    /// <returns>Total number of parts available.</returns>
    int GetShownParts(ICollection<object> parts);

    /// <summary>
    /// Sets the set of parts to display.
    /// </summary>
    /// <param name="parts">The set of parts to display. This should be a subset of the last <see cref="GetAllParts"/> call.</param>
    void SetShownParts(IEnumerable<object> parts);

    /// <summary>
    /// Gets the ideal visible content size.
    /// </summary>
    /// <remarks>
    /// This value describes the aspect ratio of this view's content. If both dimensions are ignored, no aspect ratio can be obtained.
    /// </remarks>
    Vector2 IntrinsicContentSize { get; }

    /// <summary>
    /// Provides a way to look up font asset bundles based on logical font descriptions.
    /// </summary>
    FontProvider FontProvider { set; }


    /// <summary>
    /// Whether to show the session in "edit mode", allowing for example
    /// to edit or remove markers. This is normally the case when
    /// the session is the current session or a local session.
    /// </summary>
    /// <remarks>
    /// <para>Setting this property will have no effect after a
    /// call to <see cref="SaveSessionChanges(string)"/> or
    /// <see cref="SkipLocalSessionChanges"/>.</para>
    /// </remarks>
    bool IsEditMode { get; set; }


    /// <summary>
    /// Saves changes to the session under the given file name. If the session
    /// <see cref="IsEditMode"/>, this needs to be called to persist changes
    /// made to the session, for example after adding new markers. If the session
    /// is not in edit mode, this method does nothing.
    /// </summary>
    /// <param name="sessionFileName">The session file under which to persist the session.</param>
    /// <param name="minSessionDuration">Minimum duration of a valid session. If this
    /// is a real session (not a local one) shorter than this, no local session file
    /// will be created. In such a case, if the existing local session file for this
    /// session exists, it will be deleted in order for the changes in this session
    /// to not mix with previously made changes.</param>
    /// <returns> <see langword="true"/> if a local file has been made with the session,
    /// or <see langword="false"/> if no changes were saved and no local file was made.</returns>
    /// <remarks>
    /// <para>Do not call this method if you plan to keep using the session afterwards.
    /// Instead, clone the session and save the clone instead.</para>
    /// </remarks>
    bool SaveSessionChanges(string sessionFileName, float minSessionDuration);


    /// <summary>
    /// Reloads the session for the given <c>sessionFileName</c> and discards
    /// the changes made in this session. Call this when this session is the current session
    /// and must be restored to the original values, without to save it in a new session
    /// file to replace the current. If <c>IsEditMode</c> is true, this method resets
    /// the edit mode back to false.
    /// </summary>
    void RestoreOriginalSession(string sessionFileName);

    /// <summary>
    /// Deletes local session file for this session, and switches to original non-edit mode
    /// for this session's presentation. You would typically call this where the user wants
    /// Cancel any changes to the current, local session, or to a not-yet saved remote session.
    /// In fill case, no local session file will have been written in this method.
    /// Also, if <c>IsEditMode</c> is true, this method resets the edit mode back to false.
    /// </summary>
    void SkipLocalSessionChanges();

    /// <summary>
    /// Adds a marker with the given text. The marker's timestamp becomes the current cursor
    /// position, or if the cursor is not on the plot, the end of the session.
    /// </summary>
    void AddMarker(string markerText);

    /// <summary>
    /// Gets the preferred orientation of this session.
    /// </summary>
    /// <remarks>
    /// For example, when printing, the print object will be asked for the orientation.
    /// </remarks>
    MMPageBase.Orientation PreferredOrientation { get; }
}


/// <summary>
/// Interface for detailed session views with line graphs...
/// </summary>
public interface IDetailedSingleSessionViewLineGraphs {
    /// <summary>
    /// Sets which markers are hidden.
    /// </summary>
    /// <param name="hiddenMarkerTypes">The marker types to hide.</param>
    void HideMarkers(PlotGraph.MarkerType hiddenMarkerTypes);

    /// <summary>
    /// Gets/sets which marker types are shown/visible on the plots.
    /// </summary>
    PlotGraph.MarkerType ShownMarkerTypes { set; }

    /// <summary>
    /// Gets/sets whether to show the text on markers
    /// that have text associated with them.
    /// </summary>
    bool ShowMarkerText { set; }

    /// <summary>
    /// Gets/sets where individual markers are placed
    /// compared to the plot.
    /// </summary>
    PlotGraph.MarkerPlacement MarkerPlacement { set; }
}
