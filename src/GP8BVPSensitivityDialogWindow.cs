using static Calc;
using static GUIUtilities;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.UnityEngine;
using System;
using System.Linq;
using UnityEngine;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;
using GUI = UnityEngine.GUI;

/// <summary>
/// Presents a non-standard (no window exterior, no popups, no window dragging) dialog window for displaying a message
/// along with standard buttons.
/// 
/// Buttons are showed at the bottom of the window, in a single row.  The window auto-sizes itself according to the amount
/// of content, with regards to these constraints if possible:
/// 
/// 1) The length of the text message should "roughly" match the height of its paragraph, up to a maximum width
///    threshold.
/// 
/// Show and Hide methods should be used, otherwise expected results will not be achieved.
/// 
/// Methods should not be assumed to be thread-safe unless explicitly stated.
/// </summary>
public class GP8BVPSensitivityDialogWindow
{
	/// <summary>
	/// Sets a button whose click will trigger the associated action.  Setting this to null will simply disable it.  Not thread-safe.
	/// </summary>
	public string ExtraButtonText
	{
		set
		{
			if (value == null)
			{
				if (extraButton != null)
				{
					extraButton = null;
					if (window != null)
					{
						window.Relayout();
					}
				}
				return;
			}
			if (extraButton != null && extraButton.Title == value)
			{
				return;
			}
			extraButton = new PushButton();
			extraButton.FontSize = 17;
			extraButton.Title = value;
			extraButton.AutoFitsByHeight = false;
			extraButton.AutoFitsByWidth = false;
			if (window != null)
			{
				window.Relayout();
			}
		}
	}
	
	/// <summary>
	/// Handles events dispatched by the extra button.  Not thread-safe.
	/// </summary>
	public Action OnExtraButtonClick
	{
		set
		{
			onExtraButtonClick = value;
		}
	}
	
	/// <summary>
	/// Whether the dialog window is shown.
	/// </summary>
	public bool IsShown
	{
		get
		{
			return window != null;
		}
	}
	
	/// <summary>
	/// Shows the dialog window if not currently shown.
	/// 
	/// Title and message are copied for display, and are displayed whether possibly new values are the same as existing values.
	/// If values exist and differ the dialog window is re-shown.
	/// </summary>
	/// <param name="title">Window title.</param>
	/// <param name="message">Main message.</param>
	/// <param name="modalityClass">Dialog window group class.</param>
	/// <param name="isModal">Whether input will be forwarded to other possibly affected windows.</param>
	public void Show(String title, String message, DialogWindowModalityClass modalityClass, bool isModal)
	{
		// Nothing is rebuilt when the message, title, modality class and modality all match, so
		// the same request made every frame keeps the current window.
		if (IsShown)
		{
			if (textContent.text == (message != null ? message : ""))
			{
				if (this.title == (title != null ? title : ""))
				{
					if (windowModalityClass == modalityClass)
					{
						if (isWindowModal == isModal)
						{
							return;
						}
					}
				}
			}
		}
		// Any existing window is closed first, so a failed check below leaves the dialog hidden.
		Hide();
		if (!SVClient.instance.DeviceExists("GP8"))
		{
			return;
		}
		var options = gp8Options.GetOptionValues(GP8Options.Options.GP8BVPSensitivity.ToString());
		// With fewer than two sensitivity values there is nothing to choose, so no window is
		// opened.
		if (options.Count() < 2)
		{
			return;
		}

		textContent.text = (message != null ? message : "");
		this.title = (title != null ? title : "");
		windowModalityClass = modalityClass;
		isWindowModal = isModal;
		gp8BVPSensitivitySelector = new DropdownListButton();
		foreach (var item in options)
		{
			gp8BVPSensitivitySelector.AddItem(item);
		}
		gp8BVPSensitivitySelector.AutoFitsByWidth = false;
		gp8BVPSensitivitySelector.AutoFitsByHeight = false;
		gp8BVPSensitivitySelector.AcceptsUserInput = true;
		gp8BVPSensitivitySelector.CanShowDropdownList = true;
		gp8BVPSensitivitySelector.ButtonFontSize = 17;
		gp8BVPSensitivitySelector.DropdownListFontSize = 15;
		gp8BVPSensitivitySelector.DropdownListScrollable = true;
		gp8BVPSensitivitySelector.Title = gp8Options.GetCurrentOptionValue(GP8Options.Options.GP8BVPSensitivity.ToString());
		
		fingerSensorImage = Resources.Load<Texture2D>("gui/finger_sensor");
		
		// The handlers are attached only after the selector and image are set up, because the
		// layout handler reads both.
		window = GUIUtilities.Instance.CustomDialog(this.title, windowModalityClass, isWindowModal);
		window.DrawHandler = OnDrawWindow;
		window.LayoutHandler = OnLayoutWindow;
	}
	
