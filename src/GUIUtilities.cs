using System;
using System.Collections.Generic;
using UnityEngine;

public class GUIUtilities : MonoBehaviour
{
    /// <summary>
    /// Defines the result of MessageBox, PromptDialogue etc.
    /// </summary>
    public abstract class DialogWindowResultBase<T>
    {
        public abstract void Close();

        //Window that these result was show on.
        public abstract UnityEngine.Rect ParentRect { get; set; }

        //Is that result window modal or not?
        public abstract bool IsModal { get; }

        public abstract string Title { get; set; }

        public abstract int WindowID { get; }

        public T Value
        {
            get { return result; }
            private set { }
        }

        protected T result;
    }

    /// <param name="text">
    /// A text to be shown on the button
    /// </param>
    /// <param name="value">
    /// A value that is associated with button
    /// </param>
    public struct ButtonAttributes
    {
        public string Text;
        public object Id;

        /// <summary>
        /// Converts to the DialogWindow button type, copying Text and Id field by field.
        /// </summary>
        public static implicit operator DialogWindow.ButtonAttributes(ButtonAttributes buttonAttributes)
        {
            return new DialogWindow.ButtonAttributes
            {
                Text = buttonAttributes.Text,
                Id = buttonAttributes.Id,
            };
        }

        /// <summary>
        /// Lets plain strings be used wherever button attributes are expected, with Id left null.
        /// </summary>
        public static implicit operator ButtonAttributes(string buttonText)
        {
            return new ButtonAttributes
            {
                Text = buttonText,
            };
        }
    }

    public abstract class DialogWindowResult<T> : DialogWindowResultBase<T>
    {
        protected abstract void BringToFrontAndFocus();

        protected abstract bool CancelBringToFrontAndFocus();

        public abstract bool GUIEnabled { get; protected set; }

        public abstract void SetButtonMaxHeight(float maxButtonHeight);

        public abstract void SetButtons(params ButtonAttributes[] buttonAttributes);

        public virtual void SetButtonsTitles(string[] buttonTitles)
        {
            // A null title array is passed through so SetButtons can report the error itself.
            if (buttonTitles == null)
            {
                SetButtons(null);
                return;
            }

            var attributes = new ButtonAttributes[buttonTitles.Length];
            for (int i = 0; i < buttonTitles.Length; ++i)
            {
                attributes[i] = new ButtonAttributes
                {
                    Text = buttonTitles[i],
                };
            }

            SetButtons(attributes);
        }

        public virtual object ValueId
        {
            get
            {
                return null;
            }
        }
    }

    public abstract class DialogWindowWithPopupsResult<T> : DialogWindowResultBase<T>
    {
        public abstract void AddButton(string title, string[] options, bool isScrollable = false, PromptDialog.ButtonAnchor anchor = global::PromptDialog.ButtonAnchor.Top);

        public abstract void AddButton(string title, bool closesDialogOnClick, PromptDialog.ButtonAnchor anchor = global::PromptDialog.ButtonAnchor.Top);

        public abstract void AddButtonSpacer(PromptDialog.ButtonAnchor anchor = global::PromptDialog.ButtonAnchor.Top);

        public abstract void SetButtonTitle(int buttonIndex, string title);

        public abstract void SetButtonMaxHeight(float maxButtonHeight);

        public abstract void SetMinimalHeight(float minHeight);
    }

    /// <summary>
    /// A base class that we use to represent results of MessageBox and PromptDialog calls.
    /// This class extends result classes with advanced functionality.
    /// </summary>
    private abstract class ExtendedDialogWindowResult<T> : DialogWindowResult<T>,
        IPrivate
    {
        protected const int windowIDOffset = 10;

        protected int index = -1;

        protected UnityEngine.Rect parentRect = new UnityEngine.Rect(0,0,0,0);
        protected DialogWindowModalityClass modalityClass = DialogWindowModalityClass.Count;

        public delegate void OnForceDialogWindowCloseDelegate(IPrivate sender);
        public event OnForceDialogWindowCloseDelegate ForceDialogWindowCloseHandler;

        public override void Close()
        {
            // Lets the owner remove this window. If nothing is subscribed, Close does nothing.
            if(ForceDialogWindowCloseHandler != null)
                ForceDialogWindowCloseHandler(this);
        }

        #region IPrivate implementation
        //These members are visible from within GUIUtilities class but invisible from outside.
        protected abstract bool Render();

        protected abstract void OnIndexSet();

        DialogWindowModalityClass IPrivate.ModalityClass { get { return modalityClass; } }

        bool IPrivate._IsModal { get { return IsModal; } }

        int IPrivate.Index
        {
            get
            {
                return index;
            }

            set
            {
                // OnIndexSet only runs when the value actually changes. Setting -1 on removal
                // therefore updates the WindowID once.
                if (index != value)
                {
                    index = value;
                    OnIndexSet();
                }
            }
        }

        void IPrivate.BringToFrontAndFocus()
        {
            BringToFrontAndFocus();
        }

        bool IPrivate.CancelBringToFrontAndFocus()
        {
            return CancelBringToFrontAndFocus();
        }

        bool IPrivate.GUIEnabled
        {
            get { return GUIEnabled; }

            set { GUIEnabled = value; }
        }

        bool IPrivate.OnGUI()
        {
            return Render();
        }

        #endregion
    }

    private abstract class ExtendedDialogWindowWithPopupsResult<T> : DialogWindowWithPopupsResult<T>,
        IPrivate
    {
        protected const int windowIDOffset = 10;

        protected int index = -1;

        protected UnityEngine.Rect parentRect = new UnityEngine.Rect(0, 0, 0, 0);
        protected DialogWindowModalityClass modalityClass = DialogWindowModalityClass.Count;

        public delegate void OnForceDialogWindowCloseDelegate(IPrivate sender);
        public event OnForceDialogWindowCloseDelegate ForceDialogWindowCloseHandler;

        public override sealed void Close()
        {
            if (ForceDialogWindowCloseHandler != null)
                ForceDialogWindowCloseHandler(this);
        }

        #region IPrivate implementation
        //These members are visible from within GUIUtilities class but invisible from outside.
        protected abstract void BringToFrontAndFocus();

        protected abstract bool CancelBringToFrontAndFocus();

        protected abstract bool Render();

        protected abstract void OnIndexSet();

        DialogWindowModalityClass IPrivate.ModalityClass { get { return modalityClass; } }

        bool IPrivate._IsModal { get { return IsModal; } }

        int IPrivate.Index
        {
            get
            {
                return index;
            }

            set
            {
                if (index != value)
                {
                    index = value;
                    OnIndexSet();
                }
            }
        }

        void IPrivate.BringToFrontAndFocus()
        {
            BringToFrontAndFocus();
        }

        bool IPrivate.CancelBringToFrontAndFocus()
        {
            return CancelBringToFrontAndFocus();
        }

        bool IPrivate.GUIEnabled
        {
            get;
            set;
        }

        bool IPrivate.OnGUI()
        {
            return Render();
        }
        #endregion
    }

    /// <summary>
    /// An implementation of private interface for MessageBox results.
    /// </summary>
    private class AdvancedDialogWindowResult : ExtendedDialogWindowResult<DialogWindow.ButtonType>
    {
        protected CustomDialogWindow dlgWindow;

        public AdvancedDialogWindowResult(string title, string message, DialogWindowModalityClass _modalityClass, DialogWindow.Type dialogType, bool isModal)
        {
            modalityClass = _modalityClass;
            result = DialogWindow.ButtonType.Unknown;
            dlgWindow = new CustomDialogWindow();
            parentRect = new UnityEngine.Rect(0, 0, Screen.width, Screen.height);
            dlgWindow.Init(parentRect, title, message, isModal, dialogType);
            dlgWindow.Build();
            dlgWindow.ShowWindow(true);
        }

        public AdvancedDialogWindowResult(string title, string message, float _messageWidthPercent, DialogWindowModalityClass _modalityClass, DialogWindow.Type dialogType, bool isModal)
        {
            modalityClass = _modalityClass;
            result = DialogWindow.ButtonType.Unknown;
            dlgWindow = new CustomDialogWindow();
            parentRect = new UnityEngine.Rect(0, 0, Screen.width, Screen.height);
            dlgWindow.Init(parentRect, title, message, isModal, dialogType, _messageWidthPercent);
            dlgWindow.Build();
            dlgWindow.ShowWindow(true);
        }

