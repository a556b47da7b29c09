/*
 * Wraps a SimpleButton and a text style, and searches a font provider for a font at which the
 * button's content fits its rectangle. Settings arrive as a Parameters value whose Flags mark the
 * fields to apply. Configure copies those fields into the stored parameters, the style and the
 * SimpleButton, and raises needsLayout when content size may change. Render, DrawText,
 * CalcTextSize and AlignText run Layout first while that flag is raised, so the search happens
 * once after a batch of changes. GetSizeThatFits runs the same search against a given width or
 * height and restores the font afterwards.
 */
using UnityEngine;
using TeldeTix.UnityEngine;

namespace TeldeTix.Widgets.Primitives
{
	public class PushButton
	{
		/// <summary>
		/// Starts from the Default parameters but copies only the text colours and the button
		/// fields here. The font provider and font size bounds are read later by Layout, which runs
		/// on first use because needsLayout starts true.
		/// </summary>
		public PushButton()
		{
			parameters = Parameters.Default;

			style = new TeldeTix.UnityEngine.GUIStyle();
			// Text may overflow the label rectangle instead of being clipped. The label alignment
			// is fixed at middle-left, while ContentAlignment goes to the SimpleButton.
			style.clipping = global::UnityEngine.TextClipping.Overflow;
			style.normal.textColor = parameters.NormalTextColor;
			style.hover.textColor = parameters.HoverTextColor;
			style.alignment = TextAnchor.MiddleLeft;

			impl.clickability = parameters.Clickability;
			impl.scaleFactor = parameters.ScaleFactor;
			impl.alignment = parameters.ContentAlignment;
			impl.acceptsUserInput = parameters.AcceptsUserInput;
			impl.iconScaleFactor = parameters.IconScaleFactor;
		}

		/// <summary>
		/// Returns the state SimpleButton reports for this call, after laying out again if settings
		/// changed since the last layout.
		/// </summary>
		public virtual ButtonState Render()
		{
			if (needsLayout)
			{
				needsLayout = false;
				Layout();
			}
			return impl.Render(style.Internal, implLayoutDetails);
		}

		/// <summary>
		/// Renders the button as a side effect, so calling both Render and Click in one frame draws
		/// it twice; only a Pressed state counts as a click.
		/// </summary>
		public bool Click()
		{
			return Render() == ButtonState.Pressed;
		}

		/// <summary>
		/// GUI.Label draws with the style's normal colour. For a hovered state, the hover colour is
		/// copied into the normal slot for the call and then put back.
		/// </summary>
		public virtual void DrawText(Rect textRect, string text, ButtonState state)
		{
			if (needsLayout)
			{
				needsLayout = false;
				Layout();
			}
			var textColorBackup = style.normal.textColor;
			if (state == ButtonState.Hovered)
			{
				style.normal.textColor = style.hover.textColor;
			}
			global::UnityEngine.GUI.Label(textRect, text, style.Internal);
			if (state == ButtonState.Hovered)
			{
				style.normal.textColor = textColorBackup;
			}
		}

		public TextSizeDetails CalcTextSize(string text)
		{
			if (needsLayout)
			{
				needsLayout = false;
				Layout();
			}
			return SimpleButton.CalcTextSize(style.Internal, text);
		}

		public Rect AlignText(float textPosX, TextSizeDetails textSizeDetails)
		{
			if (needsLayout)
			{
				needsLayout = false;
				Layout();
			}
			return impl.AlignText(textPosX, implLayoutDetails, textSizeDetails);
		}

		/// <summary>
		/// Icon size passed to every content measurement; zero here, and subclasses can override
		/// it.
		/// </summary>
		protected virtual Vector2 DefaultIconSize => Vector2.zero;

