/*
 * Draws one black PushButton that either advances a multi-page custom workshop or opens the main
 * menu, placed at the right edge of the bottom graphs panel when a BottomGraphsManager is set.
 * Each OnGUI pass relays out when a resize or a padding setter has set needsLayout, then draws and
 * handles the click. The panel's LayoutChanged event relays out directly, and GUIRect also lays
 * out on demand.
 */
using UnityEngine;

//
// Next button on Custom Workshops (CW) pages,
// Main Menu otherwise.
//
// Alignable with BottomGraphsManager, if known.
//
public class MainMenuButton : MonoBehaviour
{
	private BottomGraphsManager bottomGraphsManager;
  private ShowHideBottomGraphsButton showHideBottomGraphsButton;

	public BottomGraphsManager BottomGraphsManager
	{
		get { return bottomGraphsManager; }
		// Unsubscribing from the old manager before storing the new one, and skipping a
		// reassignment of the same one, keeps exactly one handler attached.
		set
		{
			if (bottomGraphsManager != value)
			{
				DisableEvents();

				bottomGraphsManager = value;

				EnableEvents();
			}
		}
	}

  public ShowHideBottomGraphsButton ShowHideBottomGraphsButton
  {
    get { return showHideBottomGraphsButton; }
    set 
    {
      showHideBottomGraphsButton = value;
    }
  }

  private PushButton button;

  void Awake()
	{
		button = new PushButton();
    button.FontSize = 13;

    // Title and visibility are not recomputed after Awake.
    button.Title = GetTitle();

    button.Background = PushButton.BackgroundType.Black;

    if (IsNextButton())
    {
      button.Visible = !Singleton<CustomWorkshops>.Instance.GetCurrentPage().IsRequired;
    }
    else
    {
      button.Visible = true;
    }
  }


  private bool IsNextButton()
  {
    // Next mode needs a running workshop with more than one page, so a single-page workshop shows
    // "Main Menu".
    return CustomWorkshops.IsWorking && Singleton<CustomWorkshops>.Instance.PageCount > 1;
  }

  private string GetTitle()
  {
    if (!IsNextButton())
    {
      return "Main Menu";
    }

    return "Next";
  }

  private static FontProvider fontProvider = new DinFontProvider();

  void OnGUI()
	{
		//
		// Push to front.
		//
    if (prevScreenWidth != Screen.width || prevScreenHeight != Screen.height)
    {
      prevScreenWidth = Screen.width;
      prevScreenHeight = Screen.height;

      needsLayout = true;
    }

    GUI.depth = 300;
		//
		// Disable when benched.
		//
		GUI.enabled = !MovementErrorAlert.IsShown;

		if (needsLayout && bottomGraphsManager != null)
		{
			OnBottomGraphsLayoutChanged(bottomGraphsManager);
		}

		if (bottomGraphsManager != null)
		{
			if (bottomGraphsManager.ContentColor != null)
				GUI.color = bottomGraphsManager.ContentColor.Value;
		}

    

		// Visible is tested first so a hidden button's OnGUI is never called.
		if (button.Visible && button.OnGUI() == SVGUIElement.State.Active)
		{
      if (IsNextButton())
      {
        Singleton<CustomWorkshops>.Instance.LoadNextPage();
        // Returning here skips the main-menu notification and level load below.
        return;
      }

      // The notification is sent only when the workshop singleton already exists.
      if (Singleton<CustomWorkshops>.IsAlive) Singleton<CustomWorkshops>.Instance.OnMainMenuButtonClicked(false);

			Nav.instance.OpenSection(Nav.Section.MainMenu);

      LoadingScreen.LoadLevel("MainMenu");
		}
	}

  //
  // React to graph panel layout changes.
  //
	private void OnBottomGraphsLayoutChanged(BottomGraphsManager sender)
	{
		// Cleared first, so the flag resets even when no show/hide button is set and nothing
		// moves.
		needsLayout = false;

		Rect r = new Rect();

    if (showHideBottomGraphsButton != null)
    {
      if (!showHideBottomGraphsButton.BottomGraphsVisible)
      {
        r.width = bottomGraphsManager.GUIRect.width;
        r.height = Screen.height;

        // Frame receives the available area before Bounds is read for the button's own size.
        button.Frame = r;

        r.width = button.Bounds.width;
        r.height = button.Bounds.height;
        // Right-aligned to the left of the show/hide button: with xMax 800, padding 10, width 100
        // and show/hide width 40, x is 650.
        r.x = bottomGraphsManager.GUIRect.xMax - rightPadding - r.width - showHideBottomGraphsButton.GUIRect.width;
        r.y = Screen.height - bottomPadding - r.height;
      }
      else
      {
        Rect vacantSliderRect = bottomGraphsManager.SliderGraphVacantAreaScreenRect;

        // Turns the vacant area's bottom-origin y into top-origin GUI y: Screen.height 600 and
        // yMax 150 give 450.
        vacantSliderRect.y = Screen.height - vacantSliderRect.yMax;

        r.width = bottomGraphsManager.GUIRect.width - rightPadding;
        // At least 5 so the frame keeps a positive height when the paddings exceed the vacant
        // area.
        r.height = Mathf.Max(5f, vacantSliderRect.height - topPadding - bottomPadding);

        button.Frame = r;

        r.width = button.Bounds.width;
        r.height = button.Bounds.height;
        r.x = bottomGraphsManager.GUIRect.xMax - rightPadding - r.width - showHideBottomGraphsButton.GUIRect.width;
        r.y = vacantSliderRect.y + topPadding;
      }

      button.Position = new Vector2(r.x, r.y);
    }
  }

	private void EnableEvents()
	{
		if (bottomGraphsManager != null)
		{
			bottomGraphsManager.LayoutChanged += OnBottomGraphsLayoutChanged;
		}
	}

	private void DisableEvents()
	{
		if (bottomGraphsManager != null)
		{
			bottomGraphsManager.LayoutChanged -= OnBottomGraphsLayoutChanged;
		}
	}

	void OnDestroy()
	{
		// Dropping the handler stops the manager from calling back into a destroyed component.
		DisableEvents();
	}

  bool needsLayout = true;
  float rightPadding;

  public float RightPadding
  {
    get { return rightPadding; }
    set 
    {
      if (Mathf.Approximately(rightPadding, value))
      {
        return;
      }
      
      rightPadding = value;
      needsLayout = true;
    }
  }

  float topPadding;

  public float TopPadding
  {
    get { return topPadding; }
    set 
    {
      if (Mathf.Approximately(topPadding, value))
      {
        return;
      }
      
      topPadding = value;
      needsLayout = true;
    }
  }

  float bottomPadding;

  public float BottomPadding
  {
    get { return bottomPadding; }
    set 
    {
      if (Mathf.Approximately(bottomPadding, value))
      {
        return;
      }
      
      bottomPadding = value;
      needsLayout = true;
    }
  }

  public Rect GUIRect
  {
    get
    {
      // Runs any pending layout first so callers read the current position; a hidden button yields
      // an all-zero Rect.
      Rect r = new Rect();

      if (needsLayout && bottomGraphsManager != null)
      {
        OnBottomGraphsLayoutChanged(bottomGraphsManager);
      }

      if (button.Visible)
      {
        r.x = button.Position.x;
        r.y = button.Position.y;
        r.width = button.Bounds.width;
        r.height = button.Bounds.height;
      }

      return r;
    }
  }

  private float prevScreenWidth, prevScreenHeight;
}
