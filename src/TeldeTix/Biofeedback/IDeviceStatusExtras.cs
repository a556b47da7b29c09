/*
 * Enumerable set of a device's status extras, also indexed by a string key.
 */
using System.Collections;
using System.Collections.Generic;

namespace TeldeTix.Biofeedback
{
    public interface IDeviceStatusExtras : IEnumerable<IDeviceStatusExtra>
    {
        IDeviceStatusExtra this[string extra] {get;}
    }
}