		/// <summary>
		/// Reports the content size under an optional width and/or height limit without changing
		/// the button's chosen font. With a limit, fonts within fontMinSize..fontMaxSize are tried;
		/// the last fitting one wins, and the last oversize one is the fallback. With no limit,
		/// fontMaxSize is used, else fontMinSize, else the result is zero size with actualFontSize
		/// 0.
		/// </summary>
		public Vector2 GetSizeThatFits(float? width, float? height, int? fontMinSize, int? fontMaxSize, out int actualFontSize)
		{
			// Each measurement overwrites style.font, so the font and impl are saved here and
			// restored before returning.
			var oldStateFont = style.font;
			var oldImpl = impl;
			LayoutResult? result = null, fallbackResult = null;
			var defaultIconSize = DefaultIconSize;
			if (width.HasValue && height.HasValue)
			{
				// Limits are floored the same way Size floors them, so a width of 120.7 is
				// compared as 120, matching the sizes Layout later measures against.
				width = Mathf.Floor(width.Value);
				height = Mathf.Floor(height.Value);
				parameters.FontProvider.EnumerateFonts((font, fontSize, hint) =>
				{
					style.font = font;
					var implLayoutDetails = impl.CalculateContentIntrinsicSize(style.Internal, defaultIconSize);
					// Oversize content asks the provider for a smaller font and is kept only as
					// the fallback; content that fits asks for a larger font and becomes the
					// current best.
					if (implLayoutDetails.contentIntrinsicSize.x > width.Value || implLayoutDetails.contentIntrinsicSize.y > height.Value)
					{
						fallbackResult = new LayoutResult { implLayoutDetails = implLayoutDetails, fontSize = fontSize, font = font };
						return FontProvider.EnumerateFontsSinkResult.NeedSmallerFont;
					}
					else
					{
						result = new LayoutResult { implLayoutDetails = implLayoutDetails, fontSize = fontSize, font = font };
						return FontProvider.EnumerateFontsSinkResult.NeedLargerFont;
					}
				}, fontMinSize, fontMaxSize);

				// No font fitted, for example when even the smallest font is too wide, so the last
				// oversize measurement is used instead.
				if (result == null)
				{
					result = fallbackResult;
				}
			}
			else if (width.HasValue)
			{
				width = Mathf.Floor(width.Value);
				// Same search, but only the width limit is checked; height never rejects a font
				// here.
				parameters.FontProvider.EnumerateFonts((font, fontSize, hint) =>
				{
					style.font = font;
					var implLayoutDetails = impl.CalculateContentIntrinsicSize(style.Internal, defaultIconSize);
					if (implLayoutDetails.contentIntrinsicSize.x > width.Value)
					{
						fallbackResult = new LayoutResult { implLayoutDetails = implLayoutDetails, fontSize = fontSize, font = font };
						return FontProvider.EnumerateFontsSinkResult.NeedSmallerFont;
					}
					else
					{
						result = new LayoutResult { implLayoutDetails = implLayoutDetails, fontSize = fontSize, font = font };
						return FontProvider.EnumerateFontsSinkResult.NeedLargerFont;
					}
				}, fontMinSize, fontMaxSize);

				if (result == null)
				{
					result = fallbackResult;
				}
			}
			else if (height.HasValue)
			{
				height = Mathf.Floor(height.Value);
				parameters.FontProvider.EnumerateFonts((font, fontSize, hint) =>
				{
					style.font = font;
					var implLayoutDetails = impl.CalculateContentIntrinsicSize(style.Internal, defaultIconSize);
					if (implLayoutDetails.contentIntrinsicSize.y > height.Value)
					{
						fallbackResult = new LayoutResult { implLayoutDetails = implLayoutDetails, fontSize = fontSize, font = font };
						return FontProvider.EnumerateFontsSinkResult.NeedSmallerFont;
					}
					else
					{
						result = new LayoutResult { implLayoutDetails = implLayoutDetails, fontSize = fontSize, font = font };
						return FontProvider.EnumerateFontsSinkResult.NeedLargerFont;
					}
				}, fontMinSize, fontMaxSize);

				if (result == null)
				{
					result = fallbackResult;
				}
			}
			else if (fontMaxSize.HasValue)
			{
				// With no limits, the font for fontMaxSize is measured directly and no search
				// takes place.
				style.font = parameters.FontProvider.GetFont(fontMaxSize.Value);
				var implLayoutDetails = impl.CalculateContentIntrinsicSize(style.Internal, defaultIconSize);
				result = new LayoutResult { implLayoutDetails = implLayoutDetails, fontSize = fontMaxSize.Value, font = style.font };
			}
			else if (fontMinSize.HasValue)
			{
				style.font = parameters.FontProvider.GetFont(fontMinSize.Value);
				var implLayoutDetails = impl.CalculateContentIntrinsicSize(style.Internal, defaultIconSize);
				result = new LayoutResult { implLayoutDetails = implLayoutDetails, fontSize = fontMinSize.Value, font = style.font };
			}

			// If no branch produced a result, the default LayoutResult gives zero size and font
			// size 0.
			var value = result ?? new LayoutResult();
			actualFontSize = value.fontSize;
			style.font = oldStateFont;
			impl = oldImpl;
			return value.implLayoutDetails.contentIntrinsicSize;
		}