        public override object ValueId
        {
            get
            {
                return dlgWindow.Result;
            }
        }

        public override void SetButtons(ButtonAttributes[] buttonAttributes)
        {
            if (index < 0)
            {
                UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
            }
            else if (buttonAttributes == null)
            {
                UnityEngine.Debug.LogError("Null reference!");
            }
            else if (buttonAttributes.Length < 1 || buttonAttributes.Length > 4)
            {
                UnityEngine.Debug.LogError("There must be at least 1 title in the array but no more than 4!");
            }
            else
            {
                // Init and Build clear the bring-to-front flag, so the flag is saved first and
                // requested again after the rebuild. Without this, changing buttons on the topmost
                // window would lose focus.
                bool oldSetBringToFrontAndFocus = (dlgWindow.CancelBringToFrontAndFocus());

                // The window is rebuilt from its current title, message and type. Any width
                // percentage given in the constructor is not passed again here.
                dlgWindow.Init(parentRect, dlgWindow.Title, dlgWindow.Message, dlgWindow.IsModal, dlgWindow.DialogType);

                // Only 1 to 4 buttons are accepted (checked above), so each count maps to one
                // SetButtonsAttributes overload.
                if (buttonAttributes.Length == 4)
                {
                    dlgWindow.SetButtonsAttributes(buttonAttributes[0], buttonAttributes[1], buttonAttributes[2], buttonAttributes[3]);
                }
                else if (buttonAttributes.Length == 3)
                {
                    dlgWindow.SetButtonsAttributes(buttonAttributes[0], buttonAttributes[1], buttonAttributes[2]);
                }
                else if (buttonAttributes.Length == 2)
                {
                    dlgWindow.SetButtonsAttributes(buttonAttributes[0], buttonAttributes[1]);
                }
                else
                {
                    dlgWindow.SetButtonsAttributes(buttonAttributes[0]);
                }

                dlgWindow.Build();
                dlgWindow.ShowWindow(true);

                if (oldSetBringToFrontAndFocus)
                {
                    dlgWindow.BringToFrontAndFocus();
                }
            }
        }

        public override void SetButtonMaxHeight(float maxButtonHeight)
        {
            if(dlgWindow == null)
            {
                UnityEngine.Debug.LogWarning("Window dlg is NULL");
                return;
            }
            dlgWindow.MaxButtonHeight = maxButtonHeight;
        }

        public override UnityEngine.Rect ParentRect
        {
            get
            {
                return parentRect;
            }
            set
            {
                if (index < 0)
                {
                    UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
                }
                else
                {
                    // Positions and sizes are compared after flooring. A sub-pixel change does not
                    // trigger an expensive Init and Build, and does not store the new rect either.
                    bool mustRecalcWindowRect = (Mathf.FloorToInt(value.x) != Mathf.FloorToInt(parentRect.x));
                    if (!mustRecalcWindowRect)
                        mustRecalcWindowRect = (Mathf.FloorToInt(value.y) != Mathf.FloorToInt(parentRect.y));
                    if (!mustRecalcWindowRect)
                        mustRecalcWindowRect = (Mathf.FloorToInt(value.width) != Mathf.FloorToInt(parentRect.width));
                    if (!mustRecalcWindowRect)
                        mustRecalcWindowRect = (Mathf.FloorToInt(value.height) != Mathf.FloorToInt(parentRect.height));

                    if (mustRecalcWindowRect)
                    {
                        parentRect = value;
                        bool oldSetBringToFrontAndFocus = (dlgWindow.CancelBringToFrontAndFocus());

                        // Unlike SetButtons, this does not call ShowWindow, so the window keeps
                        // its current shown state.
                        dlgWindow.Init(parentRect, dlgWindow.Title, dlgWindow.Message, dlgWindow.IsModal, dlgWindow.DialogType);
                        dlgWindow.Build();

                        if (oldSetBringToFrontAndFocus)
                        {
                            dlgWindow.BringToFrontAndFocus();
                        }
                    }//if ( recalc )
                }//else            
            }//set
        }//ParentRect{get;set;}

        public override string Title
        {
            get
            {
                return (dlgWindow == null) ? string.Empty : dlgWindow.Title;
            }
            set
            {
                if (index < 0)
                {
                    UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
                }
                else
                {
                    bool oldSetBringToFrontAndFocus = (dlgWindow.CancelBringToFrontAndFocus());

                    dlgWindow.Init(parentRect, value, dlgWindow.Message, dlgWindow.IsModal, dlgWindow.DialogType);
                    dlgWindow.Build();

                    if (oldSetBringToFrontAndFocus)
                    {
                        dlgWindow.BringToFrontAndFocus();
                    }
                }
            }
        }

        protected override bool Render()
        {
            // Returns true while no button has been pressed. Returning false tells the group to
            // remove the window.
            result = dlgWindow.GUIWindow();
            return result == DialogWindow.ButtonType.Unknown;
        }

        public override bool IsModal
        {
            get { return dlgWindow.IsModal; }
        }

        protected override void OnIndexSet()
        {
            // IDs start at windowIDOffset. This keeps low window IDs free, presumably for other
            // GUI.Window users.
            dlgWindow.WindowID = windowIDOffset + index;
        }

        protected override sealed void BringToFrontAndFocus()
        {
            dlgWindow.BringToFrontAndFocus();
        }

        protected override sealed bool CancelBringToFrontAndFocus()
        {
            return dlgWindow.CancelBringToFrontAndFocus();
        }

        //Current GUIEnabled in GUI.enabled
        public override bool GUIEnabled { get; protected set; }

        public override int WindowID
        {
            get
            {
                // Reports -1 once the window has been hidden. This happens after a button press in
                // GUIWindow.
                return (dlgWindow != null) && (dlgWindow.IsShown()) ? dlgWindow.WindowID : -1;
            }
        }
    }

    private class DialogWindowPlaceHolderResult : ExtendedDialogWindowResult<DialogWindow.ButtonType>
    {
        readonly bool isModal = false;
        bool bringToFrontAndFocus = false;
        string title = "";
        int windowId = -1;
        bool isActive = true;

        public DialogWindowPlaceHolderResult(DialogWindowModalityClass _modalityClass, bool isModal)
        {
            modalityClass = _modalityClass;
            result = DialogWindow.ButtonType.Unknown;
            parentRect = new UnityEngine.Rect(0, 0, Screen.width, Screen.height);
            this.isModal = isModal;
        }

        public override object ValueId
        {
            get
            {
                return null;
            }
        }

        public override void SetButtons(ButtonAttributes[] buttonAttributes)
        {
            if (index < 0)
            {
                UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
            }
        }

        public override void SetButtonMaxHeight(float maxButtonHeight)
        {
            /*do nothing*/
        }

        public override void Close()
        {
            // isActive is cleared before the manager removes the entry, so WindowID reports -1
            // from here on.
            isActive = false;
            base.Close();
        }

        public override UnityEngine.Rect ParentRect
        {
            get { return parentRect; }
            set
            {
                if (index < 0)
                {
                    UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
                }
                else
                {
                    parentRect = value;
                }
            }
        }

        public override string Title
        {
            get { return title; }
            set
            {
                if (index < 0)
                {
                    UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
                }
                else
                {
                    title = value;
                }
            }
        }


        protected override bool Render()
        {
            // A placeholder draws nothing. It stays in its group, and blocks lower groups, until
            // Close clears isActive. The group then drops it on the next Render.
            return isActive && result == DialogWindow.ButtonType.Unknown;
        }

        public override bool IsModal
        {
            get { return isModal; }
        }

        protected override void OnIndexSet()
        {
            windowId = windowIDOffset + index;
        }

        protected override void BringToFrontAndFocus()
        {
            bringToFrontAndFocus = true;
        }

        protected override bool CancelBringToFrontAndFocus()
        {
            bool oldValue = bringToFrontAndFocus;
            bringToFrontAndFocus = false;
            return oldValue;
        }

        public override bool GUIEnabled { get; protected set; }

        public override int WindowID
        {
            get
            {
                return isActive ? windowId : -1;
            }
        }
    }

    /// <summary>
    /// An implementation of private interface for AdvancedPromptDialog class results.
    /// </summary>
    private class AdvancedPromptDialogResult : ExtendedDialogWindowResult<int>
    {
        protected CustomPromptDialog dlgWindow;

