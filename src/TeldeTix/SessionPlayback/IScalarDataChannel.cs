/*
 * Recorded scalar channel: maps a timestamp to index ranges and reads each value, with its
 * timestamp, by index.
 */
using TeldeTix.Data;

namespace TeldeTix.SessionPlayback
{
    public interface IScalarDataChannel
    {
        IndexRangeComplex GetIndexRangeComplex(float timeStamp);

        int NumValuesTotal { get; }

        DataChannelValue GetValue(int index, out float timeStamp);
    }
}
