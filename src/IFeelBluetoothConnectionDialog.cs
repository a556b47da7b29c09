/*
 * Runs an immediate-mode Unity GUI dialog that helps the user connect a heart-rate sensor over a
 * serial COM port. It moves between three windows: automatic search, manual port entry, and
 * connection result. Show opens the search window after resending any saved port. Render draws
 * whichever window is current and redoes the layout when flagged or when the screen size changes.
 * The window callbacks switch windows through OpenWindow. Connection outcomes arrive through the
 * static CurConnectedCOMPort setter, which raises a shared flag that Update handles on a later
 * frame. Chosen ports go to the device through SetCOMPortToConnect, and NeedToShow reads device
 * presence and the device's last error text to decide whether the dialog is needed.
 */
using UnityEngine;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.UnityEngine;
using static Calc;
using System.Text.RegularExpressions;

/// <summary>
/// Per-instance fields hold layout and window state, but the port values and the three flags are
/// static, so every instance shares one connection result, one pending-update flag and one
/// sent-once marker.
/// </summary>
public class IFeelBluetoothConnectionDialog
{
	/// <summary>
	/// The numeric values are passed to GUI.Window as window ids. None (-1) is never drawn and
	/// means the dialog is closed.
	/// </summary>
	public enum WindowID
	{
		None = -1,
		Auto_Searching_Port = 12,
		Manual_COM_Port = 13,
		Connection_Result = 14
	}

	/// <summary>
	/// Waiting_Connection_Response is only entered from the manual window's OK button, and Update
	/// only turns a failed connection into Not_Connected from that state.
	/// </summary>
	public enum ConnectionState
	{
		None = 0,
		Searching_Port,
		Waiting_Connection_Response,
		Connected,
		Not_Connected
	}

	private bool updateWindowHeight;
	private TeldeTix.UnityEngine.GUIStyle windowStyle;
	private TeldeTix.UnityEngine.GUIStyle defaultWindowStyle;
	private Texture2D windowTexture;
	private TeldeTix.UnityEngine.GUIStyle textStyle;
	private TeldeTix.UnityEngine.GUIStyle buttonTextStyle;
	private TeldeTix.UnityEngine.GUIStyle textFieldStyle;
	private Texture2D texture;
	private Texture2D textureOver;
	private int lastScreenWidth;
	private int lastScreenHeight;

	/// <summary>
	/// Set by OpenWindow and on connection failure, because window titles, label text and button
	/// labels depend on windowID and connectionState, and Layout must measure them again.
	/// </summary>
	private bool needsLayout = true;
	/// <summary>
	/// The search window width is max(500, 0.7 * Screen.width). At 1920 pixels wide that is 1344;
	/// at 640 wide it stays at 500.
	/// </summary>
	private float minSearchingWindowWidth = 500;
	private float percentSearchingWindowWidth = 0.7f;
	private Rect searchingWindowRect = new Rect(0, 0, 500, 0);
	private Rect manualCOMPortWindowRect = new Rect(0, 0, 300, 0);
	private float manualCOMPortWindowWidth = 300;
	private Rect connectionResultWindowRect = new Rect(0, 0, 300, 0);
	private float buttonHeight = 30;
	private float defaultButtonHeight = 30;
	/// <summary>
	/// Scales button height and title space. Layout keeps it at 1 or above.
	/// </summary>
	private float layoutRatio = 1;
	private float searchingWindowButtonsMinWidth = 280;

	private int titleTextFontSize = 12;
	private string manualCOMPortStr = "";

	private WindowID windowID = WindowID.None;

	/// <summary>
	/// While waiting for a manual connection, the result window shows a Cancel button only after
	/// this many seconds.
	/// </summary>
	private int connectionTimeOut = 10;//secs
	
	/// <summary>
	/// Shown in the search text as the port currently being scanned. This class only reads it,
	/// through the public property.
	/// </summary>
	private static int curCOMPortTryingToConnectTo = 6;
	public static int CurCOMPortTryingToConnectTo
	{
		get
		{
			return curCOMPortTryingToConnectTo;
		}

		set
		{
			curCOMPortTryingToConnectTo = value;
		}
	}

	/// <summary>
	/// A value of -1 means no connected port.
	/// </summary>
	private static int curConnectedCOMPort = -1;

	/// <summary>
	/// Raised by the CurConnectedCOMPort setter and cleared either by Update after it acts or by
	/// OpenWindow.
	/// </summary>
	private static bool updateConnectionStatus = false;
	/// <summary>
	/// Becomes true the first time SetCOMPortToConnect actually reaches the device. Show resends
	/// the saved port only while this is still false.
	/// </summary>
	private static bool manualConnectToComPortSentOnce = false;
	/// <summary>
	/// True when success should be reported in the result window rather than closing the dialog
	/// silently. It is set when the dialog opens with no saved port, or when the user asks to
	/// change ports.
	/// </summary>
	private static bool showConnectionResultDialog = false;

	/// <summary>
	/// Cached saved port. Any negative value makes the getter read PlayerPrefs again.
	/// </summary>
	private static int prevConnectedCOMPort = -1;

