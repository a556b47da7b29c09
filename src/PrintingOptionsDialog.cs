/*
 * Builds a print-options menu on a PrintingOptionsDialogTemplate: a Close button plus a grid of
 * push buttons keyed by Option values. Clicking a grid button reports its Option through
 * OptionSelected and then hides the template directly. The Close button goes through Hide, which
 * raises Close only when the dialog actually went from shown to hidden. Callers show or hide
 * single grid buttons with SetOptionShown.
 */
using System;
using TeldeTix.UnityEngine;
using TeldeTix.Widgets.Primitives;
using UnityEngine;

public class PrintingOptionsDialog
{
  readonly PrintingOptionsDialogTemplate template = new PrintingOptionsDialogTemplate();
  public Action<Option> OptionSelected;
  public Action Close;

  /// <summary>
  /// These values double as grid element keys; the constructor adds buttons for only
  /// SelectGraphsNew, AllGraphsNew and CurrentlyShownView.
  /// </summary>
  public enum Option{
        None,
    SelectPages,
    SelectGraphsOld,
    SelectGraphsNew,
    AllGraphsOnOnePage,
    AllGraphsOnTwoPages,
    CurrentlyShownView,
    AllGraphsNew
  }

  public PrintingOptionsDialog()
  {
    var normalBackground = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");
    var hoveredBackground = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");

    this.template.Title = "Print Options";
    this.template.TitleFontSize = 15;
    this.template.ButtonFontMaxSize = 15;

    this.template.AddButton("Close", () => { this.Hide(); });

    // One parameter object serves all three grid buttons, and only main.Text changes between the
    // AddGridElement calls.
    var pushButtonParameters = new GridPushButtonElement<Option>.Parameters
    {
      main = new TeldeTix.Widgets.Primitives.PushButton.Parameters
      {
        HoverBackgroundTexture = hoveredBackground,
        NormalBackgroundTexture = normalBackground,
        HoverTextColor = Color.white,
        NormalTextColor = new Color(0.698f, 0.698f, 0.698f, 1.0f),
      },
    };

    // Reports the option before hiding, and hides through the template rather than Hide, so a
    // selection does not raise Close.
    Action<Option> clickDelegate = o =>
    {
      if(this.OptionSelected != null)
      {
        this.OptionSelected(o);
      }
      this.template.Hide();
    };

    pushButtonParameters.extra.Click = clickDelegate;
    pushButtonParameters.main.Text = "Select Graphs";
    this.template.AddGridElement<GridPushButtonElement<Option>, Option, GridPushButtonElement<Option>.Parameters>(Option.SelectGraphsNew, pushButtonParameters);
    pushButtonParameters.main.Text = "All Graphs";
    this.template.AddGridElement<GridPushButtonElement<Option>, Option, GridPushButtonElement<Option>.Parameters>(Option.AllGraphsNew, pushButtonParameters);
    pushButtonParameters.main.Text = "Currently Shown View";
    this.template.AddGridElement<GridPushButtonElement<Option>, Option, GridPushButtonElement<Option>.Parameters>(Option.CurrentlyShownView, pushButtonParameters);

    this.template.GridFontMaxSize = 15;
    
    this.template.ContentMarginPercent = 0.014f;
    this.template.ContentAspectRatio = 0.75f;
    this.template.ContentMinScreenWidthPercent = 0.2f;
  }

  public void Show()
  {
    this.template.Show();
  }

  public void Hide()
  {
    var wasShown = this.template.IsShown;
    this.template.Hide();
    if(wasShown && !this.template.IsShown && this.Close != null)
    {
      this.Close();
    }
  }

  public bool IsShown { get { return this.template.IsShown; } }

  public void Render()
  {
    this.template.Render();
  }

  /// <summary>
  /// The Option value is used as the grid key, matching the keys passed to AddGridElement in the
  /// constructor.
  /// </summary>
  public void SetOptionShown(Option option, bool shown)
  {
    this.template.SetGridElementShown(option, shown);
  }
}