        public AdvancedPromptDialogResult(string title, string message, DialogWindowModalityClass _modalityClass, bool isModal)
        {
            result = -1;
            modalityClass = _modalityClass;
            dlgWindow = new CustomPromptDialog();
            parentRect = new UnityEngine.Rect(0, 0, Screen.width, Screen.height);
            dlgWindow.Title = title;
            dlgWindow.Text = message;
            dlgWindow.Visible = true;
            dlgWindow.Modal = isModal;
        }

        public override void SetButtons(ButtonAttributes[] buttonAttributes)
        {
            if (index < 0)
            {
                UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
            }
            else if (buttonAttributes == null)
            {
                UnityEngine.Debug.LogError("Null reference!");
            }
            else
            {
                dlgWindow.RemoveAllButtons();

                for (int i = 0; i < buttonAttributes.Length; ++i)
                {
                    // A button without an Id gets its array position as its Id. Render casts the
                    // returned value to int, so a supplied Id of another type would fail that
                    // cast.
                    dlgWindow.AddButton(
                        buttonAttributes[i].Text, (string[])null,
                        buttonAttributes[i].Id ?? i, false, global::PromptDialog.ButtonAnchor.Top);
                }
            }
        }

        public override void SetButtonMaxHeight(float maxButtonHeight)
        {
            if (dlgWindow == null)
            {
                UnityEngine.Debug.LogWarning("Window dlg is NULL");
                return;
            }
            dlgWindow.MaxButtonHeight = maxButtonHeight;
        }


        public override object ValueId
        {
            get
            {
                return dlgWindow.LastResult;
            }
        }

        public override UnityEngine.Rect ParentRect
        {
            get
            {
                return parentRect;
            }
            set
            {
                if (index < 0)
                {
                    UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
                }
                else
                {
                    parentRect = value;
                }
            }
        }

        protected override bool Render()
        {
            // A non-null value from the dialog means a button was pressed. The value is stored and
            // false is returned, so the window is removed.
            object input = dlgWindow.Render();
            bool retVal = true;

            if (input != null)
            {
                result = (int)input;
                retVal = false;
            }

            return retVal;
        }

        public override string Title
        {
            get
            {
                return (dlgWindow == null) ? string.Empty : dlgWindow.Title;
            }
            set
            {
                if (index < 0)
                {
                    UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
                }
                else
                {
                    dlgWindow.Title = value;
                }
            }
        }

        public override bool IsModal
        {
            get { return dlgWindow.Modal; }
        }

        protected override void OnIndexSet()
        {
            dlgWindow.WindowID = windowIDOffset + index;
        }

        protected override sealed void BringToFrontAndFocus()
        {
            dlgWindow.BringToFrontAndFocus();
        }

        protected override sealed bool CancelBringToFrontAndFocus()
        {
            return dlgWindow.CancelBringToFrontAndFocus();
        }

        //Current GUIEnabled in GUI.enabled
        public override bool GUIEnabled { get; protected set; }

        public override int WindowID
        {
            get
            {
                return (dlgWindow != null) && (dlgWindow.Visible) ? dlgWindow.WindowID : -1;
            }
        }
    }

    /// <summary>
    /// An implementation of private interface for AdvancedPromptDialog class results with popups.
    /// </summary>
    private class AdvancedPromptDialogResultWithPopups : ExtendedDialogWindowWithPopupsResult<Util.Pair<int, int>>
    {
        protected CustomPromptDialog dlgWindow;
        protected int buttonCount;

        public AdvancedPromptDialogResultWithPopups(string title, string message, DialogWindowModalityClass _modalityClass, bool isModal)
        {
            modalityClass = _modalityClass;
            result = new Util.Pair<int, int>(-1, -1);
            dlgWindow = new CustomPromptDialog();
            parentRect = new UnityEngine.Rect(0, 0, Screen.width, Screen.height);
            dlgWindow.Title = title;
            dlgWindow.Text = message;
            dlgWindow.Visible = true;
            dlgWindow.Modal = isModal;
        }

        public override void AddButton(string title, string[] options, bool isScrollable = false, PromptDialog.ButtonAnchor anchor = global::PromptDialog.ButtonAnchor.Top)
        {
            if (index < 0)
            {
                UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
            }
            else
            {
                // Buttons are numbered in the order they are added. Spacers do not take a number,
                // so the number matches the index used by SetButtonTitle only if that index counts
                // buttons the same way.
                dlgWindow.AddButton(title, options, buttonCount, isScrollable, anchor);
                ++buttonCount;
            }
        }

        public override void AddButton(string title, bool closesDialogOnClick, PromptDialog.ButtonAnchor anchor = global::PromptDialog.ButtonAnchor.Top)
        {
            if (index < 0)
            {
                UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
            }
            else
            {
                dlgWindow.AddButton(title, closesDialogOnClick, buttonCount, anchor);
                ++buttonCount;
            }
        }

        public override void AddButtonSpacer(PromptDialog.ButtonAnchor anchor = global::PromptDialog.ButtonAnchor.Top)
        {
            if (index < 0)
            {
                UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
            }
            else
            {
                dlgWindow.AddButtonSpacer(anchor);
            }
        }

        public override void SetButtonTitle(int buttonIndex, string title)
        {
            if (index < 0)
            {
                UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
            }
            else
            {
                dlgWindow.SetButtonTitle(buttonIndex, title);                
            }
        }

        public override void SetButtonMaxHeight(float maxButtonHeight)
        {
            if (index < 0)
            {
                UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
            }
            else
            {
                dlgWindow.MaxButtonHeight = maxButtonHeight;
            }
        }

        public override void SetMinimalHeight(float minHeight)
        {
            // Unlike the other setters here, this has no check that the window is still active.
            dlgWindow.MinimalHeight = minHeight;
        }

        public override UnityEngine.Rect ParentRect
        {
            get
            {
                return parentRect;
            }
            set
            {
                if (index < 0)
                {
                    UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
                }
                else
                {
                    parentRect = value;
                }
            }
        }

        protected override bool Render()
        {
            object input = dlgWindow.Render();
            bool retVal = true;

            if (input != null)
            {
                result.First = (int)input;
                result.Second = dlgWindow.SelectedOptionIndex;
                // A chosen option or a persistent button's toggle (Second >= 0) leaves the window
                // open; a closing button (Second -1) removes it.
                retVal = result.Second >= 0;
            }

            return retVal;
        }

        public override bool IsModal
        {
            get { return dlgWindow.Modal; }
        }

        public override string Title
        {
            get
            {
                return (dlgWindow == null) ? string.Empty : dlgWindow.Title;
            }
            set
            {
                if (index < 0)
                {
                    UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
                }
                else
                {
                    dlgWindow.Title = value;
                }
            }
        }

        protected override void OnIndexSet()
        {
            dlgWindow.WindowID = windowIDOffset + index;
        }

        protected override sealed void BringToFrontAndFocus()
        {
            dlgWindow.BringToFrontAndFocus();
        }

        protected override sealed bool CancelBringToFrontAndFocus()
        {
            return dlgWindow.CancelBringToFrontAndFocus();
        }

        public override int WindowID
        {
            get
            {
                return (dlgWindow != null) && (dlgWindow.Visible) ? dlgWindow.WindowID : -1;
            }
        }
    }

    public abstract class DialogWindowHandle
    {
        public abstract void Close();

        public abstract UnityEngine.Rect ParentRect { get; set; }

        public abstract bool IsModal { get; }

        public abstract string Title { get; set; }

        public abstract bool IsVisible { get; set; }

        public abstract void Relayout();
    }

    public abstract class CustomDialogWindowHandle : DialogWindowHandle
    {
        public delegate bool DrawDelegate(UnityEngine.Vector2 clientSize);
        public delegate bool GUILayoutDelegate(UnityEngine.Vector2 clientSize);
        public delegate UnityEngine.Vector2 LayoutDelegate(UnityEngine.Vector2 clientSize, out bool addBorders);

        protected DrawDelegate drawHandler;
        protected LayoutDelegate layoutHandler;
        protected GUILayoutDelegate guiLayoutHandler;

        public DrawDelegate DrawHandler
        {
            get
            {
                return drawHandler;
            }
            set
            {
                drawHandler = value;
            }
        }

        public LayoutDelegate LayoutHandler
        {
            get
            {
                return layoutHandler;
            }
            set
            {
                layoutHandler = value;
            }
        }

        public GUILayoutDelegate GUILayoutHandler
        {
            get
            {
                return guiLayoutHandler;
            }
            set
            {
                guiLayoutHandler = value;
            }
        }
    }

