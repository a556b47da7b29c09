/*
 * Turns messages from the remote server into local state and serves that state back to other parts
 * of the client. ParseFeedbackCommand turns an XML element into the loaded feedback channel set or
 * a change to the active user's feedback. The TryParse*LinkProperty methods write labels, data and
 * range bounds into link properties that FindLinkProperty creates on first use.
 * DefaultParseJoystickData fills the axis array, the button bitmask and a short per-frame history
 * of button states. GetJoystickIsButtonDown and GetJoystickIsButtonUp read that history, so they
 * only answer once packets from at least two frames have arrived.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Xml;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Input;
using TeldeTix.Activation;
using TeldeTix.Session;
using TeldeTix.Alive.Links.Enumeration;
using TeldeTix.Links;
using TeldeTix.Links.Enumeration;
using TeldeTix.SessionStatistics;
using TeldeTix.Diagnostics;
using System.Linq;
using TeldeTix.Localization;
using TeldeTix.Collections;
using UnityEngine.UI;

public partial class SVClient : MonoBehaviour, ITrainingCategoryManager,
  ISessionStatisticProvider, ILinkPropertyProvider<UtilLinkProperty>,
  IKeyboardMonitor,
  IProductActivationManager, IFeedbackActivationManager,
  IBreathPacer,
  IDeviceManager,
  IFeedbackClassRegistry, IDisplayControlSignalsReceiver,
  ILinkPropertyProvider<FeedbackLinkProperty>, ILinkPropertyProvider<GenericLinkProperty>,
  IMeasurementRegistry, IEnumerable<Measurement>, IServerDisplayManager, ISessionManager
{
  #region bluetooth and remote server functions
  /// <summary>
  /// An element with no attributes unloads the current set. Otherwise the primary class is checked
  /// first; if it is missing, unknown or inactive, the method either reloads the set or resets the
  /// named user's feedback. With a valid primary and a user name, it only sets that user's feedback
  /// and returns without touching the channel set. Without a user name, it builds the set from the
  /// primary, fallback and child secondary handles. NewFeedbackChannelSetLoaded is raised only when
  /// nothing was flagged invalid.
  /// </summary>
  private void ParseFeedbackCommand(XmlElement rootElement)
  {
    Debug.Log("Parsing feedback command");
    var xmlAttributes = rootElement.Attributes;
    if (xmlAttributes == null || xmlAttributes.Count == 0)
    {
      Debug.Log("The current feedback channel set has been unloaded");
      loadedFeedbackChannelSet = null;
      return;
    }

    var userName = rootElement.Attributes[RenviTor.ATT_USERNAME.ToString()];
    var primaryFeedbackClassName = rootElement.Attributes[RenviTor.ATT_VALUE_2.ToString()];
    if (primaryFeedbackClassName == null)
    {
      Debug.LogError("Primary feedback class name attribute is null");
      if (userName == null)
      {
        ReloadFeedbackSet();
        return;
      }

      ResetUserFeedback(userName.Value);
      return;
    }

    var primaryFeedbackClass = FindFeedbackClass(primaryFeedbackClassName.Value);
    if (primaryFeedbackClass == null)
    {
      Debug.LogError(primaryFeedbackClassName.Value + " feedback class (marked as primary) does not exist");
      if (userName == null)
      {
        ReloadFeedbackSet();
        return;
      }

      ResetUserFeedback(userName.Value);
      return;
    }

    if (!IsFeedbackClassActive(primaryFeedbackClass.Name))
    {
      Debug.LogError(primaryFeedbackClass.Name + " feedback class (marked as primary) is not active");
      if (userName == null)
      {
        ReloadFeedbackSet();
        return;
      }

      ResetUserFeedback(userName.Value);
      return;
    }

    Debug.Log("Primary feedback class is " + primaryFeedbackClass.Name);

    // A user name turns the command into a per-user feedback change, so the channel attributes
    // below are ignored for it.
    if (userName != null)
    {
      if (ActiveUser.instance.Name == userName.Value)
      {
        ActiveUser.instance.Feedback = primaryFeedbackClass.Name;
      }
      else
      {
        Debug.Log(userName.Value + " is not an active user");
      }
      return;
    }

    // Every recoverable problem below sets this flag and parsing goes on, so all warnings are
    // logged before the single reload at the end.
    bool invalid = false;

    int primaryChannelNumber = 0;
    var primaryChannelNumberAttribute = rootElement.Attributes["PrimaryFeedbackChannel"];
    if (primaryChannelNumberAttribute != null)
    {
      // When parsing fails, int.TryParse leaves primaryChannelNumber at 0, so channel 0 is used in
      // the handle even though the flag is set.
      if (!int.TryParse(primaryChannelNumberAttribute.Value, out primaryChannelNumber))
      {
        Debug.LogWarning("Primary feedback channel number '" + primaryChannelNumberAttribute.Value + "' can not be parsed");
        invalid = true;
      }
      else if (!primaryFeedbackClass.ChannelNumbers.Contains(FeedbackChannelNumber.ZeroBased(primaryChannelNumber)))
      {
        Debug.LogWarning("Primary feedback channel number " + primaryChannelNumberAttribute.Value + " is not valid");
        invalid = true;
        // An out-of-range number is replaced by the first channel the class lists. For example,
        // '7' for a class with channels {0, 1} becomes 0, and the set is still marked invalid.
        primaryChannelNumber = ((ZeroBasedFeedbackChannelNumber)primaryFeedbackClass.ChannelNumbers.FirstOrDefault(ZeroBasedFeedbackChannelNumber.Invalid)).Value;
      }
    }

    FeedbackClass fallbackFeedbackClass = null;
    var fallbackFeedbackClassName = rootElement.Attributes["FallbackFeedbackClass"];
    if (fallbackFeedbackClassName != null)
    {
      fallbackFeedbackClass = FindFeedbackClass(fallbackFeedbackClassName.Value);
      if (fallbackFeedbackClass == null)
      {
        Debug.LogWarning(fallbackFeedbackClassName.Value + " feedback class (marked as fallback) does not exist");
      }
      else if (!IsFeedbackClassActive(fallbackFeedbackClass.Name))
      {
        Debug.LogWarning(fallbackFeedbackClass.Name + " feedback class (marked as fallback) is not active");
        fallbackFeedbackClass = null;
      }

      // This covers both cases above: a name that resolves to no class, and a class that exists
      // but is inactive.
      if (fallbackFeedbackClass == null)
      {
        invalid = true;
      }
    }
    else
    {
      Debug.Log("Fallback feedback class name attribute is null");
    }

    int fallbackChannelNumber = 0;
    if (fallbackFeedbackClass != null)
    {
      var fallbackChannelNumberAttribute = rootElement.Attributes["FallbackFeedbackChannel"];
      if (fallbackChannelNumberAttribute != null)
      {
        if (!int.TryParse(fallbackChannelNumberAttribute.Value, out fallbackChannelNumber))
        {
          Debug.LogWarning("Fallback feedback channel number '" + fallbackChannelNumberAttribute.Value + "' can not be parsed");
          invalid = true;
        }
        else if (!fallbackFeedbackClass.ChannelNumbers.Contains(FeedbackChannelNumber.ZeroBased(fallbackChannelNumber)))
        {
          Debug.LogWarning("Fallback feedback channel number " + fallbackChannelNumberAttribute.Value + " is not valid");
          invalid = true;
          fallbackChannelNumber = ((ZeroBasedFeedbackChannelNumber)fallbackFeedbackClass.ChannelNumbers.FirstOrDefault(ZeroBasedFeedbackChannelNumber.Invalid)).Value;
        }
      }
    }

    // A missing or rejected fallback falls back to the primary handle, so the set always holds two
    // handles before any secondaries are added.
    if (fallbackFeedbackClass == null)
    {
      fallbackFeedbackClass = primaryFeedbackClass;
      fallbackChannelNumber = primaryChannelNumber;
      Debug.Log("Going to use the primary feedback class also as fallback");
    }

    // The set is assigned before the secondary children are checked, so it stays loaded even when
    // a later child makes the command invalid.
    loadedFeedbackChannelSet = new FeedbackChannelHandleSet
      (new FeedbackChannelHandle(primaryFeedbackClass.Name, FeedbackChannelNumber.ZeroBased(primaryChannelNumber)),
       new FeedbackChannelHandle(fallbackFeedbackClass.Name, FeedbackChannelNumber.ZeroBased(fallbackChannelNumber)));

    if (rootElement.HasChildNodes)
    {
      foreach (XmlNode node in rootElement.ChildNodes)
      {
        var classNameAttribute = node.Attributes[RenviTor.ATT_VALUE.ToString()];
        if (classNameAttribute == null)
        {
          // A child without the class-name attribute is skipped and adds no handle.
          invalid = true;
          Debug.Log("Secondary feedback class name attribute is null");
          continue;
        }

        var feedbackClass = FindFeedbackClass(classNameAttribute.Value);
        if (feedbackClass == null)
        {
          Debug.LogWarning(classNameAttribute.Value + " feedback class (marked as secondary) does not exist");
          invalid = true;
        }
        else if (!IsFeedbackClassActive(feedbackClass.Name))
        {
          Debug.LogWarning(feedbackClass.Name + " feedback class (marked as secondary) is not active");
          invalid = true;
        }
        else
        {
          int channelNumber = 0;
          var channelNumberAttribute = node.Attributes["Channel"];
          if (channelNumberAttribute != null)
          {
            if (!int.TryParse(channelNumberAttribute.Value, out channelNumber))
            {
              Debug.LogWarning("Secondary feedback channel number '" + channelNumberAttribute.Value + "' can not be parsed");
              invalid = true;
            }
            else if (!feedbackClass.ChannelNumbers.Contains(FeedbackChannelNumber.ZeroBased(channelNumber)))
            {
              Debug.LogWarning("Secondary feedback channel number " + channelNumberAttribute.Value + " is not valid");
              invalid = true;
              // This uses the same substitution rule as the primary channel: the first listed
              // channel of that class, with the set marked invalid.
              channelNumber = ((ZeroBasedFeedbackChannelNumber)feedbackClass.ChannelNumbers.FirstOrDefault(ZeroBasedFeedbackChannelNumber.Invalid)).Value;
            }
          }

          loadedFeedbackChannelSet.Add(new FeedbackChannelHandle(feedbackClass.Name, FeedbackChannelNumber.ZeroBased(channelNumber)));
        }
      }
    }

    // On any invalid part, the set is reloaded and the loaded event is not raised.
    if (invalid)
    {
      ReloadFeedbackSet();
      return;
    }

    if (NewFeedbackChannelSetLoaded != null)
    {
      NewFeedbackChannelSetLoaded();
    }
  }

  /// <summary>
  /// This runs when the primary class cannot be used but a user was named. Nothing happens unless
  /// that user is the active one.
  /// </summary>
  private void ResetUserFeedback(string userName)
  {
    if(userName == null)
    {
      Debug.Log("No user");
      return;
    }

    if (ActiveUser.instance.Name != userName)
    {
      Debug.Log(userName + " is not an active user");
      return;
    }
    // The value is written as null and then restored, so the Feedback setter runs twice and ends
    // with the same value it had before.
    var feedback = ActiveUser.instance.Feedback;
    ActiveUser.instance.Feedback = null;
    ActiveUser.instance.Feedback = feedback;
  }

  #endregion

  #region Link data providers

  /// <summary>
  /// The property is created lazily and stored, so every later call for the same key returns the
  /// same instance. The TryParse methods cast the result to ConcreteLinkProperty and rely on that.
  /// </summary>
  public ILinkProperty FindLinkProperty(FeedbackLinkProperty link)
  {
    ConcreteLinkProperty prop = null;
    if (!feedbackLinkData.TryGetValue(link, out prop))
    {
      prop = new RangedConcreteLinkProperty();
      feedbackLinkData.Add(link, prop);
    }
    return prop;
  }

  ILinkPropertyProviderEvents<FeedbackLinkProperty> ILinkPropertyProvider<FeedbackLinkProperty>.Events
  {
    get { return feedbackLinkPropertyProviderEvents; }
  }

  /// <summary>
  /// This returns false when the attribute is neither inhibit nor reward, so the caller can pass it
  /// on to another parser. It returns true once the value is stored.
  /// </summary>
  private bool TryParseFeedbackLinkProperty(char attr, string attrValue, bool isLabel, bool canUpdateResults = true)
  {
    FeedbackLinkProperty? feedbackProp = null;

    if (attr == RenviTor.ATT_INHIBIT)
    {
      feedbackProp = FeedbackLinkProperty.Inhibit;
    }
    else if (attr == RenviTor.ATT_REWARD)
    {
      feedbackProp = FeedbackLinkProperty.Reward;
    }

    if (!feedbackProp.HasValue)
    {
      return false;
    }

    var prop = FindLinkProperty(feedbackProp.Value) as ConcreteLinkProperty;
    if (isLabel)
    {
      prop.Label = attrValue;
      feedbackLinkPropertyProviderEvents[feedbackProp.Value].InvokeUpdate(prop, LinkPropertyUpdateFlags.Label);
    }
    else
    {
      prop.Data = attrValue;
      // With result updates disabled, the data is stored and the old result is cleared, but no
      // update event is raised.
      if (!canUpdateResults)
      {
        prop.NonRangedResult = null;
        return true;
      }
      feedbackLinkPropertyProviderEvents[feedbackProp.Value].InvokeUpdate(prop, LinkPropertyUpdateFlags.Data | LinkPropertyUpdateFlags.Result);
    }
    return true;
  }

  /// <summary>
  /// Labels and data are kept. Only the computed results are dropped, and an update is raised for
  /// every property created so far.
  /// </summary>
  private void ClearFeedbackLinkProperties()
  {
    foreach (FeedbackLinkProperty feedbackLinkProperty in feedbackLinkData.Keys)
    {
      var prop = feedbackLinkData[feedbackLinkProperty];
      prop.NonRangedResult = null;
      feedbackLinkPropertyProviderEvents[feedbackLinkProperty].InvokeUpdate(prop, LinkPropertyUpdateFlags.Data | LinkPropertyUpdateFlags.Result);
    }
  }

  #region SessionStatistics ISessionStatisticProvider

  /// <summary>
  /// Each call adds one more handler. StopMeasuringFPS removes one, so the calls must be paired.
  /// </summary>
  private void StartMeasuringFPS()
  {
    Singleton<FPSCounterBehaviour>.Instance.LastSecondFPSCalculated += OnLastSecondFPSCalculated;
  }

  private void StopMeasuringFPS()
  {
    // The null check lets this run even when the counter singleton no longer exists.
    if (Singleton<FPSCounterBehaviour>.Instance != null)
    {
      Singleton<FPSCounterBehaviour>.Instance.LastSecondFPSCalculated -= OnLastSecondFPSCalculated;
    }
  }

  /// <summary>
  /// The rate is reported only while a connection exists, and it is floored to an integer first.
  /// For example, 59.8 fps is sent as 59.
  /// </summary>
  private void OnLastSecondFPSCalculated(float fps)
  {
    if (!IsConnected())
    {
      return;
    }

    var output = Mathf.FloorToInt(fps);
    var cmd = string.Format("<{0} {1}='NotifyFrameRate' {2}='{3}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_VALUE, output);

    Send(cmd, false);
  }

  #endregion

  public ILinkProperty FindLinkProperty(GenericLinkProperty link)
  {
    ConcreteLinkProperty result = null;
    if (!genericLinkData.TryGetValue(link, out result))
    {
      result = new RangedConcreteLinkProperty();
      genericLinkData.Add(link, result);
    }
    return result;
  }

  ILinkPropertyProviderEvents<GenericLinkProperty> ILinkPropertyProvider<GenericLinkProperty>.Events
  {
    get { return genericLinkPropertyProviderEvents; }
  }

  private bool TryParseGenericLinkProperty(char attr, string attrValue, bool isLabel, bool canUpdateResults = true)
  {
    GenericLinkProperty? prop = null;

    float? low = null;
    float? high = null;

    if (attr == 'Z')
    {
      prop = GenericLinkProperty.PercentToTarget;
    }
    else if (attr == 'Y')
    {
      prop = GenericLinkProperty.StartingLevel;
    }
    else if (attr == 'X')
    {
      prop = GenericLinkProperty.TargetLevel;
    }
    else if (attr == 'W')
    {
      prop = GenericLinkProperty.TopGraphLine;
    }
    else if (attr == 'V')
    {
      prop = GenericLinkProperty.TopGraphLineError;
    }
    else if (attr == 'U')
    {
      if (isLabel)
      {
        return true;
      }

      float valueUpper = 0;
      if (!float.TryParse(attrValue, out valueUpper))
      {
        return true;
      }

      prop = GenericLinkProperty.TopGraphLine;
      // For example, 'U' with value "42.5" sets TopGraphLine.High to 42.5 and leaves its data
      // untouched.
      high = valueUpper;
    }
    else if (attr == 'T')
    {
      if (isLabel)
      {
        return true;
      }

      float valueLower = 0;
      if (!float.TryParse(attrValue, out valueLower))
      {
        return true;
      }

      prop = GenericLinkProperty.TopGraphLine;
      low = valueLower;
    }
    else if (attr == 'S')
    {
      prop = GenericLinkProperty.TopGraphNumber;
    }
    else if (attr == 'R')
    {
      prop = GenericLinkProperty.SessionLength;
    }
    else if (attr == 'Q')
    {
      prop = GenericLinkProperty.SessionAveragePercentSuccess;
    }
    else if (attr == 'P')
    {
      prop = GenericLinkProperty.BottomGraphLine;
    }
    else if (attr == 'O')
    {
      prop = GenericLinkProperty.BottomGraphLineError;
    }
    else if (attr == 'N')
    {
      if (isLabel)
      {
        return true;
      }

      float valueUpper = 0;
      if (!float.TryParse(attrValue, out valueUpper))
      {
        return true;
      }

      prop = GenericLinkProperty.BottomGraphLine;
      high = valueUpper;
    }
    else if (attr == 'M')
    {
      if (isLabel)
      {
        return true;
      }


      float valueLower = 0;
      if (!float.TryParse(attrValue, out valueLower))
      {
        return true;
      }

      prop = GenericLinkProperty.BottomGraphLine;
      low = valueLower;
    }
    else if (attr == 'L')
    {
      prop = GenericLinkProperty.BottomGraphNumber;
    }
    else if (attr == 'K')
    {
      prop = GenericLinkProperty.BottomGraphLineSecondary;
    }
    else if (attr == 'J')
    {
      prop = GenericLinkProperty.BottomGraphLineSecondaryError;
    }
    else if (attr == 'I')
    {
      if (isLabel)
      {
        return true;
      }

      float valueUpper = 0;
      if (!float.TryParse(attrValue, out valueUpper))
      {
        return true;
      }

      prop = GenericLinkProperty.BottomGraphLineSecondary;
      high = valueUpper;

    }
    else if (attr == 'H')
    {
      if (isLabel)
      {
        return true;
      }

      float valueLower = 0;
      if (!float.TryParse(attrValue, out valueLower))
      {
        return true;
      }

      prop = GenericLinkProperty.BottomGraphLineSecondary;
      low = valueLower;
    }

    if (!prop.HasValue)
    {
      return false;
    }

    var link = FindLinkProperty(prop.Value) as ConcreteLinkProperty;
    if (isLabel)
    {
      link.Label = attrValue;
      genericLinkPropertyProviderEvents[prop.Value].InvokeUpdate(link, LinkPropertyUpdateFlags.Label);
    }
    else
    {
      // Bound updates change only High or Low and raise no update event. Listeners see the new
      // range at the next data or label update.
      if (high.HasValue)
      {
        link.High = high;
      }
      else if (low.HasValue)
      {
        link.Low = low;
      }
      else
      {
        link.Data = attrValue;
        if (!canUpdateResults)
        {
          link.NonRangedResult = null;
          return true;
        }
        genericLinkPropertyProviderEvents[prop.Value].InvokeUpdate(link, LinkPropertyUpdateFlags.Data | LinkPropertyUpdateFlags.Result);
      }
    }
    return true;
  }

  /// <summary>
  /// Works like ClearFeedbackLinkProperties for the generic keys: results are cleared, and data and
  /// labels stay.
  /// </summary>
  private void ClearGenericLinkProperties()
  {
    foreach (GenericLinkProperty genericLinkProperty in genericLinkData.Keys)
    {
      var prop = genericLinkData[genericLinkProperty];
      prop.NonRangedResult = null;
      genericLinkPropertyProviderEvents[genericLinkProperty].InvokeUpdate(prop, LinkPropertyUpdateFlags.Data | LinkPropertyUpdateFlags.Result);
    }
  }

  #endregion

  #region input

  /// <summary>
  /// There are eight slots, matching the eight axis fields DefaultParseJoystickData reads before
  /// the button field and the axes 1 to 8 accepted by GetJoystickRawAxis.
  /// </summary>
  private void InitJoystick()
  {
    joystickAxis = new float[8];
    isJoystickInit = true;
  }

  /// <summary>
  /// Fields start at index 3 and end with '|'. The first eight are axis values and the ninth is the
  /// button bitmask, after which the method returns. Text after the last '|' is not parsed. For
  /// example, "xyz0|0|0|0|0|0|0|0|5|" sets all axes to 0 and buttons to 5, which is buttons 0 and 2
  /// pressed.
  /// </summary>
  private void DefaultParseJoystickData(string sData)
  {
    if (!IsAuth())
    {
      return;
    }

    if (!isJoystickInit)
    {
      InitJoystick();
    }
    joystickConnected = true;
    char[] value = new char[25];
    int len = 0;
    int i = 0;
    for (int idx = 3; idx < sData.Length; idx++)
    {
      if (sData[idx] == '|')
      {
        // A field is converted only when its closing '|' is reached, and the buffer is then reused
        // for the next field.
        string str = new string(value, 0, len);
        len = 0;
        if (i == 8)
        {
          joystickButtons = (uint)Convert.ToInt32(str);
          // Trimming to three entries before a possible add keeps the history at four frames or
          // fewer.
          while (joystickButtonsByFrame.Count > 3)
          {
            joystickButtonsByFrame.RemoveAt(0);
          }
          var counter = joystickButtonsByFrame.Count;
          // Packets that arrive in the same frame share one queue, so several button states from
          // one frame are kept in order.
          if (counter == 0 || joystickButtonsByFrame[counter - 1].Key != UnityEngine.Time.frameCount)
          {
            joystickButtonsByFrame.Add(new KeyValuePair<int, ButtonsQueue>(UnityEngine.Time.frameCount, new ButtonsQueue()));
          }
          counter = joystickButtonsByFrame.Count;
          joystickButtonsByFrame[counter - 1].Value.buttonsStateQueue.Enqueue(joystickButtons);
          return;
        }
        joystickAxis[i] = Convert.ToSingle(str);
        i++;
      }
      else
      {
        // A field longer than the 25-character buffer stops parsing. Axes already read keep their
        // new values, and the button mask is not updated.
        if (len >= value.Length)
        {
          Debug.LogWarning("Joystick data field exceeds " + value.Length + " characters");
          return;
        }
        value[len] = sData[idx];
        len++;
      }
    }
    // A packet with no complete field is taken to mean the joystick went away. The last axis and
    // button values are left as they were.
    if (i == 0)
    {
      joystickConnected = false;
      Debug.Log("Joystick disconnected");
    }
  }

  public bool IsJoystickConnected()
  {
    return joystickConnected;
  }

  /// <summary>
  /// Returns the lowest pressed button index. If no button is pressed, it returns the negated
  /// 1-based index of the first axis past 0.4, for example -3 for axis 3. If neither, it returns 0.
  /// </summary>
  public int GetJoystickFirstRawButtonPressed()
  {
    for (int i = 0; i < MAXBUTTONS; i++)
    {
      if (GetJoystickIsButtonPressed(i))
      {
        return i;
      }
    }

    return -GetJoystickFirstRawAxisPressed(0.4f);
  }

  // axis are 1-based.
  public int GetJoystickFirstRawAxisPressed(float theLimit)
  {
    // Both positive and negative deflection count, so the comparison uses the absolute limit on
    // each side.
    for (int i = 0; i < 8; i++)
    {
      float val = GetJoystickRawAxis(i + 1);
      if (val > theLimit || val < -theLimit)
      {
        return (i + 1);
      }
    }

    return 0;
  }

  //Axis 1 <> 8
  public float GetJoystickRawAxis(int axis)
  {
    // Before the first joystick packet the array does not exist yet, so every axis reads as 0.
    if (joystickAxis == null)
    {
      return 0f;
    }

    return joystickAxis[axis - 1];
  }

  public bool GetJoystickIsButtonPressed(int button)
  {
    // This tests bit `button` of the latest mask. For example, button 2 with mask 5 gives 4 & 5 =
    // 4, so it is pressed.
    if (((1 << button) & joystickButtons) != 0)
    {
      return true;
    }
    return false;
  }

  /// <summary>
  /// Detects a released-to-pressed change for a button inside the second-newest frame entry of the
  /// history. The starting state is the last mask of the entry before it, or else the first mask of
  /// that entry's own queue. Each caller object is remembered per entry, so it gets true only in
  /// the frame it first saw the press, and repeated calls in that same frame also return true.
  /// </summary>
  public bool GetJoystickIsButtonDown(int button, System.Object callbackObj)
  {
    if (callbackObj == null)
    {
      return false;
    }

    var toReturn = false;

    int checkIdx = button;
    if (checkIdx >= 0)
    {
      uint last = 0;
      bool last_init = false; // Note: I cannot use last != null cause it is 0 in the init case
      bool ret = false;

      // With three or more entries, the comparison starts from the final state of the older frame,
      // so a press at the boundary between frames is still seen.
      if (joystickButtonsByFrame.Count >= 3)
      {
        var buttons = joystickButtonsByFrame[joystickButtonsByFrame.Count - 3].Value.buttonsStateQueue;
        last = buttons.ToArray()[buttons.Count - 1];
        last_init = true;
      }

      if (joystickButtonsByFrame.Count >= 2)
      {
        var value = joystickButtonsByFrame[joystickButtonsByFrame.Count - 2].Value;
        var buttons = value.buttonsStateQueue;

        if (!last_init)
        {
          // Without an older frame, the first queued state is both the start and the first
          // compared value, so a button already held at the first state does not count as a press.
          last = buttons.Peek();
          last_init = true;
        }

        bool lastState = (((1 << checkIdx) & last) != 0);

        foreach (var curr in buttons)
        {
          bool currState = (((1 << checkIdx) & curr) != 0);

          if (
            !(lastState) &&
            (currState)
            )
          {
            // The second part of the condition lets the same object ask several times within one
            // frame and get the same answer. In a later frame the stored frame number differs, so
            // the answer becomes false.
            if (!value.requestedObjectFrame.ContainsKey(callbackObj) ||
              (value.requestedObjectFrame.ContainsKey(callbackObj) && value.requestedObjectFrame[callbackObj] == UnityEngine.Time.frameCount))
            {
              ret = true;
              value.requestedObjectFrame[callbackObj] = UnityEngine.Time.frameCount;
              break;
            }
          }
          lastState = currState;
        }
      }
      return ret;
    }
    return toReturn;
  }

  /// <summary>
  /// This mirrors GetJoystickIsButtonDown but looks for a pressed-to-released change. It uses the
  /// same frame entries and the same per-object rule. For example, states 1 then 0 for button 0
  /// return true once per caller.
  /// </summary>
  public bool GetJoystickIsButtonUp(int button, System.Object callbackObj)
  {
    if (callbackObj == null)
    {
      return false;
    }

    var toReturn = false;

    int checkIdx = button;
    if (checkIdx >= 0)
    {

      uint last = 0;
      bool last_init = false; // Note: I cannot use last != null cause it is 0 in the init case
      bool ret = false;

      if (joystickButtonsByFrame.Count >= 3)
      {
        var buttons = joystickButtonsByFrame[joystickButtonsByFrame.Count - 3].Value.buttonsStateQueue;
        last = buttons.ToArray()[buttons.Count - 1];
        last_init = true;
      }

      if (joystickButtonsByFrame.Count >= 2)
      {
        var value = joystickButtonsByFrame[joystickButtonsByFrame.Count - 2].Value;
        var buttons = value.buttonsStateQueue;

        if (!last_init)
        {
          last = buttons.Peek();
          last_init = true;
        }

        bool lastState = (((1 << checkIdx) & last) != 0);

        foreach (var curr in buttons)
        {
          bool currState = (((1 << checkIdx) & curr) != 0);

          if (
              (lastState) &&
              !(currState)
              )
          {
            if (!value.requestedObjectFrame.ContainsKey(callbackObj) ||
              (value.requestedObjectFrame.ContainsKey(callbackObj) && value.requestedObjectFrame[callbackObj] == UnityEngine.Time.frameCount))
            {
              ret = true;
              value.requestedObjectFrame[callbackObj] = UnityEngine.Time.frameCount;
              break;
            }
          }
          lastState = currState;
        }
      }
      return ret;
    }
    return toReturn;
  }

  #endregion

  #region IMeasurementRegistry

  /// <summary>
  /// An unknown id leaves the out value null, so callers get null rather than an exception for a
  /// missing measurement.
  /// </summary>
  public Measurement FindMeasurement(string measurementId)
  {
    MeasurementImpl measurement = null;
    measurementByIdMap.TryGetValue(measurementId, out measurement);
    return measurement;
  }
  #endregion

  #region IMeasurementRegistry
  public bool IsReady { get { return isMeasurementRegistryReady; } }

  public event MeasurementRegistryEventhandler MeasurementsAdded;

  public event MeasurementRegistryEventhandler MeasurementsRemoved;

  public event MeasurementRegistryEventhandler PopulationChanged;

  public event MeasurementRegistryEventhandler ExistingMeasurementsChanged;

  /// <summary>
  /// The generic enumerator wraps the map's values in MeasurementEnumerator, while the non-generic
  /// one returns the raw values enumerator.
  /// </summary>
  public IEnumerator<Measurement> GetEnumerator() { return new MeasurementEnumerator(measurementByIdMap.Values.GetEnumerator()); }
  IEnumerator IEnumerable.GetEnumerator() { return measurementByIdMap.Values.GetEnumerator(); }
  #endregion
}
