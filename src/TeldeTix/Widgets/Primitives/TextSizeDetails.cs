/*
 * Measured text size as a 2D content size plus a baseline value.
 */
using UnityEngine;

namespace TeldeTix.Widgets.Primitives
{
    public struct TextSizeDetails
    {
        public Vector2 contentSize;
        public float   baseline;
    }
}
