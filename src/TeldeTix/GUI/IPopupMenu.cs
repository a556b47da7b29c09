/*
 * Popup menu that creates and returns a new item on each AddItem call.
 */
namespace TeldeTix.GUI
{
    public interface IPopupMenu
    {
        IMenuItem AddItem();
    }
}
