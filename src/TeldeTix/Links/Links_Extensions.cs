/*
 * Link properties are values keyed by a link of type T, read through ILinkProperty and supplied by
 * ILinkPropertyProvider. DelegatingLinkPropertyProvider hands out one stable
 * DelegatingLinkProperty per link, and each of these forwards reads to whichever provider is
 * currently set. Swapping that provider moves the event subscriptions and raises an All update for
 * every link already handed out. The event classes track whether anyone listens, so a provider
 * learns through UseStateChanged when a link, or any link, starts or stops being watched.
 * ConcreteLinkProperty stores a value both as a 0–1 ranged result and on a Low–High scale, and
 * keeps the two in step on each set.
 */
using System;
using TeldeTix.Localization;
using System.Collections.Generic;
using UnityEngine;

namespace TeldeTix.Links {

public struct LinkPropertyProviderRegistryEntry<T> {
	public string FeedbackClassName {
		get;
		set;
	}

	public ILinkPropertyProvider<T> LinkPropertyProvider {
		get;
		set;
	}
}

/// <summary>
/// Gives a stable front for one link's property: the real property is looked up lazily from
/// Provider and cached until Provider is set again. While no delegatee can be found, every getter
/// returns null.
/// </summary>
public class DelegatingLinkProperty<T> : ILinkProperty {
	ILinkPropertyProvider<T> provider;

	public DelegatingLinkProperty(T link) {
		this.link = link;
	}

	private readonly T link;
	private ILinkProperty delegatee;

	/// <summary>
	/// A null lookup result is not cached, so each access retries the provider until it returns a
	/// property.
	/// </summary>
	public ILinkProperty Delegatee {
		get {
			if (delegatee != null) {
				return delegatee;
			}
			if (provider == null || link == null) {
				return null;
			}
			delegatee = provider.FindLinkProperty (link);
			return delegatee;
		}
	}

	public virtual ILinkPropertyProvider<T> Provider {
		get {
			return this.provider;
		}
		set {
			this.provider = value;
			// force delegatee property update
			this.delegatee = null;
		}
	}

	public virtual string Label {
		get {
			if (Delegatee == null) {
				return null;
			}
			return Delegatee.Label;
		}
	}

	public virtual string ShortLabel {
		get {
			if (Delegatee == null) {
				return null;
			}
			return Delegatee.ShortLabel;
		}
	}

	public virtual string Data {
		get {
			if (Delegatee == null) {
				return null;
			}
			return Delegatee.Data;
		}
	}

	public virtual float? RangedResult {
		get {
			if (Delegatee == null) {
				return null;
			}
			return Delegatee.RangedResult;
		}
	}

	public virtual float? NonRangedResult {
		get {
			if (Delegatee == null) {
				return null;
			}
			return Delegatee.NonRangedResult;
		}
	}
}

/// <summary>
/// Event source for a single link; UseStateChanged fires when LinkPropertyUpdated goes from no
/// handlers to some, or back to none.
/// </summary>
public class ConcreteLinkPropertyEvents<T> : ILinkPropertyEvents<T> {

	public readonly T Link;

	public ConcreteLinkPropertyEvents(T link) {
		this.Link = link;
	}

	private ConcreteLinkPropertyEvents() {
	}

	public event Action<ConcreteLinkPropertyEvents<T>> UseStateChanged;

	private event LinkPropertyEventHandler<T> linkPropertyUpdated;

	/// <summary>
	/// Compares IsInUse before and after changing the handler list, so only the first add and the
	/// last remove raise UseStateChanged. Adding a second handler, or removing one that was never
	/// added, raises nothing.
	/// </summary>
	public event LinkPropertyEventHandler<T> LinkPropertyUpdated {
		add { 
			var prevBool = this.IsInUse;
			linkPropertyUpdated += value;
			var newBool = this.IsInUse;
			if (prevBool != newBool && UseStateChanged != null) {
				UseStateChanged (this);
			}
		}
		remove {
			var prevBool = this.IsInUse;
			linkPropertyUpdated -= value;
			var newBool = this.IsInUse;
			if (prevBool != newBool && UseStateChanged != null) {
				UseStateChanged (this);
			}
		}
	}

