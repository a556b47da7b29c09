/*
 * Picks a font asset and its real point size for a requested size, and returns a wrapper that
 * refits itself when the screen resolution changes. A provider works in one of two ways: from a
 * fixed list of sizes, where a subclass's DoGetFont loads each asset and RebuildFontMap builds a
 * sorted table from requested size to real size, or from one dynamic font clamped to a min and max
 * size, with no table. MapFontSize does the scaling and snapping. FindClosestFontSizeIndex reads
 * the table, rebuilding it first if the screen changed. EnumerateFonts lets a caller binary-search
 * sizes through a sink callback.
 */
using System.Collections.Generic;
using System;
using TeldeTix.UnityEngine;

using UnityEngineFont = UnityEngine.Font;

public class FontProvider {
	/// <summary>
	/// Screen height in pixels that unscaled sizes are meant for; MapFontSize scales up only when
	/// the screen is taller.
	/// </summary>
	private const float targetHeight = 1080.0f;
	/// <summary>
	/// Sorted copy of the sizes DoGetFont can load; the dynamic-font constructor instead stores
	/// exactly two items here, the minimum and maximum size.
	/// </summary>
	private readonly int[] existingFontSizes;
	private readonly UnityEngineFont dynamicFont;
	private readonly bool usingDynamicFont;
	/// <summary>
	/// Fills fontSizeMapEntries in ascending OriginalFontSize order, from the smallest to the
	/// largest existing size. Each distinct existing size gets one entry, and a size in between
	/// gets one only when its mapped size differs from both neighbours. With sizes 12, 14 and 24 on
	/// a 1080-pixel screen, every size maps to 24, so only 12, 14 and 24 are added. Reads
	/// existingFontSizes[0], so at least one size is required.
	/// </summary>
	private void RebuildFontMap() {
		fontSizeMapEntries.Clear();

		FontSizeMapEntry recentEntry = new FontSizeMapEntry();
		int existingFontSizeIndex = 0;
		FontSizeMapEntry newEntry;
		newEntry.OriginalFontSize = existingFontSizes[0];
		newEntry.AdjustedFontSize = MapFontSize(existingFontSizes[0]);
		// i steps through every request size; the loop ends only from inside, once the last
		// existing size has been added.
		for(int i = existingFontSizes[0]; ; ) {
			if(i == existingFontSizes[existingFontSizeIndex]) {
				fontSizeMapEntries.Add(newEntry);
				recentEntry = newEntry;
				// Skips repeats in the sorted array so each existing size gets a single entry.
				for(; existingFontSizeIndex < existingFontSizes.Length; existingFontSizeIndex++) {
					if(existingFontSizes[existingFontSizeIndex] != newEntry.OriginalFontSize) break;
				}
				if(existingFontSizeIndex == existingFontSizes.Length) break;
				newEntry.OriginalFontSize = existingFontSizes[existingFontSizeIndex];
				newEntry.AdjustedFontSize = MapFontSize(existingFontSizes[existingFontSizeIndex]);
				i++;
			} else {
				int newFontSize = MapFontSize(i);
				if(newFontSize == recentEntry.AdjustedFontSize || newFontSize == newEntry.AdjustedFontSize) {
					i++;
				} else {
					// i becomes its own entry and the new reference point that later in-between
					// sizes are compared with.
					recentEntry.OriginalFontSize = i;
					recentEntry.AdjustedFontSize = newFontSize;
					fontSizeMapEntries.Add(recentEntry);
					i++;
				}
			}
		}
	}
	/// <summary>
	/// Sizes up to 24 grow by 3; with large fonts on a screen taller than 1080, the result is
	/// scaled by height / 1080 and rounded. A dynamic font then clamps to its min and max, while a
	/// fixed list snaps to the smallest listed size not below the result, or else to the largest.
	/// Example: 14 becomes 17, on a 1440-pixel screen 1440 / 1080 × 17 rounds to 23, and the DIN
	/// list snaps 23 to 24.
	/// </summary>
	public int MapFontSize(int fontSize) {
		if(fontSize <= 24) fontSize += 3;

		if(UseLargeFonts) {
			// A fixed screen size stands in for the live Screen height, so such providers ignore
			// resolution changes.
			int screenHeight = useScreenFixedSize ? this.screenHeight : UnityEngine.Screen.height;
			if(screenHeight > targetHeight) {
				fontSize = UnityEngine.Mathf.RoundToInt(screenHeight / targetHeight * fontSize);
			}
		}

		if(usingDynamicFont) {
			if(fontSize < existingFontSizes[0]) fontSize = existingFontSizes[0];
			else if(fontSize > existingFontSizes[1]) fontSize = existingFontSizes[1];
		} else if(existingFontSizes != null) {
			// A miss returns the complement of the index of the next larger size, or the array
			// length when all listed sizes are smaller; that last case is clamped to the largest
			// size.
			int i = Array.BinarySearch(existingFontSizes, fontSize);
			if(i < 0) {
				i = ~i;
				if(i >= existingFontSizes.Length) i = existingFontSizes.Length - 1;
			}

			return existingFontSizes[i];
		}

		// Dynamic fonts return the clamped size here.
		return fontSize;
	}
	/// <summary>
	/// A fixed-size provider reads the table, which may be rebuilt first. A dynamic provider has no
	/// table and maps the size directly. The requested size is kept so the wrapper can remap it
	/// later.
	/// </summary>
	public TeldeTix.UnityEngine.Font GetFont(int fontSize) {
		FontSizeMapEntry fme;
		if(fontSizeMapEntries != null) {
			fme = fontSizeMapEntries[FindClosestFontSizeIndex(fontSize)];
		} else {
			fme = new FontSizeMapEntry();
			fme.OriginalFontSize = fontSize;
			fme.AdjustedFontSize = MapFontSize(fontSize);
		}
		return CreateFont(fontSize, fme);
	}
	/// <summary>
	/// Records the screen size the font was chosen for; FontWrapper.Resource compares against it to
	/// notice resolution changes.
	/// </summary>
	private FontWrapper CreateFont(int originalFontSize, FontSizeMapEntry fme) {
		FontWrapper result = new FontWrapper();
		result.Provider = this;
		result.ManagedFont = DoGetFont(fme.AdjustedFontSize);
		result.ManagedFontRealSize = fme.AdjustedFontSize;
		result.ManagedFontRequestedSize = originalFontSize;
		result.UseScreenFixedSize = useScreenFixedSize;
		if(useScreenFixedSize) {
			result.ScreenWidth = screenWidth;
			result.ScreenHeight = screenHeight;
		} else {
			result.ScreenWidth = UnityEngine.Screen.width;
			result.ScreenHeight = UnityEngine.Screen.height;
		}

		return result;
	}
	/// <summary>
	/// Stores the live screen size and rebuilds only when it has changed; fixed-screen providers
	/// never rebuild, and dynamic ones have no table to rebuild.
	/// </summary>
	private void CheckFontMapNeedsRebuilding() {
		if(useScreenFixedSize)
			return;

		if(UnityEngine.Screen.width == screenWidth && UnityEngine.Screen.height == screenHeight)
			return;
		screenWidth = UnityEngine.Screen.width;
		screenHeight = UnityEngine.Screen.height;
		if(!usingDynamicFont)
			RebuildFontMap();
	}
	/// <summary>
	/// Copies before sorting so the caller's array is not reordered; RebuildFontMap and
	/// Array.BinarySearch depend on the sorted order. The list must exist before RebuildFontMap
	/// clears it.
	/// </summary>
	protected FontProvider(int[] existingFontSizes, ScreenFixedSize? screenFixedSize = null) {
		fontSizeMapEntries = new List<FontSizeMapEntry>();

		useScreenFixedSize = screenFixedSize != null;
		if(!useScreenFixedSize) {
			screenWidth = UnityEngine.Screen.width;
			screenHeight = UnityEngine.Screen.height;
		} else {
			screenWidth = screenFixedSize.Value.Width;
			screenHeight = screenFixedSize.Value.Height;
		}

		this.existingFontSizes = new int[existingFontSizes.Length];
		Array.Copy(existingFontSizes, this.existingFontSizes, this.existingFontSizes.Length);
		Array.Sort(this.existingFontSizes);

		RebuildFontMap();
	}
	/// <summary>
	/// Leaves fontSizeMapEntries null, so GetFont and FontWrapper.Resource map sizes directly
	/// rather than through a table. A non-dynamic font is only logged, not rejected.
	/// </summary>
	public FontProvider(UnityEngineFont dynamicFont, int minFontSize, int maxFontSize, ScreenFixedSize? screenFixedSize = null) {
		useScreenFixedSize = screenFixedSize != null;
		if(!useScreenFixedSize) {
			screenWidth = UnityEngine.Screen.width;
			screenHeight = UnityEngine.Screen.height;
		} else {
			screenWidth = screenFixedSize.Value.Width;
			screenHeight = screenFixedSize.Value.Height;
		}

		this.dynamicFont = dynamicFont;
		usingDynamicFont = true;
		if(dynamicFont != null) {
			if(!dynamicFont.dynamic)
				UnityEngine.Debug.LogError("dynamicFont is not dynamic");
		}
		existingFontSizes = new int[2];
		existingFontSizes[0] = minFontSize;
		existingFontSizes[1] = maxFontSize;
	}
	/// <summary>
	/// Uses the size range 1 to 128.
	/// </summary>
	public FontProvider(UnityEngineFont dynamicFont, ScreenFixedSize? screenFixedSize = null) : this(dynamicFont, 1, 128, screenFixedSize) { }
	public FontProvider() : this(null, 1, 128) { }
	/// <summary>
	/// The base version returns the single dynamic font at every size; fixed-size subclasses
	/// override it to load an asset per size.
	/// </summary>
	protected virtual UnityEngineFont DoGetFont(int fontSize) {
		return dynamicFont;
	}
	public bool UsingDynamicFont { get { return usingDynamicFont; } }

