using UnityEngine;

namespace Vuplex.WebView {
    /// <summary>
    /// Drag modes that can be applied by calling HandleGestureDrag().
    /// </summary>
    public enum DragMode {
        /// <summary>
        /// Applies the 'drag to scroll' behavior, like DraggablePanel.
        /// </summary>
        DragToScroll,

        /// <summary>
        /// Drags things within the html page.
        /// </summary>
        DragWithinPage,

        /// <summary>
        /// Disables drag gestures.
        /// </summary>
        Disabled
    }
}
