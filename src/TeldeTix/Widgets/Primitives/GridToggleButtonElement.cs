/*
 * Makes the keyed grid button a toggle: the base constructor creates a ToggleButton, and this
 * constructor keeps a typed reference to it. Configure sends the push-button part, including the
 * keyed click callback, through the base, then passes the toggle-specific extra to the
 * ToggleButton. State reads and writes the toggle's current state.
 */
namespace TeldeTix.Widgets.Primitives
{
	public class GridToggleButtonElement<K> : GridPushButtonElement<K>, IHavingState<ToggleButton.State>, IConfigurable<GridToggleButtonElement<K>.Parameters>
	{
		private readonly ToggleButton impl;

		protected override PushButton CreateImplementation() => new ToggleButton();

		public GridToggleButtonElement()
		{
			impl = (ToggleButton)button;
		}

		public ToggleButton.State State { get => impl.CurrentState; set => impl.CurrentState = value; }

		public new void Configure(Parameters parameters)
		{
			base.Configure(parameters.main);
			impl.Configure(parameters.extra);
		}

		public new struct Parameters
		{
			public GridPushButtonElement<K>.Parameters main;
			public ToggleButton.Parameters.Extra extra;

			/// <summary>
			/// These conversions let a plain PushButton.Parameters or a ToggleButton extra be
			/// passed on its own, leaving the other part at its default.
			/// </summary>
			public static implicit operator Parameters(PushButton.Parameters main)
			  => new Parameters { main = main };
			public static implicit operator Parameters(ToggleButton.Parameters.Extra extra)
			  => new Parameters { extra = extra };

			public static implicit operator PushButton.Parameters(Parameters p)
			  => p.main;
			public static implicit operator ToggleButton.Parameters.Extra(Parameters p)
			  => p.extra;
		}
	}
}
