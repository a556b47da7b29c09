using UnityEngine;

namespace TeldeTix.Widgets
{
    /// <summary>
    /// Placement of a size by a TextAnchor, in GUI space (y grows downwards).
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// The rect of the given size whose anchor point lies on origin: UpperLeft puts its
        /// top-left corner there, MiddleCenter its centre, LowerRight its bottom-right corner.
        /// </summary>
        public static Rect AlignSizeToOrigin(Vector2 size, Vector2 origin, TextAnchor anchor)
        {
            return new Rect(origin - Vector2.Scale(size, AnchorFraction(anchor)), size);
        }

        /// <summary>
        /// The rect of the given size placed inside rect as the anchor says; a size larger than
        /// rect overhangs it evenly for centred anchors.
        /// </summary>
        public static Rect AlignSizeInRect(Vector2 size, Rect rect, TextAnchor alignment)
        {
            var fraction = AnchorFraction(alignment);
            return new Rect(rect.position + Vector2.Scale(rect.size - size, fraction), size);
        }

        /// <summary>
        /// Where the anchor lies in a box as a fraction of its width and height.
        /// </summary>
        private static Vector2 AnchorFraction(TextAnchor anchor)
        {
            switch (anchor)
            {
            case TextAnchor.UpperLeft:    return new Vector2(0f, 0f);
            case TextAnchor.UpperCenter:  return new Vector2(0.5f, 0f);
            case TextAnchor.UpperRight:   return new Vector2(1f, 0f);
            case TextAnchor.MiddleLeft:   return new Vector2(0f, 0.5f);
            case TextAnchor.MiddleCenter: return new Vector2(0.5f, 0.5f);
            case TextAnchor.MiddleRight:  return new Vector2(1f, 0.5f);
            case TextAnchor.LowerLeft:    return new Vector2(0f, 1f);
            case TextAnchor.LowerCenter:  return new Vector2(0.5f, 1f);
            default:                      return new Vector2(1f, 1f);
            }
        }
    }
}
