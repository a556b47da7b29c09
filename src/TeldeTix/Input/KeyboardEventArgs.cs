/*
 * Carries one key event: the key, its state and held modifiers.
 */
using UnityEngine;

namespace TeldeTix.Input
{
	public struct KeyboardEventArgs
	{
		public KeyState KeyState { get; set; }
		public EventModifiers Modifiers { get; set; }
		public KeyCode Key { get; set; }
	}
}