	public static int PrevConnectedCOMPort
	{
		get
		{
			// In advanced graphing mode the setter does not write PlayerPrefs, so a cached -1 is
			// replaced by whatever value is stored there on the next read.
			if (prevConnectedCOMPort < 0)
			{
				prevConnectedCOMPort = PlayerPrefs.GetInt("PreviousUsedCOMPort", -1);
			}

			return prevConnectedCOMPort;
		}

		set
		{
			// Writes only on change, so repeated assignments of the same port do not hit
			// PlayerPrefs.
			if (prevConnectedCOMPort != value)
			{
				prevConnectedCOMPort = value;

				//if advanced graphing this value could be from the currently used session
				//so only save this if we are NOT using advanced graphing
				if (SVClient.instance != null && SVClient.instance.mAdvancedGraphing == false)
				{
					PlayerPrefs.SetInt("PreviousUsedCOMPort", prevConnectedCOMPort);
					PlayerPrefs.Save();
				}
			}
		}
	}

	/// <summary>
	/// Persists the digits typed in the manual window. It reads back "6" when nothing has been
	/// stored.
	/// </summary>
	private string PrevManualCOMPortEnteredText
	{
		get
		{
			return PlayerPrefs.GetString("PrevManualCOMPortEnteredText", "6");
		}

		set
		{
			//value won't be empty if we set it in the ok button of this dialog
			//if advanced graphing this value could be from the currently used session
			//so only save this if we are NOT using advanced graphing
			if (string.IsNullOrEmpty(value) == false && SVClient.instance != null && SVClient.instance.mAdvancedGraphing == false)
			{
				PlayerPrefs.SetString("PrevManualCOMPortEnteredText", value);
				PlayerPrefs.Save();
			}
		}
	}

	public static int CurConnectedCOMPort
	{
		get
		{
			return curConnectedCOMPort;
		}

		set
		{
			// A non-negative port is also saved as the previous port, while a negative one leaves
			// the saved port alone. The update flag is raised either way, so Update can react to
			// failure as well as success.
			curConnectedCOMPort = value;

			//save it so we know what port to use when the app starts again
			if (value >= 0)
			{
				PrevConnectedCOMPort = value;
			}

			updateConnectionStatus = true;
		}
	}

	private const int textLargeFontSize = 16;
	private const int textSmallFontSize = 15;

	private ConnectionState connectionState = ConnectionState.None;
	private float startConnectionTime = 0;
	/// <summary>
	/// Used both for the drawn title and by Layout's title-height check, which is why a window
	/// switch must be followed by a new layout.
	/// </summary>
	private string WindowTitle
	{
		get
		{
			switch (this.windowID)
			{
				case WindowID.Auto_Searching_Port:
					return "Searching for your iFeel Labs Heart Rate Sensor";

				case WindowID.Manual_COM_Port:
					return "Manual COM Port";

				case WindowID.Connection_Result:
					return "Connection";

				default:
					return "";
			}
		}
	}

	/// <summary>
	/// Call once per frame. It acts only while a window is open. A result raised while the dialog
	/// is closed stays pending until the next OpenWindow call clears it.
	/// </summary>
	public void Update()
	{
		if (updateConnectionStatus && this.windowID != WindowID.None)
		{
			// On success with showConnectionResultDialog set, the result window shows the
			// connected message. Without it, for example when a saved port reconnects on its own,
			// the dialog simply closes.
			if (CurConnectedCOMPort >= 0)
			{
				connectionState = ConnectionState.Connected;

				if (showConnectionResultDialog)
				{
					OpenWindow(WindowID.Connection_Result);
				}
				else
				{
					connectionState = ConnectionState.None;
					OpenWindow(WindowID.None);
				}

				showConnectionResultDialog = false;
			}
			else
			{
				// A negative port counts as a failure only while a manual attempt is waiting.
				// During the automatic search it is ignored, and the flag is still cleared below.
				if (connectionState == ConnectionState.Waiting_Connection_Response)
				{
					connectionState = ConnectionState.Not_Connected;
					needsLayout = true;
				}
			}

			updateConnectionStatus = false;
		}
	}
	
	/// <summary>
	/// Must be called from OnGUI, since it uses GUI.Window. Storing the returned rect keeps any
	/// dragging until the next layout, which recentres every window.
	/// </summary>
	public void Render()
	{
		if (this.windowID != WindowID.None)
		{
			if (this.needsLayout || Screen.width != this.lastScreenWidth || Screen.height != this.lastScreenHeight)
			{
				this.Layout();
				this.needsLayout = false;
				this.lastScreenWidth = Screen.width;
				this.lastScreenHeight = Screen.height;
			}
			
			string title = this.WindowTitle;
			// A window callback may change windowID partway through drawing. The new window is
			// then drawn on the next GUI pass.
			switch (this.windowID)
			{
				case WindowID.Auto_Searching_Port:
					searchingWindowRect = GUI.Window((int)this.windowID,
					                                this.searchingWindowRect,
					                                this.SearchingPortWindowFunc,
					                                title, this.windowStyle.Internal);
					break;
					
				case WindowID.Manual_COM_Port:
					manualCOMPortWindowRect = GUI.Window((int)this.windowID,
					                                    this.manualCOMPortWindowRect,
					                                    this.ManualCOMPortWindowFunc,
					                                    title, this.windowStyle.Internal);
					break;

				case WindowID.Connection_Result:
					connectionResultWindowRect = GUI.Window((int)this.windowID,
					                                    this.connectionResultWindowRect,
					                                    this.ConnectionResulWindowFunc,
					                                    title, this.windowStyle.Internal);
					break;
			}
		}
	}
	
