using UnityEngine;
using Vuplex.WebView;

namespace Vuplex.WebView {
    /// <summary>
    /// Types of UI element relevant for software keyboards on mobile platforms.
    /// </summary>
    public enum FocusedInputFieldType {

        /// <summary>
        /// A `<textarea>` element or an `<input>` element with a `type` that
        /// accepts text input, such as `"text"` or `"search"`.
        /// </summary>
        Text,

        /// <summary>
        /// Indicates that either no HTML text input element is focused or
        /// that an input unrelated to text entry, such as a checkbox or button,
        /// is focused.
        /// </summary>
        None,

        /// <summary>
        /// An `<iframe>` is focused. It may contain an text input
        /// field, in which case the software keyboard should be shown.
        /// It's up to the developer to call ShowSoftwareKeyboard() in
        /// response to this, since the software keyboard may be intended
        /// to be shown for an unrelated interaction in the `<iframe>`,
        /// such as a user clicking on an unrelated checkbox.
        /// </summary>
        IFrame
    }
}
