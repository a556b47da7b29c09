/*
 * Wraps a ToggleButton as a push-button element. It exposes the button's Off/On state and accepts
 * parameters that combine push-button element settings with the toggle's selected-state extras.
 */
using TeldeTix.GUI;

namespace TeldeTix.Widgets.Primitives {

  public class ToggleButtonElement
    :PushButtonElement
     ,IHavingState<ToggleButton.State>
     ,IHavingReadonlyState<ToggleButton.State>
     ,IConfigurable<ToggleButtonElement.Parameters> 
  {

    public struct Parameters {
      public PushButtonElement.Parameters main;
      public ToggleButton.Parameters.Extra extra;

      public static implicit operator Parameters(PushButton.Parameters main)
      {
        return new Parameters() { main = main };
      }

      public static implicit operator Parameters(PushButtonElement.Parameters main)
      {
        return new Parameters() { main = main };
      }

      public static implicit operator Parameters(ToggleButton.Parameters.Extra extra)
      {
        return new Parameters() { extra = extra };
      }

      public static implicit operator PushButton.Parameters(Parameters p)
      {
        return p.main;
      }

      public static implicit operator PushButtonElement.Parameters(Parameters p)
      {
        return p.main;
      }

      public static implicit operator ToggleButton.Parameters.Extra(Parameters p)
      {
        return p.extra;
      }
    }

    /// <summary>
    /// Makes the element build a ToggleButton in place of a plain push button.
    /// </summary>
    protected override PushButton CreateImplementation()
    {
      return new ToggleButton();
    }

    readonly ToggleButton impl;

    public ToggleButtonElement() : base()
    {
      // The cast succeeds only when base.button holds a ToggleButton, such as the one
      // CreateImplementation returns.
      impl = (ToggleButton)base.button;
    }

    public ToggleButton.State State
    {
      get { return impl.CurrentState; }
      // Reads and writes the button's own state, so it reflects each flip made by a press.
      set { impl.CurrentState = value; }
    }

    public void Configure(Parameters parameters)
    {
      // Main settings go to the element base first. The extra part is then wrapped in a
      // ToggleButton.Parameters whose main part is left at its default and passed to the button.
      base.Configure(parameters.main);
      impl.Configure((ToggleButton.Parameters)parameters.extra);
    }
  }

}