	public struct ScreenFixedSize {
		public int Width;
		public int Height;
	}
	/// <summary>
	/// The font handed to callers. It keeps the requested size, the real size chosen, and the
	/// screen size at that time, and re-resolves the asset lazily in Resource.
	/// </summary>
	protected class FontWrapper : TeldeTix.UnityEngine.Font {
		public UnityEngineFont ManagedFont;
		public int ManagedFontRealSize;
		public int ManagedFontRequestedSize;
		public FontProvider Provider;
		public int ScreenWidth;
		public int ScreenHeight;
		public bool UseScreenFixedSize;
		/// <summary>
		/// Weak references, so attached styles can still be garbage collected; dead entries are
		/// pruned whenever the list is walked.
		/// </summary>
		private List<WeakReference> StylesAttachedTo;

		/// <summary>
		/// After a screen-size change, remaps the requested size through the provider and refreshes
		/// each live attached style, but only when the result differs. The table path compares font
		/// objects because each fixed size is a separate asset. The dynamic path compares sizes
		/// because its DoGetFont can return the same font at every size.
		/// </summary>
		public override UnityEngineFont Resource {
			get {
				if(UseScreenFixedSize) return ManagedFont;

				if(UnityEngine.Screen.width == ScreenWidth && UnityEngine.Screen.height == ScreenHeight) return ManagedFont;
				ScreenWidth = UnityEngine.Screen.width;
				ScreenHeight = UnityEngine.Screen.height;

				if(Provider.fontSizeMapEntries != null) {
					var oldFont = ManagedFont;
					FontSizeMapEntry fme;

					fme = Provider.fontSizeMapEntries[Provider.FindClosestFontSizeIndex(ManagedFontRequestedSize)];
					ManagedFontRealSize = fme.AdjustedFontSize;
					ManagedFont = Provider.DoGetFont(ManagedFontRealSize);
					// Same asset as before, so no style needs a refresh, although the cached real
					// size was updated.
					if((object)oldFont == (object)ManagedFont) return ManagedFont;
				} else {
					var newManagedFontSize = Provider.MapFontSize(ManagedFontRequestedSize);
					if(newManagedFontSize == ManagedFontRealSize) return ManagedFont;
					ManagedFontRealSize = newManagedFontSize;
					ManagedFont = Provider.DoGetFont(ManagedFontRealSize);
				}

				if(StylesAttachedTo != null) {
					for(int i = 0; i < StylesAttachedTo.Count; i++) {
						var _ref = StylesAttachedTo[i];
						var target = _ref.Target;
						if(target != null) {
							(target as TeldeTix.UnityEngine.GUIStyle).Refresh();
						} else {
							// Steps back so the item that moved into slot i is not skipped.
							StylesAttachedTo.RemoveAt(i);
							i--;
						}
					}
				}

				return ManagedFont;
			}
		}
		/// <summary>
		/// Registers a style to be refreshed when Resource switches assets. The style must already
		/// use this wrapper as its font, and a style already listed is not added twice.
		/// </summary>
		public override void AttachToStyle(TeldeTix.UnityEngine.GUIStyle style) {
			if((object)style.font != (object)this) {
				UnityEngine.Debug.LogError("style is not linked to this font");
				return;
			}
			if(StylesAttachedTo != null) {
				object targ = null;
				for(int i = 0; i < StylesAttachedTo.Count; i++) {
					var _ref = StylesAttachedTo[i];
					var target = _ref.Target;
					if(target == null) {
						StylesAttachedTo.RemoveAt(i);
						i--;
					} else if((object)style == target) targ = target;
				}
				if(targ != null) return;
			} else StylesAttachedTo = new List<WeakReference>();
			StylesAttachedTo.Add(new WeakReference(style));
		}
		/// <summary>
		/// Removes the style and, along the way, any entries whose target has been collected.
		/// </summary>
		public override void DetachFromStyle(TeldeTix.UnityEngine.GUIStyle style) {
			if((object)style.font != (object)this) {
				UnityEngine.Debug.LogError("style is not linked to this font");
				return;
			}
			if(StylesAttachedTo == null) return;

			for(int i = 0; i < StylesAttachedTo.Count; i++) {
				var _ref = StylesAttachedTo[i];
				var target = _ref.Target;
				if(target == null || (object)style == target) {
					StylesAttachedTo.RemoveAt(i);
					i--;
				}
			}
		}
		public override bool IsDynamic { get { return Provider.UsingDynamicFont; } }
		/// <summary>
		/// Reports the real size chosen, not the size requested.
		/// </summary>
		public override int Size { get { return ManagedFontRealSize; } }
	}