	/// <summary>
	/// Clearing updateConnectionStatus here discards a connection result that arrived before the
	/// switch. Setting needsLayout makes the next Render measure the new window.
	/// </summary>
	private void OpenWindow(WindowID id)
	{
		this.windowID = id;

		updateConnectionStatus = false;

		this.needsLayout = true;
	}
	
	/// <summary>
	/// With a saved port, the button forgets that port, sends -1 to the device and asks for success
	/// to be reported. Without a saved port, the button opens manual entry, prefilled with the last
	/// typed text if the field is empty.
	/// </summary>
	protected void SearchingPortWindowFunc(int id)
	{
		GUI.Label(searchingWindowLabelRect, GetSearchingWindowText(), textStyle.Internal);

		if (PrevConnectedCOMPort >= 0)
		{
			if (changeCOMPortBtn.GUIButton())
			{
				connectionState = ConnectionState.Searching_Port;
				needsLayout = true;

				PrevConnectedCOMPort = -1;
				SetCOMPortToConnect(-1);
				showConnectionResultDialog = true;
			}
		}
		else
		{
			if (manualCOMPortBtn.GUIButton())
			{
				if (string.IsNullOrEmpty(manualCOMPortStr))
				{
					manualCOMPortStr = PrevManualCOMPortEnteredText;
				}

				connectionState = ConnectionState.None;
				OpenWindow(WindowID.Manual_COM_Port);
			}
		}

		// The drag area spans the full width. Its height is the window style's top padding, which
		// Layout increases for tall titles, or 20 if no style exists yet.
		GUI.DragWindow(new Rect(0, 0, 10000, this.windowStyle == null ? 20 : this.windowStyle.padding.top));
	}

	/// <summary>
	/// The field accepts at most 3 characters, and any non-digit is removed on every pass. For
	/// example, "C5" becomes "5" and "ab" becomes empty. Each change is persisted immediately.
	/// </summary>
	protected void ManualCOMPortWindowFunc(int id)
	{
		GUI.Label(manualCOMPortLabelRect, "COM Port:", textStyle.Internal);

		string prevStr = manualCOMPortStr;
		manualCOMPortStr = GUI.TextField(manualCOMPortTextFieldRect, manualCOMPortStr, 3, textFieldStyle.Internal);
		manualCOMPortStr = Regex.Replace(manualCOMPortStr, "[^0-9]", "");

		if (prevStr != manualCOMPortStr)
		{
			PrevManualCOMPortEnteredText = manualCOMPortStr;
		}

		if (manualCOMPortOkBtn.GUIButton())
		{
			int comPort = -1;

			// After digit stripping, at most three ASCII digits always parse, so in practice only
			// an empty field reaches the warning, and the window stays open.
			if (string.IsNullOrEmpty(manualCOMPortStr) || int.TryParse(manualCOMPortStr, out comPort) == false)
			{
				Debug.LogWarning("Enter com port");
			}
			else
			{
				// The port is sent before switching windows. The start time is recorded so the
				// result window can offer Cancel after connectionTimeOut seconds.
				SetCOMPortToConnect(comPort);

				connectionState = ConnectionState.Waiting_Connection_Response;
				OpenWindow(WindowID.Connection_Result);
				startConnectionTime = Time.realtimeSinceStartup;
			}
		}

		// Cancel returns to the search window and sends -1 to the device, ending the manual
		// request.
		if (manualCOMPortCancelBtn.GUIButton())
		{
			if (string.IsNullOrEmpty(manualCOMPortStr))
			{
				manualCOMPortStr = PrevManualCOMPortEnteredText;
			}

			connectionState = ConnectionState.Searching_Port;
			OpenWindow(WindowID.Auto_Searching_Port);

			SetCOMPortToConnect(-1);
		}

		GUI.DragWindow(new Rect(0, 0, 10000, this.windowStyle == null ? 20 : this.windowStyle.padding.top));
	}

	/// <summary>
	/// Once the outcome is known, one button is shown, labelled OK or Cancel by Layout. While
	/// waiting, a Cancel button drawn in the same rect appears only after the timeout, for example
	/// more than 10 seconds after OK was pressed.
	/// </summary>
	protected void ConnectionResulWindowFunc(int id)
	{
		GUI.Label(connectionResultWindowLabelRect, GetConnectionResultWindowText(), textStyle.Internal);

		if (connectionState != ConnectionState.Waiting_Connection_Response)
		{
			if (connectionResultOkBtn.GUIButton())
			{
				// Success closes the whole dialog. Failure goes back to the manual window so
				// another port can be tried.
				if (connectionState == ConnectionState.Connected)
				{
					connectionState = ConnectionState.None;
					OpenWindow(WindowID.None);
				}
				else
				{
					connectionState = ConnectionState.None;
					OpenWindow(WindowID.Manual_COM_Port);	//go back to Manual Com Port window
				}
			}
		}
		else
		{
			if (Time.realtimeSinceStartup - startConnectionTime > connectionTimeOut)
			{
				if (connectionResultToBtn.GUIButton())
				{
					connectionState = ConnectionState.None;
					OpenWindow(WindowID.Manual_COM_Port);	//go back to manual com port window
				}
			}
		}

		GUI.DragWindow(new Rect(0, 0, 10000, this.windowStyle == null ? 20 : this.windowStyle.padding.top));
	}

