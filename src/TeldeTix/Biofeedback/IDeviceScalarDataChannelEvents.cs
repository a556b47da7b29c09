/*
 * Per-measurement-id lookup of scalar channel update events for one device.
 */
using TeldeTix.Data;

namespace TeldeTix.Biofeedback
{
    public interface IDeviceScalarDataChannelEvents
    {
        IScalarDataChannelEvents this[string measurementId] { get; }
    }
}
