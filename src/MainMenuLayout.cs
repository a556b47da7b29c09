/*
 * Runs the main menu screen as a Unity component: each frame it tracks screen size, the client's
 * online state, device status alerts and run-mode changes, and it lays out the navigation bar,
 * background and page area around the pages that MainMenuNav shows. It also drives printing of the
 * current page as a state machine held in one PrintingWorkItem value. Print opens an options
 * dialog, and each chosen option feeds part ids into StartPageCapture. From there, coroutines,
 * OnGUI and layout callbacks move the work item through its stages until pages are rendered into
 * textures and passed to ScreenCapture. While a page is prepared off screen at print size, a
 * nested ScreenshotRenderer draws a frozen copy of the screen on top, with a progress message that
 * Esc can cancel. Awake must run before Start, because Start uses the WindowLayout and
 * ScreenshotRenderer that Awake creates.
 */
using TeldeTix;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.Collections;
using TeldeTix.Project;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Singleton component; Awake registers the first instance in the static instance field and removes
/// any later duplicate component.
/// </summary>
public class MainMenuLayout : MonoBehaviour
{
	/// <summary>
	/// Set in Awake to the first instance; a later duplicate only destroys itself and leaves this
	/// reference unchanged.
	/// </summary>
	public static MainMenuLayout instance = null;

	/// <summary>
	/// Fraction of the standard layout width given to the left navigation bar, e.g. 0.27 × 1920 =
	/// 518.4 pixels.
	/// </summary>
	private float leftBarPercentX = 0.27f;
	/// <summary>
	/// Fraction of the standard height used for the bottom bar when an external navigation bar
	/// exists; Start raises it to 0.081 for the ZALRIRA version.
	/// </summary>
	private float bottomBarPercentY = 0.042f;

	private Rect leftBarRect = new Rect(0, 0, 0, 0);
	private Rect bottomBarRect = new Rect(0, 0, 0, 0);

	private Rect mainBackgroundRect = new Rect(0, 0, 0, 0);
	private Rect mainRect = new Rect(0, 0, 0, 0);

	/// <summary>
	/// Last seen screen size; Update compares it with Screen each frame and asks for a new layout
	/// when either dimension changes.
	/// </summary>
	private int screenWidth = Screen.width;
	private int screenHeight = Screen.height;

	public GUIStyle Style;

	private DialogWindow statusAlertWnd = new DialogWindow();
	private readonly EmWaveAdapterExtraSignalQualityCheckDialogWindow emWaveAdapterExtraSignalQualityCheckDialogWindow = new EmWaveAdapterExtraSignalQualityCheckDialogWindow();

	/// <summary>
	/// Layout is deferred: setters only raise this flag, and the next OnGUI runs LayoutGUI once and
	/// clears it.
	/// </summary>
	private bool guiNeedsLayout = false;

	/// <summary>
	/// Run mode seen last, so that Update reacts only when the client's run mode changes, not on
	/// every frame.
	/// </summary>
	private SVClient.RunMode lastRunMode;

	/// <summary>
	/// A struct held by value: every stage field is written in place on this field, and
	/// CompletePrintingWorkItem resets it by assigning a fresh default value.
	/// </summary>
	private PrintingWorkItem printingWorkItem;
	private PrintingOptionsDialog printingOptionsDialog;
	/// <summary>
	/// Two graph-selection dialogs: the Old one is capped at 4 selections in Start and prints the
	/// chosen graphs on one page, while the New one has no cap and spreads the graphs over as many
	/// pages as needed.
	/// </summary>
	private SelectGraphsForPrintingDialog selectGraphsForPrintingDialogOld, selectGraphsForPrintingDialogNew;
	private PagePrintingPreviewDialog pagePrintingPreviewDialog;
	/// <summary>
	/// Chooses, for paged print options, between showing each captured page in the preview dialog
	/// and continuing through the pages automatically.
	/// </summary>
	private bool canShowPagePreviewDialog = false;

	/// <summary>
	/// Pixel size of a printed page; LayoutGUI swaps width and height according to the page's
	/// preferred orientation.
	/// </summary>
	private const int PagePrintingWidthPixels = 1920, PagePrintingHeightPixels = 2598;
	private const int DPI = 247;

	/// <summary>
	/// Valid only after Start has created the four dialogs.
	/// </summary>
	public bool IsPrintOptionsDialogShown
	{
		get
		{
			return printingOptionsDialog.IsShown
				|| selectGraphsForPrintingDialogOld.IsShown
				|| selectGraphsForPrintingDialogNew.IsShown
				|| pagePrintingPreviewDialog.IsShown;
		}
	}

	/// <summary>
	/// Reports 247 while a page is being laid out or rendered for printing, so callers can size
	/// content for the page, and null at all other times.
	/// </summary>
	public int? CurrentDPI
	{
		get
		{
			if (!IsPrinting)
			{
				return null;
			}
			return DPI;
		}
	}

	/// <summary>
	/// Wires the print dialogs before the first page can open, then performs the first layout and
	/// subscribes to navigation and client events.
	/// </summary>
	void Start()
	{
		if (SVClient.instance != null)
		{
			SVClient.instance.ResetSessionStatistics();
		}

		MovementErrorAlert.Enabled = false;

		printingOptionsDialog = new PrintingOptionsDialog();
		// The options dialog only chooses a job; closing it cancels any job in progress.
		printingOptionsDialog.OptionSelected = o => { OnPrintingOptionSelected(o); };
		printingOptionsDialog.Close = () => { CancelPrintingWorkItem(); };

		selectGraphsForPrintingDialogOld = new SelectGraphsForPrintingDialog(null);
		// Saves the selection to PlayerPrefs first, then fills partsToPrint with only the selected
		// ids; an empty selection cancels instead of starting a capture.
		selectGraphsForPrintingDialogOld.PrintClick = () => {
			SaveGraphOptionsSelection(selectGraphsForPrintingDialogOld);
			printingWorkItem.partsToPrint = new List<object>();
			selectGraphsForPrintingDialogOld.GetSelectedGraphOptions(printingWorkItem.partsToPrint);
			printingWorkItem.numTotalPartsToPrint = printingWorkItem.partsToPrint.Count;
			if (printingWorkItem.partsToPrint.Count > 0)
			{
				StartPageCapture();
			}
			else
			{
				CancelPrintingWorkItem();
			}
		};
		selectGraphsForPrintingDialogOld.Close = () => { CancelPrintingWorkItem(); };
		selectGraphsForPrintingDialogOld.MaxNumSelectedGraphOptions = 4;

		selectGraphsForPrintingDialogNew = new SelectGraphsForPrintingDialog(null);
		// Unlike the Old dialog, the New one also adds every obligatory part of the page, via
		// CollectGraphsForPrinting, so a nonempty page still prints when nothing optional is
		// selected.
		selectGraphsForPrintingDialogNew.PrintClick = () => {
			SaveGraphOptionsSelection(selectGraphsForPrintingDialogNew);
			CollectGraphsForPrinting(selectGraphsForPrintingDialogNew, out printingWorkItem.partsToPrint);
			printingWorkItem.numTotalPartsToPrint = printingWorkItem.partsToPrint.Count;
			if (printingWorkItem.partsToPrint.Count > 0)
			{
				StartPageCapture();
			}
			else
			{
				CancelPrintingWorkItem();
			}
		};
		selectGraphsForPrintingDialogNew.Close = () => { CancelPrintingWorkItem(); };
		selectGraphsForPrintingDialogNew.MaxNumSelectedGraphOptions = null;

		pagePrintingPreviewDialog = new PagePrintingPreviewDialog();
		// Used only when the preview dialog is shown: Print sends the captured textures, and Next
		// either finishes the job or captures the next page while parts remain.
		pagePrintingPreviewDialog.PrintClick = () =>
		{
			printingWorkItem.printingCoroutine = PrintCapturedPage();
			StartCoroutine(printingWorkItem.printingCoroutine);
		};
		pagePrintingPreviewDialog.NextClick = () =>
		{
			if (printingWorkItem.partsToPrint.Count == 0)
			{
				CompletePrintingWorkItem();
			}
			else
			{
				StartPageCapture();
			}
		};
		pagePrintingPreviewDialog.Close = () => { CancelPrintingWorkItem(); };

		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			// Let the session recorder know how long to wait before recording session statistics.
			SVClient.instance.SendIgnoreFirstXSecondsOfSession(SVClient.instance.IgnoreFirstXSecondsOfSession);
		}