	/// <summary>
	/// Recomputes styles, textures and all three window rects. Buttons scale with the ratio; for
	/// example, a screen twice the target height gives a ratio of 2 and 60-pixel buttons.
	/// </summary>
	protected virtual void Layout()
	{
		this.layoutRatio = Mathf.Max(1, Screen.height / FontProvider.TargetHeight);
		this.buttonHeight = this.defaultButtonHeight * this.layoutRatio;

		// The window style is built once. The copy in defaultWindowStyle keeps the baseline
		// offset, border and padding so that title enlargement can be undone on each layout.
		if (this.windowStyle == null)
		{
			this.windowStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.GetStyle("window"));

			this.windowStyle.font = Calc.DefaultFontProvider.GetFont(titleTextFontSize);

			Color c = new Color(1.0f, 1.0f, 1.0f, 1.0f);
			this.windowStyle.normal.textColor = c;
			this.windowStyle.onNormal.textColor = c;
			this.windowStyle.onHover.textColor = c;

			defaultWindowStyle = new TeldeTix.UnityEngine.GUIStyle(this.windowStyle);
			this.defaultWindowStyle.contentOffset = new Vector2(defaultWindowStyle.contentOffset.x, defaultWindowStyle.contentOffset.y - 2);
		}

		// The texture is reloaded and the offsets are reset to the baseline before the title
		// check, so a short title that follows a long one returns to the standard image.
		windowTexture = TeldeTix.Resources.Load<Texture2D>("gui/ModifiedSkin/window");
		this.windowStyle.contentOffset = defaultWindowStyle.contentOffset;
		this.windowStyle.border.top = defaultWindowStyle.border.top;
		this.windowStyle.padding.top = defaultWindowStyle.padding.top;

		string title = this.WindowTitle;
		if (!string.IsNullOrEmpty(title))
		{
			//Check If Window needs a different sized image due to long text in window title
			Vector2 titleSize = windowStyle.CalcSize(new GUIContent(title));
			// Title height minus vertical padding is compared with the texture height minus 10. If
			// it is larger, the taller texture is used and the content offset, border and top
			// padding shift by 17. A second check against that texture moves to the third image
			// with another 17, for 34 in total.
			titleSize.y -= windowStyle.padding.top + windowStyle.padding.bottom;//pretty sure title's height will never go above this
			if (titleSize.y > windowTexture.height - 10)
			{
				windowTexture = TeldeTix.Resources.Load<Texture2D>("gui/ModifiedSkin/window_x2");
				this.windowStyle.contentOffset = new Vector2(defaultWindowStyle.contentOffset.x, defaultWindowStyle.contentOffset.y - 17);
				this.windowStyle.border.top = this.defaultWindowStyle.border.top + 17;
				this.windowStyle.padding.top = this.defaultWindowStyle.padding.top + 17;
				
				if (titleSize.y > windowTexture.height - 10)//get the third biggest title image
				{
					windowTexture = TeldeTix.Resources.Load<Texture2D>("gui/ModifiedSkin/window_x3");
					this.windowStyle.contentOffset = new Vector2(this.windowStyle.contentOffset.x, this.windowStyle.contentOffset.y - 17);
					this.windowStyle.border.top = this.windowStyle.border.top + 17;
					this.windowStyle.padding.top = this.windowStyle.padding.top + 17;
				}
			}
		}

		this.windowStyle.normal.background = windowTexture;
		this.windowStyle.normal.background = windowTexture;
		this.windowStyle.onNormal.background = windowTexture;
		this.windowStyle.onHover.background = windowTexture;

		if (this.textStyle == null)
		{
			this.textStyle = new TeldeTix.UnityEngine.GUIStyle();
			this.textStyle.wordWrap = true;
			
			Color c = new Color(0.247f, 0.247f, 0.247f, 1.0f);
			this.textStyle.normal.textColor = c;
			
			this.textStyle.clipping = TextClipping.Overflow;
		}
		
		// The smaller font is used when there is no saved port, which is also when the much longer
		// instruction text is shown.
		if (PrevConnectedCOMPort < 0)
		{
			textStyle.font = Calc.DefaultFontProvider.GetFont(textSmallFontSize);
		}
		else
		{
			textStyle.font = Calc.DefaultFontProvider.GetFont(textLargeFontSize);
		}

