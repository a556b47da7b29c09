/*
 * Reimplements the old GUITexture as a MonoBehaviour. It stores colour, border, pixel inset,
 * texture and depth. Start registers it with GUILayer, and OnDestroy removes it. GUILayer calls
 * Render, which maps the transform's local position and scale, read as fractions of the screen, to
 * a pixel rectangle and draws the texture there.
 */
using UnityEngine;

namespace TeldeTix.Compat.UnityEngine {
    /// <summary>
    /// Compatibility version of <c>UnityEngine.GUITexture</c>. Reimplements
    /// the deprecated class.
    /// </summary>
    public sealed class GUITexture : MonoBehaviour {
        /// <summary>
        /// The default is mid grey at half alpha, (128, 128, 128, 128).
        /// </summary>
        [SerializeField]
        private Color m_color = new Color32 (128, 128, 128, 128);
        [SerializeField]
        private RectOffset m_border;
        [SerializeField]
        private Rect m_pixelInset;
        [SerializeField]
        private Texture m_texture;
        [SerializeField]
        private int m_depth;

        /// <inheritdoc cref="UnityEngine.GUITexture.border"/>
        public RectOffset border {
            get { return m_border; }
            set { m_border = value; }
        }

        /// <inheritdoc cref="UnityEngine.GUITexture.color"/>
        public Color color {
            get { return m_color;  }
            set { m_color = value; }
        }

        /// <inheritdoc cref="UnityEngine.GUITexture.pixelInset"/>
        public Rect pixelInset {
            get { return m_pixelInset; }
            set { m_pixelInset = value; }
        }

        /// <inheritdoc cref="UnityEngine.GUITexture.texture"/>
        public Texture texture {
            get { return m_texture; }
            set { m_texture = value; }
        }

        /// <summary>
        /// Depth where the graphic is drawn to the the screen.
        /// Note that setting this value will cause reordering.
        /// </summary>
        public int depth {
            get { return m_depth; }
            set {
                // Assigning the same depth returns early, so GUILayer.SetDepth, which reorders,
                // runs only on a real change.
                if (m_depth == value) {
                    return;
                }

                m_depth = value;
                GUILayer.SetDepth(this);
            }
        }

        private void Start() {
            isStarted = true;
            GUILayer.Attach(this);
        }

        private void OnDestroy() {
            if (isStarted) {
                GUILayer.Detach(this);
            }
        }

        public void Render() {
            // With no texture there is nothing to draw, and the GL matrix is left untouched.
            if (m_texture == null) {
                return;
            }

            GL.PushMatrix();
            // Bottom is Screen.height and top is 0, so pixel y grows downward from the top edge.
            GL.LoadPixelMatrix(0, Screen.width, Screen.height, 0);

            var screenScale = transform.localScale;
            var screenPos = transform.localPosition;

            // Scale sets size as a share of the screen, plus the inset size. Position is the
            // centre as a share of the screen, plus the inset offset. Example on 800x600 with
            // scale and position 0.5 and a zero inset: width 400, height 300, x = 400 - 200 = 200,
            // y = 300 - 150 = 150.
            var r = new Rect() {
                width = screenScale.x * Screen.width + m_pixelInset.width,
                height = screenScale.y * Screen.height + m_pixelInset.height
            };
            r.x = m_pixelInset.x + screenPos.x * Screen.width - screenScale.x * Screen.width / 2;
            r.y = m_pixelInset.y + screenPos.y * Screen.height - screenScale.y * Screen.height / 2;
            // The y above is measured from the bottom, so it is flipped for the top-down pixel
            // matrix. In the example, 600 - 150 - 300 = 150, which centres the texture.
            r.y = Screen.height - r.y - r.height;

            if (m_border != null) {
                // The source rect (0, 0, 1, 1) takes the whole texture. Border widths become fixed
                // pixel margins that are not stretched.
                Graphics.DrawTexture(r, m_texture, new Rect() { width = 1, height = 1 }, m_border.left, m_border.right, m_border.top, m_border.bottom, m_color);
            }
            else {
                Graphics.DrawTexture(r, m_texture, new Rect() { width = 1, height = 1 }, 0, 0, 0, 0, m_color);
            }

            // Restores the matrix pushed before drawing, so later GL drawing is not affected.
            GL.PopMatrix();
        }

        private bool isStarted;
    }
}
