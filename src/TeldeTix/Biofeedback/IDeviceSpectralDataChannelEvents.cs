/*
 * Per-measurement-id lookup of spectral channel update events for one device.
 */
using TeldeTix.Data;

namespace TeldeTix.Biofeedback
{
    public interface IDeviceSpectralDataChannelEvents
    {
        ISpectralDataChannelEvents this[string measurementId] { get; }
    }
}
