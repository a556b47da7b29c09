using UnityEngine;

/// <summary>
/// component, which stores skinned styles and provide access to them by static fields
/// </summary>
public sealed class GUIStyleStore : Singleton<GUIStyleStore>
{
	// fields
	private GUIStyle textField;
	private GUIStyle horizontalScrollbar;
	private GUIStyle button;
	private GUIStyle toggle;


	/// <summary>
	/// GUI.skin is only usable inside OnGUI, so the copies are made here, once each; later skin
	/// changes are not picked up.
	/// </summary>
	private void OnGUI()
	{
		// Copying keeps later edits to this style from altering the shared skin.
		if (null == textField)
			textField = new GUIStyle(GUI.skin.textField);

		if (null == horizontalScrollbar)
			horizontalScrollbar = new GUIStyle(GUI.skin.horizontalScrollbar);

		if (null == button)
			button = new GUIStyle(GUI.skin.button);

		if (null == toggle)
			toggle = new GUIStyle(GUI.skin.toggle);
	}


	/// <summary>
	/// Gets the skinned version of GUIStyle for textField.
	/// Available only when at least one OnGUI method called.
	/// </summary>
	/// <value>The skinned version of GUIStyle for textField.</value>
	public static GUIStyle TextField
	{
		// Null until OnGUI has run at least once on this instance.
		get { return Instance.textField; }
	}

	
	/// <summary>
	/// Gets the skinned version of GUIStyle for horizontalScrollbar.
	/// Available only when at least one OnGUI method called.
	/// </summary>
	/// <value>The skinned version of GUIStyle for horizontalScrollbar.</value>
	public static GUIStyle HorizontalScrollbar
	{
		get { return Instance.horizontalScrollbar; }
	}
	
	/// <summary>
	/// Gets the skinned version of GUIStyle for button.
	/// Available only when at least one OnGUI method called.
	/// </summary>
	/// <value>The skinned version of GUIStyle for button.</value>
	public static GUIStyle Button
	{
		get { return Instance.button; }
	}
	
	/// <summary>
	/// Gets the skinned version of GUIStyle for toggle.
	/// Available only when at least one OnGUI method called.
	/// </summary>
	/// <value>The skinned version of GUIStyle for toggle.</value>
	public static GUIStyle Toggle
	{
		get { return Instance.toggle; }
	}
}
