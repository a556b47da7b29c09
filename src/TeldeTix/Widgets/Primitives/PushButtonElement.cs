/*
 * Wraps a PushButton as a grid element that runs a parameterless click callback when the button
 * reports a press. Configure accepts either the combined parameters or plain button parameters. In
 * the combined form, the extra part holds the callback kept here and the main part goes to the
 * button; plain parameters are forwarded as they are. Frame, sizing and font-size members forward
 * to the button, and Render draws it once per call through Click.
 */
using TeldeTix.UnityEngine;
using UnityEngine;

namespace TeldeTix.Widgets.Primitives
{
	public class PushButtonElement : IConfigurable<PushButtonElement.Parameters>, IConfigurable<PushButton.Parameters>, Grid.IElement
	{
		protected readonly PushButton button;

		private Parameters.Extra extraParameters;

		protected virtual PushButton CreateImplementation() => new PushButton();

		public PushButtonElement()
		{
			button = CreateImplementation();
		}

		public void Configure(Parameters parameters)
		{
			// True only when Click was assigned, even to null; without it the stored callback
			// stays, and a null assignment clears it.
			if ((parameters.extra.Flags | Parameters.Extra.Flag.Click) == parameters.extra.Flags)
			{
				extraParameters.Click = parameters.extra.Click;
			}
			button.Configure(parameters.main);
		}

		public void Configure(PushButton.Parameters parameters) => button.Configure(parameters);

		/// <summary>
		/// Each setter sends parameters with only that one flag set, so no other button setting
		/// changes.
		/// </summary>
		public int? FontMinSize { get => button.CurrentParameters.FontMinSize; set => button.Configure(new PushButton.Parameters { FontMinSize = value }); }
		public int? FontMaxSize { get => button.CurrentParameters.FontMaxSize; set => button.Configure(new PushButton.Parameters { FontMaxSize = value }); }

		/// <summary>
		/// The origin is set first, then the floored size; only a size change marks the button for
		/// a new layout.
		/// </summary>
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
			if (button.Click())
			{
				if (extraParameters.Click != null)
				{
					extraParameters.Click();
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
				private System.Action click;
				public System.Action Click { get => click; set { click = value; Flags |= Flag.Click; } }
			}
		}
	}
}