	/// <summary>
	/// Handlers receive the stored Link as their first argument; with no handlers nothing happens.
	/// </summary>
	public void InvokeUpdate(ILinkProperty linkProperty, LinkPropertyUpdateFlags flags) {
		if (linkPropertyUpdated != null) {
			linkPropertyUpdated (this.Link, linkProperty, flags);
		}
	}

	public bool IsInUse {
		get {
			return linkPropertyUpdated != null;
		}
	}

}

/// <summary>
/// Creates one events object per link on demand and combines their use state: IsInUse stays true
/// while at least one link has handlers, and UseStateChanged fires on each change of that combined
/// state.
/// </summary>
public class ConcreteLinkPropertyProviderEvents<T> : ILinkPropertyProviderEvents<T> {

	public event Action<ConcreteLinkPropertyProviderEvents<T>> UseStateChanged;

	private Dictionary<T, ConcreteLinkPropertyEvents<T>> eventCollection = new Dictionary<T, ConcreteLinkPropertyEvents<T>>();

	ILinkPropertyEvents<T> ILinkPropertyProviderEvents<T>.this [T link] {
		get {
			return this [link];
		}
	}

	private bool isInUse = false;

	/// <summary>
	/// Even a plain read for an unknown link creates, subscribes and stores a new events object,
	/// and this class does not remove entries, so the dictionary only grows.
	/// </summary>
	public ConcreteLinkPropertyEvents<T> this [T link] {
		get {
			ConcreteLinkPropertyEvents<T> linkProperty = null;
			if (!this.eventCollection.TryGetValue (link, out linkProperty)) {
				linkProperty = new ConcreteLinkPropertyEvents<T>(link);
				linkProperty.UseStateChanged += OnUseStateChanged;
				this.eventCollection.Add (link, linkProperty);
			}
			return linkProperty;
		}
	}

	/// <summary>
	/// When a link gains handlers, the combined state flips only if it was off. When a link loses
	/// its last handler, every link is scanned and the state goes off only if none is still in use.
	/// For example, with links A and B both watched, releasing A leaves B in use, so nothing fires.
	/// </summary>
	private void OnUseStateChanged(ConcreteLinkPropertyEvents<T> events) {
		if (events.IsInUse) {
			if (!isInUse) {
				isInUse = true;
				if (UseStateChanged != null) {
					UseStateChanged (this);
				}
			}
		} else {
			foreach (var pair in this.eventCollection) {
				if (pair.Value.IsInUse) {
					return;
				}
			}
			isInUse = false;
			if (UseStateChanged != null) {
				UseStateChanged (this);
			}

		}
	}

	public bool IsInUse {
		get {
			return this.isInUse;
		}
	}
}

/// <summary>
/// Lets the underlying provider be replaced at any time while callers keep the same property
/// objects. Updates from the current delegatee are re-raised on this provider's own events, with
/// the cached wrapper as the property.
/// </summary>
public class DelegatingLinkPropertyProvider<T> : ILinkPropertyProvider<T>
{

	/// <summary>
	/// These are the wrappers created so far. The Delegatee setter walks these keys, so only links
	/// already requested through FindLinkProperty follow a provider swap.
	/// </summary>
	IDictionary<T, DelegatingLinkProperty<T>> linkData = new Dictionary<T, DelegatingLinkProperty<T>>();
	private ILinkPropertyProvider<T> delegatee;