		// The ZALRIRA version gets a taller bottom bar, about double the default fraction.
		if (TeldeTix.Project.Config.CurrentVersion.Value == TeldeTix.Project.Version.ZALRIRA)
		{
			bottomBarPercentY = 0.081f;
		}
		SessionReview.Clear();

		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			lastRunMode = SVClient.instance.GetRunMode();
		}

		{
			GUIUtilities.Instance.Reset();
			windowLayout.OnWindowResize();
			WindowLayout.Instance.OnWindowResize();
			FontScale();
			LayoutAll();
		}

		ActiveUser.instance.SetDirectedFromMMenu(false);
		ActiveUser.instance.SetDirectedByServer(false);

		MainMenuNav.instance.Init();
		{
			MainMenuNav.instance.Enabled = true;
			// Every page change cancels any print job and reloads the saved graph selections;
			// OnDestroy removes the same handler.
			MainMenuNav.instance.PageOpen += new Action<MainMenuNav.MMPage>(OnPageOpen);
			if (SVClient.instance != null)
			{
				SVClient.instance.FeedbackClassChannelNumbersChanged += OnFeedbackClassChannelNumbersChanged;
			}
		}
		// A page may already have been opened before this handler was attached, so it is replayed
		// once here.
		if (MainMenuNav.instance.IsPageOpen)
		{
			OnPageOpen(MainMenuNav.instance.GetCurrentPage());
		}

		if (SVClient.instance != null)
		{
			// Seeds the cached online state so Update reacts only to later changes, then builds
			// the caption with or without the online notice.
			aliveOnline = SVClient.instance.AliveOnline;
			SetLeftBarCaption(leftBarCaption);
		}
	}

	/// <summary>
	/// Any change in channel counts refreshes the open page; the change details themselves are not
	/// used.
	/// </summary>
	private void OnFeedbackClassChannelNumbersChanged(TeldeTix.Collections.IReadOnlyDictionary<string, FeedbackClassChannelNumbersChange> channelCountChanges)
	{
		MainMenuNav.instance.RefreshCurrentPage();
	}

	/// <summary>
	/// Stores the selected graphs by Description rather than by Id, under a key such as
	/// "Environments.Tag.SelectedGraphsForPrinting", or "Environments.SelectedGraphsForPrinting"
	/// when the page has no tag. LoadGraphOptionsSelection later maps the descriptions back to the
	/// current Ids. Nothing is written when nothing is selected, none of the selected ids match a
	/// shown part, or serialization fails.
	/// </summary>
	private static void SaveGraphOptionsSelection(SelectGraphsForPrintingDialog selectGraphsForPrintingDialog)
	{
		// Passing null only asks for the count of selected options.
		if (selectGraphsForPrintingDialog.GetSelectedGraphOptions(null) <= 0)
		{
			return;
		}

		var shownParts = new List<MMPageBase.Part>();
		MainMenuNav.instance.GetAllParts(shownParts);

		var selectedGraphsIDs = new HashSet<object>();
		selectGraphsForPrintingDialog.GetSelectedGraphOptions(selectedGraphsIDs);
		List<string> selectedGraphsDescriptions = null;
		for (int i = 0; i < shownParts.Count; ++i)
		{
			if (selectedGraphsIDs.Contains(shownParts[i].Id))
			{
				if (selectedGraphsDescriptions == null)
				{
					selectedGraphsDescriptions = new List<string>();
				}
				selectedGraphsDescriptions.Add(shownParts[i].Description);
			}
		}

		if (selectedGraphsDescriptions != null)
		{
			string json = null;

			// A serialization failure is logged and treated like an empty result, so the stored
			// preference stays unchanged.
			try
			{
				json = ActiveUser.Serialize(selectedGraphsDescriptions, ',');
			}
			catch (Exception exception)
			{
				Debug.LogException(exception);
			}

			if (!String.IsNullOrEmpty(json))
			{
				string prefKey = MainMenuNav.instance.GetCurrentPage().ToString();
				string pageTag = MainMenuNav.instance.CurrentPageTag;
				if (!String.IsNullOrEmpty(pageTag))
				{
					prefKey += ".";
					prefKey += pageTag;
				}
				prefKey += ".SelectedGraphsForPrinting";

				PlayerPrefs.SetString(prefKey, json);
				// Saved immediately so the selection survives even if the application ends before
				// PlayerPrefs would otherwise be written.
				PlayerPrefs.Save();
			}
		}
	}

	/// <summary>
	/// Hides the navigation bar, removes the screenshot overlay, gives the P key back to
	/// ScreenCapture and cancels any job, so that no coroutine or texture outlives this component.
	/// </summary>
	void OnDestroy()
	{
		MMComponentFactory.Instance.NavigationBar.Visible = false;

		if (screenshotRenderer != null)
		{
			Destroy(screenshotRenderer);
			screenshotRenderer = null;
		}

		ScreenCapture.KeyCode = KeyCode.P;
		// A new delegate built from the same method compares equal to the one added in Start, so
		// this removes that subscription.
		MainMenuNav.instance.PageOpen -= new Action<MainMenuNav.MMPage>(OnPageOpen);
		CancelPrintingWorkItem();

		if (SVClient.instance != null)
		{
			SVClient.instance.FeedbackClassChannelNumbersChanged -= OnFeedbackClassChannelNumbersChanged;
		}
		MainMenuNav.instance.Close();
	}

	/// <summary>
	/// Creates the WindowLayout and ScreenshotRenderer that Start and LayoutGUI rely on; a
	/// duplicate removes only this component, not its GameObject.
	/// </summary>
	void Awake()
	{
		if (instance != null)
		{
			Debug.Log("Destroying duplicate MainMenuLayout");
			Destroy(this);
		}
		else
		{
			instance = this;
			// The renderer lives on the same GameObject and reads printingWorkItem through its
			// Owner reference.
			screenshotRenderer = gameObject.AddComponent<ScreenshotRenderer>();
			screenshotRenderer.Owner = this;

			windowLayout = new WindowLayout();
		}
	}

	private bool aliveOnline = false;
	private WindowLayout windowLayout;
	void Update()
	{
		if (SVClient.instance != null)
		{
			// The caption is rebuilt only when the online state flips, using the raw caption kept
			// in leftBarCaption.
			var alive = SVClient.instance.AliveOnline;
			if (alive != aliveOnline)
			{
				aliveOnline = alive;
				SetLeftBarCaption(leftBarCaption);
			}
		}

		if (screenWidth != Screen.width || screenHeight != Screen.height)
		{
			screenWidth = Screen.width;
			screenHeight = Screen.height;
			LayoutAll();
		}

		MainMenuNav.instance.PassUpdate();

		// A status value of -1 from GetStatusAsPausing, together with the page allowing sensor
		// errors, is what calls for a device status alert.
		bool needsStatus = (StatusAlert.GetStatusAsPausing(StatusAlert.StatusIgnoreFlags.None) == -1 ? true : false) && MainMenuNav.instance.SensorErrorShowingAllowed;
		if (needsStatus)
		{
			// If a modal is already showing, don't show the alerts or block the existing modal.
			// The alert will be picked up later when the modal is dismissed.  (Sick: 11548)
			needsStatus &= GUIUtilities.Instance.IsModal == false || (emWaveAdapterExtraSignalQualityCheckDialogWindow.IsShown && GUIUtilities.Instance.NumModalWindowsShown == 1);
		}
		// With an "HMD" device the extra signal-quality dialog is shown modally and the plain
		// alert is hidden; otherwise the reverse. In both cases the navigation is disabled until
		// the status clears.
		if (needsStatus)
		{
			if (SVClient.instance != null && SVClient.instance.DeviceExists("HMD"))
			{
				statusAlertWnd.ShowWindow(false);
				statusAlertWnd.IsStatusAlert = false;

				emWaveAdapterExtraSignalQualityCheckDialogWindow.Show(
					StatusAlert.GetDeviceString(StatusAlert.StatusIgnoreFlags.None),
					StatusAlert.GetStatusString(StatusAlert.StatusIgnoreFlags.None),
					modalityClass: GUIUtilities.DialogWindowModalityClass.Normal,
					isModal: true);
				// Its layout is refreshed every frame while shown, because mainRect can change
				// whenever LayoutGUI runs.
				emWaveAdapterExtraSignalQualityCheckDialogWindow.LayoutInRect(mainRect);
			}
			else
			{
				emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();

				statusAlertWnd.Init(mainRect,
					StatusAlert.GetDeviceString(StatusAlert.StatusIgnoreFlags.None),
					StatusAlert.GetStatusString(StatusAlert.StatusIgnoreFlags.None),
					true,
					DialogWindow.Type.NoButtons);
				statusAlertWnd.Build();
				statusAlertWnd.ShowWindow(true);
				statusAlertWnd.IsStatusAlert = true;
			}

			MainMenuNav.instance.Enabled = false;
		}
		else
		{
			statusAlertWnd.ShowWindow(false);
			statusAlertWnd.IsStatusAlert = false;

			emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();

			MainMenuNav.instance.Enabled = true;
		}

		// Only the Ease version follows server run-mode changes, opening the matching page and
		// marking it as directed from the main menu. Any other mode change is only recorded.
		if (TeldeTix.Project.Config.CurrentVersion.Value == TeldeTix.Project.Version.Ease)
		{
			if (SVClient.instance != null)
			{
				SVClient.RunMode currentRunMode = SVClient.instance.GetRunMode();
				if (currentRunMode != lastRunMode)
				{
					switch (currentRunMode)
					{
						case SVClient.RunMode.EnvironmentsChooser:
							ActiveUser.instance.SetDirectedFromMMenu(true);
							MainMenuNav.instance.Open(MainMenuNav.MMPage.Environments);
							break;
						case SVClient.RunMode.MiniGamesChooser:
							ActiveUser.instance.SetDirectedFromMMenu(true);
							MainMenuNav.instance.Open(MainMenuNav.MMPage.MiniGames);
							break;
					}

					lastRunMode = currentRunMode;
				}
			}
		}

		// Print returns early unless printing is supported, no job is active and a page with parts
		// is open and ready.
		if (Input.GetKeyDown(KeyCode.P))
		{
			Print();
		}
	}

	/// <summary>
	/// True only in Layout, BuildingPageContent and RenderingToTexture, the stages where the page
	/// is sized for print. TakingScreenshot, RestoringPage and Finish count as not printing, so
	/// normal layout requests are honoured in those stages.
	/// </summary>
	public bool IsPrinting
	{
		get
		{
			return printingWorkItem.pagePreparationStage == PrintingWorkItem.PagePreparationStage.Layout
				|| printingWorkItem.pagePreparationStage == PrintingWorkItem.PagePreparationStage.RenderingToTexture
				|| printingWorkItem.pagePreparationStage == PrintingWorkItem.PagePreparationStage.BuildingPageContent;
		}
	}

	/// <summary>
	/// Splits the open page's parts by Description: a part with a non-empty description is optional
	/// and can be picked in a dialog, while one without is obligatory. Either collection may be
	/// null, in which case that group is only counted.
	/// </summary>
	private static void GetCurrentPageAllParts(
		ICollection<MMPageBase.Part> obligatoryParts, out int numObligatoryParts,
		ICollection<MMPageBase.Part> optionalParts, out int numOptionalParts)
	{
		numObligatoryParts = 0;
		numOptionalParts = 0;

		var currentPageParts = new List<MMPageBase.Part>();
		MainMenuNav.instance.GetAllParts(currentPageParts);
		for (int i = 0; i < currentPageParts.Count; ++i)
		{
			var p = currentPageParts[i];
			if (!string.IsNullOrEmpty(p.Description))
			{
				++numOptionalParts;

				if (optionalParts != null)
				{
					optionalParts.Add(p);
				}
			}
			else
			{
				++numObligatoryParts;

				if (obligatoryParts != null)
				{
					obligatoryParts.Add(p);
				}
			}
		}
	}

	private static void GetCurrentPageAllParts(out int numObligatoryParts, out int numOptionalParts)
	{
		GetCurrentPageAllParts(null, out numObligatoryParts, null, out numOptionalParts);
	}

	/// <summary>
	/// Fills a new collection with the dialog's selected ids, then appends the id of every
	/// obligatory part, so obligatory parts are always printed.
	/// </summary>
	private static void CollectGraphsForPrinting<T>(SelectGraphsForPrintingDialog selectGraphsForPrintingDialog, out T collectedGraphs) where T : ICollection<object>, new()
	{
		collectedGraphs = new T();
		int numObligatoryParts, numOptionalParts;
		var currentPageParts = new List<MMPageBase.Part>();
		GetCurrentPageAllParts(currentPageParts, out numObligatoryParts, null, out numOptionalParts);
		selectGraphsForPrintingDialog.GetSelectedGraphOptions(collectedGraphs);
		for (int i = 0; i < currentPageParts.Count; ++i)
		{
			var p = currentPageParts[i];
			collectedGraphs.Add(p.Id);
		}
	}

	/// <summary>
	/// The job is only started here: the dialog's callback decides what follows, and the
	/// SelectGraphsNew option is offered only when the page has at least one optional part.
	/// </summary>
	public void Print()
	{
		if (!ScreenCapture.IsPrintingSupported
			|| printingWorkItem.id != PrintingOptionsDialog.Option.None
			|| !MainMenuNav.instance.Ready
			|| !MainMenuNav.instance.IsPageOpen)
		{
			return;
		}

		int numObligatoryParts, numOptionalParts;
		GetCurrentPageAllParts(out numObligatoryParts, out numOptionalParts);
		if (numObligatoryParts + numOptionalParts == 0)
		{
			return;
		}

		// Reloads the saved graph selections so both dialogs match the page as it is now.
		OnPageReady();
		printingOptionsDialog.SetOptionShown(PrintingOptionsDialog.Option.SelectGraphsNew, numOptionalParts > 0);
		printingOptionsDialog.Show();
	}

	/// <summary>
	/// Lays out the menu either at screen size or, in the Layout stage, at print page size, then
	/// hands the page area to MainMenuNav. In the Layout and RestoringPage stages it reports the
	/// end of layout to OnPageLayoutFinish, right away or after MainMenuNav's next layout.
	/// </summary>
	void LayoutGUI()
	{
		int fullScreenWidth = Screen.width;
		int fullScreenHeight = Screen.height;

		if (printingWorkItem.pagePreparationStage == PrintingWorkItem.PagePreparationStage.Layout)
		{
			// Landscape gives a 1920 × 2598 layout area; any other orientation gives 2598 × 1920.
			if (MainMenuNav.instance.CurrentPagePreferredOrientation == MMPageBase.Orientation.Landscape)
			{
				fullScreenWidth = PagePrintingWidthPixels;
				fullScreenHeight = PagePrintingHeightPixels;
			}
			else
			{
				fullScreenWidth = PagePrintingHeightPixels;
				fullScreenHeight = PagePrintingWidthPixels;
			}
			// A texture from an earlier page is released before a new one is made at the current
			// page size.
			if (printingWorkItem.renderTexture != null)
			{
				printingWorkItem.renderTexture.Release();
			}
			printingWorkItem.renderTexture = new RenderTexture(fullScreenWidth, fullScreenHeight, 0, RenderTextureFormat.ARGB32);
		}

		windowLayout.OnWindowResize(fullScreenWidth, fullScreenHeight);
		WindowLayout.Instance.OnWindowResize(fullScreenWidth, fullScreenHeight);

		int extraWidth = windowLayout.GetExtraWidth();
		int extraHeight = windowLayout.GetExtraHeight();

		int standardWidth = windowLayout.GetStandardWidth();
		int standardHeight = windowLayout.GetStandardHeight();

		// The left bar spans the full height including extra height, but its width follows only
		// the standard width, e.g. 0.27 × 1920 = 518.4.
		leftBarRect = new Rect(0, 0, (leftBarPercentX *(float)standardWidth), standardHeight + extraHeight);
		// Without an external navigation bar the bottom bar has zero height, so the page area
		// reaches the bottom edge.
		var bottomBarHeight = MMComponentFactory.Instance.ExternalNavigationBar != null ? (bottomBarPercentY * standardHeight) : 0.0f;
		bottomBarRect = new Rect(leftBarRect.width, fullScreenHeight - bottomBarHeight, (float)fullScreenWidth - leftBarRect.width, bottomBarHeight);

		mainBackgroundRect = new Rect(leftBarRect.width, 0, fullScreenWidth - leftBarRect.width, fullScreenHeight);

		// A more-info review page covers the whole surface, including the left bar area.
		if (MainMenuNav.instance.moreInfoReviewPage)
		{
			mainBackgroundRect = new Rect(0, 0, fullScreenWidth, fullScreenHeight);
		}

		// The page content keeps the standard size minus the bars and is centred in the background
		// area above the bottom bar, so any extra width or height becomes margin.
		float rectWidth = standardWidth - leftBarRect.width;
		float rectHeight = standardHeight - bottomBarRect.height;
		mainRect = new Rect(0, 0, rectWidth, rectHeight);

		// Window rect for the pages: the background column, reduced by the bottom bar unless a
		// review page covers everything.
		Rect wndRect = new Rect(mainBackgroundRect.x, mainBackgroundRect.y, mainBackgroundRect.width, fullScreenHeight);

		if (!MainMenuNav.instance.moreInfoReviewPage)
		{
			wndRect.height -= bottomBarRect.height;
		}

		mainRect = Calc.AlignRectInRect(mainRect, new Rect(mainBackgroundRect.x, mainBackgroundRect.y, mainBackgroundRect.width, mainBackgroundRect.height - bottomBarHeight),
			Calc.Align.CenterCenter, new Vector2(0, 0), true);

		var navBarSize = MMComponentFactory.Instance.NavigationBar.GetSizeThatFits(new Vector2(leftBarRect.width, fullScreenHeight));
		MMComponentFactory.Instance.NavigationBar.Frame = new Rect(0, 0, navBarSize.x, navBarSize.y);

		if (MMComponentFactory.Instance.ExternalNavigationBar != null)
		{
			var externalNavBarSize = MMComponentFactory.Instance.ExternalNavigationBar.GetSizeThatFits(new Vector2(mainBackgroundRect.width, bottomBarRect.height));
			MMComponentFactory.Instance.ExternalNavigationBar.Frame = new Rect(mainBackgroundRect.x, bottomBarRect.y, externalNavBarSize.x, externalNavBarSize.y);

		}

		MMComponentFactory.Instance.PageBackground.Frame = mainBackgroundRect;
		MMComponentFactory.Instance.Background.Frame = new Rect(0, 0, fullScreenWidth, fullScreenHeight);

		MainMenuNav.instance.LayoutAll(mainRect, wndRect);

		emWaveAdapterExtraSignalQualityCheckDialogWindow.LayoutInRect(mainRect);

		// In Layout this starts BuildingPageContent, and in RestoringPage it moves to Finish; if
		// MainMenuNav still has to lay out, the step waits for its one-shot Layout event.
		if (printingWorkItem.pagePreparationStage == PrintingWorkItem.PagePreparationStage.Layout
			|| printingWorkItem.pagePreparationStage == PrintingWorkItem.PagePreparationStage.RestoringPage)
		{
			if (MainMenuNav.instance.NeedsLayout)
			{
				MainMenuNav.instance.OneShotEvents.Layout += OnPageLayoutFinish;
			}
			else
			{
				OnPageLayoutFinish();
			}
		}
	}

	public void SetLeftBarLabel(string txt)
	{
		MMComponentFactory.Instance.NavigationBar.Text = txt;
	}

	private string leftBarCaption = "";
	/// <summary>
	/// Keeps the raw text for later rebuilds; while the client is AliveOnline it appends a notice.
	/// "Ready" gains a period and two line breaks before the notice, "Done." gains only the line
	/// breaks, and an empty caption becomes the notice alone.
	/// </summary>
	public void SetLeftBarCaption(string txt)
	{
		txt = txt ?? "";
		leftBarCaption = txt;

		if (SVClient.instance != null && SVClient.instance.AliveOnline)
		{
			if (txt.Length > 0)
			{
				if (txt[txt.Length - 1] != '.')
				{
					txt += ".";
				}
				txt += "\n\n";
			}
			txt += "Alive Online active. Session data will be stored online for your provider.";
		}

		MMComponentFactory.Instance.NavigationBar.Caption = txt;
	}

	/// <summary>
	/// Has an effect only when the navigation bar is an MMVerticalNavBar; with any other bar type
	/// the call is ignored.
	/// </summary>
	public void EnableDropdownList(bool enable)
	{
		if (MMComponentFactory.Instance.NavigationBar is MMVerticalNavBar)
		{
			(MMComponentFactory.Instance.NavigationBar as MMVerticalNavBar).EnableDropdownList(enable);
		}
	}

	public bool VersionNumberShown
	{
		set
		{
			if (MMComponentFactory.Instance.NavigationBar is MMVerticalNavBar)
			{
				var navBar = MMComponentFactory.Instance.NavigationBar as MMVerticalNavBar;
				navBar.VersionNumberShown = value;
			}
		}
	}

	/// <summary>
	/// Reads false and ignores writes when the navigation bar is not an MMVerticalNavBar.
	/// </summary>
	public bool LargeFontsOptionEnabled
	{
		get
		{
			return (MMComponentFactory.Instance.NavigationBar is MMVerticalNavBar) ? (MMComponentFactory.Instance.NavigationBar as MMVerticalNavBar).LargeFontsOptionEnabled : false;
		}

		set
		{
			if (MMComponentFactory.Instance.NavigationBar is MMVerticalNavBar)
			{
				var navBar = MMComponentFactory.Instance.NavigationBar as MMVerticalNavBar;
				navBar.LargeFontsOptionEnabled = value;
			}
		}
	}

	/// <summary>
	/// Share of parts already taken off partsToPrint, e.g. 10 total with 4 left gives 0.6, which
	/// ScreenshotRenderer shows as 60%; it is 0 before any parts are set.
	/// </summary>
	private float PrintJobPrepareProgress
	{
		get
		{
			return (printingWorkItem.partsToPrint != null && printingWorkItem.numTotalPartsToPrint > 0) ?
				((printingWorkItem.numTotalPartsToPrint - printingWorkItem.partsToPrint.Count) / (float)(printingWorkItem.numTotalPartsToPrint)) :
				0.0f;
		}
	}

	/// <summary>
	/// Runs the deferred layout, draws the menu and, during printing, renders the page into the
	/// work item's texture and moves the stage machine on. Depth 102 sits below
	/// ScreenshotRenderer's 101, so the frozen screenshot covers the print-sized page while it is
	/// drawn.
	/// </summary>
	void OnGUI()
	{
		GUI.depth = 102;

		if (guiNeedsLayout)
		{
			LayoutGUI();
			guiNeedsLayout = false;
		}

		var oldRenderTexture = RenderTexture.active;

		// On Repaint the page render texture becomes the active target, so the GUI drawn below
		// goes into it rather than to the screen.
		if (printingWorkItem.pagePreparationStage == PrintingWorkItem.PagePreparationStage.RenderingToTexture)
		{
			if (Event.current.type == EventType.Repaint)
			{
				if (printingWorkItem.renderTexture != null)
				{
					printingWorkItem.renderTexture.Create();
					RenderTexture.active = printingWorkItem.renderTexture;
				}
			}

			if (printingWorkItem.renderTexture != null)
			{
				GUI.BeginGroup(new Rect { width = printingWorkItem.renderTexture.width, height = printingWorkItem.renderTexture.height });
				GUI.EndGroup();
			}
		}

		// While any modal window is open, all controls drawn here are disabled.
		GUI.enabled = !GUIUtilities.Instance.IsModal;

		statusAlertWnd.GUIWindow();
		MMComponentFactory.Instance.Background.OnGUI();
		MMComponentFactory.Instance.PageBackground.OnGUI();
		MMComponentFactory.Instance.NavigationBar.Visible = !MainMenuNav.instance.moreInfoReviewPage;

		if (!MainMenuNav.instance.moreInfoReviewPage)
		{
			MMComponentFactory.Instance.NavigationBar.Enabled = GUI.enabled;
			{
				// The navigation bar stays disabled until MainMenuNav is ready, and the outer
				// enabled state is restored for the controls that follow.
				var prevGuiEnabled = GUI.enabled;
				GUI.enabled = MainMenuNav.instance.Ready;
				MMComponentFactory.Instance.NavigationBar.OnGUI();
				GUI.enabled = prevGuiEnabled;

				if (GUI.enabled)
				{
					var externalNavBar = MMComponentFactory.Instance.ExternalNavigationBar;
					if (externalNavBar != null)
					{
						// The page's input lock applies only while the external bar draws; its own
						// setting is put back afterwards.
						var prevAcceptsUserInput = externalNavBar.AcceptsUserInput;
						var page = MMComponentFactory.Instance.PageObject;
						if (page != null)
						{
							externalNavBar.AcceptsUserInput = !page.UserInputLocked;
						}

						externalNavBar.OnGUI();

						if (page != null)
						{
							externalNavBar.AcceptsUserInput = prevAcceptsUserInput;
						}
					}
				}
			}
		}

		var prevPagePreparationStage = printingWorkItem.pagePreparationStage;
		MainMenuNav.instance.PassOnGUI(); // This can change pagePreparationStage to PagePreparationStage.Layout if it is in PagePreparationStage.RenderingToTexture, so we need to cache the pre-OnGUI stage for later comparison.
		// The texture is captured only when the whole pass, start and end, stayed in
		// RenderingToTexture and the event is Repaint, so a partly drawn page is never read.
		if (prevPagePreparationStage == PrintingWorkItem.PagePreparationStage.RenderingToTexture
			&& printingWorkItem.pagePreparationStage == PrintingWorkItem.PagePreparationStage.RenderingToTexture)
		{
			if (Event.current.type == EventType.Repaint)
			{
				if (printingWorkItem.renderTexture != null)
				{
					Texture2D pageTexture = null;
					// Pages are numbered from 1, and a texture already in the page's slot is
					// reused at the new size.
					if (printingWorkItem.texturesToPrint != null && printingWorkItem.currentPageNumber <= printingWorkItem.texturesToPrint.Count && printingWorkItem.texturesToPrint[printingWorkItem.currentPageNumber - 1] != null)
					{
						pageTexture = printingWorkItem.texturesToPrint[printingWorkItem.currentPageNumber - 1];
						pageTexture.Reinitialize(printingWorkItem.renderTexture.width, printingWorkItem.renderTexture.height);
					}
					else
					{
						pageTexture = new Texture2D(printingWorkItem.renderTexture.width, printingWorkItem.renderTexture.height, TextureFormat.RGB24, false);
						var numNewPages = 0;
						// Grows the list with nulls up to the current page, e.g. page 3 with one
						// texture stored adds two nulls, and slot 2 then receives the new texture.
						if (printingWorkItem.texturesToPrint == null)
						{
							printingWorkItem.texturesToPrint = new List<Texture2D>(printingWorkItem.currentPageNumber);
							numNewPages = printingWorkItem.currentPageNumber;
						}
						else if (printingWorkItem.currentPageNumber > printingWorkItem.texturesToPrint.Count)
						{
							if (printingWorkItem.texturesToPrint.Capacity < printingWorkItem.currentPageNumber)
							{
								printingWorkItem.texturesToPrint.Capacity = printingWorkItem.currentPageNumber;
							}
							numNewPages = printingWorkItem.currentPageNumber - printingWorkItem.texturesToPrint.Count;
						}
						for (int i = 0; i < numNewPages; ++i)
						{
							printingWorkItem.texturesToPrint.Add(null);
						}
						printingWorkItem.texturesToPrint[printingWorkItem.currentPageNumber - 1] = pageTexture;
					}
					// Reads from the active render texture, which this Repaint pass set to the
					// page texture before drawing.
					pageTexture.ReadPixels(
						new Rect(0, 0, printingWorkItem.renderTexture.width, printingWorkItem.renderTexture.height),
						0, 0);
					pageTexture.Apply();
				}
				// Restores the normal target, shows all parts again and asks for a screen-size
				// layout, which ends in Finish via OnPageLayoutFinish.
				RenderTexture.active = oldRenderTexture;
				printingWorkItem.pagePreparationStage = PrintingWorkItem.PagePreparationStage.RestoringPage;
				MainMenuNav.instance.ShowAllParts();
				guiNeedsLayout = true;
			}
		}
		else if (printingWorkItem.pagePreparationStage == PrintingWorkItem.PagePreparationStage.Finish && Event.current.type == EventType.Repaint)
		{
			printingWorkItem.pagePreparationStage = PrintingWorkItem.PagePreparationStage.None;
			if (printingWorkItem.screenshot != null)
			{
				Destroy(printingWorkItem.screenshot);
				printingWorkItem.screenshot = null;
			}
			if (printingWorkItem.id == PrintingOptionsDialog.Option.SelectPages
				|| printingWorkItem.id == PrintingOptionsDialog.Option.SelectGraphsNew
				|| printingWorkItem.id == PrintingOptionsDialog.Option.AllGraphsNew)
			{
				// Without the preview, pages are captured one after another and accumulate in
				// texturesToPrint until no parts remain, and then all of them are sent.
				if (!canShowPagePreviewDialog)
				{
					if (screenshotRenderer != null)
					{
						screenshotRenderer.PrintJobPrepareProgress = PrintJobPrepareProgress;
					}
					if (printingWorkItem.partsToPrint.Count == 0) // All graphs are shown on one page.
					{
						printingWorkItem.printingCoroutine = PrintCapturedPage();
						StartCoroutine(printingWorkItem.printingCoroutine);
					}
					else
					{
						StartPageCapture();
					}
				}
				else
				{
					pagePrintingPreviewDialog.PageImage = printingWorkItem.texturesToPrint[printingWorkItem.currentPageNumber - 1];
					pagePrintingPreviewDialog.Show();
				}
			}
			else
			{
				// The one-page options are sent right after their single capture.
				if (screenshotRenderer != null)
				{
					screenshotRenderer.PrintJobPrepareProgress = PrintJobPrepareProgress;
				}
				printingWorkItem.printingCoroutine = PrintCapturedPage();
				StartCoroutine(printingWorkItem.printingCoroutine);
			}
		}

		// The print dialogs draw last in this pass, above the menu and page.
		printingOptionsDialog.Render();
		selectGraphsForPrintingDialogOld.Render();
		selectGraphsForPrintingDialogNew.Render();
		pagePrintingPreviewDialog.Render();
	}

	void FontScale()
	{
	}

	private int GetFontSizeFloor(int fontSize)
	{
		int min = 14;
		int result;
		result = min;
		return result;
	}

	/// <summary>
	/// Ignored while the page is being laid out or rendered for print, so a request cannot resize
	/// the print-sized page to the screen mid-capture.
	/// </summary>
	public void SetNeedsLayout()
	{
		if (!IsPrinting)
		{
			guiNeedsLayout = true;
		}
	}

	public void LayoutAll()
	{
		if (!IsPrinting)
		{
			guiNeedsLayout = true;
		}
	}

	/// <summary>
	/// Resets the job in place, keeping the chosen id, and frees resources left by an earlier job
	/// before starting the chosen path. SelectPages, AllGraphsOnOnePage and AllGraphsNew queue
	/// every part id of the page and begin capturing at once, while the graph options wait for
	/// their dialog's Print click.
	/// </summary>
	private void OnPrintingOptionSelected(PrintingOptionsDialog.Option o)
	{
		printingWorkItem.id = o;
		printingWorkItem.pagePreparationStage = PrintingWorkItem.PagePreparationStage.None;
		printingWorkItem.partsToPrint = null;
		printingWorkItem.numTotalPartsToPrint = 0;
		printingWorkItem.currentPageNumber = 0;
		if (screenshotRenderer != null)
		{
			// Clears any earlier Esc cancel and resets the progress message.
			screenshotRenderer.CanHide = true;
			screenshotRenderer.ResetPrintJobPrepareProgress();
		}
		if (printingWorkItem.screenshot != null)
		{
			Destroy(printingWorkItem.screenshot);
			printingWorkItem.screenshot = null;
		}
		if (printingWorkItem.screenshotTakingCoroutine != null)
		{
			StopCoroutine(printingWorkItem.screenshotTakingCoroutine);
			printingWorkItem.screenshotTakingCoroutine = null;
		}
		if (printingWorkItem.renderTexture != null)
		{
			printingWorkItem.renderTexture.Release();
			printingWorkItem.renderTexture = null;
		}
		if (printingWorkItem.texturesToPrint != null)
		{
			for (int i = 0; i < printingWorkItem.texturesToPrint.Count; ++i)
			{
				if (printingWorkItem.texturesToPrint[i] != null)
				{
					Destroy(printingWorkItem.texturesToPrint[i]);
				}
			}
			printingWorkItem.texturesToPrint.Clear();
			printingWorkItem.texturesToPrint = null;
		}
		if (printingWorkItem.printingCoroutine != null)
		{
			StopCoroutine(printingWorkItem.printingCoroutine);
			printingWorkItem.printingCoroutine = null;
		}
		if (printingWorkItem.pageContentBuildingCoroutine != null)
		{
			StopCoroutine(printingWorkItem.pageContentBuildingCoroutine);
			printingWorkItem.pageContentBuildingCoroutine = null;
		}

		switch (o)
		{
		case PrintingOptionsDialog.Option.SelectGraphsOld:
			selectGraphsForPrintingDialogOld.Show();
			break;
		case PrintingOptionsDialog.Option.SelectGraphsNew:
			selectGraphsForPrintingDialogNew.Show();
			break;
		case PrintingOptionsDialog.Option.SelectPages:
		case PrintingOptionsDialog.Option.AllGraphsOnOnePage:
		case PrintingOptionsDialog.Option.AllGraphsNew:
			{
				var allParts = new List<MMPageBase.Part>();
				MainMenuNav.instance.GetAllParts(allParts);
				printingWorkItem.partsToPrint = new List<object>(allParts.Count);
				for (int i = 0; i < allParts.Count; ++i)
				{
					printingWorkItem.partsToPrint.Add(allParts[i].Id);
				}
				printingWorkItem.numTotalPartsToPrint = printingWorkItem.partsToPrint.Count;
				StartPageCapture();
			}
			break;
		case PrintingOptionsDialog.Option.CurrentlyShownView:
			ScreenCapture.Instance.SimulateKey(KeyCode.None);
			CompletePrintingWorkItem();
			break;
		default:
			break;
		}
	}

	/// <summary>
	/// Cancelling and completing perform the same cleanup.
	/// </summary>
	private void CancelPrintingWorkItem()
	{
		CompletePrintingWorkItem();
	}

	/// <summary>
	/// Frees textures, stops coroutines and replaces the work item with a default one; its id
	/// becomes None again, which lets Print accept a new job.
	/// </summary>
	private void CompletePrintingWorkItem()
	{
		if (printingWorkItem.screenshot != null)
		{
			Destroy(printingWorkItem.screenshot);
		}
		if (printingWorkItem.screenshotTakingCoroutine != null)
		{
			StopCoroutine(printingWorkItem.screenshotTakingCoroutine);
		}
		if (printingWorkItem.renderTexture != null)
		{
			printingWorkItem.renderTexture.Release();
		}
		if (printingWorkItem.texturesToPrint != null)
		{
			for (int i = 0; i < printingWorkItem.texturesToPrint.Count; ++i)
			{
				if (printingWorkItem.texturesToPrint[i] != null)
				{
					Destroy(printingWorkItem.texturesToPrint[i]);
				}
			}
			printingWorkItem.texturesToPrint.Clear();
		}
		if (screenshotRenderer != null)
		{
			screenshotRenderer.CanHide = true;
		}
		if (printingWorkItem.printingCoroutine != null)
		{
			StopCoroutine(printingWorkItem.printingCoroutine);
		}
		if (printingWorkItem.pageContentBuildingCoroutine != null)
		{
			StopCoroutine(printingWorkItem.pageContentBuildingCoroutine);
		}
		printingWorkItem = new PrintingWorkItem();
	}

	/// <summary>
	/// A page change ends any job and closes every print dialog. For a real page the graph
	/// selections are reloaded once MainMenuNav is ready, through a one-shot Ready event if it is
	/// not ready yet.
	/// </summary>
	private void OnPageOpen(MainMenuNav.MMPage page)
	{
		CancelPrintingWorkItem();
		printingOptionsDialog.Hide();
		selectGraphsForPrintingDialogOld.Hide();
		selectGraphsForPrintingDialogNew.Hide();
		pagePrintingPreviewDialog.Hide();
		if (page == MainMenuNav.MMPage.Unknown)
		{
			// With no page open, P goes back to ScreenCapture.
			ScreenCapture.KeyCode = KeyCode.P;
		}
		else if (!MainMenuNav.instance.Ready)
		{
			MainMenuNav.instance.OneShotEvents.Ready += OnPageReady;
		}
		else
		{
			OnPageReady();
		}
	}

	/// <summary>
	/// Rebuilds a dialog's options from the page's optional parts and selects those whose
	/// description is in the saved list. A missing or unparsable preference leaves nothing
	/// selected.
	/// </summary>
	private static void LoadGraphOptionsSelection(SelectGraphsForPrintingDialog selectGraphsForPrintingDialog)
	{
		selectGraphsForPrintingDialog.Reset();

		int numObligatoryParts, numOptionalParts;
		var currentPageParts = new List<MMPageBase.Part>();
		GetCurrentPageAllParts(null, out numObligatoryParts, currentPageParts, out numOptionalParts);

		IList<string> selectedGraphsFromPrefs = null;
		string prefKey = MainMenuNav.instance.GetCurrentPage().ToString();
		string pageTag = MainMenuNav.instance.CurrentPageTag;
		if (!String.IsNullOrEmpty(pageTag))
		{
			prefKey += ".";
			prefKey += pageTag;
		}
		prefKey += ".SelectedGraphsForPrinting";

		var json = PlayerPrefs.GetString(prefKey);
		if (!String.IsNullOrEmpty(json))
		{
			try
			{
				selectedGraphsFromPrefs = ActiveUser.Parse(json, ',');
			}
			catch (Exception exception)
			{
				Debug.LogException(exception);
			}
		}

		HashSet<object> selectedOptions = null;
		for (int i = 0; i < currentPageParts.Count; ++i)
		{
			selectGraphsForPrintingDialog.AddGraphOption(currentPageParts[i].Id, currentPageParts[i].Description);
			if (selectedGraphsFromPrefs != null)
			{
				if (selectedGraphsFromPrefs.Contains(currentPageParts[i].Description))
				{
					if (selectedOptions == null)
					{
						selectedOptions = new HashSet<object>();
					}
					selectedOptions.Add(currentPageParts[i].Id);
				}
			}
		}

		if (selectedOptions != null)
		{
			selectGraphsForPrintingDialog.SetSelectedGraphOptions(selectedOptions);
		}
	}

	private void OnPageReady()
	{
		// When the page has parts, ScreenCapture's key is set to None; otherwise it is set to P.
		// Update calls Print on P either way.
		ScreenCapture.KeyCode = MainMenuNav.instance.GetAllParts(null) > 0 ? KeyCode.None : KeyCode.P;
		LoadGraphOptionsSelection(selectGraphsForPrintingDialogOld);
		LoadGraphOptionsSelection(selectGraphsForPrintingDialogNew);
	}

	/// <summary>
	/// Begins capturing one page: an Esc cancel ends the job, otherwise the page counter goes up (1
	/// for the first page) and the screen is frozen before the layout changes.
	/// </summary>
	private void StartPageCapture()
	{
		if (screenshotRenderer != null && screenshotRenderer.PrintJobNeedsCancelling)
		{
			CancelPrintingWorkItem();
			return;
		}

		if (printingWorkItem.id == PrintingOptionsDialog.Option.SelectPages
			|| printingWorkItem.id == PrintingOptionsDialog.Option.SelectGraphsNew
			|| printingWorkItem.id == PrintingOptionsDialog.Option.AllGraphsNew)
		{
			if (!canShowPagePreviewDialog)
			{
				if (screenshotRenderer != null)
				{
					screenshotRenderer.PrintJobPrepareProgress = PrintJobPrepareProgress;
				}
			}
		}
		else if (screenshotRenderer != null)
		{
			screenshotRenderer.PrintJobPrepareProgress = PrintJobPrepareProgress;
		}

		++printingWorkItem.currentPageNumber;
		printingWorkItem.pagePreparationStage = PrintingWorkItem.PagePreparationStage.TakingScreenshot;
		printingWorkItem.screenshotTakingCoroutine = TakeScreenshot();
		StartCoroutine(printingWorkItem.screenshotTakingCoroutine);
	}

	/// <summary>
	/// WaitForEndOfFrame is needed so ReadPixels reads a finished frame from the screen. The copy
	/// becomes the overlay that ScreenshotRenderer draws over the print-sized layout.
	/// </summary>
	private IEnumerator<WaitForEndOfFrame> TakeScreenshot()
	{
		yield return new WaitForEndOfFrame();
		if (printingWorkItem.screenshot != null)
		{
			printingWorkItem.screenshot.Reinitialize(Screen.width, Screen.height);
		}
		else
		{
			printingWorkItem.screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
		}
		printingWorkItem.screenshot.ReadPixels(
			new Rect(0, 0, Screen.width, Screen.height),
			0, 0);
		printingWorkItem.screenshot.Apply();
		// One more frame passes before the shown parts change, so the overlay is drawn from the
		// fresh texture before the page is re-laid out.
		yield return new WaitForEndOfFrame();
		// Cleared here so a later cleanup does not try to stop a coroutine that has finished.
		printingWorkItem.screenshotTakingCoroutine = null;

		printingWorkItem.pagePreparationStage = PrintingWorkItem.PagePreparationStage.Layout;

		if (printingWorkItem.id == PrintingOptionsDialog.Option.SelectGraphsOld)
		{
			MainMenuNav.instance.SetShownParts(printingWorkItem.partsToPrint);
		}
		else if (printingWorkItem.id == PrintingOptionsDialog.Option.SelectPages)
		{
			// SelectPages prints up to 3 parts per page and removes them from the queue, e.g. 7
			// parts give pages of 3, 3 and 1.
			var partsOnOnePage = new List<object>();
			for (int i = 0; i < printingWorkItem.partsToPrint.Count; ++i)
			{
				partsOnOnePage.Add(printingWorkItem.partsToPrint[i]);
				if (partsOnOnePage.Count == 3)
				{
					break;
				}
			}
			printingWorkItem.partsToPrint.RemoveRange(0, partsOnOnePage.Count);
			MainMenuNav.instance.SetShownParts(partsOnOnePage);
		}
		else if (printingWorkItem.id == PrintingOptionsDialog.Option.SelectGraphsNew
			|| printingWorkItem.id == PrintingOptionsDialog.Option.AllGraphsNew)
		{
			// All remaining parts are shown; BuildPageContent then keeps those that fit and leaves
			// the rest for later pages.
			MainMenuNav.instance.SetShownParts(printingWorkItem.partsToPrint);
		}
		else
		{
			MainMenuNav.instance.ShowAllParts();
		}

		guiNeedsLayout = true;
	}

	/// <summary>
	/// After one frame, for the New graph options, it moves every part that is entirely visible in
	/// the current layout onto this page and leaves the rest queued. If none fits, the first part
	/// is forced onto the page so each pass makes progress.
	/// </summary>
	private IEnumerator<WaitForEndOfFrame> BuildPageContent()
	{
		yield return new WaitForEndOfFrame();
		printingWorkItem.pageContentBuildingCoroutine = null;

		if (printingWorkItem.id == PrintingOptionsDialog.Option.SelectGraphsNew
			|| printingWorkItem.id == PrintingOptionsDialog.Option.AllGraphsNew)
		{
			var nextPagePartsToPrint = new List<object>(printingWorkItem.partsToPrint.Count);
			for (int i = 0; i < printingWorkItem.partsToPrint.Count; ++i)
			{
				if (MainMenuNav.instance.IsPartEntirelyVisible(printingWorkItem.partsToPrint[i]))
				{
					nextPagePartsToPrint.Add(printingWorkItem.partsToPrint[i]);
					// Decrementing i keeps the index on the element that shifted into the removed
					// slot.
					printingWorkItem.partsToPrint.RemoveAt(i--);
				}
			}
			if (nextPagePartsToPrint.Count == 0)
			{
				nextPagePartsToPrint.Add(printingWorkItem.partsToPrint[0]);
				printingWorkItem.partsToPrint.RemoveAt(0);
			}

			// When every remaining part fits, the current layout is kept. Otherwise only this
			// page's parts are shown, and rendering waits for MainMenuNav's next layout if it
			// needs one.
			if (printingWorkItem.partsToPrint.Count > 0)
			{
				MainMenuNav.instance.SetShownParts(nextPagePartsToPrint);
				if (MainMenuNav.instance.NeedsLayout)
				{
					MainMenuNav.instance.OneShotEvents.Layout += OnPageLayoutFinish;
					yield break;
				}
			}
		}

		printingWorkItem.pagePreparationStage = PrintingWorkItem.PagePreparationStage.RenderingToTexture;
	}

	/// <summary>
	/// Advances the stage after a layout finishes: Layout goes to BuildingPageContent,
	/// BuildingPageContent to RenderingToTexture, and RestoringPage to Finish. Any other stage is
	/// left unchanged.
	/// </summary>
	private void OnPageLayoutFinish()
	{
		if (printingWorkItem.pagePreparationStage == PrintingWorkItem.PagePreparationStage.BuildingPageContent)
		{
			printingWorkItem.pagePreparationStage = PrintingWorkItem.PagePreparationStage.RenderingToTexture;
		}
		else if (printingWorkItem.pagePreparationStage == PrintingWorkItem.PagePreparationStage.RestoringPage)
		{
			printingWorkItem.pagePreparationStage = PrintingWorkItem.PagePreparationStage.Finish;
		}
		else if (printingWorkItem.pagePreparationStage == PrintingWorkItem.PagePreparationStage.Layout)
		{
			printingWorkItem.pagePreparationStage = PrintingWorkItem.PagePreparationStage.BuildingPageContent;
			printingWorkItem.pageContentBuildingCoroutine = BuildPageContent();
			StartCoroutine(printingWorkItem.pageContentBuildingCoroutine);
		}
	}

	/// <summary>
	/// Keeps the progress message visible for a second after the overlay is removed, then after
	/// another second sends every captured texture at once. Paged options then continue while parts
	/// remain, and all others complete.
	/// </summary>
	private IEnumerator<WaitForSeconds> PrintCapturedPage()
	{
		if (screenshotRenderer != null)
		{
			if (screenshotRenderer.PrintJobNeedsCancelling)
			{
				// The reference is cleared before cleanup so that CompletePrintingWorkItem does
				// not stop this coroutine while it is still running.
				printingWorkItem.printingCoroutine = null;
				CancelPrintingWorkItem();
				yield break;
			}
			screenshotRenderer.CanHide = false;
		}

		yield return new WaitForSeconds(1f);
		if (screenshotRenderer != null)
		{
			screenshotRenderer.CanHide = true;
		}

		yield return new WaitForSeconds(1f);
		// printingCoroutine is cleared after the save for the same reason, before this coroutine
		// completes the job or starts the next page.
		ScreenCapture.Instance.Save(printingWorkItem.texturesToPrint.ToArray());
		printingWorkItem.printingCoroutine = null;

		if (printingWorkItem.id == PrintingOptionsDialog.Option.SelectPages
			|| printingWorkItem.id == PrintingOptionsDialog.Option.SelectGraphsNew
			|| printingWorkItem.id == PrintingOptionsDialog.Option.AllGraphsNew)
		{
			if (printingWorkItem.partsToPrint.Count == 0)
			{
				CompletePrintingWorkItem();
			}
			else
			{
				StartPageCapture();
			}
		}
		else
		{
			CompletePrintingWorkItem();
		}
	}

	/// <summary>
	/// Draws the frozen screenshot full screen above MainMenuLayout, depth 101 against 102,
	/// together with a progress message. Pressing Esc while the message shows marks the job for
	/// cancelling, which StartPageCapture and PrintCapturedPage check.
	/// </summary>
	private class ScreenshotRenderer : MonoBehaviour
	{
		#region Fields

		private PrintingOptionsDialogTemplate statusAlert;

		#endregion
		#region Properties

		public MainMenuLayout Owner
		{
			get;
			set;
		}

		/// <summary>
		/// While false, the message stays visible even after the screenshot is gone;
		/// PrintCapturedPage uses this to keep it up for a second.
		/// </summary>
		public bool CanHide
		{
			get;
			set;
		}

		/// <summary>
		/// Set only by Esc in Update and cleared by ResetPrintJobPrepareProgress when a new job is
		/// chosen.
		/// </summary>
		public bool PrintJobNeedsCancelling
		{
			get;
			private set;
		}

		public void ResetPrintJobPrepareProgress()
		{
			PrintJobNeedsCancelling = false;
			statusAlert.Message = "Preparing the print job...\n\nPress Esc to cancel";
		}

		public float PrintJobPrepareProgress
		{
			set
			{
				// Clamps to 0–1 and rounds down, e.g. 0.666 is shown as 66%.
				var prepareProgressPercentage = Mathf.FloorToInt(Mathf.Clamp01(value) * 100);
				statusAlert.Message = string.Format("Preparing the print job {0}%\n\nPress Esc to cancel", prepareProgressPercentage);
			}
		}

		#endregion
		#region Methods

		void Awake()
		{
			CanHide = true;

			statusAlert = new PrintingOptionsDialogTemplate();
			statusAlert.Message = "Preparing the print job...\n\nPress Esc to cancel";
			statusAlert.MessageFontSize = 20;
			statusAlert.ContentMarginPercent = 0.02f;
			statusAlert.ContentAspectRatio = 1.6f;
			statusAlert.ContentMaxScreenWidthPercent = 0.4f;
			statusAlert.MessageAlignment = TextAnchor.MiddleCenter;
		}

		void OnGUI()
		{
			GUI.depth = 101;

			if (Owner.printingWorkItem.screenshot != null)
			{
				GUI.DrawTexture(new Rect { width = Screen.width, height = Screen.height }, Owner.printingWorkItem.screenshot);
				if (!PrintJobNeedsCancelling)
				{
					statusAlert.Show();
				}
			}
			else if (CanHide)
			{
				statusAlert.Hide();
			}

			statusAlert.Render();
		}

		void Update()
		{
			if (statusAlert.IsShown && Input.GetKeyDown(KeyCode.Escape))
			{
				PrintJobNeedsCancelling = true;
				statusAlert.Hide();
			}
		}

		#endregion
	}

	[Serializable]
	private struct PrintingWorkItem
	{
		/// <summary>
		/// Stages run in order: None, TakingScreenshot, Layout, BuildingPageContent,
		/// RenderingToTexture, RestoringPage, Finish and back to None. One-page options pass
		/// through once; paged options repeat the cycle for each page.
		/// </summary>
		public enum PagePreparationStage
		{
			None,
			TakingScreenshot,
			Layout,
			BuildingPageContent,
			RenderingToTexture,
			RestoringPage,
			Finish
		}

		public PrintingOptionsDialog.Option id;
		/// <summary>
		/// Ids still waiting to be printed; page steps remove ids as they are placed on pages.
		/// </summary>
		public List<object> partsToPrint;
		/// <summary>
		/// Queue size when filled, used as the denominator of the progress fraction.
		/// </summary>
		public int numTotalPartsToPrint;
		public Texture2D screenshot;
		public RenderTexture renderTexture;
		/// <summary>
		/// Captured pages, where page n is at index n - 1; slots can be null until their page is
		/// captured.
		/// </summary>
		public List<Texture2D> texturesToPrint;
		/// <summary>
		/// 1-based number of the page being captured; 0 before the first capture.
		/// </summary>
		public int currentPageNumber;
		public PagePreparationStage pagePreparationStage;
		/// <summary>
		/// Running coroutines are kept so that cleanup can stop them; each coroutine clears its own
		/// reference when it finishes.
		/// </summary>
		public IEnumerator screenshotTakingCoroutine;
		public IEnumerator printingCoroutine;
		public IEnumerator pageContentBuildingCoroutine;
	}

	/// <summary>
	/// Added in Awake on the same GameObject and destroyed in OnDestroy.
	/// </summary>
	private ScreenshotRenderer screenshotRenderer;
}
