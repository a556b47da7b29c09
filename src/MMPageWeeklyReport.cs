/*
 * Shows a weekly bar graph of the percent-to-target average statistic for the active user, with a
 * centred loading message until session statistics are ready. The page starts in the Loading
 * state. PassUpdate polls SessionReview each frame and, once the statistic is available, switches
 * to Main, requests layout, resets the graph and fires the ready event. InitPage creates a
 * GameObject holding a camera and the graph component, and CleanupPage destroys it. LayoutPage and
 * PassOnGUIPage both branch on the same state.
 */
using System;
using TeldeTix;
using TeldeTix.SessionStatistics;
using TeldeTix.UnityEngine;
using UnityEngine;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;
using Resources = TeldeTix.Resources;

public class MMPageWeeklyReport : MMPageBase
{
	private enum Page
	{
		Loading,
		Main
	}

	private string titleText = "Weekly Report";

	private string loadingText = "loading, please wait...";

	private GameObject go;

	private SRBarGraph graph;

	private RollButton userButton = new RollButton();

	private MMReviewNavigationBar navBar = new MMReviewNavigationBar();

	/// <summary>
	/// Fraction of the screen width the content rect had before it was replaced by the full screen;
	/// it scales the navigation bar.
	/// </summary>
	private float navBarWidthPercent = 1f;

	private Texture reportBackground;

	private Texture graphBackground;

	private Rect reportBkgRect;

	private Rect reportRect;

	private GUIStyle titleTextStyle = new GUIStyle();

	private Rect titleRect;

	private GUIStyle loadingTextStyle = new GUIStyle();

	private Rect loadingRect;

	private Rect graphBkgRect;

	private Page currentPage;

	/// <summary>
	/// Statistics whose readiness ends the loading state.
	/// </summary>
	private static readonly StatisticType[] StatisticsOfInterest = new StatisticType[1] { StatisticType.PercentToTargetAverage };

	public override bool Ready => currentPage == Page.Main;

