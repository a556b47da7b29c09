using System;
using UnityEngine;

/// <summary> 
/// Utilities for DialogWindow.
/// </summary>
public static class DialogWindowUtils
{
    #region DialogWindow utilities
    public struct ButtonParameters
    {
        public string Text;
        public Action Click;
    }

    /// <summary>
    /// Builds the text and click handler for one button. buttonClick must be non-null for
    /// ShowAgainButtons because it is called without a check there. For OK and MainMenu it may be
    /// null.
    /// </summary>
    public static ButtonParameters GetButtonParameters(int buttonIndex, DialogWindow.Type dialogType, PrintingOptionsDialogTemplate impl, Action<DialogWindow.ButtonType> buttonClick, Action cleanupAction = null)
    {
        var button = new ButtonParameters() { Text = "" };
        switch (dialogType)
        {
            case DialogWindow.Type.ShowAgainButtons:
                switch (buttonIndex)
                {
                    case 0:
                        button.Text = "Don't Show Next Time";
                        button.Click = () =>
                        {
                            // Cleanup runs before Hide and before the caller's callback. When
                            // MessageBox passes its own Hide, the modal placeholder is already
                            // closed by the time the callback runs.
                            if (cleanupAction != null)
                            {
                                cleanupAction();
                            }
                            impl.Hide();
                            buttonClick(DialogWindow.ButtonType.DontShowAgain);
                        };
                        break;
                    case 1:
                        button.Text = "Show Next Time";
                        button.Click = () =>
                        {
                            if (cleanupAction != null)
                            {
                                cleanupAction();
                            }
                            // "Show Next Time" reports ButtonType.OK, so callers treat it the same
                            // as a plain OK.
                            impl.Hide();
                            buttonClick(DialogWindow.ButtonType.OK);
                        };
                        break;
                    default:
                        break;
                }
                break;
            case DialogWindow.Type.OK:
            case DialogWindow.Type.MainMenu:
                // Captured by the click closure, so each dialog reports the button type chosen for
                // its own dialog type.
                var otherButtonType = DialogWindow.ButtonType.OK;  //support for seting different buttons
                if (dialogType == DialogWindow.Type.MainMenu)
                {
                    otherButtonType = DialogWindow.ButtonType.MainMenu;
                    button.Text = "Main Menu";
                }
                else
                {
                    button.Text = " OK ";
                }
                // Wraps only when there is something extra to call. Otherwise the fallback below
                // gives a plain Hide.
                if ((cleanupAction != null) || (buttonClick != null))
                {
                    button.Click = () => //support for seting different buttons
                    {
                        if (cleanupAction != null)
                        {
                            cleanupAction();
                        }
                        impl.Hide();
                        if (buttonClick != null)
                        {
                            buttonClick(otherButtonType); 
                        }
                    };
                }
                break;
            default:
                break;
        }
        // Every button must have a click handler. Any case left without one, including an unknown
        // index, a ShowAgainButtons index other than 0 or 1, or an OK or MainMenu dialog with no
        // callbacks, only hides the dialog.
        if (button.Click == null)
        {
            button.Click = impl.Hide; //NOSONAR Do not change
        }
        return button;
    }