    private abstract class ExtendedCustomDialogWindowHandle : CustomDialogWindowHandle,
        IPrivate
    {
        protected const int windowIDOffset = 10;

        protected int index = -1;
        protected DialogWindowModalityClass modalityClass = DialogWindowModalityClass.Count;

        public delegate void OnForceDialogWindowCloseDelegate(IPrivate sender);
        public event OnForceDialogWindowCloseDelegate ForceDialogWindowCloseHandler;

        public override sealed void Close()
        {
            if (ForceDialogWindowCloseHandler != null)
                ForceDialogWindowCloseHandler(this);
        }

        #region IPrivate implementation
        //These members are visible from within GUIUtilities class but invisible from outside.
        protected abstract void BringToFrontAndFocus();

        protected abstract bool CancelBringToFrontAndFocus();

        protected abstract bool Render();

        protected abstract void Layout();

        protected abstract void OnIndexSet();

        DialogWindowModalityClass IPrivate.ModalityClass { get { return modalityClass; } }

        bool IPrivate._IsModal { get { return IsModal; } }

        int IPrivate.Index
        {
            get
            {
                return index;
            }

            set
            {
                if (index != value)
                {
                    index = value;
                    OnIndexSet();
                }
            }
        }

        void IPrivate.BringToFrontAndFocus()
        {
            BringToFrontAndFocus();
        }

        bool IPrivate.CancelBringToFrontAndFocus()
        {
            return CancelBringToFrontAndFocus();
        }

        bool IPrivate.GUIEnabled
        {
            get;
            set;
        }

        bool IPrivate.OnGUI()
        {
            return Render();
        }
        #endregion
    }

    private class AdvancedCustomDialogWindowHandle : ExtendedCustomDialogWindowHandle
    {
        protected bool isModal;

        protected bool bringToFrontAndFocus;

        /// <summary>
        /// The style is rebuilt on every Layout call, and WindowFunc falls back to a 20 px drag bar
        /// until the first Layout has run.
        /// </summary>
        protected TeldeTix.UnityEngine.GUIStyle windowStyle;
        protected UnityEngine.Rect clientRect;

        protected string title = string.Empty;
        protected int windowID = -1;

        protected UnityEngine.Rect windowRect = new UnityEngine.Rect(0, 0, 0, 0);
        protected UnityEngine.Rect originalWindowRect = new UnityEngine.Rect(0, 0, 0, 0);

        //Since layout handler can override rects, we should store what they assigned in the following variables:
        protected bool lastRenderResult = true;
        /// <summary>
        /// needsLayout starts true, so Layout runs on the first Render. ParentRect, Title and
        /// Relayout set it again.
        /// </summary>
        protected bool needsLayout = true;
        protected bool isVisible = true;

        public AdvancedCustomDialogWindowHandle(string title, DialogWindowModalityClass _modalityClass, bool isModal)
        {
            this.title = title;
            this.isModal = isModal;
            this.modalityClass = _modalityClass;
            windowRect = new UnityEngine.Rect(0, 0, Screen.width, Screen.height);
            originalWindowRect = windowRect;
            // The client rect starts at the full screen size. It is replaced once a layout handler
            // reports its own size.
            clientRect.size = windowRect.size;
        }

        public override UnityEngine.Rect ParentRect
        {
            get
            {
                return originalWindowRect;
            }
            set
            {
                if (index < 0)
                {
                    UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
                }
                else
                {
                    // A GUILayout-driven window always relayouts, because its size comes from
                    // GUILayout rather than from layoutHandler. For other windows only floored
                    // rect changes count.
                    bool mustRecalcWindowRect = (guiLayoutHandler != null || Mathf.FloorToInt(value.x) != Mathf.FloorToInt(originalWindowRect.x));
                    if (!mustRecalcWindowRect)
                        mustRecalcWindowRect = (Mathf.FloorToInt(value.y) != Mathf.FloorToInt(originalWindowRect.y));
                    if (!mustRecalcWindowRect)
                        mustRecalcWindowRect = (Mathf.FloorToInt(value.width) != Mathf.FloorToInt(originalWindowRect.width));
                    if (!mustRecalcWindowRect)
                        mustRecalcWindowRect = (Mathf.FloorToInt(value.height) != Mathf.FloorToInt(originalWindowRect.height));

                    if (mustRecalcWindowRect)
                    {
                        originalWindowRect = value;
                        needsLayout = true;
                    }
                }
            }
        }

        public override string Title
        {
            get
            {
                return title;
            }
            set
            {
                if (index < 0)
                {
                    UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
                }
                else
                {
                    if (title != value)
                    {
                        title = value;
                        needsLayout = true;
                    }
                }
            }
        }

        protected void ApplyClientAreaChanges(UnityEngine.Vector2 clientSize, bool addBorders)
        {
            // The client area is clamped to the parent rect, and the window is then grown by the
            // title bar and borders. For example, a 300x200 client with padding.top 20 and
            // lineHeight 4 gives a 308x224 window.
            if (clientSize.x > originalWindowRect.width) clientSize.x = originalWindowRect.width;
            if (clientSize.y > originalWindowRect.height) clientSize.y = originalWindowRect.height;

            clientRect.size = clientSize;
            clientRect.position = UnityEngine.Vector2.zero;

            //Adjust main rect according to the client area size and window style:
            if (windowStyle != null)
            {
                float titleBarHeight = windowStyle.padding.top;

                // With borders, the width gains a border on each side and the height gains a
                // border at the bottom only. The title bar height stands in for the top border.
                if (addBorders)
                {
                    float borderSize = windowStyle.lineHeight;

                    windowRect.height = clientSize.y + titleBarHeight + borderSize;
                    windowRect.width = clientSize.x + borderSize * 2;

                    clientRect.x = borderSize;
                }
                else
                {
                    windowRect.height = clientSize.y + titleBarHeight;
                    windowRect.width = clientSize.x;
                }

                clientRect.y = titleBarHeight;
            }
            else
            {
                windowRect.size = clientSize;
            }

            // The final window is centred on the parent rect after resizing.
            windowRect.center = originalWindowRect.center;
        }

        protected override void Layout()
        {
            // The skin's window style is copied, so the changes below do not alter GUI.skin.
            windowStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.GetStyle("window"));
            windowStyle.font = Calc.DefaultFontProvider.GetFont(12);
            windowStyle.normal.textColor = new UnityEngine.Color(1.0f, 1.0f, 1.0f, 1.0f);
            windowStyle.onNormal.textColor = new UnityEngine.Color(1.0f, 1.0f, 1.0f, 1.0f);
            windowStyle.onHover.textColor = new UnityEngine.Color(1.0f, 1.0f, 1.0f, 1.0f);

            //Calculate and apply title's offsets (if necessary):
            Texture2D windowBackground = TeldeTix.Resources.Load<Texture2D>("gui/ModifiedSkin/window");
            if (!string.IsNullOrEmpty(title))
            {
                int fontHeight;
                var titleSize = PlotGraph.CalcSize(title, windowStyle.Internal, out fontHeight);
                // The measured height minus the style's vertical padding is compared with the
                // background texture height less a 10 px margin to pick a taller background.
                titleSize.y -= (windowStyle.padding.top + windowStyle.padding.bottom);

                // The title is measured for a wrap into a second or third line by comparing it
                // against each taller background texture in turn.
                if (titleSize.y > windowBackground.height - 10)
                {
                    windowBackground = TeldeTix.Resources.Load<Texture2D>("gui/ModifiedSkin/window_x2");

                    /*Wired, but we must increase window's height to make it fit the title that is written
                    on two lines (the second line extrudes beyond the area because we force it not to shrink the vertical
                    size of the window to fit the title block).*/

                    windowStyle.contentOffset = windowStyle.contentOffset + new UnityEngine.Vector2(0, -17);
                    windowStyle.border.top += 17;
                    windowStyle.padding.top += 17;
                    windowStyle.padding.top += fontHeight;

                    if (titleSize.y > windowBackground.height - 10)
                    {
                        windowBackground = TeldeTix.Resources.Load<Texture2D>("gui/ModifiedSkin/window_x3");

                        windowStyle.contentOffset = windowStyle.contentOffset + new UnityEngine.Vector2(0, -17);
                        windowStyle.border.top += 17;
                        windowStyle.padding.top += 17;
                    }
                }//if ( must change bg )

                windowStyle.normal.background = windowBackground;
                windowStyle.onNormal.background = windowBackground;
                windowStyle.onHover.background = windowBackground;
            }

