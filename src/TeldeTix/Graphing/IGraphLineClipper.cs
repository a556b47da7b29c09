/*
 * Exposes a source graph line as ChunkCount indexed chunks for settable Bounds. Updated signals a
 * change to the clipper as a whole, while ChunkUpdated names the single changed chunk by its
 * index.
 */
using UnityEngine;

namespace TeldeTix.Graphing
{
    public delegate void GraphLineChunkUpdatedDelegate(IGraphLineClipper sender,
                                                       int chunkIndex);
    public delegate void GraphLineClipperUpdatedDelegate(IGraphLineClipper sender);

    public interface IGraphLineClipper
    {
        event GraphLineClipperUpdatedDelegate Updated;
        event GraphLineChunkUpdatedDelegate ChunkUpdated;

        Rect Bounds {get; set;}
        IGraphLine GraphLine { get; }

        int ChunkCount {get;}

        IGraphLineChunk this[int index] {get;}
    }
}