		// Button and text field styles are created once, so their textures, fonts and padding
		// tweaks are applied only on the first layout.
		if (this.buttonTextStyle == null)
		{
			this.buttonTextStyle = new TeldeTix.UnityEngine.GUIStyle();

			this.texture = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");

			this.textureOver = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");

			this.buttonTextStyle.normal.background = this.texture;
			this.buttonTextStyle.hover.background = this.textureOver;

			this.buttonTextStyle.font = Calc.DefaultFontProvider.GetFont(textSmallFontSize);
			
			Color c = new Color(0.698f, 0.698f, 0.698f, 1.0f);
			this.buttonTextStyle.normal.textColor = c;
			
			this.buttonTextStyle.alignment = TextAnchor.MiddleCenter;
		}

		if (this.textFieldStyle == null)
		{
			this.textFieldStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.textField);
			this.textFieldStyle.font = Calc.DefaultFontProvider.GetFont(textLargeFontSize);
			this.textFieldStyle.clipping = TextClipping.Clip;
			this.textFieldStyle.alignment = TextAnchor.MiddleLeft;
			//slightly close up text to left of field
			RectOffset padding = this.textFieldStyle.padding;
			// Reducing the top padding by 4 moves the text up inside the field.
			padding.top = padding.top - 4;
			this.textFieldStyle.padding = padding;
		}

		//layout completepage window first since it always shows
		searchingWindowRect.width = Mathf.Max(minSearchingWindowWidth, percentSearchingWindowWidth * Screen.width);
		
		this.Layout_SearchingPortWindow();
		this.Layout_ManualCOMPortWindow();
		this.Layout_ConnectionResultWindow();

		// If the search window is taller than the screen, it widens to Screen.width - 10 so the
		// text wraps into fewer lines, and all three windows are measured again.
		if (searchingWindowRect.height >= Screen.height)
		{
			searchingWindowRect.width = Screen.width - 10;
			this.Layout_SearchingPortWindow();
			this.Layout_ManualCOMPortWindow();
			this.Layout_ConnectionResultWindow();
		}

		Debug.Log("height: " + searchingWindowRect.height + " width: " + searchingWindowRect.width
		          + " Screen.height: " + Screen.height + " Screen.width: " + Screen.width);
	}

	Rect searchingWindowLabelRect;
	private RollButton changeCOMPortBtn;
	private RollButton manualCOMPortBtn;
	/// <summary>
	/// Stacks title space (25 * ratio), the wrapped label, a gap of 10, one button row and a gap of
	/// 10. At ratio 1 with 200 pixels of text and 30-pixel buttons, the height is 25 + 200 + 10 +
	/// 30 + 10 = 275. Both buttons share the row because only one is drawn at a time.
	/// </summary>
	void Layout_SearchingPortWindow()
	{
		if (changeCOMPortBtn == null)
		{
			changeCOMPortBtn = new RollButton(RollButton.Type.Default, "Change iFeel COM Port");
			changeCOMPortBtn.active = true;
		}

		if (manualCOMPortBtn == null)
		{
			manualCOMPortBtn = new RollButton(RollButton.Type.Default, "Manual COM Port");
			manualCOMPortBtn.active = true;
		}


		float lineStartY = 25 * layoutRatio;//space for window title
		float infoWindowVerticalBorderWidth = 10;

		float textHeight = textStyle.Internal.CalcHeight(new GUIContent(GetSearchingWindowText()),
		                                                 searchingWindowRect.width - 2 * infoWindowVerticalBorderWidth);
		
		searchingWindowLabelRect = new Rect(infoWindowVerticalBorderWidth,
		                                    lineStartY,
		                                    searchingWindowRect.width - 2 * infoWindowVerticalBorderWidth,
		                                    textHeight);
		lineStartY += textHeight;
		lineStartY += 10;


		Rect rect;

		// Two-pass sizing: build at max(280, text width), then add the caret offset from the
		// rect's x and any change in left padding that Build reports, recentre, and build again.
		float oldPadding = changeCOMPortBtn.Style.padding.left;
		float newWidth = Mathf.Max(searchingWindowButtonsMinWidth, changeCOMPortBtn.Style.Internal.CalcSize(new GUIContent(changeCOMPortBtn.text)).x);
		rect = new Rect(searchingWindowRect.width / 2 - newWidth / 2, lineStartY, newWidth, buttonHeight);

		changeCOMPortBtn.rect = rect;
		changeCOMPortBtn.Build();
		
		rect.width = rect.width + changeCOMPortBtn.caretRect.x - rect.x + changeCOMPortBtn.Style.padding.left - oldPadding;
		rect.x = searchingWindowRect.width / 2 - rect.width / 2;
		
		changeCOMPortBtn.rect = rect;
		changeCOMPortBtn.Build();

		oldPadding = manualCOMPortBtn.Style.padding.left;
		newWidth = Mathf.Max(searchingWindowButtonsMinWidth, manualCOMPortBtn.Style.Internal.CalcSize(new GUIContent(manualCOMPortBtn.text)).x);
		rect = new Rect(searchingWindowRect.width / 2 - newWidth / 2, lineStartY, newWidth, buttonHeight);
		
		manualCOMPortBtn.rect = rect;
		manualCOMPortBtn.Build();
		
		rect.width = rect.width + manualCOMPortBtn.caretRect.x - rect.x + manualCOMPortBtn.Style.padding.left - oldPadding;
		rect.x = searchingWindowRect.width / 2 - rect.width / 2;
		
		manualCOMPortBtn.rect = rect;
		manualCOMPortBtn.Build();


		lineStartY += changeCOMPortBtn.rect.height;
		lineStartY += 10;

		this.searchingWindowRect.height = lineStartY;

		searchingWindowRect.x = Screen.width / 2 - searchingWindowRect.width / 2;
		searchingWindowRect.y = Screen.height / 2 - searchingWindowRect.height / 2;
	}

	Rect manualCOMPortLabelRect;
	Rect manualCOMPortTextFieldRect;
	private RollButton manualCOMPortOkBtn;
	private RollButton manualCOMPortCancelBtn;
	/// <summary>
	/// Lays out two columns, each (300 - 20) / 2 - 10 = 130 wide by default. If "COM Port:" wraps
	/// at that width, the window widens by twice the overflow and the label keeps single-line
	/// height. The label height never goes below 25.
	/// </summary>
	void Layout_ManualCOMPortWindow()
	{
		if (manualCOMPortOkBtn == null)
		{
			manualCOMPortOkBtn = new RollButton(RollButton.Type.Default, "OK");
			manualCOMPortOkBtn.active = true;
		}

		if (manualCOMPortCancelBtn == null)
		{
			manualCOMPortCancelBtn = new RollButton(RollButton.Type.Default, "Cancel");
			manualCOMPortCancelBtn.active = true;
		}

		// Content starts below the title space plus the text field's top border, so the field's
		// frame is not clipped.
		float lineStartY = 25 * layoutRatio + textFieldStyle.border.top;
		float infoWindowVerticalBorderWidth = 10;

		float textWidthWithBorders = (manualCOMPortWindowWidth - 2 * infoWindowVerticalBorderWidth) / 2 - 10;
		float textHeight = textStyle.Internal.CalcHeight(new GUIContent("COM Port:"), textWidthWithBorders);
		Vector2 textViewSize = textStyle.Internal.CalcSize(new GUIContent("COM Port:"));

		manualCOMPortWindowRect.width = manualCOMPortWindowWidth;
		if (!Mathf.Approximately(textHeight, textViewSize.y) && textHeight > textViewSize.y)
		{
			manualCOMPortWindowRect.width = manualCOMPortWindowWidth + (textViewSize.x - textWidthWithBorders) * 2;
			textHeight = textViewSize.y;
		}

		textHeight = Mathf.Max(textHeight, 25);

		float textFieldWidthWithBorders = (manualCOMPortWindowRect.width - 2 * infoWindowVerticalBorderWidth) / 2 - 10;
		manualCOMPortLabelRect = new Rect(infoWindowVerticalBorderWidth,
		                                    lineStartY,
											textFieldWidthWithBorders,
		                                    textHeight);

		// The field sits 20 pixels past the label column. With the default width that is x = 10 +
		// 130 + 20 = 160.
		manualCOMPortTextFieldRect = new Rect(infoWindowVerticalBorderWidth + textFieldWidthWithBorders + 20,
		                                  lineStartY,
		                                      textFieldWidthWithBorders,
		                                      25 * layoutRatio);

		lineStartY += textHeight + textFieldStyle.border.bottom;
		lineStartY += 10;


		// OK and Cancel reuse the column width and positions, so they line up under the label and
		// the field.
		manualCOMPortOkBtn.rect = new Rect(infoWindowVerticalBorderWidth, lineStartY, textFieldWidthWithBorders, buttonHeight);
		manualCOMPortOkBtn.Build();
		manualCOMPortCancelBtn.rect = new Rect(infoWindowVerticalBorderWidth + manualCOMPortOkBtn.rect.width + 20, lineStartY, textFieldWidthWithBorders, buttonHeight);
		manualCOMPortCancelBtn.Build();
		


		lineStartY += manualCOMPortCancelBtn.rect.height;
		lineStartY += 10;
		
		manualCOMPortWindowRect.height = lineStartY;

		manualCOMPortWindowRect.x = Screen.width / 2 - manualCOMPortWindowRect.width / 2;
		manualCOMPortWindowRect.y = Screen.height / 2 - manualCOMPortWindowRect.height / 2;
	}

	Rect connectionResultWindowLabelRect;
	private RollButton connectionResultOkBtn;
	private RollButton connectionResultToBtn;
	/// <summary>
	/// The single button is relabelled Cancel on Not_Connected, which is why failure sets
	/// needsLayout. The timeout button is given the same rect, and only one of the two is ever
	/// drawn.
	/// </summary>
	void Layout_ConnectionResultWindow()
	{
		if (connectionResultOkBtn == null)
		{
			connectionResultOkBtn = new RollButton(RollButton.Type.Default, "OK");
			connectionResultOkBtn.active = true;
		}

		connectionResultOkBtn.text = "OK";
		if (connectionState == ConnectionState.Not_Connected)
		{
			connectionResultOkBtn.text = "Cancel";
		}
		
		if (connectionResultToBtn == null)
		{
			connectionResultToBtn = new RollButton(RollButton.Type.Default, "Cancel");
			connectionResultToBtn.active = true;
		}
		
		float lineStartY = 25 * layoutRatio;//space for window title
		float infoWindowVerticalBorderWidth = 10;
		
		float textWidth = connectionResultWindowRect.width - 2 * infoWindowVerticalBorderWidth;
		// The label height is measured from the current state's text at the fixed window width, so
		// the window height follows the message length.
		float textHeight = textStyle.CalcHeight(new GUIContent(GetConnectionResultWindowText()),
		                                                 textWidth);
		
		connectionResultWindowLabelRect = new Rect(infoWindowVerticalBorderWidth,
		                                    lineStartY,
		                                    textWidth,
		                                    textHeight);
		lineStartY += textHeight;
		lineStartY += 10;

		connectionResultOkBtn.rect = new Rect(infoWindowVerticalBorderWidth,
		                                      lineStartY,
		                                      textWidth,
		                                      buttonHeight);
		
		connectionResultOkBtn.Build();
		connectionResultToBtn.rect = connectionResultOkBtn.rect;
		connectionResultToBtn.Build();


		lineStartY += connectionResultOkBtn.rect.height;
		lineStartY += 10;
		
		connectionResultWindowRect.height = lineStartY;
		
		connectionResultWindowRect.x = Screen.width / 2 - connectionResultWindowRect.width / 2;
		connectionResultWindowRect.y = Screen.height / 2 - connectionResultWindowRect.height / 2;
	}

	/// <summary>
	/// Returns short instructions plus the saved port when one exists, and full pairing and
	/// port-finding help otherwise. Layout measures this same text to size the search window.
	/// </summary>
	private string GetSearchingWindowText()
	{
		string text = "Searching for your iFeel Labs Heart Rate Sensor.";
		if (PrevConnectedCOMPort >= 0)
		{
			text += "\n\nWaiting for iFeel Heart Rate Sensor data on COM " + PrevConnectedCOMPort + ".";
			text += "\n\nIf you are using a different iFeel Sensor, or have removed and paired the same iFeel Sensor, click \"Change iFeel COM Port.\"";
			text += "\n\nIf you have an iFeel Bluetooth Sensor:\n\nPlease make sure the iFeel Sensor is turned on and paired with your computer's Bluetooth.";
			text += "\n\nPlease turn your iFeel Sensor on, attach the sensor to your finger or ear, and wait for 20 seconds.";
			text += "\n\nIf your iFeel Sensor is already on, press and hold the ON/OFF button for 5 seconds to turn the sensor off, then turn the sensor on again. If you have connected your iFeel Sensor to another nearby computer or device, please turn off or move that device to free the iFeel Sensor to connect to this computer. If this doesn't help you may need to open Bluetooth Settings to remove and pair the iFeel Sensor again.";
			text += "\n\nIf you have an iFeel USB Sensor wait 30 seconds. If it does not connect make sure all sensor cables are firmly attached, try changing USB ports, restarting your computer, removing the USB extension cable, or reinstalling " + TeldeTix.Project.Config.Current.ProductName + ".";
		}
		else
		{
			text += "\n\n" + TeldeTix.Project.Config.Current.ProductName + " is currently scanning COM " + CurCOMPortTryingToConnectTo + " for your iFeel Sensor.";
			text += "\n\nFOR IFEEL USB SENSORS: Make sure all sensor cables are firmly attached, try changing USB ports, restarting your computer, removing the USB extension cable, or reinstalling " + TeldeTix.Project.Config.Current.ProductName + ".";
			text += "\n\nFOR IFEEL BLUETOOTH SENSORS: Attach the iFeel Sensor to your finger or ear, then turn it on (it may turn off if not attached).";
			text += "\n\nIf this is your first time using the iFeel Sensor with this computer, please make sure your computer has Bluetooth enabled and that you have paired the iFeel Sensor with your computer. IF THERE ARE TWO iFeel Labs devices shown, pair the one showing a headset!";
			text += "\n\nBLUETOOTH PAIRING:";
			text += "\nWINDOWS 8 AND ABOVE: Click the Start Menu button, type \"bluetooth settings\", then click Bluetooth Settings. In Bluetooth Settings find the \"iFeel Labs\" device and click pair.";
			text += "\n\nWINDOWS 7: Click the Start Menu button, type \"devices and printers\", then click Devices and Printers. In Devices and Printers click Add a device, find the \"iFeel Labs\" device and pair it.";
			text += "\n\nWINDOWS XP: Click Start, click Run, type bthprops.cpl, and then click OK. In Bluetooth Settings, click Add. In the Add Bluetooth Device Wizard, click to select the My device is set up and ready to be found check box, and then click Next.";
			text += "\n\nIf your computer does not have built-in Bluetooth support, you may have to follow different pairing and COM steps than explained here. Purchase a USB Bluetooth adapter and follow its instructions.";
			text += "\n\nFINDING YOUR BLUETOOTH COM PORT (In most cases this step is automatically handled by " + TeldeTix.Project.Config.Current.ProductName + "):";
			text += "\nOnce paired, your iFeel Sensor uses a specific COM Port. If " + TeldeTix.Project.Config.Current.ProductName + " doesn't find your COM Port, you can find the port using Device Manager (click Start, then type \"device manager\", then click Device Manager). In Device Manager click the triangle to expand Ports and find Standard Serial over Bluetooth link. For example, if you see \"Standard Serial over Bluetooth link (COM5)\" and \"Standard Serial over Bluetooth link (COM6)\", in " + TeldeTix.Project.Config.Current.ProductName + " click \"Manual COM Port\" then try \"5\" or \"6\". If you can't find Ports or \"Standard Serial over Bluetooth\" try unpairing and repairing the iFeel Labs device. If it connects but sends bad data double click on each \"Standard Serial over Bluetooth\" ports, click on the Port Settings tab and ensure the settings are Bits per second: 9600, Data bits: 8, Parity: None, Stop bits: 1, Flow control: None. If you change Port Settings please write down the prior values in case you modify port settings for a different device and need to revert the changes.";
		}

		return text;
	}

	private string GetConnectionResultWindowText()
	{
		// While connecting and on failure the message uses the typed text; on success it uses the
		// port actually reported as connected.
		string text = "Connecting on COM " + manualCOMPortStr + "...";

		if (connectionState == ConnectionState.Connected)
		{
			text = "iFeel Sensor connected successfully on COM " + CurConnectedCOMPort + "!";
		}
		else if (connectionState == ConnectionState.Not_Connected)
		{
			text = "iFeel Sensor not found on COM " + manualCOMPortStr + ".";
		}

		return text;
	}

	/// <summary>
	/// Logs an error and does nothing when there is no server client, it is not connected, or
	/// advanced graphing is on. Repeated calls while a window is open do not reset any state.
	/// </summary>
	public void Show()
	{
		if (SVClient.instance == null || SVClient.instance.IsConnected() == false || SVClient.instance.mAdvancedGraphing)
		{
			Debug.LogError("SVClient.instance is NULL or server is not connected.");
			return;
		}
		
		// Resends the saved port only before any port has been sent during this run, because the
		// sent-once flag is static.
		if (manualConnectToComPortSentOnce == false && PrevConnectedCOMPort >= 0)
		{
			IFeelBluetoothConnectionDialog.SetCOMPortToConnect();
		}

		if (windowID == WindowID.None)
		{
			// Success is reported in a window only when there was no saved port to reconnect to.
			showConnectionResultDialog = PrevConnectedCOMPort < 0;
			connectionState = ConnectionState.Searching_Port;
			OpenWindow(WindowID.Auto_Searching_Port);
		}
	}

	public void Close()
	{
		connectionState = ConnectionState.None;
		OpenWindow(WindowID.None);
	}

	/// <summary>
	/// Closes only if the given window is the one showing, so a stale close request does not hide a
	/// different window.
	/// </summary>
	public void Close(IFeelBluetoothConnectionDialog.WindowID windowIDToClose)
	{
		if (windowIDToClose == windowID)
		{
			Close();
		}
	}

	public bool IsShown()
	{
		return this.windowID != WindowID.None;
	}

	/// <summary>
	/// Resends the saved port, which may be -1 if none is stored.
	/// </summary>
	public static void SetCOMPortToConnect()
	{
		SetCOMPortToConnect(IFeelBluetoothConnectionDialog.PrevConnectedCOMPort);
	}
	
	/// <summary>
	/// Sends the port as a decimal string, with -1 sent as "-1". In advanced graphing mode nothing
	/// is sent and the sent-once flag stays unchanged.
	/// </summary>
	public static void SetCOMPortToConnect(int COMPort)
	{
		if (SVClient.instance != null
		    && SVClient.instance.mAdvancedGraphing == false)
		{
			SVClient.instance.GenericDevice.SetConfigurationOption("ManualConnectToComPort",  COMPort.ToString());
			manualConnectToComPortSentOnce = true;
		}
	}
	
	/// <summary>
	/// Returns false while a status alert is active. Otherwise it needs one of the two checked
	/// device types; the second type counts only when either source string names the sensor. It
	/// then returns true when the device's last error contains any of the three phrases.
	/// </summary>
	public bool NeedToShow(string hrSource1, string hrSource2)
	{
		if (StatusAlert.HasAliveOnlineError() || StatusAlert.HasLicenseStatus())
		{
			return false;
		}

		if (SVClient.instance.mAdvancedGraphing == false)
		{
			if (
				//only show if an ifeel device is active
				(DeviceManagerExtensions.DeviceExists(SVClient.instance, "IFEEL")
				 
				 || (DeviceManagerExtensions.DeviceExists(SVClient.instance, "GP8") && (hrSource1.Contains("iFeel") || hrSource2.Contains("iFeel"))))
			    )
			{
				bool needsToOpen1 = SVClient.instance.GenericDevice.LastErrorMessage.Contains("Cannot discover the iFeel Labs sensor");
				bool needsToOpen2 = SVClient.instance.GenericDevice.LastErrorMessage.Contains("Connecting to the iFeel Labs sensor")
					|| SVClient.instance.GenericDevice.LastErrorMessage.Contains("Please connect your iFeel Sensor. Looking for iFeel Sensor on COM");
				return needsToOpen1 || needsToOpen2;
			}
		}

		return false;
	}
}
