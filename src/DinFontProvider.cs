/*
 * Loads one font asset per listed size, from 8 to 72, from the Fonts folder of Resources, and can
 * take a fixed screen size to use instead of the live screen.
 */
using UnityEngine;

using UnityEngineFont = UnityEngine.Font;

public class DinFontProvider : FontProvider {
	protected sealed override UnityEngineFont DoGetFont(int fontSize) {
		return Resources.Load<UnityEngineFont>("Fonts/DIN " + fontSize);
	}

	public DinFontProvider(ScreenFixedSize? screenFixedSize = null) : base(new[] {
		8, 9, 10, 11, 12, 13, 14, 15, 16, 18, 20, 22, 24, 26, 28, 30, 32, 34, 36,
		38, 40, 42, 46, 50, 54, 60, 64, 68, 72 }, screenFixedSize) { }
}
