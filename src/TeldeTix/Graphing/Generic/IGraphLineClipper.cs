/*
 * Typed clipper whose line is observable and whose chunks carry TPoint values, hiding the untyped
 * members.
 */
namespace TeldeTix.Graphing.Generic
{
    public interface IGraphLineClipper<TPoint> : IGraphLineClipper
        where TPoint: struct, IGraphLinePoint
    {
        new IObservableGraphLine<TPoint> GraphLine {get; set;}

        new IGraphLineChunk<TPoint> this[int index] {get;}
    }
}
