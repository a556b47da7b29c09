/*
 * A piece of a graph line whose points carry ranges; the Grown and Rebuilt events each pass the
 * chunk itself as sender.
 */
namespace TeldeTix.Graphing
{
    public delegate void GraphLineChunkGrownDelegate(IGraphLineChunk sender);
    public delegate void GraphLineChunkRebuiltDelegate(IGraphLineChunk sender);

    public interface IGraphLineChunk : IGraphLine
    {
        event GraphLineChunkGrownDelegate Grown;
        event GraphLineChunkRebuiltDelegate Rebuilt;

        RangedGraphLinePoint? this[int index] {get;}
    }
}