	public ILinkPropertyProvider<T> Delegatee {
		get {
			return this.delegatee;
		}
		// For each known link, the setter unsubscribes from the old provider, subscribes to the
		// new one and repoints the wrapper, which clears its cached property. It then raises an
		// All update so listeners read again. The field is assigned last because the loop still
		// needs the old provider to unsubscribe. Setting null detaches every link, and the
		// wrappers then return null.
		set {
			foreach (var pair in this.linkData) {
				if (this.delegatee != null) {
					this.delegatee.Events [pair.Key].LinkPropertyUpdated -= OnDelegateeLinkPropertyUpdated;
				}
				if (value != null) {
					value.Events [pair.Key].LinkPropertyUpdated += OnDelegateeLinkPropertyUpdated;
				}
				pair.Value.Provider = value;
				this.linkPropertyProviderEvents [pair.Key].InvokeUpdate (pair.Value, LinkPropertyUpdateFlags.All);
			}
			this.delegatee = value;
		}
	}

	/// <summary>
	/// A cached wrapper is returned even if the delegatee has since become null. With no delegatee
	/// and no cached wrapper, the result is null and nothing is cached. Each new wrapper is
	/// subscribed to its link's event exactly once, when it is created.
	/// </summary>
	public ILinkProperty FindLinkProperty (T link)
	{
		DelegatingLinkProperty<T> linkProp;
		if (linkData.TryGetValue (link, out linkProp)) {
			return linkProp;
		}
		if (delegatee == null) {
			return null;
		}
		linkProp = new DelegatingLinkProperty<T> (link);
		linkProp.Provider = delegatee;
		linkData.Add (link, linkProp);
		delegatee.Events [link].LinkPropertyUpdated += OnDelegateeLinkPropertyUpdated;
		return linkProp;
	}

	public ILinkPropertyProviderEvents<T> Events {
		get { return this.linkPropertyProviderEvents; }
	}

	/// <summary>
	/// Passes linkData[link] instead of the incoming property, so listeners always get the stable
	/// wrapper. The lookup succeeds because links are subscribed only after they have been added to
	/// linkData.
	/// </summary>
	void OnDelegateeLinkPropertyUpdated (T link, ILinkProperty linkProperty, LinkPropertyUpdateFlags flags)
	{
		this.linkPropertyProviderEvents [link].InvokeUpdate (linkData [link], flags);
	}

	/// <summary>
	/// Being protected, it lets subclasses raise updates on the same per-link objects that Events
	/// hands out.
	/// </summary>
	protected ConcreteLinkPropertyProviderEvents<T> linkPropertyProviderEvents = new ConcreteLinkPropertyProviderEvents<T> ();
}

/// <summary>
/// The value is held in two forms: RangedResult in 0–1, and NonRangedResult on the Low–High scale.
/// Setting either one recomputes the other through the same steps: clamp, optional flip,
/// ChangeMethod, output range, then smoothing.
/// </summary>
public class ConcreteLinkProperty : ILinkProperty {

	/// <summary>
	/// Empty input is stored as null, and each label falls back to the other. Setting only
	/// ShortLabel therefore makes Label return it too, and Label is null only when both are unset.
	/// </summary>
	public string Label {
		get { return label ?? shortLabel; }
		set {
			if (string.IsNullOrEmpty (value)) {
				this.label = null;
			} else {
				this.label = value;
			}
		}
	}

	public string ShortLabel {
		get { return shortLabel ?? label; }
		set {
			if (string.IsNullOrEmpty (value)) {
				this.shortLabel = null;
			} else {
				this.shortLabel = value;
			}
		}
	}

	public virtual string Data { get; set; }
	/// <summary>
	/// Values are converted between the two scales only when both bounds are set. With either one
	/// missing, NonRangedResult mirrors RangedResult, and setting NonRangedResult leaves
	/// RangedResult null.
	/// </summary>
	public float? High;
	public float? Low;

	/// <summary>
	/// Works as a divisor: 1 jumps straight to the new value, and 4 moves a quarter of the way from
	/// the previous one.
	/// </summary>
	public float? SmoothAmount {
		get;
		set;
	}

	/// <summary>
	/// Applied after clamping and any flip, and before the output range.
	/// </summary>
	public LinkPropertyRangedResultChangeMethod ChangeMethod {
		get;
		set;
	}

