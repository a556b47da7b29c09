/*
 * Wraps a MeditationBell as a page. InitPage creates it, and LayoutPage gives it the band from the
 * top of the screen down to the control panel. The GUI and update passes forward to it, and
 * CleanupPage disposes of it and drops it.
 */
using UnityEngine;

public class PageMeditationBell : PageBase
{
    MeditationBell impl;

    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        impl = new MeditationBell();
    }

    public override void LayoutPage()
    {
        var rect = mainContentRect;
        rect.y = 0;
        rect.height = GraphLayoutImpl.instance.ControlPanelRect.y - rect.y;

        impl.Layout(rect);
    }

    public override bool UserInputCaptured
    {
        get
        {
            // Before InitPage or after CleanupPage impl is null, so the page reports that no input
            // is captured.
            if(impl == null)
            {
                return false;
            }

            return impl.UserInputCaptured;
        }
    }

    public override void PassOnGUIPage()
    {
        impl.Render();
    }

    public override void PostOnGUI()
    {
        impl.PostRender();
    }

    public override void PassUpdate()
    {
        impl.Update();
    }

    public override void CleanupPage()
    {
        if(impl != null)
        {
            impl.Dispose();
            impl = null;
        }
    }
}