	/// <summary>
	/// Closes the dialog window if currently shown.
	/// </summary>
	public void Hide()
	{
		if (window == null)
		{
			return;
		}
		window.Close();
		window = null;
		gp8BVPSensitivitySelector = null;
	}
	
	/// <summary>
	/// Lays out the dialog window in the provided rectangle if the window is shown, otherwise does nothing.
	/// </summary>
	/// <param name="rect">A window rect.</param>
	public void LayoutInRect(Rect rect)
	{
		if (window != null)
		{
			window.ParentRect = rect;
		}
	}
	
	/// <summary>
	/// Improves the layout of the window according to the client-area it is requesting.
	/// The dialog window does not have any exterior, so "clientSize" is the window size.
	/// 
	/// Other than suggesting a height based on text and button sizes, may also request less height and width
	/// to avoid overlapping text.
	/// </summary>
	/// <param name="clientSize">The window client size it is requesting.</param>
	/// <param name="addBorders">Borders to add around the client area.  Will have to be hardcoded.</param>
	/// <returns>The new client size that will be used.</returns>
	private Vector2 OnLayoutWindow(Vector2 clientSize, out bool addBorders)
	{
		addBorders = false;
		
		// Styles are built here and not in Show because GUI.skin is only reachable during a GUI
		// call.
		if (fingerSensorImageStyle == null)
		{
			fingerSensorImageStyle = new GUIStyle(GUI.skin.label);
			fingerSensorImageStyle.normal.background = fingerSensorImage;
			fingerSensorImageStyle.hover.background = fingerSensorImage;
			fingerSensorImageStyle.active.background = fingerSensorImage;
			fingerSensorImageStyle.focused.background = fingerSensorImage;
		}
		if (textStyle == null)
		{
			textStyle = new GUIStyle(GUI.skin.label);
			textStyle.font = DefaultFontProvider.GetFont(16);
			textStyle.normal.textColor = new Color(0.247F, 0.247F, 0.247F, 1.0F);
			textStyle.hover.textColor = textStyle.normal.textColor;
			textStyle.active.textColor = textStyle.normal.textColor;
			textStyle.focused.textColor = textStyle.normal.textColor;
			textStyle.onNormal.textColor = textStyle.normal.textColor;
			textStyle.onHover.textColor = textStyle.normal.textColor;
			textStyle.onActive.textColor = textStyle.normal.textColor;
			textStyle.onFocused.textColor = textStyle.normal.textColor;
			textStyle.clipping = TextClipping.Overflow;
			textStyle.wordWrap = true;
		}

		// The border is three quarters of a text line; with a 16-unit line height it is 12 on each
		// side and at the bottom.
		float borderWidth = textStyle.lineHeight * 3.0F / 4.0F;
		clientSize.x -= borderWidth * 2.0F;
		clientSize.y -= borderWidth;

		gp8BVPSensitivitySelector.AutoFitsByHeight = false;
		gp8BVPSensitivitySelector.Frame = new Rect() {size = clientSize};
		float buttonHeight = gp8BVPSensitivitySelector.Bounds.height;

		if (extraButton != null)
		{
			extraButton.AutoFitsByHeight = false;
			extraButton.Frame = new Rect() {size = clientSize};
			
			// Both buttons are given the height of the taller one, so they share one row.
			if (buttonHeight < extraButton.Bounds.height)
			{
				buttonHeight = extraButton.Bounds.height;
				gp8BVPSensitivitySelector.AutoFitsByHeight = true;
				gp8BVPSensitivitySelector.Frame = new Rect() {width = clientSize.x, height = buttonHeight};
			}
			else
			{
				extraButton.AutoFitsByHeight = true;
				extraButton.Frame = new Rect() {width = clientSize.x, height = buttonHeight};
			}
		}

		// The width is found by binary search toward the preferred aspect ratio: a 600-wide area
		// tries 600, then plus or minus 300, 150 and so on, stopping once the step is below one
		// unit.
		float widthIncrement = clientSize.x / 2.0F;
		float textWidthCandidate = clientSize.x;
		while (true)
		{
			textSize.x = textWidthCandidate;
			textSize.y = textStyle.CalcHeight(textContent, textWidthCandidate);
			// The check comes after measuring, so textSize always holds the last candidate tried.
			if (widthIncrement < 1.0F)
			{
				break;
			}
			float ratio = textSize.x / textSize.y;
			if (ratio < PreferredTextSizeAspectRatio)
			{
				textWidthCandidate = Mathf.Min(textWidthCandidate + widthIncrement, clientSize.x);
			}
			else if (ratio > PreferredTextSizeAspectRatio)
			{
				textWidthCandidate -= widthIncrement;
			}
			else
			{
				break;
			}
			widthIncrement /= 2.0F;
		}
		
		float imageAspectRatio = (float)(fingerSensorImage.width) / (float)(fingerSensorImage.height);
		
		// The image gets whatever width the text leaves after a gap of two thirds of a line, and
		// never less than zero.
		fingerSensorImageSize.x = Mathf.Max(clientSize.x - textStyle.lineHeight * 2.0F / 3.0F - textSize.x, 0.0F);
		fingerSensorImageSize.y = fingerSensorImageSize.x / imageAspectRatio;
		// The height is capped at the texture's own height scaled by the layout ratio, and the
		// width is shrunk to keep the image's aspect ratio.
		if (fingerSensorImageSize.y > fingerSensorImage.height * FontProvider.LayoutVerticalRatio)
		{
			fingerSensorImageSize.y = fingerSensorImage.height * FontProvider.LayoutVerticalRatio;
			fingerSensorImageSize.x = imageAspectRatio * fingerSensorImageSize.y;
		}

		float lineWidth = textSize.x;
		if (fingerSensorImageSize.x > 0.0F)
		{
			lineWidth += fingerSensorImageSize.x + (textStyle.lineHeight * 2.0F / 3.0F);
		}
		// The window only ever shrinks to fit its content and never grows wider than requested.
		if (lineWidth < clientSize.x)
		{
			clientSize.x = lineWidth;
		}
		
		clientSize.x += borderWidth * 2.0F;
		
		// The text column needs the text, one line of spacing, the button row and a border; the
		// taller of this and the image sets the height.
		float lineHeight = Mathf.Max(fingerSensorImageSize.y, textSize.y + textStyle.lineHeight + buttonHeight + borderWidth);
		if (lineHeight < clientSize.y + borderWidth)
		{
			clientSize.y = lineHeight;
		}
		else
		{
			clientSize.y += borderWidth;
		}

		// The selector is placed in the bottom-right corner, inside the border.
		gp8BVPSensitivitySelector.Position = new Vector2()
		{
			x = clientSize.x - borderWidth - gp8BVPSensitivitySelector.Bounds.width,
			y = clientSize.y - borderWidth - buttonHeight
		};
		// The dropdown list may use the whole window, not just the button's area.
		gp8BVPSensitivitySelector.DropdownListFrame = new Rect() {size = clientSize};
		
		if (extraButton != null)
		{
			var pos = gp8BVPSensitivitySelector.Position;
			// The extra button sits to the left of the selector, with a gap of eight ninths of the
			// border.
			pos.x -= borderWidth * 8.0F / 9.0F + extraButton.Bounds.width;
			extraButton.Position = pos;
		}

		return clientSize;
	}
	
