/*
 * Draws one graph line chunk into a viewport rectangle with a colour and an integer thickness when
 * Render is called.
 */
using UnityEngine;
using TeldeTix.Collections;

namespace TeldeTix.Graphing.Generic
{
    public interface IGraphLineRenderer<TPoint>
        where TPoint: struct, IColoredGraphLinePoint
    {
        Rect ViewPort {get; set;}
        IGraphLineChunk<TPoint> GraphLine { get; set; }
        Color GraphLineColor {get; set;}
        int GraphLineThickness {get; set;}

        void Render();
    }
}