	private int screenWidth;
	private int screenHeight;
	private bool useScreenFixedSize;
	private readonly List<FontSizeMapEntry> fontSizeMapEntries;
	/// <summary>
	/// Returns the index of the entry for fontSize or, on a miss, the next larger entry, clamped to
	/// the last. With entries 12, 14 and 24, a request of 13 gives 1, 30 gives 2 and 5 gives 0.
	/// Requires a non-empty table.
	/// </summary>
	private int FindClosestFontSizeIndex(int fontSize) {
		CheckFontMapNeedsRebuilding();

		FontSizeMapEntry fse = new FontSizeMapEntry();
		fse.OriginalFontSize = fontSize;
		// The comparer looks only at OriginalFontSize, so the probe's AdjustedFontSize does not
		// matter.
		var res = fontSizeMapEntries.BinarySearch(fse, default(FontSizeMapEntryComparer));
		if(res < 0) {
			res = ~res;
			if(res >= fontSizeMapEntries.Count) res = fontSizeMapEntries.Count - 1;
		}
		return res;
	}

	private bool? useLargeFonts;
	/// <summary>
	/// Caches its answer in useLargeFonts on first read; as shown, the cached value is true.
	/// </summary>
	private bool DoUseLargeFonts {
		get {
			if(useLargeFonts != null)
				return useLargeFonts.Value;

			useLargeFonts = true;
			return useLargeFonts.Value;
		}
	}
	public virtual bool UseLargeFonts {
		get { return DoUseLargeFonts; }
		set { }
	}
	/// <summary>
	/// 1080 when the default provider uses large fonts, otherwise the live screen height, which
	/// makes LayoutVerticalRatio 1.
	/// </summary>
	public static float TargetHeight { get { return Calc.DefaultFontProvider.UseLargeFonts ? targetHeight : UnityEngine.Screen.height; } private set { } }
	/// <summary>
	/// How much taller the screen is than the target height, never below 1: a 1440-pixel screen
	/// gives about 1.33, and a 720-pixel screen gives 1.
	/// </summary>
	public static float LayoutVerticalRatio {
		get { return UnityEngine.Mathf.Max(1f, UnityEngine.Screen.height / TargetHeight); }
		private set { }
	}

