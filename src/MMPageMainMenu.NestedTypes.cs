using System;
using UnityEngine;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using TeldeTix;
using TeldeTix.Activation;
public partial class MMPageMainMenu : MMPageBase {
 #region ========== structures ========== //
 /// <summary>
 /// Three ways a menu item can be drawn; YouTubeWorkshopCreator.Style returns Disabled when its
 /// product is NotRegistered and otherwise defers to the base style.
 /// </summary>
 public enum ItemStyle { Active, Disabled, SlightlyDisabled }
 /// <summary>
 /// Contract for one selectable main-menu entry; GameEntryComparer orders entries by
 /// UserFriendlyName, and SectionItem.gameEntry links a drawn row back to its entry.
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
  ProductStatus ProductStatus { get; }
  FeedbackChannelHandleSet FeedbackChannelSet { get; }
  bool BelongsInAddOns { get; }
  string GroupTitle { get; }
  bool SupportsFeedback(string feedback);
  string RolloverTextForWhenDisabled { get; }
  /// <summary>
  /// Nullable, so callers must handle a third state besides true and false.
  /// </summary>
  bool? IsAvailable { get; }
 }

 /// <summary>
 /// Per-section drawing state: the texts, rectangles and thumbnail of one main-menu section, plus
 /// the popup listing its items.
 /// </summary>
 struct Section {
  public RollButton  button;
  public GUIStyle    style;
  public string      hrvText;
  public string      usageText;
  public Rect        thumbRect;
  public Rect        hrvRect;
  public Rect        hrvTextRect;
  public Rect        usageRect;
  public Rect        usageTextRect;
  public Rect        itemsTopRect;
  public bool        itemsRectAdjusted;
  public Texture     thumb;
  public string      hrvLast3Text;
  public Rect        hrvLast3TextRect;
  public PopupMenu   popup;
 }

 /// <summary>
 /// highlightedItemIndex indexes into items; visible and rightLeftOriented are kept with the popup
 /// rather than with its items.
 /// </summary>
 struct PopupMenu {
  public SectionItem[] items;
  public Rect          itemsRect;
  public bool          rightLeftOriented;
  public int           highlightedItemIndex;
  public bool          visible;
 }

 /// <summary>
 /// One row of a section popup; rows can carry their own nested popup, so menus can nest to any
 /// depth.
 /// </summary>
 struct SectionItem {
  public string      text;
  public string      postfix;
  public ItemStyle   style;
  public bool        visible;
  public Rect        rect;
  public Rect        historyRect;
  public string      hrvText;
  public string      usageText;
  public Rect        hrvRect;
  public Rect        usageRect;
  public bool        isSeparator;
  public string      hrvLast3Text;
  public Rect        hrvLast3TextRect;
  public SectionStat stat;
  public PopupMenu   popup;
  public IGameEntry  gameEntry;
  public bool        rtl;
 }

 struct SectionStat {
  public string avgHRVAverage;
  public string totalDuration;
  public int    sessionCount;
  public string avgLast3HRVAverage;
 }

 /// <summary>
 /// Count (value 3) equals the number of members before it, so it can size arrays indexed by this
 /// enum.
 /// </summary>
 public enum SectionEnum { Techniques, Alive, Games, Count }
 #endregion

 #region ========== private classes ========== //
 /// <summary>
 /// Compares with ignoreCase set, so "alpha" and "Alpha" compare equal and entries differing only
 /// in case have no fixed relative order when sorted.
 /// </summary>
 class GameEntryComparer : IComparer<IGameEntry> {
  public int Compare(IGameEntry x, IGameEntry y) {
   return string.Compare(x.UserFriendlyName, y.UserFriendlyName, true);
  }
 }

 sealed class YouTubeWorkshopCreator : GameEntry {
  /// <summary>
  /// Seeds the nullable cached status from the shared "AlivePioneerPlus" entry in
  /// ProductFeatureStatuses, leaving it null if that key is absent.
  /// </summary>
  public YouTubeWorkshopCreator(SectionEnum mainMenuSection) : base(mainMenuSection, default(TrainingCategoryFilter), Flags.HasBothSeparators) {
   ProductStatus productStatus;
   if(GameEntries.CustomWorkshop.ProductFeatureStatuses.TryGetValue("AlivePioneerPlus", out productStatus))
    this.productStatus = productStatus;
   else
    this.productStatus = null;
   rolloverTextForWhenDisabled = "requires\nAlive All Access Pass or\nPioneer Plus Upgrade";
  }

  public override string UserFriendlyName {
   get {
    return "Create Workshop";
   }
  }

  protected override bool OnNavigate() {
   return true;
  }

  /// <summary>
  /// Lazily resolves the cached status. If it is still unset, it re-reads the shared dictionary
  /// and, if the key is still missing, asks SVClient to request the product information. If the
  /// status is then unset or Pending, it reads the product from SVClient and writes its status back
  /// into both the cache and the shared dictionary, so a later read can move from Pending to a
  /// final state.
  /// </summary>
  public override ProductStatus ProductStatus {
   get {
    if(!productStatus.HasValue) {
     ProductStatus productStatus;
     if(GameEntries.CustomWorkshop.ProductFeatureStatuses.TryGetValue("AlivePioneerPlus", out productStatus))
      this.productStatus = productStatus;
     else
      this.productStatus = null;
     if(!this.productStatus.HasValue)
      SVClient.instance.RequestProductInformation("AlivePioneerPlus");
    }
    if(!this.productStatus.HasValue || this.productStatus == ProductStatus.Pending) {
     var alivePioneerPlus = SVClient.instance.GetProduct("AlivePioneerPlus");
     this.productStatus = alivePioneerPlus.Status;
     GameEntries.CustomWorkshop.ProductFeatureStatuses["AlivePioneerPlus"] = alivePioneerPlus.Status;
    }
    return this.productStatus.Value;
   }
  }

  public override ItemStyle Style {
   get {
    if(ProductStatus == ProductStatus.NotRegistered)
     return ItemStyle.Disabled;
    return base.Style;
   }
  }
 }
 #endregion

 #region ========== DialogWindow helpers ========== //
 /// <summary>
 /// Uniform wrapper over the different dialog implementations. Owners call Show and Hide, set
 /// ContentRect, and call Update and Render each frame.
 /// </summary>
 abstract class DialogWindow {
  public DialogWindowType Type { get; protected set; }
  protected DialogWindow() {
  }
  public abstract void Show();
  public abstract void Hide();
  public abstract Rect ContentRect { set; }
  public abstract void Update();
  public abstract void Render();
 }

 struct MessageBoxSetupAttributes {
  public global::DialogWindow.Type? InternalDialogWindowType { get; set; }
  public string Caption { get; set; }
  public string Text { get; set; }
  public Action<global::DialogWindow.ButtonType> Action { get; set; }

  /// <summary>
  /// Reads InternalDialogWindowType.Value, so converting attributes with no dialog type set throws
  /// InvalidOperationException.
  /// </summary>
  public static implicit operator DialogWindowUtils.MessageBoxParameters(MessageBoxSetupAttributes other) {
   return new DialogWindowUtils.MessageBoxParameters() {
    Action = other.Action,
    Caption = other.Caption,
    DialogWindowType = other.InternalDialogWindowType.Value,
    Text = other.Text
   };
  }
 }

 struct PromptDialogWindowSetupAttributes {
  public IEnumerable<KeyValuePair<object, string>> ButtonData { get; set; }
  public string Caption { get; set; }
  public string Text { get; set; }
  public Action<object> Action { get; set; }
 }

 /// <summary>
 /// Polling wrapper over a GUIUtilities message box. impl is null whenever the box is hidden.
 /// </summary>
 class MessageBox : DialogWindow {
  Rect? contentRect;
  GUIUtilities.DialogWindowResult<global::DialogWindow.ButtonType> impl;
  readonly MessageBoxSetupAttributes setupAttributes;

  public MessageBox(DialogWindowType type, MessageBoxSetupAttributes setupAttributes) {
   this.setupAttributes = setupAttributes;
   Type = type;
   Show();
  }

  MessageBox() {
  }

  /// <summary>
  /// Does nothing if already shown. Otherwise it reopens the box at the rectangle that Hide saved
  /// or that ContentRect set while hidden.
  /// </summary>
  public override void Show() {
   if(impl != null)
    return;
   impl = GUIUtilities.Instance.MessageBox(setupAttributes.Caption, setupAttributes.Text, setupAttributes.InternalDialogWindowType.Value, GUIUtilities.DialogWindowModalityClass.Low, false);
   if(contentRect.HasValue)
    impl.ParentRect = contentRect.Value;
  }

  /// <summary>
  /// Saves the current parent rectangle before closing, so a later Show restores the same
  /// placement.
  /// </summary>
  public override void Hide() {
   if(impl == null)
    return;
   contentRect = impl.ParentRect;
   impl.Close();
   impl = null;
  }

  public override Rect ContentRect {
   set {
    if(impl != null)
     impl.ParentRect = value;
    else
     contentRect = value;
   }
  }

  /// <summary>
  /// Polls every frame. While the result is Unknown no button has been pressed yet. Once a button
  /// is pressed, the box is closed and its state cleared before Action runs, so the callback sees a
  /// hidden dialog.
  /// </summary>
  public override void Update() {
   if(impl == null)
    return;
   var r = impl.Value;
   if(r == global::DialogWindow.ButtonType.Unknown)
    return;
   impl.Close();
   impl = null;
   contentRect = null;
   setupAttributes.Action(r);
  }

  public override void Render() {
  }
 }

 /// <summary>
 /// Variant backed by DialogWindowUtils.MessageBox. It forwards Show, Hide and Render; ContentRect
 /// and Update have no effect on it.
 /// </summary>
 class MessageBoxEx : DialogWindow {
  readonly DialogWindowUtils.MessageBox impl;

  public MessageBoxEx(DialogWindowType type, MessageBoxSetupAttributes setupAttributes) {
   var @params = (DialogWindowUtils.MessageBoxParameters)setupAttributes;
   // Forces low modality and non-modal display whatever the caller supplied.
   @params.DialogWindowModalityClass = GUIUtilities.DialogWindowModalityClass.Low;
   @params.ModalDialogWindow = false;
   impl = new DialogWindowUtils.MessageBox(@params);
   Type = type;
   Show();
  }

  MessageBoxEx() {
  }

  public override void Show() {
   impl.Show();
  }

  public override void Hide() {
   impl.Hide();
  }

  public override Rect ContentRect {
   set {
   }
  }

  public override void Update() {
  }

  public override void Render() {
   impl.Render();
  }
 }

 /// <summary>
 /// Prompt with caller-defined buttons. Each button's title is shown, and its paired key object is
 /// passed to Action when that button is chosen.
 /// </summary>
 class PromptDialogWindow : DialogWindow {
  Rect? contentRect;
  GUIUtilities.DialogWindowResult<int> impl;
  readonly PromptDialogWindowSetupAttributes setupAttributes;
  readonly List<KeyValuePair<object, string>> buttonData;
  readonly string[] buttonTitles;

  public PromptDialogWindow(DialogWindowType type, PromptDialogWindowSetupAttributes setupAttributes) {
   this.setupAttributes = setupAttributes;
   Type = type;
   // Enumerates ButtonData once into a list, fixing the index order; a null ButtonData makes the
   // List constructor throw.
   buttonData = new List<KeyValuePair<object, string>>(setupAttributes.ButtonData);
   buttonTitles = new string[buttonData.Count];
   // Builds titles parallel to buttonData. For example, [(a,"Yes"),(b,"No")] gives ["Yes","No"],
   // and index 1 maps back to key b.
   for(var i = 0; i < buttonTitles.Length; ++i)
    buttonTitles[i] = buttonData[i].Value;
   Show();
  }

  PromptDialogWindow() {
  }

  public override void Show() {
   if(impl != null)
    return;
   impl = GUIUtilities.Instance.PromptDialog(setupAttributes.Caption, setupAttributes.Text, GUIUtilities.DialogWindowModalityClass.Low, false);
   if(contentRect.HasValue)
    impl.ParentRect = contentRect.Value;
   // Titles are set on every Show, because Hide discards impl.
   impl.SetButtonsTitles(buttonTitles);
  }

  public override void Hide() {
   if(impl == null)
    return;
   contentRect = impl.ParentRect;
   impl.Close();
   impl = null;
  }

  public override Rect ContentRect {
   set {
    if(impl != null)
     impl.ParentRect = value;
    else
     contentRect = value;
   }
  }

  public override void Update() {
   if(impl == null)
    return;
   var r = impl.Value;
   // Any index outside the button range is treated as no choice yet. With two buttons, only 0 and
   // 1 trigger Action.
   if(r < 0 || r >= buttonData.Count)
    return;
   impl.Close();
   impl = null;
   contentRect = null;
   setupAttributes.Action(buttonData[r].Key);
  }

  public override void Render() {
  }
 }

 /// <summary>
 /// Identifies which dialog a DialogWindow instance represents; it is assigned through the
 /// protected setter of Type.
 /// </summary>
 enum DialogWindowType {
  WelcomeToTheMainMenu, 
  WelcomeToAlivePioneer,
  FirstFeedbackChange,
  UserProgressNotification,
  Suggestion,
  Prompt,
  LastSessionReviewPrompt
 }

 enum PageSection {
  InitializingReview,
  InitializingGameEntries,
  Loading,
  Main,
  Downloading,
  Unknown
 }
 #endregion
}
