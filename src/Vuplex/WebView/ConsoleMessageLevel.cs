using System;
using Vuplex.WebView;

namespace Vuplex.WebView {

    /// <summary>
    /// Console message levels, which indicate the severity level of a message logged to
    /// the console.
    /// </summary>
    public enum ConsoleMessageLevel {
        /// <summary>
        /// Members are alphabetical, not ordered by severity: Debug is 0, Error 1, Log 2 and
        /// Warning 3.
        /// </summary>
        Debug,
        Error,
        Log,
        Warning
    }
}