	[Flags]
	public enum EnumerateFontsSinkHint {
		None = 0x0,
		MoreSmallerFontsAvailable = 0x1,
		MoreLargerFontsAvailable = 0x2
	}
	/// <summary>
	/// The sink's answer, which steers the search up or down or ends it.
	/// </summary>
	public enum EnumerateFontsSinkResult { NeedSmallerFont, NeedLargerFont, FontFound }
	public event System.Action FontSchemeChanged;

	private struct FontSizeMapEntryComparer : IComparer<FontSizeMapEntry> {
		public int Compare(FontSizeMapEntry x, FontSizeMapEntry y) {
			return x.OriginalFontSize - y.OriginalFontSize;
		}
	}
	/// <summary>
	/// One table row: a requested size and the real size it resolves to.
	/// </summary>
	private struct FontSizeMapEntry {
		public int OriginalFontSize;
		public int AdjustedFontSize;
	}

	/// <summary>
	/// Handles a dynamic font, where every integer from min to max is a candidate. A single-size
	/// range is offered once, without mapping. Otherwise the optional bounds are intersected with
	/// the provider's range, and the method returns without calling the sink if they do not
	/// overlap. Example: range 1 to 128 with bounds 10 to 200 gives 10 to 128, and bounds 0 to 50
	/// give 1 to 50.
	/// </summary>
	private void EnumerateDynamicFontSizes(System.Func<TeldeTix.UnityEngine.Font, int, EnumerateFontsSinkHint, EnumerateFontsSinkResult> sink, int? minFontSize = null, int? maxFontSize = null) {
		if(existingFontSizes[0] == existingFontSizes[1]) {
			if(minFontSize != null && existingFontSizes[0] < minFontSize.Value) return;
			if(maxFontSize != null && existingFontSizes[0] > maxFontSize.Value) return;

			FontSizeMapEntry fme;
			fme.OriginalFontSize = fme.AdjustedFontSize = existingFontSizes[0];
			sink(CreateFont(existingFontSizes[0], fme), existingFontSizes[0], EnumerateFontsSinkHint.None);
		} else {
			int minFontSize_ = existingFontSizes[0];
			int maxFontSize_ = existingFontSizes[1];
			if(minFontSize != null && maxFontSize != null) {
				if(minFontSize.Value >= minFontSize_ && minFontSize.Value <= maxFontSize_) {
					minFontSize_ = minFontSize.Value;
					if(maxFontSize.Value < maxFontSize_)
						maxFontSize_ = maxFontSize.Value;
				} else if(minFontSize_ >= minFontSize.Value && minFontSize_ <= maxFontSize.Value) {
					if(maxFontSize.Value < maxFontSize_)
						maxFontSize_ = maxFontSize.Value;
				} else return;
			} else if(minFontSize != null) {
				if(maxFontSize_ < minFontSize.Value)
					return;
				if(minFontSize_ < minFontSize.Value)
					minFontSize_ = minFontSize.Value;
			} else if(maxFontSize != null) {
				if(minFontSize_ > maxFontSize.Value)
					return;
				if(maxFontSize_ > maxFontSize.Value)
					maxFontSize_ = maxFontSize.Value;
			}

			int lowIndex = minFontSize_;
			int highIndex = maxFontSize_;
			// Binary search over sizes. With 1 to 128 the first candidate is 64; NeedSmallerFont
			// then narrows the range to 1 to 63 and tries 32. The search stops on FontFound, or
			// when the sink asks to move past an end of the range.
			int middleIndex = lowIndex + (highIndex - lowIndex) / 2;
			while(true) {
				EnumerateFontsSinkHint hint = EnumerateFontsSinkHint.None;
				if(middleIndex != highIndex) hint |= EnumerateFontsSinkHint.MoreLargerFontsAvailable;
				if(middleIndex != lowIndex) hint |= EnumerateFontsSinkHint.MoreSmallerFontsAvailable;
				FontSizeMapEntry fme;
				fme.OriginalFontSize = middleIndex;
				fme.AdjustedFontSize = MapFontSize(middleIndex);
				EnumerateFontsSinkResult res = sink(CreateFont(fme.OriginalFontSize, fme), fme.OriginalFontSize, hint);
				if(res == EnumerateFontsSinkResult.FontFound) {
					break;
				} else if(res == EnumerateFontsSinkResult.NeedLargerFont) {
					if(middleIndex == highIndex) break;
					lowIndex = middleIndex + 1;
					middleIndex = lowIndex + (highIndex - lowIndex) / 2;
				} else if(res == EnumerateFontsSinkResult.NeedSmallerFont) {
					if(middleIndex == lowIndex) break;
					highIndex = middleIndex - 1;
					middleIndex = lowIndex + (highIndex - lowIndex) / 2;
				}
			}
		}
	}

