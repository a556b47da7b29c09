using System;
using System.Collections.Generic;
using UnityEngine;
using static Calc;
using TeldeTix.Widgets.Primitives;

using Resources = TeldeTix.Resources;
using Grid = TeldeTix.Widgets.Primitives.Grid;
using Index = TeldeTix.Widgets.Primitives.Index;

/// A message dialog window which is capable of displaying a title,
/// multiple buttons below the message content, a multi-line message,
/// custom in-line content from a delegatee, a grid-based layout of
/// elements, an image, and the ability to pick the window's anchor location.
/// 
/// Defines an automatic layout of the dialog's content as well.  From top
/// to bottom the dialog shows the message text, the delegatee content, the
/// grid, the image and the buttons.  The following properties can be set to
/// influence the built-in logic:
/// 
/// ContentMaxScreenWidthPercent - a value between 0 and 1 which defines the
/// maximum width that contents of the body will occupy.  The default is 30% (0.3).
/// 
/// ContentMarginPercent - a value between 0 and 1 which defines the margin
/// between the window border and the content, and between the sub-elements,
/// relative to the smaller of the screen's width and height.  The default
/// is 1% (0.01).  Twice the margin separates the buttons from the content.
/// 
/// ContentAspectRatio - the preferred width to height ratio of the content.
/// Height left over after the elements are laid out is given to the message,
/// the delegatee and the image, in that order, up to their full sizes.  The
/// dialog never grows taller than the screen.  The default value is 0.625.
/// 
/// Other options which can be configured:
/// MessageAlignment - an option to distribute the text within each line's
/// allowed width by way of left, right, or center alignment.
public class PrintingOptionsDialogTemplate {
    public interface IDelegate {
        Vector2 CalculateContentIntrinsicSize();

        void Layout(float availableWidth, float margin,
                    out float contentHeight);

        void Render(Rect viewRect);
    }

    public const int WindowIdBase = 60000;

    /// <summary>
    /// Window IDs are offset by WindowIdBase so that they fall in a range of their own.
    /// </summary>
    public static int AllocateWindowId() {
        return WindowIdBase + TeldeTix.IdPool<PrintingOptionsDialogTemplate>.AllocateId();
    }

    public static void FreeWindowId(int id) {
        // Inverse of AllocateWindowId; the ID passed must have come from it.
        TeldeTix.IdPool<PrintingOptionsDialogTemplate>.FreeId(id - PrintingOptionsDialogTemplate.WindowIdBase);
    }

    public PrintingOptionsDialogTemplate() {
        grid.AllowScrolling = true;
        grid.ColumnFixedCount = 1;
        grid.Anchor = TextAnchor.UpperLeft;
        WindowGUIEnabled = true;
        ModalWindow = false;
    }

    // Dialog anchoring. ------------------------------------------------

    /// The X and Y coordinates of the preferred anchor in screen space.
    /// The normalized coordinates are clamped between 0 and 1, and
    /// translated into screen coordinates when the window is positioned.
    public Vector2 AnchorRangedPos {
        get {
            return anchorRangedPos;
        }

        // The new position is stored even during a pending layout, and Layout calls
        // SetWindowPosition after it computes the new size.
        set {
            anchorRangedPos = new Vector2(Mathf.Clamp01(value.x),
                                          Mathf.Clamp01(value.y));
            if (needsLayout) {
                // Cannot call SetWindowPosition until the new window size
                // is recalculated for automatic margins and contents.
                return;
            }
            SetWindowPosition();
        }
    }

    /// The anchor type positions one of the dialog's corners or mid-points
    /// at the AnchorRangedPos position coordinate.
    /// See SetWindowPosition for the implementation.
    public TextAnchor AnchorType {
        get {
            return anchorType;
        }

        set {
            if (anchorType == value) {
                return;
            }
            anchorType = value;
            if (needsLayout) {
                // Cannot call SetWindowPosition until the new window size
                // is recalculated for automatic margins and contents.
                return;
            }
            SetWindowPosition();
        }
    }

    /// <summary>
    /// Places the window so that the point of the window chosen by AnchorType sits on
    /// AnchorRangedPos scaled to the screen. For example, MiddleCenter at (0.5, 0.5) on 1920 by
    /// 1080 with a 400 by 300 window gives x = 760 and y = 390. Any anchor not listed is treated as
    /// UpperLeft.
    /// </summary>
    private void SetWindowPosition() {
        Rect screen = new Rect();
        screen.xMin = 0;
        screen.xMax = Screen.width;
        screen.yMin = 0;
        screen.yMax = Screen.height;

        Vector2 targetPos = new Vector2(screen.xMin +
                                            screen.width *
                                            anchorRangedPos.x,
                                        screen.yMin +
                                            screen.height *
                                            anchorRangedPos.y);

        if (anchorType == TextAnchor.LowerCenter) {
            windowRect.x = targetPos.x - windowRect.width / 2;
            windowRect.y = targetPos.y - windowRect.height;
        }
        else if (anchorType == TextAnchor.LowerLeft) {
            windowRect.x = targetPos.x;
            windowRect.y = targetPos.y - windowRect.height;
        }
        else if (anchorType == TextAnchor.LowerRight) {
            windowRect.x = targetPos.x - windowRect.width;
            windowRect.y = targetPos.y - windowRect.height;
        }
        else if (anchorType == TextAnchor.MiddleCenter) {
            windowRect.x = targetPos.x - windowRect.width / 2;
            windowRect.y = targetPos.y - windowRect.height / 2;
        }
        else if (anchorType == TextAnchor.MiddleLeft) {
            windowRect.x = targetPos.x;
            windowRect.y = targetPos.y - windowRect.height / 2;
        }
        else if (anchorType == TextAnchor.MiddleRight) {
            windowRect.x = targetPos.x - windowRect.width;
            windowRect.y = targetPos.y - windowRect.height / 2;
        }
        else if (anchorType == TextAnchor.UpperCenter) {
            windowRect.x = targetPos.x - windowRect.width / 2;
            windowRect.y = targetPos.y;
        }
        else if (anchorType == TextAnchor.UpperRight) {
            windowRect.x = targetPos.x - windowRect.width;
            windowRect.y = targetPos.y;
        }
        else {
            // UpperLeft.
            windowRect.x = targetPos.x;
            windowRect.y = targetPos.y;
        }
    }

    // Buttons at the bottom of the window. -----------------------------

    // Adds a button with the given text which invokes click when pressed.
    public void AddButton(string text, Action click) {
        TeldeTix.Widgets.Primitives.PushButton button = new TeldeTix.Widgets.Primitives.PushButton();
        button.Configure(new TeldeTix.Widgets.Primitives.PushButton.Parameters{
            Text = text,
            NormalBackgroundTexture = Resources.Load<Texture2D>(
                                          "gui/MainMenu/MMBottomButton"),
            HoverBackgroundTexture = Resources.Load<Texture2D>(
                                          "gui/MainMenu/MMBottomButtonOver")
        });
        buttons.Add(new Button{ impl = button, click = click, visible = true });
        needsLayout = true;
    }

    // Adds a button which does nothing but provide a gap in the left to right
    // ordering of buttons to their actual horizontal positions.
    public void AddButtonSpacer() {
        // A spacer has a null impl; Layout and WindowFunc both use that to tell spacers from
        // buttons.
        buttons.Add(new Button{ visible = true });
        needsLayout = true;
    }

    public void ShowButton(int buttonIndex) {
        if (buttonIndex < 0 || buttonIndex >= buttons.Count) {
            Debug.LogError("button index " + buttonIndex + " is out of bounds");
            return;
        }
        var button = buttons[buttonIndex];
        if (button.visible == true) {
            return;
        }
        button.visible = true;
        // Button is a struct, so the changed copy must be written back into the list.
        buttons[buttonIndex] = button;
        needsLayout = true;
    }

