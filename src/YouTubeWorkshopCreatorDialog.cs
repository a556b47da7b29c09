/*
 * Runs a modal dialog that collects a workshop title, a video link and two optional texts, then
 * writes them as a small XML workshop file in a folder under SVClient's data directory. The outer
 * class sets up a PrintingOptionsDialogTemplate with Create and Cancel buttons and hands it the
 * nested ImplDelegate. The delegate owns the styles, stacks the four inputs in a column and draws
 * them every frame. SaveWorkshop reads the delegate's field values and runs
 * ValidateYouTubeVideoLink to turn the link into an embed URL. It reports each outcome through one
 * reused message box, and the dialog's window GUI stays disabled while that box is shown. Show
 * sets up the placeholder that Render uses, and Hide tears everything down.
 */
using UnityEngine;
using System;
using System.IO;
using System.Web;

public sealed class YouTubeWorkshopCreatorDialog
{
	/// <summary>
	/// Raised when the user dismisses the success message. If nothing is subscribed, the dialog
	/// hides itself instead.
	/// </summary>
	public event Action WorkshopCreated;

	/// <summary>
	/// Raised by the Cancel button just before the dialog hides.
	/// </summary>
	public event Action WorkshopCreationCanceled;

	#region Delegatee

	/// <summary>
	/// Supplies the dialog's content area. Render draws with the rects and styles that Layout
	/// computes and creates, so it depends on Layout having run first.
	/// </summary>
	private sealed class ImplDelegate : PrintingOptionsDialogTemplate.IDelegate
	{
		public const float TextFieldMinWidthPercent = 0.5f;

		public const int FontSize = 16;

		/// <summary>
		/// A mutable struct that the Layout and Render overloads take by ref, so rect and state
		/// changes land in the delegate's fields rather than in a copy.
		/// </summary>
		public struct SingleLineTextInput
		{
			public readonly GUIContent labelText;

			public Rect labelRect;

			public readonly RTLSupport.TextControl textControl;

			public readonly GUIContent textFieldValue;

			public Rect textFieldRect;

			public bool errorDetected;

			public SingleLineTextInput(string labelText, bool fullRTLSupport)
			{
				this.labelText = new GUIContent(labelText);
				this.labelRect = new Rect();
				// The second argument is the negation of fullRTLSupport: the title passes true and
				// the link passes false.
				this.textControl = RTLSupport.TextControl.CreateTextField(labelText, !fullRTLSupport);
				this.textFieldValue = new GUIContent();
				this.textFieldRect = new Rect();
				this.errorDetected = false;
			}
		}

		/// <summary>
		/// Besides its rects, this struct carries scroll state. scrollOffset mirrors the text
		/// editor and drives the scrollbars. The nullable offsets are one-shot values queued by a
		/// scrollbar drag.
		/// </summary>
		public struct MultiLineTextInput
		{
			public readonly GUIContent labelText;

			public Rect labelRect;

			private RTLSupport.TextControl textControl_;

			public readonly GUIContent textFieldValue;

			public Rect textFieldRect;

			public bool errorDetected;

			public Vector2 intrinsicSize;

			public Vector2 scrollOffset;

			/// <summary>
			/// The TextEditor seen while this field was focused, kept so that Layout can reset its
			/// scroll position.
			/// </summary>
			public TextEditor lastEditor;

			/// <summary>
			/// Set when a scrollbar consumes a mouse event. Render pushes the value into the
			/// focused TextEditor on a later pass and then clears it.
			/// </summary>
			public float? editorScrollOffsetX;

			public float? editorScrollOffsetY;

			public RTLSupport.TextControl textControl
			{
				get
				{
					// Created on first access. Because callers reach this property through a ref
					// or a field, the cached control persists in the stored struct.
					if (this.textControl_ == null)
					{
						this.textControl_ = RTLSupport.TextControl.CreateTextArea(this.labelText.text);
					}
					return this.textControl_;
				}
			}

			public MultiLineTextInput(string labelText)
			{
				this.labelText = new GUIContent(labelText);
				this.labelRect = new Rect();
				this.textControl_ = null;
				this.textFieldValue = new GUIContent();
				this.textFieldRect = new Rect();
				this.errorDetected = false;
				this.intrinsicSize = Vector2.zero;
				this.scrollOffset = Vector2.zero;
				this.lastEditor = null;
				this.editorScrollOffsetX = null;
				this.editorScrollOffsetY = null;
			}
		}

		/// <summary>
		/// Fixed sample contents whose measured heights give a one-line field height and a
		/// seven-line text-area height, whatever the user typed.
		/// </summary>
		public static readonly GUIContent TextFieldTestGUIContent = new GUIContent("Q");

		public static readonly GUIContent TextAreaTestGUIContent = new GUIContent("Q\nQ\nQ\nQ\nQ\nQ\nQ");

		private TeldeTix.UnityEngine.GUIStyle labelStyle;

		private Vector2 labelStyleOriginalContentOffset;

		private TeldeTix.UnityEngine.GUIStyle textFieldStyle;

		private Vector2 textFieldStyleOriginalContentOffset;

