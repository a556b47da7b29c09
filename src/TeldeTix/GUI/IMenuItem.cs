/*
 * Contract for one menu entry. It has editable text and description, enabled and visible flags, an
 * arbitrary Data payload, a read-only screen rectangle, and a Click event that passes the item
 * itself.
 */
using UnityEngine;

namespace TeldeTix.GUI
{
    public delegate void MenuItemEventHandler(IMenuItem sender);

    public interface IMenuItem
    {
        string Text
        {
            get;
            set;
        }

        bool Enabled
        {
            get;
            set;
        }

        bool Visible
        {
            get;
            set;
        }

        object Data
        {
            get;
            set;
        }

        string Description
        {
            get;
            set;
        }

        Rect ScreenRect {get;}

        event MenuItemEventHandler Click;
    }
}