		private struct LayoutResult
		{
			public SimpleButton.LayoutDetails implLayoutDetails;
			public int fontSize;
			public TeldeTix.UnityEngine.Font font;
		}

		/// <summary>
		/// Chooses the font for the current rectangle with the same fits-or-smaller search, bounded
		/// by the stored FontMinSize and FontMaxSize. It then keeps that font in the style and the
		/// layout details for Render and AlignText.
		/// </summary>
		private void Layout()
		{
			// Cleared here as well as by callers, so a direct call also marks the layout current.
			needsLayout = false;

			LayoutResult? result = null, fallbackResult = null;
			var defaultIconSize = DefaultIconSize;
			parameters.FontProvider.EnumerateFonts((font, fontSize, hint) =>
			{
				style.font = font;
				var implLayoutDetails = impl.CalculateContentIntrinsicSize(style.Internal, defaultIconSize);
				if (implLayoutDetails.contentIntrinsicSize.x > impl.rect.width ||
					implLayoutDetails.contentIntrinsicSize.y > impl.rect.height)
				{
					fallbackResult = new LayoutResult { implLayoutDetails = implLayoutDetails, fontSize = fontSize, font = font };
					return FontProvider.EnumerateFontsSinkResult.NeedSmallerFont;
				}
				else
				{
					result = new LayoutResult { implLayoutDetails = implLayoutDetails, fontSize = fontSize, font = font };
					return FontProvider.EnumerateFontsSinkResult.NeedLargerFont;
				}
			}, parameters.FontMinSize, parameters.FontMaxSize);

			if (result == null)
			{
				result = fallbackResult;
			}
			var value = result ?? new LayoutResult();
			// When the provider offered no font, the default LayoutResult leaves style.font at its
			// default value and the layout details empty.
			style.font = value.font;
			implLayoutDetails = value.implLayoutDetails;
		}

		private bool needsLayout = true;

		/// <summary>
		/// Can only raise the flag; assigning false has no effect, so a subclass cannot cancel a
		/// pending layout.
		/// </summary>
		protected bool NeedsLayout { set { if (!needsLayout && value) { needsLayout = true; } } }

		private Vector2 anchorOrigin = Vector2.zero;
		/// <summary>
		/// Moving the origin keeps the size and recomputes impl.rect from size, origin and anchor.
		/// It requests no layout, because the size, the only part of the rect Layout measures
		/// against, is unchanged.
		/// </summary>
		public Vector2 AnchorOrigin
		{
			get => anchorOrigin;
			set
			{
				if (anchorOrigin == value)
				{
					return;
				}

				anchorOrigin = value;
				impl.rect = Utils.AlignSizeToOrigin(impl.rect.size, anchorOrigin, anchor);
			}
		}
		public Vector2 ScreenSpaceOrigin { get; set; }

