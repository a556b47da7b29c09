/*
 * Declares the attributes that tell a graph training page which feedback channels it uses, and an
 * abstract base class for those pages. GetFeedbackChannelSet reads a page type's channel
 * attributes by reflection and checks them: levels must come in pairs, a fallback needs a primary,
 * and, when the filter asks for it, each channel must be registered and active in the activation
 * manager. It then builds a FeedbackChannelHandleSet from them. The page constructor runs this
 * twice. The first pass records the set the page uses. The second pass, with only loadable
 * channels, loads that set into SVClient, or unloads the current one for an arbitrary-feedback
 * page. Initialize must be called once before Start, Stop, Restart, Reset, Pause or Resume, which
 * otherwise throw. These share the running, paused and reset flags and a lazily created StopWatch.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using UnityEngine;

using TeldeTix;

using TeldeTix.Activation;
using TeldeTix.Biofeedback;
using TeldeTix.Collections;
using TeldeTix.Data;
using TeldeTix.Diagnostics;

using Comment = System.String;

#endregion

/// <summary>
/// Pairs a class name with a channel count condition kept as text; the text is parsed only on the
/// first read of ChannelCountCondition, so a malformed string never throws here.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true,
  AllowMultiple = false)]
public class FeedbackChannelCountConditionAttribute :
  Attribute
{
  public FeedbackChannelCountConditionAttribute(string className,
    string channelCountConditionString)
  {
    // A null class name becomes empty, so Equals and GetHashCode can call methods on ClassName
    // without a null check.
    ClassName = className ?? "";
    this.channelCountConditionString = channelCountConditionString;
  }

  public FeedbackChannelCountCondition ChannelCountCondition
  {
    get
    {
      // The first read converts the string through the implicit string operator and caches the
      // result in the nullable field, so later reads skip parsing; a string that fails to parse
      // yields a condition that matches no count.
      if (!channelCountCondition.HasValue) {
        channelCountCondition = (FeedbackChannelCountCondition)
          channelCountConditionString;
      }

      return channelCountCondition.Value;
    }
  }

  public readonly string ClassName;


  public override bool Equals(object obj)
  {
    if (obj == null) {
      return false;
    }

    if (ReferenceEquals(this, obj)) {
      return true;
    }

    return Equals(obj as FeedbackChannelCountConditionAttribute);
  }

  public bool Equals(FeedbackChannelCountConditionAttribute other)
  {
    if (other == null) {
      return false;
    }

    if (ReferenceEquals(this, other)) {
      return true;
    }

    // Comparing the conditions forces both attributes to parse their strings.
    return ClassName.Equals(other.ClassName) &&
      ChannelCountCondition == other.ChannelCountCondition;
  }

  public override int GetHashCode()
  {
    return ClassName.GetHashCode() ^ ChannelCountCondition.GetHashCode();
  }

  public static bool operator ==(FeedbackChannelCountConditionAttribute a,
    FeedbackChannelCountConditionAttribute b)
  {
    // ReferenceEquals covers the case where both are null; the cast to object keeps the null test
    // from calling this operator again.
    if (ReferenceEquals(a, b)) {
      return true;
    }

    if (((object) a) == null) {
      return false;
    }

    return a.Equals(b);
  }

  public static bool operator !=(FeedbackChannelCountConditionAttribute a,
    FeedbackChannelCountConditionAttribute b)
  {
    if (ReferenceEquals(a, b)) {
      return false;
    }

    if (((object) a) == null) {
      return true;
    }

    return !a.Equals(b);
  }


  /// <summary>
  /// Empty until ChannelCountCondition is first read.
  /// </summary>
  private FeedbackChannelCountCondition? channelCountCondition;

  private readonly string channelCountConditionString;
}

[AttributeUsage(AttributeTargets.Class, Inherited = true,
  AllowMultiple = false)]
public sealed class ArbitraryFeedbackAttribute : Attribute
{
  public ArbitraryFeedbackAttribute()
  {
  }
}

/// <summary>
/// Packs the comparison type into the upper 32 bits of a long and the operand into the lower 32
/// bits; GreaterThan(2) becomes (4L &lt;&lt; 32) | 2, since GreaterThan is 4 in Type. The default
/// value 0 means None with operand 0, which IsMatchedBy treats as matching every count.
/// </summary>
public struct FeedbackChannelCountCondition
{
  private FeedbackChannelCountCondition(Type type, int value)
  {
    this.value = ((long) type) << 32 | value;
  }

  public override bool Equals(object obj)
  {
    if (obj == null) {
      return false;
    }

    return obj is FeedbackChannelCountCondition &&
      Equals((FeedbackChannelCountCondition) obj);
  }

  public bool Equals(FeedbackChannelCountCondition other)
  {
    return value == other.value;
  }

  public override int GetHashCode()
  {
    // Only the operand bits feed the hash, so ">3" and "<3" share a hash code while Equals still
    // tells them apart.
    return (int) (value & 0xffffffffU);
  }

  public static implicit operator long(FeedbackChannelCountCondition c)
  {
    return c.value;
  }

  /// <summary>
  /// Stores the packed value as given, with no check that the upper half names a known Type.
  /// </summary>
  public static implicit operator FeedbackChannelCountCondition(long v)
  {
    FeedbackChannelCountCondition condition;
    condition.value = v;
    return condition;
  }

  /// <summary>
  /// A failed parse gives None with operand int.MaxValue, which IsMatchedBy never matches because
  /// its default case needs operand 0; null or empty text instead parses to the default that
  /// matches everything.
  /// </summary>
  public static implicit operator FeedbackChannelCountCondition(string v)
  {
    FeedbackChannelCountCondition condition;
    if (!TryParse(v, out condition)) {
      condition = new FeedbackChannelCountCondition(Type.None, int.MaxValue);
    }
    return condition;
  }

  public static FeedbackChannelCountCondition LowerThan(int value)
  {
    return new FeedbackChannelCountCondition(Type.LowerThan, value);
  }

  public static FeedbackChannelCountCondition LowerThanOrEqual(int value)
  {
    return
      new FeedbackChannelCountCondition(Type.LowerThanOrEqual, value);
  }

  public static FeedbackChannelCountCondition Equal(int value)
  {
    return new FeedbackChannelCountCondition(Type.Equal, value);
  }

  public static FeedbackChannelCountCondition GreaterThan(int value)
  {
    return
      new FeedbackChannelCountCondition(Type.GreaterThan, value);
  }

  public static FeedbackChannelCountCondition GreaterThanOrEqual(int value)
  {
    return new FeedbackChannelCountCondition(Type.GreaterThanOrEqual,
      value);
  }

  /// <summary>
  /// Unpacks the type and operand again; for "&gt;= 3", IsMatchedBy(3) is true and IsMatchedBy(2)
  /// is false. The default branch handles None and any unknown type and matches only when the
  /// operand is zero.
  /// </summary>
  public bool IsMatchedBy(int value)
  {
    var type = (Type) (this.value >> 32);
    var condition = (int) (this.value & 0xffffffffU);

    switch (type) {
    default:
      return condition == 0;

    case Type.LowerThan:
      return value < condition;

    case Type.LowerThanOrEqual:
      return value <= condition;

    case Type.Equal:
      return value == condition;

    case Type.GreaterThan:
      return value > condition;

    case Type.GreaterThanOrEqual:
      return value >= condition;
    }
  }

  /// <summary>
  /// Accepts optional whitespace, then one of &gt;, &gt;=, &lt;, &lt;=, = or ==, then an integer. "
  /// &gt;= 3 " gives GreaterThanOrEqual 3, "5" fails for lack of an operator, and null, empty or
  /// whitespace-only text succeeds with the default condition.
  /// </summary>
  public static bool TryParse(string str,
    out FeedbackChannelCountCondition condition)
  {
    condition = new FeedbackChannelCountCondition();

    if (string.IsNullOrEmpty(str)) {
      return true;
    }

    Type type = Type.None;

    for (int i = 0; i < str.Length; i++) {
      if (!char.IsWhiteSpace(str[i])) {
        if (type == Type.None) {
          // An operator in the last position has no operand; returning here also keeps the str[i +
          // 1] reads below in range.
          if (i + 1 == str.Length) {
            return false;
          }

          if (str[i] == '>') {
            if (str[i + 1] == '=') {
              type = Type.GreaterThanOrEqual;
              i++;
            }
            else {
              type = Type.GreaterThan;
            }
          }
          else if (str[i] == '<') {
            if (str[i + 1] == '=') {
              type = Type.LowerThanOrEqual;
              i++;
            }
            else {
              type = Type.LowerThan;
            }
          }
          else if (str[i] == '=') {
            type = Type.Equal;
            // "==" is accepted as a synonym of "=".
            if (str[i + 1] == '=') {
              i++;
            }
          }
          else {
            return false;
          }
        }
        else {
          int conditionInt;
          // Everything from the first non-whitespace character after the operator must parse as
          // one integer, so "< 3 4" fails.
          if (!int.TryParse(str.Substring(i).TrimEnd(), out conditionInt)) {
            return false;
          }

          condition = new FeedbackChannelCountCondition(type, conditionInt);
          return true;
        }
      }
    }

    // Reached only when no integer followed: true for whitespace-only text, false when an operator
    // such as ">=" had nothing after it.
    return type == Type.None;
  }

  public static bool operator ==(FeedbackChannelCountCondition a,
    FeedbackChannelCountCondition b)
  {
    return a.value == b.value;
  }

  public static bool operator !=(FeedbackChannelCountCondition a,
    FeedbackChannelCountCondition b)
  {
    return a.value != b.value;
  }


  private long value;

  /// <summary>
  /// The numeric values of these members are what goes into the upper 32 bits, so reordering them
  /// changes every packed value.
  /// </summary>
  private enum Type
  {
    None = 0,
    LowerThan,
    LowerThanOrEqual,
    Equal,
    GreaterThan,
    GreaterThanOrEqual
  }
}

/// <summary>
/// Several of these may sit on one class. Each names a feedback class and a zero-based channel
/// number. GetFeedbackChannelSet requires StartingLevel and TargetLevel to be set together or not
/// at all.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true,
  AllowMultiple = true)]
public class FeedbackChannelAttribute : Attribute
{
  /// <summary>
  /// Channels with this false are skipped when a filter sets ExcludeNotLoadableChannels.
  /// </summary>
  public bool NeedsLoading { get; set; }

  /// <summary>
  /// An optional channel that is unavailable is dropped instead of raising an exception, but only
  /// where GetFeedbackChannelSet checks this flag.
  /// </summary>
  public bool Optional { get; set; }

  public bool HasStartingLevel
  {
    get
    {
      return hasStartingLevel;
    }
  }

  public float StartingLevel
  {
    get
    {
      return startingLevel;
    }

    set
    {
      // The flag records that the level was set, so a level explicitly set to 0 is told apart from
      // an unset one.
      hasStartingLevel = true;
      startingLevel = value;
    }
  }

  public bool HasTargetLevel
  {
    get
    {
      return hasTargetLevel;
    }
  }

  public float TargetLevel
  {
    get
    {
      return targetLevel;
    }

    set
    {
      hasTargetLevel = true;
      targetLevel = value;
    }
  }

  public FeedbackChannelAttribute(String className, int channelNumber)
  {
    // A null class name becomes empty, and the defaults are NeedsLoading true and Optional false.
    ClassName = className ?? String.Empty;
    ChannelNumber = channelNumber;
    NeedsLoading = true;
    Optional = false;
  }

  public FeedbackChannelAttribute(String className) :
    this(className, 0)
  {
  }

  public override bool Equals(object obj)
  {
    if (obj == null) {
      return false;
    }

    if (ReferenceEquals(this, obj)) {
      return true;
    }

    return Equals(obj as FeedbackChannelAttribute);
  }

  public bool Equals(FeedbackChannelAttribute other)
  {
    if (other == null) {
      return false;
    }

    if (ReferenceEquals(this, other)) {
      return true;
    }

    // Levels, flags and the attribute subclass are ignored, so a primary and a plain attribute
    // with the same class and channel compare equal.
    return ClassName.Equals(other.ClassName)
      && (ChannelNumber == other.ChannelNumber);
  }

  public override int GetHashCode()
  {
    return ClassName.GetHashCode() ^ ChannelNumber;
  }

  public static bool operator ==(FeedbackChannelAttribute a,
    FeedbackChannelAttribute b)
  {
    if (ReferenceEquals(a, b)) {
      return true;
    }

    if (((object) a) == null) {
      return false;
    }

    return a.Equals(b);
  }

  public static bool operator !=(FeedbackChannelAttribute a,
    FeedbackChannelAttribute b)
  {
    if (ReferenceEquals(a, b)) {
      return false;
    }

    if (((object) a) == null) {
      return true;
    }

    return !a.Equals(b);
  }


  public readonly String ClassName;
  public readonly int ChannelNumber;


  private float startingLevel;
  private bool hasStartingLevel;

  private float targetLevel;
  private bool hasTargetLevel;
}

/// <summary>
/// Marks the page's main channel; at most one per class. The Optional and NeedsLoading properties
/// below hide the base ones only when read through this type; code that reads through
/// FeedbackChannelAttribute, as GetFeedbackChannelSet does, sees the base values.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true,
  AllowMultiple = false)]
public class PrimaryFeedbackChannelAttribute : FeedbackChannelAttribute
{
  public PrimaryFeedbackChannelAttribute(String className,
    int channelNumber) :
    base(className, channelNumber)
  {
  }

  public PrimaryFeedbackChannelAttribute(String className) :
    base(className)
  {
  }


  public bool Optional
  {
    get
    {
      return false;
    }
  }

  public bool NeedsLoading
  {
    get
    {
      return true;
    }
  }
}

/// <summary>
/// Marks a second channel paired with the primary; GetFeedbackChannelSet rejects a fallback on a
/// class without a primary.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true,
  AllowMultiple = false)]
public class FallbackFeedbackChannelAttribute : FeedbackChannelAttribute
{
  public FallbackFeedbackChannelAttribute(String className,
    int channelNumber) :
    base(className, channelNumber)
  {
  }

  public FallbackFeedbackChannelAttribute(String className) :
    base(className)
  {
  }


  public bool Optional
  {
    get
    {
      return false;
    }
  }

  public bool NeedsLoading
  {
    get
    {
      return true;
    }
  }
}

public abstract class GraphTrainingPageBase
{
  public GraphTrainingPageBase() :
    this(false)
  {
  }

  /// <summary>
  /// With noFeedback set, no channels are read and UsedFeedbackChannelSet stays null. Otherwise
  /// SVClient.instance must exist, and an invalid or unavailable non-optional channel makes the
  /// constructor throw.
  /// </summary>
  public GraphTrainingPageBase(bool noFeedback)
  {
    if (noFeedback) {
      return;
    }

    var type = GetType();
    var feedbackChannelFilter = new FeedbackChannelFilter();
    feedbackChannelFilter.VerifyChannelsExist = true;
    feedbackChannelFilter.ActivationManager = SVClient.instance;

    UsedFeedbackChannelSet = GetFeedbackChannelSet(type,
      feedbackChannelFilter);

    // The second pass keeps only loadable channels. A non-null set is loaded. An
    // arbitrary-feedback page unloads the current set. A page with no channel attributes, or whose
    // optional primary is unavailable, leaves the current set as it is.
    if (!SVClient.instance.mAdvancedGraphing &&
        !GraphTrainingLayout.instance.CalibrationScreenMode) {
      bool arbitraryFeedback;
      var type1 = GetType();
      feedbackChannelFilter = new FeedbackChannelFilter();
      feedbackChannelFilter.ExcludeNotLoadableChannels = true;
      feedbackChannelFilter.VerifyChannelsExist = true;
      feedbackChannelFilter.ActivationManager = SVClient.instance;
      var feedbackChannelSet = GetFeedbackChannelSet(type1,
        out arbitraryFeedback, feedbackChannelFilter);

      if (feedbackChannelSet != null) {
        SVClient.instance.LoadFeedbackChannelSet(feedbackChannelSet);
      }
      else if (arbitraryFeedback) {
        SVClient.instance.UnloadCurrentFeedbackSet();
      }
    }
  }

  /// <summary>
  /// The default has every flag false and no manager, meaning no existence checks and no channels
  /// excluded; IgnoreChannelNumberConstraints matters only when VerifyChannelsExist is set.
  /// </summary>
  public struct FeedbackChannelFilter
  {
    public bool ExcludeNotLoadableChannels { get; set; }

    public bool VerifyChannelsExist { get; set; }

    public IFeedbackActivationManager ActivationManager { get; set; }

    public bool IgnoreChannelNumberConstraints { get; set; }
  }

  static public FeedbackChannelHandleSet GetFeedbackChannelSet(Type type,
    FeedbackChannelFilter filter = default(FeedbackChannelFilter))
  {
    bool arbitraryFeedback;
    return GetFeedbackChannelSet(type, out arbitraryFeedback, filter);
  }

  /// <summary>
  /// Returns null for arbitrary-feedback classes, for classes without channel attributes, and when
  /// an optional lone primary is unavailable. Other rule breaks throw InvalidOperationException,
  /// and a missing manager or registry under VerifyChannelsExist throws ArgumentException.
  /// </summary>
  static public FeedbackChannelHandleSet GetFeedbackChannelSet(Type type,
    out bool arbitraryFeedback,
    FeedbackChannelFilter filter = default(FeedbackChannelFilter))
  {
    arbitraryFeedback = false;

    // ArbitraryFeedback and channel attributes on the same class contradict each other, so the
    // pair is rejected.
    if (type.IsDefined(typeof(ArbitraryFeedbackAttribute), true)) {
      if (((FeedbackChannelAttribute[])
          type.GetCustomAttributes(
            typeof(FeedbackChannelAttribute), true)).Length != 0) {
        throw new InvalidOperationException();
      }

      arbitraryFeedback = true;
      return null;
    }

    if (filter.VerifyChannelsExist) {
      if (filter.ActivationManager == null ||
          filter.ActivationManager.FeedbackClassRegistry == null) {
        throw new ArgumentException();
      }
    }

    var attributes = (FeedbackChannelAttribute[])
      type.GetCustomAttributes(typeof(FeedbackChannelAttribute), true);

    if (attributes.Length == 0) {
      return null;
    }

    FeedbackChannelAttribute primaryFeedbackChannelAttribute = null;
    FeedbackChannelAttribute fallbackFeedbackChannelAttribute = null;

    // The first pass only finds the Primary and Fallback attributes; every other attribute is
    // handled in the loop after the set is built.
    foreach (var attribute in attributes) {
      if (filter.ExcludeNotLoadableChannels &&
          !attribute.NeedsLoading) {
        continue;
      }

      if (primaryFeedbackChannelAttribute != null &&
          fallbackFeedbackChannelAttribute != null) {
        break;
      }

      if (attribute is PrimaryFeedbackChannelAttribute) {
        if (primaryFeedbackChannelAttribute != null) {
          throw new InvalidOperationException();
        }

        primaryFeedbackChannelAttribute = attribute;

        if (primaryFeedbackChannelAttribute.HasStartingLevel !=
            primaryFeedbackChannelAttribute.HasTargetLevel) {
          throw new InvalidOperationException();
        }

        if (filter.VerifyChannelsExist) {
          var feedbackClass = filter.ActivationManager.FeedbackClassRegistry
            .FindFeedbackClass(primaryFeedbackChannelAttribute.ClassName);

          // A channel counts as available when its class is in the registry, its zero-based number
          // is one of that class's channels (unless IgnoreChannelNumberConstraints is set) and the
          // manager reports the class active; here unavailability always throws, even for
          // Optional.
          if (feedbackClass == null ||
              !(filter.IgnoreChannelNumberConstraints ||
                feedbackClass.ChannelNumbers.Contains(
                  FeedbackChannelNumber.ZeroBased(
                    primaryFeedbackChannelAttribute.ChannelNumber)))
              || !filter.ActivationManager.IsFeedbackClassActive(
                feedbackClass.Name)) {
            throw new InvalidOperationException();
          }
        }
      }
      else if (attribute is FallbackFeedbackChannelAttribute) {
        if (fallbackFeedbackChannelAttribute != null) {
          throw new InvalidOperationException();
        }

        fallbackFeedbackChannelAttribute = attribute;

        if (fallbackFeedbackChannelAttribute.HasStartingLevel !=
            fallbackFeedbackChannelAttribute.HasTargetLevel) {
          throw new InvalidOperationException();
        }

        if (filter.VerifyChannelsExist) {
          var feedbackClass = filter.ActivationManager.FeedbackClassRegistry
            .FindFeedbackClass(
              fallbackFeedbackChannelAttribute.ClassName);

          if (feedbackClass == null ||
              !(filter.IgnoreChannelNumberConstraints ||
                feedbackClass.ChannelNumbers.Contains(
                  FeedbackChannelNumber.ZeroBased(
                    fallbackFeedbackChannelAttribute.ChannelNumber)))
              || !filter.ActivationManager.IsFeedbackClassActive(
                feedbackClass.Name)) {
            throw new InvalidOperationException();
          }
        }
      }
    }

    if (fallbackFeedbackChannelAttribute != null &&
        primaryFeedbackChannelAttribute == null) {
      throw new InvalidOperationException();
    }

    // Without an explicit primary, the class must carry exactly one channel attribute, and that
    // one becomes the primary.
    if (primaryFeedbackChannelAttribute == null) {
      if (attributes.Length != 1) {
        throw new InvalidOperationException();
      }

      primaryFeedbackChannelAttribute = attributes[0];

      if (primaryFeedbackChannelAttribute.HasStartingLevel !=
          primaryFeedbackChannelAttribute.HasTargetLevel) {
        throw new InvalidOperationException();
      }

      if (filter.VerifyChannelsExist) {
        var feedbackClass = filter.ActivationManager.FeedbackClassRegistry
          .FindFeedbackClass(primaryFeedbackChannelAttribute.ClassName);

        if (feedbackClass == null ||
            !(filter.IgnoreChannelNumberConstraints ||
            feedbackClass.ChannelNumbers.Contains(
              FeedbackChannelNumber.ZeroBased(
                primaryFeedbackChannelAttribute.ChannelNumber))) ||
              !filter.ActivationManager.IsFeedbackClassActive(
                feedbackClass.Name)) {
          // Only in this path can Optional drop the primary, which makes the method return null
          // below.
          if (primaryFeedbackChannelAttribute.Optional) {
            primaryFeedbackChannelAttribute = null;
          }
          else {
            throw new InvalidOperationException();
          }
        }
      }
    }

    if (primaryFeedbackChannelAttribute == null) {
      return null;
    }

    FeedbackChannelHandleSet set = null;

    // Calibration settings exist only when levels were given; StartingLevel 0.2 and TargetLevel
    // 0.8 produce settings (0.2, 0.8), and no levels produce null. The earlier pairing checks
    // ensure HasTargetLevel implies HasStartingLevel.
    var primaryFeedbackChannelHandle = new FeedbackChannelHandle(
      primaryFeedbackChannelAttribute.ClassName,
      FeedbackChannelNumber.ZeroBased(
        primaryFeedbackChannelAttribute.ChannelNumber),
      !primaryFeedbackChannelAttribute.HasTargetLevel ? null :
      new FeedbackChannelCalibrationSettings?(
        new FeedbackChannelCalibrationSettings(
          primaryFeedbackChannelAttribute.StartingLevel,
          primaryFeedbackChannelAttribute.TargetLevel)));

    if (fallbackFeedbackChannelAttribute != null) {
      var fallbackFeedbackChannelHandle = new FeedbackChannelHandle(
        fallbackFeedbackChannelAttribute.ClassName,
        FeedbackChannelNumber.ZeroBased(
          fallbackFeedbackChannelAttribute.ChannelNumber),
        !fallbackFeedbackChannelAttribute.HasTargetLevel ? null :
        new FeedbackChannelCalibrationSettings?(
          new FeedbackChannelCalibrationSettings(
            fallbackFeedbackChannelAttribute.StartingLevel,
            fallbackFeedbackChannelAttribute.TargetLevel)));

      set = new FeedbackChannelHandleSet(
        primaryFeedbackChannelHandle, fallbackFeedbackChannelHandle);
    }
    else {
      set = new FeedbackChannelHandleSet(primaryFeedbackChannelHandle);
    }

    // Adds every remaining attribute as an extra handle; in the lone-primary path nothing remains.
    foreach (var attribute in attributes) {
      if (filter.ExcludeNotLoadableChannels &&
          !attribute.NeedsLoading) {
        continue;
      }

      // Reference comparison is used because the overloaded equality would also skip a different
      // attribute that names the same class and channel.
      if (!ReferenceEquals(attribute, primaryFeedbackChannelAttribute) &&
          !ReferenceEquals(attribute, fallbackFeedbackChannelAttribute)) {
        if (attribute.HasStartingLevel != attribute.HasTargetLevel) {
          throw new InvalidOperationException();
        }

        if (filter.VerifyChannelsExist) {
          var feedbackClass = filter.ActivationManager.FeedbackClassRegistry
            .FindFeedbackClass(attribute.ClassName);

          if (feedbackClass == null ||
              !(filter.IgnoreChannelNumberConstraints ||
              feedbackClass.ChannelNumbers.Contains(
                FeedbackChannelNumber.ZeroBased(attribute.ChannelNumber)))
              || !filter.ActivationManager.IsFeedbackClassActive(
                feedbackClass.Name)) {
            // Unavailable optional extras are left out; non-optional ones throw.
            if (attribute.Optional) {
              continue;
            }
            else {
              throw new InvalidOperationException();
            }
          }
        }

        var handle = new FeedbackChannelHandle(
          attribute.ClassName,
          FeedbackChannelNumber.ZeroBased(attribute.ChannelNumber),
          !attribute.HasTargetLevel ? null :
          new FeedbackChannelCalibrationSettings?(
            new FeedbackChannelCalibrationSettings(
              attribute.StartingLevel, attribute.TargetLevel)));

        set.Add(handle);
      }
    }

    return set;
  }

  public void Initialize()
  {
    // Initialize runs OnInitialize at most once; further calls return immediately.
    if (isInitialized) {
      return;
    }

    isInitialized = true;

    OnInitialize();
  }


  protected virtual void OnInitialize()
  {
  }


  /// <summary>
  /// Null when the page was built with noFeedback or when no channel set was resolved.
  /// </summary>
  protected readonly FeedbackChannelHandleSet UsedFeedbackChannelSet;

  protected string UsedFeedback
  {
    get
    {
      if (UsedFeedbackChannelSet == null) {
        return null;
      }

      return UsedFeedbackChannelSet.PrimaryFeedbackChannelHandle.ClassName;
    }
  }

  private bool isInitialized;


  // Derived classes need to use contentRect in LayoutPage() as their main
  // layout=placement of GUI content.
  protected Rect contentRect = new Rect(0, 0, 0, 0);

  protected bool guiNeedsLayout;

  protected bool isRunning;

  protected bool isPaused;


  protected abstract void LayoutPage();

  protected abstract void PassOnGUIPage();

  public abstract void PassOnPostRenderPage();

  public virtual void PassUpdate()
  {
  }


  // Main layout=placement of the GUI content will happen in the LayoutPage()
  // function, which is intended to be called during OnGUI. Derived classes
  // need to implement the LayoutPage() function to do this. There is a public
  // function Layout(rect) that will set the rect: e.g. for getting the general
  // layout going, and which will also call LayoutPage() in this case, but
  // otherwise only called from OnGUI.
  public void PassOnGUI()
  {
    // Layout is redone during a GUI pass only while guiNeedsLayout is set; this class never sets
    // or clears the flag, so derived pages manage it.
    if (guiNeedsLayout) {
      LayoutPage();
    }

    PassOnGUIPage();
  }

  public void Layout(Rect _contentRect)
  {
    // Copies the rect and lays the page out right away, outside OnGUI.
    contentRect = new Rect(_contentRect);
    LayoutPage();
  }

  private StopWatch Timer
  {
    get
    {
      // The StopWatch is created on first use and paused at once; Start later sets its start time.
      if (timer != null) {
        return timer;
      }

      timer = new StopWatch();
      timer.Pause();

      return timer;
    }
  }
  
  private StopWatch timer;

  protected float CurrentTime
  {
    get
    {
      return Timer.Time;
    }
  }

  // Specifying the startTime of the Start function allows a graph page to
  // synchronize its internal time count with some external clock.
  public virtual bool Start(float startTime = 0f)
  {
    // Returns false if already running. Reset runs first unless nothing has been started since the
    // last reset, so a Start after a Stop calls the derived Reset before the timer starts at
    // startTime.
    if (!isInitialized) {
      throw new InvalidOperationException("not initialized");
    }

    if (isRunning) {
      return false;
    }

    if (!wasReset) {
      Reset();
    }

    wasReset = false;

    Timer.Start(startTime);
    isRunning = true;

    return true;
  }

  public virtual bool Stop()
  {
    if (!isInitialized) {
      throw new InvalidOperationException("not initialized");
    }

    bool wasRunning = false;

    // Clears the running and paused flags and restarts the timer at 0 before pausing it; returns
    // whether the page had been running.
    if (isRunning) {
      isRunning = false;
      isPaused = false;
      wasRunning = true;

      Timer.Start(0f);
      Timer.Pause();
    }

    return wasRunning;
  }

  public virtual void Restart()
  {
    if (!isInitialized) {
      throw new InvalidOperationException("not initialized");
    }

    // The time is read before Stop resets the timer. A page running at 12.5 is stopped and started
    // again with 12.5, and Start's Reset call runs on the way. A page that is not running is left
    // alone.
    float pendingTime = Timer.Time;

    if (Stop()) {
      Start(pendingTime);
    }
  }

  public virtual void Reset()
  {
    if (!isInitialized) {
      throw new InvalidOperationException("not initialized");
    }

    Stop();
    // Setting the flag lets the next Start skip a second Reset.
    wasReset = true;
  }

  public virtual bool Pause()
  {
    if (!isInitialized) {
      throw new InvalidOperationException("not initialized");
    }

    var result = false;

    // Pausing succeeds only for a running, unpaused page; the return value tells whether the state
    // changed. Resume below mirrors this.
    if (!isPaused) {
      if (isRunning) {
        isPaused = true;
        result = true;

        Timer.Pause();
      }
    }

    return result;
  }

  public virtual bool Resume()
  {
    if (!isInitialized) {
      throw new InvalidOperationException("not initialized");
    }

    var result = false;

    if (isPaused) {
      if (isRunning) {
        isPaused = false;
        result = true;

	      Timer.Resume();
      }
    }

    return result;
  }

  public virtual void Destroy()
  {
    // Nothing to do here.
  }

  public virtual void DestroyBeforeReCreate()
  {
    // By default re-creation tears down the same way as Destroy.
    Destroy();
  }

  public virtual float RightPadding
  {
    get { return 0f; }
  }


  public virtual bool Enabled
  {
    get
    {
      return enabled;
    }

    set
    {
      enabled = value;
    }
  }


  private bool enabled = true;

  // Could do that differently by either moving the code from GraphTraining.cs
  // into this class, or by making this class hold a reference to the
  // GraphTraining instance and such, but this works, too. This is done by all
  // pages that have animation.
  protected static void CreateCameraForTheGraph(GameObject go)
  {
    // Clear flags Nothing keep whatever was already drawn, and culling mask 0 renders no layers.
    go.AddComponent<Camera>();
    Camera camera = go.GetComponent<Camera>();

    if (camera != null) {
      camera.clearFlags = CameraClearFlags.Nothing;
      camera.cullingMask = 0;
    }
  }

  /// <summary>
  /// Does nothing by default; Comment is an alias for string.
  /// </summary>
  public virtual void AddComment(Comment commentText)
  {
  }

  protected bool WasReset
  {
    get
    {
      return wasReset;
    }
  }

  public virtual float CameraDepth
  {
    get
    {
      return cameraDepth;
    }

    set
    {
      cameraDepth = value;
    }
  }


  public virtual int GUIDepth
  {
    get
    {
      return guiDepth;
    }

    set
    {
      guiDepth = value;
    }
  }

  private int guiDepth;


  public virtual bool Animated
  {
    get
    {
      return animated;
    }

    set
    {
      animated = value;
    }
  }

  private bool animated;


  protected static float? GetMeasurementValue(string measurementId)
  {
    // Returns null when there is no client, it is not connected, the channel id is unknown or its
    // value is unset; otherwise returns the current value.
    if (SVClient.instance == null || !SVClient.instance.IsConnected()) {
      return null;
    }

    var measurement = SVClient.instance.GenericDevice.GetDataChannel(
      measurementId);

    if (measurement == null) {
      return null;
    }

    if (!measurement.Value.IsSet) {
      return null;
    }

    return measurement.Value.Get();
  }

  /// <summary>
  /// Ids treated as secondary respiration belt channels by the filter methods below.
  /// </summary>
  protected static readonly HashSet<String>
    SecondaryRespirationBeltMeasurementIds =
      new HashSet<string>() {
        "REALBREATHPACER_CH2",
        "REALBREATHPACERRAW_CH2",
        "REALSECONDSPERBREATH_CH2",
        "WDZ55_CH2",
        "BPDRD_CH2"
      };

  #region Measurements Filtering

  public static void FilterOutTemperatureMeasurements(
    IFilterableDictionary<String, Measurement>
      measurements)
  {
    // Removes each entry whose id starts with "GP8TEMP".
    measurements.RemoveAll((id, msr) =>
      id.StartsWith("GP8TEMP"));
  }

  public static void FilterOutSecondaryRespirationBeltMeasurements(
    IFilterableDictionary<string, Measurement>
      measurements)
  {
    measurements.RemoveAll((id, msr) =>
      SecondaryRespirationBeltMeasurementIds.Contains(id));
  }

  public virtual void FilterOutMeasurementsOfInterest(
    IFilterableDictionary<string, Measurement>
      measurements)
  {
    // Keeps only temperature and secondary belt entries, the union of what the two methods above
    // remove: "GP8TEMP1" and "WDZ55_CH2" stay, while any other id is removed.
    measurements.RemoveAll((id, msr) =>
      !id.StartsWith("GP8TEMP") &&
      !SecondaryRespirationBeltMeasurementIds.Contains(id));
  }

  #endregion

  /// <summary>
  /// The base page has nothing to reload and reports failure; NeedsReload likewise stays false.
  /// </summary>
  public virtual bool Reload()
  {
    return false;
  }

  public virtual bool NeedsReload
  {
    get { return false; }
  }

  public bool AcceptUserInput
  {
    get
    {
      return acceptUserInput;
    }

    set
    {
      // The change hook fires only when the value actually changes, so assigning the current value
      // again does nothing.
      if (acceptUserInput != value) {
        acceptUserInput = value;
        OnAcceptUserInputPropertyChange();
      }
    }
  }

  protected virtual void OnAcceptUserInputPropertyChange()
  {
  }
  

  /// <summary>
  /// Evaluated at construction even with noFeedback, so Camera.main must exist then or reading
  /// depth throws.
  /// </summary>
  private float cameraDepth = Camera.main.depth;

  /// <summary>
  /// Starts true, so the first Start after construction skips Reset.
  /// </summary>
  private bool wasReset = true;

  private bool acceptUserInput = true;
}
