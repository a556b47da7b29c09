/*
 * Bridges server messages and local state for keyboard input, product licensing, breath-pacer
 * settings and helper link properties. Incoming XML elements are parsed into per-key status
 * records and product records, and outgoing requests are built as XML strings and passed to Send.
 * Product activation works as a challenge–response: RequestProduct stores a fresh query on a
 * Pending product, and ParseProductActivationResponse accepts only a reply for that pending
 * product with that query, then classifies the status by comparing against
 * CreateFeatureVerificationResponse for several seeds. Subscription scopes are reference-counted
 * per feature name, so the server hears one Enter per first acquire and one Leave per last
 * release.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Input;
using TeldeTix.Links;
using TeldeTix.Links.Enumeration;
using TeldeTix.SessionStatistics;
using TeldeTix.Activation;
using TeldeTix.Alive.Links.Enumeration;
using TeldeTix.Session;
using Debug = UnityEngine.Debug;

public partial class SVClient : MonoBehaviour, ITrainingCategoryManager, ISessionStatisticProvider, ILinkPropertyProvider<UtilLinkProperty>, IKeyboardMonitor, IProductActivationManager, IFeedbackActivationManager, IBreathPacer, IDeviceManager, IFeedbackClassRegistry, IDisplayControlSignalsReceiver, ILinkPropertyProvider<FeedbackLinkProperty>, ILinkPropertyProvider<GenericLinkProperty>, IMeasurementRegistry, IEnumerable<Measurement>, IEnumerable, IServerDisplayManager, ISessionManager
{
    /// <summary>
    /// Persists the opt-out in PlayerPrefs first, so it takes effect even when no SVClient instance
    /// exists yet; the server is notified only when an instance is present.
    /// </summary>
    public static void DisableSessionPlaybackDataSaving()
    {
        PlayerPrefs.SetInt("SessionPlaybackDataSavingEnabled", 0);
        PlayerPrefs.Save();

        if (SVClient.instance != null)
        {
            SVClient.instance.SendSessionPlaybackDataSavingDisabled();
        }
    }

    /// <summary>
    /// Creates the entry lazily on first lookup, so this never returns null and every later call
    /// for the same link returns the same object.
    /// </summary>
    public ILinkProperty FindLinkProperty(UtilLinkProperty link)
    {
        ConcreteLinkProperty data;

        if (!utilLinkData.TryGetValue(link, out data))
        {
            data = new RangedConcreteLinkProperty();
            utilLinkData.Add(link, data);
        }

        return data;
    }

    ILinkPropertyProviderEvents<UtilLinkProperty> ILinkPropertyProvider<UtilLinkProperty>.Events
    {
        get
        {
            return utilLinkPropertyProviderEvents;
        }
    }

    /// <summary>
    /// Returns false when attr is not one of the three recognised characters, leaving it unhandled
    /// here; otherwise stores the value as the label or as the data and raises an update event on
    /// that link's event slot.
    /// </summary>
    private bool TryParseUtilLinkProperty(char attr, string attrValue, bool isLabel, bool canUpdateResults = true)
    {
        UtilLinkProperty? prop = null;
        switch(attr)
        {
            case 'y': prop = UtilLinkProperty.BreathRate; break;
            case 'w': prop = UtilLinkProperty.BreathPacerRate; break;
            case RenviTor.ATT_HEART_RATE: prop = UtilLinkProperty.HeartRatePercent; break;
        }
        if (!prop.HasValue)
                return false;

        // The cast succeeds because FindLinkProperty only stores ConcreteLinkProperty instances in
        // utilLinkData.
        var utilLinkProperty = this.FindLinkProperty(prop.Value) as ConcreteLinkProperty;

        if(isLabel)
        {
            utilLinkProperty.Label = attrValue;
            utilLinkPropertyProviderEvents[prop.Value].InvokeUpdate(utilLinkProperty, LinkPropertyUpdateFlags.Label);
        }
        else
        {
            utilLinkProperty.Data = attrValue;

            // When results may not be updated, only HeartRatePercent is affected: its data is
            // stored, its result is cleared and no event is raised. The two breath rates always
            // fall through and raise a Data|Result update.
            if(!canUpdateResults && prop.Value != UtilLinkProperty.BreathRate && prop.Value != UtilLinkProperty.BreathPacerRate)
            {
                utilLinkProperty.NonRangedResult = null;
                return true;
            }

            utilLinkPropertyProviderEvents[prop.Value].InvokeUpdate(utilLinkProperty, LinkPropertyUpdateFlags.Data | LinkPropertyUpdateFlags.Result);
        }

        return true;
    }

    /// <summary>
    /// Resets every helper property except the two breath rates by clearing its result and raising
    /// a Data|Result update, so listeners redraw it as empty.
    /// </summary>
    private void ClearUtilLinkProperties()
    {
        foreach (UtilLinkProperty link in utilLinkData.Keys)
        {
            switch(link)
            {
                case UtilLinkProperty.BreathRate:                    
                case UtilLinkProperty.BreathPacerRate: break;

                default:
                    // The local variable shadows the field of the same name, which is why the
                    // dictionary is reached through this.utilLinkData.
                    ConcreteLinkProperty utilLinkData = this.utilLinkData[link];
                    utilLinkData.NonRangedResult = null;
                    utilLinkPropertyProviderEvents[link].InvokeUpdate(utilLinkData, LinkPropertyUpdateFlags.Data | LinkPropertyUpdateFlags.Result);
                    break;
            }
        }
    }

    public event KeyboardEventHandler KeyStateChanged;

    /// <summary>
    /// Reports a press only during the frame stamped by ParseKeystroke. For example, a stamp of
    /// frame 101 makes this true only while Time.frameCount is 101.
    /// </summary>
    public bool GetKeyDown(KeyCode key)
    {
        KeyStatus status;

        if (!keys.TryGetValue(key, out status))
            return false;

        return (status.FrameNumber == UnityEngine.Time.frameCount) && (status.State == KeyState.Down);
    }

    public bool GetKeyUp(KeyCode key)
    {
        KeyStatus status;

        if (!keys.TryGetValue(key, out status))
            return false;

        return (status.FrameNumber == UnityEngine.Time.frameCount) && (status.State == KeyState.Up);
    }

    /// <summary>
    /// Unlike GetKeyDown and GetKeyUp, this ignores the frame stamp and stays true for as long as
    /// the last recorded state is Down.
    /// </summary>
    public bool GetKey(KeyCode key)
    {
        KeyStatus status;

        if (!keys.TryGetValue(key, out status))
            return false;

        return (status.State == KeyState.Down);
    }

    /// <summary>
    /// Maps each range linearly onto consecutive Unity KeyCodes, for example 0x63 gives Keypad0 +
    /// 3. Codes outside the listed ranges and values return null.
    /// </summary>
    private static KeyCode? TranslateVirtualKeyCode(uint virtualKeyCode)
    {
        // Numeric Keypad - NUM0 - NUM9
        if ((virtualKeyCode >= 0x60) && (virtualKeyCode <= 0x69))
            return (KeyCode)((int)KeyCode.Keypad0 + (virtualKeyCode - 0x60));

        // 0-9
        if ((virtualKeyCode >= 0x30) && (virtualKeyCode <= 0x39))
            return (KeyCode)((int)KeyCode.Alpha0 + (virtualKeyCode - 0x30));

        // A-Z
        if ((virtualKeyCode >= 0x41) && (virtualKeyCode <= 0x5A))
            return (KeyCode)((int)KeyCode.A + (virtualKeyCode - 0x41));

        // Left Control
        if (virtualKeyCode == 0xA2)
            return KeyCode.LeftControl;

        // Right Control
        if (virtualKeyCode == 0xA3)
            return KeyCode.RightControl;

        // Left Shift
        if (virtualKeyCode == 0xA0)
            return KeyCode.LeftShift;

        // Right Shift
        if (virtualKeyCode == 0xA1)
            return KeyCode.RightShift;

        return null;
    }

    /// <summary>
    /// Validates the attributes in order, logging and returning at the first bad one. Any error
    /// after the key is resolved leaves its entry removed from keys and raises no event.
    /// </summary>
    private void ParseKeystroke(XmlElement rootElement)
    {
        XmlAttribute attr;

        // VirtualKeyCode

        attr = rootElement.Attributes["VirtualKeyCode"];

        if (attr == null)
        {
            Debug.LogError("VirtualKeyCode attribute is missing");
            return;
        }

        if (string.IsNullOrEmpty(attr.Value))
        {
            Debug.LogError("VirtualKeyCode attribute value is empty");
            return;
        }
        
        uint virtualKeyCode;

        if (!uint.TryParse(attr.Value, out virtualKeyCode))
        {
            Debug.LogError("Invalid VirtualKeyCode attribute value: " + attr.Value);
            return;
        }

        KeyCode? key = TranslateVirtualKeyCode(virtualKeyCode);

        if (!key.HasValue)
        {
            Debug.LogError("Unknown virtual key code: " + virtualKeyCode);
            return;
        }
        
        KeyStatus status;

        // The old status is copied out before removal, so the transition check further down can
        // compare the new state against it.
        if (keys.TryGetValue(key.Value, out status))
            keys.Remove(key.Value);

        // State
        
        attr = rootElement.Attributes["State"];

        if (attr == null)
        {
            Debug.LogError("State attribute is missing");
            return;
        }

        if (string.IsNullOrEmpty(attr.Value))
        {
            Debug.LogError("State attribute value is empty");
            return;
        }

        KeyboardEventArgs ka = new KeyboardEventArgs { Key = key.Value };
        
        if (string.Compare(attr.Value, "up", StringComparison.OrdinalIgnoreCase) == 0)
            ka.KeyState = KeyState.Up;
        else if (string.Compare(attr.Value, "down", StringComparison.OrdinalIgnoreCase) == 0)
            ka.KeyState = KeyState.Down;
        else
        {
            Debug.LogError("State attribute value cannot be recognized: " + attr.Value);
            return;
        }

        // Shift

        attr = rootElement.Attributes["Shift"];

        // Shift and Control are optional; when present, each accepts only yes or no in any letter
        // case, and yes adds the matching modifier flag.
        if (attr != null)
        {
            if (string.IsNullOrEmpty(attr.Value))
            {
                Debug.LogError("Shift attribute value is empty");
                return;
            }

            if (string.Compare(attr.Value, "yes", StringComparison.OrdinalIgnoreCase) == 0)
                ka.Modifiers |= EventModifiers.Shift;
            else if (string.Compare(attr.Value, "no", StringComparison.OrdinalIgnoreCase) != 0)
            {
                Debug.LogError("Shift attribute value cannot be recognized: " + attr.Value);
                return;
            }
        }

        attr = rootElement.Attributes["Control"];

        if (attr != null)
        {
            if (string.IsNullOrEmpty(attr.Value))
            {
                Debug.LogError("Control attribute value is empty");
                return;
            }

            if (string.Compare(attr.Value, "yes", StringComparison.OrdinalIgnoreCase) == 0)
                ka.Modifiers |= EventModifiers.Control;
            else if (string.Compare(attr.Value, "no", StringComparison.OrdinalIgnoreCase) != 0)
            {
                Debug.LogError("Control attribute value cannot be recognized: " + attr.Value);
                return;
            }
        }

        // A real transition is stamped with the next frame, so GetKeyDown or GetKeyUp fires for
        // exactly one frame after the message arrives. A repeated state keeps its old stamp, so it
        // does not fire again.
        if (status.State != ka.KeyState)
            keys[ka.Key] = new KeyStatus { FrameNumber = UnityEngine.Time.frameCount + 1, State = ka.KeyState };
        else
            keys[ka.Key] = status;

        // Listeners are told about every well-formed keystroke, repeats included, not only about
        // state transitions.
        if (KeyStateChanged != null)
            KeyStateChanged(this, ka);
    }

    /// <summary>
    /// Sends a feature verification request carrying a fresh query, which
    /// ParseProductActivationResponse later checks against the reply.
    /// </summary>
    private void RequestProduct(string productName, bool silently)
    {
        Product product = null;

        if (products.TryGetValue(productName, out product))
        {
            // A pending request is reused unless the new call is non-silent and the pending one
            // was silent. For example, a pending silent information request followed by an
            // activation request sends a new query.
            if (product.Status == ProductStatus.Pending && (silently || !product.IsSilent))
                return;

            // Registered and Trial products are treated as final and are never requested again.
            if ((product.Status == ProductStatus.Registered) || (product.Status == ProductStatus.Trial))
                return;
        }
        else
        {
            product = new Product { Name = productName };
            products.Add(productName, product);
        }
        
        // Resetting the version and replacing the query means a reply to any earlier request for
        // this product fails the query comparison.
        product.Status = ProductStatus.Pending;
        product.Version = null;
        product.Query = CreateSocketAuthenticationQuery();
        product.IsSilent = silently;

        string msg = string.Format(
            "<{0} {1}='{2}' {3}='{4}' {5}='{6}' {7}='{8}' />",
            RenviTor.TYPE_REQ,
            RenviTor.ATT_REQ,
            RenviTor.VAL_FEATURE_VERIF_REQUEST,
            RenviTor.ATT_FEATURE_NAME,
            productName,
            'a',
            product.Query,
            RenviTor.ATT_VALUE,
            silently ? 1 : 0
            );

        Send(msg, true);
    }

    public void RequestProductActivation(string productName)
    {
        RequestProduct(productName, false);
    }

    public void RequestProductInformation(string productName)
    {
        RequestProduct(productName, true);
    }

    /// <summary>
    /// Returns null for a name that has never been requested or registered locally.
    /// </summary>
    public IProduct GetProduct(string productName)
    {
        Product result = null;

        products.TryGetValue(productName, out result);

        return result;
    }

    private void IsFeedbackClassActive(string feedbackClassName, ref bool result)
    {
    }

    /// <summary>
    /// A class counts as active when its product status is Registered or Trial. Otherwise the
    /// answer comes from the private overload, with result starting at false.
    /// </summary>
    public bool IsFeedbackClassActive(string feedbackClassName)
    {
        FeedbackClassImpl feedbackClass = this.FindFeedbackClass(feedbackClassName) as FeedbackClassImpl;

        if (feedbackClass == null)
            return false;

        if ((feedbackClass.ProductStatus == ProductStatus.Registered) || (feedbackClass.ProductStatus == ProductStatus.Trial))
            return true;

        bool result = false;

        IsFeedbackClassActive(feedbackClassName, ref result);

        return result;
    }

    public IFeedbackClassRegistry FeedbackClassRegistry
    {
        get
        {
            return this;
        }
    }

    /// <summary>
    /// Requires the feature name and the numeric a (query) and b (response) attributes, and accepts
    /// the reply only for a product that is still Pending.
    /// </summary>
    private void ParseProductActivationResponse(XmlElement rootElement)
    {
        XmlAttribute attr;
        
        attr = rootElement.Attributes[RenviTor.ATT_FEATURE_NAME.ToString()];

        if (attr == null)
        {
            Debug.LogError(RenviTor.ATT_FEATURE_NAME + " attribute is missing");
            return;
        }

        if (string.IsNullOrEmpty(attr.Value))
        {
            Debug.LogError(RenviTor.ATT_FEATURE_NAME + " attribute value is empty");
            return;
        }

        string featureName = attr.Value;

        attr = rootElement.Attributes['a'.ToString()];

        if (attr == null)
        {
            Debug.LogError("a attribute is missing");
            return;
        }

        if (string.IsNullOrEmpty(attr.Value))
        {
            Debug.LogError("a attribute value is empty");
            return;
        }
        
        long query;

        if (!long.TryParse(attr.Value, out query))
        {
            Debug.LogError("Invalid query: " + attr.Value);
            return;
        }

        attr = rootElement.Attributes['b'.ToString()];
        
        if (attr == null)
        {
            Debug.LogError("b attribute is missing");
            return;
        }

        if (string.IsNullOrEmpty(attr.Value))
        {
            Debug.LogError("b attribute value is empty");
            return;
        }

        long response;

        if (!long.TryParse(attr.Value, out response))
        {
            Debug.LogError("Invalid response: " + attr.Value);
            return;
        }

        string display;

        attr = rootElement.Attributes[RenviTor.ATT_DISPLAY.ToString()];

        if (attr != null && !string.IsNullOrEmpty(attr.Value))
            display = attr.Value;
        else
            display = null;

        Product product;

        if (!products.TryGetValue(featureName, out product) || (product.Status != ProductStatus.Pending))
        {
            Debug.LogError(featureName + " has never been requested");
            return;
        }

        // The status leaves Pending before the query check, so a mismatched or unrecognised reply
        // leaves the product NotRegistered rather than awaiting another answer.
        product.Status = ProductStatus.NotRegistered;

        attr = rootElement.Attributes[RenviTor.ATT_DESCRIPTION.ToString()];

        if (attr != null && !string.IsNullOrEmpty(attr.Value))
            product.Description = attr.Value;

        if (query != product.Query)
        {
            Debug.LogError("Query mismatch: expected " + product.Query + ", received " + query);
            return;
        }

        // Tries each seed in turn; a response matching none of them keeps NotRegistered. A trial
        // match becomes Trial only for silent requests and PassedTrial for activation requests.
        if (CreateFeatureVerificationResponse(product.Query, SVClient.REGISTERED_FEATURE_SEED) == response)
            product.Status = ProductStatus.Registered;
        else if (CreateFeatureVerificationResponse(product.Query, SVClient.UNUSED_TRIAL_FEATURE_SEED) == response)
            product.Status = ProductStatus.UnusedTrial;
        else if (CreateFeatureVerificationResponse(product.Query, SVClient.TRIAL_FEATURE_SEED) == response)
            product.Status = product.IsSilent ? ProductStatus.Trial : ProductStatus.PassedTrial;

        product.Version = display;

        bool active = (product.Status == ProductStatus.Registered)
            || (product.Status == ProductStatus.Trial);

        // These assign the backing fields directly, so the property setters' product bookkeeping
        // is skipped. Calibration and the status-update hook are called explicitly just below
        // instead.
        if (featureName == "AdvancedGraphing")
        {
            isClinicalVersion = active;
        }
        else if (featureName == "AlivePioneer")
        {
            isPioneerVersion = active;
        }
        else if (featureName == "AlivePioneerPlus")
        {
            isPioneerPlusVersion = active;
        }

        DefaultCalibrate();

        this.PioneerVersionRegistrationStatusUpdated();
    }

    private void OnClinicalVersionRegistrationStatusUpdated()
    {
        this.ApplyClinicalVersionDeviceConfigurationSettings();
    }

    public bool IsClinicalVersion
    {
        get
        {
            return this.isClinicalVersion;
        }

        // Besides storing the flag, keeps the AdvancedGraphing product entry consistent. It adds a
        // Registered entry when enabling and none exists, and marks an existing one NotRegistered
        // when disabling. An existing entry is left untouched when enabling.
        private set
        {
            this.isClinicalVersion = value;

            Product product = null;

            if (!this.products.TryGetValue("AdvancedGraphing", out product))
            {
                if (this.isClinicalVersion)
                {

                    product = new Product()
                    {
                        Name = "AdvancedGraphing",
                        Status = ProductStatus.Registered
                    };

                    this.products.Add(product.Name, product);
                }
            }
            else
            {
                if (!this.isClinicalVersion)
                    product.Status = ProductStatus.NotRegistered;
            }

            // Recalibration runs before the clinical device settings are applied.
            this.DefaultCalibrate();

            this.OnClinicalVersionRegistrationStatusUpdated();
        }
    }

    public bool IsPioneerVersion
    {
        get
        {
            return this.isPioneerVersion;
        }

        // Mirrors the clinical setter for the AlivePioneer product, then runs the Pioneer status
        // hook instead of the clinical one.
        private set
        {
            this.isPioneerVersion = value;

            Product product = null;

            if (!this.products.TryGetValue("AlivePioneer", out product))
            {
                if (this.isPioneerVersion)
                {

                    product = new Product()
                    {
                        Name = "AlivePioneer",
                        Status = ProductStatus.Registered
                    };

                    this.products.Add(product.Name, product);
                }
            }
            else
            {
                if (!this.isPioneerVersion)
                    product.Status = ProductStatus.NotRegistered;
            }

            this.DefaultCalibrate();

            this.PioneerVersionRegistrationStatusUpdated();
        }
    }

    public bool IsPioneerPlusVersion
    {
        get
        {
            return this.isPioneerPlusVersion == true;
        }
    }    

    /// <summary>
    /// True only when none of the three product flags is set.
    /// </summary>
    public bool IsHomeVersion
    {
        get
        {
            return !this.isClinicalVersion && !this.isPioneerVersion && !this.IsPioneerPlusVersion;            
        }
    }

    /// <summary>
    /// Always refreshes the session audio mode. The session-start setting and the Pioneer music
    /// folders are sent only while mAdvancedGraphing is false.
    /// </summary>
    private void PioneerVersionRegistrationStatusUpdated()
    {
        this.UpdateSessionAudioMode();

        if (!mAdvancedGraphing)
        {
            SendIgnoreFirstXSecondsOfSession(this.IgnoreFirstXSecondsOfSession);

            if (this.IsPioneerVersion)
                SetupCustomMusicFolderStructure(new string[] { "Petals of Light", "Valley", "Starry Bloom", "Fish", "Neurons" });
        }
    }

    /// <summary>
    /// Splits the query into decimal digit groups and multiplies them after offsetting each by the
    /// seed. For example, query 123456 with seed 0 gives A=12, B=34, C=56, so the result is
    /// 13*36*59 = 27612. A takes all digits above the last four, so larger queries give larger A.
    /// </summary>
    public static long CreateFeatureVerificationResponse(long query, long seed)
    {
        long queryA = query / 10000;
        query -= queryA * 10000;

        long queryB = query / 100;
        query -= queryB * 100;

        long queryC = query;

        long result = (queryA + 1 + seed) *
                        (queryB + 2 + seed) *
                        (queryC + 3 + seed);

        return result;
    }

    /// <summary>
    /// Decrements the shared count for the handle's feature. Only the release that brings the count
    /// to zero sends LeaveSubscriptionScope, and only while connected.
    /// </summary>
    private void ReleaseSubscriptionScopeHandle(SubscriptionScopeHandlesSharedData sharedData)
    {
        SubscriptionScopeHandlesSharedData subscriptionScopeHandlesSharedData;

        if (!this.subscriptionScopeHandlesSharedData.TryGetValue(sharedData.FeatureName, out subscriptionScopeHandlesSharedData))
        {
            Debug.LogError("SubscriptionScopeHandlesSharedData object for feature " + sharedData.FeatureName + " not found.");
            return;
        }

        // Comparing by reference rejects shared data that carries a known feature name but is not
        // the object stored in the dictionary.
        if (sharedData != subscriptionScopeHandlesSharedData)
        {
            Debug.LogError("SubscriptionScopeHandlesSharedData object for feature " + sharedData.FeatureName + " is of unknown origin.");
            return;
        }

        // An extra release is logged and the count is clamped at zero, so it cannot go negative
        // and cannot trigger a second Leave message.
        if (sharedData.RefCount <= 0)
        {
            sharedData.RefCount = 0;
            Debug.LogError("SubscriptionScopeHandlesSharedData object for feature " + sharedData.FeatureName + " is not greater than 0.");
            return;
        }

        sharedData.RefCount--;

        if ((sharedData.RefCount == 0) && IsConnected())
        {
            string msg = string.Format(
                "<{0} {1}='LeaveSubscriptionScope' {2}='{3}' />",
                RenviTor.TYPE_CMD,
                RenviTor.ATT_CMD, RenviTor.ATT_DISPLAY,
                sharedData.FeatureName
                );

            Send(msg, true);                
        }
    }

    /// <summary>
    /// The first acquire for a feature sends EnterSubscriptionScope. Later acquires only raise the
    /// count, and each returned handle shares the same data object.
    /// </summary>
    public ISubscriptionScopeHandle AcquireSubscriptionScopeHandle(string featureName)
    {
        SubscriptionScopeHandlesSharedData sharedData;

        if (!this.subscriptionScopeHandlesSharedData.TryGetValue(featureName, out sharedData))
        {
            sharedData = new SubscriptionScopeHandlesSharedData(featureName);
            this.subscriptionScopeHandlesSharedData.Add(featureName, sharedData);
        }
        
        sharedData.RefCount++;

        if (sharedData.RefCount == 1)
        {
            string msg = string.Format(
                "<{0} {1}='EnterSubscriptionScope' {2}='{3}' />",
                RenviTor.TYPE_CMD,
                RenviTor.ATT_CMD, RenviTor.ATT_DISPLAY,
                featureName
                );

            Send(msg, true);
        }

        return new ConcreteSubscriptionScopeHandle(sharedData);
    }

    /// <summary>
    /// Sends the active user's feedback class only if it names an existing, active class. A missing
    /// or inactive class is cleared from the user so it is not retried.
    /// </summary>
    public void SendActiveUserFeedbackSelection()
    {
        if (string.IsNullOrEmpty(ActiveUser.instance.Feedback))
        {
            Debug.Log("The active user does not have any feedback class selected");
            return;
        }

        if (!this.HasFeedbackClass(ActiveUser.instance.Feedback))
        {
            Debug.Log(ActiveUser.instance.Feedback + " feedback class does not exist");
            ActiveUser.instance.Feedback = null;
            return;
        }

        if (!this.IsFeedbackClassActive(ActiveUser.instance.Feedback))
        {
            Debug.Log(ActiveUser.instance.Feedback + " feedback class is not active");
            ActiveUser.instance.Feedback = null;
            return;
        }


        // The empty username attribute is included with the selection, matching how other
        // user-scoped settings are sent.
        string msg = string.Format(
            "<{0} {1}='{2}' {3}='' />",
            RenviTor.TYPE_FEEDBACK_MEASUREMENT,
            RenviTor.ATT_VALUE_2, ActiveUser.instance.Feedback,
            RenviTor.ATT_USERNAME
            );

        Send(msg, true);
    }
    
    // save a difficulty level to current active user
    public void SVSetDifficultyLevel(int difficultyLevel, bool save = true)
    {
        // When save is true an empty username attribute is appended. With save false the message
        // is identical to SVSetDifficultyLevelNoUser.
        string userName = "";
        if (save)
            userName = string.Format(" {0}=''", RenviTor.ATT_USERNAME);

        string msg = string.Format("<{0} {1}='{2}'{3} />", RenviTor.TYPE_DIFFICULTY_LEVEL, RenviTor.ATT_VALUE, difficultyLevel, userName);
        Send(msg, true);
    }

    public void SVSetDifficultyLevelNoUser(int difficultyLevel)
    {
        string msg = string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_DIFFICULTY_LEVEL, RenviTor.ATT_VALUE, difficultyLevel);
        Send(msg, true);
    }

    public event BreathPacerBreathTimeChangedDelegate BreathTimeChanged;
    public event Action<IBreathPacer> CurrentBehaviourChanged;
    public BreathPacerBehaviour? CurrentBehaviour { get; private set; }
    public event Action<IBreathPacer> AdaptiveBehaviourAllowednessChanged;

    /// <summary>
    /// Adaptive and custom pacer behaviour exclude each other: enabling one clears the other's
    /// field locally, and only the enable command for the chosen mode is sent.
    /// </summary>
    public bool AdaptiveBehaviourAllowed
    {
        get { return this.adaptiveBehaviourAllowed; }

        set
        {
            this.adaptiveBehaviourAllowed = value;

            string msg;

            if (this.adaptiveBehaviourAllowed)
            {
                this.customBehaviourAllowed = false;

                msg = string.Format("<{0} {1}='BreathPacer' {2}='EnableAdaptiveBehaviour' />",
                    RenviTor.TYPE_CMD,
                    RenviTor.ATT_TYPE,
                    RenviTor.ATT_CMD);
            }
            else
                msg = string.Format("<{0} {1}='BreathPacer' {2}='DisableAdaptiveBehaviour' />",
                    RenviTor.TYPE_CMD,
                    RenviTor.ATT_TYPE,
                    RenviTor.ATT_CMD);

            this.Send(msg, true);

            if (this.AdaptiveBehaviourAllowednessChanged != null)
                this.AdaptiveBehaviourAllowednessChanged(this);
        }
    }

    public bool CustomBehaviourAllowed
    {
        get { return this.customBehaviourAllowed; }

        set
        {
            this.customBehaviourAllowed = value;

            string msg;

            if (this.customBehaviourAllowed)
            {
                this.adaptiveBehaviourAllowed = false;

                msg = string.Format("<{0} {1}='BreathPacer' {2}='EnableCustomBehaviour' />",
                    RenviTor.TYPE_CMD,
                    RenviTor.ATT_TYPE,
                    RenviTor.ATT_CMD);
            }
            else
                msg = string.Format("<{0} {1}='BreathPacer' {2}='DisableCustomBehaviour' />",
                    RenviTor.TYPE_CMD,
                    RenviTor.ATT_TYPE,
                    RenviTor.ATT_CMD);

            this.Send(msg, true);

            // Enabling custom behaviour also switches adaptive off, so the adaptive-allowedness
            // event is raised only on enable, not on disable.
            if (this.customBehaviourAllowed && this.AdaptiveBehaviourAllowednessChanged != null)
                this.AdaptiveBehaviourAllowednessChanged(this);
        }
    }

    /// <summary>
    /// Sends nothing when no bit of All is set. `(flags | X) == flags` tests whether bit X is
    /// already present. ApplyToPacer adds the BreathPacer type attribute, and UserPreference adds
    /// the empty username attribute.
    /// </summary>
    private void SendCustomBreathPacerCommand(string command, float timeValue, CustomBreathPacerCommandFlag flags)
    {
        if ((flags & CustomBreathPacerCommandFlag.All) == 0)
        {
            return;
        }
        var sb = new StringBuilder();

        sb.AppendFormat("<{0}", RenviTor.TYPE_CMD);

        if ((flags | CustomBreathPacerCommandFlag.ApplyToPacer) == flags)
        {
            sb.AppendFormat(" {0}='BreathPacer'", RenviTor.ATT_TYPE);
        }

        sb.AppendFormat(" {0}='{1}' {2}={3}", RenviTor.ATT_CMD, command, RenviTor.ATT_VALUE, timeValue);

        if ((flags | CustomBreathPacerCommandFlag.UserPreference) == flags)
        {
            sb.AppendFormat(" {0}='' />", RenviTor.ATT_USERNAME);
        }
        else
        {
            sb.Append(" />");
        }

        this.Send(sb.ToString(), true);
    }

    /// <summary>
    /// The four public setters differ only in the command name passed to
    /// SendCustomBreathPacerCommand.
    /// </summary>
    public void SendCustomBreathPacerInTime(float inTime, CustomBreathPacerCommandFlag flags)
    {
        this.SendCustomBreathPacerCommand("SetBreathPacerIn", inTime, flags);
    }

    public void SendCustomBreathPacerHoldInTime(float holdInTime, CustomBreathPacerCommandFlag flags)
    {
        this.SendCustomBreathPacerCommand("SetBreathPacerHoldIn", holdInTime, flags);
    }

    public void SendCustomBreathPacerOutTime(float outTime, CustomBreathPacerCommandFlag flags)
    {
        this.SendCustomBreathPacerCommand("SetBreathPacerOut", outTime, flags);
    }

    public void SendCustomBreathPacerHoldOutTime(float holdOutTime, CustomBreathPacerCommandFlag flags)
    {
        this.SendCustomBreathPacerCommand("SetBreathPacerHoldOut", holdOutTime, flags);
    }
}
