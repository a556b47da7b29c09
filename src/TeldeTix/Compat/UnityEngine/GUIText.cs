/*
 * A MonoBehaviour that keeps text settings in serialized fields and forwards them to an inner
 * TeldeTix.GUIText, which does the measuring and drawing. Awake creates that inner object and
 * copies every field into it. After that, each property setter updates both the field and the
 * inner object, so values set before Awake are still applied. Start registers with GUILayer, which
 * calls Layout and Render, and OnDestroy unregisters. Compiler warnings are disabled for this
 * whole file.
 */
#pragma warning disable

using UnityEngine;

namespace TeldeTix.Compat.UnityEngine {
    /// <summary>
    /// Compatibility shim for Unity's <see cref="GUIText"/>.
    /// </summary>
    public class GUIText : MonoBehaviour {
        /// <inheritdoc cref="UnityEngine.GUIText.alignment"/>
        public TextAlignment alignment {
            get { return Alignment; }
            set {
                Alignment = value;
                if (impl != null) {
                    impl.Alignment = value;
                }
            }
        }

        /// <inheritdoc cref="UnityEngine.GUIText.anchor"/>
        public TextAnchor anchor {
            get { return Anchor; }
            set {
                Anchor = value;
                if (impl != null) {
                    impl.Anchor = value;
                }
            }
        }

        /// <inheritdoc cref="UnityEngine.GUIText.color"/>
        public Color color {
            get { return Color; }
            set {
                Color = value;
                if (impl != null) {
                    impl.Color = value;
                }
            }
        }

        /// <inheritdoc cref="UnityEngine.GUIText.font"/>
        public Font font {
            // Each assignment builds a new FontProvider. When default sizing is on and no explicit
            // FontSize is set (0), the font's own size becomes the maximum. For example, a font
            // with fontSize 14 gives MaximalFontSize 14.
            get { return Font; }
            set {
                Font = value;
                fontProvider = new FontProvider(value);
                if (impl != null) {
                    impl.FontProvider = fontProvider;

                    if (useDefaultFontSize && FontSize == 0 &&
                        Font != null
                    ) {
                        impl.MaximalFontSize = Font.fontSize;
                    }
                }
            }
        }

        /// <inheritdoc cref="UnityEngine.GUIText.fontSize"/>
        public int fontSize {
            // Setting this sends the value straight to MaximalFontSize, even when
            // useDefaultFontSize is true. That overrides any size taken earlier from the font.
            get { return FontSize; }
            set {
                FontSize = value;
                if (impl != null) {
                    impl.MaximalFontSize = value;
                }
            }
        }

        /// <inheritdoc cref="UnityEngine.GUIText.fontStyle"/>
        public FontStyle fontStyle {
            get { return FontStyle; }
            set {
                FontStyle = value;
                if (impl != null) {
                    impl.FontStyle = value;
                }
            }
        }

        /// <inheritdoc cref="UnityEngine.GUIText.pixelOffset"/>
        public Vector2 pixelOffset {
            get { return PixelOffset; }
            set {
                PixelOffset = value;
                if (impl != null) {
                    impl.PixelOffset = value;
                }
            }
        }

        /// <inheritdoc cref="UnityEngine.GUIText.richText"/>
        public bool richText {
            get { return RichText; }
            set {
                RichText = value;
                if (impl != null) {
                    impl.RichText = value;
                }
            }
        }

        /// <inheritdoc cref="UnityEngine.GUIText.text"/>
        public string text {
            get { return Text; }
            set {
                Text = value;
                if (impl != null) {
                    impl.Text = value;
                }
            }
        }

        /// <inheritdoc cref="TeldeTix.GUIText.MaximalWidth"/>
        public float? MaximalWidth {
            get { return impl.MaximalWidth; }
            set {
                if (impl != null) {
                    impl.MaximalWidth = value;
                }
            }
        }

        /// <inheritdoc cref="TeldeTix.GUIText.MaximalHeight"/>
        public float? MaximalHeight {
            get { return impl.MaximalHeight; }
            set {
                if (impl != null) {
                    impl.MaximalHeight = value;
                }
            }
        }


        /// <summary>
        /// impl is created only if it is missing, then every stored field is pushed into it. The
        /// font size is chosen in this order: when useDefaultFontSize is false, FontSize is used as
        /// is, even 0. Otherwise a nonzero FontSize wins, then the font's own size. With no font
        /// either, impl keeps its own default.
        /// </summary>
        private void Awake() {
            if (impl == null) {
                impl = new TeldeTix.GUIText();
            }

            impl.Alignment = Alignment;
            impl.Anchor = Anchor;
            impl.Color = Color;

            // Reuses the provider that the font setter may already have built before Awake ran.
            if (fontProvider == null) {
                fontProvider = new FontProvider(Font);
            }
            impl.FontProvider = fontProvider;

            if (!useDefaultFontSize) {
                impl.MaximalFontSize = FontSize;
            } else if (FontSize != 0) {
                // Prefer user-specified font size over the one obtained from the font.
                impl.MaximalFontSize = FontSize;
            } else if (Font != null) {
                impl.MaximalFontSize = Font.fontSize;
            }
            impl.FontStyle = FontStyle;
            impl.PixelOffset = PixelOffset;
            impl.RichText = RichText;
            impl.Text = Text;
        }

        private void Start() {
            // The flag is set before attaching so OnDestroy knows a Detach is due.
            isStarted = true;
            GUILayer.Attach(this);
        }

        private void OnDestroy() {
            // A component destroyed before Start never attached, so it must not detach.
            if (isStarted) {
                GUILayer.Detach(this);
            }
        }

        /// <summary>
        /// Render the contents of this text to the screen. Called by <see cref="GUILayer"/>.
        /// This method must be public.
        /// </summary>
        public void Render() {
            // Before Awake there is no impl, and nothing is drawn.
            if (impl != null) {
                impl.Render();
            }
        }

        /// <summary>
        /// Perform layout. Called by <see cref="GUILayer"/>.
        /// This method must be public.
        /// </summary>
        public void Layout() {
            if (impl != null) {
                // Layout here only recalculates the text size inside impl.
                impl.CalcSize();
            }
        }

        /// <summary>
        /// Replacement for <see cref="UnityEngine.GUIText.GetScreenRect"/>.
        /// </summary>
        /// <remarks>
        /// Unlike Unity's implementation, you can call
        /// this anytime, not only during OnGUI() call.
        /// </remarks>
        public Rect GetScreenRect() {
            // Before Awake this returns an all-zero Rect.
            return impl == null ? new Rect() : impl.ScreenRect;
        }

        [SerializeField]
        private Color Color = global::UnityEngine.Color.white;
        /// <summary>
        /// Hidden in the Inspector and true by default, so font size falls back to the font's size
        /// unless FontSize is set.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private bool useDefaultFontSize = true;
        [SerializeField]
        private TextAlignment Alignment;
        [SerializeField]
        private TextAnchor Anchor;
        [SerializeField]
        private Font Font;
        [SerializeField]
        private int FontSize;
        [SerializeField]
        private FontStyle FontStyle;
        [SerializeField]
        private Vector2 PixelOffset = Vector2.zero;
        [SerializeField]
        private bool RichText = true;
        [SerializeField]
        [TextArea(1, 4)]
        private string Text = "";

        /// <summary>
        /// Null until Awake, or until MaximalWidth or MaximalHeight is read before then. Every
        /// forwarding setter checks it.
        /// </summary>
        private TeldeTix.GUIText impl;
        private FontProvider fontProvider;
        private bool isStarted;
    }
}