    public void HideButton(int buttonIndex) {
        if (buttonIndex < 0 || buttonIndex >= buttons.Count) {
            Debug.LogError("button index " + buttonIndex + " is out of bounds");
            return;
        }
        var button = buttons[buttonIndex];
        if (button.visible == false) {
            return;
        }
        button.visible = false;
        buttons[buttonIndex] = button;
        needsLayout = true;
    }

    // Image sub-element below the grid and above the buttons. ---

    public Texture Image {
        get {
            return image;
        }

        set {
            image = value;
            needsLayout = true;
        }
    }

    // Delegatee sub-element below the message content and above the grid. ----

    public IDelegate Delegatee {
        get {
            return delegatee;
        }

        set {
            delegatee = value;
            needsLayout = true;
        }
    }

    // Options that apply to all sub-elements. --------------------------------

    public int? ButtonFontMaxSize {
        get {
            return buttonFontMaxSize;
        }

        set {
            if (buttonFontMaxSize == value) {
                return;
            }
            buttonFontMaxSize = value;
            needsLayout = true;
        }
    }

    public int? ButtonFontMinSize {
        get {
            return buttonFontMinSize;
        }

        set {
            if (buttonFontMinSize == value) {
                return;
            }
            buttonFontMinSize = value;
            needsLayout = true;
        }
    }

    // Pass-through methods to Grid sub-element. ---------------------------

    // Adds a new list element of type E without a key.
    public void AddGridElementWithoutKey<E>()
        where E : Grid.IElement, new() {
        grid.AddElementWithoutKey<E>();
        needsLayout = true;
    }

    // Adds a new list element of type E using a default-constructed key.
    public void AddGridElementWithDefaultKey<E>()
        where E : Grid.IElement, IAssociatedWithKey<Index>, new() {
        grid.AddElementWithDefaultKey<E>();
        needsLayout = true;
    }

    // Adds a new list element of type E using key.
    public void AddGridElement<E, K>(K key)
        where E : IAssociatedWithKey<K>, Grid.IElement, new() {
        grid.AddElement<E, K>(key);
        needsLayout = true;
    }

    // Adds a new list element of type E without a key
    // and configures it using the given parameters.
    public void AddGridElementWithoutKey<E, P>(P parameters)
        where E : IConfigurable<P>, Grid.IElement, new() {
        grid.AddElementWithoutKey<E, P>(parameters);
        needsLayout = true;
    }

    // Adds a new list element of type E using a default-constructed key
    // and configures it using the given parameters.
    public void AddGridElementWithDefaultKey<E, P>(P parameters)
        where E : IConfigurable<P>, IAssociatedWithKey<Index>, Grid.IElement, new() {
        grid.AddElementWithDefaultKey<E, P>(parameters);
        needsLayout = true;
    }

    // Adds a new list element of type E using key and configures it using
    // the given parameters.
    public void AddGridElement<E, K, P>(K key, P parameters)
        where E : IAssociatedWithKey<K>, IConfigurable<P>, Grid.IElement, new() {
        grid.AddElement<E, K, P>(key, parameters);
        needsLayout = true;
    }

    // Refer to class documentation.
    public void SetGridElementState<S>(object key, S newState) {
        grid.SetElementState<S>(key, newState);
    }

    // Refer to class documentation.
    public void SetGridElementStateByIndex<S>(Index elementIndex, S newState) {
        grid.SetElementStateByIndex<S>(elementIndex, newState);
    }

    // Refer to class documentation.
    public void SetGridElementShown(object key, bool shown) {
        if (grid.SetElementShown(key, shown)) {
            needsLayout = true;
        }
    }

    // Refer to class documentation.
    public void SetGridElementShownByIndex(Index elementIndex, bool shown) {
        if (grid.SetElementShownByIndex(elementIndex, shown)) {
            needsLayout = true;
        }
    }

    // Refer to class documentation.
    public S GetGridElementState<S>(object key) {
        return grid.GetElementState<S>(key);
    }

    // Refer to class documentation.
    public S GetGridElementStateByIndex<S>(Index elementIndex) {
        return grid.GetElementStateByIndex<S>(elementIndex);
    }

    // Refer to class documentation.
    public object GetGridElementKeyByIndex(Index elementIndex) {
        return grid.GetElementKeyByIndex(elementIndex);
    }

    // Refer to class documentation.
    public void ConfigureGridElementByIndex<P>(Index elementIndex, P parameters) {
        grid.ConfigureElementByIndex<P>(elementIndex, parameters);
    }

    // Refer to class documentation.
    public void ConfigureGridElement<P>(object key, P parameters) {
        grid.ConfigureElement<P>(key, parameters);
    }

    // Refer to class documentation.
    public void RemoveAllGridElements() {
        grid.RemoveAllElements();
        needsLayout = true;
    }

    // Gets the number of elements in the grid that are visible.
    public int GridElementCount {
        get {
            return grid.NumVisibleElements;
        }
    }

    // Refer to class documentation.
    public float GridPreferredSpacingPercent {
        get {
            return grid.PreferredSpacingPercent;
        }
        set {
            grid.PreferredSpacingPercent = value;
            if (grid.NeedsLayout) {
                needsLayout = true;
            }
        }
    }

    // Refer to class documentation.
    public int GridMinSpacingPixels {
        get {
            return grid.MinSpacingPixels;
        }
        set {
            grid.MinSpacingPixels = value;
            if (grid.NeedsLayout) {
                needsLayout = true;
            }
        }
    }

    // Refer to class documentation.
    public int? GridFontMinSize {
        get {
            return grid.FontMinSize;
        }
        set {
            grid.FontMinSize = value;
            if (grid.NeedsLayout) {
                needsLayout = true;
            }
        }
    }

    // Refer to class documentation.
    public int? GridFontMaxSize {
        get {
            return grid.FontMaxSize;
        }
        set {
            grid.FontMaxSize = value;
            if (grid.NeedsLayout) {
                needsLayout = true;
            }
        }
    }

    // Window show/hide management methods. -----------------------

    // Gets a value indicating whether this PrintingOptionsDialogTemplate is shown.
    // If it is shown then it is drawn by Render and the dialog holds
    // a window ID.
    public bool IsShown {
        get;
        private set;
    }

    // Gets or sets a value indicating whether the contents of this dialog
    // are enabled for input.  Typically set to false when a modal
    // dialog is overlaying this.
    public bool WindowGUIEnabled {
        get;
        set;
    }

    // Gets or sets a value indicating whether to use GUI.ModalWindow instead
    // of a normal GUI.Window.
    public bool ModalWindow {
        get;
        set;
    }

    // Configures the dialog to be shown and allocates a window ID from the
    // global pool.
    public void Show() {
        if (IsShown) {
            return;
        }
        IsShown = true;
        needsLayout = true;
        // Each Show allocates a new ID; a second Show before Hide returns early, so only one ID is
        // held at a time.
        windowId = AllocateWindowId();
    }

    // Configures the dialog to no longer render itself and releases
    // its window ID to the global pool.
    public void Hide() {
        // The ID is freed only when one is held and then set to -1, so calling Hide twice, or
        // before Show, frees nothing.
        IsShown = false;
        if (windowId >= 0) {
            FreeWindowId(windowId);
            windowId = -1;
        }
    }

    // Message and sub-element setters and getters. --------------

