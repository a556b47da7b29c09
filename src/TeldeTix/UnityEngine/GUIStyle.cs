/*
 * Wraps a Unity GUIStyle and adds a replaceable Font object whose resource, and for dynamic fonts
 * whose size, are copied into the wrapped style. Refresh copies them again before every
 * measurement, before Draw, and on reads of Internal and lineHeight. The font setter tells the old
 * Font it is detached and the new one it is attached. The remaining properties pass straight
 * through to the wrapped style.
 */
using UERect = UnityEngine.Rect;
using UEGUIContent = UnityEngine.GUIContent;
using UEGUIStyle = UnityEngine.GUIStyle;
using UEGUIStyleState = UnityEngine.GUIStyleState;
using UERectOffset = UnityEngine.RectOffset;
using UEFont = UnityEngine.Font;
using UEFontStyle = UnityEngine.FontStyle;
using UETextAnchor = UnityEngine.TextAnchor;
using UETextClipping = UnityEngine.TextClipping;
using UEVector2 = UnityEngine.Vector2;
using UEImagePosition = UnityEngine.ImagePosition;

namespace TeldeTix.UnityEngine {
public class GUIStyle {
	UEGUIStyle wrappedStyle;
	Font mFont = null;

	/// <summary>
	/// Copies the wrapped Unity style but shares the same Font object, attaching it to the new
	/// wrapper so the Font is linked to both styles; other must not be null.
	/// </summary>
	public GUIStyle(GUIStyle other)
	{
		wrappedStyle = new UEGUIStyle(other.wrappedStyle);
		mFont = other.font;
		if (mFont != null) {
			mFont.AttachToStyle(this);
		}
	}

	/// <summary>
	/// No Font is set here, so the copied style keeps its own Unity font until font is assigned.
	/// </summary>
	public GUIStyle(UEGUIStyle other)
	{
		wrappedStyle = new UEGUIStyle(other);
	}

	public GUIStyle()
	{
		wrappedStyle = new UEGUIStyle();
	}

	/// <summary>
	/// Refreshes first, so code working on the raw Unity style sees the Font's current resource and
	/// size.
	/// </summary>
	public UEGUIStyle Internal {
		get {
			Refresh();
			return wrappedStyle;
		}
	}

	/// <summary>
	/// The size is copied only for dynamic fonts; otherwise fontSize keeps its previous value. With
	/// no Font set, nothing is touched, so a font set directly on the Unity style stays in place.
	/// </summary>
	public void Refresh() {
		if (mFont != null) {
			wrappedStyle.font = mFont.Resource;
			if (mFont.IsDynamic) {
				wrappedStyle.fontSize = mFont.Size;
			}
		}
	}

	/// <summary>
	/// The old Font is detached before the new one is attached, so assigning the same Font detaches
	/// and then reattaches it. Setting null clears the Unity font but leaves fontSize as it was.
	/// </summary>
	public Font font {
		set {
			if (mFont != null) {
				mFont.DetachFromStyle(this);
			}
			mFont = value;
			if (mFont != null) {
				mFont.AttachToStyle(this);
				wrappedStyle.font = mFont.Resource;
				if (mFont.IsDynamic) {
					wrappedStyle.fontSize = mFont.Size;
				}
			} else {
				wrappedStyle.font = null;
			}
		}
		get {
			return mFont;
		}
	}

	public UEGUIStyleState active {
		set{wrappedStyle.active = value;}
		get{return wrappedStyle.active;}
	}

	public UEFontStyle fontStyle {
		set{wrappedStyle.fontStyle = value;}
		get{return wrappedStyle.fontStyle;}
	}

	public bool richText {
		set{wrappedStyle.richText = value;}
		get{return wrappedStyle.richText;}
	}

	public UETextAnchor alignment {
		set{wrappedStyle.alignment = value;}
		get{return wrappedStyle.alignment;}
	}