		private TeldeTix.UnityEngine.GUIStyle textAreaStyle;

		private GUIStyle horizontalScrollbarStyle;

		private GUIStyle verticalScrollbarStyle;

		public ImplDelegate.SingleLineTextInput workshopTitle = new ImplDelegate.SingleLineTextInput("Workshop Title", true);

		public ImplDelegate.SingleLineTextInput videoLink = new ImplDelegate.SingleLineTextInput("YouTube Video Link", false);

		public ImplDelegate.MultiLineTextInput introText = new ImplDelegate.MultiLineTextInput("Introduction Text");

		public ImplDelegate.MultiLineTextInput leftText = new ImplDelegate.MultiLineTextInput("Left Text");

		/// <summary>
		/// Reports no intrinsic limit: both axes are float.MaxValue.
		/// </summary>
		public Vector2 CalculateContentIntrinsicSize()
		{
			return new Vector2(float.MaxValue, float.MaxValue);
		}

		public void Layout(float availableWidth, float margin, out float contentHeight)
		{
			// Width is floored, and the margin is scaled by 1.5 then floored, so a margin of 10
			// becomes 15.
			availableWidth = Mathf.Floor(availableWidth);
			margin = Mathf.Floor(margin * 1.5f);
			// Styles are created once, on the first Layout call, from the current GUI.skin. Only
			// the font and content offsets are reapplied on later calls.
			if (this.labelStyle == null)
			{
				this.labelStyle = new TeldeTix.UnityEngine.GUIStyle(UnityEngine.GUI.skin.label);
				// Every state uses the same dark gray, so the label color never changes on hover,
				// press or focus.
				this.labelStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);
				this.labelStyle.hover.textColor = this.labelStyle.normal.textColor;
				this.labelStyle.active.textColor = this.labelStyle.normal.textColor;
				this.labelStyle.focused.textColor = this.labelStyle.normal.textColor;
				this.labelStyle.onNormal.textColor = this.labelStyle.normal.textColor;
				this.labelStyle.onHover.textColor = this.labelStyle.normal.textColor;
				this.labelStyle.onActive.textColor = this.labelStyle.normal.textColor;
				this.labelStyle.onFocused.textColor = this.labelStyle.normal.textColor;
				this.labelStyle.wordWrap = true;
				this.labelStyle.clipping = TextClipping.Overflow;
				this.labelStyle.alignment = TextAnchor.UpperLeft;
				// The starting offset is saved so that each Layout can restore it.
				this.labelStyleOriginalContentOffset = this.labelStyle.contentOffset;
			}
			if (this.textFieldStyle == null)
			{
				this.textFieldStyle = new TeldeTix.UnityEngine.GUIStyle(UnityEngine.GUI.skin.textField);
				this.textFieldStyle.wordWrap = false;
				this.textFieldStyle.clipping = TextClipping.Clip;
				this.textFieldStyle.alignment = TextAnchor.MiddleLeft;
				this.textFieldStyleOriginalContentOffset = this.textFieldStyle.contentOffset;
			}
			if (this.textAreaStyle == null)
			{
				this.textAreaStyle = new TeldeTix.UnityEngine.GUIStyle(UnityEngine.GUI.skin.textArea);
				this.textAreaStyle.wordWrap = false;
				this.textAreaStyle.clipping = TextClipping.Clip;
				this.textAreaStyle.alignment = TextAnchor.UpperLeft;
			}
			if (this.horizontalScrollbarStyle == null)
			{
				this.horizontalScrollbarStyle = new GUIStyle(UnityEngine.GUI.skin.horizontalScrollbar);
			}
			if (this.verticalScrollbarStyle == null)
			{
				this.verticalScrollbarStyle = new GUIStyle(UnityEngine.GUI.skin.verticalScrollbar);
			}
			this.labelStyle.font = Calc.DefaultFontProvider.GetFont(FontSize);
			this.labelStyle.contentOffset = this.labelStyleOriginalContentOffset;
			this.textFieldStyle.font = Calc.DefaultFontProvider.GetFont(FontSize);
			this.textFieldStyle.contentOffset = this.textFieldStyleOriginalContentOffset;
			this.textAreaStyle.font = Calc.DefaultFontProvider.GetFont(FontSize);
			// num is the running y position. Rows are stacked as: title, one margin, link, two
			// margins, intro text, two margins, left text. The final num becomes contentHeight.
			float num = 0f;
			this.Layout(ref this.workshopTitle, availableWidth, margin, ref num);
			num += margin;
			this.Layout(ref this.videoLink, availableWidth, margin, ref num);
			num += 2f * margin;
			this.Layout(ref this.introText, availableWidth, margin, ref num);
			num += 2f * margin;
			this.Layout(ref this.leftText, availableWidth, margin, ref num);
			contentHeight = num;
		}