    // The title in the title bar.
    public string Title {
        get {
            return title;
        }
        set {
            // Null is stored as an empty string, so setting null and setting empty count as the
            // same value.
            if (title == (value ?? "")) {
                return;
            }
            title = value ?? "";
            needsLayout = true;
        }
    }

    // The multi-line, potentially rich-text content.
    public string Message {
        get {
            return textContent.text;
        }
        set {
            if (textContent.text == (value ?? "")) {
                return;
            }
            textContent.text = value ?? "";
            needsLayout = true;
        }
    }

    // The title font size.
    public int TitleFontSize {
        get {
            return titleFontSize;
        }
        set {
            if (titleFontSize == value) {
                return;
            }
            titleFontSize = value;
            needsLayout = true;
        }
    }

    // The message text's font size.
    public int MessageFontSize {
        get {
            return textContentFontSize;
        }
        set {
            if (textContentFontSize == value) {
                return;
            }
            textContentFontSize = value;
            needsLayout = true;
        }
    }

    // The maximum width of the dialog content as a fraction of the screen
    // width, clamped between 0 and 1.  The dialog will never expand larger
    // than the screen.  Defaults to 0.3.
    public float ContentMaxScreenWidthPercent {
        get {
            return contentMaxScreenWidthPercent;
        }
        set {
            float v = Mathf.Clamp01(value);
            if (Mathf.Approximately(contentMaxScreenWidthPercent, v)) {
                return;
            }
            contentMaxScreenWidthPercent = v;
            needsLayout = true;
        }
    }

    // When set to a non-null value, the overall width of the dialog content
    // has a minimal width defined by the given percent.  The difference between
    // this Min size and the ContentMaxScreenWidthPercent is the range from Min to
    // Max that the dialog can be resized to accommodate the other elements' ideal
    // size, eg, long messages or wide images.  Set to null for no override.
    // Defaults to null.
    public float? ContentMinScreenWidthPercent {
        get {
            return contentMinScreenWidthPercent;
        }
        set {
            // The first set from null stores the value without the Approximately comparison, since
            // there is no old value to compare.
            if (value == null && contentMinScreenWidthPercent == null) {
                return;
            }
            if (value == null) {
                contentMinScreenWidthPercent = null;
                needsLayout = true;
                return;
            }
            if (contentMinScreenWidthPercent == null) {
                contentMinScreenWidthPercent = Mathf.Clamp01((float)value);
                needsLayout = true;
                return;
            }
            float v = Mathf.Clamp01((float)value);
            if (Mathf.Approximately((float)contentMinScreenWidthPercent, v)) {
                return;
            }
            contentMinScreenWidthPercent = v;
            needsLayout = true;
        }
    }

    // The margin around and between the dialog's elements as a fraction of
    // the smaller of the screen's width and height, clamped between 0 and 1.
    // Defaults to 0.01.
    public float ContentMarginPercent {
        get {
            return contentMarginPercent;
        }
        set {
            float v = Mathf.Clamp01(value);
            if (Mathf.Approximately(contentMarginPercent, v)) {
                return;
            }
            contentMarginPercent = v;
            needsLayout = true;
        }
    }

    // The aspect ratio is defined as the width divided by the height
    // of the dialog's content.  The dialog will try to maintain the
    // desired aspect ratio while still adapting its space to its content
    // sub-elements.  Defaults to 0.625.
    public float ContentAspectRatio {
        get {
            return contentAspectRatio;
        }
        set {
            if (Mathf.Approximately(contentAspectRatio, value)) {
                return;
            }
            contentAspectRatio = value;
            needsLayout = true;
        }
    }

    // The percentage of the available height allocated to the message text.
    public float MessageHeightPercent {
        get {
            return textContentHeightPercent;
        }
        set {
            float v = Mathf.Clamp01(value);
            if (Mathf.Approximately(textContentHeightPercent, v)) {
                return;
            }
            textContentHeightPercent = v;
            needsLayout = true;
        }
    }

    // The percentage of the available height allocated to the delegatee
    // content.
    public float DelegateeContentHeightPercent {
        get {
            return delegateeContentHeightPercent;
        }
        set {
            float v = Mathf.Clamp01(value);
            if (Mathf.Approximately(delegateeContentHeightPercent, v)) {
                return;
            }
            delegateeContentHeightPercent = v;
            needsLayout = true;
        }
    }

    // The percentage of the available height allocated to the Image.
    public float ImageHeightPercent {
        get {
            return imageHeightPercent;
        }
        set {
            float v = Mathf.Clamp01(value);
            if (Mathf.Approximately(imageHeightPercent, v)) {
                return;
            }
            imageHeightPercent = v;
            needsLayout = true;
        }
    }

    // Controls how the message content is distributed horizontally
    // within each line.  This setter/getter should be used instead of
    // that from the underlying text style instance.
    public TextAnchor MessageAlignment {
        get {
            return messageAlignment;
        }
        set {
            messageAlignment = value;
            // The style is created on the first Render; until then only the field is kept, and
            // Render applies it.
            if (textContentStyle != null) {
                textContentStyle.alignment = value;
            }
        }
    }

    // Private state. -----

    private readonly GUIContent textContent = new GUIContent("");
    private readonly IList<Button> buttons = new List<Button>();
    private Grid grid = new Grid();

    private string title = "";
    private int titleFontSize = 12;
    private int textContentFontSize = 12;
    private bool needsLayout = true;
    private float contentMaxScreenWidthPercent = 0.3f;
    private float? contentMinScreenWidthPercent;
    private float contentMarginPercent = 0.01f;
    private float contentAspectRatio = 0.625f;
    private Vector2 textContentScrollPos = Vector2.zero;
    private Vector2 textContentSize = Vector2.zero;
    private Vector2 delegateeContentScrollPos = Vector2.zero;
    private Vector2 delegateeContentSize = Vector2.zero;
    private Texture image;
    private float textContentHeightPercent = 0.2f;
    private float delegateeContentHeightPercent = 0.3f;
    private float imageHeightPercent = 0.3f;
    private Vector2 imageScaledSize = Vector2.zero;
    private Vector2 imageScrollPos = Vector2.zero;
    private Vector2 anchorRangedPos = new Vector2(0.5f, 0.5f);
    private TextAnchor anchorType = TextAnchor.MiddleCenter;
    private IDelegate delegatee;

    private int windowId = -1;

    private TeldeTix.UnityEngine.GUIStyle textContentStyle;
    private Vector2 textContentOriginalOffset;
    private int? buttonFontMinSize;
    private int? buttonFontMaxSize;

    private TeldeTix.UnityEngine.GUIStyle windowStyle;

    private Rect textContentScrollViewRect;
    private Rect delegateeContentScrollViewRect;
    private Rect imageScrollViewRect;
    private GUIStyle verticalScrollbarStyle;
    
    private TextAnchor messageAlignment;
    private Rect windowRect;
    private int lastScreenWidth;
    private int lastScreenHeight;

    // Lays out the dialog when needed and draws its window.
    public void Render() {
        if (windowStyle == null) {
            windowStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.window);
            windowStyle.normal.textColor = new Color(1f, 1f, 1f, 1f);
            windowStyle.onNormal.textColor = new Color(1f, 1f, 1f, 1f);
            windowStyle.onHover.textColor = new Color(1f, 1f, 1f, 1f);
        }

