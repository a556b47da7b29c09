/*
 * Defines a popup menu component whose items record which of their displayed properties changed.
 * Each MenuItemImpl setter compares the new value with the old one and, only on a change, ORs the
 * matching UpdateFlags bit in. Rendering code can then tell text, visibility, accessibility and
 * description changes apart. Data carries no flag, and ScreenRect, DescriptionRect and
 * DescriptionStyle are plain storage.
 */
using System;
using UnityEngine;

namespace TeldeTix.GUI {
  using SimpleButton = TeldeTix.Widgets.Primitives.SimpleButton;

  public class PopupMenu : MonoBehaviour, IPopupMenu {

    private class MenuItemImpl : IMenuItem {
      private string     text        = null;
      private bool       enabled     = true;
      private bool       visible     = true;
      private object     data        = null;
      private string     description = null;
      private Rect       screenRect  = default;
      /// <summary>
      /// Changes accumulate here; in the shown code only the UpdateFlags setter can clear them.
      /// </summary>
      private UpdateFlags updateFlags = UpdateFlags.None;
      private bool       isSeparator = false;

      public string Text {
        get { return this.text; }
        set {
          if (this.text != value) {
            this.text = value;
            this.updateFlags |= UpdateFlags.Text;
          }
        }
      }

      public bool Enabled {
        get { return enabled; }
        set {
          if (this.enabled != value) {
            this.enabled = value;
            this.updateFlags |= UpdateFlags.Accessibility;
          }
        }
      }

      public bool Visible {
        get { return visible; }
        set {
          if (this.visible != value) {
            this.visible = value;
            this.updateFlags |= UpdateFlags.Visibility;
          }
        }
      }

      public object Data {
        get { return data; }
        set { data = value; }
      }

      public string Description {
        get { return this.description; }
        set {
          if (this.description != value) {
            this.description = value;
            this.updateFlags |= UpdateFlags.Description;
          }
        }
      }

      public Rect ScreenRect {
        get { return screenRect; }
        set { screenRect = value; }
      }

      public UpdateFlags UpdateFlags {
        get { return updateFlags; }
        set { updateFlags = value; }
      }

      public event MenuItemEventHandler Click;

      /// <summary>
      /// Separators are ordinary items with isSeparator set, and no member here can change that
      /// field afterwards.
      /// </summary>
      public static MenuItemImpl CreateSeparator() {
        return new MenuItemImpl() { isSeparator = true };
      }

      /// <summary>
      /// INTERNAL USE NOT SUPPORTED
      /// </summary>
      public Rect DescriptionRect;
      /// <summary>
      /// INTERNAL USE NOT SUPPORTED
      /// </summary>
      public GUIStyle DescriptionStyle;

      public bool IsSeparator {
        get { return isSeparator; }
      }
    }

    /// <summary>
    /// Returns a new item that is enabled and visible, with no text, description or pending flags.
    /// </summary>
    public IMenuItem AddItem() {
      return new MenuItemImpl();
    }

    enum ScrollingState {
      None,
      ScrollingUp,
      ScrollingDown
    }

    [Flags]
    private enum UpdateFlags {
      None          = (0),           
      Text          = (1 << 0), // if button text has changed    
      Visibility    = (1 << 1), // if visibility has changed    
      Accessibility = (1 << 2), // if was clickable to not       
      Description   = (1 << 3)  // if item description has changed    
    }
  }
}