    /// <summary>
    /// Creates and configures a dialog but does not show it. The caller calls Show.
    /// </summary>
    public static PrintingOptionsDialogTemplate CreateDialogWindow(string title, string message, DialogWindow.Type dialogType, Action<DialogWindow.ButtonType> buttonClick, float minScreenWidthPercent, float contentAspectRatio, Action cleanupAction = null)
    {
        // Width is clamped to 0..1 and a negative ratio becomes 0, so a 0 in either falls through
        // to the defaults set below.
        minScreenWidthPercent = Mathf.Clamp01(minScreenWidthPercent);
        if (contentAspectRatio < 0.0f)
        {
            contentAspectRatio = 0f;
        }

        PrintingOptionsDialogTemplate impl = new PrintingOptionsDialogTemplate();
        impl.Title = title;
        impl.Message = message;
        impl.MessageFontSize = 16;
        impl.ButtonFontMaxSize = dialogType != DialogWindow.Type.ShowAgainButtons ? 16 : 14; //NOSONAR Do not change
        // A ratio of 0 means use the default, 0x140/0x200 = 320/512 = 0.625.
        impl.ContentAspectRatio = contentAspectRatio != 0.0f ? contentAspectRatio : 0x140/(float)0x200; 
        // A width of 0 (including any input clamped to 0) falls back to 0.42 of the screen width.
        impl.ContentMinScreenWidthPercent = minScreenWidthPercent != 0.0f ? minScreenWidthPercent : 0.42f; //NOSONAR Do not change
        impl.TitleFontSize = 14; //NOSONAR Do not change
        // NoButtons dialogs get no buttons or spacers, so the only way to close them is from code.
        if (dialogType == DialogWindow.Type.NoButtons)
        {
            return impl;
        }
        // Other single-button types get button layout spacer, button, spacer. ShowAgainButtons
        // gets button, spacer, button.
        if (dialogType != DialogWindow.Type.ShowAgainButtons)
        {
            impl.AddButtonSpacer();
        }
        var buttonParameters = GetButtonParameters(0, dialogType, impl, buttonClick, cleanupAction);
        impl.AddButton(buttonParameters.Text, buttonParameters.Click);
        impl.AddButtonSpacer();
        if (dialogType == DialogWindow.Type.ShowAgainButtons)
        {
            buttonParameters = GetButtonParameters(1, dialogType, impl, buttonClick, cleanupAction);
            impl.AddButton(buttonParameters.Text, buttonParameters.Click);
        }
        return impl;
    }
    #endregion

    #region Simple Dialog Window that will replace MessageBox
    /// <summary>
    /// Message box parameters.
    /// </summary>
    public struct MessageBoxParameters
    {
        /// <summary>
        /// Gets or sets the type of the dialog window.
        /// </summary>
        /// <value>The type of the dialog window.</value>
        public DialogWindow.Type DialogWindowType { get; set; }

        /// <summary>
        /// Gets or sets the dialog window modality class.
        /// </summary>
        /// <value>The dialog window modality class.</value>
        public GUIUtilities.DialogWindowModalityClass DialogWindowModalityClass { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="DialogWindowUtils.MessageBoxParameters"/> is modal dialog window.
        /// </summary>
        /// <value>
        ///   <c>true</c> if modal dialog window; otherwise, <c>false</c>.
        /// </value>
        public bool ModalDialogWindow { get; set; }

        /// <summary>
        /// Gets or sets the caption.
        /// </summary>
        /// <value>The caption.</value>
        public string Caption { get; set; }

        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        /// <value>The text.</value>
        public string Text { get; set; }

        /// <summary>
        /// Gets or sets the action which is called when user selects a button.
        /// </summary>
        /// <value>The action.</value>
        public Action<DialogWindow.ButtonType> Action { get; set; }

        /// <summary>
        /// Gets or sets the text alignment.
        /// </summary>
        /// <value>The text alignment.</value>
        public TextAnchor TextAlignment { get; set; }

        /// <summary>
        /// Gets or sets the minimal width of the screen in percents.
        /// </summary>
        /// <value>The minimum percent of the screen width that the dialog window should be.</value>
        public float MinScreenWidthPercent { get; set; }

        /// <summary>
        /// Gets or sets the dialog window aspect ratio. Default is 0x140/0x200.
        /// </summary>
        /// <value>The content aspect ratio.</value>
        public float ContentAspectRatio { get; set; }
    }

    /// <summary>
    /// Message box.
    /// </summary>
    public sealed class MessageBox
    {
        private PrintingOptionsDialogTemplate impl;
        private readonly MessageBoxParameters parameters;
        private GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> placeHolder;

        /// <summary>
        /// Initializes a new instance of the <see cref="DialogWindowUtils.MessageBox"/> class.
        /// </summary>
        /// <param name="parameters">Parameters.</param>
        public MessageBox(MessageBoxParameters parameters)
        {
            this.parameters = parameters;
        }

        MessageBox()
        { }

