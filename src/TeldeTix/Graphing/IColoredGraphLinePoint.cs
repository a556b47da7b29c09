/*
 * Graph point that may also carry a nullable colour.
 */
using UnityEngine;

namespace TeldeTix.Graphing
{
    public interface IColoredGraphLinePoint : IGraphLinePoint
    {
        Color? Color {get;}
    }
}