	public float? DefaultRangedResult {
		get;
		set;
	}

	public float? DefaultNonRangedResult {
		get;
		set;
	}

	private float? rangedResult;
	public float? RangedResult {
		get {
			return this.rangedResult;
		}
		// Null clears both results. Otherwise the value is clamped to 0–1, flipped when the output
		// range is Negative, and reshaped by ChangeMethod. Unless the range is Empty, it is then
		// passed through the range's Lerp and clamped again. Smoothing applies only when a
		// previous ranged value exists, so the first value after a clear is taken as is.
		set {
			if (!value.HasValue) {
				this.rangedResult = null;
				this.nonRangedResult = null;
				return;
			}

			var conditioned = Mathf.Clamp01 (value.Value);
			if (RangedResultOutputRange.Type == Math.RangeType.Negative) {
				conditioned = 1f - conditioned;
			}

			var changeMethod = this.ChangeMethod;
			conditioned = changeMethod.Apply (conditioned);

			if (RangedResultOutputRange.Type != Math.RangeType.Empty) {
				var outRange = Math.Range.EnsurePositive (RangedResultOutputRange);
				conditioned = Mathf.Clamp01 (outRange.Lerp (conditioned));
			}

			if (SmoothAmount != null && rangedResult != null) {
				conditioned = Smooth (rangedResult.Value, conditioned, SmoothAmount.Value);
			}

			this.rangedResult = conditioned;
			if (High != null && Low != null) {
				// For example, a stored 0.3 with Low 10 and High 20 gives 10 + 0.3 * 10 = 13.
				this.nonRangedResult = Low.Value + (this.rangedResult * (High.Value - Low.Value));
			} else {
				this.nonRangedResult = this.rangedResult;
			}
		}
	}

	private float? nonRangedResult;
	public float? NonRangedResult {
		get {
			return this.nonRangedResult;
		}
		// The value is stored as given, without clamping, and the ranged result is derived from it
		// after normalising against Low and High. For example, with Low 10 and High 20, a value of
		// 25 normalises to 1.5 and clamps to 1. So NonRangedResult may lie outside Low–High, and
		// after ChangeMethod or smoothing it need not match RangedResult by the linear formula.
		set {
			if (!value.HasValue) {
				this.rangedResult = null;
				this.nonRangedResult = null;
				return;
			}
			this.nonRangedResult = value;
			if (High != null && Low != null) {
				var conditioned = Mathf.Clamp01 ((this.nonRangedResult.Value - Low.Value) / (High.Value - Low.Value));
				if (RangedResultOutputRange.Type == Math.RangeType.Negative) {
					conditioned = 1f - conditioned;
				}
				var changeMethod = this.ChangeMethod;
				conditioned = changeMethod.Apply (conditioned);
				if (RangedResultOutputRange.Type != Math.RangeType.Empty) {
					var outRange = Math.Range.EnsurePositive (RangedResultOutputRange);
					conditioned = Mathf.Clamp01 (outRange.Lerp (conditioned));
				}

				if (SmoothAmount != null && rangedResult != null) {
					conditioned = Smooth (rangedResult.Value, conditioned, SmoothAmount.Value);
				}

				this.rangedResult = conditioned;
			} else {
				this.rangedResult = null;
			}
		}
	}

	/// <summary>
	/// Moves smoothed one 1/smoothAmount step toward target: from 0.2 toward 1 with an amount of 4
	/// it gives 0.2 + 0.8 / 4 = 0.4.
	/// </summary>
	static float Smooth(float smoothed, float target, float smoothAmount) {
		smoothed = smoothed + ((target - smoothed) / smoothAmount);
		return smoothed;
	}

	/// <summary>
	/// Its Type chooses the steps: Negative flips the 0–1 value, and any type other than Empty
	/// passes the value through the range.
	/// </summary>
	public Math.Range RangedResultOutputRange;

