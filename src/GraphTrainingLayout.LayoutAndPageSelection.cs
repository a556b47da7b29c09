/*
 * Lays out the graphing screen from the current window size and switches which graph page is
 * shown. LayoutAll derives window-space rects for the numbers strip, bottom graphs, HRV slider,
 * main graph area and control panel, then hands them to child graphs, buttons, the tab background
 * and the current page object. SelectPage checks registration and feedback availability, tears
 * down the old page object, creates and starts the new one, and decides whether the bottom graphs
 * are forced hidden, restored or left to the user's choice. The SessionTime and HRVAverage setters
 * only store text and set flag bits, which ProcessLayoutFlags later applies and clears;
 * ProcessGUIFlags does the same for deferred positioning. OnApplicationQuit finalizes or stops the
 * session and releases the page object and its subscription handle.
 */
using System;
using System.Linq;
using System.Reflection;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.Compat.UnityEngine;
using UnityEngine;

public partial class GraphTrainingLayout : MonoBehaviour
{
    /// <summary>
    /// Recomputes every rect from scratch, in dependency order: the numbers strip first because the
    /// bottom graph, HRV and main rects all derive from it, and the main graph rect last because it
    /// depends on where the toggle button lands.
    /// </summary>
    public void LayoutAll()
    {
        numbersHRUnitsText.fontSize = 9;
        numbersPacerUnitsText.fontSize = 9;

        // Runs before the three getters so the extra width and standard sizes are read after the
        // resize handling.
        WindowLayout.Instance.OnWindowResize();
        int extraWidth = WindowLayout.Instance.GetExtraWidth();
        int standardScreenWidth = WindowLayout.Instance.GetStandardWidth();
        int standardScreenHeight = WindowLayout.Instance.GetStandardHeight();

        // rects in window space (top-left is zero)

        float bottomGraphPercentX = 1 - (numbersPercentX + hrvPercentX);

        // Sizes come from the standard screen size times a percentage, floored to whole pixels;
        // for example a standard width of 1000 with numbersPercentX 0.2 gives a width of 200.
        numbersRect = new Rect(0, 0, Mathf.Floor(standardScreenWidth * numbersPercentX), Mathf.Floor(standardScreenHeight * numbersPercentY));
        // y = visibility * h - h, so at visibility 1 the strip sits at 0 and at visibility 0 it is
        // a full height off screen; with height 100 and visibility 0.5, y is -50.
        numbersRect.y = bottomGraphsVisibilityPercent * numbersRect.height - numbersRect.height;
        // The bottom graph takes the width fraction left over after the numbers and HRV shares;
        // with 0.2 and 0.15 that is 0.65, so 650 of a standard 1000 pixels, plus the extra width.
        float bSubWha = standardScreenWidth * bottomGraphPercentX;
        bottomGraphRect = new Rect(numbersRect.width, numbersRect.y, Mathf.Floor(bSubWha + extraWidth), numbersRect.height);
        // The HRV area takes whatever remains of the real Screen.width, so flooring and extra
        // width are absorbed here rather than in the other two rects.
        hrvRect = new Rect(bottomGraphRect.x + bottomGraphRect.width, numbersRect.y, Screen.width - bottomGraphRect.x - bottomGraphRect.width, numbersRect.height);
        // Uses the strip height rather than its slid y, so the main area does not move while the
        // bottom graphs animate.
        mainRect = new Rect(0, numbersRect.height, Screen.width, Screen.height - numbersRect.height);

        numbersBackground.pixelInset = numbersRect;

        // numbers

        float halfNumbersHeight = numbersRect.height / 2;

        // Splits the numbers strip into two halves: the HR half is shifted by half the height;
        // with height 100 it gets y + 50 and height 50.
        numbersHRRect = numbersRect;
        numbersHRRect.height -= halfNumbersHeight;
        numbersHRRect.y += halfNumbersHeight;

        // The pacer half copies the HR half and is moved back by its height, so it covers the
        // other 50 pixels starting at the strip's y.
        numbersPacerRect = numbersHRRect;
        numbersPacerRect.y -= numbersHRRect.height;
        // The minus and plus buttons are placed in GUI coordinates; their offset and square size
        // are both fractions of the pacer width (5% inset, 15% side), and plus sits directly right
        // of minus.
        Rect numbersPacerRectGui = Calc.RectToGUI(numbersPacerRect);
        minusRect = new Rect(numbersPacerRectGui.x + numbersPacerRectGui.width * 0.05f, numbersPacerRectGui.y + numbersPacerRectGui.width * 0.05f, numbersPacerRectGui.width * 0.15f, numbersPacerRectGui.width * 0.15f);
        plusRect = new Rect(minusRect.x + minusRect.width, minusRect.y, numbersPacerRectGui.width * 0.15f, numbersPacerRectGui.width * 0.15f);

        numbersHRUnitsText.alignment = TextAlignment.Right;
        numbersPacerUnitsText.alignment = TextAlignment.Right;
        numbersHRUnitsText.anchor = TextAnchor.LowerRight;
        numbersPacerUnitsText.anchor = TextAnchor.LowerRight;
        numbersHRUnitsText.color = new Color(0, 0, 0, 1);
        numbersPacerUnitsText.color = new Color(0, 0, 0, 1);

        float numbersRightMargin = numbersRect.width * numbersRightMarginPercent;
        // Centres the digits and units text vertically in half the strip: subtract the measured
        // height of a sample string and of the units text, both scaled by FontLineSpacingAdjust,
        // then halve the rest; a half height of 50 with 20 and 10 gives a margin of 10.
        float numbersTopMargin = ((numbersRect.height / 2) - hrTextStyle.CalcSize(new GUIContent("60y")).y * FontLineSpacingAdjust - numbersHRUnitsText.GetScreenRect().height * FontLineSpacingAdjust) / 2;

        // Units text is anchored lower-right at the right margin; the matching value rect starts
        // at the units text's offset plus its screen height, so the number sits just past the
        // units label.
        numbersHRUnitsText.pixelOffset = new Vector2(numbersRect.width - numbersRightMargin, numbersRect.y + halfNumbersHeight + numbersTopMargin);
        HRTextRect.x = numbersRect.width - numbersRightMargin;
        HRTextRect.y = numbersHRUnitsText.pixelOffset.y + numbersHRUnitsText.GetScreenRect().height;

        numbersPacerUnitsText.pixelOffset = new Vector2(numbersRect.width - numbersRightMargin, numbersRect.y + numbersTopMargin);
        PacerTextRect.x = numbersRect.width - numbersRightMargin;
        PacerTextRect.y = numbersPacerUnitsText.pixelOffset.y + numbersPacerUnitsText.GetScreenRect().height;

        // bottom graphs

        bottomGraphBackground.pixelInset = bottomGraphRect;

        // A box size of a quarter of the height gives the grid four rows.
        bottomGraphGrid.graphRect = CopyRect(bottomGraphRect);
        bottomGraphGrid.boxSize = (float)bottomGraphRect.height / 4;

        // The pacer graph keeps the bottom graph's origin and takes half its height; its own
        // LayoutAll runs only after the rect is set.
        bottomGraphPacer.graphRect = CopyRect(bottomGraphRect);
        bottomGraphPacer.graphRect.height = (float)bottomGraphRect.height / 2;
        bottomGraphPacer.LayoutAll();

        // The real pacer graph is optional and, when present, shares the pacer's half.
        if (bottomGraphRealPacer != null)
        {
            bottomGraphRealPacer.graphRect = CopyRect(bottomGraphRect);
            bottomGraphRealPacer.graphRect.height = (float)bottomGraphRect.height / 2;
            bottomGraphRealPacer.LayoutAll();
        }

        // The HR graph copies the pacer rect and starts where the pacer ends, filling the second
        // half.
        bottomGraphHR.graphRect = CopyRect(bottomGraphPacer.graphRect);
        bottomGraphHR.graphRect.y = bottomGraphPacer.graphRect.y + bottomGraphPacer.graphRect.height;
        bottomGraphHR.LayoutAll();

        // hrv slider and labels

        hrvSlider.hrvRect = hrvRect;
        hrvSlider.LayoutAll();

        // The control panel height is a fraction of the main area clamped to 40..83 pixels; a main
        // height of 600 at 0.1 gives 60, while 300 gives 30 and is raised to 40.
        float controlPanelHeight = Mathf.Round(controlPanelPercentY * mainRect.height);

        if (controlPanelHeight < 40)
            controlPanelHeight = 40;
        if (controlPanelHeight > 83)
            controlPanelHeight = 83;
        float extraMargin = 25;

        // The panel sits at the bottom of the main area with a 25-pixel margin on each side, its
        // top floored to a whole pixel.
        controlPanelRect =
            new Rect(
                mainRect.x + extraMargin,
                Mathf.Floor(mainRect.y + mainRect.height - controlPanelHeight),
                mainRect.width - extraMargin * 2,
                controlPanelHeight);

        // middle is the vertical centre of the button row, used to centre the comment button and
        // text input; cpx is a running x cursor advanced after each control.
        float controlPanelButtonHeight = Mathf.Round(cpButtonsHeightPercent * controlPanelRect.height);
        float middle = controlPanelRect.y + (controlPanelButtonHeight / 2);
        float cpx = controlPanelRect.x;

        userNameButton.rect = Calc.RectToGUI(new Rect(cpx, controlPanelRect.y, controlPanelRect.width * 0.2f, controlPanelButtonHeight));
        userNameButton.Build();
        cpx += userNameButton.rect.width;

        // Auto-fitting buttons start with a frame from a width fraction (12.5% when the new-graph
        // button also exists, 13.5% otherwise); the cursor advances by the fitted bounds plus one
        // pixel, rounded up, and the frame is widened to the bounds if they came out wider.
        if (screenSelectorButton != null)
        {
            screenSelectorButton.AutoFitsByWidth = true;
            screenSelectorButton.AutoFitsByHeight = true;
            screenSelectorButton.Frame = Calc.RectToGUI(new Rect(cpx, controlPanelRect.y, (newGraphButton != null ? controlPanelRect.width * 0.125f : controlPanelRect.width * 0.135f), controlPanelButtonHeight));
            cpx = Mathf.CeilToInt(cpx + screenSelectorButton.Bounds.width + 1);
            if (screenSelectorButton.Bounds.width > screenSelectorButton.Frame.width)
                screenSelectorButton.Frame = new Rect(screenSelectorButton.Frame.x, screenSelectorButton.Frame.y, screenSelectorButton.Bounds.width, screenSelectorButton.Frame.height);
        }
        if (newGraphButton != null)
        {
            newGraphButton.AutoFitsByWidth = true;
            newGraphButton.AutoFitsByHeight = true;
            newGraphButton.Frame = Calc.RectToGUI(new Rect(cpx, controlPanelRect.y, controlPanelRect.width * 0.12f, controlPanelButtonHeight));
            cpx = Mathf.CeilToInt(cpx + newGraphButton.Bounds.width + 1);
            if (newGraphButton.Bounds.width > newGraphButton.Frame.width)
                newGraphButton.Frame = new Rect(newGraphButton.Frame.x, newGraphButton.Frame.y, newGraphButton.Bounds.width, newGraphButton.Frame.height);
        }

        mainmenuButton.AutoFitsByWidth = true;
        mainmenuButton.AutoFitsByHeight = true;
        mainmenuButton.Frame = Calc.RectToGUI(new Rect(cpx, controlPanelRect.y, controlPanelRect.width * 0.12f, controlPanelButtonHeight));
        cpx = Mathf.CeilToInt(cpx + mainmenuButton.Bounds.width + 1);
        if (mainmenuButton.Bounds.width > mainmenuButton.Frame.width)
            mainmenuButton.Frame = new Rect(mainmenuButton.Frame.x, mainmenuButton.Frame.y, mainmenuButton.Bounds.width, mainmenuButton.Frame.height);

        // Calibration mode shows only a wider play button; empty-page mode adds nothing after the
        // main menu button; every other mode gets play, pause, stop and the comment controls.
        if (CalibrationScreenMode)
        {
            playButton.rect = Calc.RectToGUI(new Rect(cpx, controlPanelRect.y, controlPanelRect.width * 0.22f, controlPanelButtonHeight));
            playButton.Build();
        }
        else if (EmptyPageScreenMode)
        {
        }
        else
        {
            playButton.rect = Calc.RectToGUI(new Rect(cpx, controlPanelRect.y, controlPanelRect.width * 0.1f, controlPanelButtonHeight));
            playButton.Build();
            // Pause shares play's rect so the two occupy the same slot.
            pauseButton.rect = playButton.rect;
            pauseButton.Build();
            cpx += playButton.rect.width + 1;

            // The audio player slot is the width of the play button and starts right after it; it
            // is built only when a player exists.
            sessionReviewAudioPlayerRect = Calc.RectToGUI(new Rect(cpx, controlPanelRect.y, playButton.rect.width, controlPanelButtonHeight));
            if (sessionReviewAudioPlayer != null)
            {
                sessionReviewAudioPlayer.Build(sessionReviewAudioPlayerRect, true);
            }

            // The stop button is laid out only outside second-screen mode.
            if (!secondScreenMode)
            {
                stopButton.rect = Calc.RectToGUI(new Rect(cpx, controlPanelRect.y, controlPanelRect.width * 0.1f, controlPanelButtonHeight));
                stopButton.Build();
                cpx += stopButton.rect.width + 1;
            }

            // The comment label spans from the cursor to the right edge of the control panel, so
            // it takes all remaining width.
            addCommentLabelRect = Calc.RectToGUI(new Rect(cpx, controlPanelRect.y, controlPanelRect.x + controlPanelRect.width - cpx, controlPanelButtonHeight));
            float addCommentExtraPad = addCommentLabelRect.width * 0.025f;
            addCommentLabelStyle.padding.left = Mathf.RoundToInt(addCommentExtraPad);
            // The comment button image is scaled only down, never up, to fit the row height minus
            // top and bottom margins, keeping its aspect; a 64x32 bitmap with a fitted height of
            // 24 becomes 48x24.
            float fittedAddCommentButtonHeight = controlPanelButtonHeight * (1f - controlPanelContentMarginPercent * 2f);
            float aspectBmpWidth = addCommentButtonStyle.normal.background.width;
            float aspectBmpHeight = addCommentButtonStyle.normal.background.height;
            float aspectRatio = aspectBmpWidth / aspectBmpHeight;
            if (fittedAddCommentButtonHeight < aspectBmpHeight)
            {
                aspectBmpWidth = fittedAddCommentButtonHeight * aspectRatio;
                aspectBmpHeight = fittedAddCommentButtonHeight;
            }
            // Right-aligned inside the label rect and centred on the row's middle.
            addCommentButtonRect = Calc.RectToGUI(new Rect(addCommentLabelRect.x + addCommentLabelRect.width - aspectBmpWidth, middle - aspectBmpHeight * 0.5f, aspectBmpWidth, aspectBmpHeight));

            Vector2 labelSize = addCommentLabelStyle.CalcSize(new GUIContent("Add comment: "));
            // The text input width is what is left after the button, the label text and a
            // percentage margin; its height is half the row scaled by the font ratio, capped at
            // the full row height, and it sits directly left of the button.
            float textInputWidth = addCommentLabelRect.width - addCommentButtonRect.width - labelSize.x - (addCommentLabelRect.width * commentsTextInputMarginPercentX);
            commentsTextInputHeight = Mathf.Min(controlPanelButtonHeight * 0.5f * FontProvider.LayoutVerticalRatio, controlPanelButtonHeight);
            commentsTextInputRect = Calc.RectToGUI(new Rect(addCommentLabelRect.x + addCommentLabelRect.width - textInputWidth - aspectBmpWidth, middle - commentsTextInputHeight / 2f, textInputWidth, commentsTextInputHeight));
            float extraPadding = commentsTextInputRect.width * 0.025f;
            commentsTextInputStyle.padding.left = Mathf.RoundToInt(extraPadding);
            commentsTextInputStyle.padding.right = Mathf.RoundToInt(commentsTextInputRect.width * 0.02f);
            // The play message reuses the comment label's area and left padding, so the two share
            // the same slot.
            playMessageRect = new Rect(addCommentLabelRect);
            playMessageStyle.padding.left = addCommentLabelStyle.padding.left;
            
            // In second-screen mode the session review button fills the message area, widened to
            // its fitted bounds when they exceed it.
            if (secondScreenMode)
            {
                openSessionReviewButton.AutoFitsByWidth = true;
                openSessionReviewButton.AutoFitsByHeight = true;
                openSessionReviewButton.Frame = playMessageRect;
                if (openSessionReviewButton.Bounds.width > openSessionReviewButton.Frame.width)
                    openSessionReviewButton.Frame = new Rect(openSessionReviewButton.Frame.x, openSessionReviewButton.Frame.y, openSessionReviewButton.Bounds.width, openSessionReviewButton.Frame.height);
            }
        }

        // begin tab stuff

        float controlPanelY = controlPanelRect.y;
        // Tabs sit tabHeight above the control panel: the left tab covers the side margin, the
        // common tab matches the user name button width, and the right tab is 26 pixels wide.
        leftTabRect = Calc.RectToGUI(new Rect(0, controlPanelY - tabHeight, extraMargin, tabHeight));
        commonTabRect = Calc.RectToGUI(new Rect(extraMargin, controlPanelY - tabHeight, userNameButton.rect.width, tabHeight));

        // remove old tab BG texture if it exists (creating a new one every time the main window resizes)
        if (commonTabStyle.normal.background != null)
        {
            Destroy(commonTabStyle.normal.background);
            commonTabStyle.normal.background = null;
        }

        // A 128x128 texture is filled with a single colour; Apply uploads the pixel writes so they
        // take effect.
        Texture2D tabBGTex2D = new Texture2D(128, 128);
        for (int i = 0; i < tabBGTex2D.height; i++)
        {
            for (int j = 0; j < tabBGTex2D.width; j++)
            {
                tabBGTex2D.SetPixel(j, i, new Color(0.702f, 0.859f, 0.953f, 1.0f));
            }
        }

        tabBGTex2D.Apply();
        // The same texture is shared by the tab style and tabBGTex, and is destroyed and replaced
        // on the next layout pass.
        commonTabStyle.normal.background = tabBGTex2D;
        rightTabRect = Calc.RectToGUI(new Rect(commonTabRect.x + commonTabRect.width, controlPanelY - tabHeight, 26, tabHeight));
        // tabBGTex is created once and reused on later layouts.
        if (tabBGTex == null) tabBGTex = new TeldeTix.Compat.UnityEngine.GUITexture();
        tabBGTex.texture = tabBGTex2D;
        tabBGTex.enabled = true;

        // end tab stuff

        mainGraphRect = mainRect;

        float mainGraphBgY = mainRect.y;
        float mainGraphBgHeight = mainRect.height;

        // The initial values are overwritten: the background starts at the bottom edge of the
        // numbers strip, so it follows the strip as it slides, and runs to the end of the main
        // area.
        mainGraphBgY = numbersRect.y + numbersRect.height;
        mainGraphBgHeight = mainRect.y + mainRect.height - mainGraphBgY;

        mainBackground.pixelInset = new Rect(0, mainGraphBgY, mainRect.width, mainGraphBgHeight);

        Rect temp = new Rect(0, 0, hrvRect.width, toggleBottomGraphsVisibilityButtonPercentHeight * hrvRect.height);

        // The toggle button gets a frame the width of the HRV area, is positioned immediately, and
        // its pending GUI flag is cleared because the position is now current.
        toggleBottomGraphsVisibilityButton.Frame = temp;
        PositionToggleBottomGraphsVisibilityButton();
        ClearGUIFlag(GUIFlags.ToggleBottomGraphsVisibilityButton);

        // Flips the toggle button's y against the screen height and adds 5, so the main graph
        // begins just past the button.
        float topMarginCenter = Screen.height - toggleBottomGraphsVisibilityButton.Frame.y + 5;

        mainGraphRect.y = topMarginCenter;
        // The main graph height is whatever remains after the control panel and tab heights are
        // taken from the bottom of the main area.
        mainGraphRect.height = mainRect.y + mainRect.height - controlPanelHeight - tabHeight - topMarginCenter;

        tabBGTex.pixelInset = mainGraphRect;

        // The page is laid out in the freshly computed main graph rect.
        if (currentPageObject != null)
            currentPageObject.Layout(mainGraphRect);

        // make sure page is redrawn
        guiNeedsLayout = true;

        // Open dialogs are re-parented to the new main rect so they use the new size.
        if (statusAlertWnd != null)
        {
            statusAlertWnd.ParentRect = mainRect;
        }
        if (confirmationWnd != null)
        {
            confirmationWnd.ParentRect = mainRect;
        }
        gp8BVPSensitivityDialogWindow.LayoutInRect(mainRect);
        emWaveAdapterExtraSignalQualityCheckDialogWindow.LayoutInRect(mainRect);
    }

