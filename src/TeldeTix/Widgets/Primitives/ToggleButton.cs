/*
 * Extends a push button with an Off/On state that flips whenever a render reports a press. While
 * On, Render swaps the inherited background textures, text colour and icons for the selected
 * values kept in extraParameters. It then calls the base render and restores the originals, so the
 * base settings are not left changed. Configure copies only the selected values an Extra struct
 * has flagged as set, then forwards the main parameters to the base class.
 */
using UnityEngine;

namespace TeldeTix.Widgets.Primitives {

  /// <summary>
  /// This is same as push button, except it has two states with transition between
  /// states performed when button is pressed. Each state has its own skin and parameters
  /// which could be set (overridden) from base (initialng push button set).
  /// </summary>
  public class ToggleButton : PushButton {

    public struct Parameters {
      public PushButton.Parameters main;
      public Extra extra;

      /// <summary>
      /// Converting from main parameters leaves extra at its default, with no flags set, so
      /// Configure then copies no selected values.
      /// </summary>
      public static implicit operator Parameters(PushButton.Parameters main)
      {
        return new Parameters { main = main };
      }

      public static implicit operator Parameters(Extra extra)
      {
        return new Parameters { extra = extra };
      }

      public static implicit operator PushButton.Parameters(Parameters p)
      {
        return p.main;
      }

      public static implicit operator Extra(Parameters p)
      {
        return p.extra;
      }

      public static Parameters Default
      {
        get { return new Parameters() { extra = Extra.Default, main = PushButton.Parameters.Default }; }
      }

      public struct Extra {

        /// <summary>
        /// Each bit records that the matching Extra property was assigned through its setter; All
        /// sets every bit.
        /// </summary>
        [System.Flags]
        public enum Flag:uint {
          None                                = 0U,
          IconSelected                        = 1U,
          TextColorSelected                   = 2U,
          NormalBackgroundTextureSelected     = 4U,
          HoverBackgroundTextureSelected      = 8U, // drawn if cursor is hovering over it
          All                                 = 0xFFFFFFFFU
        }

        /// <summary>
        /// Only the property setters add bits, so Extra.Default, which writes the field directly,
        /// starts with Flags at None.
        /// </summary>
        public Flag Flags { get; private set; }

        private Texture iconSelected;

        public Texture IconSelected
        {
          get => iconSelected;
          set
          {
            iconSelected =  value;
            Flags       |= Flag.IconSelected;
          }
        }

        private Color textColorSelected;

        private Texture2D normalBackgroundTextureSelected;

        private Texture2D hoverBackgroundTextureSelected;

        public Texture2D NormalBackgroundTextureSelected
        {
          get => normalBackgroundTextureSelected;
          set
          {
            normalBackgroundTextureSelected =  value;
            Flags                          |= Flag.NormalBackgroundTextureSelected;
          }
        }

        public Texture2D HoverBackgroundTextureSelected
        {
          get => hoverBackgroundTextureSelected;
          set
          {
            hoverBackgroundTextureSelected =  value;
            Flags                         |= Flag.HoverBackgroundTextureSelected;
          }
        }

        public Color TextColorSelected
        {
          get => textColorSelected;
          set
          {
            textColorSelected = value;
            Flags            |= Flag.TextColorSelected;
          }
        }

        public static Extra Default
        {
          // The selected text colour defaults to the push button's default hover text colour.
          get { return new Extra() { textColorSelected = PushButton.Parameters.Default.HoverTextColor }; }
        }
      }
    }

    /// <summary>
    /// Toggle state of the button, switched each time the button is pressed.
    /// </summary>
    public enum State {
      Off,
      On
    }

    public State CurrentState { get; set; }

    public void Configure(Parameters parameters)
    {
      // (Flags | X) == Flags holds exactly when bit X is already set, so only properties assigned
      // in the given Extra overwrite the current ones. The icon goes through the private
      // IconSelected property so that a size change can request a layout.
      if ((parameters.extra.Flags | Parameters.Extra.Flag.IconSelected) == parameters.extra.Flags)
        IconSelected = parameters.extra.IconSelected;
      if ((parameters.extra.Flags | Parameters.Extra.Flag.TextColorSelected) == parameters.extra.Flags)
        extraParameters.TextColorSelected = parameters.extra.TextColorSelected;
      if ((parameters.extra.Flags | Parameters.Extra.Flag.NormalBackgroundTextureSelected) == parameters.extra.Flags)
        extraParameters.NormalBackgroundTextureSelected = parameters.extra.NormalBackgroundTextureSelected;
      if ((parameters.extra.Flags | Parameters.Extra.Flag.HoverBackgroundTextureSelected) == parameters.extra.Flags)
        extraParameters.HoverBackgroundTextureSelected = parameters.extra.HoverBackgroundTextureSelected;
      base.Configure(parameters.main);
    }