		public Rect Frame => impl.rect;
		public Vector2 Size
		{
			get => impl.rect.size;
			set
			{
				// Sizes are floored before comparing. For example, 100.9 by 30.4 becomes 100 by
				// 30, and a later 100.2 by 30.8 then counts as no change and skips the relayout.
				var newSize = new Vector2(Mathf.Floor(value.x), Mathf.Floor(value.y));
				if (impl.rect.size == newSize)
				{
					return;
				}

				impl.rect.size = newSize;

				NeedsLayout = true;
			}
		}
		/// <summary>
		/// Changing the anchor recomputes the rectangle's position against the current origin; like
		/// AnchorOrigin, it requests no layout.
		/// </summary>
		public TextAnchor Anchor
		{
			get => anchor;
			set
			{
				if (anchor == value)
				{
					return;
				}

				anchor = value;
				impl.rect = Utils.AlignSizeToOrigin(impl.rect.size, anchorOrigin, anchor);
			}
		}

		/// <summary>
		/// Parameters is a struct, so callers get a copy; changing it does not affect the button,
		/// and changes must go through Configure.
		/// </summary>
		public Parameters CurrentParameters => parameters;
		private Parameters parameters;

		/// <summary>
		/// Applies only the fields whose bit is set in parameters.Flags; (Flags | bit) == Flags
		/// holds exactly when that bit is already set. Parameters.Default applies every field,
		/// because its Flags is All, while new Parameters { Text = "OK" } touches only the text.
		/// </summary>
		public void Configure(Parameters parameters)
		{
			if ((parameters.Flags | Parameters.Flag.FontProvider) == parameters.Flags)
			{
				this.parameters.FontProvider = parameters.FontProvider;
				// A new provider forces a layout even when it is the same provider as before.
				needsLayout = true;
			}
			if ((parameters.Flags | Parameters.Flag.NormalIcon) == parameters.Flags)
			{
				this.parameters.NormalIcon = parameters.NormalIcon;
				NormalIcon = parameters.NormalIcon;
			}
			if ((parameters.Flags | Parameters.Flag.HoverIcon) == parameters.Flags)
			{
				this.parameters.HoverIcon = parameters.HoverIcon;
				HoverIcon = parameters.HoverIcon;
			}
			if ((parameters.Flags | Parameters.Flag.Clickability) == parameters.Flags)
			{
				this.parameters.Clickability = parameters.Clickability;
				impl.clickability = parameters.Clickability;
			}
			if ((parameters.Flags | Parameters.Flag.FontMaxSize) == parameters.Flags)
			{
				var oldValue = this.parameters.FontMaxSize;
				var newValue = parameters.FontMaxSize;
				// The font size bounds trigger a relayout only when the value changes, including a
				// change to or from null.
				if (oldValue != newValue)
				{
					this.parameters.FontMaxSize = parameters.FontMaxSize;
					needsLayout = true;
				}
			}
			if ((parameters.Flags | Parameters.Flag.FontMinSize) == parameters.Flags)
			{
				var oldValue = this.parameters.FontMinSize;
				var newValue = parameters.FontMinSize;
				if (oldValue != newValue)
				{
					this.parameters.FontMinSize = parameters.FontMinSize;
					needsLayout = true;
				}
			}
			if ((parameters.Flags | Parameters.Flag.ContentAlignment) == parameters.Flags)
			{
				this.parameters.ContentAlignment = parameters.ContentAlignment;
				impl.alignment = parameters.ContentAlignment;
			}
			if ((parameters.Flags | Parameters.Flag.Text) == parameters.Flags)
			{
				this.parameters.Text = parameters.Text;
				// The stored parameters take the text either way, but only text that differs from
				// the SimpleButton's needs a new layout.
				if (parameters.Text != impl.text)
				{
					impl.text = parameters.Text;
					needsLayout = true;
				}
			}
			if ((parameters.Flags | Parameters.Flag.ScaleFactor) == parameters.Flags)
			{
				this.parameters.ScaleFactor = parameters.ScaleFactor;
				// Goes through the private setter, which ignores values within Mathf.Approximately
				// of the current one and otherwise triggers a layout.
				ScaleFactor = parameters.ScaleFactor;
			}
			if ((parameters.Flags | Parameters.Flag.IconScaleFactor) == parameters.Flags)
			{
				this.parameters.IconScaleFactor = parameters.IconScaleFactor;
				IconScaleFactor = parameters.IconScaleFactor;
			}
			if ((parameters.Flags | Parameters.Flag.NormalTextColor) == parameters.Flags)
			{
				this.parameters.NormalTextColor = parameters.NormalTextColor;
				style.normal.textColor = parameters.NormalTextColor;
			}
			if ((parameters.Flags | Parameters.Flag.HoverTextColor) == parameters.Flags)
			{
				this.parameters.HoverTextColor = parameters.HoverTextColor;
				style.hover.textColor = parameters.HoverTextColor;
			}
			if ((parameters.Flags | Parameters.Flag.NormalBackgroundTexture) == parameters.Flags)
			{
				this.parameters.NormalBackgroundTexture = parameters.NormalBackgroundTexture;
				style.normal.background = parameters.NormalBackgroundTexture;
			}
			if ((parameters.Flags | Parameters.Flag.HoverBackgroundTexture) == parameters.Flags)
			{
				this.parameters.HoverBackgroundTexture = parameters.HoverBackgroundTexture;
				style.hover.background = parameters.HoverBackgroundTexture;
			}
			if ((parameters.Flags | Parameters.Flag.AcceptsUserInput) == parameters.Flags)
			{
				this.parameters.AcceptsUserInput = parameters.AcceptsUserInput;
				impl.acceptsUserInput = parameters.AcceptsUserInput;
			}
		}