    /// <summary>
    /// Right-aligns the button inside the main graph, minus the page's right padding, and places it
    /// by visibility state; it returns false only when a sliding state would push the button past
    /// the screen bottom and it had to be clamped.
    /// </summary>
    private bool PositionToggleBottomGraphsVisibilityButton()
    {
        float rightPadding = 0;
        bool toggleBottomGraphsVisibilityButtonHasSpaceBelow = true;
        if (currentPageObject != null)
            rightPadding = currentPageObject.RightPadding;

        Rect size = toggleBottomGraphsVisibilityButton.Frame;
        size.width = toggleBottomGraphsVisibilityButton.Bounds.width;
        size.height = toggleBottomGraphsVisibilityButton.Bounds.height;

        float x = (mainGraphRect.x + mainGraphRect.width) - rightPadding - size.width;
        // Hidden puts the button 5 pixels from the screen bottom edge, Normal puts it 5 pixels
        // into the HRV area, and any other state not tested here leaves the position unchanged and
        // returns true.
        if (bottomGraphsVisibilityState == BottomGraphsVisibilityState.Hidden)
            toggleBottomGraphsVisibilityButton.Position = new Vector2(x, Screen.height - size.height - 5);
        else if (bottomGraphsVisibilityState == BottomGraphsVisibilityState.Normal)
            toggleBottomGraphsVisibilityButton.Position = new Vector2(x, Screen.height - hrvRect.height + 5);
        else if (bottomGraphsVisibilityState == BottomGraphsVisibilityState.Disappearing || bottomGraphsVisibilityState == BottomGraphsVisibilityState.Appearing)
        {
            // While sliding, the button follows the HRV bottom; with Screen.height 800, HRV y -40
            // and height 100 it lands at 745, but with y -90 it would land at 795, so a 30-pixel
            // button is clamped to 765.
            float y = Screen.height - (hrvRect.y + hrvRect.height) + 5;
            if ((y + size.height + 5) > Screen.height)
            {
                y = Screen.height - size.height - 5;
                toggleBottomGraphsVisibilityButtonHasSpaceBelow = false;
            }
            toggleBottomGraphsVisibilityButton.Position = new Vector2(x, y);
        }

        return toggleBottomGraphsVisibilityButtonHasSpaceBelow;
    }

