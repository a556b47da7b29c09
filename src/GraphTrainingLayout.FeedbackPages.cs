/*
 * Maps feedback names to graph pages, picks which page to try next, builds pages by reflection and
 * reacts to device, measurement and alert events for the layout. A page is chosen in stages.
 * GetFeedbackCalibrationPage and GetFeedbackDefaultPage map a feedback name to a PageEnum.
 * GuessSuitablePage and GuessNextSuitablePage turn that into the next page, recording each
 * candidate in alreadyTriedPages so a later attempt moves on. TryGetFeedbackDescription and
 * CreatePage test the same constructor shapes, so a page judged usable in playback can also be
 * built. OnDestroy undoes event subscriptions that differ between live and playback mode, and
 * clears the static instance and feedbackToCalibrate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Reflection;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using System.Text;
using TeldeTix.Links;
using TeldeTix.SessionPlayback;
using UnityEngine.Profiling;
using TeldeTix.Alive.Links.Enumeration;
using TeldeTix.Collections;
using TeldeTix.Session;
using static GraphLayoutBase;
using static GraphTrainingPageBase;
using ArgumentMap = System.Collections.Generic.Dictionary<string, object>;
using static GraphTrainingPageGroupTraining;
using static TeldeTix.SessionPlayback.DefaultSessionPlaybackDataProvider;
using ChannelIndex2 = TeldeTix.FeedbackChannelNumber;
using UnityEngine.UI;
using TeldeTix.Alive;
using ExpandoObject = System.Dynamic.ExpandoObject;
using TeldeTix.Activation;
using static System.Diagnostics.Debug;

public partial class GraphTrainingLayout : MonoBehaviour
{
    /// <summary>
    /// Matches the name exactly and case-sensitively against the feedbacks that have a calibration
    /// page. PageEnum.Count serves as the "no page" result, returned for null, empty or unknown
    /// names. For example "SCL" gives PageSkinConductance, while "SCLAuto" gives Count here.
    /// </summary>
    static PageEnum GetFeedbackCalibrationPage(string feedback)
    {
        if (string.IsNullOrEmpty(feedback))
            return PageEnum.Count;
        
        if (feedback == "SCL")
            return PageEnum.PageSkinConductance;
        if (feedback == "BVPRange")
            return PageEnum.PageBVPRange;
        if (feedback == "HRVRaw")
            return PageEnum.PageRawSmoothness;
        if (feedback == "HRHFOverOther")
            return PageEnum.PageHFOverOther;
        if (feedback == "HRRange")
            return PageEnum.PageHRRange;
        if (feedback == "HRAverage")
            return PageEnum.PageHRAverage;
        if (feedback == "SCLStability")
            return PageEnum.PageSCLStability;
        if (feedback == "BVP")
            return PageEnum.PageRawBVPTrace;
        if (feedback == "EMG")
            return PageEnum.PageEMG;
        if (feedback == "EMGSum")
            return PageEnum.PageEMGSum;
        if (feedback == "EMGDiff")
            return PageEnum.PageEMGDiff;
        if (feedback == "Temp")
            return PageEnum.PageTemperature;
        return PageEnum.Count;
    }

    /// <summary>
    /// Widens the calibration mapping with automatic and variant feedback names. For example
    /// "SCLAuto" gets Count from the calibration lookup, then matches below and gives
    /// PageSkinConductance. The four emotion-style names share PageSimpleAutomaticFeedback, and
    /// both respiration directions share PageRespirationFull. Unknown names still give Count.
    /// </summary>
    static PageEnum GetFeedbackDefaultPage(string feedback)
    {
        var page = GetFeedbackCalibrationPage(feedback);
        // Returns early when the calibration lookup already found a page, or when the name is
        // empty, in which case page is already Count.
        if (page != PageEnum.Count || string.IsNullOrEmpty(feedback))
            return page;

        if (feedback == "HRV")
            return PageEnum.PageFFT;
        if (feedback == "HRAverageAuto")
            return PageEnum.PageHRAverage;
        if (feedback == "BVPRangeAuto")
            return PageEnum.PageBVPRange;
        if (feedback == "HRRangeAuto")
            return PageEnum.PageHRRange;
        if (feedback == "SCLStabilityAuto")
            return PageEnum.PageSCLStability;
        if (feedback == "HRVAutoRanged")
            return PageEnum.PageRawSmoothness;
        if (feedback == "SCLAuto")
            return PageEnum.PageSkinConductance;
        if (feedback == "Arousal")
            return PageEnum.PageSimpleAutomaticFeedback;
        if (feedback == "ArousalExcitement")
            return PageEnum.PageSimpleAutomaticFeedback;
        if (feedback == "Valence")
            return PageEnum.PageSimpleAutomaticFeedback;
        if (feedback == "Relaxation")
            return PageEnum.PageSimpleAutomaticFeedback;
        if (feedback == "SimpleHRV")
            return PageEnum.PageAbsoluteHeartRate;
        if (feedback == "EMGAuto")
            return PageEnum.PageEMG;
        if (feedback == "EMGAutoTensing")
            return PageEnum.PageEMG;
        if (feedback == "TempAuto")
            return PageEnum.PageTemperature;
        if (feedback == "EMGSum")
            return PageEnum.PageEMGSum;
        if (feedback == "EMGDiff")
            return PageEnum.PageEMGDiff;
        if (feedback == "RespirationIn" || feedback == "RespirationOut")
            return PageEnum.PageRespirationFull;

        return PageEnum.Count;
    }

    /// <summary>
    /// Uses feedbackToCalibrate, the static value stored by OpenFeedbackCalibrationScreen, and
    /// falls back to the active user's feedback when it is null or empty.
    /// </summary>
    static PageEnum FeedbackCalibrationPage => GetFeedbackCalibrationPage(string.IsNullOrEmpty(feedbackToCalibrate) ? ActiveUser.instance.Feedback : feedbackToCalibrate);

    /// <summary>
    /// If recording, stops the measurement-data request. It also clears
    /// measurementTypesListReceived, so the type list counts as not yet received on the next
    /// recording. In every case it then runs the active user's NextAction. OnDestroy calls this in
    /// second-screen mode only.
    /// </summary>
    void Leave()
    {
        if (recording)
        {
            recording = false;
            SVClient.instance.RequestMeasurementData(false);

            measurementTypesListReceived = false;
        }

        ActiveUser.instance.NextAction.Execute();
    }

    /// <summary>
    /// True only for names in the calibration mapping. Automatic variants such as "HRVAutoRanged"
    /// have a default page but return false here.
    /// </summary>
    public static bool CanCalibrateFeedback(string feedback)
    {
        return GetFeedbackCalibrationPage(feedback) != PageEnum.Count;
    }

    void OnDestroy()
    {
        if (aliveMembershipScopeHandle != null)
        {
            aliveMembershipScopeHandle.Release();
            aliveMembershipScopeHandle = null;
        }

        // Calibration locks are released only outside calibration-screen mode. The channel set
        // comes from the current page's runtime type with channel existence verified. This must
        // run before the page object is destroyed and nulled below, because it reads
        // currentPageObject.GetType().
        if (!CalibrationScreenMode && currentPageObject != null && genericDevice != null)
        {
            genericDevice.ReleaseCalibrationLocks(GraphTrainingPageBase.GetFeedbackChannelSet(
                                                      currentPageObject.GetType(),
                                                      new FeedbackChannelFilter
                                                      {
                                                          VerifyChannelsExist =
                                                              true,
                                                          ActivationManager =
                                                              SVClient.instance
                                                      }));
        }

        if (currentPageRequiredFeatureSubscriptionScopeHandle != null)
        {
            currentPageRequiredFeatureSubscriptionScopeHandle.Release();
            currentPageRequiredFeatureSubscriptionScopeHandle = null;
        }

        // Destroy is wrapped so an exception from page teardown is logged rather than thrown. The
        // rest of OnDestroy still detaches its handlers, and finally clears the reference either
        // way.
        if (currentPageObject != null)
        {
            try
            {
                currentPageObject.Destroy();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                currentPageObject = null;
            }
        }

        if (sessionPlaybackPauseHandle != null)
        {
            sessionPlaybackPauseHandle.Detach();
            sessionPlaybackPauseHandle = null;
        }

        if (sessionPauseHandle != null)
        {
            sessionPauseHandle.Detach();
            sessionPauseHandle = null;
        }

        // These device, alert and registry handlers are detached only in live mode, that is when
        // there is no playback data provider. The session pause counter handler is further limited
        // to modes that are neither calibration nor empty page.
        if (sessionPlaybackDataProvider == null)
        {
            if (!CalibrationScreenMode && !EmptyPageScreenMode)
            {
                SVClient.instance.SessionPauseRequestCountChange -=
                    OnSessionPauseRequestCountChange;
            }
            
            MovementErrorAlert.Shown -= OnMovementErrorAlertShown;
            MovementErrorAlert.Hidden -= OnMovementErrorAlertHidden;
            SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.DisableSCLOption].Updated -= DeviceStatusExtraUpdated;
            SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.IsCalibrating].Updated -= DeviceStatusExtraUpdated;
            SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.RestartOption].Updated -= DeviceStatusExtraUpdated;
            SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.SensorType].Updated -= DeviceStatusExtraUpdated;
            SVClient.instance.PopulationChanged -= OnMeasurementRegistryPopulationChanged;
        }

        // Unit and temperature scale handlers are detached in every mode, live or playback.
        SVClient.instance.CurrentTemperatureScaleChanged -= OnCurrentTemperatureScaleChanged;
        ActiveUser.instance.BreathPacerUnitsChange -= OnBreathPacerUnitsChanged;
        SVClient.instance.SkinConductanceUnitsChange -= OnSkinConductanceUnitsChange;
        SVClient.instance.RawSCLUnitsChange -= OnSkinConductanceUnitsChange;
        
        // Breath rate and pacer rate handlers are live-mode only. The cast reaches the Events
        // table through the ILinkPropertyProvider<UtilLinkProperty> view of the client.
        if (sessionPlaybackDataProvider == null)
        {
            var svClient = SVClient.instance;
            ((ILinkPropertyProvider<UtilLinkProperty>)svClient).Events[UtilLinkProperty.BreathRate]
                    .LinkPropertyUpdated -= OnUtilLinkPropertyUpdated;
            ((ILinkPropertyProvider<UtilLinkProperty>)svClient).Events[UtilLinkProperty.BreathPacerRate]
                    .LinkPropertyUpdated -= OnUtilLinkPropertyUpdated;
        }

        // Clearing the static calibration target makes a later FeedbackCalibrationPage fall back
        // to the active user's feedback.
        feedbackToCalibrate = null;
        // Playback control handlers are detached whenever a control exists, before the data
        // provider is disposed below.
        if (sessionPlaybackControl != null)
        {
            sessionPlaybackControl.PauseStateChanged -= OnSessionPlaybackPauseStateChanged;
            sessionPlaybackControl.PlaybackPositionChanged -=
                OnSessionPlaybackPositionChanged;
            sessionPlaybackControl.PauseRequestCountChanged -=
                OnSessionPlaybackPauseRequestCountChanged;
            sessionPlaybackControl.Closed -= OnSessionPlaybackControlClosed;
        }

        // In playback the provider is disposed and released. The else branch means Leave, which
        // stops recording and runs the next action, runs only in second-screen mode without
        // playback.
        if (sessionPlaybackDataProvider != null)
        {
            sessionPlaybackDataProvider.Dispose();
            sessionPlaybackDataProvider = null;
        }
        else if (secondScreenMode)
        {
            Leave();
        }

        // Any dialogs or alerts this layout opened are hidden so they do not outlive it.
        if (customBreathPacerDialog != null)
        {
            customBreathPacerDialog.Hide();
        }

        if (welcomeWnd != null)
        {
            welcomeWnd.Hide();
        }

        if (licenseStatusAlert != null)
        {
            licenseStatusAlert.Hide();
        }

        // The static instance is cleared last, after every teardown step above has run.
        instance = null;
    }

    /// <summary>
    /// In the Ease product version a coach status is sent first. The feedback is stored in the
    /// static field before the scene loads, so the new scene's FeedbackCalibrationPage can read it.
    /// Passing null makes that page follow the active user's feedback.
    /// </summary>
    public static void OpenFeedbackCalibrationScreen(string feedback = null)
    {
        if (TeldeTix.Project.Config.CurrentVersion.Value == TeldeTix.Project.Version.Ease)
            SVClient.instance.SVSendCoachStatus("SCLSettings");
        
        feedbackToCalibrate = feedback;
        Application.LoadLevel("FeedbackCalibration");
    }

    /// <summary>
    /// Loads the empty-page scene by name. No feedback state is set here, unlike the calibration
    /// screen.
    /// </summary>
    public static void OpenEmptyPageScreen()
    {
        Application.LoadLevel("FeedbackEmptyPage");
    }

    /// <summary>
    /// Tries the feedback's default page first. For example "HRV" gives PageFFT, and PageFFT is
    /// returned if it is not in the ignored set. An unmapped feedback gives Count, which is
    /// returned directly unless Count itself is in the set.
    /// </summary>
    private static PageEnum GuessSuitablePage(string feedback, HashSet<PageEnum> ingnoredPageIdsSet)
    {
        var preferredSuitablePage = GetFeedbackDefaultPage(feedback);
        if (!ingnoredPageIdsSet.Contains(preferredSuitablePage))
            return preferredSuitablePage;
        
        // This fallback scans PageEnum in declaration order and takes the first value that is
        // neither None nor already ignored. Reordering the enum therefore changes which page
        // appears when the preferred page cannot be built.
        foreach(PageEnum pageId in Enum.GetValues(typeof (PageEnum)))
        {
            if (pageId != PageEnum.None && !ingnoredPageIdsSet.Contains(pageId))
            	return pageId;
        }

        // This is reached only when every value except None is in the ignored set. Since Count is
        // itself an enum value, it is returned from the loop if it is not ignored, so the caller
        // must treat Count as "nothing left to try".
        return PageEnum.Count;
    }

    /// <summary>
    /// Has three cases. If a page is already current, nextPage becomes Count. Otherwise a pending
    /// startPage is used once and reset, so it is not offered again. Otherwise a page is guessed
    /// from the session's default review feedback in playback, or the user's feedback live.
    /// Example: feedback "HRV" first yields PageFFT, which is recorded. If it fails and currentPage
    /// stays Count, the next call scans the enum and skips None and PageFFT.
    /// </summary>
    void GuessNextSuitablePage()
    {
        if (currentPage != PageEnum.Count)
            nextPage = PageEnum.Count;
        else if (startPage != PageEnum.Count)
        {
            nextPage = startPage;
            startPage = PageEnum.Count;
        }
        else
            nextPage = GuessSuitablePage(sessionPlaybackDataProvider != null ? SessionReviewDefaultFeedback(session) : ActiveUser.instance.Feedback, alreadyTriedPages);

        // Only real pages are recorded as tried, so Count never enters alreadyTriedPages through
        // this method.
        if (nextPage != PageEnum.Count)
            alreadyTriedPages.Add(nextPage);
    }

    /// <summary>
    /// Returns null if either argument is null or the fallback handle's class is unknown. If the
    /// fallback handle's channel number is the base channel, the fallback class name is returned;
    /// otherwise the primary handle's class name is returned.
    /// </summary>
    public static string GetSecondaryScreenFeedback(IFeedbackClassRegistry feedbackClassRegistry, FeedbackChannelHandleSet feedbackChannelSet)
    {
        if (feedbackChannelSet == null || feedbackClassRegistry == null)
            return null;
        
        var feedbackClass = feedbackClassRegistry.FindFeedbackClass(
            feedbackChannelSet.FallbackFeedbackChannelHandle.ClassName);
        if (feedbackClass == null) 
            return null;
        
        return feedbackClass.ChannelNumberById(
            feedbackChannelSet.FallbackFeedbackChannelHandle
                              .ChannelNumberId).IsBase
                ? feedbackChannelSet.FallbackFeedbackChannelHandle.ClassName
                : feedbackChannelSet.PrimaryFeedbackChannelHandle.ClassName;
    }
    /// <summary>
    /// Without advanced graphing this is the user's chosen feedback. With it, the name is derived
    /// from the loaded channel set and can be null.
    /// </summary>
    public static string CurrentFeedback => !SVClient.instance.mAdvancedGraphing
        ? ActiveUser.instance.Feedback
        : GetSecondaryScreenFeedback(SVClient.instance, SVClient.instance.LoadedFeedbackChannelSet);

    /// <summary>
    /// Picks one of four layouts of page groups. The first condition that holds wins: non-Pioneer
    /// builds, then a GP8 device, then a BioSignals or CygnetCombiSensor device, then the general
    /// Pioneer layout. Only the non-Pioneer layout has no bottom-aligned group. A new page must be
    /// added to each layout where it should appear.
    /// </summary>
    static IEnumerable<PageGroup> GroupOrdering
    {
        get
        {
            if (!SVClient.instance.IsPioneerVersion)
            {
                return new[]
                {
                    new PageGroup
                    {
                        alignment = PageGroup.Alignment.Top,
                        pages = new []
                        {
                            PageEnum.PageAbsoluteHeartRate,
                            PageEnum.PageSmoothness,
                            PageEnum.PagePacer,
                            PageEnum.PageRawBVPTrace,
                            PageEnum.PageAccumulatedScore,
                            PageEnum.PageFFT,
                            PageEnum.PageSkinConductance
                        }
                    }
                };
            }
            
            // The GP8 layout is the only one listing the EMG pages, including the two-channel, sum
            // and difference pages.
            if (SVClient.instance.DeviceExists("GP8"))
            {
                return new[]
                {
                    new PageGroup
                    {
                        alignment = PageGroup.Alignment.Bottom,
                        pages = new []
                        {
                            PageEnum.PageSaveGraphLayout,
                            PageEnum.PageRestoreGraphLayout
                        }
                    },
                    new PageGroup
                    {
                        alignment = PageGroup.Alignment.Top,
                        pages = new []
                        {
                            PageEnum.PageAccumulatedScore,
                            PageEnum.PageFFT,
                            PageEnum.PageSkinConductance,
                            PageEnum.PageEMG,
                            PageEnum.PageTemperature
                        }
                    },
                    new PageGroup
                    {
                        alignment = PageGroup.Alignment.Top,
                        pages = new []
                        {
                            PageEnum.PageRawBVPTrace,
                            PageEnum.PagePacer,
                            PageEnum.PageSmoothness,
                            PageEnum.PageAbsoluteHeartRate
                        }
                    },
                    new PageGroup
                    {
                        alignment = PageGroup.Alignment.Top,
                        pages = new []
                        {
                            PageEnum.PageRespirationSimple,
                            PageEnum.PageRespirationFull
                        }
                    },
                    new PageGroup
                    {
                        alignment = PageGroup.Alignment.Top,
                        pages = new []
                        {
                            PageEnum.PageEMG2Channel,
                            PageEnum.PageEMGSum,
                            PageEnum.PageEMGDiff
                        }
                    },
                    new PageGroup
                    {
                        alignment = PageGroup.Alignment.Top,
                        pages = new []
                        {
                            PageEnum.PageBVPRange,
                            PageEnum.PageHRAverage,
                            PageEnum.PageHRRange,
                            PageEnum.PageRawSmoothness,
                            PageEnum.PageHFOverOther,
                            PageEnum.PageSCLStability
                        }
                    },
                    new PageGroup
                    {
                        alignment = PageGroup.Alignment.Top,
                        pages = new []
                        {
                            PageEnum.PageFullMonitoringSubmenu
                        }
                    },
                    new PageGroup
                    {
                        alignment = PageGroup.Alignment.Top,
                        pages = new []
                        {
                            PageEnum.PageFullMonitoringSmoothness,
                            PageEnum.PageFullMonitoringAbsoluteValues,
                            PageEnum.PageFullMonitoringAbsoluteChange,
                            PageEnum.PageFullMonitoringRelativeChange,
                            PageEnum.PageFullMonitoringAutomaticRanging
                        }
                    }
                };
            }
            
            // Only this layout lists PageGroupTraining. TryGetFeedbackDescription accepts that
            // page only when a BioSignals device exists.
            if (SVClient.instance.DeviceExists("BioSignals") || SVClient.instance.DeviceExists("CygnetCombiSensor"))
            {
                List<PageGroup> pageGroups = new();

                pageGroups.Add(new PageGroup
                {
                    alignment = PageGroup.Alignment.Bottom,
                    pages = new[]
                    {
                        PageEnum.PageGroupTraining
                    }
                });
                pageGroups.Add(new PageGroup
                {
                    alignment = PageGroup.Alignment.Bottom,
                    pages = new[]
                    {
                        PageEnum.PageSaveGraphLayout,
                        PageEnum.PageRestoreGraphLayout
                    }
                });
                pageGroups.Add(new PageGroup
                {
                    alignment = PageGroup.Alignment.Top,
                    pages = new[]
                    {
                        PageEnum.PageAccumulatedScore,
                        PageEnum.PageFFT,
                        PageEnum.PageSkinConductance,
                        PageEnum.PageTemperature
                    }
                });
                pageGroups.Add(new PageGroup
                {
                    alignment = PageGroup.Alignment.Top,
                    pages = new[]
                    {
                        PageEnum.PageRawBVPTrace,
                        PageEnum.PagePacer,
                        PageEnum.PageSmoothness,
                        PageEnum.PageAbsoluteHeartRate
                    }
                });
                pageGroups.Add(new PageGroup
                {
                    alignment = PageGroup.Alignment.Top,
                    pages = new[]
                    {
                        PageEnum.PageRespirationSimple,
                        PageEnum.PageRespirationFull
                    }
                });
                pageGroups.Add(new PageGroup
                {
                    alignment = PageGroup.Alignment.Top,
                    pages = new[]
                    {
                        PageEnum.PageBVPRange,
                        PageEnum.PageHRAverage,
                        PageEnum.PageHRRange,
                        PageEnum.PageRawSmoothness,
                        PageEnum.PageHFOverOther,
                        PageEnum.PageSCLStability
                    }
                }); 
                pageGroups.Add(new PageGroup
                {
                    alignment = PageGroup.Alignment.Top,
                    pages = new[]
                    {
                        PageEnum.PageFullMonitoringSubmenu
                    }
                });
                pageGroups.Add(new PageGroup
                {
                    alignment = PageGroup.Alignment.Top,
                    pages = new[]
                    {
                        PageEnum.PageFullMonitoringSmoothness,
                        PageEnum.PageFullMonitoringAbsoluteValues,
                        PageEnum.PageFullMonitoringAbsoluteChange,
                        PageEnum.PageFullMonitoringRelativeChange,
                        PageEnum.PageFullMonitoringAutomaticRanging
                    }
                });

                return pageGroups;
            }
            
            // Default Pioneer layout without GP8, BioSignals or CygnetCombiSensor. It has no
            // respiration, EMG or temperature pages.
            return new[]
            {
                new PageGroup
                {
                    alignment = PageGroup.Alignment.Bottom,
                    pages = new []
                    {
                        PageEnum.PageSaveGraphLayout,
                        PageEnum.PageRestoreGraphLayout
                    }
                },
                new PageGroup
                {
                    alignment = PageGroup.Alignment.Top,
                    pages = new []
                    {
                        PageEnum.PageAbsoluteHeartRate,
                        PageEnum.PageSmoothness,
                        PageEnum.PagePacer,
                        PageEnum.PageRawBVPTrace,
                        PageEnum.PageAccumulatedScore,
                        PageEnum.PageFFT
                    }
                },
                new PageGroup
                {
                    alignment = PageGroup.Alignment.Top,
                    pages = new []
                    {
                        PageEnum.PageSkinConductance,
                        PageEnum.PageBVPRange,
                        PageEnum.PageHRAverage,
                        PageEnum.PageHRRange,
                        PageEnum.PageRawSmoothness,
                        PageEnum.PageHFOverOther,
                        PageEnum.PageSCLStability
                    }
                },
                new PageGroup
                {
                    alignment = PageGroup.Alignment.Top,
                    pages = new []
                    {
                        PageEnum.PageFullMonitoringSubmenu
                    }
                },
                new PageGroup
                {
                    alignment = PageGroup.Alignment.Top,
                    pages = new []
                    {
                        PageEnum.PageFullMonitoringSmoothness,
                        PageEnum.PageFullMonitoringAbsoluteValues,
                        PageEnum.PageFullMonitoringAbsoluteChange,
                        PageEnum.PageFullMonitoringRelativeChange,
                        PageEnum.PageFullMonitoringAutomaticRanging
                    }
                }
            };
        }
    }

    /// <summary>
    /// Returns false when the page cannot be offered in the current mode. It returns true with a
    /// null description when the type is null or the page has no channel set. Otherwise it returns
    /// true with the primary feedback class's description. When
    /// returnOnlyPrimaryFeedbackDescription is false, each fallback class whose description is
    /// non-empty and that differs from the primary is added after ".\n". For example, primary "A"
    /// and fallback "B" give "A.\nB".
    /// </summary>
    bool TryGetFeedbackDescription(System.Type pageRuntimeType, out string description, bool returnOnlyPrimaryFeedbackDescription = true)
    {
        description = null;
        if (pageRuntimeType == null)
            return true;

        if (sessionPlaybackDataProvider != null)
        {
            // In playback the page must offer one of the two constructor shapes CreatePage uses,
            // so an accepted page can be built.
            var constructorInfo = pageRuntimeType.GetConstructor(new[]
                                                      {
                                                          typeof(ISessionPlaybackDataProvider),
                                                          typeof(ISessionPlaybackControl),
                                                          typeof(SVSession)
                                                      });
            if (constructorInfo == null)
            {
                constructorInfo = pageRuntimeType.GetConstructor(new[]
                                                      {
                                                          typeof(ISessionPlaybackDataProvider),
                                                          typeof(ISessionPlaybackControl)
                                                      });
            }

            if (constructorInfo == null)
                return false;
        }

        // Group training needs a live BioSignals device, and in playback the recorded session must
        // also contain one.
        if (pageRuntimeType == typeof(GraphTrainingPageGroupTraining))
        {
            if (!SVClient.instance.DeviceExists("BioSignals"))
                return false;
            
            if (sessionPlaybackDataProvider != null && !session.DeviceExists("BioSignals"))
                return false;
        }

        if (!GraphTrainingPioneerPage.FeedbackChannelCountConditionIsMatched(pageRuntimeType, SVClient.instance, sessionPlaybackDataProvider))
            return false;
        
        if (sessionPlaybackDataProvider != null && GraphTrainingPioneerPage.PageNeedsExcludingFromAdvancedGraphingSessionReview(pageRuntimeType, sessionPlaybackDataProvider, SVClient.instance))
            return false;
        
        // In playback, channel-number constraints are ignored both when resolving the channel set
        // and in the Contains checks below.
        var filter = new FeedbackChannelFilter
                     {
                         IgnoreChannelNumberConstraints = sessionPlaybackDataProvider != null
                     };
        var feedbackChannelSet = GetFeedbackChannelSet(pageRuntimeType, filter);
        // A page with no channel set is still usable and simply has no description.
        if (feedbackChannelSet == null)
            return true;

        var primaryFeedbackClass = SVClient.instance.FindFeedbackClass(
            feedbackChannelSet.PrimaryFeedbackChannelHandle.ClassName);
        // The primary class must be known. In live mode its channel number for the handle must
        // also appear in the class's ChannelNumbers, checked through the TeldeTix read-only
        // collection interface.
        if (primaryFeedbackClass == null || (!filter.IgnoreChannelNumberConstraints && 
            !((TeldeTix.Collections.IReadOnlyCollection<OneBasedFeedbackChannelNumber>)primaryFeedbackClass.ChannelNumbers).Contains(primaryFeedbackClass.ChannelNumberById(
                                                              feedbackChannelSet.PrimaryFeedbackChannelHandle
                                                                                .ChannelNumberId))))
        {
            return false;
        }

        var sb = new StringBuilder();
        sb.Append(primaryFeedbackClass.Description);
        
        // Every handle in the set must pass the same class and channel checks as the primary. One
        // failure rejects the whole page, even when only the primary description is wanted.
        foreach (var fallbackFeedbackChannelHandle in feedbackChannelSet)
        {
            var fallbackFeedbackClass =
                SVClient.instance.FindFeedbackClass(fallbackFeedbackChannelHandle.ClassName);
            if (fallbackFeedbackClass == null || (!filter.IgnoreChannelNumberConstraints && 
                !((TeldeTix.Collections.IReadOnlyCollection<OneBasedFeedbackChannelNumber>)fallbackFeedbackClass.ChannelNumbers).Contains(fallbackFeedbackClass.ChannelNumberById(
                                                                   fallbackFeedbackChannelHandle.ChannelNumberId))))
            {
                return false;
            }
            
            // Handles resolving to the very same class object as the primary are skipped, so the
            // primary description is not repeated.
            if (!ReferenceEquals(fallbackFeedbackClass, primaryFeedbackClass) &&
                !returnOnlyPrimaryFeedbackDescription && !string.IsNullOrEmpty(fallbackFeedbackClass.Description))
            {
                sb.Append(".\n");
                sb.Append(fallbackFeedbackClass.Description);
            }
        }

        description = sb.ToString();
        return true;
    }

    /// <summary>
    /// Returns null for a null type. With a playback provider in the setup, the three-argument
    /// constructor is preferred, then the two-argument one, and null is returned if neither exists.
    /// Without a setup, the parameterless constructor is used. The "as" cast gives null for a type
    /// that is not a GraphTrainingPageBase.
    /// </summary>
    static GraphTrainingPageBase CreatePage(System.Type pageRuntimeType, Setup? setup = null)
    {
		if( pageRuntimeType == null )
			return null;
			
        if (setup.HasValue)
        {
            if (setup.Value.PlaybackDataProvider != null)
            {
                if (pageRuntimeType.GetConstructor(new[]
                                                   {
                                                       typeof(ISessionPlaybackDataProvider),
                                                       typeof(ISessionPlaybackControl),
                                                       typeof(SVSession)
                                                   }) != null)
                {
                    return Activator.CreateInstance(pageRuntimeType, setup.Value.PlaybackDataProvider,
                        setup.Value.PlaybackControl, setup.Value.Session) as GraphTrainingPageBase;
                }
                if (pageRuntimeType.GetConstructor(new[]
                                                   {
                                                       typeof(ISessionPlaybackDataProvider),
                                                       typeof(ISessionPlaybackControl)
                                                   }) != null)
                {
                    return Activator.CreateInstance(pageRuntimeType, setup.Value.PlaybackDataProvider,
                        setup.Value.PlaybackControl) as GraphTrainingPageBase;
                }
                return null;
            }

            // GetConstructor matches only a constructor whose single parameter is exactly object.
            // Without one, the parameterless constructor is used; otherwise the Setup value is
            // passed boxed.
            if (pageRuntimeType.GetConstructor(new[] { typeof(object) }) == null)
                return Activator.CreateInstance(pageRuntimeType) as GraphTrainingPageBase;
            
            return Activator.CreateInstance(pageRuntimeType, setup.Value) as
            GraphTrainingPageBase;
        }

        return Activator.CreateInstance(pageRuntimeType) as GraphTrainingPageBase;
    }

    /// <summary>
    /// While recording with a page open, only changes the page cares about cause a reload. The diff
    /// is turned into a mutable Dictionary and run through the page's filter. If the count is
    /// unchanged, the event is ignored. For example, 3 entries filtered down to 2 counts as
    /// relevant. When not recording or without a page, every change counts.
    /// </summary>
    void OnMeasurementRegistryPopulationChanged(IMeasurementRegistry measurementRegistry, TeldeTix.Collections.IReadOnlyDictionary<string, Measurement> populationDiff)
    {
        if (recording && currentPageObject != null)
        {
            populationDiff.AsMutable(out Dictionary<string, Measurement> mutablePopulationDiff);
            
            var oldPopulationLength = mutablePopulationDiff.Count;
            currentPageObject.FilterOutMeasurementsOfInterest(new FilterableDictionaryView<string, Measurement>(mutablePopulationDiff));
            if (oldPopulationLength == mutablePopulationDiff.Count)
                return;
        }
        
        // In review mode the reload is only flagged through pageNeedsReloading, not done now.
        if (reviewMode)
            pageNeedsReloading = true;
        else
            ReloadCurrentPage();
    }

    /// <summary>
    /// The temperature page always reloads on a scale change. Other pages reload only if they
    /// report NeedsReload.
    /// </summary>
    void OnCurrentTemperatureScaleChanged(SVClient.TemperatureScale oldTemperatureScale)
    {
        if (currentPage == PageEnum.PageTemperature)
            ReloadCurrentPage();
        else if (currentPageObject != null && currentPageObject.NeedsReload)
            ReloadCurrentPage();
    }

    /// <summary>
    /// Only sets forceStatusCheck, so the status is rechecked where that flag is read, and logs
    /// which extra changed.
    /// </summary>
    void DeviceStatusExtraUpdated(IDevice device, string extra)
    {
        forceStatusCheck = true;
        Debug.Log("Device status extra updated: " + extra);
    }

    /// <summary>
    /// Forces a status check and disables the screen selector and new-graph buttons while the
    /// movement error alert is shown. Each button is null-checked because it may be absent.
    /// </summary>
    void OnMovementErrorAlertShown()
    {
        forceStatusCheck = true;
        if (screenSelectorButton != null)
        {
            screenSelectorButton.Enabled = false;
        }
        if (newGraphButton != null)
        {
            newGraphButton.Enabled = false;
        }
    }

    /// <summary>
    /// Mirrors the shown handler: forces a status check and re-enables both buttons, if present,
    /// once the alert hides.
    /// </summary>
    void OnMovementErrorAlertHidden()
    {
        forceStatusCheck = true;
        if (screenSelectorButton != null)
        {
            screenSelectorButton.Enabled = true;
        }
        if (newGraphButton != null)
        {
            newGraphButton.Enabled = true;
        }
    }
}