		/// <summary>
		/// Swapping icons triggers a relayout only when the pixel dimensions differ or one side is
		/// null. Replacing a 32 by 32 icon with another 32 by 32 icon just swaps the texture.
		/// </summary>
		protected Texture NormalIcon
		{
			get => impl.iconNormal;
			set
			{
				if (impl.iconNormal == value)
				{
					return;
				}
				if (impl.iconNormal == null || value == null || impl.iconNormal.width != value.width || impl.iconNormal.height != value.height)
				{
					needsLayout = true;
				}
				impl.iconNormal = value;
			}
		}

		protected Texture HoverIcon
		{
			get => impl.iconHover;
			set
			{
				if (impl.iconHover == value)
				{
					return;
				}
				if (impl.iconHover == null || value == null || impl.iconHover.width != value.width || impl.iconHover.height != value.height)
				{
					needsLayout = true;
				}
				impl.iconHover = value;
			}
		}

		private float ScaleFactor { set { if (!Mathf.Approximately(impl.scaleFactor, value)) { impl.scaleFactor = value; needsLayout = true; } } }
		private float IconScaleFactor { set { if (!Mathf.Approximately(impl.iconScaleFactor, value)) { impl.iconScaleFactor = value; needsLayout = true; } } }

		protected Color NormalTextColor { get => style.normal.textColor; set => style.normal.textColor = value; }
		protected Texture2D NormalBackgroundTexture { get => style.normal.background; set => style.normal.background = value; }
		protected Color HoverTextColor { get => style.hover.textColor; set => style.hover.textColor = value; }
		protected Texture2D HoverBackgroundTexture { get => style.hover.background; set => style.hover.background = value; }

		/// <summary>
		/// Shared by Layout, DrawText and CalcTextSize. Its font is the one Layout chose, except
		/// during GetSizeThatFits, which swaps it temporarily.
		/// </summary>
		private TeldeTix.UnityEngine.GUIStyle style;
		private SimpleButton impl;
		private SimpleButton.LayoutDetails implLayoutDetails;
		private TextAnchor anchor;

		/// <summary>
		/// Every property setter also sets its Flags bit, so an object initializer records exactly
		/// which fields were given. Fields left unset keep their default values, and Configure
		/// ignores them.
		/// </summary>
		public struct Parameters
		{
			public Parameters.Flag Flags { get; private set; }
			private FontProvider fontProvider;
			private ButtonClickability clickability;
			private int? fontMinSize;
			private int? fontMaxSize;
			private TextAnchor contentAlignment;
			private string text;
			private Texture normalIcon;
			private Texture hoverIcon;
			private float scaleFactor;
			private Color normalTextColor;
			private Color hoverTextColor;
			private Texture2D normalBackgroundTexture;
			private Texture2D hoverBackgroundTexture;
			private bool acceptsUserInput;
			private float iconScaleFactor;

