/*
 * Loads a separate font asset from Resources for each of the sizes 12, 14 and 24.
 */
using UnityEngine;
using UnityEngineFont = UnityEngine.Font;

public class ArialBoldFontProvider : FontProvider {
	protected sealed override UnityEngineFont DoGetFont(int fontSize) {
		return Resources.Load<UnityEngineFont>("arialbd" + fontSize);
	}

	public ArialBoldFontProvider() : base(new[] { 12, 14, 24 }) { }
}
