/*
 * Abstract font source that supplies a Unity font and, when dynamic, a size, and that GUIStyle
 * notifies when a style starts or stops using it.
 */
using UEFont = UnityEngine.Font;
using UnityEngine;
namespace TeldeTix.UnityEngine {
public abstract class Font {
	public abstract UEFont Resource {
		get;
	}
	public abstract bool IsDynamic {
		get;
	}
	public abstract int Size {
		get;
	}
	public abstract void AttachToStyle(GUIStyle style);
	public abstract void DetachFromStyle(GUIStyle style);
}
}
