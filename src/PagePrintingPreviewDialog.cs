/*
 * Wraps a PrintingOptionsDialogTemplate as a yes/no prompt for one page image. "Yes" runs
 * PrintClick and then hides the template, and "No" hides it and then runs NextClick. Both buttons
 * call the template's Hide directly, so Close is raised only through this class's Hide.
 */
using System;
using UnityEngine;

public class PagePrintingPreviewDialog
{
  readonly PrintingOptionsDialogTemplate template = new PrintingOptionsDialogTemplate();
  public Action PrintClick;
  public Action Close;
  public Action NextClick;

  public PagePrintingPreviewDialog()
  {
    this.template.Title = "Page Preview";
    this.template.TitleFontSize = 15;
    this.template.Message = "Do you want to print this page?";
    this.template.MessageFontSize = 16;
    this.template.ButtonFontMaxSize = 16;

    this.template.AddButton("Yes", () =>
    {
      if(this.PrintClick != null)
      {
        this.PrintClick();
      }
      this.template.Hide();
    });

    // Hiding before NextClick means a handler that shows the dialog again for the next page leaves
    // it shown.
    this.template.AddButton("No", () =>
    {
      this.template.Hide();
      if(this.NextClick != null)
      {
        this.NextClick();
      }
    });

    this.template.ContentMarginPercent = 0.014f;
    this.template.ContentAspectRatio = 0.75f;
    this.template.ContentMaxScreenWidthPercent = 0.5f;
    this.template.ContentMinScreenWidthPercent = 0.5f;
  }

  public void Show()
  {
    this.template.Show();
  }

  /// <summary>
  /// Close fires only on a real shown-to-hidden change, so calling Hide on a dialog that is already
  /// hidden raises nothing.
  /// </summary>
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

  public Texture PageImage
  {
    get
    {
      return this.template.Image;
    }

    set
    {
      this.template.Image = value;
    }
  }
}
