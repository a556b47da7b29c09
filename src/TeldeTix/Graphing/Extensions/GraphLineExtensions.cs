/*
 * Adds a GetPoint extension to IGraphLine that forwards to the line's indexer.
 */
using UnityEngine;

namespace TeldeTix.Graphing.Extensions
{
    public static class GraphLineExtensions
    {
        public static Vector2? GetPoint(this IGraphLine graphLine, int index) => graphLine[index];
    }
}