    /// <summary>
    /// Builds a new Rect field by field from the given one.
    /// </summary>
    Rect CopyRect(Rect rc)
    {
        return new Rect(rc.x, rc.y, rc.width, rc.height);
    }

    /// <summary>
    /// Does nothing while the quit handler refuses to quit or the client is not in its preparation
    /// shutdown stage, so the cleanup runs only at that stage.
    /// </summary>
    public void OnApplicationQuit()
    {
        if (QuitHandler.Instance != null && !QuitHandler.Instance.CanQuit)
        {
            return;
        }
        if (SVClient.ShutdownStage != SVClient.Shutdown.Stage.Preparation)
        {
            return;
        }
        // In playback, the review is finalized except on a second screen, with any exception
        // logged rather than allowed to stop the rest of the cleanup.
        if (sessionPlaybackDataProvider != null)
        {
            if (!secondScreenMode)
            {
                try
                {
                    SVClient.instance.FinalizeAdvancedGraphingSessionReview();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }
        else if (SVClient.instance != null && SVClient.instance.IsConnected() && recording)
        {
            if (!secondScreenMode && !CalibrationScreenMode && !EmptyPageScreenMode)
            {
                // don't stop session if we are in calibration mode
                SVClient.instance.SVSessionStop();
            }
            SVClient.instance.RequestMeasurementData(false);
            measurementTypesListReceived = false;
        }
        // The subscription handle is released and cleared so it is not released twice.
        if (currentPageRequiredFeatureSubscriptionScopeHandle != null)
        {
            currentPageRequiredFeatureSubscriptionScopeHandle.Release();
            currentPageRequiredFeatureSubscriptionScopeHandle = null;
        }
        if (currentPageObject != null)
        {
            // The finally block clears the page reference even if Destroy throws.
            try
            {
                currentPageObject.Destroy();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            finally
            {
                currentPageObject = null;
            }
        }
    }

    /// <summary>
    /// Lets the current page reload itself in place; only when there is no page or its Reload
    /// returns false is the page selected again, with forceLoad so the same-page check does not
    /// return early.
    /// </summary>
    public void ReloadCurrentPage()
    {
        pageNeedsReloading = false;
        if (currentPageObject != null)
        {
            if (currentPageObject.Reload())
                return;
        }
        SelectPage(currentPage, true);
    }

    private void SelectPage(PageEnum page, bool forceLoad = false)
    {
        // These two values trigger a layout save or restore and never change the current page.
        if (page == PageEnum.PageSaveGraphLayout)
        {
            SVClient.instance.SaveGraphingScreenLayout();
            return;
        }
        if (page == PageEnum.PageRestoreGraphLayout)
        {
            SVClient.instance.RestoreGraphingScreenLayout();
            return;
        }
        bool reCreateObject = false;
        if (page == PageEnum.Count)
            return;
        // Selecting the page already shown is ignored unless forceLoad is set, in which case the
        // page object is recreated rather than replaced.
        if (page == currentPage)
        {
            reCreateObject = true;
            if (!forceLoad)
            {
                nextPage = PageEnum.Count;
                return;
            }
        }
        // The live page is stopped before switching; during playback it is left running.
        if (sessionPlaybackDataProvider == null && currentPageObject != null)
        {
            currentPageObject.Stop();
        }

        // nextPage holds the request while the registration and feedback checks run, and stays set
        // when the registration path returns.
        nextPage = page;
        PageDataEntry pageDataEntry = FindPageDataEntry(nextPage);

        // A non-subscription feature whose status is unknown, or is neither Registered nor Trial,
        // blocks loading: the first call shows a buttonless message, and a later call with the
        // dialog up and a known non-zero status picks another page and closes it.
        if (!pageDataEntry.RequiredFeatureIsSubscription && (!pageDataEntry.ProductStatus.HasValue || (pageDataEntry.ProductStatus.Value != TeldeTix.Activation.ProductStatus.Registered && pageDataEntry.ProductStatus.Value != TeldeTix.Activation.ProductStatus.Trial)))
        {
            if (registrationDialog == null)
            {
                // Only a NotRegistered status triggers a request, silent (information only) or an
                // activation request depending on isCheckingRegistrationSilently.
                if (pageDataEntry.ProductStatus.HasValue && pageDataEntry.ProductStatus.Value == TeldeTix.Activation.ProductStatus.NotRegistered)
                {
                    if (isCheckingRegistrationSilently)
                    {
                        SVClient.instance.RequestProductInformation(pageDataEntry.RequiredFeatureName);
                    }
                    else
                    {
                        SVClient.instance.RequestProductActivation(pageDataEntry.RequiredFeatureName);
                    }
                }
                registrationDialog = GUIUtilities.Instance.MessageBox(string.Empty, "Checking Registration of Advanced Graphing...\n\nIf you do not see a trial or registration window appear please minimize " + TeldeTix.Project.Config.Current.ProductName + " or check the task bar at the bottom of your computer screen for the trial or activation window.", DialogWindow.Type.NoButtons, GUIUtilities.DialogWindowModalityClass.Normal, false);
                registrationDialog.ParentRect = mainRect;
            }
            else if (pageDataEntry.ProductStatus.HasValue && pageDataEntry.ProductStatus.Value != 0)
            {
                GuessNextSuitablePage();
                if (registrationDialog != null)
                {
                    registrationDialog.Close();
                    registrationDialog = null;
                }
            }
            return;
        }
        // Past the gate, any registration message still open is closed.
        if (registrationDialog != null)
        {
            registrationDialog.Close();
            registrationDialog = null;
        }

        string feedbackDescription;
        // A page type without a feedback description is not loaded and another page is picked
        // instead.
        if (!TryGetFeedbackDescription(pageDataEntry.PageRuntimeType, out feedbackDescription))
        {
            GuessNextSuitablePage();
            return;
        }

        // null forces the bottom graphs hidden and hides the toggle button; false applies the
        // per-page and user-choice rules; any other value restores them and hides the button.
        bool? forceBottomGraphsVisibility = false;

        currentPage = nextPage;
        nextPage = PageEnum.Count;
        reviewMode = false;

        pageNeedsReloading = false;

        // The subscription handle survives only when the same subscription page is being
        // recreated; otherwise it is released here and a new one acquired after creation.
        if (!reCreateObject || !pageDataEntry.RequiredFeatureIsSubscription)
        {
            if (currentPageRequiredFeatureSubscriptionScopeHandle != null)
            {
                currentPageRequiredFeatureSubscriptionScopeHandle.Release();
                currentPageRequiredFeatureSubscriptionScopeHandle = null;
            }
        }
        if (currentPageObject != null)
        {
            // Calibration locks are released for the channel set of the old page's type before it
            // goes away.
            if (genericDevice != null)
            {
                genericDevice.ReleaseCalibrationLocks(GraphTrainingPageBase.GetFeedbackChannelSet(
                    currentPageObject.GetType(),
                    new GraphTrainingPageBase.FeedbackChannelFilter(){
                        VerifyChannelsExist = true,
                        ActivationManager = SVClient.instance
                    }));
            }
            // Recreating the same page uses a separate teardown from a full Destroy.
            if (reCreateObject)
                currentPageObject.DestroyBeforeReCreate();
            else
                currentPageObject.Destroy();
            currentPageObject = null;
        }

        if (!CalibrationScreenMode && !EmptyPageScreenMode && !secondScreenMode) // Tracker xl does not have a feedback so no feedback channels at all ( Page ), Login screen can occur before even a product is registered.
        {
            ActiveUser.instance.GraphingScreen = currentPage.ToString();
        }

        if (sessionPlaybackDataProvider == null)
        {
            // EMG covers the single, two-channel, sum and difference pages.
            bool isEmgPage = currentPage == PageEnum.PageEMG;

            isEmgPage |=
                currentPage == PageEnum.PageEMG2Channel ||
                currentPage == PageEnum.PageEMGSum ||
                currentPage == PageEnum.PageEMGDiff;

            // Suppress HR graph for GP15NonErg configuration
            if ((ActiveUser.instance.Feedback == "SimpleHRV" && SVClient.instance.FindFeedbackClass("SimpleHRV") == null) ||
                    (ActiveUser.instance.Feedback != "SimpleHRV" && SVClient.instance.FindFeedbackClass("HRV") == null))
            {
                forceBottomGraphsVisibility = null;
            }
            else if (SVClient.instance.DeviceExists("GP8") && isEmgPage &&
                gp8HRSourceOptions != null && gp8HRSourceOptions.GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) == "BVP - GP8")
            {
                forceBottomGraphsVisibility = null;
            }
        }
        else
        {
            // In playback they are forced hidden when there is no HR graph or it has no data.
            if (bottomGraphHR == null || bottomGraphHR.IsEmpty)
            {
                forceBottomGraphsVisibility = null;
            }
        }

        var setup = new Setup
        {
            AudioOptionsEnabled = !CalibrationScreenMode && !EmptyPageScreenMode,
            GenericDevice = genericDevice,
            PlaybackDataProvider = sessionPlaybackDataProvider,
            PlaybackControl = sessionPlaybackControl,
            Session = session,
        };

        // An InvalidOperationException, thrown directly or wrapped in a TargetInvocationException,
        // is treated as a missing feature and only written to the console; anything else is
        // logged; in every failure case the page object stays null.
        try
        {
            currentPageObject = CreatePage(pageDataEntry.PageRuntimeType, setup);
        }
        catch (InvalidOperationException)
        {
            Console.WriteLine(string.Format("{0} requires feature {1}, skipping page load", nextPage, pageDataEntry.RequiredFeatureName));
        }
        catch (TargetInvocationException ex)
        {
            if (!(ex.InnerException is InvalidOperationException))
            {
                Debug.LogException(ex);
            }
            else
            {
                Console.WriteLine(
                    string.Format("{0} requires feature {1}, skipping page load", nextPage, pageDataEntry.RequiredFeatureName));
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }

        // The handle is acquired whenever none was kept, even if page creation failed.
        if (pageDataEntry.RequiredFeatureIsSubscription && currentPageRequiredFeatureSubscriptionScopeHandle == null)
        {
            currentPageRequiredFeatureSubscriptionScopeHandle = SVClient.instance.AcquireSubscriptionScopeHandle(pageDataEntry.RequiredFeatureName);
        }

        if (currentPageObject != null)
        {
            // Initialize runs before depth, animation and layout are set; the camera depth is one
            // above the main camera and the rect is the one from the last LayoutAll.
            currentPageObject.Initialize();

            forceStatusCheck = true;
            currentPageObject.GUIDepth = 2;
            currentPageObject.CameraDepth = Camera.main.depth + 1;
            currentPageObject.Animated = false;
            currentPageObject.Layout(mainGraphRect);

            // Joining a recording in progress recalibrates the new page's channels, starts it at
            // the current session time when live, and then matches the current pause state.
            if (recording)
            {
                if (genericDevice != null)
                {
                    genericDevice.ResetManualCalibrationSettings();
                    genericDevice.Recalibrate(GraphTrainingPageBase.GetFeedbackChannelSet(
                        currentPageObject.GetType(),
                        new GraphTrainingPageBase.FeedbackChannelFilter(){
                            VerifyChannelsExist = true,
                            ActivationManager = SVClient.instance
                        }));
                }

                if (sessionPlaybackDataProvider == null)
                {
                    currentPageObject.Start(sessionTimer.Time);
                }

                if (paused)
                {
                    currentPageObject.Pause();
                }
                else
                {
                    currentPageObject.Resume();
                }
            }
        }
        else
        {
            // A failed creation leaves no current page, so the next selection of the same page is
            // not treated as a repeat.
            currentPage = PageEnum.Count;
        }

        // The second-screen window title names the page, or is cleared when none loaded.
        if (secondScreenMode && AppWindowController.IsAlive)
        {
            AppWindowController.Instance.WindowTitle = currentPageObject != null ? pageDataEntry.Title + " Graphing Screen by TeldeTix" : null;
        }

        // hide bottom graphs if requested
        if (forceBottomGraphsVisibility == null)
        {
            // Toggle keeps the button's state in step with the graphs it just hid.
            if (bottomGraphsVisibilityState == BottomGraphsVisibilityState.Appearing || bottomGraphsVisibilityState == BottomGraphsVisibilityState.Normal)
            {
                HideBottomGraphs();
                toggleBottomGraphsVisibilityButton.Toggle();
            }

            toggleBottomGraphsVisibilityButton.Visible = false;
        }
        else
        {
            if (forceBottomGraphsVisibility == false)
            {
                if (!reCreateObject)
                {
                    // && binds tighter than ||, so this reads: hidden by default, or live with a
                    // GP8 on one of the listed sensor pages.
                    if (pageDataEntry.HidesBottomGraphsByDefault
                        || sessionPlaybackDataProvider == null
                        && SVClient.instance.DeviceExists("GP8") &&
                        (currentPage == PageEnum.PageSkinConductance ||
                        currentPage == PageEnum.PageSCLStability ||
                        currentPage == PageEnum.PageTemperature ||
                        currentPage == PageEnum.PageEMG ||
                        currentPage == PageEnum.PageEMG2Channel ||
                        currentPage == PageEnum.PageEMGSum ||
                        currentPage == PageEnum.PageEMGDiff ||
                        currentPage == PageEnum.PageRespirationSimple ||
                        currentPage == PageEnum.PageRespirationFull))
                    {
                        if (bottomGraphsVisibilityState == BottomGraphsVisibilityState.Appearing || bottomGraphsVisibilityState == BottomGraphsVisibilityState.Normal)
                        {
                            HideBottomGraphs();
                            toggleBottomGraphsVisibilityButton.Toggle();
                        }
                    }
                    else if (userChoseToHideBottomGraphs != null)
                    {
                        if (userChoseToHideBottomGraphs == false && (bottomGraphsVisibilityState == BottomGraphsVisibilityState.Disappearing || bottomGraphsVisibilityState == BottomGraphsVisibilityState.Hidden))
                        {
                            RestoreBottomGraphs();
                            toggleBottomGraphsVisibilityButton.Toggle();
                        }
                        else if (userChoseToHideBottomGraphs == true && (bottomGraphsVisibilityState == BottomGraphsVisibilityState.Appearing || bottomGraphsVisibilityState == BottomGraphsVisibilityState.Normal))
                        {
                            HideBottomGraphs();
                            toggleBottomGraphsVisibilityButton.Toggle();
                        }
                    }
                    else if (bottomGraphsVisibilityState == BottomGraphsVisibilityState.Disappearing || bottomGraphsVisibilityState == BottomGraphsVisibilityState.Hidden)
                    {
                        RestoreBottomGraphs();
                        toggleBottomGraphsVisibilityButton.Toggle();
                    }
                }
                // The button is repositioned after any state change and its pending flag cleared.
                PositionToggleBottomGraphsVisibilityButton();
                ClearGUIFlag(GUIFlags.ToggleBottomGraphsVisibilityButton);
                toggleBottomGraphsVisibilityButton.Visible = true;
            }
            else
            {
                // The remaining case always shows the bottom graphs and hides the button so the
                // user cannot hide them.
                if (bottomGraphsVisibilityState == BottomGraphsVisibilityState.Disappearing || bottomGraphsVisibilityState == BottomGraphsVisibilityState.Hidden)
                {
                    RestoreBottomGraphs();
                    toggleBottomGraphsVisibilityButton.Toggle();
                }

                toggleBottomGraphsVisibilityButton.Visible = false;
            }
        }
    }

    private void OnPostRender()
    {
        // Forwards the post-render callback to the current page, if any.
        if (currentPageObject != null)
            currentPageObject.PassOnPostRenderPage();
    }

    /// <summary>
    /// Ignored during playback; otherwise stores the text and sets a flag, so the label changes
    /// only when ProcessLayoutFlags runs.
    /// </summary>
    public string SessionTime
    {
        set
        {
            if (sessionPlaybackDataProvider == null)
            {
                sessionTime = value;
                layoutFlags |= LayoutFlags.SessionTime;
            }
        }
    }

    /// <summary>
    /// Same deferral as SessionTime, for the HRV average text.
    /// </summary>
    public string HRVAverage
    {
        set
        {
            if (sessionPlaybackDataProvider == null)
            {
                hrvAverage = value;
                layoutFlags |= LayoutFlags.HRVAverage;
            }
        }
    }

    private bool IsLayoutFlagSet(LayoutFlags flag)
    {
        // True only when every bit of the given flag is set.
        return (layoutFlags & flag) == flag;
    }

    private void ClearLayoutFlag(LayoutFlags flag)
    {
        layoutFlags &= ~flag;
    }

    /// <summary>
    /// Text is written only while recording, but the labels are re-laid out and the flags cleared
    /// either way, so a flag set while idle is consumed without showing its text.
    /// </summary>
    private void ProcessLayoutFlags()
    {
        if (IsLayoutFlagSet(LayoutFlags.HRVAverage))
        {
            if (recording)
            {
                hrvSlider.hrvAverage.text = hrvAverage;
                // Color is a struct, so the copy is changed and assigned back to apply the
                // opacity.
                Color col = hrvSlider.hrvAverage.color;
                col.a = hrvAverageOpacity;
                hrvSlider.hrvAverage.color = col;
            }
            hrvSlider.DynamicLabelsLayout();
            ClearLayoutFlag(LayoutFlags.HRVAverage);
        }
        if (IsLayoutFlagSet(LayoutFlags.SessionTime))
        {
            if (recording)
            {
                hrvSlider.hrvSessionTime.text = sessionTime;
            }
            hrvSlider.DynamicLabelsLayout();
            ClearLayoutFlag(LayoutFlags.SessionTime);
        }
    }

    private bool IsGUIFlagSet(GUIFlags flag)
    {
        return (guiFlags & flag) == flag;
    }

    private void ClearGUIFlag(GUIFlags flag)
    {
        guiFlags &= ~flag;
    }

    private void ProcessGUIFlags()
    {
        // Each flag stays set while the screen is below the minimum size, so the work is deferred
        // until the window is large enough.
        if (IsGUIFlagSet(GUIFlags.BottomGraphs) && Screen.width >= minScreenWidth && Screen.height >= minScreenHeight)
        {
            UpdateBottomGraphsPosition();
            ClearGUIFlag(GUIFlags.BottomGraphs);
        }
        if (IsGUIFlagSet(GUIFlags.ToggleBottomGraphsVisibilityButton) && Screen.width >= minScreenWidth && Screen.height >= minScreenHeight)
        {
            PositionToggleBottomGraphsVisibilityButton();
            ClearGUIFlag(GUIFlags.ToggleBottomGraphsVisibilityButton);
        }
    }

    public void AddComment(string commentText)
    {
        // Comments are refused with an error log during playback and otherwise passed to the
        // current page, if one exists.
        if (sessionPlaybackDataProvider != null)
        {
            Debug.LogError("Adding comments not allowed in session playback mode");
            return;
        }
        if (currentPageObject != null)
            currentPageObject.AddComment(commentText);
    }
}
