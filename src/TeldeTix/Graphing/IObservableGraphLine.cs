/*
 * Graph line that raises PointAdded with no detail about the point, and PointRemoved with the
 * removed point's index and position.
 */
using UnityEngine;

namespace TeldeTix.Graphing
{
    public delegate void GraphLinePointAddedDelegate(IGraphLine sender);
    public delegate void GraphLinePointRemovedDelegate(IGraphLine sender,
                                                       int index,
                                                       Vector2 point);

    public interface IObservableGraphLine : IGraphLine
    {
        event GraphLinePointAddedDelegate PointAdded;
        event GraphLinePointRemovedDelegate PointRemoved;
    }
}
