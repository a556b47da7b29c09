/*
 * Holds the nested types that GraphTrainingLayout uses to describe its pages, menus and GUI state.
 * GenericDevice wraps another device held in realDevice and forwards its IDevice members to it. It
 * also keeps its own manual calibration settings and leaves lock groups for each feedback channel.
 * The page, menu and flag enums plus the small data structs carry page metadata, dropdown item
 * payloads and page setup values between the layout and its pages.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using TeldeTix;
using TeldeTix.Activation;
using TeldeTix.Biofeedback;
using TeldeTix.SessionPlayback;

public partial class GraphTrainingLayout : MonoBehaviour 
{
	// Definition of the pages, enum for use
	public enum PageEnum
	{
		/// <summary>
		/// Values are implicit and sequential, so Count is 35, the number of entries including
		/// None. Inserting an entry shifts the numeric value of every later one.
		/// </summary>
		None = 0,
		PageAbsoluteHeartRate,
		PageSmoothness,
		PagePacer,
		PageRawBVPTrace,
		PageAccumulatedScore,
		PageFFT,
		PageSkinConductance,
		PageBVPRange,
		PageHRAverage,
		PageHRRange,
		PageRawSmoothness,
		PageHFOverOther,
		PageSCLStability,
		PageEmotionQuadrants,
		PageMoodMe,
		PageSimpleAutomaticFeedback,
		PageFullMonitoringSmoothness,
		PageCustom,
		PageEMG,
		PageEMG2Channel,
		PageEMGSum,
		PageEMGDiff,
		PageTemperature,
		PageRespirationSimple,
		PageRespirationFull,
		PageGroupTraining,
		PageFullMonitoringRelativeChange,
		PageFullMonitoringAbsoluteValues,
		PageFullMonitoringAutomaticRanging,
		PageFullMonitoringAbsoluteChange,
		PageFullMonitoringSubmenu,
		PageEmpty,
		PageSaveGraphLayout,
		PageRestoreGraphLayout,
		// Put new pages here
		Count
	};

	private enum MainMenuEnum
	{
		/// <summary>
		/// Count here is 4, one past ReviewLastSession.
		/// </summary>
		MainMenu = 0,
		ClinicalControlPanel,
		SmoothnessDifficultyLevels,
		ReviewLastSession,
		// Put new pages here
		Count
	}

	enum BottomGraphsVisibilityState
	{
		Normal,
		Disappearing,
		Appearing,
		Hidden
	}


    /// <summary>
    /// The pages sequence is kept as an IEnumerable, so a lazy source is evaluated again each time
    /// it is enumerated.
    /// </summary>
    private struct PageGroup
    {
        public enum Alignment
        {
            None,
            Top,
            Bottom
        }

        public Alignment alignment;
        public IEnumerable<PageEnum> pages;
    }

    private partial class GenericDevice : IDevice
    {
		/// <summary>
		/// The manual settings are cleared even when the set is null. With a null set, nothing else
		/// happens. Otherwise each channel leaves both its starting-level and target-level lock
		/// groups on the wrapped device, keyed by its ClassName.
		/// </summary>
		public void ReleaseCalibrationLocks(FeedbackChannelHandleSet feedbackChannelSet)
		{
			feedbackManualCalibrationSettings.Clear();

			if (feedbackChannelSet == null)
				return;

			foreach (FeedbackChannelHandle feedbackChannelHandle in feedbackChannelSet)
			{
				realDevice.LeaveStartingLevelLockGroup(feedbackChannelHandle.ClassName);
				realDevice.LeaveTargetLevelLockGroup(feedbackChannelHandle.ClassName);
			}
		}

		public string GetConfigurationOption(string optionName)
		{
			return realDevice.GetConfigurationOption(optionName);
		}

		/// <summary>
		/// A null level means no manual value has been given for it.
		/// </summary>
		struct FeedbackManualCalibrationSettings
		{
			public float? StartingLevel;
			public float? TargetLevel;
		}

		// IDevice pass-through implementation

		public event DataChannelUpdatedDelegate DataChannelUpdated
		{
			// Handlers are attached to the wrapped device itself. Removing through the wrapper
			// detaches the same delegate there.
			add { realDevice.DataChannelUpdated += value; }
			remove { realDevice.DataChannelUpdated -= value; }
		}

		public event SpectralDataChannelUpdatedDelegate SpectralDataChannelUpdated
		{
			add { realDevice.SpectralDataChannelUpdated += value; }
			remove { realDevice.SpectralDataChannelUpdated -= value; }
		}

		public IDeviceScalarDataChannelEvents ScalarDataChannelEvents
		{
			get { return realDevice.ScalarDataChannelEvents; }
		}
		
		public IDeviceSpectralDataChannelEvents SpectralDataChannelEvents
		{
			get { return realDevice.SpectralDataChannelEvents; }
		}
		
		public float Time
		{
			get { return realDevice.Time; }
		}

		public event DeviceConnectionStringChangedDelegate ConnectionStringChanged
		{
			add { realDevice.ConnectionStringChanged += value; }
			remove { realDevice.ConnectionStringChanged -= value; }
		}

		public IDeviceSensors Sensor
		{
			get { return realDevice.Sensor; }
		}

		public event DeviceSensorConfigurationOptionChangedDelegate SensorConfigurationOptionChanged
		{
			add { realDevice.SensorConfigurationOptionChanged += value; }
			remove { realDevice.SensorConfigurationOptionChanged -= value; }
		}

		/// <summary>
		/// The wrapped device's CallerId is returned unchanged.
		/// </summary>
		public CallerId SetAnySensorConfigurationOption(DynamicProperty option)
		{
			return realDevice.SetAnySensorConfigurationOption(option);
		}
	}

	/// <summary>
	/// Submenu defaults to PageEnum.None and ProductStatus to null when a field is not set.
	/// </summary>
	private struct PageDataEntry
	{
		public String RequiredFeatureName { get; set; }
		public bool RequiredFeatureIsSubscription { get; set; }
		public ProductStatus? ProductStatus { get; set; }
		public Type PageRuntimeType { get; set; }
		public string Title { get; set; }
		public bool HidePageIfFeatureNotRegistered { get; set; }
		public string Description { get; set; }
		public bool HidesBottomGraphsByDefault { get; set; }
		public PageEnum Submenu { get; set; }
	}

	private class MainMenuItemData
	{
		public MainMenuEnum PageId { get; set; }
	}

	private class DropdownListItemData
	{
		public bool NeedsUpdating { get; set; } 
		public PageEnum PageId { get; set; }
	}


	/// <summary>
	/// It implements both setup interfaces, so a single value can be handed to a page that expects
	/// either one.
	/// </summary>
	private struct Setup : IGraphTrainingPageWithAudioOptionsSetup, IGraphTrainingPageSetupWithGenericDevice
	{
		public bool AudioOptionsEnabled { get; set; }
		public IDevice GenericDevice { get; set; }
		public ISessionPlaybackDataProvider PlaybackDataProvider { get; set; }
		public ISessionPlaybackControl PlaybackControl { get; set; }
		public SVSession Session { get; set; }
	}

	/// <summary>
	/// Bits combine, so All has the value 3, both flags set.
	/// </summary>
	[Flags]
	private enum GUIFlags
	{
		None = 0,
		BottomGraphs = 1,
		ToggleBottomGraphsVisibilityButton = 1 << 1,
		All = BottomGraphs | ToggleBottomGraphsVisibilityButton
	}

	/// <summary>
	/// It returns the created item, so the caller can still adjust it after adding.
	/// </summary>
	private delegate DropdownList.Item AddItemToDropdownList(string text, string description, object data);

	/// <summary>
	/// All has the value 3, which includes both SessionTime and HRVAverage.
	/// </summary>
	[Flags]
	private enum LayoutFlags
	{
		None = 0,
		SessionTime = 1,
		HRVAverage = 1 << 1,
		All = SessionTime | HRVAverage
	}


}