	public UERectOffset border {
		set{wrappedStyle.border = value;}
		get{return wrappedStyle.border;}
	}

	public UEVector2 clipOffset {
		set{wrappedStyle.clipOffset = value;}
		get{return wrappedStyle.clipOffset;}
	}

	public UETextClipping clipping {
		set{wrappedStyle.clipping = value;}
		get{return wrappedStyle.clipping;}
	}

	public UEVector2 contentOffset {
		set{wrappedStyle.contentOffset = value;}
		get{return wrappedStyle.contentOffset;}
	}

	public float fixedHeight {
		set{wrappedStyle.fixedHeight = value;}
		get{return wrappedStyle.fixedHeight;}
	}

	public float fixedWidth {
		set{wrappedStyle.fixedWidth = value;}
		get{return wrappedStyle.fixedWidth;}
	}

	public UEGUIStyleState focused {
		set{wrappedStyle.focused = value;}
		get{return wrappedStyle.focused;}
	}

	public UEGUIStyleState hover {
		set{wrappedStyle.hover = value;}
		get{return wrappedStyle.hover;}
	}

	public UEImagePosition imagePosition {
		set{wrappedStyle.imagePosition = value;}
		get{return wrappedStyle.imagePosition;}
	}

	/// <summary>
	/// Refreshes first because the line height depends on the current font; the plain pass-through
	/// getters do not refresh.
	/// </summary>
	public float lineHeight {
		get{Refresh();return wrappedStyle.lineHeight;}
	}

	public UERectOffset margin {
		set{wrappedStyle.margin = value;}
		get{return wrappedStyle.margin;}
	}

	public string name {
		set{wrappedStyle.name = value;}
		get{return wrappedStyle.name;}
	}

	public UEGUIStyleState normal {
		set{wrappedStyle.normal = value;}
		get{return wrappedStyle.normal;}
	}

	public UEGUIStyleState onActive {
		set{wrappedStyle.onActive = value;}
		get{return wrappedStyle.onActive;}
	}

	public UEGUIStyleState onFocused {
		set{wrappedStyle.onFocused = value;}
		get{return wrappedStyle.onFocused;}
	}

	public UEGUIStyleState onHover {
		set{wrappedStyle.onHover = value;}
		get{return wrappedStyle.onHover;}
	}

	public UEGUIStyleState onNormal {
		set{wrappedStyle.onNormal = value;}
		get{return wrappedStyle.onNormal;}
	}

	public UERectOffset overflow {
		set{wrappedStyle.overflow = value;}
		get{return wrappedStyle.overflow;}
	}

	public UERectOffset padding {
		set{wrappedStyle.padding = value;}
		get{return wrappedStyle.padding;}
	}

	public bool stretchHeight {
		set{wrappedStyle.stretchHeight = value;}
		get{return wrappedStyle.stretchHeight;}
	}

	public bool stretchWidth {
		set{wrappedStyle.stretchWidth = value;}
		get{return wrappedStyle.stretchWidth;}
	}

	public bool wordWrap {
		set{wrappedStyle.wordWrap = value;}
		get{return wrappedStyle.wordWrap;}
	}

	public float CalcHeight(UEGUIContent content, float width)
	{
		Refresh();
		return wrappedStyle.CalcHeight(content, width);
	}

	public void CalcMinMaxWidth(UEGUIContent content, out float minWidth, out float maxWidth)
	{
		Refresh();
		wrappedStyle.CalcMinMaxWidth(content, out minWidth, out maxWidth);
	}

	public UEVector2 CalcScreenSize(UEVector2 contentSize)
	{
		Refresh();
		return wrappedStyle.CalcScreenSize(contentSize);
	}

	public UEVector2 CalcSize(UEGUIContent content)
	{
		Refresh();
		return wrappedStyle.CalcSize(content);
	}

	public void Draw(UERect position, UEGUIContent content, int controlID)
	{
		Refresh();
		wrappedStyle.Draw(position, content, controlID);
	}
}
}