			[System.Flags]
			public enum Flag : uint
			{
				None = 0,
				FontProvider = 1 << 0,
				Clickability = 1 << 1,
				FontMaxSize = 1 << 2,
				ContentAlignment = 1 << 3,
				Text = 1 << 4,
				NormalIcon = 1 << 5,
				HoverIcon = 1 << 6,
				ScaleFactor = 1 << 7,
				NormalTextColor = 1 << 8,
				NormalBackgroundTexture = 1 << 9,
				HoverTextColor = 1 << 10,
				HoverBackgroundTexture = 1 << 11,
				AcceptsUserInput = 1 << 12,
				FontMinSize = 1 << 13,
				IconScaleFactor = 1 << 14,

				All = System.UInt32.MaxValue
			}

			/// <summary>
			/// Complete starting configuration with all bits set, used by the constructor; the font
			/// size bounds are left null.
			/// </summary>
			public static Parameters Default => new Parameters
			{
				Flags = Flag.All,
				fontProvider = Calc.DefaultFontProvider,
				clickability = ButtonClickability.Inheritable,
				contentAlignment = TextAnchor.MiddleCenter,
				scaleFactor = 0.5555556f,
				normalTextColor = new Color(0.698f, 0.698f, 0.698f, 1f),
				hoverTextColor = new Color(1, 1, 1, 1),
				acceptsUserInput = true,
				iconScaleFactor = 1f
			};

			public FontProvider FontProvider { get => fontProvider; set { fontProvider = value; Flags |= Flag.FontProvider; } }
			/// <summary>
			/// Write-only shortcut: true makes the button Inheritable and false makes it
			/// NotClickable; either way it sets the Clickability flag.
			/// </summary>
			public bool Enabled
			{
				set { Clickability = value ? ButtonClickability.Inheritable : ButtonClickability.NotClickable; }
			}
			public ButtonClickability Clickability { get => clickability; set { clickability = value; Flags |= Flag.Clickability; } }
			public int? FontMaxSize { get => fontMaxSize; set { fontMaxSize = value; Flags |= Flag.FontMaxSize; } }
			public int? FontMinSize { get => fontMinSize; set { fontMinSize = value; Flags |= Flag.FontMinSize; } }
			public TextAnchor ContentAlignment { get => contentAlignment; set { contentAlignment = value; Flags |= Flag.ContentAlignment; } }
			public string Text { get => text; set { text = value; Flags |= Flag.Text; } }
			public Texture NormalIcon { get => normalIcon; set { normalIcon = value; Flags |= Flag.NormalIcon; } }
			public Texture HoverIcon { get => hoverIcon; set { hoverIcon = value; Flags |= Flag.HoverIcon; } }
			public float ScaleFactor { get => scaleFactor; set { scaleFactor = value; Flags |= Flag.ScaleFactor; } }
			public float IconScaleFactor { get => iconScaleFactor; set { iconScaleFactor = value; Flags |= Flag.IconScaleFactor; } }
			public Color NormalTextColor { get => normalTextColor; set { normalTextColor = value; Flags |= Flag.NormalTextColor; } }
			public Color HoverTextColor { get => hoverTextColor; set { hoverTextColor = value; Flags |= Flag.HoverTextColor; } }
			public Texture2D NormalBackgroundTexture { get => normalBackgroundTexture; set { normalBackgroundTexture = value; Flags |= Flag.NormalBackgroundTexture; } }
			public Texture2D HoverBackgroundTexture { get => hoverBackgroundTexture; set { hoverBackgroundTexture = value; Flags |= Flag.HoverBackgroundTexture; } }
			public bool AcceptsUserInput { get => acceptsUserInput; set { acceptsUserInput = value; Flags |= Flag.AcceptsUserInput; } }
		}
	}
}
