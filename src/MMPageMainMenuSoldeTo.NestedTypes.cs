/*
 * Builds the dialog windows and data records used by the main menu page. MessageBox and
 * PromptDialogWindow create a GUIUtilities dialog only on Show. Each frame, Update polls that
 * dialog for a result; once an answer arrives, it closes the dialog and passes the result to the
 * caller's Action. A window rectangle set while the dialog is closed is held and applied on the
 * next Show. MessageBoxEx instead hands every call to a DialogWindowUtils.MessageBox. The structs
 * and enums hold per-section menu layout, statistics and game-entry data, and GameEntryComparer
 * sorts entries by display name.
 */
using TeldeTix;
using System;
using System.Linq;
using UnityEngine;

public partial class MMPageMainMenuSoldeTo : MMPageBase {
    #region Internal Data Structures
    private partial struct MessageBoxSetupAttributes {
        /// <summary>
        /// Holds the settings for a message box. The implicit conversion below copies them into
        /// DialogWindowUtils.MessageBoxParameters, which lets MessageBoxEx pass them straight on.
        /// </summary>
        public string Caption { get; set; }
        public string Text { get; set; }
        public Action<global::DialogWindow.ButtonType> Action { get; set; }

        /// <summary>
        /// Copies the caption, text and callback as they are, and unwraps InternalDialogWindowType
        /// through its Value property.
        /// </summary>
        public static implicit operator DialogWindowUtils.MessageBoxParameters(MessageBoxSetupAttributes other) {
            return new DialogWindowUtils.MessageBoxParameters {
                Action = other.Action,
                Caption = other.Caption,
                DialogWindowType = other.InternalDialogWindowType.Value,
                Text = other.Text
            };
        }
    }

    private struct PromptDialogWindowSetupAttributes {
        /// <summary>
        /// Each pair is a button: the Key is handed back to Action when that button is chosen, and
        /// the Value is the title shown on it. The order of the pairs sets the button order.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<object, string>> ButtonData { get; set; }
        public string Caption { get; set; }
        public string Text { get; set; }
        public Action<object> Action { get; set; }
    }

    private class MessageBox : DialogWindow {
        /// <summary>
        /// Holds the dialog's parent rectangle while no dialog is open, so that it can be applied
        /// again when the dialog is reopened.
        /// </summary>
        private Rect? contentRect = null;
        private GUIUtilities.DialogWindowResult<global::DialogWindow.ButtonType> impl = null;
        private readonly MessageBoxSetupAttributes setupAttributes;

        /// <summary>
        /// The constructor calls Show, so the message box is open as soon as it is built.
        /// </summary>
        public MessageBox(DialogWindowType type, MessageBoxSetupAttributes setupAttributes) {
            this.setupAttributes = setupAttributes;
            Type = type;
            Show();
        }

        private MessageBox() {
        }

        public override void Show() {
            // A second Show while a dialog is already open does nothing, so no duplicate dialog is
            // made.
            if (null != this.impl) {
                return;
            }
            this.impl = GUIUtilities.Instance.MessageBox(this.setupAttributes.Caption,
                                                         this.setupAttributes.Text,
                                                         this.setupAttributes.InternalDialogWindowType.Value,
                                                         GUIUtilities.DialogWindowModalityClass.Low,
                                                         false);
            // Puts back a rectangle that was stored by Hide or by the ContentRect setter while the
            // dialog was closed.
            if (this.contentRect.HasValue) {
                this.impl.ParentRect = this.contentRect.Value;
            }
        }
        public override void Hide() {
            if (null == this.impl) {
                return;
            }
            // Stores the current parent rectangle before closing, so that the next Show puts the
            // dialog back in the same place.
            this.contentRect = this.impl.ParentRect;
            this.impl.Close();
            this.impl = null;
        }
        public override Rect ContentRect {
            // The rectangle goes straight to an open dialog; otherwise it is stored and applied by
            // the next Show.
            set {
                if (null != this.impl) {
                    this.impl.ParentRect = value;
                }
                else {
                    this.contentRect = value;
                }
            }
        }

