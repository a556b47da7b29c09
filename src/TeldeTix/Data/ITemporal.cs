/*
 * Two optional timestamps: the object's own time and the device's time.
 */
namespace TeldeTix.Data
{
    public interface ITemporal
    {
        float? OwnTime { get; }
        float? DeviceTime { get; }
    }
}