        if (textContentStyle == null) {
            textContentStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.label);
            textContentStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);
            textContentStyle.hover.textColor = textContentStyle.normal.textColor;
            textContentStyle.active.textColor = textContentStyle.normal.textColor;
            textContentStyle.focused.textColor = textContentStyle.normal.textColor;
            textContentStyle.onNormal.textColor = textContentStyle.normal.textColor;
            textContentStyle.onHover.textColor = textContentStyle.normal.textColor;
            textContentStyle.onActive.textColor = textContentStyle.normal.textColor;
            textContentStyle.onFocused.textColor = textContentStyle.normal.textColor;
            textContentStyle.clipping = TextClipping.Overflow;
            textContentStyle.wordWrap = true;
            textContentStyle.alignment = messageAlignment;
            textContentOriginalOffset = textContentStyle.contentOffset;
        }

        if (verticalScrollbarStyle == null) {
            verticalScrollbarStyle = GUI.skin.verticalScrollbar;
        }


        // Screen size is compared with a tolerance of one pixel, so a resize of 2 or more pixels
        // on either axis forces a new layout while a 1-pixel jitter does not. The check runs
        // before the IsShown test, so a hidden dialog still notes the new size and lays out again
        // when shown.
        int aspectDeltaW = Screen.width - lastScreenWidth;
        int aspectDeltaH = Screen.height - lastScreenHeight;
        if (aspectDeltaW < -1 || aspectDeltaW > 1 ||
            aspectDeltaH < -1 || aspectDeltaH > 1)
        {
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
            needsLayout = true;
        }

        if (!IsShown) {
            return;
        }

        if (needsLayout) {
            // needsLayout stays set when Layout returns false, so the layout is retried on the
            // next Render call, for example while the grid still needs layout or the styles are
            // not yet created.
            if (Layout()) {
                needsLayout = false;
            }
        }

        if (ModalWindow) {
            windowRect = GUI.ModalWindow(windowId, windowRect, WindowFunc,
                                         title, windowStyle.Internal);
        }
        else {
            // int id, Rect clientRect, GUI.WindowFunction() func, string text
            windowRect = GUI.Window(windowId, windowRect, WindowFunc,
                                    title, windowStyle.Internal);
        }
    }

    // Draws the dialog's contents inside the window.
    private void WindowFunc(int id) {
        bool prevGUIEnabledState = GUI.enabled;
        GUI.enabled = WindowGUIEnabled;

        // Text content.
        Rect textContentFrame = new Rect();
        textContentFrame.size = textContentSize;
        // The label is drawn in a frame of the wrapped size inside a scroll view of the allowed
        // height, so a longer message scrolls.
        textContentScrollPos = GUI.BeginScrollView(textContentScrollViewRect,
                                                   textContentScrollPos,
                                                   textContentFrame);
        GUI.Label(textContentFrame, textContent, textContentStyle.Internal);
        GUI.EndScrollView();

        // Delegatee content.
        if (delegatee != null) {
            delegateeContentScrollPos = GUI.BeginScrollView(delegateeContentScrollViewRect,
                                                            delegateeContentScrollPos,
                                                            new Rect{ size = delegateeContentSize });
            {
                Rect delegateeFrame = new Rect();
                // The delegatee frame is as tall as the visible area and follows the scroll
                // position, so Render receives the visible window of its content.
                delegateeFrame.position = delegateeContentScrollPos;
                delegateeFrame.width = delegateeContentSize.x;
                delegateeFrame.height = delegateeContentScrollViewRect.height;

                delegatee.Render(delegateeFrame);
            }
            GUI.EndScrollView();
        }

        // Grid. 
        {
            grid.Render();
        }

        // Image. 
        if (image != null) {
            Rect imageFrame = new Rect{ size = imageScaledSize };
            imageScrollPos =
                GUI.BeginScrollView(imageScrollViewRect,
                                    imageScrollPos,
                                    imageFrame,
                                    false,
                                    imageFrame.width < imageScrollViewRect.width);
            GUI.DrawTexture(imageFrame, image);
            GUI.EndScrollView();
        }

        // Buttons.
        for (int i = 0; i < buttons.Count; ++i) {
            if (buttons[i].impl == null || buttons[i].visible == false) {
                continue;
            }
            if (buttons[i].impl.Click() &&
                    buttons[i].click != null) {
                buttons[i].click();
            }
        }

        // The enabled state is restored before DragWindow, so the window stays draggable when its
        // contents are disabled.
        GUI.enabled = prevGUIEnabledState;
        Rect dragWindowFrame = new Rect();
        // The drag area covers the whole title bar height; its width is set wide so it covers any
        // window width.
        dragWindowFrame.width = 10000;
        dragWindowFrame.height = windowStyle.padding.top;
        GUI.DragWindow(dragWindowFrame);
    }

    // Measures and possibly shifts a GUIStyle's content offset to compensate for
    // the spacing between the highest cap letter and descender letters.
    // For fonts with a large descender, the text content appears slightly
    // higher than the center of the button.
    public static void AdjustTextContentOffset(GUIStyle style) {
        CharacterInfo info;

        string descenderText = "Qgjpqy";
        float maxDescender = 0f;
        for (int i = 0; i < descenderText.Length; ++i) {
            if (!style.font.GetCharacterInfo(descenderText[i], out info)) {
                continue;
            }

            // vert.y plus vert.height is the lowest point of the glyph relative to the baseline,
            // so its absolute value is used as the descender depth.
            float descender = Mathf.Abs(info.vert.y + info.vert.height);
            if (descender > maxDescender) {
                maxDescender = descender;
            }
        }

        string capHeightText = "AaBbCcDdEeFfXxZz";
        float maxCapHeight = 0f;
        for (int i = 0; i < capHeightText.Length; ++i) {
            if (!style.font.GetCharacterInfo(capHeightText[i], out info)) {
                continue;
            }

            float capHeight = Mathf.Abs(info.vert.y + info.vert.height);
            if (capHeight > maxCapHeight) {
                maxCapHeight = capHeight;
            }
        }

        // The text is moved up only when the descender is deeper than the capital measure, by
        // their difference.
        if (maxDescender > maxCapHeight) {
            float amt = maxDescender - maxCapHeight;
            style.contentOffset = new Vector2(style.contentOffset.x,
                                              style.contentOffset.y - amt);
        }
    }

    // Returns true if the layout calculations are successful.  The might not be
    // possible if CalcSize, CalcHeight methods fail while the UI is still
    // initializing.  Other methods in this class and its members use this method
    // to request that it be called again.
    private bool Layout() {
        if (windowStyle == null) {
            return false;
        }

        // With no message, the text style and scrollbar style are not needed, so Layout can go on
        // without them.
        if (!String.IsNullOrEmpty(textContent.text)) {
            if (textContentStyle == null || verticalScrollbarStyle == null) {
                return false;
            }
        }

        Texture2D windowBackground = Resources.Load<Texture2D>(
                                           "gui/ModifiedSkin/window");
        windowStyle.font = DefaultFontProvider.GetFont(titleFontSize);
        windowStyle.padding.left = 6;
        windowStyle.padding.right = 6;
        windowStyle.padding.top = 18;
        windowStyle.padding.bottom = 6;
        windowStyle.border.left = 6;
        windowStyle.border.right = 6;
        windowStyle.border.top = 18;
        windowStyle.border.bottom = 6;
        windowStyle.contentOffset = new Vector2(0,
                                                -windowStyle.padding.top
                                                    + 6 /* bottom padding  */);
        if (!String.IsNullOrEmpty(title)) {
            // Adjust the padding, border, and image as necessary
            // to fit large window titles.
            Vector2 titleSize = windowStyle.CalcSize(new GUIContent(title));
            // The title height is taken minus the vertical padding before checking whether it fits
            // the title bar.
            titleSize.y -= windowStyle.padding.top + windowStyle.padding.bottom;
            windowStyle.contentOffset = new Vector2(0,
                                             (-windowStyle.padding.top + 6 /* padding  */)
                                             /2 - titleSize.y/2);

            // If the title plus two thirds of a line is taller than the title bar, a taller
            // background is used and the bar grows by 17 pixels, up to twice.
            if (titleSize.y + windowStyle.lineHeight/3f*2f > windowStyle.padding.top) {
                windowBackground = Resources.Load<Texture2D>(
                                       "gui/ModifiedSkin/window_x2");
                windowStyle.border.top += 17;
                windowStyle.padding.top += 17;
                windowStyle.contentOffset = new Vector2(0,
                                                 (-windowStyle.padding.top + 6 /* padding  */)
                                                 /2 - titleSize.y/2);

                if (titleSize.y + windowStyle.lineHeight/3f*2f > windowStyle.padding.top) {
                    windowBackground = Resources.Load<Texture2D>(
                                           "gui/ModifiedSkin/window_x3");
                    windowStyle.border.top += 17;
                    windowStyle.padding.top += 17;
                    windowStyle.contentOffset = new Vector2(0,
                                                     (-windowStyle.padding.top + 6 /* padding  */)
                                                     /2 - titleSize.y/2);
                }
            }
        }
        windowStyle.normal.background = windowBackground;

        // To set the background for the ModalWindow we must configure all almost all
        // states.
        windowStyle.normal.background = windowBackground;
        windowStyle.onNormal.background = windowBackground;
        windowStyle.onHover.background = windowBackground;

        Vector2 contentFrameSize = new Vector2();
        // The first estimate of the content frame is the maximum screen-width fraction and its
        // height follows the aspect ratio. For example, a 1920-pixel screen with 0.3 and 0.625
        // gives 576 by 922.
        contentFrameSize.x = Mathf.Ceil(Screen.width * contentMaxScreenWidthPercent);
        contentFrameSize.y = Mathf.Ceil(contentFrameSize.x / contentAspectRatio);

        windowRect.size = contentFrameSize;
        windowRect.height += windowStyle.padding.top + windowStyle.padding.bottom;
        windowRect.width += windowStyle.padding.left + windowStyle.padding.right;
        // If the window with padding would be taller than the screen, the content height is shrunk
        // by the overflow and the width is derived from the new height, so the estimate fits on
        // the screen and keeps the aspect ratio.
        if (windowRect.height > Screen.height) {
            contentFrameSize.y -= windowRect.height - Screen.height;
            contentFrameSize.x = Mathf.Ceil(contentFrameSize.y * contentAspectRatio);
        }

        // Use the smaller of the screen's width and height to calculate the
        // margin around and between the elements of the dialog.

        float marginX = Screen.width * contentMarginPercent;
        float marginY = Screen.height * contentMarginPercent;
        // The margin is the content margin fraction of the smaller screen side, rounded up. For
        // example, 1920 by 1080 at 0.01 gives ceil(min(19.2, 10.8)) = 11.
        float margin = Mathf.Ceil(Mathf.Min(marginX, marginY));

        Vector2 contentExtentAllowed = new Vector2(contentFrameSize.x - 2f*margin,
                                                   contentFrameSize.y - 2f*margin);

        // Buttons have first priority on the vertical space.
        Vector2 buttonsSize = Vector2.zero;
        int numVisibleButtons = 0;
        // Group consecutive visible buttons and spacers.
        List<ButtonGroup> buttonGroups = new List<ButtonGroup>();
        // Consecutive visible buttons form one group and consecutive visible spacers another;
        // hidden entries are skipped, so two spacers split by a hidden button merge into one
        // group.
        for (int i = 0; i < buttons.Count; ++i) {
            if (buttons[i].visible == true) {
                if (buttons[i].impl == null) {
                    if (buttonGroups.Count > 0) {
                        var arg = buttonGroups[buttonGroups.Count - 1];
                        if (arg.isSpacer == false){
                            arg = new ButtonGroup
                            {
                                isSpacer = true,
                                startIndex = i,
                                size = 1
                            };
                            buttonGroups.Add(arg);
                        }
                        else {
                            arg.size += 1;
                            buttonGroups[buttonGroups.Count - 1] = arg;
                        }
                    }
                    else {
                        buttonGroups.Add(new ButtonGroup
                        {
                            isSpacer = true,
                            startIndex = i,
                            size = 1
                        });
                    }
                }
                else {
                    numVisibleButtons += 1;
                    if (buttonGroups.Count > 0) {
                        var arg = buttonGroups[buttonGroups.Count - 1];
                        if (arg.isSpacer == true) {
                            arg = new ButtonGroup
                            {
                                isSpacer = false,
                                startIndex = i,
                                size = 1
                            };
                            buttonGroups.Add(arg);
                        }
                        else {
                            arg.size += 1;
                            buttonGroups[buttonGroups.Count - 1] = arg;
                        }
                    }
                    else {
                        buttonGroups.Add(new ButtonGroup
                        {
                            isSpacer = false,
                            startIndex = i,
                            size = 1
                        });
                    }
                }
            }
        }
        Vector2 buttonsOrigin;
        if (numVisibleButtons > 0) {
            int buttonsMinFontSize = int.MaxValue;
            // The starting width counts the gaps of half a margin, rounded up, between visible
            // buttons. For example, three buttons with margin 11 give 2 * 6 = 12.
            buttonsSize.x = (numVisibleButtons - 1) * Mathf.Ceil(margin / 2f);

            float[] actualWidths = new float[buttons.Count];
            for (int i = 0; i < buttons.Count; ++i) {
                if (buttons[i].impl == null || buttons[i].visible == false) {
                    continue;
                }
                int actualFontSize;
                Vector2 pref = buttons[i].impl.GetSizeThatFits(contentExtentAllowed.x,
                                                               null,
                                                               buttonFontMinSize,
                                                               buttonFontMaxSize,
                                                               out actualFontSize);
                buttonsSize.x += pref.x;
                if (actualFontSize < buttonsMinFontSize) {
                    buttonsMinFontSize = actualFontSize;
                }
                if (pref.y > buttonsSize.y) {
                    buttonsSize.y = pref.y;
                }

                actualWidths[i] = pref.x;
            }

            // When the buttons together are wider than the content, each button is measured again
            // with a share of the width in proportion to its first measured width. For example,
            // widths 300 and 200 (sum 500) in a 400-pixel content get 240 and 160.
            if (buttonsSize.x > contentExtentAllowed.x) {
                float sum = buttonsSize.x;

                buttonsMinFontSize = int.MaxValue;
                buttonsSize.x = (numVisibleButtons - 1) * Mathf.Ceil(margin / 2f);
                buttonsSize.y = 0;

                for (int i = 0; i < buttons.Count; ++i) {
                    if (buttons[i].impl == null || buttons[i].visible == false) {
                        continue;
                    }
                    int actualFontSize;
                    // The shares are computed from the first widths; the sum includes the gaps, so
                    // the shares add up to less than the full content width.
                    Vector2 pref = buttons[i].impl.GetSizeThatFits(contentExtentAllowed.x * actualWidths[i] / sum,
                                                                   null,
                                                                   buttonFontMinSize,
                                                                   buttonFontMaxSize,
                                                                   out actualFontSize);
                    buttonsSize.x += pref.x;
                    if (actualFontSize < buttonsMinFontSize) {
                        buttonsMinFontSize = actualFontSize;
                    }
                    if (pref.y > buttonsSize.y) {
                        buttonsSize.y = pref.y;
                    }

                    actualWidths[i] = pref.x;
                }
            }
            // This origin is provisional, placing the buttons at the bottom right of the first
            // content estimate; the final positions are set again near the end of Layout once the
            // real content size is known.
            buttonsOrigin = new Vector2(margin + contentExtentAllowed.x - buttonsSize.x,
                                        margin + contentExtentAllowed.y - buttonsSize.y);

            for (int i = 0; i < buttons.Count; ++i) {
                if (buttons[i].impl == null || buttons[i].visible == false) {
                    continue;
                }

                // Every visible button is given the smallest font size chosen by any of them, with
                // min and max set equal, so the whole row uses one font size.
                buttons[i].impl.Configure(new TeldeTix.Widgets.Primitives.PushButton.Parameters{
                    FontMinSize = buttonsMinFontSize,
                    FontMaxSize = buttonsMinFontSize
                });

                buttons[i].impl.Size = new Vector2(actualWidths[i], buttonsSize.y);
                buttons[i].impl.AnchorOrigin = buttonsOrigin;
                buttonsOrigin.x += actualWidths[i] + Mathf.Ceil(margin / 2f);
            }
        }

        // The vertical space left for the message, delegatee, grid and image. The buttons take
        // theirs first, with twice the margin above them.
        float availableExtentMounty = contentExtentAllowed.y;
        int elementCount = 0;
        if (buttonsSize.y > 0) {
            availableExtentMounty -= buttonsSize.y + margin*2;
        }

        if (image != null) {
            elementCount += 1;
        }
        if (grid.NumVisibleElements > 0) {
            elementCount += 1;
        }
        if (!String.IsNullOrEmpty(textContent.text)) {
            elementCount += 1;
        }
        if (delegatee != null) {
            elementCount += 1;
        }

        // Apply margins between the elements vertically as well.
        if (elementCount > 1) {
            // One margin goes between each pair of stacked elements. For example, three elements
            // with a 10-pixel margin use 20 pixels.
            availableExtentMounty -= margin * (elementCount - 1);
        }

        textContentSize = Vector2.zero;
        textContentScrollViewRect.x = margin + windowStyle.padding.left;
        textContentScrollViewRect.y = windowStyle.padding.top + margin;
        textContentScrollViewRect.size = textContentSize;

        // Text content size.
        Vector2 textSize = Vector2.zero;
        if (!String.IsNullOrEmpty(textContent.text)) {
            textContentStyle.font = DefaultFontProvider.GetFont(textContentFontSize);
            textContentStyle.contentOffset = textContentOriginalOffset;
            AdjustTextContentOffset(textContentStyle.Internal);

            textContentSize.x = contentExtentAllowed.x;
            float maxTextHeight = Mathf.Ceil(textContentHeightPercent * availableExtentMounty);
            textContentSize.y = textContentStyle.CalcHeight(textContent, textContentSize.x);
            textContentScrollViewRect.size = textContentSize;

            // If the content height is greater than the maximum allowed,
            // then reduce the calculated width to accomodate the
            // vertical scroll bar width.
            if (textContentSize.y > maxTextHeight) {
                textContentScrollViewRect.height = maxTextHeight;
                textContentSize.x = contentExtentAllowed.x - verticalScrollbarStyle.fixedWidth - 1.0f;   
                textContentSize.y = textContentStyle.CalcHeight(textContent, textContentSize.x);
            }
            // The unwrapped size of the message is kept so that a dialog holding only the message
            // can shrink to the width the text needs.
            textSize = textContentStyle.CalcSize(textContent);
        }

        // Delegatee content size.
        delegateeContentSize = Vector2.zero;
        delegateeContentScrollViewRect.size = delegateeContentSize;
        Vector2 delegateeSize = Vector2.zero;
        if (delegatee != null) {
            delegateeContentSize.x = contentExtentAllowed.x;
            float maxContentHeight = Mathf.Ceil(delegateeContentHeightPercent * availableExtentMounty);
            delegatee.Layout(delegateeContentSize.x, margin, out delegateeContentSize.y);
            delegateeContentScrollViewRect.size = delegateeContentSize;

            // If the content height is greater than the maximum allowed,
            // then reduce the calculated width to accomodate the
            // vertical scroll bar width.
            if (delegateeContentSize.y > maxContentHeight) {
                delegateeContentScrollViewRect.height = maxContentHeight;
                delegateeContentSize.x = contentExtentAllowed.x - verticalScrollbarStyle.fixedWidth - 1.0f;
                delegatee.Layout(delegateeContentSize.x,
                                 margin,
                                 out delegateeContentSize.y);
            }
            // The delegatee's intrinsic size is used later to narrow a dialog whose only element
            // is the delegatee.
            delegateeSize = delegatee.CalculateContentIntrinsicSize();
        }

        // Image scaled size.
        imageScaledSize = Vector2.zero;
        imageScrollViewRect.size = imageScaledSize;
        if (image != null) {
            // The image keeps its aspect ratio: its height follows from the allowed width. For
            // example, an image of 200 by 100 at width 400 is 200 high. An image with zero height
            // yields an infinite ratio here.
            float imageAspectRatio = (float)image.width / (float)image.height;
            imageScaledSize.x = contentExtentAllowed.x;
            float maxImageHeight = Mathf.Ceil(imageHeightPercent * availableExtentMounty);
            imageScaledSize.y = Mathf.Ceil(imageScaledSize.x / imageAspectRatio);
            imageScrollViewRect.size = imageScaledSize;
            // If the content height is greater than the maximum allowed,
            // then reduce the calculated width to accomodate the
            // vertical scroll bar width.
            if (imageScaledSize.y > maxImageHeight) {
                imageScrollViewRect.height = maxImageHeight;
                imageScaledSize.x = contentExtentAllowed.x - verticalScrollbarStyle.fixedWidth - 1.0f;
                imageScaledSize.y = Mathf.Ceil(imageScaledSize.x / imageAspectRatio);
            }
        }

        // Calculate the grid's frame size across the remaining height.  The
        // area not occupied by the window titlebar, buttons, and non-grid
        // elements will allow the grid to expand vertically.
        Rect gridFrameRect = new Rect();
        gridFrameRect.x = margin;
        gridFrameRect.y = margin;
        gridFrameRect.size = contentExtentAllowed;
        if (textContentScrollViewRect.height > 0) {
            float dy = margin + textContentScrollViewRect.height;
            gridFrameRect.y += dy;
            gridFrameRect.height -= dy;
        }
        if (delegateeContentScrollViewRect.height > 0) {
            float dy = margin + delegateeContentScrollViewRect.height;
            gridFrameRect.y += dy;
            gridFrameRect.height -= dy;
        }
        if (imageScrollViewRect.height > 0) {
            float dy = margin + imageScrollViewRect.height;
            // The image sits below the grid, so its height reduces the grid's frame without moving
            // the grid's top; the same holds for the buttons below.
            gridFrameRect.height -= dy;
        }
        if (buttonsSize.y > 0) {
            float dy = margin*2 + buttonsSize.y;
            gridFrameRect.height -= dy;
        }
        grid.ElementForceExpandWidth = false;
        grid.FrameSize = gridFrameRect.size;
        grid.AnchorOrigin = gridFrameRect.position;
        Rect gridBounds = grid.Bounds;
        // The result of the whole layout depends on the grid having finished its own layout when
        // its Bounds were read; if it has not, the sizes are still applied but Layout reports
        // failure so Render tries again.
        bool didWindowLayout = !grid.NeedsLayout;

        // We can calculate a minimum width but we'll have to re-calculate
        // the text width.
        float? minWidth = contentMinScreenWidthPercent == null ? (float?)null
                            : Mathf.Ceil(Screen.width * (float)contentMinScreenWidthPercent) - 2f*margin;
        // The minimum content width is the larger of the buttons' total width and the optional
        // minimum screen-width fraction less the two margins; without that fraction, it is the
        // buttons' width.
        float minContentWidth = Mathf.Max(buttonsSize.x, minWidth ?? buttonsSize.x);

        // A grid narrower than the minimum width is laid out again with its elements forced to
        // expand, so that it fills the width taken by the buttons or the minimum.
        if (gridBounds.width > 0 && gridBounds.width < minContentWidth) {
            // Force this size if smaller and re-calculate the grid's
            // bounded rectangle's actual width.
            gridFrameRect.width = minContentWidth;
            grid.ElementForceExpandWidth = true;
            grid.FrameSize = gridFrameRect.size;
            grid.AnchorOrigin = gridFrameRect.position;
            gridBounds = grid.Bounds;
        }

        // Decide the maximum width of all the elements by calculating the
        // largest possible content width of all the elements.
        bool makeContentMaximum = false;
        // The final content width is chosen in priority order: the grid's width, then the minimum
        // width when there are buttons, then the optional minimum, then, for a lone message or
        // delegatee, its intrinsic width. When none applies, the first estimate stays.
        if (gridBounds.width > 0) {
            contentExtentAllowed.x = gridBounds.width;
            makeContentMaximum = true;
        }
        else if (buttonsSize.x > 0) {
            contentExtentAllowed.x = minContentWidth;
            makeContentMaximum = true;
        }
        else if (minWidth != null && contentExtentAllowed.x < minWidth) {
            contentExtentAllowed.x = (float)minWidth;
            makeContentMaximum = true;
        }                    
        else if (elementCount == 1) {
            if (!String.IsNullOrEmpty(textContent.text) &&
                    contentExtentAllowed.x > textSize.x)
            {
                contentExtentAllowed.x = textSize.x;
                makeContentMaximum = true;
            }
            else if (delegatee != null &&
                         contentExtentAllowed.x > delegateeSize.x)
            {
                contentExtentAllowed.x = delegateeSize.x;
                makeContentMaximum = true;
            }
        }

        // Recalculate each element's width based on the maximum width calculated.
        if (makeContentMaximum) {
            if (!String.IsNullOrEmpty(textContent.text)) {
                textContentSize.x = contentExtentAllowed.x;
                float maxTextHeight = Mathf.Ceil(textContentHeightPercent * availableExtentMounty);
                textContentSize.y = textContentStyle.CalcHeight(textContent, textContentSize.x);
                textContentScrollViewRect.size = textContentSize;

                // If the content height is greater than the maximum allowed,
                // then reduce the calculated width to accomodate the
                // vertical scroll bar width.
                if (textContentSize.y > maxTextHeight) {
                    textContentScrollViewRect.height = maxTextHeight;
                    textContentSize.x = contentExtentAllowed.x - verticalScrollbarStyle.fixedWidth - 1.0f;   
                    textContentSize.y = textContentStyle.CalcHeight(textContent, textContentSize.x);
                }
            }

            if (delegatee != null) {
                delegateeContentSize.x = contentExtentAllowed.x;
                float maxContentHeight = Mathf.Ceil(delegateeContentHeightPercent * availableExtentMounty);
                delegatee.Layout(delegateeContentSize.x,
                                 margin,
                                 out delegateeContentSize.y);
                delegateeContentScrollViewRect.size = delegateeContentSize;

                // If the content height is greater than the maximum allowed,
                // then reduce the calculated width to accomodate the
                // vertical scroll bar width.
                if (delegateeContentSize.y > maxContentHeight) {
                    delegateeContentScrollViewRect.height = maxContentHeight;
                    delegateeContentSize.x = contentExtentAllowed.x - verticalScrollbarStyle.fixedWidth - 1.0f;
                    delegatee.Layout(delegateeContentSize.x,
                                     margin,
                                     out delegateeContentSize.y);
                }
            }

            if (image != null) {
                float imageAspectRatio = (float)image.width / (float)image.height;
                imageScaledSize.x = contentExtentAllowed.x;
                float maxImageHeight = Mathf.Ceil(imageHeightPercent * availableExtentMounty);
                imageScaledSize.y = Mathf.Ceil(imageScaledSize.x / imageAspectRatio);
                imageScrollViewRect.size = imageScaledSize;
                // If the content height is greater than the maximum allowed,
                // then reduce the calculated width to accomodate the
                // vertical scroll bar width.
                if (imageScaledSize.y > maxImageHeight) {
                    imageScrollViewRect.height = maxImageHeight;
                    imageScaledSize.x = contentExtentAllowed.x - verticalScrollbarStyle.fixedWidth - 1.0f;
                    imageScaledSize.y = Mathf.Ceil(imageScaledSize.x / imageAspectRatio);
                } 
            }
        }

        // The content height is the sum of the shown elements with one margin between them and two
        // margins above the buttons; an element of zero height adds neither height nor margin.
        contentExtentAllowed.y = 0;
        if (textContentScrollViewRect.height > 0) {
            if (contentExtentAllowed.y > 0) {
                contentExtentAllowed.y += margin;
            }
            contentExtentAllowed.y += textContentScrollViewRect.height;
        }
        if (delegateeContentScrollViewRect.height > 0) {
            if (contentExtentAllowed.y > 0) {
                contentExtentAllowed.y += margin;
            }
            contentExtentAllowed.y += delegateeContentScrollViewRect.height;
        }
        if (gridBounds.height > 0) {
            if (contentExtentAllowed.y > 0) {
                contentExtentAllowed.y += margin;
            }
            contentExtentAllowed.y += gridBounds.height;
        }
        if (imageScrollViewRect.height > 0) {
            if (contentExtentAllowed.y > 0) {
                contentExtentAllowed.y += margin;
            }
            contentExtentAllowed.y += imageScrollViewRect.height;
        }
        if (buttonsSize.y > 0) {
            if (contentExtentAllowed.y > 0) {
                contentExtentAllowed.y += margin*2;
            }
            contentExtentAllowed.y += buttonsSize.y;
        }

        // Adjust the contentFrameSize to be proportionate to the
        // required size of the text.
        contentFrameSize.x = contentExtentAllowed.x + 2f*margin;
        // The target window height follows the aspect ratio from the final width, capped at the
        // screen height, and includes the vertical padding so that the height left for elements
        // can be taken from it.
        contentFrameSize.y = Mathf.Floor(contentFrameSize.x / contentAspectRatio)
                                + windowStyle.padding.top + windowStyle.padding.bottom;
        if (contentFrameSize.y > Screen.height) {
            contentFrameSize.y = Screen.height;
        }

        // Distribute any height left by the ContentAspectRatio to the
        // message, the delegatee and the image.
        float heightForElements = Mathf.Floor(contentFrameSize.y
                                                - (windowStyle.padding.top
                                                    + windowStyle.padding.bottom)
                                                    - (contentExtentAllowed.y + 2f*margin));
        if (heightForElements > 0 && !String.IsNullOrEmpty(textContent.text)) {
            float dy = Mathf.Min(textContentSize.y - textContentScrollViewRect.height,
                                 heightForElements);
            if (dy > 0)
            {
                textContentScrollViewRect.height += dy;
                heightForElements -= dy;

                // Ensure that the scrollbar isn't shown if there's extra
                // space.
                if (textContentSize.y - textContentScrollViewRect.height < 1) {
                    textContentSize.x = contentExtentAllowed.x;
                    textContentSize.y = textContentStyle.CalcHeight(textContent, textContentSize.x);
                    textContentScrollViewRect.size = textContentSize;
                }
            }
        }
        if (heightForElements > 0 && delegatee != null) {
            float dy = Mathf.Min(delegateeContentSize.y - delegateeContentScrollViewRect.height,
                                 heightForElements);
            if (dy > 0)
            {
                delegateeContentScrollViewRect.height += dy;
                heightForElements -= dy;

                // Ensure that the scrollbar isn't shown if there's extra
                // space.
                if (delegateeContentSize.y - delegateeContentScrollViewRect.height < 1) {
                    delegateeContentSize.x = contentExtentAllowed.x;
                    delegatee.Layout(delegateeContentSize.x,
                                     margin,
                                     out delegateeContentSize.y);
                    delegateeContentScrollViewRect.size = delegateeContentSize;
                }
            }
        }

        if (heightForElements > 0 && image != null) {
            float imageAspectRatio = (float)image.width / (float)image.height;
            Vector2 imageTrue = new Vector2();
            imageTrue.x = contentExtentAllowed.x;
            imageTrue.y = Mathf.Ceil(imageTrue.x / imageAspectRatio);

            float dy = heightForElements;
            // The image grows to its height at full width when the spare height allows; otherwise
            // to its scaled height if that fits; otherwise it takes all the spare height.
            if (heightForElements >= imageTrue.y - imageScrollViewRect.height) {
                dy = imageTrue.y - imageScrollViewRect.height;
            }
            else if (heightForElements >= imageScaledSize.y - imageScrollViewRect.height) {
                dy = imageScaledSize.y - imageScrollViewRect.height;
            }
            if (dy > 0)
            {
                imageScrollViewRect.height += dy;
                heightForElements -= dy;

                // Ensure that the scrollbar isn't shown if there's extra
                // space.
                if (imageTrue.y - imageScrollViewRect.height < 1) {
                    imageScaledSize = imageTrue;
                    imageScrollViewRect.size = imageScaledSize;
                }
            }
        }

        // The content height is summed again because the spare height may have made the message,
        // delegatee or image taller.
        contentExtentAllowed.y = 0;
        if (textContentScrollViewRect.height > 0) {
            if (contentExtentAllowed.y > 0) {
                contentExtentAllowed.y += margin;
            }
            contentExtentAllowed.y += textContentScrollViewRect.height;
        }
        if (delegateeContentScrollViewRect.height > 0) {
            if (contentExtentAllowed.y > 0) {
                contentExtentAllowed.y += margin;
            }
            contentExtentAllowed.y += delegateeContentScrollViewRect.height;
        }
        if (gridBounds.height > 0) {
            if (contentExtentAllowed.y > 0) {
                contentExtentAllowed.y += margin;
            }
            contentExtentAllowed.y += gridBounds.height;
        }
        if (imageScrollViewRect.height > 0) {
            if (contentExtentAllowed.y > 0) {
                contentExtentAllowed.y += margin;
            }
            contentExtentAllowed.y += imageScrollViewRect.height;
        }
        if (buttonsSize.y > 0) {
            if (contentExtentAllowed.y > 0) {
                contentExtentAllowed.y += margin*2;
            }
            contentExtentAllowed.y += buttonsSize.y;
        }

        // Set element anchors.
        Vector2 elementAnchor = new Vector2();
        elementAnchor.x = margin + windowStyle.padding.left;
        elementAnchor.y = windowStyle.padding.top + margin;

        if (textContentScrollViewRect.height > 0) {
            float dy = margin + textContentScrollViewRect.height;
            elementAnchor.y += dy;
        }

        // Elements are stacked from the top in the order message, delegatee, grid, image, buttons;
        // each one advances the anchor only when it has height.
        delegateeContentScrollViewRect.position = elementAnchor;
        if (delegateeContentScrollViewRect.height > 0) {
            float dy = margin + delegateeContentScrollViewRect.height;
            elementAnchor.y += dy;
        }

        grid.AnchorOrigin = elementAnchor;
        if (gridBounds.height > 0) {
            float dy = margin + gridBounds.height;
            elementAnchor.y += dy;
        }

        imageScrollViewRect.position = elementAnchor;
        if (imageScrollViewRect.height > 0) {
            float dy = margin + imageScrollViewRect.height;
            elementAnchor.y += dy;
        }

        buttonsOrigin = new Vector2(margin + windowStyle.padding.left,
                                    elementAnchor.y + margin);
        int buttonCount = buttons.Count;
        // Horizontal placement of the buttons depends on the pattern of groups. One group of
        // buttons is pushed to the right edge. Two groups with a leading spacer are also
        // right-aligned, while buttons followed by a spacer stay left. Three groups with a spacer
        // in the middle split the row: buttons before the spacer go at the left and the rest at
        // the right. Three groups with buttons in the middle are centered. Four or more groups
        // fall back to left alignment.
        if (buttonGroups.Count >= 1 && buttonGroups.Count <= 3) {
            var buttonGroup = buttonGroups[0];
            if (buttonGroups.Count >= 2) {
                var otherButtonGroup = buttonGroups[1];
                if (buttonGroups.Count == 3) {
                    if (otherButtonGroup.isSpacer == true) {
                        // buttonCount marks the index where the right-hand part of a split row
                        // begins; the loop below jumps the origin there so the remaining buttons
                        // end flush with the right edge of the content.
                        buttonCount = otherButtonGroup.startIndex;
                    }
                    else {
                        buttonsOrigin.x += (contentExtentAllowed.x - buttonsSize.x)/2;
                    }
                }
                else {
                    if (buttonGroup.isSpacer == true) {
                        buttonsOrigin.x += contentExtentAllowed.x - buttonsSize.x;
                    }
                }
            }
            else {
                if (buttonGroup.isSpacer == false) {
                    buttonsOrigin.x += contentExtentAllowed.x - buttonsSize.x;
                }
            }
        }

        float remainingButtonWidth = buttonsSize.x;
        for (int i = 0; i < buttons.Count; ++i) {
            if (buttonCount == i) {
                // The origin is set so that the buttons not yet placed, together with their
                // half-margin gaps, end at the right edge of the content. For example, with
                // content width 400, left padding 6, margin 10 and 150 remaining, x = 10 + 6 + 400
                // - 150 = 266.
                buttonsOrigin.x = margin + windowStyle.padding.left +
                                      contentExtentAllowed.x - remainingButtonWidth;
            }
            if (buttons[i].impl == null || buttons[i].visible == false) {
                continue;
            }
            buttons[i].impl.AnchorOrigin = buttonsOrigin;
            float dx = buttons[i].impl.Size.x + Mathf.Ceil(margin / 2f);
            buttonsOrigin.x += dx;
            remainingButtonWidth -= dx;
        }

        windowRect.width = contentExtentAllowed.x + 2f*margin
                                + windowStyle.padding.left
                                + windowStyle.padding.right;
        windowRect.height = contentExtentAllowed.y + 2f*margin
                                + windowStyle.padding.top
                                + windowStyle.padding.bottom;
        SetWindowPosition();

        // Scroll positions reset to the top after each layout, since old offsets may not fit the
        // new sizes.
        textContentScrollPos = Vector2.zero;
        imageScrollPos = Vector2.zero;
        delegateeContentScrollPos = Vector2.zero;

        // The window has already been sized and placed even when false is returned; the next
        // successful Layout will size it again.
        return didWindowLayout;
    }

    /// <summary> A button at the bottom of the window, or a spacer when impl is null.</summary>
    private struct Button {
        public TeldeTix.Widgets.Primitives.PushButton impl;
        public Action click;
        public bool visible;
    }

    /// <summary> Information about sequences of buttons selectively separated
    /// by spacers, which are auto-assigned on each Layout call.</summary>
    private struct ButtonGroup {
        public int startIndex;
        public int size;
        public bool isSpacer;
    }
}
