/*
 * Event source raised when one measurement's spectral channel updates.
 */
namespace TeldeTix.Biofeedback
{
    public interface ISpectralDataChannelEvents
    {
        event SpectralDataChannelUpdatedDelegate Updated;
    }
}
