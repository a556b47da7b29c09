/*
 * Button interaction states: normal, hovered or pressed.
 */
namespace TeldeTix.Widgets.Primitives
{
    public enum ButtonState
    {
        Normal,
        Hovered,
        Pressed
    }
}
