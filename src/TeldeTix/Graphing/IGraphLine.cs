/*
 * Read-only line of optional 2D points with a point count, an emptiness flag, nullable X and Y
 * bounds, and a Clone method.
 */
using UnityEngine;

namespace TeldeTix.Graphing
{
    public interface IGraphLine
    {
        int PointCount {get;}

        bool IsEmpty {get;}

        Vector2? this[int index] {get;}

        // Const-time bounds query
        float? MaxY {get;}
        float? MinY {get;}
        float? MaxX { get; }
        float? MinX { get; }

        IGraphLine Clone();
    }
}
