/*
 * Wraps a PushButton as a grid element tied to a key of type K, so one click callback can serve
 * many buttons and learn which one was pressed. Configure splits its parameters: the extra part
 * holds the click callback kept here, and the main part goes to the button. Layout members (Frame,
 * GetSizeThatFits, font sizes) forward to the button. Render draws the button and calls the
 * callback with Key when the button reports a press.
 */
using UnityEngine;

namespace TeldeTix.Widgets.Primitives
{
	public class GridPushButtonElement<K> : IConfigurable<GridPushButtonElement<K>.Parameters>, IAssociatedWithKey<K>, Grid.IElement
	{
		protected readonly PushButton button;
		public K Key { get; set; }

		object IAssociatedWithKey.Key => Key;

		private Parameters.Extra extraParameters;

		/// <summary>
		/// Called from the constructor before any subclass constructor body runs, so an override
		/// must not rely on its own class's fields; the toggle subclass casts the result only
		/// afterwards.
		/// </summary>
		protected virtual PushButton CreateImplementation() => new PushButton();

		public GridPushButtonElement()
		{
			Key = default(K);
			button = CreateImplementation();
		}

		public void Configure(Parameters parameters)
		{
			// True only when Click was assigned, even to null: parameters that leave Click unset
			// keep the earlier callback, while an explicit null clears it.
			if ((parameters.extra.Flags | Parameters.Extra.Flag.Click) == parameters.extra.Flags)
			{
				extraParameters.Click = parameters.extra.Click;
			}
			button.Configure(parameters.main);
		}

		/// <summary>
		/// Each setter sends parameters with only that one flag set, so no other button setting
		/// changes.
		/// </summary>
		public int? FontMinSize { get => button.CurrentParameters.FontMinSize; set => button.Configure(new PushButton.Parameters { FontMinSize = value }); }
		public int? FontMaxSize { get => button.CurrentParameters.FontMaxSize; set => button.Configure(new PushButton.Parameters { FontMaxSize = value }); }

		public Rect Frame { get => button.Frame; set { button.AnchorOrigin = value.position; button.Size = value.size; } }
		public Vector2 ScreenSpaceOrigin { get => button.ScreenSpaceOrigin; set => button.ScreenSpaceOrigin = value; }

		public void Update(float deltaTime) { }

		public Vector2 GetSizeThatFits(float? width, float? height, int? fontMinSize, int? fontMaxSize, out int actualFontSize)
		{
			return button.GetSizeThatFits(width, height, fontMinSize, fontMaxSize, out actualFontSize);
		}

		public bool AcceptsUserInput
		{
			get => button.CurrentParameters.AcceptsUserInput;
			set => button.Configure(new PushButton.Parameters { AcceptsUserInput = value });
		}

		public void Render()
		{
			// Click renders the button itself, so this is the only draw per Render call.
			if (button.Click())
			{
				if (extraParameters.Click != null)
				{
					extraParameters.Click(Key);
					return;
				}
			}
		}

		public struct Parameters
		{
			public PushButton.Parameters main;
			public Parameters.Extra extra;
			public static implicit operator Parameters(PushButton.Parameters main)
			  => new Parameters { main = main };
			public static implicit operator PushButton.Parameters(Parameters p)
			  => p.main;


			public struct Extra
			{
				[System.Flags]
				public enum Flag : uint
				{
					None = 0,
					Click = 1 << 0,
					All = System.UInt32.MaxValue
				}

				public Flag Flags { get; private set; }
				private System.Action<K> click;
				public System.Action<K> Click { get => click; set { click = value; Flags |= Flag.Click; } }
			}
		}
	}
}
