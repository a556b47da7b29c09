/*
 * Keeps, in static fields, whether the sense-of-safety workshop flow is still active, so other
 * code can ask whether to reopen its menu. InitPage sets the flag and the instance before the base
 * init and pauses any server session. Only OnMainMenuNavigating on page 1 clears the flag.
 * CleanupPage stops the session and drops the instance.
 */
using UnityEngine;

public class PageSenseOfSafety : PageCustomWorkshop 
{
    static bool isSenseOfSafetyWorking;

    static PageSenseOfSafety instance;

    public static bool NeedOpenSenseOfSafetyMenu
    {
        // True while the flow is active and either no page is live or the live page is not on its
        // page 1.
        get { return isSenseOfSafetyWorking && (instance == null || !instance.IsCurrentPageMainMenu); }
    }

    bool IsCurrentPageMainMenu
    {
        get { return this.currentPage.PageNumber == 1; }
    }

    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        instance = this;

        isSenseOfSafetyWorking = true;

        base.InitPage(graphLayout, initBy);

        if (SVClient.instance != null && SVClient.instance.IsConnected())
            SVClient.instance.SVSessionPause();

        Singleton<CustomWorkshops>.Instance.DisableSessionReviewPrompt();
    }

    public override void PassUpdate()
    {
        base.PassUpdate();

        GraphLayoutImpl.instance.AllowStatusAlert = false;
    }

    public override void CleanupPage()
    {
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSessionStop();
        }

        base.CleanupPage();

        instance = null;
    }

    public void OnMainMenuNavigating()
    {
        if (IsCurrentPageMainMenu)
        {
            isSenseOfSafetyWorking = false;
        }
    }
}