	/// <summary>
	/// Enumerates using binary search
	/// </summary>
	public void EnumerateFonts(System.Func<TeldeTix.UnityEngine.Font, int, EnumerateFontsSinkHint, EnumerateFontsSinkResult> sink, int? minFontSize = null, int? maxFontSize = null) {
		CheckFontMapNeedsRebuilding();

		if(usingDynamicFont) {
			EnumerateDynamicFontSizes(sink, minFontSize, maxFontSize);
			return;
		}
		if(fontSizeMapEntries == null || fontSizeMapEntries.Count == 0) return;
		if(fontSizeMapEntries.Count == 1) {
			if(minFontSize != null && fontSizeMapEntries[0].OriginalFontSize < minFontSize) return;
			if(maxFontSize != null && fontSizeMapEntries[0].OriginalFontSize > maxFontSize) return;
			sink(CreateFont(fontSizeMapEntries[0].OriginalFontSize, fontSizeMapEntries[0]), fontSizeMapEntries[0].OriginalFontSize, EnumerateFontsSinkHint.None);
			return;
		}

		int lowIndex = 0;
		if(minFontSize != null) {
			lowIndex = FindClosestFontSizeIndex(minFontSize.Value);
			// A lower bound that already lands on the last entry leaves one candidate, which is
			// offered under the bound's own size.
			if(lowIndex == fontSizeMapEntries.Count - 1) {
				sink(CreateFont(minFontSize.Value, fontSizeMapEntries[lowIndex]), minFontSize.Value, EnumerateFontsSinkHint.None);
				return;
			}
		}

		int highIndex = fontSizeMapEntries.Count - 1;
		if(maxFontSize != null) {
			highIndex = FindClosestFontSizeIndex(maxFontSize.Value);
			// An upper bound that lands on the first entry likewise leaves a single candidate.
			if(highIndex == 0) {
				sink(CreateFont(maxFontSize.Value, fontSizeMapEntries[highIndex]), maxFontSize.Value, EnumerateFontsSinkHint.None);
				return;
			}
		}

		int middleIndex = lowIndex + (highIndex - lowIndex) / 2;
		while(true) {
			EnumerateFontsSinkHint hint = EnumerateFontsSinkHint.None;
			if(middleIndex != highIndex) hint |= EnumerateFontsSinkHint.MoreLargerFontsAvailable;
			if(middleIndex != lowIndex) hint |= EnumerateFontsSinkHint.MoreSmallerFontsAvailable;
			EnumerateFontsSinkResult res = sink(CreateFont(fontSizeMapEntries[middleIndex].OriginalFontSize, fontSizeMapEntries[middleIndex]), fontSizeMapEntries[middleIndex].OriginalFontSize, hint);
			if(res == EnumerateFontsSinkResult.FontFound) {
				break;
			} else if(res == EnumerateFontsSinkResult.NeedLargerFont) {
				if(middleIndex == highIndex) break;
				lowIndex = middleIndex + 1;
				middleIndex = lowIndex + (highIndex - lowIndex) / 2;
			} else if(res == EnumerateFontsSinkResult.NeedSmallerFont) {
				if(middleIndex == lowIndex) break;
				highIndex = middleIndex - 1;
				middleIndex = lowIndex + (highIndex - lowIndex) / 2;
			}
		}
	}
}
