/*
 * Runs a page that hosts a custom workshop: first a settings screen where the user turns sections
 * on or off and sets their length in seconds, then the workshop's own pages with text, image,
 * video, web pages, music, a meditation bell or a Petals of Light scene. Content arrives from the
 * CustomWorkshops singleton through two events, or from the state it already holds when InitPage
 * runs. Handlers never switch PageState directly; they set delayedState, which PassUpdate applies
 * on the next update before LayoutPage and PassOnGUIPage place and draw what that state needs.
 * PassUpdate also polls the product subscription status, drives feedback volume from the reward
 * value and loads web content once a web view reports it is initialized. CleanupPage undoes the
 * event hooks, control-panel elements and graph settings that InitPage and SetCurrentPage put in
 * place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TeldeTix;
using TeldeTix.Widgets.Primitives;
using TeldeTix.Links.Enumeration;
using UnityEngine;
using UnityEngine.UI;
using RenderHeads.Media.AVProVideo;
using Vuplex.WebView;
using static DialogWindowUtils;
using TeldeTix.Activation;

public class PageCustomWorkshop : PageBase
{
  public PageCustomWorkshop() : base(null)
  {
  }

  public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
  {
    base.InitPage(graphLayout, initBy);

    // The loading label uses a dark grey, word-wrapped, unclipped style; LayoutPage measures the
    // label with it and centres the result in the main content area.
    loadingTextStyle.font = Calc.DefaultFontProvider.GetFont(defaultFontSize);
    loadingTextStyle.normal.textColor = new UnityEngine.Color(0.247f, 0.247f, 0.247f, 1.0f);
    loadingTextStyle.clipping = UnityEngine.TextClipping.Overflow;
    loadingTextStyle.alignment = UnityEngine.TextAnchor.MiddleLeft;
    loadingTextStyle.wordWrap = true;

    // One style is shared by the Load Defaults, Start and Review buttons; its Internal GUIStyle is
    // used both to measure them in LayoutCustomSettings and to draw and click them in
    // PassOnGUIPage.
    this.bottomButtonStyle = new TeldeTix.UnityEngine.GUIStyle();
    this.bottomButtonStyle.clipping = UnityEngine.TextClipping.Overflow;
    this.bottomButtonStyle.hover.textColor = new UnityEngine.Color(1, 1, 1);
    this.bottomButtonStyle.alignment = UnityEngine.TextAnchor.MiddleLeft;
    this.bottomButtonStyle.normal.textColor = new UnityEngine.Color(0.698f, 0.698f, 0.698f, 1f);
    this.bottomButtonStyle.normal.background = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");
    this.bottomButtonStyle.hover.background = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");
    this.bottomButtonStyle.font = Calc.DefaultFontProvider.GetFont(15);

    // All three bottom buttons share the same caret icons for normal and hover states.
    Texture iconNormal = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
    Texture iconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
    this.loadDefaultsButton = new SimpleButton {
      text = "Load Defaults",
      iconNormal = iconNormal,
      iconHover = iconHover,
      scaleFactor = bottomButtonScaleFactor,
      enabled = true,
      alignment = TextAnchor.MiddleLeft,
      acceptsUserInput = true
    };
    this.startButton = new SimpleButton {
      text = "Start",
      iconNormal = iconNormal,
      iconHover = iconHover,
      scaleFactor = bottomButtonScaleFactor,
      enabled = true,
      alignment = TextAnchor.MiddleLeft,
      acceptsUserInput = true
    };

    // This button is only drawn and clickable when the settings screen holds the single Go/No-go
    // section.
    this.reviewGoNogoResultsButton = new SimpleButton {
      text = "Review Prior Results",
      iconNormal = iconNormal,
      iconHover = iconHover,
      scaleFactor = bottomButtonScaleFactor,
      enabled = true,
      alignment = TextAnchor.MiddleLeft,
      acceptsUserInput = true
    };

    // FontMinSize and FontMaxSize are both 22, so when LayoutCustomSettings fits the button its
    // font cannot shrink or grow.
    TeldeTix.Widgets.Primitives.ToggleButton.Parameters goNogoStartWithPracticeButtonParams = new TeldeTix.Widgets.Primitives.ToggleButton.Parameters {
      main = new TeldeTix.Widgets.Primitives.PushButton.Parameters {
        Text = "Start with Short Practice",
        NormalIcon = TeldeTix.Resources.Load<Texture>("gui/bulb_off"),
        NormalTextColor = new Color(0.247f, 0.247f, 0.247f, 0.7f),
        HoverTextColor = new Color(0.247f, 0.247f, 0.247f, 1),
        ContentAlignment = TextAnchor.UpperLeft,
        IconScaleFactor = 2f,
        ScaleFactor = bottomButtonScaleFactor,
        FontMinSize = goNogoStartWithPracticeButtonFontSize,
        FontMaxSize = goNogoStartWithPracticeButtonFontSize
      },
      extra = new TeldeTix.Widgets.Primitives.ToggleButton.Parameters.Extra {
        IconSelected = TeldeTix.Resources.Load<Texture>("gui/bulb_on"),
        TextColorSelected = new Color(0.247f, 0.247f, 0.247f, 1f),
      }
    };
    // The On state given here is replaced two lines below.
    this.goNogoStartWithPracticeButton = new TeldeTix.Widgets.Primitives.ToggleButton{ CurrentState = TeldeTix.Widgets.Primitives.ToggleButton.State.On };
    this.goNogoStartWithPracticeButton.Configure(goNogoStartWithPracticeButtonParams);
    // The toggle mirrors the static PageGoNogoTest.startState, so the practice choice carries over
    // between visits to this page: On only when that state is ShortPractice.
    this.goNogoStartWithPracticeButton.CurrentState = PageGoNogoTest.startState == PageGoNogoTest.StartState.ShortPractice ? TeldeTix.Widgets.Primitives.ToggleButton.State.On : TeldeTix.Widgets.Primitives.ToggleButton.State.Off;

    // Both handlers stay attached until CleanupPage removes them; either can fire at any time
    // after this and only sets delayedState.
    Singleton<CustomWorkshops>.Instance.OnCustomSettings += SetCustomSettings;
    Singleton<CustomWorkshops>.Instance.OnPageContent += SetCurrentPage;

    // The page shows the loading label until one of the handlers sets a delayedState and
    // PassUpdate applies it.
    currentState = PageState.Loading;

    // Navigation and status alerts are hidden while loading; SetCurrentPage shows the right
    // buttons again and re-enables alerts once a page is ready.
    GraphLayoutImpl.instance.PageNav.prevButton.active = false;
    GraphLayoutImpl.instance.PageNav.NextPageButtonShown = false;
    GraphLayoutImpl.instance.AllowStatusAlert = false;

    // The graph settings in force before this page are saved here and written back in CleanupPage.
    this.bottomGraphsWereShownBefore = GraphLayoutImpl.instance.BottomGraphsShown;
    this.bottomGraphsManagerWasUsedBefore = GraphLayoutImpl.instance.UseBottomGraphsManager;
    GraphLayoutImpl.instance.UseBottomGraphsManager = true;
    GraphLayoutImpl.instance.HasBottomGraphsVisibilityToggleButton = false;
    GraphLayoutImpl.instance.BottomGraphsShown = false;
    // Each time the user toggles the bottom graphs, the new visibility is stored in PlayerPrefs
    // and read back when a page enters Working.
    GraphLayoutImpl.instance.UserChangedBottomGraphsVisibility += OnBottomGraphsVisibilityChanged;

    // Catches up on content CustomWorkshops received before this page subscribed; in any other
    // state the page stays on Loading until an event arrives.
    switch(Singleton<CustomWorkshops>.Instance.CurrentState)
    {
      case CustomWorkshops.State.ReceivedCustomSettings:
        SetCustomSettings(Singleton<CustomWorkshops>.Instance.GetWorkshopName(), Singleton<CustomWorkshops>.Instance.WorkshopAttributes, Singleton<CustomWorkshops>.Instance.GetCustomSettings());
        break;
      case CustomWorkshops.State.ReceivedPage:
      case CustomWorkshops.State.Working:
        SetCurrentPage(Singleton<CustomWorkshops>.Instance.GetCurrentPage());
        break;
    }

    this.MainTextColor = new Color(0.247f, 0.247f, 0.247f, 1);
    this.isMainTextAboveImage = true;

    this.canScrollMainText = true;

    // The flag is static, so this command-line switch for the embedded browser is set at most once
    // per process run however many times the page is opened.
    if (!setStaticSettings)
    {
      Vuplex.WebView.StandaloneWebView.SetCommandLineArguments("--autoplay-policy=no-user-gesture-required");
      setStaticSettings = true;
    }

    // Finds the Petals of Light scene objects once, so SetCurrentPage can switch them on or off
    // for each page.
    InitPetalsOfLight();
  }


  public override void LayoutPage() {
    // Only the loading, settings and working states have something to place; any other value lays
    // out nothing.
    switch(currentState)
    {
      default: return;
      case PageState.Loading:
      case PageState.WaitingForProductStatus:
        // The label is first sized to its text and then centred in mainContentRect with no offset.
        loadingRect.size = loadingTextStyle.CalcSize(new GUIContent(loadingText));
        loadingRect = Calc.AlignRectInRect(loadingRect, mainContentRect, Calc.Align.CenterCenter, Vector2.zero);
        break;
      
      case PageState.CustomizingWorkshop:
        LayoutCustomSettings();
        break;

      case PageState.Working:
        // The area for video, web page, bell and petals starts at the top and is moved down below
        // whichever text heading is present.
        var rect = mainContentRect;
        rect.y = 0;
        // Measured main text wins over the title: with mainTextRect.y 80 and a measured height of
        // 120, the media area starts at y 200.
        if (!string.IsNullOrEmpty(this.MainTextDisplayed))
        {
          var mainTextHeight = mainTextStyle.CalcHeight(new GUIContent(this.MainTextDisplayed), mainTextRect.width);
          rect.y = mainTextRect.y + mainTextHeight;
        }
        else if (!string.IsNullOrEmpty(titleText))
        {
          rect.y = titleRect.yMax;
        }

        var controlPanelRect = GraphLayoutImpl.instance.ControlPanelRect;
        // The height runs down to the top of the control panel, so media does not cover the
        // buttons unless the page asks for it below.
        rect.height = controlPanelRect.y - rect.y;

        if (currentPage.MainContentOverlapsButtons)
        {
          // Pages flagged MainContentOverlapsButtons extend the area over the full control-panel
          // height.
          rect.height += controlPanelRect.height;
        }

        if (meditationBell != null)
        {
          meditationBell.Layout(rect);
        }

        if (mediaPlayerTransform != null)
        {
          // Anchors and pivot at the top-left corner let the GUI rectangle be copied directly; y
          // is negated because the GUI rectangle measures down from the top while anchored
          // positions measure up.
          mediaPlayerTransform.anchorMax = mediaPlayerTransform.anchorMin = mediaPlayerTransform.pivot = new Vector2(0f, 1f);
          mediaPlayerTransform.anchoredPosition = new Vector2(rect.x, -rect.y);
          mediaPlayerTransform.sizeDelta = rect.size;
        }

        if (webViewTransform != null)
        {
          webViewTransform.anchorMax = webViewTransform.anchorMin = webViewTransform.pivot = new Vector2(0f, 1f);
          webViewTransform.anchoredPosition = new Vector2(rect.x, -rect.y);
          webViewTransform.sizeDelta = rect.size;
        }

        if (leftWebViewTransform != null)
        {
          leftWebViewTransform.anchorMax = leftWebViewTransform.anchorMin = leftWebViewTransform.pivot = new Vector2(0f, 1f);
          // The left web view fills the left text box rather than the media area.
          leftWebViewTransform.anchoredPosition = new Vector2(textBoxTextRect.x, -textBoxTextRect.y);
          leftWebViewTransform.sizeDelta = textBoxTextRect.size;
        }

        // Petals of Light gets the same rectangle, and its render texture is resized to match it.
        LayoutPetalsOfLight(rect);
        break;
    }
  }

  public override bool UserInputCaptured
  {
    get
    {
      // Without a meditation bell the page never claims user input.
      if (meditationBell == null)
      {
        return false;
      }
      return meditationBell.UserInputCaptured;
    }
  }

  private void LayoutCustomSettings()
  {
    // The text-field style is built on the first settings layout only and then handed to every
    // PageSettings row, which tints and restores it on each draw.
    if (pageTimeStyle == null)
    {
      pageTimeStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.textField);
      pageTimeStyle.clipping = UnityEngine.TextClipping.Clip;
      pageTimeStyle.alignment = UnityEngine.TextAnchor.MiddleLeft;
      pageTimeStyle.normal.textColor = Color.black;
      pageTimeStyle.focused.textColor = pageTimeStyle.normal.textColor;
      pageTimeStyle.hover.textColor = pageTimeStyle.normal.textColor;
      pageTimeStyle.active.textColor = pageTimeStyle.normal.textColor;
      pageTimeStyle.normal.background = TeldeTix.Resources.Load<Texture2D>("gui/ColorSchemes/HighContrast/textField");
      pageTimeStyle.focused.background = pageTimeStyle.normal.background;
      pageTimeStyle.active.background = pageTimeStyle.normal.background;
      pageTimeStyle.onActive.background = pageTimeStyle.normal.background;
      pageTimeStyle.onFocused.background = pageTimeStyle.normal.background;
      pageTimeStyle.onHover.background = pageTimeStyle.normal.background;
      pageTimeStyle.hover.background = pageTimeStyle.normal.background;
      pageTimeStyle.font = Calc.DefaultFontProvider.GetFont(defaultFontSize);
    }

    // The three buttons are measured each layout so the shared slot width fits the widest label.
    this.loadDefaultsButtonLayoutDetails = this.loadDefaultsButton.CalculateContentIntrinsicSize(this.bottomButtonStyle.Internal);
    this.startButtonLayoutDetails = this.startButton.CalculateContentIntrinsicSize(this.bottomButtonStyle.Internal);
    this.reviewGoNogoResultsButtonDetails = this.reviewGoNogoResultsButton.CalculateContentIntrinsicSize(this.bottomButtonStyle.Internal);

    // The bottom row takes the height of the navigation Next button, so these buttons line up with
    // the page navigation.
    var controlPanelRect = GraphLayoutImpl.instance.PageNav.nextButton.rect;
    var mainContentGUIRect = Calc.RectToGUI(mainContentRect);
    var bottomButtonRect = mainContentGUIRect;
    bottomButtonRect.x = bottomButtonRect.xMax;
    bottomButtonRect.y = bottomButtonRect.yMax - controlPanelRect.height;
    // With main content ending at x 1000 and the widest button 150, the right slot starts at 850
    // and the left slot at 850 - (150 + 2) = 698.
    bottomButtonRect.width = Mathf.Max(this.loadDefaultsButtonLayoutDetails.contentIntrinsicSize.x, this.startButtonLayoutDetails.contentIntrinsicSize.x, this.reviewGoNogoResultsButtonDetails.contentIntrinsicSize.x);
    bottomButtonRect.height = controlPanelRect.height;
    bottomButtonRect.x -= bottomButtonRect.width;

    this.reviewGoNogoResultsButton.rect = this.startButton.rect = bottomButtonRect;
    bottomButtonRect.x -= (bottomButtonRect.width + 2);
    // The review button is moved again here, so it ends in the left slot with Load Defaults; Load
    // Defaults is only used with more than one section and review only with the single Go/No-go
    // section, so they never draw together.
    this.loadDefaultsButton.rect = this.reviewGoNogoResultsButton.rect = bottomButtonRect;

    // For the Go/No-go section the practice toggle sits 10 units below the measured main text, at
    // the left edge of the main content.
    if (IsGoNogoTest())
    {
      int dummyFontSize;
      // Both font limits are the fixed button size, so the font size returned through the out
      // parameter is not needed.
      Vector2 goNogoStartWithPracticeButtonSize = this.goNogoStartWithPracticeButton.GetSizeThatFits(null, null, goNogoStartWithPracticeButtonFontSize, goNogoStartWithPracticeButtonFontSize, out dummyFontSize);
      float measuredTextHeight = mainTextStyle.CalcHeight(new GUIContent(MainTextDisplayed), mainTextScrollArea.width);
      Vector2 goNogoStartWithPracticeButtonOrigin = new Vector2 {
        x = mainContentGUIRect.xMin,
        y = mainTextRect.yMin + measuredTextHeight + 10
      };
      this.goNogoStartWithPracticeButton.AnchorOrigin = goNogoStartWithPracticeButtonOrigin;
      this.goNogoStartWithPracticeButton.Size = goNogoStartWithPracticeButtonSize;
    }

    // The section list takes 75% of the main content width, centred at the top.
    this.scrollRect = Calc.SizeRectInRect(mainContentRect, 0.75f, 1, Calc.Align.TopCenter, Vector2.zero, 0);
    // The list ends 2 units above the bottom button row.
    this.scrollRect.height = bottomButtonRect.y - 2 - this.scrollRect.y;

    // The list is pushed below the visible part of the main text plus 30 units: with
    // mainTextRect.y 60, text height 200 and scroll area height 150, the list starts at 240 and
    // loses the same amount of height.
    var maxY = mainTextRect.y + Mathf.Min(mainTextRect.height, mainTextScrollArea.height) + 30;
    if (this.scrollRect.y < maxY)
    {
      this.scrollRect.height -= maxY - this.scrollRect.y;
      this.scrollRect.y = maxY;
    }
    // The inner area leaves room for a 16-unit vertical scroll bar.
    this.scrollAreaRect.width = this.scrollRect.width - scrollBarWidth;

    // First pass, laid out at the origin, only measures: it finds the widest section name and the
    // smallest font any row needs, so all rows can share both.
    var fontSize = int.MaxValue;
    var maxPageNameWidth = 0f;
    foreach (var settings in this.customSettings)
    {
      settings.pageTimeStyle = this.pageTimeStyle;
      var layout = settings.Layout(Vector2.zero, null, this.scrollAreaRect.width, defaultFontSize);
      if (layout.pageNameMaxWidth > maxPageNameWidth)
      {
        maxPageNameWidth = layout.pageNameMaxWidth;
      }
      if (layout.fontSize < fontSize)
      {
        fontSize = layout.fontSize;
      }
    }

    // Second pass places rows top to bottom with the shared name width and font, 5 units apart.
    var layoutPos = new Vector2(this.scrollAreaRect.x, this.scrollAreaRect.y);
    foreach (var settings in this.customSettings)
    {
      var layout = settings.Layout(layoutPos, maxPageNameWidth, this.scrollAreaRect.width, fontSize);
      layoutPos.y += layout.totalSize.y + verticalMargin;
    }

    // Since layoutPos.y started at scrollAreaRect.y, the content height also includes that start
    // offset.
    this.scrollAreaRect.height = layoutPos.y;
  }

  bool IsGoNogoTest()
  {
    // True only for exactly one section named Go/No-go Test, compared without regard to case.
    return this.customSettings.Count == 1 && String.Equals(this.customSettings[0].Settings.PageName, "Go/No-go Test", StringComparison.OrdinalIgnoreCase);
  }
  public override void PassOnGUIPage()
  {
    // The licence alert is drawn on top in every state, including while waiting for the product
    // status.
    if (licenseStatusAlert != null)
    {
      licenseStatusAlert.Render();
    }

    switch(currentState)
    {
      default: return;
      case PageState.Loading:
      case PageState.WaitingForProductStatus:
        GUI.Label(loadingRect, loadingText, loadingTextStyle.Internal);
        break;

      case PageState.CustomizingWorkshop:
        // With a single section the list is not drawn; the screen shows only the main text and the
        // bottom buttons.
        if (this.customSettings.Count != 1)
        {
          scrollPos = GUI.BeginScrollView(scrollRect, scrollPos, scrollAreaRect);
          foreach (var settings in this.customSettings)
          {
            settings.PassOnGUI();
          }
          GUI.EndScrollView();
        }

        // The count check comes first, so with a single section Load Defaults is neither drawn nor
        // clickable.
        if (this.customSettings.Count != 1 && this.loadDefaultsButton.Click(this.bottomButtonStyle.Internal, this.loadDefaultsButtonLayoutDetails))
        {
          Singleton<CustomWorkshops>.Instance.LoadDefaultSettings();
          // After asking for defaults the page shows the loading label until a handler sets the
          // next state.
          delayedState = PageState.Loading;
        }
        
        // When the toggle reports Pressed its state has already changed, and that state becomes
        // the start mode PageGoNogoTest will use.
        if (IsGoNogoTest() && this.goNogoStartWithPracticeButton.Render() == ButtonState.Pressed)
        {
          PageGoNogoTest.startState = this.goNogoStartWithPracticeButton.CurrentState == TeldeTix.Widgets.Primitives.ToggleButton.State.On ? PageGoNogoTest.StartState.ShortPractice : PageGoNogoTest.StartState.Test;
        }

        // Reviewing prior results starts the workshop with the same section settings but with the
        // PriorResults start mode and true as the second argument.
        if (IsGoNogoTest() && this.reviewGoNogoResultsButton.Click(this.bottomButtonStyle.Internal, this.reviewGoNogoResultsButtonDetails))
        {
          PageGoNogoTest.startState = PageGoNogoTest.StartState.PriorResults;
          Singleton<CustomWorkshops>.Instance.StartWorkshop(this.customSettings.Select(s => s.Settings).ToList(), true);
          delayedState = PageState.Loading;
        }

        if (this.startButton.Click(this.bottomButtonStyle.Internal, this.startButtonLayoutDetails))
        {
          // The current enabled flags and times of every section are passed on when the workshop
          // starts.
          Singleton<CustomWorkshops>.Instance.StartWorkshop(this.customSettings.Select(s => s.Settings).ToList(), false);
          delayedState = PageState.Loading;
          return;
        }
        break;

      case PageState.Working:
        if (meditationBell != null)
        {
          meditationBell.Render();
        }
        break;
    }
  }

  public override void PostOnGUI()
  {
    // The bell's post-render step runs only while a page is working, matching the state in which
    // it was rendered.
    if (this.currentState == PageState.Working && meditationBell != null)
    {
      meditationBell.PostRender();
    }
  }

  private void OnBottomGraphsVisibilityChanged()
  {
    // Stored as 1 or 0 under a fixed key; PassUpdate reads it back with a default of 1, so graphs
    // show unless the user hid them.
    PlayerPrefs.SetInt("CustomWorkshops.BottomGraphs.Shown", GraphLayoutImpl.instance.BottomGraphsShown ? 1 : 0);
    PlayerPrefs.Save();
  }

  public bool WebViewIsReady() {
    // True only between EnableWebPlayer clearing webInitialized and PassUpdate setting it again,
    // once the embedded browser has finished initializing; this makes the page load happen once
    // per enable.
    return !webInitialized && webView != null && webView.WebView != null && webView.WebView.IsInitialized;
  }

  public override void PassUpdate()
  {
    if (this.currentState == PageState.WaitingForProductStatus)
    {
      // A status that was never read counts as Pending, so the first poll asks for the product.
      var status = this.alivePioneerPlusStatus ?? ProductStatus.Pending;
      if (status == ProductStatus.Pending)
      {
        var product = SVClient.instance.GetProduct("AlivePioneerPlus");
        status = product.Status;
        this.alivePioneerPlusStatus = product.Status;
      }

      // Once the status is known, the current CustomWorkshops state is fed through the same
      // handlers again, and they choose the next page state.
      if (status != ProductStatus.Pending)
      {
        switch (Singleton<CustomWorkshops>.Instance.CurrentState)
        {
          case CustomWorkshops.State.ReceivedCustomSettings:
            SetCustomSettings(Singleton<CustomWorkshops>.Instance.GetWorkshopName(), Singleton<CustomWorkshops>.Instance.WorkshopAttributes, Singleton<CustomWorkshops>.Instance.GetCustomSettings());
            break;
          case CustomWorkshops.State.ReceivedPage:
          case CustomWorkshops.State.Working:
            SetCurrentPage(Singleton<CustomWorkshops>.Instance.GetCurrentPage());
            break;
        }
      }
      else if (licenseStatusAlert != null)
      {
        // While the status is still pending, any licence alert is taken down.
        licenseStatusAlert.Hide();
        licenseStatusAlert = null;
      }
    }

    // Deferred state changes are applied here, outside the GUI passes, and a fresh layout is
    // requested for the new state.
    if (delayedState != null)
    {
      currentState = delayedState.Value;
      delayedState = null;
      guiNeedsLayout = true;

      if (currentState == PageState.Working)
      {
        // Only working pages offer the bottom-graph toggle; its visibility comes from the saved
        // preference.
        GraphLayoutImpl.instance.HasBottomGraphsVisibilityToggleButton = true;
        GraphLayoutImpl.instance.BottomGraphsShown = PlayerPrefs.GetInt("CustomWorkshops.BottomGraphs.Shown", 1) != 0;
      }
    }

    if (meditationBell != null)
    {
      meditationBell.Update();
    }

    if (currentPage.UseMediaFeedback && mediaPlayer != null && SVClient.instance != null)
    {
      // A missing reward counts as 0; Mathf.Lerp clamps its factor, so with low 0.2 and high 1.0 a
      // reward of 0.5 gives a volume of 0.6.
      float reward = SVClient.instance.FindLinkProperty(FeedbackLinkProperty.Reward).RangedResult ?? 0f;
      mediaPlayer.AudioVolume = Mathf.Lerp(currentPage.MediaFeedbackLow, currentPage.MediaFeedbackHigh, reward);
    }

    if (currentPage.UseMusicFeedback && musicAudioSource != null && SVClient.instance != null)
    {
      float reward = SVClient.instance.FindLinkProperty(FeedbackLinkProperty.Reward).RangedResult ?? 0f;
      musicAudioSource.volume = Mathf.Lerp(currentPage.MusicFeedbackLow, currentPage.MusicFeedbackHigh, reward);
    }

    // Content is loaded once per enable: inline HTML first, then a remote URL, then a local file
    // with the string replacements appended.
    if (currentPage.useWebPage && WebViewIsReady())
    {
      webInitialized = true;
      ZoomWebPage();
      if (currentPage.HTML != null)
      {
        webView.WebView.LoadHtml(currentPage.HTML);
      }
      else if (currentPage.WebPagePath != null)
      {
        // The URL is only loaded when it differs from the one already shown, so an unchanged page
        // is not reloaded.
        if (webView.WebView.Url != currentPage.WebPagePath)
        {
          webView.WebView.LoadUrl(currentPage.WebPagePath);
        }
      }
      else if (currentPage.LocalWebPagePath != null)
      {
        string path = currentPage.LocalWebPagePath;
        if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
        {
          // On macOS the local path is turned into an absolute file URI before the query string is
          // added.
          path = new System.Uri(path).AbsoluteUri;
        }
        // For path "/w/page.html" and one replacement __0__ = Dog, the loaded address is
        // "/w/page.html?__0__=Dog".
        string uri = path + StringReplacementsAsGet();
        if (webView.WebView.Url != uri)
        {
          webView.WebView.LoadUrl(uri);
        }
      }
    }

    // The left web view only loads a local page, once per enable, after its browser reports it is
    // initialized.
    if (currentPage.useLeftWebPage && !leftWebInitialized && leftWebView != null && leftWebView.WebView != null && leftWebView.WebView.IsInitialized)
    {
      leftWebInitialized = true;
      if (currentPage.LeftLocalWebPagePath != null)
      {
        string path = currentPage.LeftLocalWebPagePath;
        if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
        {
          path = new System.Uri(path).AbsoluteUri;
        }
        string uri = path + StringReplacementsAsGet();
        leftWebView.WebView.LoadUrl(uri);
      }
    }

    // The space bar advances only on a working, optional page with Next enabled, no alert shown
    // and no text field focused in the main web view; GetKeyUp fires once per release.
    if (currentState == PageState.Working && !GraphLayoutImpl.instance.IsAlertShown && !currentPage.IsRequired && !currentPage.DisableNextButton && currentPage.SpaceBarNext && !webViewEditingText && Input.GetKeyUp(KeyCode.Space))
    {
      NavNext();
    }

    // The base update runs after the page's own work.
    base.PassUpdate();
  }

  /// <summary>
  /// Builds a query string from the current replacements: the first pair starts with '?' and each
  /// later one with '&amp;'; with no replacements the result is empty.
  /// </summary>
  private string StringReplacementsAsGet()
  {
    string getString = "";
    bool first = true;
    foreach (var kvp in Singleton<CustomWorkshops>.Instance.GetStringReplacements())
    {
      if (first)
      {
        getString += "?" + kvp.Key + "=" + kvp.Value;
        first = false;
      }
      else
      {
        getString += "&" + kvp.Key + "=" + kvp.Value;
      }
    }
    Debug.Log("returning get string: " + getString);
    return getString;
  }

  public override void CleanupPage()
  {
    // Clearing the status makes the next visit ask for the product again.
    this.alivePioneerPlusStatus = null;
    if (this.alivePioneerPlusScopeHandle != null)
    {
      this.alivePioneerPlusScopeHandle.Release();
      this.alivePioneerPlusScopeHandle = null;
    }

    if (licenseStatusAlert != null)
    {
      licenseStatusAlert.Hide();
      licenseStatusAlert = null;
    }

    // Handlers are removed only when IsAlive reports the singleton present, so Instance is not
    // used otherwise.
    if (Singleton<CustomWorkshops>.IsAlive)
    {
      Singleton<CustomWorkshops>.Instance.OnCustomSettings -= SetCustomSettings;
      Singleton<CustomWorkshops>.Instance.OnPageContent -= SetCurrentPage;
    }

    if (meditationBell != null)
    {
      meditationBell.Dispose();
      meditationBell = null;
    }

    // Restores the graph settings saved in InitPage and detaches the visibility handler.
    GraphLayoutImpl.instance.UserChangedBottomGraphsVisibility -= OnBottomGraphsVisibilityChanged;
    GraphLayoutImpl.instance.HasBottomGraphsVisibilityToggleButton = false;
    GraphLayoutImpl.instance.BottomGraphsShown = this.bottomGraphsWereShownBefore;
    GraphLayoutImpl.instance.UseBottomGraphsManager = this.bottomGraphsManagerWasUsedBefore;

    if (this.leftTextVisibilityToggle != null)
    {
      GraphLayoutImpl.instance.ControlPanelRemoveElement(this.leftTextVisibilityToggle);
      this.leftTextVisibilityToggle = null;
    }

    // The render texture created for Petals of Light is released with the page.
    if (this.petalsOfLightCamera != null && this.petalsOfLightCamera.targetTexture != null)
    {
      this.petalsOfLightCamera.targetTexture.Release();
      this.petalsOfLightCamera.targetTexture = null;
    }

    if (this.disableSensorErrorsButton != null)
    {
      GraphLayoutImpl.instance.ControlPanelRemoveElement(this.disableSensorErrorsButton);
      this.disableSensorErrorsButton = null;
    }

    // Next may have been disabled by a page or by a web page message, so it is enabled again for
    // whatever page follows.
    GraphLayoutImpl.instance.PageNav.NextPageButtonDisabled = false;

    if (webViewRenderer != null)
    {
      // The macOS web view camera is switched off but kept for the next use.
      EnableWebViewRenderer(false);
    }

    base.CleanupPage();
  }

  public override bool NavNext()
  {
    // Only asks for the next page; the page itself arrives later through OnPageContent and
    // SetCurrentPage, so true is returned at once.
    Singleton<CustomWorkshops>.Instance.LoadNextPage();
    return true;
  }

  public override bool NavPrev()
  {
    // Same as NavNext: the previous page arrives later through SetCurrentPage.
    Singleton<CustomWorkshops>.Instance.LoadPrevPage();
    return true;
  }

  private bool PioneerPlusStatusPending
  {
    // The first read asks for product information, a known non-pending status is returned from
    // cache, and otherwise the status is read again and cached; the result is true while it is
    // still Pending.
    get
    {
      if (this.alivePioneerPlusStatus == null)
      {
        SVClient.instance.RequestProductInformation("AlivePioneerPlus");
      }
      else if (this.alivePioneerPlusStatus.Value != ProductStatus.Pending)
      {
        return false;
      }
      var product = SVClient.instance.GetProduct("AlivePioneerPlus");
      this.alivePioneerPlusStatus = product.Status;
      return this.alivePioneerPlusStatus.Value == ProductStatus.Pending;
    }
  }

  private void SetCustomSettings(string workshopName, IDictionary<string, string> workshopAttributes, List<CustomWorkshops.PageSettings> settings)
  {
    titleText = workshopName;

    string introText = null;
    // With no attributes introText stays null, and the page uses the standard instruction text.
    workshopAttributes?.TryGetValue("IntroText", out introText);

    // An intro text depends on the product status, so the screen waits in WaitingForProductStatus
    // and PassUpdate calls this handler again once the status is known.
    if (!string.IsNullOrEmpty(introText) && this.PioneerPlusStatusPending)
    {
      delayedState = PageState.WaitingForProductStatus;
      return;
    }

    textBoxText = string.Empty;
    mainImage = null;
    // Each section's settings are wrapped in a row with its own toggle and time field; rows keep
    // references to the settings, so edits reach what Start passes on.
    customSettings = new List<PageSettings>();
    foreach (var s in settings)
    {
      customSettings.Add(new PageSettings(s));
    }

    // Reading Value is safe here because the property above stored a status whenever introText is
    // non-empty.
    if (!string.IsNullOrEmpty(introText) && this.alivePioneerPlusStatus.Value == ProductStatus.Registered)
    {
      MainText = introText;
    }
    else if (this.customSettings.Count != 1)
    {
      MainText = "You can disable sections by toggling the circular button, or adjust the length of sections by entering a time in seconds. Settings are saved when you press Start. Press Start to begin.";
    }
    else
    {
      MainText = "When you are finished with this workshop press the main menu button to end training. Press Start to begin.";
    }

    // The settings screen starts scrolled to the top.
    delayedState = PageState.CustomizingWorkshop;
    scrollPos = Vector2.zero;
  }


  private void SetCurrentPage(CustomWorkshops.Page page)
  {
    MainText = "";
    titleText = page.Name;

    // Only pages showing a remote web page need the subscription; every other page drops the scope
    // handle.
    if (page.useWebPage && !string.IsNullOrEmpty(page.WebPagePath))
    {
      if (this.alivePioneerPlusScopeHandle == null)
      {
        // The handle is held while such pages are shown and released when the page changes to one
        // without a remote page, or in CleanupPage.
        this.alivePioneerPlusScopeHandle = SVClient.instance.AcquireSubscriptionScopeHandle("AlivePioneerPlus");
      }

      if (this.PioneerPlusStatusPending)
      {
        if (licenseStatusAlert != null)
        {
          licenseStatusAlert.Hide();
          licenseStatusAlert = null;
        }

        // The wait state is set only once, so repeated calls while pending do not keep requesting
        // it.
        if (delayedState == null || delayedState.Value != PageState.WaitingForProductStatus)
        {
          delayedState = PageState.WaitingForProductStatus;
          GraphLayoutImpl.instance.AllowStatusAlert = false;
        }
        return;
      }

      // When the status is known but not registered, the alert is updated and the page waits
      // unless that update marked the status registered.
      if (this.alivePioneerPlusStatus.Value != ProductStatus.Registered)
      {
        this.UpdateLicenseStatusAlert();

        // Check here as well since the above method might change this.alivePioneerPlusStatus.Value
        if (this.alivePioneerPlusStatus.Value != ProductStatus.Registered)
        {
          if (delayedState == null || delayedState.Value != PageState.WaitingForProductStatus)
          {
            delayedState = PageState.WaitingForProductStatus;
            GraphLayoutImpl.instance.AllowStatusAlert = false;
          }
          return;
        }
      }
    }
    else
    {
      if (this.alivePioneerPlusScopeHandle != null)
      {
        this.alivePioneerPlusScopeHandle.Release();
        this.alivePioneerPlusScopeHandle = null;
      }
    }

    if (licenseStatusAlert != null)
    {
      licenseStatusAlert.Hide();
      licenseStatusAlert = null;
    }

    // currentPage changes only after the status checks, so a page that is held back does not
    // replace the page already shown.
    currentPage = page;

    bool mediaBell = CustomWorkshops.IsMeditationBellPage(currentPage);
    bool petalsOfLight = CustomWorkshops.IsPetalsOfLightPage(currentPage);

    // Left text will default to the help text for the meditation bell page. 
    // They can specify their own if they want by adding LeftText to the page tag.
    if (currentPage.LeftText != null || !mediaBell)
    {
      // A non-bell page with no LeftText gets a text box holding just a line break.
      textBoxText = currentPage.LeftText + "\n";
    }
    else
    {
      textBoxText = "This workshop allows you to play sounds under very specific physiological conditions.\n\n" +
        "For example, if you wanted to hear a sound when your average heart rate is below 70 bpm, and you have high smoothness, and low skin conductance, you would set the first line as follows (this plays the sound every 5 seconds):\n" +
        "Sound 1 plays if Average Heart Rate - Manual is below 70 for 5.0 seconds and if Heart Rate Smoothness is above 0.70 for 5.0 seconds and if SCL - Automatic is below 0.5 for 5.0 seconds.\n\n" +
        "The Full Monitoring graphs are useful to see the current values of all the measurements. Choose a Full Monitoring Graph from \"change graph\" on the secondary graphing screen.\n\n" +
        "Use the - Manual version of measurements (like Average Heart Rate - Manual) to specify an absolute value (70 beats per minute). The Manual measurements are shown in the Full Monitoring -> Absolute Values graphs.\n\n" +
        "Use the - Automatic version of measurements (like Average Heart Rate - Automatic) to specify a percentage, where 0.5 is 50% (midway between the starting and target). Alive continuously updates the starting and target values for Automatic measurements. The Automatic measurements are shown in the Full Monitoring -> Automatic Measurements graphs. These measurements range from 0 (low) to 1.0 (high), where (1.0 is higher Smoothness, heart rate, skin sweat, etc.).\n\n" +
        "The - Change measurements are shown in the Full Monitoring -> Absolute Change graphs. If Average Heart Rate - Change is 5.0, this means your current Average Heart Rate is 5 bpm higher than the average for the last 30 seconds.\n\n" +
        "The - Change Auto measurements are shown in the Full Monitoring -> Relative Change graphs. This value ranges between -1.0 and 1.0. For Average Heart Rate, 1.0 means your current HR is the highest it's been for the last 2 minutes. -1.0 means your current HR is the lowest it's been for the last 2 minutes. If your current HR is not changing, or arrives back to the average of the last 2 minutes, you would see a value of 0.\n";
    }

    MainText = currentPage.Text;

    // The bell object lives only while bell pages are shown and is reused across consecutive bell
    // pages.
    if (mediaBell)
    {
      if (meditationBell == null)
      {
        meditationBell = new MeditationBell();
      }
    }
    else if (meditationBell != null)
    {
      meditationBell.Dispose();
      meditationBell = null;
    }

    if (this.petalsOfLight != null)
    {
      this.petalsOfLight.SetActive(petalsOfLight);
    }

    if (this.petalsOfLightUI != null)
    {
      this.petalsOfLightUI.gameObject.SetActive(petalsOfLight);
    }

    // Image, video and main web page are only loaded when the page is neither a bell page nor a
    // Petals of Light page; the left web view and music are decided separately.
    LoadMedia(meditationBell == null && !petalsOfLight);

    // The working state takes effect on the next PassUpdate.
    delayedState = PageState.Working;

    textBoxShown = true;
    // The visibility toggle appears only when there is left text and both of its labels are given;
    // the text box starts hidden when the page asks for that.
    if (!string.IsNullOrEmpty(currentPage.LeftText) && !string.IsNullOrEmpty(currentPage.LeftTextVisibilityToggleOnText) && !string.IsNullOrEmpty(currentPage.LeftTextVisibilityToggleOffText))
    {
      textBoxShown = !currentPage.LeftTextVisibilityToggleDefaultIsOff;

      if (leftTextVisibilityToggle == null)
      {
        // The control panel returns an opaque handle, which later calls use to configure or remove
        // the element.
        this.leftTextVisibilityToggle = GraphLayoutImpl.instance.ControlPanelPrependElement<ToggleButtonElement>();

        var parameters = new ToggleButtonElement.Parameters
        {
          main = new PushButtonElement.Parameters
          {
            extra = new PushButtonElement.Parameters.Extra{
              Click = ToggleLeftTextVisibility
            },
            main = new TeldeTix.Widgets.Primitives.PushButton.Parameters
            {
              Text = RTLSupport.FixTextDirection(textBoxShown ? currentPage.LeftTextVisibilityToggleOnText : currentPage.LeftTextVisibilityToggleOffText),
              NormalIcon = TeldeTix.Resources.Load<Texture>("gui/bulb_off")
            }
          },
          extra = new TeldeTix.Widgets.Primitives.ToggleButton.Parameters.Extra{
            IconSelected = TeldeTix.Resources.Load<Texture>("gui/bulb_on")
          }
        };
        GraphLayoutImpl.instance.ControlPanelConfigureElement<ToggleButtonElement.Parameters>(leftTextVisibilityToggle, parameters);

        // A second configuration replaces the parameters with the black-background defaults for
        // push buttons, applied on top of the label and icons set above.
        parameters = (ToggleButtonElement.Parameters)GraphLayoutBase.GetPushButtonElementParametersByBackgroundType(PushButton.BackgroundType.Black);
        GraphLayoutImpl.instance.ControlPanelConfigureElement<ToggleButtonElement.Parameters>(leftTextVisibilityToggle, parameters);

        // The toggle's On or Off state matches whether the text box starts shown.
        GraphLayoutImpl.instance.ControlPanelSetElementState(leftTextVisibilityToggle, textBoxShown ? TeldeTix.Widgets.Primitives.ToggleButton.State.On : TeldeTix.Widgets.Primitives.ToggleButton.State.Off);
      }
    }
    else if (this.leftTextVisibilityToggle != null)
    {
      GraphLayoutImpl.instance.ControlPanelRemoveElement(this.leftTextVisibilityToggle);
      this.leftTextVisibilityToggle = null;
    }

    // Back shows only when the page allows it and CustomWorkshops has a previous page.
    GraphLayoutImpl.instance.PageNav.PrevPageButtonShown = currentPage.ShowBackButton && Singleton<CustomWorkshops>.Instance.CanLoadPrevPage();
    // Next is hidden for required pages and for workshops with a single page.
    GraphLayoutImpl.instance.PageNav.NextPageButtonShown = !currentPage.IsRequired && Singleton<CustomWorkshops>.Instance.PageCount != 1;
    GraphLayoutImpl.instance.PageNav.NextPageButtonDisabled = currentPage.DisableNextButton;
    GraphLayoutImpl.instance.AllowStatusAlert = true;

    // A full relayout picks up the new text, media and buttons before the page is confirmed.
    GraphLayoutImpl.instance.LayoutAll();

    // Confirming comes last, after the page is fully set up.
    Singleton<CustomWorkshops>.Instance.ConfirmCurrentPageLoaded();
  }

  private void UpdateLicenseStatusAlert()
  {
    // Registered and pending statuses show no alert; any other status is checked against the
    // pausing status.
    var status = this.alivePioneerPlusStatus ?? ProductStatus.Pending;
    if (status == ProductStatus.Registered || status == ProductStatus.Pending)
    {
      if (licenseStatusAlert != null)
      {
        licenseStatusAlert.Hide();
        licenseStatusAlert = null;
      }
    }
    else
    {
      // The alert only appears when the licence or online-service status is pausing; others are ignored.
      // It is rebuilt only when its caption or text change, which avoids flicker from showing it
      // again every call.
      if (StatusAlert.GetStatusAsPausing(~(StatusAlert.StatusIgnoreFlags.IgnoreLicenseStatus | StatusAlert.StatusIgnoreFlags.IgnoreAliveOnlineError)) == -1)
      {
        string deviceString = StatusAlert.GetDeviceString(~(StatusAlert.StatusIgnoreFlags.IgnoreLicenseStatus | StatusAlert.StatusIgnoreFlags.IgnoreAliveOnlineError));
        string statusString = StatusAlert.GetStatusString(~(StatusAlert.StatusIgnoreFlags.IgnoreLicenseStatus | StatusAlert.StatusIgnoreFlags.IgnoreAliveOnlineError));

        if ((licenseStatusAlert == null) || (lastLicenseStatusName != deviceString) || (lastLicenseStatusDescription != statusString))
        {
          if (licenseStatusAlert != null)
          {
            licenseStatusAlert.Hide();
          }

          // The dialog has no buttons, so it closes only through Hide or its action; the action
          // clears the field so a later call builds a new alert.
          licenseStatusAlert = new MessageBox(new MessageBoxParameters{
            Caption = deviceString,
            Text = statusString,
            DialogWindowType = DialogWindow.Type.NoButtons,
            TextAlignment = TextAnchor.MiddleCenter,
            Action = (btn) => {
              licenseStatusAlert = null;
            }
          });
          
          licenseStatusAlert.Show();

          lastLicenseStatusName = deviceString;
          lastLicenseStatusDescription = statusString;
        }
      }
      else if (licenseStatusAlert != null)
      {
        // When no pausing status remains, an open alert is closed and the status is treated as
        // registered, which lets SetCurrentPage's second check pass; with no alert open the status
        // stays as it is.
        licenseStatusAlert.Hide();
        licenseStatusAlert = null;
        this.alivePioneerPlusStatus = ProductStatus.Registered;
      }
    }
  }

  private void ToggleLeftTextVisibility()
  {
    // Flips the text box and relabels the control-panel toggle with the matching on or off text.
    textBoxShown = !textBoxShown;

    if (leftTextVisibilityToggle != null)
    {
      GraphLayoutImpl.instance.ControlPanelConfigureElement<TeldeTix.Widgets.Primitives.PushButton.Parameters>(leftTextVisibilityToggle, new TeldeTix.Widgets.Primitives.PushButton.Parameters{ Text = RTLSupport.FixTextDirection(textBoxShown ? currentPage.LeftTextVisibilityToggleOnText : currentPage.LeftTextVisibilityToggleOffText) });
    }
  }

  private void EnableLeftWebPlayer(bool enable)
  {
    if (!enable && leftWebView != null)
    {
      // Before it is hidden, the left browser loads an empty page so the previous page stops.
      leftWebView.WebView.LoadHtml("\r\n  <!DOCTYPE html>\r\n  <html>\r\n  </html>");
    }

    if (mediaParent == null)
    {
      mediaParent = GameObject.Find("MediaParent").transform;
    }
    // On macOS the views sit under the renderer's own parent once it exists; otherwise they are
    // found under MediaParent.
    var go = (webViewRenderer?.WebViewsParent ?? mediaParent).Find("LeftWebViewTransform").gameObject;
    if (enable)
    {
      // Clearing the flag lets PassUpdate load the left page once the browser is initialized.
      leftWebInitialized = false;
      if (leftWebView == null)
      {
        leftWebView = go.GetComponent<CanvasWebViewPrefab>();
        leftWebViewTransform = leftWebView.GetComponent<RectTransform>();
        guiNeedsLayout = true;
        if (leftWebView == null)
          Debug.LogError("Missing Left CanvasWebViewPrefab object in scene");

        // The message handler is attached only after initialization, since the browser's WebView
        // object exists only then.
        leftWebView.Initialized += (sender, e) =>
        {
          leftWebView.WebView.MessageEmitted += WebView_MessageEmitted;
        };

        if (currentPage.LeftLocalWebPagePath != null)
        {
          // On first creation the page is given as the initial URL, and the flag is set again so
          // PassUpdate does not load it a second time.
          leftWebView.InitialUrl = currentPage.LeftLocalWebPagePath + StringReplacementsAsGet();
          leftWebInitialized = true;
        }
        else
        {
          leftWebView.InitialUrl = "about:blank";
        }
      }
    }
    // The object is shown or hidden last, after any component setup.
    go.SetActive(enable);
  }

  private void EnableMediaPlayer(bool enable)
  {
    if (!enable && mediaPlayer != null)
    {
      // Stopping first keeps a hidden player from playing on.
      mediaPlayer.Stop();
    }

    if (mediaParent == null)
    {
      mediaParent = GameObject.Find("MediaParent").transform;
    }
    // The player object and its video surface are switched together.
    mediaParent.Find("MediaPlayer").gameObject.SetActive(enable);
    mediaParent.Find("VideoTransform").gameObject.SetActive(enable);
    if (enable)
    {
      if (mediaPlayer == null)
      {
        // The first AVPro MediaPlayer under MediaParent is cached along with the video surface's
        // RectTransform, and a relayout is requested so the surface gets placed.
        mediaPlayer = mediaParent.GetComponentInChildren<MediaPlayer>();  // getting the first asset with AVPro video
        mediaPlayerTransform = mediaParent.Find("VideoTransform").GetComponent<RectTransform>();
        guiNeedsLayout = true;
        if (mediaPlayer == null)
          Debug.LogError("Missing AVPro Media Player object in scene");
      }
      Debug.Log(mediaPlayer.MediaPath.Path + " " + currentPage.MediaFilePath);
      // The file is reopened and played unless the player loops and already holds this path, so a
      // looping clip shared by consecutive pages keeps playing without restarting.
      if (!mediaPlayer.Loop || mediaPlayer.MediaPath.Path != currentPage.MediaFilePath)
      {
        mediaPlayer.OpenMedia(MediaPathType.AbsolutePathOrURL, currentPage.MediaFilePath, true);
        mediaPlayer.Play();
      }
    }
  }

  private void WebView_MessageEmitted(object sender, EventArgs<string> e)
  {
    var message = e.Value;
    // Every bridge message is JSON with a type field; the payload is read according to that type.
    var type = JsonUtility.FromJson<Vuplex.WebView.Internal.BridgeMessage>(message).type;
    switch (type)
    {
      case "jumpToID":
        var pageID = Vuplex.WebView.Internal.StringBridgeMessage.ParseValue(message);
        Singleton<CustomWorkshops>.Instance.LoadPageByID(pageID);
        break;
      case "setStringReplacement":
        var value = Vuplex.WebView.Internal.StringBridgeMessage.ParseValue(message);
        // The value must be name|value, such as __0__|Dog; anything without exactly one separator,
        // or a name without "__", is logged and ignored.
        var nameAndValue = value.Split('|');
        if(nameAndValue.Length!=2)
        {
          Debug.LogError("setStringReplacement must pass value with pipe separation e.g. __0__|Dog");
          return;
        }
        else if(!nameAndValue[0].Contains("__"))
        {
          Debug.LogError("String replacements must contain '__' like '__0__'");
          return;
        }
        else if(String.Equals(nameAndValue[0], "__DisableNext__", StringComparison.OrdinalIgnoreCase))
        {
          // The special name __DisableNext__ sets the Next button's disabled state and the page's
          // flag instead of storing a replacement; "true" in any case disables it, and any other
          // value enables Next and allows advancing.
          GraphLayoutImpl.instance.PageNav.NextPageButtonDisabled = currentPage.DisableNextButton = String.Equals(nameAndValue[1], "true", StringComparison.OrdinalIgnoreCase);
          if(!currentPage.DisableNextButton)
          {
            Singleton<CustomWorkshops>.Instance.EnableAdvance();
          }
          return;
        }
        // Stored replacements are appended to local page addresses through
        // StringReplacementsAsGet.
        Singleton<CustomWorkshops>.Instance.SetStringReplacement(nameAndValue[0], nameAndValue[1]);
        break;
      case "ACTIVE_ELEMENT_TYPE_CHANGED":
        var activeElementType = Vuplex.WebView.Internal.StringBridgeMessage.ParseValue(message);
        // Only a text input focused in the main web view counts as editing; any other change, or
        // one from the left view, clears the flag and lets the space bar advance again.
        if (webView != null && sender == webView.WebView && activeElementType == "TEXT_INPUT")
        {
          webViewEditingText = true;
        }
        else
        {
          webViewEditingText = false;
        }
        break;
      default:
        // Unknown message types are logged with the full message and otherwise ignored.
        Debug.LogError("Unknown message type received: " + type + " in " + message);
        break;
    }
  }

  private void EnableWebPlayer(bool enable)
  {
    if (!enable && webView != null)
    {
      // Before it is hidden, the browser loads an empty page so sound or video in the old page
      // stops.
      webView.WebView.LoadHtml("\r\n  <!DOCTYPE html>\r\n  <html>\r\n  </html>");
    }
    if (mediaParent == null)
    {
      mediaParent = GameObject.Find("MediaParent").transform;
    }
    var go = (webViewRenderer?.WebViewsParent ?? mediaParent).Find("WebViewTransform").gameObject;
    if (enable)
    {
      // Clearing the flag makes PassUpdate load the page's HTML, URL or local page once the
      // browser is initialized.
      webInitialized = false;
      if (webView == null)
      {
        webView = go.GetComponent<CanvasWebViewPrefab>();
        webViewTransform = webView.GetComponent<RectTransform>();
        guiNeedsLayout = true;
        if (webView == null)
          Debug.LogError("Missing CanvasWebViewPrefab object in scene");

        webView.Initialized += (sender, e) =>
        {
          webView.WebView.MessageEmitted += WebView_MessageEmitted;
        };

        webViewEditingText = false;
        // On first creation the initial URL follows the same order as PassUpdate; inline HTML
        // starts from a blank page and is loaded afterwards.
        if (currentPage.HTML != null)
        {
          webView.InitialUrl = "about:blank";
        }
        else if (currentPage.WebPagePath != null)
        {
          webView.InitialUrl = currentPage.WebPagePath;
        }
        else if (currentPage.LocalWebPagePath != null)
        {
          webView.InitialUrl = currentPage.LocalWebPagePath + StringReplacementsAsGet();
        }
        else
        {
          webView.InitialUrl = "about:blank";
        }
      }
    }
    else
    {
      // A hidden web view cannot hold text focus, so the editing flag is cleared and the space bar
      // works again.
      this.webViewEditingText = false;
    }
    go.SetActive(enable);
  }


  private void ZoomWebPage()
  {
    Debug.Log("Changing web page resolution from " + webView.Resolution.ToString() + " to " + currentPage.WebPageZoom.ToString());
    // A zoom of 0 keeps the browser's current resolution.
    if (currentPage.WebPageZoom != 0)
      webView.Resolution = currentPage.WebPageZoom;
  }

  private void EnableMusic(bool enable)
  {
    if (mediaParent == null)
    {
      mediaParent = GameObject.Find("MediaParent").transform;
    }

    GameObject musicGO = mediaParent.Find("Music").gameObject;
    if (musicGO != null)
    {
      // The music object is only switched when its active state differs from the one wanted.
      if (musicGO.activeInHierarchy != enable)
      {
        musicGO.SetActive(enable);
      }
      if (musicAudioSource == null)
      {
        // The AudioSource is cached on first use; PassUpdate sets its volume from the reward when
        // the page uses music feedback.
        musicAudioSource = musicGO.GetComponent<AudioSource>();
      }
      if (musicAudioSource == null)
      {
        Debug.LogError("Missing AudioSource in Music object in scene");
      }
    }
    else
    {
      Debug.LogError("Missing Music object in scene");
    }
  }

  private IEnumerator ShowHTMLWhenReady()
  {
    // Polls every 0.2 seconds until the browser object exists, then loads the page's inline HTML.
    while (webView.WebView == null)
    {
      yield return new WaitForSeconds(0.2f);
    }
    webView.WebView.LoadHtml(currentPage.HTML);
    yield return 0;
  }

  private void LoadMedia(bool enableMainContentMedia)
  {
    // Main content follows an order of precedence: image, then video, then web page; each one that
    // takes the area clears enableMainContentMedia so the later ones stay off.
    if (enableMainContentMedia && !string.IsNullOrEmpty(currentPage.ImageFilePath))
    {
      if (currentPage.IsImageFromResources)
      {
        mainImage = TeldeTix.Resources.Load<Texture>(currentPage.ImageFilePath);
        enableMainContentMedia = false;
      }
      else
      {
        byte[] fileData = File.Exists(currentPage.ImageFilePath) ? File.ReadAllBytes(currentPage.ImageFilePath) : null;
        // The 2x2 texture is a placeholder; LoadImage resizes it to the decoded image, and on
        // failure the flag stays set so a video or web page can still fill the area.
        var tex = new Texture2D(2, 2);
        if (fileData != null && tex.LoadImage(fileData))
        {
          mainImage = tex;
          enableMainContentMedia = false;
        }
        else
        {
          Debug.LogError("Can't load image file " + currentPage.ImageFilePath);
        }
      }
    }
    else
    {
      // Without an image path, or when main content media is off, any previous image is removed.
      mainImage = null;
    }

    EnableMediaPlayer(enableMainContentMedia && !string.IsNullOrEmpty(currentPage.MediaFilePath));
    // If the player was activated, the web page is skipped.
    enableMainContentMedia = enableMainContentMedia && (mediaPlayer == null || !mediaPlayer.isActiveAndEnabled);
    EnableWebPlayer(enableMainContentMedia && (!string.IsNullOrEmpty(currentPage.WebPagePath) || !string.IsNullOrEmpty(currentPage.LocalWebPagePath) || !string.IsNullOrEmpty(currentPage.HTML)));
    enableMainContentMedia = enableMainContentMedia && (webView == null || !webView.isActiveAndEnabled);
    // The left web view and music are independent of the main content choice.
    EnableLeftWebPlayer(!currentPage.HideLeftText && !string.IsNullOrEmpty(currentPage.LeftLocalWebPagePath));
    EnableMusic(!string.IsNullOrEmpty(currentPage.MusicFilePath));

    if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
    {
      // On macOS the web view camera runs only while either web view is active.
      this.EnableWebViewRenderer((this.webView != null && this.webView.isActiveAndEnabled) || (this.leftWebView != null && this.leftWebView.isActiveAndEnabled));
    }
  }

  private void EnableWebViewRenderer(bool enable)
  {
    if (enable)
    {
      if (this.webViewRenderer == null)
      {
        // An existing camera object is reused; otherwise one is created with a Camera and the
        // renderer component.
        var webViewRendererGO = GameObject.Find("WebView Camera");
        if (webViewRendererGO == null)
        {
          webViewRendererGO = new GameObject("WebView Camera");
          webViewRendererGO.AddComponent<Camera>();
          webViewRendererGO.AddComponent<OSXWebViewRenderer>();
        }

        this.webViewRenderer = webViewRendererGO.GetComponent<OSXWebViewRenderer>();

        if (mediaParent == null)
        {
          mediaParent = GameObject.Find("MediaParent").transform;
        }

        // Both web views are handed to the renderer, taken from the scene when this page has not
        // cached them yet.
        CanvasWebViewPrefab[] webViews = { this.webView ?? mediaParent.Find("WebViewTransform").GetComponent<CanvasWebViewPrefab>(), this.leftWebView ?? mediaParent.Find("LeftWebViewTransform").GetComponent<CanvasWebViewPrefab>() };
        this.webViewRenderer.WebViews = webViews;
      }

      this.webViewRenderer.gameObject.SetActive(true);
    }
    else
    {
      if (this.webViewRenderer != null)
      {
        this.webViewRenderer.gameObject.SetActive(false);
      }
    }
  }

  private void InitPetalsOfLight()
  {
    if (mediaParent == null)
    {
      mediaParent = GameObject.Find("MediaParent").transform;
    }

    // The UI surface is optional; without it the scene object's camera is not looked up and
    // LayoutPetalsOfLight does nothing.
    var petalsOfLightTransform = mediaParent.Find("Petals of Light");
    if (petalsOfLightTransform != null)
    {
      petalsOfLightUI = petalsOfLightTransform.GetComponent<RectTransform>();
    }

    // The scene object is looked up by name among the active scene's root objects.
    this.petalsOfLight = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects().Where(o => o.name == "Petals of Light").FirstOrDefault();
    if (this.petalsOfLight != null && this.petalsOfLightUI != null)
    {
      // Inactive children are included, so the camera is found even while the scene is switched
      // off.
      this.petalsOfLightCamera = this.petalsOfLight.GetComponentsInChildren<Camera>(true).FirstOrDefault();
    }
  }

  private void LayoutPetalsOfLight(Rect mainContentRect)
  {
    // Layout only happens while the surface is active, which SetCurrentPage decides per page.
    if (this.petalsOfLightUI != null && this.petalsOfLightCamera != null && this.petalsOfLightUI.gameObject.activeSelf)
    {
      this.petalsOfLightUI.anchorMax = this.petalsOfLightUI.anchorMin = this.petalsOfLightUI.pivot = new Vector2(0f, 1f);
      this.petalsOfLightUI.anchoredPosition = new Vector2(mainContentRect.x, -mainContentRect.y);
      this.petalsOfLightUI.sizeDelta = mainContentRect.size;

      // The render texture is rebuilt only when missing or when the area size changed, releasing
      // the old one first.
      if (this.petalsOfLightCamera.targetTexture == null || this.petalsOfLightCamera.targetTexture.width != mainContentRect.width || this.petalsOfLightCamera.targetTexture.height != mainContentRect.height)
      {
        if (this.petalsOfLightCamera.targetTexture != null)
        {
          this.petalsOfLightCamera.targetTexture.Release();
        }

        // The texture matches the floored area size with a 24-bit depth buffer and is shown on the
        // surface through an unlit material.
        this.petalsOfLightCamera.targetTexture = new RenderTexture(Mathf.FloorToInt(mainContentRect.width), Mathf.FloorToInt(mainContentRect.height), 24);
        var rawImage = this.petalsOfLightUI.GetComponent<RawImage>();
        rawImage.texture = this.petalsOfLightCamera.targetTexture;
        rawImage.material = new Material(Shader.Find("Unlit/Texture"));
        rawImage.material.mainTexture = rawImage.texture;
      }
    }
  }

  public override void LayoutAll(Rect _textBoxRect, Rect _mainContentRect, Rect _titleRect, float _textMargin)
  {
    if (currentPage.HideLeftText)
    {
      // Hiding the left text gives its space to the main content: with the text box at x 20 and
      // main content spanning 300 to 1000, main content becomes x 20 with width 980.
      _mainContentRect.width = _mainContentRect.xMax - _textBoxRect.xMin;
      _mainContentRect.x = _textBoxRect.x;
      _textBoxRect.size = Vector2.zero;
    }

    if(currentPage.MainContentOverlapsButtons) {
      // Pages that overlap the buttons get the control-panel height added before the base layout
      // runs.
      _mainContentRect.height += GraphLayoutImpl.instance.ControlPanelRect.height;
    }

    base.LayoutAll(_textBoxRect, _mainContentRect, _titleRect, _textMargin);
  }

  /// <summary>
  /// Loading and WaitingForProductStatus show the loading label, CustomizingWorkshop the settings
  /// screen, and Working a workshop page.
  /// </summary>
  enum PageState
  {
    Loading,
    WaitingForProductStatus,
    CustomizingWorkshop,
    Working
  }

  /// <summary>
  /// One row of the settings screen: a toggle that turns a section on or off and, when the section
  /// has a time, a text field in seconds with a label; edits go straight into the wrapped settings
  /// object.
  /// </summary>
  private class PageSettings
  {
    public CustomWorkshops.PageSettings Settings
    {
      get
      {
        return this.settings;
      }
    }

    public PageSettings(CustomWorkshops.PageSettings settings)
    {
      this.settings = settings;

      var pageToggleButtonParams = new TeldeTix.Widgets.Primitives.ToggleButton.Parameters {
        main = new TeldeTix.Widgets.Primitives.PushButton.Parameters {
          Text = RTLSupport.FixTextDirection(settings.PageName),
          NormalIcon = TeldeTix.Resources.Load<Texture>("gui/bulb_off"),
          NormalTextColor = new Color(0.247f, 0.247f, 0.247f, 0.7f),
          HoverTextColor = new Color(0.247f, 0.247f, 0.247f, 1),
          ContentAlignment = TextAnchor.UpperLeft,
          IconScaleFactor = 2f,
          ScaleFactor = 1f / 3f
        },
        extra = new TeldeTix.Widgets.Primitives.ToggleButton.Parameters.Extra {
          IconSelected = TeldeTix.Resources.Load<Texture>("gui/bulb_on"),
          TextColorSelected = new Color(0.247f, 0.247f, 0.247f, 1f),
        }
      };
      this.pageToggleButton = new TeldeTix.Widgets.Primitives.ToggleButton();
      // The toggle starts from the section's saved enabled flag.
      this.pageToggleButton.CurrentState = settings.IsEnabled ? TeldeTix.Widgets.Primitives.ToggleButton.State.On : TeldeTix.Widgets.Primitives.ToggleButton.State.Off;
      this.pageToggleButton.Configure(pageToggleButtonParams);
    }

    public LayoutResult Layout(Vector2 pos, float? pageNameMaxWidth, float totalMaxWidth, int fontSize)
    {
      // Returns the row's total size, the name width it used and the font size it chose, so
      // LayoutCustomSettings can align all rows.
      LayoutResult result;

      // The font is fixed at the given size, and the size that fit is written back to the button
      // as both limits.
      var size = pageToggleButton.GetSizeThatFits(pageNameMaxWidth, null, fontSize, fontSize, out result.fontSize);
      this.pageToggleButton.Configure(new TeldeTix.Widgets.Primitives.PushButton.Parameters
      {
        FontMinSize = result.fontSize,
        FontMaxSize = result.fontSize
      });

      // The time field is sized to hold five digits in the shared text-field style.
      var timeDetails = SimpleButton.CalcTextSize(this.pageTimeStyle.Internal, "11111");
      var secondsLabelDetails = this.pageToggleButton.CalcTextSize("seconds");

      // In the measuring pass, with no width given, the name takes its fitted width.
      result.pageNameMaxWidth = pageNameMaxWidth ?? size.x;
      float totalWidth = result.pageNameMaxWidth + horizontalMargin + timeDetails.contentSize.x + horizontalMargin + secondsLabelDetails.contentSize.x;
      // If the row is too wide, the name absorbs the excess: name 200, time 60, label 70 and
      // margins of 10 give 350; with a limit of 300 the name is cut to 150 and the font may shrink
      // to fit.
      if (totalWidth > totalMaxWidth)
      {
        result.pageNameMaxWidth -= totalWidth - totalMaxWidth;
        size = pageToggleButton.GetSizeThatFits(result.pageNameMaxWidth, null, null, fontSize, out result.fontSize);
        this.pageToggleButton.Configure(new TeldeTix.Widgets.Primitives.PushButton.Parameters
        {
          FontMinSize = result.fontSize,
          FontMaxSize = result.fontSize
        });
        secondsLabelDetails = this.pageToggleButton.CalcTextSize("seconds");
        if (pageNameMaxWidth == null)
        {
          // In the measuring pass the name width becomes the width that actually fit after
          // shrinking.
          result.pageNameMaxWidth = size.x;
        }
        totalWidth = result.pageNameMaxWidth + horizontalMargin + timeDetails.contentSize.x + horizontalMargin + secondsLabelDetails.contentSize.x;
      }

      // The row is centred in the available width.
      pos.x += (totalMaxWidth - totalWidth) / 2;
      this.pageToggleButton.AnchorOrigin = pos;
      this.pageToggleButton.Size = new Vector2(result.pageNameMaxWidth, size.y);
      // The time field and the seconds label follow the toggle left to right, aligned to its text
      // line.
      this.timeRect = this.pageToggleButton.AlignText(this.pageToggleButton.Frame.xMax + horizontalMargin, timeDetails);
      this.secondsLabelRect = this.pageToggleButton.AlignText(this.timeRect.xMax + horizontalMargin, secondsLabelDetails);

      // The row height is the tallest of the toggle, field and label.
      var maxHeight = Mathf.Max(this.pageToggleButton.Size.y, this.timeRect.height, this.secondsLabelRect.height);

      result.totalSize.x = totalWidth;
      result.totalSize.y = maxHeight;
      return result;
    }

    public struct LayoutResult
    {
      public Vector2 totalSize;
      public float pageNameMaxWidth;
      public int fontSize;
    }

    public void PassOnGUI()
    {
      // Pressing the toggle copies its new state into the section's enabled flag.
      var state = pageToggleButton.Render();
      if (state == ButtonState.Pressed)
      {
        this.settings.IsEnabled = (this.pageToggleButton.CurrentState == TeldeTix.Widgets.Primitives.ToggleButton.State.On);
      }
      if (this.settings.PageTime != null)
      {
        Color textColor = Color.black;
        // A disabled section's time is drawn at 70% opacity unless its toggle is hovered; the
        // shared style is set back to black afterwards for the next row.
        if (!this.settings.IsEnabled && state != ButtonState.Hovered)
        {
          textColor.a = 0.7f;
          pageTimeStyle.normal.textColor = textColor;
          pageTimeStyle.focused.textColor = textColor;
          pageTimeStyle.hover.textColor = textColor;
          pageTimeStyle.active.textColor = textColor;
        }

        // The text cursor takes the same colour as the text, and the skin's colour is restored
        // afterwards.
        var origCursorColor = GUI.skin.settings.cursorColor;
        GUI.skin.settings.cursorColor = textColor;

        // The key-down check is taken before the field, since a field that handles the key marks
        // the event as used.
        bool wasKeyDown = Event.current.isKey && Event.current.type == EventType.KeyDown;
        var fieldText = GUI.TextField(this.timeRect, this.settings.PageTime.Value.ToString("F0"), this.pageTimeStyle.Internal);
        if (wasKeyDown && Event.current.type == EventType.Used)
        {
          float value;
          if (float.TryParse(fieldText, out value))
          {
            // Typed text is parsed as a number, rounded and clamped: "12.6" becomes 13, "-4"
            // becomes 0, and text that does not parse leaves the time unchanged.
            this.settings.PageTime = value > 0 ? Mathf.RoundToInt(value) : 0;
          }
          Event.current.Use();
          // The field is drawn again with the stored whole number, so the shown text matches what
          // will be saved.
          GUI.TextField(this.timeRect, this.settings.PageTime.Value.ToString("F0"), this.pageTimeStyle.Internal);
        }
        GUI.skin.settings.cursorColor = origCursorColor;

        if (!this.settings.IsEnabled && state != ButtonState.Hovered)
        {
          pageTimeStyle.normal.textColor = Color.black;
          pageTimeStyle.focused.textColor = Color.black;
          pageTimeStyle.hover.textColor = Color.black;
          pageTimeStyle.active.textColor = Color.black;
        }

        pageToggleButton.DrawText(this.secondsLabelRect, "seconds", state);
      }
    }

    private CustomWorkshops.PageSettings settings;
    private Rect timeRect, secondsLabelRect;
    private readonly TeldeTix.Widgets.Primitives.ToggleButton pageToggleButton;
    private const float horizontalMargin = 10;
    /// <summary>
    /// Given by the owning page before layout; the row changes its text colours while drawing and
    /// resets them.
    /// </summary>
    public TeldeTix.UnityEngine.GUIStyle pageTimeStyle;
  }

  private const float scrollBarWidth = 16;
  private const float verticalMargin = 5f;

  private const float buttonsMargin = 2f;
  /// <summary>
  /// The bottom buttons are drawn at 1/1.8 of their natural size.
  /// </summary>
  private const float bottomButtonScaleFactor = 1f / 1.8f;
  private const int defaultFontSize = 18;
  private const int goNogoStartWithPracticeButtonFontSize = 22;

  /// <summary>
  /// Changed only in PassUpdate, from delayedState.
  /// </summary>
  private PageState currentState;
  /// <summary>
  /// Next state set by handlers and buttons; null when no change is waiting.
  /// </summary>
  private PageState? delayedState;
  /// <summary>
  /// Null until the product status is first read; Pending until it is settled.
  /// </summary>
  private ProductStatus? alivePioneerPlusStatus;
  private ISubscriptionScopeHandle alivePioneerPlusScopeHandle;
  private DialogWindowUtils.MessageBox licenseStatusAlert;
  /// <summary>
  /// Caption and text of the alert last shown, compared to avoid rebuilding an unchanged alert.
  /// </summary>
  private string lastLicenseStatusName = "";
  private string lastLicenseStatusDescription = "";
  private TeldeTix.UnityEngine.GUIStyle loadingTextStyle = new TeldeTix.UnityEngine.GUIStyle();
  readonly string loadingText = "loading, please wait...";

  private TeldeTix.UnityEngine.GUIStyle pageTimeStyle;
  private TeldeTix.UnityEngine.GUIStyle bottomButtonStyle;
  private Rect loadingRect;

  private MeditationBell meditationBell;

  /// <summary>
  /// Opaque control-panel handle for the left-text toggle; null when the page shows none.
  /// </summary>
  private object leftTextVisibilityToggle;

  // media player
  private Transform mediaParent;
  private RectTransform mediaPlayerTransform;
  private MediaPlayer mediaPlayer;

  // web player
  private RectTransform webViewTransform;
  private CanvasWebViewPrefab webView;
  /// <summary>
  /// Starts true so PassUpdate loads nothing until EnableWebPlayer clears it.
  /// </summary>
  private bool webInitialized = true;
  private bool webViewEditingText = false;
  private RectTransform leftWebViewTransform;
  private CanvasWebViewPrefab leftWebView;
  /// <summary>
  /// Same as webInitialized, for the left web view.
  /// </summary>
  private bool leftWebInitialized = true;

  private AudioSource musicAudioSource;

  private static bool setStaticSettings;
  /// <summary>
  /// Rows of the settings screen, rebuilt on each SetCustomSettings call.
  /// </summary>
  private List<PageSettings> customSettings;
  private Vector2 scrollPos = Vector2.zero;

  // Load defaults button
  private SimpleButton loadDefaultsButton;
  private SimpleButton.LayoutDetails loadDefaultsButtonLayoutDetails;

  // Start button
  private SimpleButton startButton;
  private SimpleButton.LayoutDetails startButtonLayoutDetails;

  // 'Review Prior Results' button
  private SimpleButton reviewGoNogoResultsButton;
  private SimpleButton.LayoutDetails reviewGoNogoResultsButtonDetails;

  private TeldeTix.Widgets.Primitives.ToggleButton goNogoStartWithPracticeButton;

  private object disableSensorErrorsButton;
  private Rect scrollRect;
  private Rect scrollAreaRect;
  /// <summary>
  /// The page shown while working; set only after its product check in SetCurrentPage.
  /// </summary>
  protected CustomWorkshops.Page currentPage;

  /// <summary>
  /// Graph visibility and manager use from before InitPage, restored in CleanupPage.
  /// </summary>
  private bool bottomGraphsWereShownBefore;
  private bool bottomGraphsManagerWasUsedBefore;

  private GameObject petalsOfLight;
  private Camera petalsOfLightCamera;
  private RectTransform petalsOfLightUI;

  private OSXWebViewRenderer webViewRenderer;
}
