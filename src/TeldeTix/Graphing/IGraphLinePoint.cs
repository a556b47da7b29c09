/*
 * Minimal point with float X and Y coordinates.
 */
namespace TeldeTix.Graphing
{
    public interface IGraphLinePoint
    {
        float X {get;}
        float Y {get;}
    }
}
