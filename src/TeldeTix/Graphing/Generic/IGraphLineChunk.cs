namespace TeldeTix.Graphing.Generic
{
    /// <summary>
    /// A chunk of a clipped line with typed points: the typed line of IGraphLine&lt;TPoint&gt; and
    /// the Grown/Rebuilt events and ranged points of IGraphLineChunk.
    /// </summary>
    public interface IGraphLineChunk<TPoint> : IGraphLine<TPoint>, IGraphLineChunk
        where TPoint: struct, IGraphLinePoint
    {
    }
}