	/// <summary>
	/// Writes the fields directly, with no smoothing and no ChangeMethod. The non-ranged default is
	/// used only when High and Low are both set. The ranged default is passed through Constrain
	/// rather than Lerp, and it is not flipped for Negative. If neither default is usable, both
	/// results become null.
	/// </summary>
	public void SetDefault() {
		if (DefaultRangedResult == null && DefaultNonRangedResult == null) {
			this.rangedResult = null;
			this.nonRangedResult = null;
			return;
		}

		// non ranged result is priority over ranged result

		if (DefaultNonRangedResult != null && High != null && Low != null) {
			
			// non-ranged result is enough
			this.rangedResult = Mathf.Clamp01 ((DefaultNonRangedResult.Value - this.Low.Value) / (this.High.Value - this.Low.Value));
			if (RangedResultOutputRange.Type == Math.RangeType.Negative) {
				this.rangedResult = 1f - this.rangedResult.Value;
			}
			if (RangedResultOutputRange.Type != Math.RangeType.Empty) {
				var outRange = Math.Range.EnsurePositive (RangedResultOutputRange);
				this.rangedResult = Mathf.Clamp01 (outRange.Lerp (this.rangedResult.Value));
			}
			this.nonRangedResult = DefaultNonRangedResult;

		} else if (DefaultRangedResult != null) {
			
			// non-ranged result is missing. at least the ranged result is the default
			this.rangedResult = Mathf.Clamp01 (DefaultRangedResult.Value);
			if (RangedResultOutputRange.Type != Math.RangeType.Empty) {
				this.rangedResult = Mathf.Clamp01 (RangedResultOutputRange.Constrain (this.rangedResult.Value));
			}
			if (High != null && Low != null) {
				this.nonRangedResult = Low.Value + (this.rangedResult * (High.Value - Low.Value));
			} else {
				this.nonRangedResult = this.rangedResult;
			}

		} else {
			this.rangedResult = null;
			this.nonRangedResult = null;
		}
	}

	/* Fields beyond this point are private */

	private string label;
	private string shortLabel;

}

/// <summary>
/// Data is parsed as a float on each set: values in 0–1 go to RangedResult and others to
/// NonRangedResult, so "0.5" sets the ranged value and "42" the non-ranged one. Because
/// RangedResult is nulled first, empty or unparsable text leaves both results cleared, and a new
/// value is never smoothed against the previous one. float.TryParse follows the current culture's
/// decimal separator.
/// </summary>
public class RangedConcreteLinkProperty : ConcreteLinkProperty
{
	public override string Data {
		set {
			base.Data = value;
			this.RangedResult = null;
			if (string.IsNullOrEmpty (this.Data)) {
				return;
			}
			float v = 0f;
			if (!float.TryParse(this.Data, out v)) {
				return;
			}
			if (v >= 0f && v <= 1f) {
				this.RangedResult = v;
			} else {
				this.NonRangedResult = v;
			}
		}
	}
}

/// <summary>
/// These unwrap the nullable results with a fallback chosen by the caller; linkProp itself must not
/// be null.
/// </summary>
public static class Extensions
{
	public static float GetRangedResult(this ILinkProperty linkProp, float defaultValue) {
		if (linkProp.RangedResult.HasValue) {
			return linkProp.RangedResult.Value;
		} else {
			return defaultValue;
		}
	}

	public static float GetNonRangedResult(this ILinkProperty linkProp, float defaultValue) {
		if (linkProp.NonRangedResult.HasValue) {
			return linkProp.NonRangedResult.Value;
		} else {
			return defaultValue;
		}
	}
}

/// <summary>
/// Ids compare by their Value string alone, whatever the subclass, so a DirectMeasurementId and a
/// FeedbackClassPrimaryMeasurementId with equal Value are equal. A string converts implicitly into
/// a DirectMeasurementId.
/// </summary>
public abstract class MeasurementId : IEquatable<MeasurementId> {

	public abstract string Value {
		get;
		protected set;
	}

