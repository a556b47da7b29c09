using UnityEngine;

/**
 * This is a template.
 * There are lots of calls you must make. They are 'must-call' but not enforced -
 * there's no way to force a programmer to call super.Blah() and I didn't want to use a C# attribute.
 **/
public class GraphTrainingPageEmpty : GraphTrainingPageBase
{
    /**
     * Lay out the graph inside the page's content rectangle
     **/
    protected override void LayoutPage()
    {
    }

    /**
     * All OnGUI calls go here
     **/
    protected override void PassOnGUIPage()
    {
    }

    /**
     * @internal
     * Any page-specific tablewide OnPostRender goes here.
     **/
    public override void PassOnPostRenderPage()
    {
    }

}
