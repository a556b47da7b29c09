/*
 * Adds a generic GetPoint extension that forwards to the IGraphLine<TPoint> indexer and returns a
 * nullable TPoint.
 */
namespace TeldeTix.Graphing.Generic.Extensions
{
    public static class GraphLineExtensions
    {
        public static TPoint? GetPoint<TPoint>(this IGraphLine<TPoint> graphLine, int index) where TPoint : struct, IGraphLinePoint => graphLine[index];
    }
}