	public static implicit operator string(MeasurementId m) {
		if (m == null) {
			return null;
		}
		return m.Value;
	}

	public static implicit operator MeasurementId(string id) {
		return new DirectMeasurementId (id);
	}

	public bool Equals (MeasurementId other) {
		if (other == null) {
			return false;
		}
		// A null Value is equal only to another null Value.
		return string.Equals (Value, other.Value);
	}

	public override bool Equals (object obj)
	{
		if (obj == null) {
			return false;
		}
		MeasurementId other = obj as MeasurementId;
		if (other == null) {
			return false;
		}
		return Equals (other);
	}

	public override int GetHashCode ()
	{
		if (Value == null) {
			return 0;
		}
		return Value.GetHashCode ();
	}

	/// <summary>
	/// The object casts avoid recursing into this operator. When only first is null,
	/// second.Equals(first) returns false.
	/// </summary>
	public static bool operator == (MeasurementId first, MeasurementId second) {
		if ((object)first == (object)second) {
			return true;
		}
		if ((object)first != null) {
			return first.Equals (second);
		}
		return second.Equals (first);
	}

	public static bool operator != (MeasurementId first, MeasurementId second) {
		return ! (first == second);
	}
}


public sealed class DirectMeasurementId : MeasurementId {
	public override string Value {
		get;
		protected set;
	}

	public DirectMeasurementId(string value) {
		this.Value = value;
	}
}

/// <summary>
/// Value is resolved on first read from the feedback class named in the constructor, through
/// SVClient.instance, and a non-empty result is cached. While the lookup finds nothing, Value stays
/// null and is retried on every read, so this id's equality and hash can change once the lookup
/// succeeds.
/// </summary>
public sealed class FeedbackClassPrimaryMeasurementId : MeasurementId {
	public override string Value {
		get {
			if (!string.IsNullOrEmpty (this.value)) {
				return this.value;
			}

			var feedbackClass = SVClient.instance.FindFeedbackClass (feedbackClassName);
			if (feedbackClass != null) {
				this.value = feedbackClass.PrimaryMeasurementID;
			}
			return this.value;
		}
		protected set {
			// Ignore, use feedbackClassName instead
		}
	}

	public FeedbackClassPrimaryMeasurementId(string feedbackClassName) {
		this.feedbackClassName = feedbackClassName;
	}

	private string feedbackClassName;
	private string value;
}

/// <summary>
/// Wrapping the count in its own type lets the formatter tell a decimal-place count apart from a
/// rounding operation by indexer overload.
/// </summary>
public struct NumDecimalPlaces
{

	public readonly int Value;

	public NumDecimalPlaces(int value)
	{
		this.Value = value;
	}

	public static implicit operator int(NumDecimalPlaces n) {
		return n.Value;
	}

}

public static class LinkPropertyDataFormatter
{
	public static readonly Selector Select = default(Selector);

	public struct Selector {
		public Func<float, string> this [LinkPropertyResultRoundingOperation op] {
			get {
				switch (op) {
				case LinkPropertyResultRoundingOperation.Ceil:
					return ceil;
				case LinkPropertyResultRoundingOperation.Round:
					return round;
				case LinkPropertyResultRoundingOperation.Floor:
					return floor;
				default:
					return null;
				}
			}
		}
		/// <summary>
		/// Builds a new delegate on each access using format "F" plus the count. A count of 2 turns
		/// 3.14159 into "3.14" in the current culture's notation, and 0 gives whole numbers.
		/// </summary>
		public Func<float, string> this [NumDecimalPlaces n] {
			get {
				return v => v.ToString ("F" + n.Value.ToString ());
			}
		}
		private static readonly Func<float, string> ceil = v => Mathf.CeilToInt (v).ToString ();
		private static readonly Func<float, string> floor = v => Mathf.FloorToInt (v).ToString ();
		private static readonly Func<float, string> round = v => Mathf.RoundToInt (v).ToString ();
	}
}
}
