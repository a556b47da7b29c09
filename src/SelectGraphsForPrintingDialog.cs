/*
 * Shows a toggle-button grid of graph choices plus Print and Close buttons, and keeps the chosen
 * keys in selectedGraphOptions. Each toggle click goes to TrySelectGraphOption, which copies the
 * element's toggle state into the set. When MaxNumSelectedGraphOptions is set, unselected elements
 * stop accepting input once the set reaches the cap and accept it again below the cap. Changing
 * the cap or calling SetSelectedGraphOptions trims the set to the cap and applies input and toggle
 * states across the grid again, and a null cap means no limit.
 */
using System;
using System.Collections.Generic;
using TeldeTix.UnityEngine;
using TeldeTix.Widgets.Primitives;
using UnityEngine;

public class SelectGraphsForPrintingDialog
{
  readonly PrintingOptionsDialogTemplate template = new PrintingOptionsDialogTemplate();
  public Action PrintClick;
  public Action Close;

  /// <summary>
  /// Can hold keys that have no grid element (through SetSelectedGraphOptions), and those keys
  /// still count toward the cap.
  /// </summary>
  ISet<object> selectedGraphOptions = new HashSet<object>();
  int? maxNumSelectedGraphOptions;

  public SelectGraphsForPrintingDialog(string printButtonTitle = null)
  {
    this.template.Title = "Select Graphs";
    this.template.TitleFontSize = 15;
    this.template.ButtonFontMaxSize = 15;

    // Print runs PrintClick and then hides through the template, so it does not raise Close; the
    // Close button goes through Hide.
    this.template.AddButton(!String.IsNullOrEmpty(printButtonTitle) ? printButtonTitle : "Print", () =>
    {
      if(this.PrintClick != null)
      {
        this.PrintClick();
      }
      this.template.Hide();
    });
    
    this.template.AddButton("Close", () => { this.Hide(); });

    this.template.GridFontMaxSize = 15;
    
    this.template.ContentMarginPercent = 0.014f;
    this.template.ContentAspectRatio = 0.75f;
    this.template.ContentMinScreenWidthPercent = 0.25f;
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
  /// Clears elements and selection but keeps the cap, so options added afterwards start unselected
  /// and accept input unless the cap is zero or less.
  /// </summary>
  public void Reset()
  {
    this.template.RemoveAllGridElements();
    this.selectedGraphOptions.Clear();
  }

  public void AddGraphOption(object key, string description)
  {
    // Selected buttons switch to the Over texture, while unselected buttons use the normal texture
    // for hover too, so only their text colour changes on hover.
    var normalBackground = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");
    var hoveredBackground = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");
    var parameters = new GridToggleButtonElement<object>.Parameters
    {
      main = new GridPushButtonElement<object>.Parameters
      {
        main = new TeldeTix.Widgets.Primitives.PushButton.Parameters
        {
          HoverBackgroundTexture = normalBackground,
          NormalBackgroundTexture = normalBackground,
          HoverTextColor = new Color(1, 1, 0.5f, 1),
          NormalTextColor = new Color(0.698f, 0.698f, 0.698f, 1.0f)
        },
      },
      extra = new TeldeTix.Widgets.Primitives.ToggleButton.Parameters.Extra
      {
        TextColorSelected = Color.white,
        NormalBackgroundTextureSelected = hoveredBackground,
        HoverBackgroundTextureSelected = hoveredBackground,
      }
    };

    Action<object> clickDelegate = o =>
    {
      this.TrySelectGraphOption(o);
    };

    parameters.main.extra.Click = clickDelegate;
    parameters.main.main.Text = description;

    var selected = this.selectedGraphOptions.Contains(key);
    // With a null cap, count is compared with count + 1, which is always true. With a cap of 2 and
    // two keys selected, a new unselected option is added without input, while an option already
    // selected still accepts input.
    parameters.main.main.AcceptsUserInput = selected || this.selectedGraphOptions.Count < (this.maxNumSelectedGraphOptions != null ? (this.maxNumSelectedGraphOptions).Value : this.selectedGraphOptions.Count + 1);

    this.template.AddGridElement<GridToggleButtonElement<object>, object, GridToggleButtonElement<object>.Parameters>(key, parameters);
    // Keys already in the set, for example from a SetSelectedGraphOptions call made before the
    // options were added, start toggled On.
    if(selected)
    {
      this.template.SetGridElementState(key, TeldeTix.Widgets.Primitives.ToggleButton.State.On);
    }
  }

  void TrySelectGraphOption(object key)
  {
    // Reads the toggle state instead of flipping the set, so the set follows whatever state the
    // element reports after the click.
    var state = this.template.GetGridElementState<TeldeTix.Widgets.Primitives.ToggleButton.State>(key);
    if(state == TeldeTix.Widgets.Primitives.ToggleButton.State.On)
    {
      this.selectedGraphOptions.Add(key);
    }
    else
    {
      this.selectedGraphOptions.Remove(key);
    }
    if(this.maxNumSelectedGraphOptions == null)
    {
      return;
    }
    
    // Only unselected elements are reconfigured, and selected ones keep accepting input so they
    // can be turned off. With a cap of 3, the third selection sets AcceptsUserInput false on the
    // rest, and deselecting any one turns it back on.
    var parameters = new GridToggleButtonElement<object>.Parameters
    {
      main = new GridPushButtonElement<object>.Parameters
      {
        main = new TeldeTix.Widgets.Primitives.PushButton.Parameters
        {
          AcceptsUserInput = this.selectedGraphOptions.Count < (this.maxNumSelectedGraphOptions).Value
        }
      },
    };

    for(var i = 0; i < this.template.GridElementCount; ++i)
    {
      var key2 = this.template.GetGridElementKeyByIndex(i);
      
      if(!this.selectedGraphOptions.Contains(key2))
      {
        this.template.ConfigureGridElementByIndex(i, parameters);
      }
    }
  }
  
  public int? MaxNumSelectedGraphOptions
  {
    get
    {
      return this.maxNumSelectedGraphOptions;
    }
    set
    {
      if(this.maxNumSelectedGraphOptions != value)
      {
        this.maxNumSelectedGraphOptions = value;
        
        // A null cap becomes count + 1, so nothing is trimmed and every unselected element gets
        // input back.
        var maxNumSelectedGraphOptions = this.maxNumSelectedGraphOptions ?? this.selectedGraphOptions.Count + 1;
        if(this.selectedGraphOptions.Count > maxNumSelectedGraphOptions)
        {
          // Turns off and drops the first count - cap keys in the set's enumeration order, which
          // HashSet does not define; for example, 5 selected with a new cap of 3 drops 2.
          var set = new HashSet<object>();
          foreach(var selectedGraphOption in this.selectedGraphOptions)
          {
            set.Add(selectedGraphOption);
            this.template.SetGridElementState(selectedGraphOption, TeldeTix.Widgets.Primitives.ToggleButton.State.Off);
            if(set.Count == this.selectedGraphOptions.Count - maxNumSelectedGraphOptions)
            {
              break;
            }
          }
          this.selectedGraphOptions.ExceptWith(set);
        }

        var parameters = new GridToggleButtonElement<object>.Parameters
        {
          main = new GridPushButtonElement<object>.Parameters
          {
            main = new TeldeTix.Widgets.Primitives.PushButton.Parameters
            {
              AcceptsUserInput = this.selectedGraphOptions.Count < maxNumSelectedGraphOptions
            }
          },
        };

        for(var i = 0; i < this.template.GridElementCount; ++i)
        {
          var key = this.template.GetGridElementKeyByIndex(i);
          
          if(!this.selectedGraphOptions.Contains(key))
          {
            this.template.ConfigureGridElementByIndex(i, parameters);
          }
        }
      }
    }
  }

  /// <summary>
  /// Appends to the given collection without clearing it; pass null to get only the count.
  /// </summary>
  public int GetSelectedGraphOptions(ICollection<object> options)
  {
    if(options != null)
    {
      foreach(var selectedGraphOption in this.selectedGraphOptions)
      {
        options.Add(selectedGraphOption);
      }
    }
    return this.selectedGraphOptions.Count;
  }

  public void SetSelectedGraphOptions(IEnumerable<object> selectedGraphOptions)
  {
    if(selectedGraphOptions == null)
    {
      this.selectedGraphOptions.Clear();
    }
    else
    {
      // Copies the input into a new set, so duplicates collapse and later changes to the caller's
      // collection do not affect the selection.
      this.selectedGraphOptions = new HashSet<object>(selectedGraphOptions);
    }
    
    var maxNumSelectedGraphOptions = this.maxNumSelectedGraphOptions ?? this.selectedGraphOptions.Count + 1;
    if(this.selectedGraphOptions.Count > maxNumSelectedGraphOptions)
    {
      // Trims the same way as the cap setter but leaves element states alone, because the loop
      // below sets the state of every element.
      var set = new HashSet<object>();
      foreach(var selectedGraphOption in this.selectedGraphOptions)
      {
        set.Add(selectedGraphOption);
        if(set.Count == this.selectedGraphOptions.Count - maxNumSelectedGraphOptions)
        {
          break;
        }
      }
      this.selectedGraphOptions.ExceptWith(set);
    }
    
    var parameters1 = new GridToggleButtonElement<object>.Parameters
    {
      main = new GridPushButtonElement<object>.Parameters
      {
        main = new TeldeTix.Widgets.Primitives.PushButton.Parameters
        {
          AcceptsUserInput = this.selectedGraphOptions.Count < maxNumSelectedGraphOptions
        }
      },
    };
    // Selected elements always accept input so they can be unchecked even when the cap is reached.
    var parameters2 = new GridToggleButtonElement<object>.Parameters
    {
      main = new GridPushButtonElement<object>.Parameters
      {
        main = new TeldeTix.Widgets.Primitives.PushButton.Parameters
        {
          AcceptsUserInput = true
        }
      },
    };

    for(var i = 0; i < this.template.GridElementCount; ++i)
    {
      var key = this.template.GetGridElementKeyByIndex(i);
      
      if(!this.selectedGraphOptions.Contains(key))
      {
        this.template.ConfigureGridElementByIndex(i, parameters1);
        this.template.SetGridElementStateByIndex(i, TeldeTix.Widgets.Primitives.ToggleButton.State.Off);
      }
      else
      {
        this.template.ConfigureGridElementByIndex(i, parameters2);
        this.template.SetGridElementStateByIndex(i, TeldeTix.Widgets.Primitives.ToggleButton.State.On);
      }
    }
  }
}