        /// <summary>
        /// Show the message box.
        /// </summary>
        public void Show()
        {
            // A placeholder is requested only once per open period. Hide clears it, so the next
            // Show asks for a new one. Modality None never gets one.
            if (placeHolder == null && parameters.DialogWindowModalityClass != GUIUtilities.DialogWindowModalityClass.Modeless)
            {
                placeHolder = GUIUtilities.Instance.MessageBoxPlaceHolder(parameters.DialogWindowModalityClass, parameters.ModalDialogWindow);
            }
            // The dialog built on the first Show, or by the Text or Caption setters, is reused.
            // This keeps any text or caption set before it is shown again.
            if (impl != null)
            {
                impl.Show();
                return;
            }
            // Passing Hide as cleanup makes a button click also close the placeholder, not just
            // the dialog.
            Action cleanupAction = Hide;
            impl = CreateDialogWindow(parameters.Caption, parameters.Text, parameters.DialogWindowType, parameters.Action,
                parameters.MinScreenWidthPercent, parameters.ContentAspectRatio, cleanupAction);
            impl.ModalWindow = parameters.ModalDialogWindow;
            impl.MessageAlignment = parameters.TextAlignment;
            impl.Show();
        }

        /// <summary>
        /// Hide the message box.
        /// </summary>
        public void Hide()
        {
            // Safe to call repeatedly or before Show. Each part is released only if it exists.
            if (impl != null)
            {
                impl.Hide();
            }
            if (placeHolder != null)
            {
                placeHolder.Close();
                placeHolder = null;
            }
        }

        /// <summary>
        /// Gets value which indicates if message box is shown.
        /// </summary>
        /// <value><c>true</c> if this message box is shown; otherwise, <c>false</c>.</value>
        public bool IsShown
        {
            get
            {
                return impl != null && impl.IsShown;
            }
        }

        /// <summary>
        /// Renders the message box.
        /// </summary>
        public void Render()
        {
            // Nothing is drawn and GUI.enabled is left unchanged while the dialog is hidden or not
            // yet built.
            if (impl == null || !impl.IsShown)
            {
                return;
            }
            // The placeholder decides whether the dialog's own controls are enabled during its
            // render. The previous GUI.enabled is then restored for later controls.
            var enabled = GUI.enabled;
            if (placeHolder != null)
            {
                GUI.enabled = placeHolder.GUIEnabled;
            }
            impl.Render();
            if (placeHolder != null)
            {
                GUI.enabled = enabled;
            }
            else if (parameters.ModalDialogWindow)
            {
                // With no placeholder, a modal box leaves GUI.enabled false after it renders.
                // Controls drawn later in the same GUI pass stop taking input while the box is
                // shown.
                GUI.enabled = false; //stop other UI elements from receiving mouse events even if the control is not really modal
            }
        }

        /// <summary>
        /// Gets or sets the message box text.
        /// </summary>
        /// <value>The text.</value>
        public string Text
        {
            // Falls back to the construction parameters until a dialog exists.
            get
            {
                if (impl == null)
                {
                    return parameters.Text;
                }
                return impl.Message;
            }
            // Before the first Show this builds the dialog with the new text but keeps it hidden.
            // Show then reuses it rather than rebuilding it from parameters.
            set
            {
                if (impl != null)
                {
                    impl.Message = value;
                    return;
                }
                impl = CreateDialogWindow(parameters.Caption, value, parameters.DialogWindowType, parameters.Action,
                    parameters.MinScreenWidthPercent, parameters.ContentAspectRatio, Hide);
                impl.ModalWindow = parameters.ModalDialogWindow;
                impl.MessageAlignment = parameters.TextAlignment;
            }
        }

        /// <summary>
        /// Gets or sets the caption.
        /// </summary>
        /// <value>The caption.</value>
        public string Caption
        {
            get
            {
                if (impl == null)
                {
                    return parameters.Caption;
                }
                return impl.Title;
            }
            // Before the first Show this builds the dialog with the new caption but keeps it
            // hidden. Show reuses it.
            set
            {
                if (impl != null)
                {
                    impl.Title = value;
                    return;
                }
                impl = CreateDialogWindow(value, parameters.Text, parameters.DialogWindowType, parameters.Action,
                    parameters.MinScreenWidthPercent, parameters.ContentAspectRatio, Hide);
                impl.ModalWindow = parameters.ModalDialogWindow;
                impl.MessageAlignment = parameters.TextAlignment;
            }
        }
    }
    #endregion

}
