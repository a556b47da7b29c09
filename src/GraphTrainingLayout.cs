/*
 * Builds and caches the catalogue of graph pages for the training layout, and declares the fields
 * the layout uses for its widgets, dialogs and session state. PageData builds the catalogue on
 * first read. It holds each page's title, runtime type, required feature, description and display
 * flags, and adjusts titles for ECG sources and two-user sessions. In review mode it takes these
 * from the recorded session; in live mode it takes them from the connected client. Submenus groups
 * the same pages into menus, and FindPageDataEntry adds the license status of a page's required
 * feature. Both caches keep whatever the provider, session and device state were on first read, so
 * those fields must be set before either property is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using TeldeTix;
using TeldeTix.Activation;
using TeldeTix.SessionPlayback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.Diagnostics;

public partial class GraphTrainingLayout : MonoBehaviour
{
    public GUIStyle Style;
    public TeldeTix.Compat.UnityEngine.GUITexture bottomGraphBackground; // No SV Visibility
    public LineGraphGrid bottomGraphGrid; // No SV Visibility
    public LineGraph bottomGraphHR; // No SV Visibility
    public LineGraph bottomGraphPacer; // No SV Visibility
    public LineGraph bottomGraphRealPacer; // No SV Visibility
    GraphTrainingPageBase currentPageObject;
    public TeldeTix.Compat.UnityEngine.GUITexture numbersBackground; // No SV Visibility
    public TeldeTix.Compat.UnityEngine.GUIText numbersHRUnitsText; // No SV Visibility
    public TeldeTix.Compat.UnityEngine.GUIText numbersPacerUnitsText; // No SV Visibility
    /// <summary>
    /// When this is non-null, PageData treats the layout as reviewing a recording rather than live
    /// data. ECG wording and two-user titles are then decided from the recording instead of the
    /// connected devices.
    /// </summary>
    TeldeTix.SessionPlayback.DefaultSessionPlaybackDataProvider sessionPlaybackDataProvider;
    TeldeTix.SessionPlayback.ISessionPlaybackControl sessionPlaybackControl;
    /// <summary>
    /// Passed with the playback provider to WillReviewECG when PageData decides whether the raw
    /// trace page should mention ECG.
    /// </summary>
    SVSession session;
    private float[] sessionReviewAverageSmoothnessData;
    private float[] sessionReviewTimeStamps;

    // font FIELDS (instead of member variable initialization so we don't Unity.CreateScriptableObject at load time before 'instance' is assigned the Singleton instance)
    private TeldeTix.UnityEngine.Font numbersHRUnitsTextFont;
    private TeldeTix.UnityEngine.Font numbersPacerUnitsTextFont;
    private TeldeTix.UnityEngine.GUIStyle pacerTextStyle;

    /// <summary>
    /// On first read, asks the default font provider for GetFont(9) and caches the result. If the
    /// provider returns null, nothing is cached, so every later read retries the lookup, logs an
    /// error and hands null to the caller.
    /// </summary>
    private TeldeTix.UnityEngine.Font NumbersHRUnitsTextFont
    {
        get
        {
            if (this.numbersHRUnitsTextFont == null)
            {
                this.numbersHRUnitsTextFont = Calc.DefaultFontProvider.GetFont(9);
            }
            if (this.numbersHRUnitsTextFont == null)
            {
                Debug.LogError("numbersHRUnitsTextFont is NULL");
            }
            return this.numbersHRUnitsTextFont;
        }

        // Assigning to this property has no effect; only the getter fills the backing field.
        set
        {

        }

    }

    /// <summary>
    /// Same lazy pattern as NumbersHRUnitsTextFont, with the same GetFont argument but its own
    /// cache field, so the two properties make separate provider calls.
    /// </summary>
    private TeldeTix.UnityEngine.Font NumbersPacerUnitsTextFont
    {
        get
        {
            if (this.numbersPacerUnitsTextFont == null)
            {
                this.numbersPacerUnitsTextFont = Calc.DefaultFontProvider.GetFont(9);
            }
            if (this.numbersPacerUnitsTextFont == null)
            {
                Debug.LogError("originalHRVAverageFont is NULL");
            }
            return this.numbersPacerUnitsTextFont;
        }
        set
        {

        }

    }

    /// <summary>
    /// Returns true only when the client singleton exists, reports a connection and knows the named
    /// device. The conditions are evaluated left to right and stop at the first false one, so
    /// DeviceExists is never called on a null or disconnected client.
    /// </summary>
    private bool DoesDeviceExist(string deviceName)
    {
        bool ret = false;

        if (SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.DeviceExists(deviceName))
        {
            ret = true;
        }

        return ret;
    }

    #region Page Structure Lists


    /// <summary>
    /// Lazily builds the page catalogue keyed by PageEnum and returns the same dictionary on every
    /// later read. The ECG wording, the device-dependent description text and the two-user title
    /// suffixes are fixed at that first build.
    /// </summary>
    private Dictionary<PageEnum, PageDataEntry> PageData
    {
        get
        {
            if (this.pageData == null)
            {

                // Defaults used when no ECG source is found: titles say BVP, and the raw trace
                // page keeps the bottom graphs visible. hasGP8 stays false in review mode, because
                // the device check runs only in the live branch.
                string smoothnessShorthand = "BVP";
                bool willReviewGGWithBGBVPTraceData = false;
                bool hasGP8 = false;

                if (this.sessionPlaybackDataProvider != null)
                {
                    // Review mode: the recording decides whether the raw trace data includes ECG.
                    // When it does, the title becomes "Raw BVP/ECG Signal Quality" and that page
                    // hides the bottom graphs by default.
                    if (GraphTrainingPageRawBVPTrace.WillReviewECG(this.sessionPlaybackDataProvider, this.session))
                    {
                        smoothnessShorthand = "BVP/ECG";
                        willReviewGGWithBGBVPTraceData = true;
                    }
                }
                else
                {

                    // Live mode: the presence of the GP8 device switches the raw trace page to ECG
                    // wording. It also appends the extra device instructions to the temperature
                    // and respiration descriptions and excludes skin conductance pages from the
                    // two-user titling below.
                    hasGP8 = DoesDeviceExist("GP8");
                    if (hasGP8)
                    {
                        smoothnessShorthand = "BVP/ECG";
                        willReviewGGWithBGBVPTraceData = true;
                    }
                }

                // Pages with a RequiredFeatureName are gated by that feature's product status,
                // which FindPageDataEntry looks up. HidePageIfFeatureNotRegistered and
                // RequiredFeatureIsSubscription describe how a gated page is shown. A Submenu
                // value puts the page under that submenu key instead of the top level. Entries
                // with no PageRuntimeType, such as the full monitoring submenu and the save and
                // restore layout items, carry menu data only. Titles that use
                // SmoothnessWordingCapitalized read the project config at build time.
                this.pageData = new Dictionary<PageEnum, PageDataEntry>
                {
                    { PageEnum.PageAbsoluteHeartRate, new PageDataEntry() { Title = "Absolute Heart Rate Graph", PageRuntimeType = typeof(GraphTrainingPageHRAbsolute) } },
                    {PageEnum.PageSmoothness, new PageDataEntry() { Title = TeldeTix.Project.Config.Current.SmoothnessWordingCapitalized + " Graph", PageRuntimeType = typeof(GraphTrainingPageSmoothness)} },
                    {PageEnum.PagePacer, new PageDataEntry() { Title = "Animated Breath Pacer", PageRuntimeType = typeof(GraphTrainingPagePacer)} },
                    {PageEnum.PageRawBVPTrace, new PageDataEntry() { Title = "Raw " + smoothnessShorthand + " Signal Quality",  PageRuntimeType = typeof(GraphTrainingPageRawBVPTrace), Description = "Check the signal quality of the BVP or ECG signal used to calculate your heart rate.", HidesBottomGraphsByDefault = willReviewGGWithBGBVPTraceData} },
                    {PageEnum.PageAccumulatedScore, new PageDataEntry() { Title = "Accumulated " + TeldeTix.Project.Config.Current.SmoothnessWordingCapitalized + " Graphs", RequiredFeatureName = "AdvancedGraphing", PageRuntimeType = typeof(GraphTrainingPageAccumulatedScore)} },
                    {PageEnum.PageFFT, new PageDataEntry() { Title = "Smoothness Spectrum Graphs", RequiredFeatureName = "AdvancedGraphing", PageRuntimeType = typeof(GraphTrainingPageFFT)} },
                    {PageEnum.PageSkinConductance, new PageDataEntry() { Title = "Skin Conductance Graphs", RequiredFeatureName = "AdvancedGraphing", PageRuntimeType = typeof(GraphTrainingPageSkinConductance)} },
                    {PageEnum.PageBVPRange, new PageDataEntry() { Title = "BVP Amplitude Graphs", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageBVPRange), HidePageIfFeatureNotRegistered = true} },
                    {PageEnum.PageHRAverage, new PageDataEntry() { Title = "Average Heart Rate Graphs", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageHRAverage), HidePageIfFeatureNotRegistered = true} },
                    {PageEnum.PageHRRange, new PageDataEntry() { Title = "Heart Rate Range Graphs", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageHRRange), HidePageIfFeatureNotRegistered = true} },
                    {PageEnum.PageRawSmoothness, new PageDataEntry() { Title = "LF / HF Manual Graphs", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageRawSmoothness), HidePageIfFeatureNotRegistered = true} },
                    {PageEnum.PageHFOverOther, new PageDataEntry() { Title = "HF / Other Manual Graphs", RequiredFeatureName = "AlivePioneerPlus", PageRuntimeType = typeof(GraphTrainingPageHFOverOther), RequiredFeatureIsSubscription=true} },
                    {PageEnum.PageSCLStability, new PageDataEntry() { Title = "SCL Stability Graphs", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageSCLStability), HidePageIfFeatureNotRegistered = true} },
                    {PageEnum.PageEmotionQuadrants, new PageDataEntry() { Title = "Emotion Quadrants", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageEmotionQuadrants), HidePageIfFeatureNotRegistered = true, Description = "The emotion quadrants graph uses Arousal (how relaxed vs. excited you are) as well as Valence (how happy you are) to show your estimated emotional state.", } },
                    {PageEnum.PageMoodMe, new PageDataEntry() { Title = "Webcam Facial Expressions", PageRuntimeType = typeof(GraphTrainingPageMoodMe), RequiredFeatureName = "AlivePioneerPlus", RequiredFeatureIsSubscription = true} },
                    {PageEnum.PageSimpleAutomaticFeedback, new PageDataEntry() { Title = "Automatic Measurement Graph", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageSimpleAutomaticFeedback), HidePageIfFeatureNotRegistered = true, Description = "" } },
                    {PageEnum.PageFullMonitoringSmoothness, new PageDataEntry() { Title = "Full Monitoring - Smoothness", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageSkinSweatWithHeartRate), HidePageIfFeatureNotRegistered = true, HidesBottomGraphsByDefault = true, Description = "Full monitoring graphs show many measurements at the same time. This graph has a focus on measurements relating to Smoothness.", Submenu = PageEnum.PageFullMonitoringSubmenu} },
                    {PageEnum.PageCustom, new PageDataEntry() { Title = "Custom Graphs", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageCustom), HidePageIfFeatureNotRegistered = true, HidesBottomGraphsByDefault = true, Description = ""} },
                    {PageEnum.PageEMG, new PageDataEntry() { Title = "EMG Graphs", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageEMG), HidePageIfFeatureNotRegistered = true, Description = "Be careful not to strain your muscles if training activation (contraction of a muscle) with this feedback. This feedback trains towards EITHER RELAXATION (inactivity of the muscle) or ACTIVATION (contraction of the muscle). Experiment with relaxing, contracting, flexing, extending, posture, position, or mental and emotional exercises to change EMG activity. Place 3 disposable electrodes on a muscle, parallel to the direction of the muscle fibers, and attach the white (pos), black (neg), and green (gnd) leads. Recommended for trained clinicians only. " } },
                    {PageEnum.PageEMG2Channel, new PageDataEntry() { Title = "2 Channel EMG Graphs", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPage2ChannelEMG), HidePageIfFeatureNotRegistered = true, Description = "Be careful not to strain your muscles if training activation (contraction of a muscle) with this feedback. This feedback trains towards EITHER RELAXATION (inactivity of the muscle) or ACTIVATION (contraction of the muscle). Experiment with relaxing, contracting, flexing, extending, posture, position, or mental and emotional exercises to change EMG activity. Place 3 disposable electrodes on a muscle, parallel to the direction of the muscle fibers, and attach the white (pos), black (neg), and green (gnd) leads. Recommended for trained clinicians only. " } },
                    {PageEnum.PageEMGSum, new PageDataEntry() { Title = "2 Channel EMG SUM 1 + 2 Graphs", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageEMGSum), HidePageIfFeatureNotRegistered = true, Description = "Be careful not to strain your muscles if training activation (contraction of a muscle) with this feedback. This feedback trains towards either relaxation (inactivity of the muscle) or activation (contraction of the muscle). You must set starting and target EMG values using the horizontal lines in the 2 Channel EMG SUM 1 + 2 graph. This graph automatically opens after you select an environment or game. Recommended for trained clinicians only. " } },
                    {PageEnum.PageEMGDiff, new PageDataEntry() { Title = "2 Channel EMG DIFF 1 - 2 Graphs", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageEMGDiff), HidePageIfFeatureNotRegistered = true, Description = "Be careful not to strain your muscles if training activation (contraction of a muscle) with this feedback. You must set starting and target EMG values using the horizontal lines in the 2 Channel EMG DIFF 1 - 2 graph. This graph automatically opens after you select an environment or game. Recommended for trained clinicians only. " } },
                    {PageEnum.PageTemperature, new PageDataEntry() { Title = "Temperature Graphs", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageTemperature), HidePageIfFeatureNotRegistered = true, HidesBottomGraphsByDefault = true, Description = "Train towards deep relaxation by increasing hand temperature. Each time you place the temperature sensor on your finger it can take 30-60 seconds to adjust to your finger temperature. Wait for the temperature to stabilize before you start training. Take 10 minutes to relax, breathe warmth down into your hands, visualize a safe place, then stop trying. Hand temperature often rises when you stop trying to make it rise." + (hasGP8 ? " Attach the mini-USB end of the temperature sensor to the GP8 Amp in the slot nearest the 4 leads. Place the other end on the bottom of any finger and hold it in place with a velcro finger strap. " : "") } },
                    {PageEnum.PageRespirationSimple, new PageDataEntry() { Title = "Respiration Simple", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageRespirationBeltSimple), HidePageIfFeatureNotRegistered = true, HidesBottomGraphsByDefault = true, Description = "Train respiration with or without a respiration belt. This graphing page contains a large breathing graph that stays synchronized with a secondary measurement of your choice." + (hasGP8 ? "\n\nYou can use 2 respiration belts, with the second respiration belt attached to the TEMP port of your GP8 Amp, to measure abdominal and chest breathing at the same time." : "") } },
                    {PageEnum.PageRespirationFull, new PageDataEntry() { Title = "Respiration Full", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageRespirationBeltFull), HidePageIfFeatureNotRegistered = true, HidesBottomGraphsByDefault = true, Description = "Train respiration with or without a respiration belt." + (hasGP8 ? "\n\nYou can use 2 respiration belts, with the second respiration belt attached to the TEMP port of your GP8 Amp, to measure abdominal and chest breathing at the same time." : "") } },
                    {PageEnum.PageGroupTraining, new PageDataEntry() { Title = "Group Training", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof (GraphTrainingPageGroupTraining) , HidePageIfFeatureNotRegistered = true, HidesBottomGraphsByDefault = true, Description = "" } },
                    {PageEnum.PageFullMonitoringSubmenu, new PageDataEntry() { Title = "Full Monitoring", RequiredFeatureName = "AlivePioneer", HidePageIfFeatureNotRegistered = true, Description = "" } },
                    {PageEnum.PageFullMonitoringRelativeChange, new PageDataEntry() { Title = "Full Monitoring - Relative Change", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageFullMonitoringRelativeChange), HidePageIfFeatureNotRegistered = true, HidesBottomGraphsByDefault = true, Description = "Full monitoring graphs show many measurements at the same time. These graphs show the recent increase or decrease, of all available measurements, as ranged values between -1 and 1. If you look at the Relative Change Average Heart Rate graph, a value of 1.0 means your current HR is the highest it's been for the last 2 minutes. -1.0 means your current HR is the lowest it's been for the last 2 minutes. If your current HR is not changing, or arrives back to the average of the last 2 minutes, you would see a value of 0. This is designed to get a quick, easy, idea of if a measurement is increasing or decreasing. Use the Absolute Change version of this graph to see the exact change.", Submenu = PageEnum.PageFullMonitoringSubmenu} },
                    {PageEnum.PageFullMonitoringAbsoluteValues, new PageDataEntry() { Title = "Full Monitoring - Absolute Values", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageFullMonitoringAbsoluteValues), HidePageIfFeatureNotRegistered = true, HidesBottomGraphsByDefault = true, Description = "Full monitoring graphs show many measurements at the same time. This graph shows the absolute values of all available measurements.", Submenu = PageEnum.PageFullMonitoringSubmenu } },
                    {PageEnum.PageFullMonitoringAutomaticRanging, new PageDataEntry() { Title = "Full Monitoring - Automatic Measurements", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageFullMonitoringAutomaticRanging), HidePageIfFeatureNotRegistered = true, HidesBottomGraphsByDefault = true, Description = "Full monitoring graphs show many measurements at the same time. The Automatic Measurements graphs show the values used by Alive Pioneer for the Auto version of each measurement. Auto measurements are designed to make training easy. A value of 0 indicates you are not in the target state (similar to the smoothness slider being all the way in the red). A value of 1 indicates you have reached a target state (similar to the smoothness slider being all the way in the green). For example, if you train temperature, Temp - Auto shows values up to 1.0 as you relax and increase your finger temperature.", Submenu = PageEnum.PageFullMonitoringSubmenu} },
                    {PageEnum.PageFullMonitoringAbsoluteChange, new PageDataEntry() { Title = "Full Monitoring - Absolute Change", RequiredFeatureName = "AlivePioneer", PageRuntimeType = typeof(GraphTrainingPageFullMonitoringAbsoluteChange), HidePageIfFeatureNotRegistered = true, HidesBottomGraphsByDefault = true, Description = "Full Monitoring graphs show many measurements at the same time. These graphs show the relative increase or decrease, of all available measurements, over the last 30 seconds. If your current HR is 70 bpm, and your 30-second average is 65 bpm, the Average Heart Rate graph would show 5 bpm (70 bpm - 65 bpm = 5 bpm). Negative values indicate a decrease. An Average Heart Rate change of -5 bpm means your average heart rate lowered 5 bpm in the last 30 seconds.", Submenu = PageEnum.PageFullMonitoringSubmenu} },
                    {PageEnum.PageEmpty, new PageDataEntry() {Title = "Page Empty", PageRuntimeType = typeof(GraphTrainingPageEmpty), Description = "",} },
                    {PageEnum.PageSaveGraphLayout, new PageDataEntry() { Title = "Save Graph Layout", RequiredFeatureName = "AlivePioneer", HidePageIfFeatureNotRegistered = true , Description = ""} },
                    { PageEnum.PageRestoreGraphLayout, new PageDataEntry() { Title = "Restore Graph Layout", RequiredFeatureName = "AlivePioneer", HidePageIfFeatureNotRegistered = true , Description = "" } }


                };

                // Suffix appended to the titles of pages that show two users' data, for example
                // "Heart Rate Range Graphs" becoming "Heart Rate Range Graphs - 2 User".
                const string twoUserSymbolReplacementSeq = " - 2 User";

                bool isTwoUserMode = false;

                // In review mode the live IsTwoUsersMode() is never called because of
                // short-circuiting, and each page is checked against the recording below. In live
                // mode the live check runs once, and its result applies to every eligible page.
                // When neither condition holds, no title changes.
                if (this.sessionPlaybackDataProvider != null || (isTwoUserMode = IsTwoUsersMode()))
                {
                    // Walks every enum value. Values with no catalogue entry are skipped by the
                    // TryGetValue lookup, so enum members outside the dictionary need no special
                    // case.
                    GraphTrainingLayout.PageEnum[] vals = (GraphTrainingLayout.PageEnum[])System.Enum.GetValues(typeof(GraphTrainingLayout.PageEnum));

                    for (int ix = 0; ix < vals.Length; ix++)
                    {
                        // This skip applies only in live mode with the GP8 device present. The two
                        // skin conductance pages then keep their plain titles even when the HRV
                        // class has several channels.
                        if (this.sessionPlaybackDataProvider == null && hasGP8 == true && (vals[ix] == PageEnum.PageSkinConductance || vals[ix] == PageEnum.PageSCLStability))
                        {
                            // 2 User skin conductance is not supported on the GP8
                            continue;
                        }

                        // Only these eight pages can receive the two-user suffix here. Temperature
                        // is handled separately below because it depends on the temperature
                        // channels instead of the HRV class.
                        if (vals[ix] == PageEnum.PageSmoothness || vals[ix] == PageEnum.PageRawSmoothness || vals[ix] == PageEnum.PageHFOverOther || vals[ix] == PageEnum.PageBVPRange ||
                            vals[ix] == PageEnum.PageHRAverage || vals[ix] == PageEnum.PageHRRange || vals[ix] == PageEnum.PageSkinConductance || vals[ix] == PageEnum.PageSCLStability)
                        {
                            PageDataEntry pdt;
                            if (this.pageData.TryGetValue(vals[ix], out pdt))
                            {
                                bool conditionMet;

                                // Review mode decides per page from that page's recorded primary
                                // channels. Live mode uses the single flag computed for the HRV
                                // class.
                                if (this.sessionPlaybackDataProvider != null)
                                {
                                    conditionMet = IsTwoUsersMode(pdt.PageRuntimeType, this.sessionPlaybackDataProvider);
                                }
                                else
                                {
                                    conditionMet = isTwoUserMode;
                                }

                                if (conditionMet)
                                {
                                    pdt.Title = pdt.Title + twoUserSymbolReplacementSeq;
                                    // The edited entry is written back under the same key, so the
                                    // dictionary holds the suffixed title.
                                    this.pageData[vals[ix]] = pdt;
                                }
                            }
                        }
                    }
                }


                // Same pattern as above for the temperature page alone. In live mode the two-user
                // decision comes from TwoUserTermperature, which is evaluated only when no
                // playback provider is set.
                bool isTempPage2User = false;

                if (this.sessionPlaybackDataProvider != null || (isTempPage2User = TwoUserTermperature))
                {
                    PageDataEntry pde;
                    if (this.pageData.TryGetValue(PageEnum.PageTemperature, out pde))
                    {
                        bool conditionMet;

                        if (this.sessionPlaybackDataProvider != null)
                        {
                            // Review mode checks the temperature page's own recorded channels; a
                            // two-user recording gives "Temperature Graphs - 2 User".
                            conditionMet = IsTwoUsersMode(pde.PageRuntimeType, this.sessionPlaybackDataProvider);
                        }
                        else
                        {
                            conditionMet = isTempPage2User;
                        }

                        if (conditionMet)
                        {
                            pde.Title = pde.Title + twoUserSymbolReplacementSeq;
                            this.pageData[PageEnum.PageTemperature] = pde;
                        }
                    }
                }

            }
            // Later changes to the playback provider, session or connected devices do not reach
            // this cached dictionary.
            return this.pageData;
        }
    }

    /// <summary>
    /// Returns the catalogue entry for a page with ProductStatus filled in for the page's required
    /// feature. In normal mode, a page with no catalogue entry or no required feature counts as
    /// Registered. In second-screen mode, such pages instead require "AdvancedGraphing", so they
    /// are gated like advanced pages. The entry is returned directly, without a product lookup,
    /// when it already has a status other than Registered.
    /// </summary>
    private PageDataEntry FindPageDataEntry(PageEnum page)
    {

        PageDataEntry pageDataEntry = default(PageDataEntry);
        if (!this.secondScreenMode)
        {
            // An unknown page gets a blank entry marked Registered. With no feature name, the
            // lookup below finds no product, and the entry stays Registered.
            if (!this.PageData.TryGetValue(page, out pageDataEntry))
            {
                pageDataEntry = new PageDataEntry()
                {
                    ProductStatus = ProductStatus.Registered
                };
            }
            else if (string.IsNullOrEmpty(pageDataEntry.RequiredFeatureName))
            {
                // A known page with no required feature is marked Registered here. The product
                // lookup below then finds nothing and leaves that status alone.
                pageDataEntry.ProductStatus = ProductStatus.Registered;
            }
        }
        else if (!this.PageData.TryGetValue(page, out pageDataEntry))
        {
            // In second-screen mode an unknown page gets an entry that requires "AdvancedGraphing"
            // and has no status yet, so the product lookup below decides it.
            pageDataEntry = new PageDataEntry
            {
                RequiredFeatureName = "AdvancedGraphing",
            };
        }
        else if (string.IsNullOrEmpty(pageDataEntry.RequiredFeatureName))
        {
            // In second-screen mode a known page with no requirement is given the same
            // "AdvancedGraphing" requirement, so even ungated pages follow that product's status
            // here.
            pageDataEntry.RequiredFeatureName = "AdvancedGraphing";
        }

        // A status that is already set and not Registered is returned as it is. A Registered or
        // unset status still goes to the product lookup, which can replace it.
        if (pageDataEntry.ProductStatus != null)
        {
            if (pageDataEntry.ProductStatus.Value != ProductStatus.Registered)
            {
                return pageDataEntry;
            }
        }

        // A missing RequiredFeatureName finds no product, like a name with no product: the status
        // already on the entry is kept.
        var product = pageDataEntry.RequiredFeatureName != null ? SVClient.instance.GetProduct(pageDataEntry.RequiredFeatureName) : null;
        if (product != null)
        {
            // The product's status replaces whatever the entry held, including a Registered status
            // set above.
            pageDataEntry.ProductStatus = product.Status;
        }
        return pageDataEntry;
    }

    /// <summary>
    /// Lazily maps each submenu key to its pages in enum declaration order, with PageEnum.None
    /// holding the top-level list. None, Count and PageEmpty are never listed. A page missing from
    /// the catalogue, or with no Submenu, goes to the top level. For example,
    /// PageFullMonitoringSubmenu itself is listed under None, and PageFullMonitoringSmoothness is
    /// listed under PageFullMonitoringSubmenu.
    /// </summary>
    private Dictionary<PageEnum, List<PageEnum>> Submenus
    {
        get
        {
            if (this.submenus != null)
            {
                return this.submenus;
            }

            this.submenus = new Dictionary<PageEnum, List<PageEnum>>();

            // The None list is added first, so callers can index the top-level menu even when
            // every page belongs to a submenu.
            this.submenus.Add(PageEnum.None, new List<PageEnum>());

            // Reading PageData here builds the page catalogue if it does not exist yet, so the
            // submenu grouping depends on the same playback and device state.
            Dictionary<PageEnum, PageDataEntry> pgd = this.PageData;

            PageEnum[] pageEnumValues = (PageEnum[])Enum.GetValues(typeof(PageEnum));

            PageDataEntry tempEntry = default(PageDataEntry);
            for (int i = 0; i < pageEnumValues.Length; ++i)
            {
                if (pageEnumValues[i] != PageEnum.None && pageEnumValues[i] != PageEnum.Count && pageEnumValues[i] != PageEnum.PageEmpty)
                {
                    if (!pgd.TryGetValue(pageEnumValues[i], out tempEntry) || tempEntry.Submenu == PageEnum.None)
                    {
                        //default to None
                        this.submenus[PageEnum.None].Add(pageEnumValues[i]);
                    }
                    else
                    {
                        List<PageEnum> entries;
                        // A submenu's list is created when the first page naming that submenu is
                        // reached, so a submenu with no member pages gets no key.
                        if (!this.submenus.TryGetValue(tempEntry.Submenu, out entries))
                        {
                            entries = new List<PageEnum>();
                            this.submenus.Add(tempEntry.Submenu, entries);
                        }
                        entries.Add(pageEnumValues[i]);
                    }
                }

            }
            return this.submenus;
        }
    }


    /// <summary>
    /// Live two-user check: true only when an HRV feedback class exists, is active on the client
    /// and has more than one channel. Any missing part gives false.
    /// </summary>
    private static bool IsTwoUsersMode()
    {
        FeedbackClass fbClass = SVClient.instance.FindFeedbackClass("HRV");

        bool isTwoUserMode = false;

        if (fbClass != null && SVClient.instance.IsFeedbackClassActive(fbClass.Name) && fbClass.ChannelCount > 1)
        {
            isTwoUserMode = true;
        }

        return isTwoUserMode;
    }

    /// <summary>
    /// Review two-user check for one page type: collects the recording's primary feedback channels
    /// for that page. It returns true only when there are at least two, and the first two are
    /// channel 1 and then channel 2 in that order. For example, [1, 2, 3] gives true, while [2, 1],
    /// [1] and null give false.
    /// </summary>
    private static bool IsTwoUsersMode(System.Type pageType, ISessionPlaybackDataProvider playbackDataProvider)
    {
        List<OneBasedFeedbackChannelNumber> primaryFeedbackChannels = null;

        GraphTrainingPioneerPage.CollectPrimaryFeedbackChannelNumbersForPage(pageType,
            playbackDataProvider, (IFeedbackClassRegistry) SVClient.instance,
            ref primaryFeedbackChannels);

        if (primaryFeedbackChannels == null)
        {
            return false;
        }

        if (primaryFeedbackChannels.Count < 2)
        {
            return false;
        }

        return primaryFeedbackChannels[0] == FeedbackChannelNumber.OneBased(1) && primaryFeedbackChannels[1] == FeedbackChannelNumber.OneBased(2);
    }

    /// <summary>
    /// Live temperature check: true only when a Temp feedback class exists, is active and includes
    /// both channel 1 and channel 2. Order does not matter, and further channels are allowed.
    /// </summary>
    private static bool TwoUserTermperature
    {
        get
        {
            FeedbackClass fbClass = SVClient.instance.FindFeedbackClass("Temp");
            if (fbClass == null)
            {
                return false;
            }

            bool isActive = SVClient.instance.IsFeedbackClassActive(fbClass.Name);
            if (!isActive)
            {
                return false;
            }

            TeldeTix.Collections.IReadOnlyList<OneBasedFeedbackChannelNumber> temperatureChannels = fbClass.ChannelNumbers;
            return
                temperatureChannels.Contains(FeedbackChannelNumber.OneBased(1)) &&
                temperatureChannels.Contains(FeedbackChannelNumber.OneBased(2));
        }
    }

    #endregion Page Structure Lists

    private DialogWindowUtils.MessageBox welcomeWnd; // no Visibility
    private DialogWindowUtils.MessageBox licenseStatusAlert; // no Visibility
    private bool licenseStatusAlertPausedSessionPlayback = false; // no Visibility

    const int pageGUIDepth = 2;

    const bool animatedPages = false;
    bool paused = false; // no Visibility
    bool recording; // no Visibility
    bool reviewMode; // no Visibility
    bool pageNeedsReloading;
    public TeldeTix.Compat.UnityEngine.GUITexture tabBGTex;

    TeldeTix.UnityEngine.GUIStyle playMessageStyle;
    DropdownListButton screenSelectorButton; // no Visibility
    private bool measurementTypesListReceived;
    DropdownListButton mainmenuButton; // no Visibility
    RollButton playButton; // no Visibility
    RollButton pauseButton; // no Visibility
    RollButton stopButton; // no Visibility
    RollButton userNameButton; // no Visibility
    DropdownListButton newGraphButton; // no Visibility
    DropdownListButton openSessionReviewButton; // no Visibility

    ActiveUser.DifficultyLevel lastDifficultyLevel = new ActiveUser.DifficultyLevel(); // no Visibility
    string lastStatusDescription = ""; // no Visibility

    GraphTrainingLayout.LayoutFlags layoutFlags;

    float bottomGraphsSlidingSpeedPercent;
    ToggleButton toggleBottomGraphsVisibilityButton; // no Visibility
    GraphTrainingLayout.BottomGraphsVisibilityState bottomGraphsVisibilityState;
    GraphTrainingLayout.GUIFlags guiFlags;

    const int minScreenWidth = 320;
    const int minScreenHeight = 240;

    /// <summary>
    /// Read by FindPageDataEntry. When true, pages with no required feature are gated behind
    /// "AdvancedGraphing" instead of being treated as Registered.
    /// </summary>
    bool secondScreenMode;

    TeldeTix.Session.ISessionPauseHandle sessionPauseHandle;
    TeldeTix.SessionPlayback.ISessionPlaybackPauseHandle sessionPlaybackPauseHandle;

    bool forceStatusCheck;
    public bool CalibrationScreenMode;
    public bool EmptyPageScreenMode;

    GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> registrationDialog; // no Visibility
    GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> statusAlertWnd; // no Visibility
    GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> confirmationWnd; // no Visibility
    GUIUtilities.DialogWindowResult<int> smoothnessDifficultiesDlg; // no Visibility
    GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> openReviewConfirmationDlg; // no Visibility
    GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> suggestionWnd; // no Visibility

    float hideSuggestionTime; // no Visibility
    float suggestionShowDuration; // no Visibility

    FeedbackChannelHandleSet loadedFeedbackChannelSet; // no Visibility
    bool? userChoseToHideBottomGraphs; // no Visibility

    StopWatch sessionTimer; // no Visibility

    GenericDevice genericDevice; // no Visibility

    GP8HRSourceOptions gp8HRSourceOptions; // no Visibility

    GP8User2HRSourceOptions gp8User2HRSourceOptions; // no Visibility

    private CustomBreathPacerDialog customBreathPacerDialog; // no Visibility

    TeldeTix.Activation.ISubscriptionScopeHandle aliveMembershipScopeHandle;
    TeldeTix.Activation.ISubscriptionScopeHandle currentPageRequiredFeatureSubscriptionScopeHandle;

    /// <summary>
    /// Cache behind PageData. It stays null until the first read of that property, which fills it
    /// once.
    /// </summary>
    private Dictionary<PageEnum, PageDataEntry> pageData;
    /// <summary>
    /// Cache behind Submenus, built on first read from the PageData catalogue.
    /// </summary>
    private Dictionary<PageEnum, List<PageEnum>> submenus;


    StopWatch breathRateModeSwitchTimer;
    bool behaviourStarted;


    private bool ignoreStatusAlerts; // no Visibility

    #region 2 User SMOO-01 Plus SMOO-51 Ultra Plus stuff


    private AudioPlayer sessionReviewAudioPlayer; // no Visibility
    private Rect sessionReviewAudioPlayerRect; // no Visibility

    #endregion

    #region GraphTraining OnGUI Code

    private bool guiNeedsLayout;

    private TeldeTix.Compat.UnityEngine.GUITexture mainBackground;

    #endregion

    #region Alive Pioneer Bottom Right HR Meter


    public SliderGraph hrvSlider; // no Visibility

    #endregion
}
