/*
 * Graph line whose indexer yields typed struct points, nullable per index.
 */
namespace TeldeTix.Graphing.Generic
{
    public interface IGraphLine<TPoint> : IGraphLine
        where TPoint: struct, IGraphLinePoint
    {
        TPoint? this[int index] {get;}
    }
}
