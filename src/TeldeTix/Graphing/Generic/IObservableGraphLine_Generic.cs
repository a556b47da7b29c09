/*
 * Typed observable line whose PointRemoved event hands handlers the removed point as TPoint,
 * alongside its index, rather than the Vector2 of the untyped event.
 */
namespace TeldeTix.Graphing.Generic
{
    public delegate void GraphLinePointRemovedDelegate<TPoint>(IGraphLine<TPoint> sender,
                                                               int index,
                                                               TPoint point)
        where TPoint: struct, IGraphLinePoint;

    public interface IObservableGraphLine<TPoint> :
        IGraphLine<TPoint>, IObservableGraphLine
        where TPoint : struct, IGraphLinePoint
    {
        event GraphLinePointRemovedDelegate<TPoint> PointRemoved;
    }
}