        public override void Update() {
            if (null == this.impl) {
                return;
            }
            global::DialogWindow.ButtonType value = this.impl.Value;
            // Unknown means the user has not pressed a button yet, so polling goes on next frame.
            if (global::DialogWindow.ButtonType.Unknown == value) {
                return;
            }
            // The dialog is closed and cleared before the callback runs. Because impl is already
            // null, a Show called from inside Action opens a new dialog instead of returning
            // early. The stored rectangle is cleared as well, so a box shown again after an answer
            // does not reuse the old position.
            this.impl.Close();
            this.impl = null;
            this.contentRect = null;
            this.setupAttributes.Action(value);
        }
        public override void Render() {
        }
    }
    private class MessageBoxEx : DialogWindow {
        private readonly DialogWindowUtils.MessageBox impl;

        public MessageBoxEx(DialogWindowType type, MessageBoxSetupAttributes setupAttributes) {
            // Converts the settings with the implicit operator above, then overrides the modality
            // to Low and makes the window non-modal.
            var arg = (DialogWindowUtils.MessageBoxParameters)setupAttributes;
            arg.DialogWindowModalityClass = GUIUtilities.DialogWindowModalityClass.Low;
            arg.ModalDialogWindow = false;
            this.impl = new DialogWindowUtils.MessageBox(arg);
            Type = type;
            Show();
        }
        private MessageBoxEx() {
        }
        public override void Show() {
            this.impl.Show();
        }
        public override void Hide() {
            this.impl.Hide();
        }
        /// <summary>
        /// Ignored here: the position is left to DialogWindowUtils.MessageBox.
        /// </summary>
        public override Rect ContentRect {
            set {
            }
        }
        /// <summary>
        /// Nothing to poll here; the impl object handles results and drawing.
        /// </summary>
        public override void Update() {
        }
        public override void Render() {
            this.impl.Render();
        }
    }

    private class PromptDialogWindow : DialogWindow {
        private Rect? contentRect = null;
        private GUIUtilities.DialogWindowResult<int> impl = null;
        private readonly PromptDialogWindowSetupAttributes setupAttributes;
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<object, string>> buttonData;
        private readonly string[] buttonTitles;

        public PromptDialogWindow(DialogWindowType type, PromptDialogWindowSetupAttributes setupAttributes) {
            this.setupAttributes = setupAttributes;
            Type = type;
            // Copies ButtonData into a list so the sequence is read only once. This gives a fixed
            // order, so a button index can be matched to its key later.
            this.buttonData = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<object, string>>(setupAttributes.ButtonData);
            // Titles are built in the same order as buttonData, so button i on screen belongs to
            // buttonData[i].
            this.buttonTitles = new string[this.buttonData.Count];
            for (int i = 0; i < this.buttonTitles.Length; ++i) {
                this.buttonTitles[i] = this.buttonData[i].Value;
            }
            Show();
        }

        private PromptDialogWindow() {
        }

        public override void Show() {
            if (null != this.impl) {
                return;
            }
            this.impl = GUIUtilities.Instance.PromptDialog(this.setupAttributes.Caption,
                                                           this.setupAttributes.Text,
                                                           GUIUtilities.DialogWindowModalityClass.Low,
                                                           false);
            if (this.contentRect.HasValue) {
                this.impl.ParentRect = this.contentRect.Value;
            }
            // Titles are set after every Show, because Hide drops the dialog object and a new one
            // is created each time.
            this.impl.SetButtonsTitles(this.buttonTitles);
        }
        public override void Hide() {
            if (null == this.impl) {
                return;
            }
            this.contentRect = this.impl.ParentRect;
            this.impl.Close();
            this.impl = null;
        }
        public override Rect ContentRect {
            set {
                if (null != this.impl) {
                    this.impl.ParentRect = value;
                }
                else {
                    this.contentRect = value;
                }
            }
        }
        public override void Update() {
            if (null == this.impl) {
                return;
            }
            int result = this.impl.Value;
            // Any value outside 0 to Count-1 counts as no answer yet. For example, with two
            // buttons, 0 and 1 are answers and -1 or 2 are ignored.
            if (result < 0 || result >= this.buttonData.Count) {
                return;
            }
            this.impl.Close();
            this.impl = null;
            this.contentRect = null;
            // Gives the chosen button's Key, not its index, to the callback. For example, with
            // pairs (A,"Yes") and (B,"No"), a result of 1 calls Action(B).
            this.setupAttributes.Action(this.buttonData[result].Key);
        }
        public override void Render() {
        }
    }