	public override void InitPage(MainMenuNav.MMPage page)
	{
		base.InitPage(page);
		reportBackground = Resources.Load<Texture>("gui/MainMenu/UserBackground");
		graphBackground = Resources.Load<Texture>("gui/MainMenu/MMHistoryLighten");
		titleTextStyle.font = Calc.DefaultFontProvider.GetFont(26);
		titleTextStyle.normal.textColor = Color.white;
		titleTextStyle.clipping = TextClipping.Overflow;
		titleTextStyle.alignment = TextAnchor.UpperLeft;
		loadingTextStyle.font = Calc.DefaultFontProvider.GetFont(14);
		loadingTextStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f);
		loadingTextStyle.clipping = TextClipping.Overflow;
		loadingTextStyle.alignment = TextAnchor.MiddleLeft;
		loadingTextStyle.wordWrap = true;
		navBar.AlwaysAllowSaveScreenshot = true;
		SessionReview.PreloadSummaries = true;
		go = new GameObject("ECGGraph");
		// Nothing is cleared, so this camera draws over what is already on screen.
		go.AddComponent<Camera>().clearFlags = CameraClearFlags.Nothing;
		graph = go.AddComponent<SRBarGraph>();
		graph.AdaptiveBarsNumPerGraph = true;
		// The graph shows at least 11 bars and only the last week's sessions.
		graph.MinimalNumberOfBarsPerGraph = 11;
		graph.ShowOnlyLastWeekSessions = true;
	}

	protected override void OnMainContentRectChanged()
	{
		// The ratio must be taken before the rect is overwritten. For example, 1000 of 1280 gives
		// 0.78125.
		navBarWidthPercent = mainContentRect.width / (float)Screen.width;
		mainContentRect = new Rect(0f, 0f, Screen.width, Screen.height);
	}

	public override void LayoutPage()
	{
		switch (currentPage)
		{
		case Page.Loading:
		{
			Vector2 vector2 = loadingTextStyle.CalcSize(new GUIContent(loadingText));
			Rect targetRect2 = new Rect(0f, 0f, vector2.x, vector2.y);
			loadingRect = Calc.AlignRectInRect(targetRect2, mainContentRect, Calc.Align.CenterCenter, new Vector2(0f, 0f));
			break;
		}
		case Page.Main:
			LayoutMainPage();
			break;
		}
	}

	private void LayoutMainPage()
	{
		reportBkgRect = mainContentRect;
		// Margin is 1% of the width, rounded: width 1280 gives 13, so the report insets 13 px at
		// each side and 32.5 px at top and bottom.
		int num = Mathf.RoundToInt(reportBkgRect.width * 0.01f);
		reportRect = new Rect(reportBkgRect.x + (float)num, reportBkgRect.y + (float)num * 2.5f, reportBkgRect.width - (float)num * 2f, reportBkgRect.height - (float)num * 5f);
		Vector2 vector = titleTextStyle.CalcSize(new GUIContent(titleText));
		titleRect = new Rect(reportRect.x, reportRect.y, vector.x, vector.y);
		// Caps the navigation bar height at 5% of the scaled width.
		float maxWidth = mainContentRect.width * navBarWidthPercent * 0.05f;
		Vector2 sizeThatFits = navBar.GetSizeThatFits(new Vector2(reportRect.width * navBarWidthPercent, maxWidth));
		navBar.Frame = new Rect(reportRect.x + reportRect.width - sizeThatFits.x, reportRect.y + reportRect.height - sizeThatFits.y, sizeThatFits.x, sizeThatFits.y);
		float num2 = titleRect.y + titleRect.height + (float)num;
		// The user-name row takes 8.5% of the report height below the title. The graph area fills
		// from there down to one margin above the navigation bar.
		float num3 = reportRect.height * 0.085f;
		float num4 = num2 + num3;
		graphBkgRect = new Rect(reportRect.x, num4, reportRect.width, navBar.Frame.y - num4 - (float)num);
		userButton.Init(RollButton.Type.UserName, ActiveUser.instance.NameToDisplay);
		userButton.rect = new Rect(graphBkgRect.x + graphBkgRect.width * 0.058f, num2, graphBkgRect.width * 0.568f, num3);
		userButton.Build();
		// The graph uses 99% of the width and 80% of the height, top-centred and pushed down by
		// 15% of the height.
		graph.mainRect = Calc.SizeRectInRect(graphBkgRect, 0.99f, 0.8f, Calc.Align.TopCenter, new Vector2(0f, Mathf.RoundToInt(graphBkgRect.height * 0.15f)));
		graph.SetDataType(StatisticType.PercentToTargetAverage);
		graph.layout();
	}

	public override void PassOnGUIPage()
	{
		switch (currentPage)
		{
		case Page.Loading:
			GUI.Label(loadingRect, loadingText, loadingTextStyle.Internal);
			break;
		case Page.Main:
			MainPageOnGUI();
			break;
		}
	}

	private void MainPageOnGUI()
	{
		GUI.DrawTexture(reportBkgRect, reportBackground);
		GUI.DrawTexture(graphBkgRect, graphBackground);
		GUI.Label(titleRect, titleText, titleTextStyle.Internal);
		userButton.GUIButton();
		navBar.AcceptsUserInput = true;
		navBar.OnGUI();
		graph.Render(true);
		// Back returns to the multi-session page.
		if (navBar.LastClickedButton == MMReviewNavigationBar.ButtonEnum.Back)
		{
			MainMenuNav.instance.Open(MainMenuNav.MMPage.MultiSession);
		}
	}

	public override void CleanupPage()
	{
		// Destroying the object also removes its camera and graph.
		UnityEngine.Object.Destroy(go);
	}

	public override void PassUpdate()
	{
		base.PassUpdate();
		if (currentPage == Page.Loading && SessionReview.IsReadyForUse(StatisticsOfInterest))
		{
			currentPage = Page.Main;
			guiNeedsLayout = true;
			graph.ResetReview();
			FireOneShotReadyEvent();
		}
	}
}