    public Parameters CurrentParameters
    {
      get
      {
        return new Parameters()
        {
          extra = extraParameters,
          main  = base.CurrentParameters
        };
      }
    }
    
    /// <summary>
    /// Requests a layout when the selected icon appears, disappears or changes pixel width or
    /// height; null over null does nothing. Example: replacing a 16x16 icon with another 16x16
    /// keeps the layout, while a 16x24 one sets NeedsLayout.
    /// </summary>
    Texture IconSelected
    {
      get { return extraParameters.IconSelected; }
      set
      {
        if (extraParameters.IconSelected == null && value == null)
          return;
        if (extraParameters.IconSelected == null || value == null ||
            extraParameters.IconSelected.width      != value.width ||
            extraParameters.IconSelected.height     != value.height) 
          NeedsLayout = true;
        extraParameters.IconSelected = value;
      }
    }

    /// <summary>
    /// Reports the selected icon's pixel size, or zero when there is none.
    /// </summary>
    protected override Vector2 DefaultIconSize
    {
      get
      {
        return extraParameters.IconSelected == null
          ? Vector2.zero
          : new Vector2(extraParameters.IconSelected.width, extraParameters.IconSelected.height);
      }
    }

    /// <summary>
    /// A mutable struct held in a field, so its property setters change this stored copy in place
    /// and also set its flags.
    /// </summary>
    Parameters.Extra extraParameters = Parameters.Extra.Default;

    /// <summary>
    /// Draws button depending on its state (CurrentState), and if button is pressed,
    /// it also performs transition between states, if button was "On", it will become
    /// "Off" and vice versa.
    /// </summary>
    public override ButtonState Render()
    {
      bool overriden = false;
      Texture2D tempNormalTexture   = NormalBackgroundTexture;
      Texture2D tempHoverTexture    = HoverBackgroundTexture;
      Color     tempNormalTextColor = NormalTextColor;
      Texture   tempNormalIcon      = NormalIcon;
      Texture   tempHoverIcon       = HoverIcon;

      // Background choice while On: with both selected textures, both are used. With only a normal
      // one, it replaces the normal background. With only a hover one, normal shows the current
      // hover texture and hover shows the selected one. With neither, normal shows the hover
      // texture, so On looks like a hovered Off button.
      if (CurrentState == State.On)
      {
        overriden = true;
        if (extraParameters.NormalBackgroundTextureSelected != null && extraParameters.HoverBackgroundTextureSelected != null)
        {
          NormalBackgroundTexture = extraParameters.NormalBackgroundTextureSelected;
          HoverBackgroundTexture  = extraParameters.HoverBackgroundTextureSelected;
        }
        else
          if (extraParameters.NormalBackgroundTextureSelected != null)
            NormalBackgroundTexture = extraParameters.NormalBackgroundTextureSelected;
          else
            if (extraParameters.HoverBackgroundTextureSelected != null)
            {
              NormalBackgroundTexture = HoverBackgroundTexture;
              HoverBackgroundTexture  = extraParameters.HoverBackgroundTextureSelected;
            }
            else
              NormalBackgroundTexture = HoverBackgroundTexture;
        // Text colour and both icons are replaced without checks, so a null selected icon sets
        // both icons to null while On.
        NormalTextColor = extraParameters.TextColorSelected;
        NormalIcon      = extraParameters.IconSelected;
        HoverIcon       = extraParameters.IconSelected; 
      }
      var result = base.Render();
      // Restoring before the state flips leaves the base properties at their Off values, whatever
      // state the next frame renders in.
      if (overriden)
      {
        NormalBackgroundTexture = tempNormalTexture;
        HoverBackgroundTexture  = tempHoverTexture;
        NormalTextColor         = tempNormalTextColor;
        NormalIcon              = tempNormalIcon;
        HoverIcon               = tempHoverIcon;
      }
      // The state flips after drawing, so the frame that registers the press is still drawn in the
      // old state.
      if (result == ButtonState.Pressed)
        CurrentState = CurrentState == State.Off ? State.On : State.Off;
      return result;
    }

    public void Toggle()
    {
      CurrentState = CurrentState == State.Off ? State.On : State.Off;
    }

    /// <summary>
    /// Applies the selected text colour only around the base text drawing and restores it
    /// afterwards; while Off the colour is untouched.
    /// </summary>
    public override void DrawText(Rect textRect, string text, ButtonState state)
    {
      var originalTextColor = NormalTextColor;
      if (CurrentState == State.On)
        NormalTextColor = extraParameters.TextColorSelected;
      base.DrawText(textRect, text, state);
      if (CurrentState == State.On)
        NormalTextColor = originalTextColor;
    }

  }
}