    private enum PageSection {
        InitializingReview = 0,
        InitializingGameEntries = 1,
        Loading = 2,
        Main = 3,
        Initializing = 4,
    }
    public enum SectionEnum {
        RelaxationPractice = 0,
        AllergyTreatment = 1,
        TrainingGames = 2,
        /// <summary>
        /// Count equals the number of sections listed before it.
        /// </summary>
        Count = 3
    }
    public enum ItemStyle {
        Active,
        Disabled,
        SlightlyDisabled
    }
    /// <summary>
    /// A game that can be shown in a menu section. It provides its separators, style, purchase and
    /// download links, feedback needs, and a Navigate method that opens it.
    /// </summary>
    public interface IGameEntry {
        SectionEnum Section { get; }
        bool HasBothSeparators { get; }
        bool HasAnySeparators { get; }
        bool HasUpperSeparator { get; }
        bool HasLowerSeparator { get; }
        bool IsSet { get; }
        TrainingCategoryFilter TrainingCategoryFilter { get; }
        ItemStyle Style { get; }
        string UserFriendlyName { get; }
        string ProductTitle { get; }
        bool RequiresFeedbackCalibration { get; }
        bool UsesStatistics { get; }
        bool Navigate();
        string PurchaseURL { get; }
        bool HasPurchaseURL { get; }
        string DownloadURL { get; }
        bool HasDownloadURL { get; }
        TeldeTix.Activation.ProductStatus ProductStatus { get; }
        FeedbackChannelHandleSet FeedbackChannelSet { get; }
        bool BelongsInAddOns { get; }
        bool SupportsFeedback(string feedback);
    }

    /// <summary>
    /// Layout and display state for one main-menu section: its button, thumbnail, HRV and usage
    /// text with their rectangles, and a popup of items.
    /// </summary>
    private struct Section {
        public RollButton button;
        public GUIStyle style;
        public string hrvText;
        public string usageText;
        public Rect thumbRect;
        public Rect hrvRect;
        public Rect hrvTextRect;
        public Rect usageRect;
        public Rect usageTextRect;
        public Rect itemsTopRect;
        public bool itemsRectAdjusted;
        public Texture thumb;
        public string hrvLast3Text;
        public Rect hrvLast3TextRect;
        public PopupMenu popup;
    }
    /// <summary>
    /// The items in a popup, the area they fill, the index of the highlighted item, and whether the
    /// popup is showing.
    /// </summary>
    private struct PopupMenu {
        public SectionItem[] items;
        public Rect itemsRect;
        public bool rightLeftOriented;
        public int highlightedItemIndex;
        public bool visible;
    }
    /// <summary>
    /// One menu row. It can be a separator or point to a game entry, and it can hold its own nested
    /// popup.
    /// </summary>
    private struct SectionItem {
        public string text;
        public string postfix;
        public ItemStyle style;
        public bool visible;
        public Rect rect;
        public Rect historyRect;
        public string hrvText;
        public string usageText;
        public Rect hrvRect;
        public Rect usageRect;
        public bool isSeparator;
        public string hrvLast3Text;
        public Rect hrvLast3TextRect;
        public SectionStat stat;
        public PopupMenu popup;
        public IGameEntry gameEntry;
        public bool rtl;
    }
    private struct SectionStat {
        public string avgHRVAverage;
        public string totalDuration;
        public int sessionCount;
        public string avgLast3HRVAverage;
    }

    private enum DialogWindowType {
        WelcomeToTheMainMenu,
        WelcomeToAlivePioneer,
        FirstFeedbackChange,
        UserProgressNotification,
        Suggestion,
        Prompt,
        LastSessionReviewPrompt,
    }
    #endregion

    private sealed class GameEntryComparer : System.Collections.Generic.IComparer<IGameEntry> {
        #region IComparer<GameEntry> Members

        /// <summary>
        /// Compares display names without regard to case, so "alpha" and "Beta" sort as alpha,
        /// Beta.
        /// </summary>
        public int Compare(IGameEntry x, IGameEntry y) {
            return String.Compare(x.UserFriendlyName,
                                  y.UserFriendlyName,
                                  true);
        }

        #endregion
    }
}
