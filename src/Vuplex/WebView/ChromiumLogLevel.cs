using UnityEngine;
using Vuplex.WebView;

namespace Vuplex.WebView {
    /// <summary>
    /// Specifies a minimum log level.
    /// </summary>
    public enum ChromiumLogLevel {
        /// <summary>
        /// Prefix: `VERBOSE:`
        /// </summary>
        Verbose,
        /// <summary>
        /// Prefix: `INFO:`
        /// </summary>
        Info,
        /// <summary>
        /// Prefix: `WARNING:`
        /// </summary>
        Warning,
        /// <summary>
        /// Prefix: `ERROR:`
        /// </summary>
        Error,
        /// <summary>
        /// Prefix: `FATAL:`
        /// </summary>
        Fatal,
        /// <summary>
        /// Disables logging of Chromium console messages.
        /// </summary>
        Disabled
    }
}