		private void Layout(ref ImplDelegate.SingleLineTextInput textInput, float availableWidth, float margin, ref float currentPosY)
		{
			// The label may take at most half the width minus the margin. With width 600 and
			// margin 15, num is 300 and the label is capped at 285. A longer label wraps, and its
			// height is recomputed for that width.
			float num = Mathf.Floor(0.5f * availableWidth);
			textInput.labelRect.x = 0f;
			textInput.labelRect.size = this.labelStyle.CalcSize(textInput.labelText);
			if (textInput.labelRect.width > availableWidth - num - margin)
			{
				textInput.labelRect.width = availableWidth - num - margin;
				textInput.labelRect.height = this.labelStyle.CalcHeight(textInput.labelText, textInput.labelRect.width);
			}
			// The text field starts one margin after the label and takes the rest of the row.
			textInput.textFieldRect.x = textInput.labelRect.xMax + margin;
			textInput.textFieldRect.width = availableWidth - textInput.textFieldRect.x;
			textInput.textFieldRect.height = this.textFieldStyle.CalcSize(ImplDelegate.TextFieldTestGUIContent).y;
			// The row is as tall as the taller element, and both are centered in it. With a
			// 40-pixel label and a 22-pixel field, the field's y is currentPosY + 20 - 11.
			float num2 = Mathf.Max(textInput.labelRect.height, textInput.textFieldRect.height);
			textInput.labelRect.y = currentPosY + num2 / 2f - textInput.labelRect.height / 2f;
			textInput.textFieldRect.y = currentPosY + num2 / 2f - textInput.textFieldRect.height / 2f;
			currentPosY += num2;
		}

		/// <summary>
		/// The label spans the full width on top. The text area below it has the fixed height of
		/// the seven-line sample. intrinsicSize is measured from the current text so Render can
		/// decide on scrollbars.
		/// </summary>
		private void Layout(ref ImplDelegate.MultiLineTextInput textInput, float availableWidth, float margin, ref float currentPosY)
		{
			textInput.labelRect.x = 0f;
			textInput.labelRect.y = currentPosY;
			textInput.labelRect.width = availableWidth;
			textInput.labelRect.height = this.labelStyle.CalcHeight(textInput.labelText, availableWidth);
			currentPosY += textInput.labelRect.height;
			textInput.intrinsicSize = this.textAreaStyle.CalcSize(textInput.textFieldValue);
			textInput.textFieldRect.x = 0f;
			textInput.textFieldRect.y = currentPosY;
			textInput.textFieldRect.width = availableWidth;
			textInput.textFieldRect.height = this.textAreaStyle.CalcSize(ImplDelegate.TextAreaTestGUIContent).y;
			currentPosY += textInput.textFieldRect.height;
			// Scroll state is reset on every layout, including the live editor's, so old offsets
			// never outlive a resize.
			textInput.scrollOffset = Vector2.zero;
			textInput.editorScrollOffsetX = null;
			textInput.editorScrollOffsetY = null;
			if (textInput.lastEditor != null)
			{
				textInput.lastEditor.scrollOffset = Vector2.zero;
			}
		}

		private void Render(ref ImplDelegate.MultiLineTextInput textInput)
		{
			// A zero height means Layout has not placed this field yet.
			if (textInput.textFieldRect.height == 0f)
			{
				return;
			}
			UnityEngine.GUI.Label(textInput.labelRect, textInput.labelText, this.labelStyle.Internal);
			Rect textFieldRect = textInput.textFieldRect;
			// The horizontal bar is carved out first. The reduced height then decides whether the
			// vertical bar is needed, so one bar can trigger the other.
			bool horizontalScrollbarNeeded = textInput.intrinsicSize.x > textFieldRect.width;
			if (horizontalScrollbarNeeded)
			{
				textFieldRect.height -= this.horizontalScrollbarStyle.fixedHeight;
			}
			bool verticalScrollbarNeeded = textInput.intrinsicSize.y > textFieldRect.height;
			if (verticalScrollbarNeeded)
			{
				textFieldRect.width -= this.verticalScrollbarStyle.fixedWidth;
			}
			// Captured before rendering because the control consumes the key. If the event type
			// then reads Used, the text may have changed, and intrinsicSize is re-measured.
			bool wasKeyDown = Event.current != null && Event.current.isKey && Event.current.type == EventType.KeyDown;
			textInput.textFieldValue.text = textInput.textControl.Render(textFieldRect, textInput.textFieldValue.text, this.textAreaStyle.Internal);
			if (textInput.textControl.IsFocused)
			{
				// Fetches the TextEditor state of the control that has keyboard focus.
				TextEditor textEditor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
				textInput.lastEditor = textEditor;
				if (wasKeyDown)
				{
					if (Event.current.type == EventType.Used)
					{
						textInput.intrinsicSize = this.textAreaStyle.CalcSize(textInput.textFieldValue);
					}
				}
				// Offsets queued by a scrollbar drag are applied once and then cleared. Reading
				// scrollOffset back afterwards keeps the scrollbars in step with the editor's own
				// scrolling.
				if (textInput.editorScrollOffsetX != null || textInput.editorScrollOffsetY != null)
				{
					Vector2 scrollOffset = textEditor.scrollOffset;
					if (textInput.editorScrollOffsetX != null)
					{
						scrollOffset.x = textInput.editorScrollOffsetX.Value;
					}
					if (textInput.editorScrollOffsetY != null)
					{
						scrollOffset.y = textInput.editorScrollOffsetY.Value;
					}
					textEditor.scrollOffset = scrollOffset;
					textInput.editorScrollOffsetX = null;
					textInput.editorScrollOffsetY = null;
				}
				textInput.scrollOffset = textEditor.scrollOffset;
			}
			if (horizontalScrollbarNeeded)
			{
				bool wasMouseDownOrDrag = Event.current != null && Event.current.isMouse && (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseDrag);
				// Thumb size is the visible width and the range runs from 0 to the text's width.
				// If the scrollbar consumed the mouse event, the new offset is queued and the
				// field is focused so the editor adopts it.
				textInput.scrollOffset.x = UnityEngine.GUI.HorizontalScrollbar(new Rect(textFieldRect.x, textFieldRect.yMax, textFieldRect.width, this.horizontalScrollbarStyle.fixedHeight), textInput.scrollOffset.x, textFieldRect.width, 0f, textInput.intrinsicSize.x, this.horizontalScrollbarStyle);
				if (wasMouseDownOrDrag && Event.current.type == EventType.Used)
				{
					textInput.editorScrollOffsetX = textInput.scrollOffset.x;
					textInput.textControl.Focus();
				}
			}
			if (verticalScrollbarNeeded)
			{
				bool wasMouseDownOrDrag = Event.current != null && Event.current.isMouse && (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseDrag);
				// Works the same way as the horizontal bar, along y and using the visible height.
				textInput.scrollOffset.y = UnityEngine.GUI.VerticalScrollbar(new Rect(textFieldRect.xMax, textFieldRect.y, this.verticalScrollbarStyle.fixedWidth, textFieldRect.height), textInput.scrollOffset.y, textFieldRect.height, 0f, textInput.intrinsicSize.y, this.verticalScrollbarStyle);
				if (wasMouseDownOrDrag && Event.current.type == EventType.Used)
				{
					textInput.editorScrollOffsetY = textInput.scrollOffset.y;
					textInput.textControl.Focus();
				}
			}
		}