            //Call layout handler if it is specified.
            if (guiLayoutHandler == null && layoutHandler != null)
            {
                bool borders;
                UnityEngine.Vector2 clientSize = layoutHandler(originalWindowRect.size, out borders);
                ApplyClientAreaChanges(clientSize, borders);
            }//if

        }//Layout()

        protected override bool Render()
        {
            // With neither handler set, this returns false, so the group removes the window on the
            // first frame.
            bool retVal = false;
            if (needsLayout)
            {
                Layout();
                needsLayout = false;
            }//if

            if ( guiLayoutHandler != null )
            {
                if ( isVisible )
                {
                    UnityEngine.GUI.backgroundColor = UnityEngine.Color.white;
                    // MaxHeight(0) lets GUILayout shrink the window height to fit its content, and
                    // the width is capped at the parent rect width.
                    windowRect = UnityEngine.GUILayout.Window(windowID, windowRect, WindowFunc, title, UnityEngine.GUILayout.MaxWidth(originalWindowRect.width), UnityEngine.GUILayout.MaxHeight(0));
                    // The draw handler's result is from the last time WindowFunc ran, so a false
                    // return closes the window one pass later.
                    retVal = lastRenderResult;
                }//if            
                else
                {
                    // A hidden window stays alive and keeps its slot, but is not drawn.
                    retVal = true;
                }

            }
            else if (drawHandler != null)
            {
                if ( isVisible )
                {
                    UnityEngine.GUI.backgroundColor = UnityEngine.Color.white;
                    windowRect = UnityEngine.GUI.Window(windowID, windowRect, WindowFunc, title, windowStyle.Internal);
                    retVal = lastRenderResult;
                }//if            
                else
                {
                    retVal = true;
                }
            }//if

            return retVal;
        }//Render()

        protected void WindowFunc(int id)
        {
            if (bringToFrontAndFocus)
            {
                GUI.BringWindowToFront(id);
                GUI.FocusWindow(id);
                bringToFrontAndFocus = false;
            }//if - must bring to front and focus

            UnityEngine.GUI.BeginGroup(clientRect);
            if (guiLayoutHandler != null)
            {
                lastRenderResult = guiLayoutHandler(clientRect.size);
            }
            else
            {
                lastRenderResult = drawHandler(clientRect.size);
            }
            UnityEngine.GUI.EndGroup();

            /*otherwise window cannot be dragged from inside*/
            UnityEngine.GUI.DragWindow(new UnityEngine.Rect(0, 0, 10000, windowStyle != null ? windowStyle.padding.top : 20));
        }

        public override bool IsModal
        {
            get { return isModal; }
        }

        protected override void OnIndexSet()
        {
            this.windowID = windowIDOffset + index;
        }

        protected override void BringToFrontAndFocus()
        {
            bringToFrontAndFocus = true;
        }

        protected override bool CancelBringToFrontAndFocus()
        {
            bool oldSetBringToFrontAndFocus = bringToFrontAndFocus;
            bringToFrontAndFocus = false;
            return oldSetBringToFrontAndFocus;
        }

        public override bool IsVisible
        {
            // Reports false once the handle has been removed, whatever was last assigned.
            get { return (index >= 0) && isVisible; }
            set
            {
                if (index < 0)
                {
                    UnityEngine.Debug.LogError("Attempting to modify the dialog window that is no longer actual!");
                }
                else
                {
                    isVisible = value;
                }
            }
        }