	/// <summary>
	/// Draws the dialog window.  Only invoked if shown.
	/// 
	/// The method receives a window size which includes OnLayoutWindow result, but should not other values.
	/// Some care is required to ensure expected results.  Calling SetDirty or SetLayoutDirty may be wise if
	/// content or sizes change.
	/// 
	/// The dialog window does not have any exterior, so "clientSize" is the window size.
	/// </summary>
	/// <param name="clientSize">The window client size.  Differs from Rect, which may include borders.</param>
	/// <returns>Returns true to indicate that input was accepted, false means that input should be forwarded to a different target.</returns>
	private bool OnDrawWindow(Vector2 clientSize)
	{
		if (window == null)
		{
			return false;
		}
		
		// While the dropdown list is open, the text and image behind it are drawn at 0.43 alpha so
		// the list stands out.
		Color? lastContentColor = gp8BVPSensitivitySelector.DropdownListVisible
		                                    ? (Color?)GUI.contentColor
			                                    : null;
		Color? lastBackgroundColor = null;
		if (lastContentColor != null)
		{
			Color tmpColor = lastContentColor.Value;
			tmpColor.a = 0.43F;
			GUI.contentColor = tmpColor;
			lastBackgroundColor = GUI.backgroundColor;
			tmpColor = lastBackgroundColor.Value;
			tmpColor.a = 0.43F;
			GUI.backgroundColor = tmpColor;
		}

		float borderWidth = textStyle.lineHeight * 3.0F / 4.0F;
			
		var rect = new Rect();
		rect.x = borderWidth;
		if (fingerSensorImageSize.x > 0.0F)
		{
			rect.size = fingerSensorImageSize;
			rect.y = clientSize.y - Mathf.Min(fingerSensorImageSize.y, clientSize.y);
			GUI.Label(rect, GUIContent.none, fingerSensorImageStyle.Internal);
			rect.x += fingerSensorImageSize.x + textStyle.lineHeight * 2.0F / 3.0F;
		}
		rect.size = textSize;
		rect.y = 0.0F;
		GUI.Label(rect, textContent, textStyle.Internal);
		
		// The colours are restored before the buttons are rendered, so the buttons keep full
		// opacity.
		if (lastContentColor != null)
		{
			GUI.contentColor = lastContentColor.Value;
		}
		if (lastBackgroundColor != null)
		{
			GUI.backgroundColor = lastBackgroundColor.Value;
		}

		// A selected item is stored right away and the window is laid out again, because a new
		// title can change the selector's width.
		var activeItem = gp8BVPSensitivitySelector.Render().AsActiveItem();
		if (activeItem != null)
		{
			gp8Options.SetCurrentOptionValue(GP8Options.Options.GP8BVPSensitivity.ToString(), (string) activeItem);
			gp8BVPSensitivitySelector.Title = (string)activeItem;
			window.Relayout();
		}
		if (extraButton != null)
		{
			if (extraButton.OnGUI() == SVGUIElement.State.Active)
			{
				if (onExtraButtonClick != null)
				{
					onExtraButtonClick();
				}
			}
		}
		return true;
	}
	