		public void Render(Rect viewRect)
		{
			// The single-line rows are drawn directly from their fields. The multi-line ones go
			// through the ref overload so their scroll state is kept.
			UnityEngine.GUI.Label(this.workshopTitle.labelRect, this.workshopTitle.labelText, this.labelStyle.Internal);
			this.textFieldStyle.alignment = TextAnchor.MiddleLeft;
			this.workshopTitle.textFieldValue.text = this.workshopTitle.textControl.Render(this.workshopTitle.textFieldRect, this.workshopTitle.textFieldValue.text, this.textFieldStyle.Internal);
			UnityEngine.GUI.Label(this.videoLink.labelRect, this.videoLink.labelText, this.labelStyle.Internal);
			this.textFieldStyle.alignment = TextAnchor.MiddleLeft;
			this.videoLink.textFieldValue.text = this.videoLink.textControl.Render(this.videoLink.textFieldRect, this.videoLink.textFieldValue.text, this.textFieldStyle.Internal);
			this.Render(ref this.introText);
			this.Render(ref this.leftText);
		}

		/// <summary>
		/// Resets only the texts and error flags. Scroll state and intrinsic sizes stay until the
		/// next Layout.
		/// </summary>
		public void Clear()
		{
			this.workshopTitle.textFieldValue.text = "";
			this.workshopTitle.errorDetected = false;
			this.videoLink.textFieldValue.text = "";
			this.videoLink.errorDetected = false;
			this.introText.textFieldValue.text = "";
			this.introText.errorDetected = false;
			this.leftText.textFieldValue.text = "";
			this.leftText.errorDetected = false;
		}
	}

	#endregion

	private const GUIUtilities.DialogWindowModalityClass ModalityClass = GUIUtilities.DialogWindowModalityClass.Low;

	private const bool IsModal = true;

	private readonly PrintingOptionsDialogTemplate impl = new PrintingOptionsDialogTemplate();

	private readonly ImplDelegate implDelegate = new ImplDelegate();

	/// <summary>
	/// Obtained in Show and released in Hide. While it exists, its GUIEnabled governs the dialog's
	/// controls in Render.
	/// </summary>
	private GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> placeHolder;

	private DialogWindowUtils.MessageBox messageBox;

	/// <summary>
	/// Set true only after the file is written. It tells OnMessageBoxButtonClick whether the box
	/// being closed reports success.
	/// </summary>
	private bool workshopCreated;

	public YouTubeWorkshopCreatorDialog()
	{
		this.impl.Title = "YouTube Workshop Creator";
		this.impl.ButtonFontMaxSize = 16;
		this.impl.ContentAspectRatio = 0.625f;
		this.impl.ContentMinScreenWidthPercent = 0.34f;
		this.impl.TitleFontSize = 14;
		// The delegate provides the content, and the buttons follow a spacer. Create runs
		// SaveWorkshop, which leaves the dialog open on errors.
		this.impl.Delegatee = this.implDelegate;
		this.impl.DelegateeContentHeightPercent = 0.5f;
		this.impl.AddButtonSpacer();
		this.impl.AddButton("Create", new Action(this.SaveWorkshop));
		this.impl.AddButton("Cancel", delegate
		{
			if (this.WorkshopCreationCanceled != null)
			{
				this.WorkshopCreationCanceled();
			}
			this.Hide();
		});
	}

	/// <summary>
	/// One message box is created lazily and then reused: later calls only replace its caption and
	/// text. The dialog's window GUI is disabled here, and Render re-enables it once the box is no
	/// longer shown.
	/// </summary>
	private void ShowMessage(string title, string message)
	{
		if (messageBox != null)
		{
			messageBox.Caption = title;
			messageBox.Text = message;
		}
		else
		{
			messageBox = new DialogWindowUtils.MessageBox(new DialogWindowUtils.MessageBoxParameters
			{
				Caption = title,
				Text = message,
				DialogWindowType = DialogWindow.Type.OK,
				DialogWindowModalityClass = GUIUtilities.DialogWindowModalityClass.High,
				ModalDialogWindow = true,
				TextAlignment = TextAnchor.MiddleCenter,
				MinScreenWidthPercent = 0.28f,
				ContentAspectRatio = 0.75f,
				Action = OnMessageBoxButtonClick
			});
		}
		impl.WindowGUIEnabled = false;
		messageBox.Show();
	}

	/// <summary>
	/// Fires for any button. After an error it does nothing beyond the box closing, so the dialog
	/// stays open for corrections.
	/// </summary>
	void OnMessageBoxButtonClick(DialogWindow.ButtonType button)
	{
		if (workshopCreated)
		{
			if (WorkshopCreated != null)
			{
				WorkshopCreated();
			}
			else
			{
				Hide();
			}
		}
	}

	/// <summary>
	/// Shortens the path only when the folder sits directly in Documents. For a Documents folder
	/// /home/u/Documents, the path /home/u/Documents/W gives folderName W, whose relative path is
	/// also W, so the result is "Documents / W". A deeper folder gives a longer relative path and
	/// keeps the full path. Null or empty input is returned unchanged.
	/// </summary>
	private static string GetWorkshopsFolderDisplayName(string pathToWorkshopsFolder)
	{
		if (string.IsNullOrEmpty(pathToWorkshopsFolder))
		{
			return pathToWorkshopsFolder;
		}
		string Result = pathToWorkshopsFolder;
		try
		{
			string documentsFullPath = Path.GetDirectoryName(pathToWorkshopsFolder);
			// The +1 skips the separator. A path with no parent makes this throw, and the catch
			// then falls back to the full path.
			string folderName = pathToWorkshopsFolder.Substring(documentsFullPath.Length + 1);
			if (Path.GetRelativePath(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), pathToWorkshopsFolder) == folderName)
			{
				return "Documents / " + folderName;
			}
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
		}
		return Result;
	}

	/// <summary>
	/// Writes the workshop file in this XML format:
	///
	/// <Pages>                                              ROOT NODE
	///     <PioneerPlus />
	///     <IntroText>Introduction</IntroText>
	///     <Page>
	///         <Name>Sample title</Name>
	///         <WebPage>...</WebPage>
	///         <LeftText>LEFT TEXT 1</LeftText>
	///         <WebPageZoom>0.9</WebPageZoom>
	///         <NoMarker />
	///     </Page>
	/// </Pages>
	/// </summary>
	private void SaveWorkshop()
	{
		// Cleared first so that an error after an earlier success isn't treated as success when
		// its box is dismissed.
		workshopCreated = false;
		implDelegate.workshopTitle.errorDetected = false;
		var sValue = implDelegate.workshopTitle.textFieldValue.text;
		if (string.IsNullOrEmpty(sValue))
		{
			implDelegate.workshopTitle.errorDetected = true;
			ShowMessage("Error", implDelegate.workshopTitle.labelText.text + " must not be empty.");
			return;
		}
		// Returns null after showing its own error message, so this method just stops.
		var videoWebPage = ValidateYouTubeVideoLink();
		if (string.IsNullOrEmpty(videoWebPage))
		{
			return;
		}
		Debug.Log(videoWebPage);
		var workshopsFolder = "Alive Custom Workshops";
		try
		{
			// The relative folder name is placed under SVClient's root data directory. Any failure
			// is reported as an internal error.
			workshopsFolder = Path.Combine(SVClient.instance.RootDataDirectoryPath, workshopsFolder);
		}
		catch (Exception exception)
		{
			Debug.LogException(exception);
			ShowMessage("Error", "Internal Error.");
			return;
		}
		Debug.Log(workshopsFolder);
		if (!Directory.Exists(workshopsFolder))
		{
			try
			{
				Directory.CreateDirectory(workshopsFolder);
			}
			catch (Exception exception)
			{
				Debug.LogException(exception);
				ShowMessage("Error", "Error creating folder \"" + workshopsFolder + "\".");
				return;
			}
		}
		// The raw title becomes the file name with the extension set to xml. "My Show" becomes My
		// Show.xml, and "a.b" becomes a.xml because ChangeExtension replaces the text after the
		// last dot. An exception from the path calls is reported as invalid characters.
		var workshopFile = sValue;
		try
		{
			workshopFile = Path.ChangeExtension(Path.Combine(workshopsFolder, workshopFile), "xml");
		}
		catch (Exception exception)
		{
			Debug.LogException(exception);
			implDelegate.workshopTitle.errorDetected = true;
			ShowMessage("Error", implDelegate.workshopTitle.labelText.text + " \"" + RTLSupport.FixTextDirection(sValue) + "\" contains invalid characters.");
			return;
		}
		// An existing workshop file is never overwritten; the title is flagged instead.
		if (File.Exists(workshopFile))
		{
			implDelegate.workshopTitle.errorDetected = true;
			ShowMessage("Error", "\"" + RTLSupport.FixTextDirection(sValue) + "\" workshop already exists.");
			return;
		}

		const char SPACE = ' ';
		const string ONE_LEVEL_PADDING = "    ";
		const string ROOT_NODE_NAME = "Pages";
		const string PIONEERPLUS_NODE_NAME = "PioneerPlus";
		const string PAGE_NODE_NAME = "Page";
		const string INTRO_TEXT_NODE_NAME = "IntroText";
		const string NAME_NODE_NAME = "Name";
		const string WEB_PAGE_NODE_NAME = "WebPage";
		const string LEFT_TEXT_NODE_NAME = "LeftText";
		const string WEB_PAGE_ZOOM_NODE_NAME = "WebPageZoom";
		const string WEB_PAGE_ZOOM_NODE_TEXT = "0.9";
		const string NO_MARKER_NODE_NAME = "NoMarker";

		const string NODE_NAME_START_STRING = "<";
		const string NODE_NAME_END_STRING = ">";
		const string CLOSING_NODE_NAME_START_STRING = "</";
		const string SINGLE_SLASH = "/";

		// The XML is assembled by hand. User texts go through SVClient.EscapeXMLSpecialCharacters,
		// while the constant zoom value does not. IntroText and LeftText are left out when empty.
		// The closing root tag uses Append, so the file has no trailing newline.
		var xmlFileText = new System.Text.StringBuilder();
		xmlFileText.AppendLine(NODE_NAME_START_STRING + ROOT_NODE_NAME + NODE_NAME_END_STRING);
		xmlFileText.AppendLine(ONE_LEVEL_PADDING + NODE_NAME_START_STRING + PIONEERPLUS_NODE_NAME + SPACE + SINGLE_SLASH + NODE_NAME_END_STRING);
		var introTextContent = implDelegate.introText.textFieldValue.text;
		if (!string.IsNullOrEmpty(introTextContent))
		{
			xmlFileText.AppendLine(ONE_LEVEL_PADDING + NODE_NAME_START_STRING + INTRO_TEXT_NODE_NAME + NODE_NAME_END_STRING
				+ SVClient.EscapeXMLSpecialCharacters(introTextContent)
				+ CLOSING_NODE_NAME_START_STRING + INTRO_TEXT_NODE_NAME + NODE_NAME_END_STRING);
		}
		xmlFileText.AppendLine(ONE_LEVEL_PADDING + NODE_NAME_START_STRING + PAGE_NODE_NAME + NODE_NAME_END_STRING);
		xmlFileText.AppendLine(ONE_LEVEL_PADDING + ONE_LEVEL_PADDING + NODE_NAME_START_STRING + NAME_NODE_NAME + NODE_NAME_END_STRING
			+ SVClient.EscapeXMLSpecialCharacters(sValue)
			+ CLOSING_NODE_NAME_START_STRING + NAME_NODE_NAME + NODE_NAME_END_STRING);
		xmlFileText.AppendLine(ONE_LEVEL_PADDING + ONE_LEVEL_PADDING + NODE_NAME_START_STRING + WEB_PAGE_NODE_NAME + NODE_NAME_END_STRING
			+ SVClient.EscapeXMLSpecialCharacters(videoWebPage)
			+ CLOSING_NODE_NAME_START_STRING + WEB_PAGE_NODE_NAME + NODE_NAME_END_STRING);
		var leftTextContent = implDelegate.leftText.textFieldValue.text;
		if (!string.IsNullOrEmpty(leftTextContent))
		{
			xmlFileText.AppendLine(ONE_LEVEL_PADDING + ONE_LEVEL_PADDING + NODE_NAME_START_STRING + LEFT_TEXT_NODE_NAME + NODE_NAME_END_STRING
				+ SVClient.EscapeXMLSpecialCharacters(leftTextContent)
				+ CLOSING_NODE_NAME_START_STRING + LEFT_TEXT_NODE_NAME + NODE_NAME_END_STRING);
		}
		xmlFileText.AppendLine(ONE_LEVEL_PADDING + ONE_LEVEL_PADDING + NODE_NAME_START_STRING + WEB_PAGE_ZOOM_NODE_NAME + NODE_NAME_END_STRING
			+ WEB_PAGE_ZOOM_NODE_TEXT + CLOSING_NODE_NAME_START_STRING + WEB_PAGE_ZOOM_NODE_NAME + NODE_NAME_END_STRING);
		xmlFileText.AppendLine(ONE_LEVEL_PADDING + ONE_LEVEL_PADDING + NODE_NAME_START_STRING + NO_MARKER_NODE_NAME + SPACE + SINGLE_SLASH + NODE_NAME_END_STRING);
		xmlFileText.AppendLine(ONE_LEVEL_PADDING + CLOSING_NODE_NAME_START_STRING + PAGE_NODE_NAME + NODE_NAME_END_STRING);
		xmlFileText.Append(CLOSING_NODE_NAME_START_STRING + ROOT_NODE_NAME + NODE_NAME_END_STRING);

		//This command doesn't add a BOM signature to the output file, however it assumes the output file will use UTF-8 encoding!
		//This is why we are using System.Text.Encoding.UTF8 as the third parameter here, in order to generate a BOM signature when writing the file.
		try
		{
			File.WriteAllText(workshopFile, xmlFileText.ToString(), System.Text.Encoding.UTF8);
		}
		catch (Exception exception)
		{
			Debug.LogException(exception);
			ShowMessage("Error", "Error saving \"" + workshopFile + "\" file.");
			return;
		}
		// Set before the message is shown so the click handler sees success.
		workshopCreated = true;
		// With title T, the message names T.xml and the folder display name from
		// GetWorkshopsFolderDisplayName.
		var message = "Custom Workshop created!\n\nTo remove this custom workshop,\ndelete the ";
		message += RTLSupport.FixTextDirection(Path.GetFileName(workshopFile));
		message += " file from your" + "\n";
		message += GetWorkshopsFolderDisplayName(workshopsFolder);
		message += " folder.";
		ShowMessage("", message);
	}

	public void Show()
	{
		// One placeholder per show cycle. Hide nulls it, so the next Show obtains a new one.
		if (placeHolder == null)
		{
			placeHolder = GUIUtilities.Instance.MessageBoxPlaceHolder(GUIUtilities.DialogWindowModalityClass.Low, true);
		}
		this.impl.Show();
	}

	public void Hide()
	{
		// Closes any open message box, re-enables the window GUI for the next Show, hides the
		// template and releases the placeholder.
		if (messageBox != null)
		{
			messageBox.Hide();
		}
		if (this.impl != null)
		{
			this.impl.WindowGUIEnabled = true;
			this.impl.Hide();
		}
		if (placeHolder != null)
		{
			placeHolder.Close();
			placeHolder = null;
		}
	}

	public void Clear()
	{
		// Resets the success flag and the fields without hiding anything.
		workshopCreated = false;
		if (implDelegate != null)
		{
			implDelegate.Clear();
		}
	}

	public bool IsShown
	{
		get
		{
			return this.impl != null && this.impl.IsShown;
		}
	}

	public void Render()
	{
		// The message box is rendered first, even when the dialog itself is hidden, and its
		// visibility decides whether the dialog's window GUI is enabled.
		if (messageBox != null)
		{
			messageBox.Render();
			if (impl != null)
			{
				impl.WindowGUIEnabled = !messageBox.IsShown;
			}
		}
		if ((this.impl == null) || !this.impl.IsShown)
		{
			return;
		}
		// GUI.enabled is saved and restored around the template's rendering when a placeholder
		// exists; without one it is left false after rendering.
		bool enabled = UnityEngine.GUI.enabled;
		if (placeHolder != null)
		{
			UnityEngine.GUI.enabled = placeHolder.GUIEnabled;
		}
		this.impl.Render();
		if (placeHolder != null)
		{
			UnityEngine.GUI.enabled = enabled;
		}
		else
		{
			UnityEngine.GUI.enabled = false;
		}
	}

	/// <summary>
	/// Returns an absolute URL string, rewritten to an embed address when the link's form is
	/// recognized, or null after flagging the field. Passing false for displayErrorMessage
	/// validates without showing any box.
	/// </summary>
	private string ValidateYouTubeVideoLink(bool displayErrorMessage = true)
	{
		implDelegate.videoLink.errorDetected = false;
		// https://www.youtube.com/watch?v=ZDkEmITVa9c&t=1s
		// https://youtube.com/shorts/B3mVZHUU-Cc?t=2&si=9qrw2N074x7y2qca
		// https://youtu.be/B3mVZHUU-Cc
		// https://www.youtube.com/embed/kdQlLltrYGU/?fs=1
		var url = implDelegate.videoLink.textFieldValue.text;
		if (string.IsNullOrEmpty(url))
		{
			implDelegate.videoLink.errorDetected = true;
			if (displayErrorMessage)
			{
				ShowMessage("Error", implDelegate.videoLink.labelText.text + " must not be empty.");
			}
			return null;
		}
		Uri uriResult;
		if (!Uri.TryCreate(url, UriKind.Absolute, out uriResult))
		{
			var schemeDelimiter = url.IndexOf(':');
			if (schemeDelimiter < 0)
			{
				var urlSb = new System.Text.StringBuilder(url);
				urlSb.Insert(0, Uri.UriSchemeHttps + "://");
				Uri.TryCreate(urlSb.ToString(), UriKind.Absolute, out uriResult);
			}
			else if ((schemeDelimiter + 2) < (url.Length - 1))
			{
				if (url[schemeDelimiter + 1] == '/')
				{
					if (url[schemeDelimiter + 2] != '/')
					{
						var urlSb = new System.Text.StringBuilder(url);
						urlSb.Insert(schemeDelimiter + 2, '/');
						if (!Uri.TryCreate(urlSb.ToString(), UriKind.Absolute, out uriResult))
						{
							urlSb.Remove(0, schemeDelimiter);
							urlSb.Insert(0, Uri.UriSchemeHttps);
							Uri.TryCreate(urlSb.ToString(), UriKind.Absolute, out uriResult);
						}
					}
					else
					{
						// Both slashes are present but parsing failed, so the text before the
						// colon is swapped for https.
						var urlSb = new System.Text.StringBuilder(url);
						urlSb.Remove(0, schemeDelimiter);
						urlSb.Insert(0, Uri.UriSchemeHttps);
						Uri.TryCreate(urlSb.ToString(), UriKind.Absolute, out uriResult);
					}
				}
				else
				{
					var urlSb = new System.Text.StringBuilder(url);
					urlSb.Insert(0, "://");
					urlSb.Insert(0, Uri.UriSchemeHttps);
					Uri.TryCreate(urlSb.ToString(), UriKind.Absolute, out uriResult);
				}
			}
		}
		if ((uriResult == null) || string.IsNullOrEmpty(uriResult.AbsolutePath))
		{
			implDelegate.videoLink.errorDetected = true;
			if (displayErrorMessage)
			{
				ShowMessage("Error", "Invalid " + implDelegate.videoLink.labelText.text + " format.");
			}
			return null;
		}
		// The query is parsed once and reused for the v, t and autoplay lookups.
		var uriQueryParams = !string.IsNullOrEmpty(uriResult.Query) ? HttpUtility.ParseQueryString(uriResult.Query) : null;
		UriBuilder embededPageUri = null;
		if (string.Compare(uriResult.Host, "youtu.be", true) == 0)
		{
			embededPageUri = new UriBuilder(uriResult.Scheme, "www.youtube.com", -1, "embed" + uriResult.AbsolutePath);
		}
		else if ((string.Compare(uriResult.Host, "www.youtube.com", true) == 0) || (string.Compare(uriResult.Host, "youtube.com", true) == 0))
		{
			// A watch link needs a non-empty v parameter, which becomes the embed id.
			if (string.Compare(uriResult.AbsolutePath, "/watch", true) == 0)
			{
				if (uriQueryParams == null)
				{
					implDelegate.videoLink.errorDetected = true;
					if (displayErrorMessage)
					{
						ShowMessage("Error", "Invalid " + implDelegate.videoLink.labelText.text + " format.");
					}
					return null;
				}
				var v = uriQueryParams.Get("v");
				if (string.IsNullOrEmpty(v))
				{
					implDelegate.videoLink.errorDetected = true;
					if (displayErrorMessage)
					{
						ShowMessage("Error", "Invalid " + implDelegate.videoLink.labelText.text + " format.");
					}
					return null;
				}
				embededPageUri = new UriBuilder(uriResult.Scheme, "www.youtube.com", -1, "embed/" + v);
			}
			else if ((uriResult.Segments.Length == 3) && (string.Compare(uriResult.Segments[1], "shorts/", true) == 0))
			{
				embededPageUri = new UriBuilder(uriResult.Scheme, "www.youtube.com", -1, "embed/" + uriResult.Segments[2]);
			}
		}
		else
		{
			implDelegate.videoLink.errorDetected = true;
			if (displayErrorMessage)
			{
				ShowMessage("Error", "Please copy and paste the address (url) of a YouTube video.");
			}
			return null;
		}
		// t is copied as start. UriBuilder.Query returns a leading "?", which Substring(1) drops
		// before another parameter is appended.
		if ((uriQueryParams != null) && (embededPageUri != null))
		{
			var timeStamp = uriQueryParams.Get("t");
			if (!string.IsNullOrEmpty(timeStamp))
			{
				var startString = "start=" + timeStamp;
				if (string.IsNullOrEmpty(embededPageUri.Query))
				{
					embededPageUri.Query = startString;
				}
				else
				{
					embededPageUri.Query = embededPageUri.Query.Substring(1) + "&" + startString;
				}
			}
		}
		// autoplay=1 is added only when the link had a query without autoplay. In that case an
		// unrecognized path on a YouTube host is rebuilt from the original URI. A link with no
		// query gets no autoplay.
		if ((uriQueryParams != null) && string.IsNullOrEmpty(uriQueryParams.Get("autoplay")))
		{
			if (embededPageUri == null)
			{
				embededPageUri = new UriBuilder(uriResult);
			}
			var autoplayString = "autoplay=1";
			if (string.IsNullOrEmpty(embededPageUri.Query))
			{
				embededPageUri.Query = autoplayString;
			}
			else
			{
				embededPageUri.Query = embededPageUri.Query.Substring(1) + "&" + autoplayString;
			}
		}
		if (embededPageUri != null)
		{
			uriResult = embededPageUri.Uri;
		}
		// Gives the rebuilt embed URL when one was made, otherwise the parsed link as typed.
		return uriResult.AbsoluteUri;
	}
}
