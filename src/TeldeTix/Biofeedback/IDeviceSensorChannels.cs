/*
 * A sensor's channels, enumerable and indexed by one-based channel number rather than zero-based
 * position.
 */
using System.Collections;
using System.Collections.Generic;

namespace TeldeTix.Biofeedback
{
    public interface IDeviceSensorChannels : IEnumerable<IDeviceSensorChannel>
    {
        IDeviceSensorChannel this[OneBasedFeedbackChannelNumber channelNumber] {get;}
    }
}
