/*
 * Holds a flags enum marking which parts of a scalar channel update changed, and the delegate for
 * spectral channel updates.
 */
using System;
using UnityEngine;

namespace TeldeTix.Biofeedback
{
    /// <summary>
    /// Bits combine with |; All sets every bit of the uint, so it also covers bits beyond the three
    /// defined ones.
    /// </summary>
    [Flags]
    public enum ScalarDataChannelUpdateFlag : uint
    {
        None = 0,

        Data       = 1 << 0,
        DeviceTime = 1 << 1,
        PauseState = 1 << 2,

        All        = 0xffffffff,
    }

    /// <summary>
    /// Fully qualified because TeldeTix.SessionPlayback declares an unrelated ISpectralDataChannel.
    /// </summary>
    public delegate void SpectralDataChannelUpdatedDelegate(IDevice device,
                                                            string measurementId,
                                                            TeldeTix.Data.ISpectralDataChannel dataChannel);
}
