/*
 * Clickability choices whose values 0, 1 and 2 are set explicitly as bit shifts.
 */
namespace TeldeTix.Widgets.Primitives
{
    public enum ButtonClickability
    {
        NotClickable = 0,
        Inheritable = 1 << 0,
        AlwaysClickable = 1 << 1
    }
}