	//
	// Constants
	//
	
	/// <summary>
	/// Imposes a maximum text size on the dialog window, as scaled for buttons that may not even be present.
	/// Doing this positions buttons closer to each other and serves both depending on the context.
	/// Tweaking this value too much may also negatively affect content layout.
	/// </summary>
	private const float PreferredTextSizeAspectRatio = 1.2F;
	
	//
	// Fields
	//
	
	/// <summary>
	/// Cached GUI style used for displaying text.
	/// </summary>
	private GUIStyle textStyle;
	
	/// <summary>
	/// Last computed text size used for displaying text.
	/// </summary>
	private Vector2 textSize;

	/// <summary>
	/// The text content currently displayed by the window.
	/// </summary>
	private readonly GUIContent textContent = new GUIContent("");

	/// <summary>
	/// The window title.
	/// </summary>
	private string title = "";
	
	/// <summary>
	/// The currently shown window.
	/// </summary>
	private CustomDialogWindowHandle window;
	
	/// <summary>
	/// The current window modality class.
	/// </summary>
	private DialogWindowModalityClass windowModalityClass;

	/// <summary>
	/// Current window modality.
	/// </summary>
	private bool isWindowModal;
	
	/// <summary>
	/// A button that will allow the user to change the GP8 BVP sensitivity settings.
	/// </summary>
	private DropdownListButton gp8BVPSensitivitySelector;
	
	/// <summary>
	/// An extra button, when required.
	/// </summary>
	private PushButton extraButton;
	
	/// <summary>
	/// Triggered when the extra button is pushed.
	/// </summary>
	private Action onExtraButtonClick;
	
	/// <summary>
	/// The GP8 options.
	/// </summary>
	private readonly GP8Options gp8Options = new GP8Options(true);
	
	/// <summary>
	/// A reference to the image displayed when applicable.
	/// </summary>
	private GUIStyle fingerSensorImageStyle;
	private Texture2D fingerSensorImage;
	private Vector2 fingerSensorImageSize;
}