        public override void Relayout() { needsLayout = true; }
    }

    /// <summary>
    /// Describes the importance of the modal window result, so that all
    /// results in higher class override results in lower classes.
    /// </summary>
    public enum DialogWindowModalityClass : int
    {
        Modeless = 0,
        Low = 1,
        Normal = 2,
        High = 3,
        Count = 4,
    };    

    /// <summary>
    /// Represents a group of results with identic modality.
    /// </summary>
    private struct ResultGroup
    {
        /// <summary>
        /// The group's pending front-and-focus request. It is kept separately so the request can be
        /// moved to whichever window becomes the tail.
        /// </summary>
        bool bringToFrontAndFocus;
        DialogWindowModalityClass modalityClass;
        List<IPrivate> results;
        /// <summary>
        /// The position in renderQueue where the modal windows begin, or -1 if there are none.
        /// </summary>
        int modalGUIStartIndex;
        List<IPrivate> renderQueue;

        /// <summary>
        /// Initializes new instance of the result group.
        /// </summary>
        /// <param name="groupModalityClass">
        /// A modality class of the results in this group.
        /// </param>
        public ResultGroup(DialogWindowModalityClass groupModalityClass)
        {
            modalityClass = groupModalityClass;

            // Results are kept in insertion order, and Index tracks that order. renderQueue holds
            // the same items reordered for drawing.
            results = new List<IPrivate>();
            renderQueue = new List<IPrivate>();
            modalGUIStartIndex = -1;
            bringToFrontAndFocus = false;
        }

        /// <summary>
        /// Unless force is set, a repeated request is ignored while one is already pending.
        /// MaintainFrontAndFocusRule always passes force, so a newly added topmost window is
        /// re-targeted.
        /// </summary>
        public void BringToFrontAndFocus(bool force = false)
        {
            if (!force && bringToFrontAndFocus)
                return;
            bringToFrontAndFocus = true;
            if (renderQueue.Count > 0)
                renderQueue[renderQueue.Count - 1].BringToFrontAndFocus();
        }

        /// <summary>
        /// Returns whether a request was pending. Only the tail window's own flag is cleared.
        /// </summary>
        public bool CancelBringToFrontAndFocus()
        {
            if (!bringToFrontAndFocus)
                return false;

            bringToFrontAndFocus = false;
            if (renderQueue.Count > 0)
                renderQueue[renderQueue.Count - 1].CancelBringToFrontAndFocus();
            return true;
        }

        /// <summary>
        /// Adds a result object to the end of the recipient's result list.
        /// </summary>
        /// <param name="p">
        /// Result object to add. Mustn't be null.
        /// </param>
        public void Add(IPrivate p)
        {
            results.Add(p);
            // A negative modalGUIStartIndex means the queue holds no modal window yet, so every
            // addition goes to the end. The first modal window to arrive records where the modal
            // section starts.
            if (modalGUIStartIndex < 0)
            {
                renderQueue.Add(p);
                if (p._IsModal)
                    modalGUIStartIndex = renderQueue.Count - 1;

                // Only the newest window in the tail keeps the bring-to-front request. The
                // previous tail has its request cancelled so the two windows do not compete for
                // focus in the same frame.
                if (bringToFrontAndFocus)
                {
                    p.BringToFrontAndFocus();
                    if (renderQueue.Count > 1)
                        renderQueue[renderQueue.Count - 2].CancelBringToFrontAndFocus();
                }
            }
            else
            {
                if (p._IsModal)
                {
                    renderQueue.Add(p);

                    if (bringToFrontAndFocus)
                    {
                        p.BringToFrontAndFocus();
                        if (renderQueue.Count > 1)
                            renderQueue[renderQueue.Count - 2].CancelBringToFrontAndFocus();
                    }
                }
                else
                {
                    // Modeless windows are inserted just ahead of the first modal entry, so every
                    // modal window stays at the tail of the queue and the last entry is the one
                    // left enabled.
                    renderQueue.Insert(modalGUIStartIndex, p);
                    ++modalGUIStartIndex;
                }
            }//if-else
        }//Add()

        /// <summary>
        /// Removes a result object at the specified index.
        /// </summary>
        /// <param name="index"></param>
        public void RemoveAt(int index)
        {
            if (index >= 0 && index < results.Count)
            {
                //Mark the result object removed.
                results[index].Index = -1;

                results.RemoveAt(index);

                // Results after the removed slot shift down by one in the list, so their stored
                // Index is lowered to match. The Index is then compared against a position in the
                // group, so it has to keep tracking that position.
                for (int i = results.Count, j = 0; j < i; ++j)
                {
                    var p = results[j];
                    // The decrement goes through the IPrivate.Index setter, so each shifted window
                    // runs OnIndexSet and gets a new WindowID of windowIDOffset + index.
                    if (j >= index) --p.Index;                    
                }
                Rearrange();
            }//if
        }//RemoveAt()

        public int ResultCount
        {
            get
            {
                return results.Count;
            }
            private set { }
        }

        public IPrivate this[int index]
        {
            get
            {
                IPrivate p = null;
                if (index >= 0 && index < results.Count)
                    p = results[index];
                return p;
            }
            private set { }
        }

        public void Clear()
        {
            modalGUIStartIndex = -1;
            for (int i = 0; i < results.Count; ++i)
                results[i].Index = -1;
            results.Clear();
            renderQueue.Clear();
            bringToFrontAndFocus = false;
        }

        void Rearrange()
        {
            renderQueue.Clear();

            int num = results.Count;
            for (int i = 0; i < num; ++i)
            {
                //Render all modeless at front.
                var p = results[i];

                if (!p._IsModal)
                    renderQueue.Add(p);
            }//for

            // Rearrange puts every modeless window first and every modal window after them, each
            // in results order. This restores the split that Add keeps.
            modalGUIStartIndex = renderQueue.Count;

            for (int i = 0; i < num; ++i)
            {
                //Render modal at back.
                var p = results[i];

                if (p._IsModal)
                    renderQueue.Add(p);
            }//for

            // If there are no modal windows at all, the start index is reset to -1, meaning "no
            // modal section".
            if (modalGUIStartIndex == renderQueue.Count)
                modalGUIStartIndex = -1;
        }

        public bool GUIEnabled
        {
            set
            {
                for (int i = 0; i < renderQueue.Count; ++i)
                {
                    if (!value)
                    {
                        /*forcibly disable*/
                        renderQueue[i].GUIEnabled = false;
                    }
                    else if (modalGUIStartIndex >= 0)
                    {
                        // While a modal window exists, only the last entry in the render queue is
                        // enabled, and every window below it stays disabled.
                        renderQueue[i].GUIEnabled = i == (renderQueue.Count - 1);
                    }
                    else
                    {
                        renderQueue[i].GUIEnabled = true;
                    }
                }//for
            }
        }

        /// <summary>
        /// Renders all results in the recipient.
        /// </summary>
        public void Render()
        {
            int i = 0;
            var guiEnabled = UnityEngine.GUI.enabled;

            while (i < renderQueue.Count)
            {
                if ( guiEnabled )
                {
                    if (modalGUIStartIndex >= 0)
                    {
                        /*disable all but the top window in the render queue*/
                        UnityEngine.GUI.enabled = i == (renderQueue.Count - 1);
                    }
                }

                var r = renderQueue[i].OnGUI();
                UnityEngine.GUI.enabled = guiEnabled;

                if (!r)
                {
                    //Result is not actual, delete it from both queues.
                    RemoveAt(RenderIndexToActualIndex(i));
                    // RemoveAt rebuilds renderQueue, so positions past i are no longer valid. The
                    // walk starts again from 0 and windows before the removed one are drawn a
                    // second time in this frame.
                    i = 0;
                }//if
                else
                    ++i;
            }//while
        }//Render()

        /// <summary>
        /// Converts an index in the render queue to an index in the actual results.
        /// </summary>
        /// <param name="index">
        /// An index in the render queue.
        /// </param>
        /// <returns>
        /// Index in the actual results that corresponds to the index specified.
        /// </returns>
        int RenderIndexToActualIndex(int index)
        {
            var p = renderQueue[index];

            int retVal = -1;
            int numResults = results.Count;
            // Windows are matched by Index rather than by reference. The last match wins, which
            // relies on no two results in a group having the same Index.
            for (int i = 0; i < numResults; ++i)
                if (results[i].Index == p.Index)
                    retVal = i;

            return retVal;
        }//RenderIndexToActualIndex

        public DialogWindowModalityClass ModalityClass
        {
            get { return modalityClass; }
            private set { }
        }
    };

    /// <summary>
    /// A replacement for DialogWindow that provides ability to bring this window to front
    /// and focus.
    /// </summary>
    private class CustomDialogWindow : DialogWindow
    {
        protected bool bringToFrontAndFocus = false;

        protected int actualWindowID = -1;

        public CustomDialogWindow()
            : base()
        {
            // The base bring-to-front is off here too; the manager's flag replaces it.
            this.bringToFront = false;
        }//ctor

        public void BringToFrontAndFocus()
        {
            bringToFrontAndFocus = true;
        }//BringToFrontAndFocus

        public bool CancelBringToFrontAndFocus()
        {
            var retVal = this.bringToFrontAndFocus;
            this.bringToFrontAndFocus = false;
            return retVal;
        }//CancelBringToFrontAndFocus

        public override ButtonType GUIWindow()
        {
            ButtonType retVal = ButtonType.Unknown;

            if (show)
            {
                if (needsLayout)
                {
                    Layout();
                    needsLayout = false;
                }
                    
                // The window is drawn with the ID set by the manager rather than the base class's
                // own ID, so each stacked window gets a unique ID.
                windowRect = GUI.Window(actualWindowID, windowRect, WindowFunc, title, windowStyle.Internal);

                if (pressedButton != ButtonType.Unknown)
                {
                    // Hidden after the first press. From the next frame GUIWindow returns Unknown.
                    show = false;
                }

                retVal = pressedButton;
            }//if - show

            return retVal;
        }//GUIWindow

        public void Init(UnityEngine.Rect _mainRect, string _title, string _message, bool _isModal, Type _dialogType)
        {
            // For CustomButtons the flag is inverted before base.Init and restored after it. The
            // base Init appears to react to a change in isModal, and this keeps that reaction from
            // firing for custom-button dialogs.
            if (_dialogType == Type.CustomButtons)
                this.isModal = !_isModal;

            base.Init(_mainRect, _title, _message, _isModal, _dialogType);

            if (_dialogType == Type.CustomButtons)
                this.isModal = _isModal;

            // The base class's own bring-to-front is turned off, so the front and focus order is
            // driven only by the manager.
            bringToFront = false;
            bringToFrontAndFocus = false;
        }

        public int WindowID
        {
            get
            {
                return actualWindowID;
            }
            set
            {
                actualWindowID = value;
            }
        }

        protected override void WindowFunc(int id)
        {
            if (bringToFrontAndFocus)
            {
                GUI.BringWindowToFront(id);
                GUI.FocusWindow(id);
                bringToFrontAndFocus = false;
            }//if - must bring to front and focus

            base.WindowFunc(id);
        }//WindowFunc()
    };

    /// <summary>
    /// A replacement for AdvancedPromptDialog that provides ability to bring this window to front
    /// and focus.
    /// </summary>
    private class CustomPromptDialog : AdvancedPromptDialog
    {
        protected bool bringToFrontAndFocus = false;

        public int WindowID
        {
            get
            {
                return windowID;
            }
            set
            {
                windowID = value;
            }
        }

        protected override void OnWindowPreRender()
        {
            if (bringToFrontAndFocus)
            {
                // Bring to front and focus runs only once per request, before the base pre-render,
                // and then the flag clears itself.
                GUI.BringWindowToFront(windowID);
                GUI.FocusWindow(windowID);
                bringToFrontAndFocus = false;
            }//if - must bring to front and focus

            base.OnWindowPreRender();
        }//OnWindowPreRender()

        public void BringToFrontAndFocus()
        {
            bringToFrontAndFocus = true;
        }//BringToFrontAndFocus()

        public bool CancelBringToFrontAndFocus()
        {
            var retVal = this.bringToFrontAndFocus;
            this.bringToFrontAndFocus = false;
            return retVal;
        }//CancelBringToFrontAndFocus()
    };

    //A private interface used to manage modal results.
    private interface IPrivate
    {
        /// <summary>
        /// A virtual method that calls GUIWindow and returns a combined result of result object and GUIWindow.
        /// </summary>
        /// <returns>
        /// True if dialog window is still actual, and false otherwise.
        /// </returns>
        bool OnGUI();

        /// <summary>
        /// The encoded index. It is -1 once the window has been removed, and every modifier checks
        /// for that.
        /// </summary>
        int Index { get; set; }

        DialogWindowModalityClass ModalityClass { get; }

        bool _IsModal { get; }

        void BringToFrontAndFocus();

        bool CancelBringToFrontAndFocus();

        /// <summary>
        /// Gets or sets a GUIEnabled property that is responsible for indicating whether
        /// this result is enabled or disabled.
        /// </summary>
        bool GUIEnabled { get; set; }
    }

    /// <summary>
    /// A group of recipients.
    /// </summary>
    private ResultGroup[] resultGroups;
    /// <summary>
    /// A variable that keeps count of modal results shown on the screen.
    /// </summary>
    private int modalCounter;

    //*-----------------------------
    //* Singleton-related attributes
    //*----------------------------- 

    //This is a singleton class:
    private static GUIUtilities instance;
    private static UnityEngine.GameObject instanceObject;

    /// <summary>
    /// The per-group cap and the stride of the encoded window index. Count (4) times this value is
    /// 2147483644, which stays just below int.MaxValue, so the largest encoded index never
    /// overflows.
    /// </summary>
    private const int maxResultsPerGroup = 536870911;

    private bool isActiveInstance = false;

    /// <summary>
    /// Private constructor for singleton.
    /// </summary>
    private GUIUtilities()
    {
        // One group per real modality class, 0..Count-1. The array position equals the class
        // value, and OnGUI and the factories rely on that.
        resultGroups = new ResultGroup[(int)DialogWindowModalityClass.Count];
        for (int i = 0; i < (int)DialogWindowModalityClass.Count; ++i)
        {
            resultGroups[i] = new ResultGroup((DialogWindowModalityClass)i);
        }
    }//ctor

    //Core functionality starts from here
    void OnGUI()
    {
        // Draw order for this component's GUI relative to other OnGUI scripts in the scene.
        GUI.depth = 100;

        // Count is a sentinel, not a real class, so the loop starts at Count - 1, which is High.
        int i = (int)(DialogWindowModalityClass.Count)-1;

        modalCounter = 0;
        var resultCountChanged = false;

        // Groups are drawn from High down to Modeless. As soon as one group has windows,
        // GUI.enabled goes false for every lower group and stays false for the rest of this OnGUI
        // pass.
        for (; i >= 0; --i)
        {
            var resultCount = resultGroups[i].ResultCount;
            resultGroups[i].Render();

            if ( resultGroups[i].ResultCount != resultCount)
            {
                resultCountChanged = true;
            }

            if ( GUI.enabled )
            {
                /*disable GUI if there's at least one window is shown*/
                GUI.enabled = resultGroups[i].ResultCount <= 0;
            }

            /*count only non-modeless result count*/
            if (resultGroups[i].ModalityClass != DialogWindowModalityClass.Modeless)
            {
                modalCounter += resultGroups[i].ResultCount;
            }
        }//for - each group

        // Enablement is only recomputed when a window closed itself while being rendered. Only the
        // highest non-empty group and the empty groups above it stay enabled; every group below is
        // disabled.
        if ( resultCountChanged )
        {
            /*we must enabled or disable ui for all groups of results*/
            bool enableFollowing = true;
            for ( i = (int)(DialogWindowModalityClass.Count) - 1; i >= 0; --i)
            {
                resultGroups[i].GUIEnabled = enableFollowing;

                if (enableFollowing)
                {
                    enableFollowing = resultGroups[i].ResultCount <= 0;
                }//if - enable next group if it's empty
            }//for - per result group                          
        }//if - result count has been changed in this cycle

    }//OnGUI()

    public static GUIUtilities Instance
    {
        get
        {
            // The check is on the GameObject, not the component. If the object is destroyed,
            // Unity's null comparison is true and a new object with a fresh component is created.
            if (instanceObject == null)
            {
                instanceObject = new UnityEngine.GameObject("GUIUtilities Instance");
                UnityEngine.Object.DontDestroyOnLoad(instanceObject);

                instance = instanceObject.AddComponent(typeof(GUIUtilities)) as GUIUtilities;
                instance.isActiveInstance = true;
            }

            return instance;
        }
    }//Instance property

    void Awake()
    {
        //Singleton pattern:
        if (instance == null)
        {
            instanceObject = gameObject;
            UnityEngine.Object.DontDestroyOnLoad(instanceObject);
            instance = this;
            isActiveInstance = true;
            return;
        }

        // A second component found in the scene destroys its own GameObject, which keeps the
        // single instance created by Instance or by the first Awake.
        if (!isActiveInstance)
        {
            Debug.Log("Destroying duplicated GUIUtilities object");
            Destroy(this.gameObject);
        }
    }//Awake

    void MaintainFrontAndFocusRule()
    {
        // Only the highest non-empty group is asked to bring its top window forward. All other
        // groups have any pending request cancelled, so focus cannot be taken by a lower group.
        var isFoundTopmost = false;
        for (int i = (int)(DialogWindowModalityClass.Count) - 1; i >= 0; --i)
        {
            if (!isFoundTopmost && resultGroups[i].ResultCount > 0)
            {
                resultGroups[i].BringToFrontAndFocus(true);
                isFoundTopmost = true;
            }//if - found window with the highest modality rule
            else
            {
                //Othervise, make sure all window groups don't try to bring to front and focus.
                resultGroups[i].CancelBringToFrontAndFocus();
            }//else - cancel btf and f
        }//for - all result groups
    }

    /// <summary>
    /// Shows a custom dialog window whose content is drawn by the caller's handlers.
    /// </summary>
    /// <param name="title">
    /// A string to use as a title of a dialog window.
    /// </param>
    /// <param name="modalityClass">
    /// Modality mode
    /// </param>
    /// <returns>
    /// A handle of the dialog window,
    /// or null if windows limit is reached.
    /// </returns>
    public CustomDialogWindowHandle CustomDialog(string title, DialogWindowModalityClass modalityClass, bool _isModal)
    {
        AdvancedCustomDialogWindowHandle result = null;
        int groupIndex = (int)modalityClass;
        // Count is rejected because it has no result group. A value outside 0..Count-1 would index
        // past the array.
        if (modalityClass != DialogWindowModalityClass.Count &&
            resultGroups[groupIndex].ResultCount < maxResultsPerGroup)
        {
            result = new AdvancedCustomDialogWindowHandle(title, modalityClass, _isModal);

            resultGroups[groupIndex].Add(result);

            MaintainFrontAndFocusRule();

            //This will provide the ability to identify index of the active window in a result map.
            ((IPrivate)result).Index = groupIndex * maxResultsPerGroup + resultGroups[groupIndex].ResultCount - 1;

            result.ForceDialogWindowCloseHandler += OnForceDialogWindowClose;

            // Modeless windows do not count toward IsModal or NumModalWindowsShown.
            if (modalityClass != DialogWindowModalityClass.Modeless)
                ++modalCounter;
        }//if

        return result;
    }

    /// <summary>
    /// Shows a message box and returns a result.
    /// The caller can check result for the value to be available and check the status of the dialog box.
    /// Dialog box can be move along, centered and restyled with the CustumGUIWindow.
    /// </summary>
    /// <param name="title">
    /// A string to use as a title of a dialog box.
    /// </param>
    /// <param name="message">
    /// A string to use as a body of a dialog box. Can be null.
    /// </param>
    /// <param name="dialogType">
    /// One of available message box types, i.e. window's positive button.
    /// </param>
    /// <param name="modalityClass">
    /// Modality mode
    /// </param>
    /// <returns>
    /// DialogReult with all information about the dialog window,
    /// or null if windows limit is reached.
    /// </returns>
    public DialogWindowResult<DialogWindow.ButtonType> MessageBox(string title, string message,
        DialogWindow.Type dialogType, DialogWindowModalityClass modalityClass, bool _isModal = false)
    {
        AdvancedDialogWindowResult result = null;
        int groupIndex = (int)modalityClass;
        if (modalityClass != DialogWindowModalityClass.Count &&
            resultGroups[groupIndex].ResultCount < maxResultsPerGroup)
        {
            result = new AdvancedDialogWindowResult(title, message, modalityClass, dialogType, _isModal);

            resultGroups[groupIndex].Add(result);
            MaintainFrontAndFocusRule();

            //This will provide the ability to identify index of the active window in a result map.
            ((IPrivate)result).Index = groupIndex * maxResultsPerGroup + resultGroups[groupIndex].ResultCount - 1;

            result.ForceDialogWindowCloseHandler += OnForceDialogWindowClose;

            if (modalityClass != DialogWindowModalityClass.Modeless)
                ++modalCounter;
        }//if

        return result;
    }

    public DialogWindowResult<DialogWindow.ButtonType> MessageBox(string title, string message, float _messageWidthPercent,
        DialogWindow.Type dialogType, DialogWindowModalityClass modalityClass, bool _isModal)
    {
        AdvancedDialogWindowResult result = null;
        int groupIndex = (int)modalityClass;
        if (modalityClass != DialogWindowModalityClass.Count &&
            resultGroups[groupIndex].ResultCount < maxResultsPerGroup)
        {
            result = new AdvancedDialogWindowResult(title, message, _messageWidthPercent, modalityClass, dialogType, _isModal);

            resultGroups[groupIndex].Add(result);
            MaintainFrontAndFocusRule();

            //This will provide the ability to identify index of the active window in a result map.
            ((IPrivate)result).Index = groupIndex * maxResultsPerGroup + resultGroups[groupIndex].ResultCount - 1;

            result.ForceDialogWindowCloseHandler += OnForceDialogWindowClose;

            if (modalityClass != DialogWindowModalityClass.Modeless)
                ++modalCounter;
        }//if

        return result;
    }

    /// <summary>
    /// Simulates the message box behavior only, creates a rectangular region on the screen
    /// but not visualize it.
    /// </summary>
    /// <param name="modalityClass"></param>
    /// <param name="_isModal"></param>
    /// <returns></returns>
    public DialogWindowResult<DialogWindow.ButtonType> MessageBoxPlaceHolder(DialogWindowModalityClass modalityClass, bool _isModal)
    {
        DialogWindowPlaceHolderResult result = null;
        int groupIndex = (int)modalityClass;
        if (modalityClass != DialogWindowModalityClass.Count &&
            resultGroups[groupIndex].ResultCount < maxResultsPerGroup)
        {
            result = new DialogWindowPlaceHolderResult(modalityClass, _isModal);

            resultGroups[groupIndex].Add(result);
            MaintainFrontAndFocusRule();

            //This will provide the ability to identify index of the active window in a result map.
            ((IPrivate)result).Index = groupIndex * maxResultsPerGroup + resultGroups[groupIndex].ResultCount - 1;

            result.ForceDialogWindowCloseHandler += OnForceDialogWindowClose;

            if (modalityClass != DialogWindowModalityClass.Modeless)
                ++modalCounter;

            /*we must enabled or disable ui for all groups of results*/
            bool enableFollowing = true;
            for (int i = (int)(DialogWindowModalityClass.Count)-1; i >= 0; --i)
            {
                resultGroups[i].GUIEnabled = enableFollowing;

                if (enableFollowing)
                {
                    enableFollowing = (resultGroups[i].ResultCount <= 0);
                }//if - enable next group if it's empty
            }//for - per result group                          

        }//if

        return result;
    }

    /// <summary>
    /// The event handler for forcible dialog window closure. This method is called when a result object calls
    /// its Close method.
    /// </summary>
    /// <param name="result">
    /// The result recipient that should be closed.
    /// </param>
    void OnForceDialogWindowClose(IPrivate result)
    {
        //First, make sure we have a proper modality class.
        int groupIndex = (int)result.ModalityClass;
        if ((groupIndex >= 0) && (groupIndex < resultGroups.Length))
        {
            // This decodes the group-local position by taking off the group's stride. Indices that
            // were already set to -1 by RemoveAt decode to a negative value and are ignored by the
            // range check below.
            int index = result.Index - groupIndex * maxResultsPerGroup;

            //Second, make sure the index retrieved from the dialog window result actually exists.
            if (index >= 0 && index < resultGroups[groupIndex].ResultCount)
            {
                bool enableFollowing = true;
                // The walk goes from the highest group down, doing the removal when it reaches the
                // owning group. That group's new count then decides whether the lower groups are
                // enabled again.
                for (int i = (int)(DialogWindowModalityClass.Count) - 1; i >= 0; --i)
                {
                    if (i == groupIndex)
                        resultGroups[i].RemoveAt(index);

                    resultGroups[i].GUIEnabled = enableFollowing;

                    if (enableFollowing)
                    {
                        enableFollowing = resultGroups[i].ResultCount <= 0;
                    }//if - enable next group of results if this one is empty
                }//for - per result group
                
                // The counter is rebuilt from scratch rather than decremented, so it always
                // matches the current group sizes.
                DetermineIfModal();
            }//if
        }//if
    }//OnForceDialogWindowClose()

    /// <summary>
    /// Gets a variable responsible for indicating whether this recipient is modal or not.
    /// </summary>
    public bool IsModal { get { return (modalCounter > 0); } private set { } }

    /// <summary>
    /// A number of modal windows active at the moment.
    /// </summary>
    public int NumModalWindowsShown { get { return modalCounter; } }

    /// <summary>
    /// An event that occurs when a client tries to reset the state of GUI forcibly.
    /// </summary>
    public event System.Action ForcedReset;

    /// <summary>
    /// Resets all the result recipients to the initial state.
    /// </summary>
    public void Reset()
    {
        // Windows are dropped without running their close handlers. Their Index is set to -1, so
        // handles that are still held fail the index >= 0 checks.
        modalCounter = 0;
        for(int i = 0; i < (int)DialogWindowModalityClass.Count; ++i)
        {
            resultGroups[i].Clear();
        }
        if (ForcedReset != null)
            ForcedReset();
    }//Reset()


    /// <summary>
    /// Shows a message box with typed input and returns a result.
    /// The caller can check result for the value to be available and check the status of the dialog box.
    /// Dialog box can be move along, centered and restyled with the CustumGUIWindow.
    /// </summary>
    /// <param name="title">
    /// A string to use as a title of a dialog box.
    /// </param>
    /// <param name="message">
    /// A string to use as a body of a dialog box. Can be null.
    /// </param>
    /// <param name="modalityClass">
    /// Specifies what modality class this dialog window belongs to.
    /// </param>
    /// <returns>
    /// DialogReult with all information about the dialog window,
    /// or null if window limit is reached or the modality class is incorrect.
    /// </returns>
    public DialogWindowResult<int> PromptDialog(string title, string message, DialogWindowModalityClass modalityClass, bool _isModal)
    {
        AdvancedPromptDialogResult result = null;
        int groupIndex = (int)modalityClass;
        if (modalityClass != DialogWindowModalityClass.Count && resultGroups[groupIndex].ResultCount < maxResultsPerGroup)
        {

            result = new AdvancedPromptDialogResult(title, message, modalityClass, _isModal);

            resultGroups[groupIndex].Add(result);
            MaintainFrontAndFocusRule();

            //This will provide the ability to identify index of the active window in a result map.
            ((IPrivate)result).Index = groupIndex * maxResultsPerGroup + resultGroups[groupIndex].ResultCount - 1;

            result.ForceDialogWindowCloseHandler += OnForceDialogWindowClose;

            if (modalityClass != DialogWindowModalityClass.Modeless)
                ++modalCounter;
        }//if

        return result;
    }//PromptDialog()

    /// <summary>
    /// A method that creates, initializes and stores PromptDialogResultWithPopups object.
    /// </summary>
    /// <param name="title">
    /// A title for prompt dialog to use.
    /// </param>
    /// <param name="message">
    /// A message for prompt dialog to use.
    /// </param>
    /// <returns>
    /// Created and initialized AdvancedPromptDialogResultWithPopups object.
    /// </returns>
    public DialogWindowWithPopupsResult<Util.Pair<int, int> > AdvancedPromptDialog(string title, string message, DialogWindowModalityClass modalityClass, bool _isModal)
    {
        AdvancedPromptDialogResultWithPopups result = null;
        int groupIndex = (int)modalityClass;
        // As with the other factories, the result is null when the class is Count or the group is
        // full.
        if (modalityClass != DialogWindowModalityClass.Count && resultGroups[groupIndex].ResultCount < maxResultsPerGroup)
        {

            result = new AdvancedPromptDialogResultWithPopups(title, message, modalityClass, _isModal);

            resultGroups[groupIndex].Add(result);
            MaintainFrontAndFocusRule();

            //This will provide the ability to identify index of the active window in a result map.
            ((IPrivate)result).Index = groupIndex * maxResultsPerGroup + resultGroups[groupIndex].ResultCount - 1;

            result.ForceDialogWindowCloseHandler += OnForceDialogWindowClose;

            if (modalityClass != DialogWindowModalityClass.Modeless)
                ++modalCounter;
        }//if

        return result;
    }//AdvancedPromptDialog()

    /// <summary>
    /// Looks through the results and determines whether or not this recipient is modal.
    /// </summary>
    void DetermineIfModal()
    {
        modalCounter = 0;
        for (int i = 0; i < (int)DialogWindowModalityClass.Count; ++i)
        {
            // Only Modeless is left out of the count.
            if (resultGroups[i].ModalityClass != DialogWindowModalityClass.Modeless)
            {
                modalCounter += resultGroups[i].ResultCount;
            }//if
        }//for
    }//determineIfModal()    


};//GUIUtilities class
