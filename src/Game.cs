/*
 * Starts a runnable item (a display, a training category item or a menu page) after a chain of
 * checks and prompts. The static Open stores the request in the singleton, which marks it as
 * opening. It then may show an inconsistent-feedback alert, a two-person alert and a session-audio
 * prompt; each dialog pauses the flow until Update reads the answer and either resumes or cancels.
 * DelayedOpen may first route the user through feedback calibration screens or an empty page by
 * chaining ActiveUser.NextAction. Finally Open and DoOpen load the feedback channel set, clear the
 * stored request and run the item; only one request can be pending, and CancelOpen drops it.
 */
using System.Collections.Generic;
using System.Linq;
using TeldeTix;
using TeldeTix.Biofeedback.Extensions;
using UnityEngine;

public class Game : Singleton<Game> {
	/// <summary>
	/// Something the game can start; CanRun reports whether the prerequisites Run relies on
	/// currently hold.
	/// </summary>
	public interface IRunnable {
		void Run();
		bool CanRun { get; }
	}

	public struct Display : IRunnable {
		public string Name { get; set; }
		public string SettingsFile { get; set; }

		/// <summary>
		/// Needs a non-empty Name and a connected client; an empty SettingsFile is allowed and only
		/// changes ToString.
		/// </summary>
		public bool CanRun
		{
			get { return !string.IsNullOrEmpty(Name) && SVClient.instance != null && SVClient.instance.IsConnected(); }
		}

		public void Run() {
			SVClient.instance.RunGame(new SVClient.GameParameters
			                          {
			                          	DisplayName = Name,
			                          	FileName = SettingsFile
			                          });
		}

		/// <summary>
		/// For Name "A" and SettingsFile "b", this gives "A display with the settings from b"; with
		/// no file it gives "A display".
		/// </summary>
		public override string ToString() {
			if (!string.IsNullOrEmpty(SettingsFile)) {
				return Name + " display with the settings from " + SettingsFile;
			}
			return Name + " display";
		}
	}

	public struct TrainingCategoryItem : IRunnable {
		private TeldeTix.ITrainingCategoryItem item;
		private TrainingCategoryItem(ITrainingCategoryItem item) {
			this.item = item;
		}

		/// <summary>
		/// The constructor is private, so this implicit conversion is the only way to wrap an
		/// ITrainingCategoryItem, e.g. when assigning one to
		/// Parameters&lt;TrainingCategoryItem&gt;.Data.
		/// </summary>
		public static implicit operator TrainingCategoryItem(ITrainingCategoryItem item) {
			return new TrainingCategoryItem(item);
		}

		public bool CanRun
		{
			get { return item != null && SVClient.instance != null && SVClient.instance.IsConnected(); }
		}

		public void Run() {
			SVClient.instance.RunItem(item);
		}

		public override string ToString() {
			return item.ToString();
		}
	}

	public struct Page : IRunnable {
		private MainMenuNav.MMPage pageToOpen;
		public Page(MainMenuNav.MMPage page) {
			this.pageToOpen = page;
		}

		public bool CanRun
		{
			// Any page except Unknown is runnable; no client connection is needed.
			get { return pageToOpen != MainMenuNav.MMPage.Unknown; }
		}

		public void Run() {
			MainMenuNav.instance.Open(pageToOpen);
		}

		public override string ToString() {
			return pageToOpen.ToString();
		}
	}

	/// <summary>
	/// Opens one calibration screen per distinct, calibratable feedback class. Each step sets
	/// ActiveUser.NextAction, so the user's next action moves on to the following screen; after the
	/// last screen, that action is Game.Open. Cancelling at any step calls CancelOpen.
	/// </summary>
	private class FeedbackCalibrationSequence {
		int currentIndex;
		List<string> feedbackClassNames = new List<string>();

		public FeedbackCalibrationSequence(IEnumerable<FeedbackChannelHandle> feedbackChannelHandles) {
			foreach (FeedbackChannelHandle handle in feedbackChannelHandles) {
				// Duplicate class names are skipped, so two handles of the same class give one
				// screen. Classes that GraphTrainingLayout cannot calibrate are dropped, so the
				// sequence can end up empty.
				if (!feedbackClassNames.Contains(handle.ClassName) && GraphTrainingLayout.CanCalibrateFeedback(handle.ClassName)) {
					feedbackClassNames.Add(handle.ClassName);
				}
			}
		}

		public void ExecuteNext() {
			// Calling this once every screen has been shown throws; Reset rewinds to the first
			// screen.
			if (currentIndex == feedbackClassNames.Count) {
				throw new System.InvalidOperationException("Reached end of sequence");
			}

			// With two names, the first call (index 0) chains ExecuteNext and opens screen 0. The
			// second call (index 1 equals Count - 1) chains Game.Open and opens screen 1. A third
			// call throws.
			if (currentIndex == feedbackClassNames.Count - 1) {
				ActiveUser.instance.NextAction = new ActiveUser.Action() {
					ToExecute = Singleton<Game>.Instance.Open,
					ToCancel = Singleton<Game>.Instance.CancelOpen,
				};
			} else {
				ActiveUser.instance.NextAction = new ActiveUser.Action() {
					ToExecute = ExecuteNext,
					ToCancel = Singleton<Game>.Instance.CancelOpen,
				};
			}

			GraphTrainingLayout.OpenFeedbackCalibrationScreen(feedbackClassNames[currentIndex]);
			currentIndex++;
		}

		public void Reset() {
			currentIndex = 0;
		}

		public bool IsEmpty
		{
			get { return feedbackClassNames.Count == 0; }
		}
	}

	/// <summary>
	/// Typed request for Game.Open; the implicit conversion turns it into the
	/// Parameters&lt;IRunnable&gt; that the static Open takes.
	/// </summary>
	public struct Parameters<T> where T : IRunnable {
		public T Data { get; set; }
		public bool CalibrationAllowed { get; set; }
		public FeedbackChannelHandleSet FeedbackChannelSet { get; set; }
		public bool TwoPersonModeSupported { get; set; }

        /// <summary>
        /// Copies every property; a property added to this struct must also be copied here, or it
        /// is lost when the request is converted.
        /// </summary>
        public static implicit operator Parameters<IRunnable>(Parameters<T> other) {
			return new Parameters<IRunnable>() {
				Data = other.Data,
				CalibrationAllowed = other.CalibrationAllowed,
				FeedbackChannelSet = other.FeedbackChannelSet,
				TwoPersonModeSupported = other.TwoPersonModeSupported,
				SecondaryScreenAutoOpeningDisabled = other.SecondaryScreenAutoOpeningDisabled,
				MicrophoneAudioPromptDisabled = other.MicrophoneAudioPromptDisabled,
				ExternalGame = other.ExternalGame
			};
		}

		/// <summary>
		/// A default Parameters&lt;IRunnable&gt; has null Data, so Set is false; the game uses this
		/// to mean "not opening".
		/// </summary>
		public bool Set
		{
			get { return Data != null; }
		}

		public bool SecondaryScreenAutoOpeningDisabled { get; set; }
		public bool MicrophoneAudioPromptDisabled { get; set; }
		public bool ExternalGame { get; set; }
	}

	/// <summary>
	/// The pending request; its default value means idle. DoOpen, CancelOpen and every abort path
	/// reset it.
	/// </summary>
	Parameters<IRunnable> parameters;

	/// <summary>
	/// Each dialog field is non-null only while its dialog awaits an answer; Update polls it and
	/// nulls it once answered.
	/// </summary>
	GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> twoPersonAlert;
	GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> recordSessionAudioDialog;
	GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> inconsistentFeedbackChannelSetAlert;

	/// <summary>
	/// The request is cleared before Run, so IsOpening is already false while the item runs, and an
	/// Open call made during Run is not rejected.
	/// </summary>
	void DoOpen() {
		if (parameters.FeedbackChannelSet != null) {
			SVClient.instance.LoadFeedbackChannelSet(parameters.FeedbackChannelSet);
		}

		var parametersToUse = parameters;
		parameters = default(Parameters<IRunnable>);
		parametersToUse.Data.Run();
	}

	void Open() {
		// In clinical versions with the auto-open preference, the secondary graphing screen is
		// opened before the item. This is skipped if the request disabled it or the screen is
		// already opening or running.
		if (!parameters.SecondaryScreenAutoOpeningDisabled && SVClient.instance.IsClinicalVersion && SVClient.instance.AlwaysOpenSecondaryGraphScreenWithMatchingFeedback && !SecondaryGraphingScreen.Instance.IsOpening && !SecondaryGraphingScreen.Instance.IsRunning) {
			SecondaryGraphingScreen.Instance.Open(null);
		}
		DoOpen();
	}

	public override string ToString() {
		if (!IsOpening) {
			return "Running idle";
		}
		return "Opening " + parameters.Data.ToString();
	}

	/// <summary>
	/// True from a successful Open until DoOpen or CancelOpen clears the request.
	/// </summary>
	public static bool IsOpening
	{
		get { return Instance.parameters.Set; }
	}

	/// <summary>
	/// Used as ToCancel for every chained NextAction and when a dialog is declined; it does not
	/// close any dialog.
	/// </summary>
	void CancelOpen() {
		parameters = default(Parameters<IRunnable>);
	}

	/// <summary>
	/// Rejects the call with a logged error while another request is pending or when Data is null.
	/// The checks run in order: the inconsistency alert ends the flow here, the two-person alert
	/// defers to Update, and otherwise opening continues at once.
	/// </summary>
	public static void Open(Parameters<IRunnable> parameters) {
		if (IsOpening) {
			Debug.LogError("Won't open " + Instance.parameters.Data.ToString() + ". " + Instance.ToString());
			return;
		}

		if (!parameters.Set) {
			Debug.LogError("Parameters not set");
			return;
		}

		Instance.parameters = parameters;

		Instance.CheckFeedbackChannelSetInconsistencyIssues();

		// The inconsistency alert only has OK, and Update cancels the request on any answer, so no
		// path continues opening from here.
		if (Instance.inconsistentFeedbackChannelSetAlert != null) {
			return;
		}

		Instance.CheckTwoPersonGameIssues();
		if (Instance.twoPersonAlert == null) {
			Instance.ProceedWithOpening();
		}
	}

	void CheckFeedbackChannelSetInconsistencyIssues() {
		// A null or empty message means no conflict, and no alert is shown.
		string message = InconsistentFeedbackChannelSetErrorMessage;
		if (string.IsNullOrEmpty(message))
			return;

		inconsistentFeedbackChannelSetAlert = GUIUtilities.Instance.MessageBox(
			string.Empty,
			message,
			DialogWindow.Type.OK,
			GUIUtilities.DialogWindowModalityClass.Low,
			_isModal: true);

		LayoutInconsistentFeedbackChannelSetAlert();
	}

	void CheckTwoPersonGameIssues() {
		// No alert when the request supports two-person mode or the feedback is not multi-channel;
		// a Yes answer resumes at ProceedWithOpening through Update.
		if (Instance.parameters.TwoPersonModeSupported || !Instance.IsTwoPersonGame)
			return;

		// bring up alert
		twoPersonAlert = GUIUtilities.Instance.MessageBox(
			string.Empty,
			"You have 2 sets of sensors attached but have chosen feedback that will only respond to 1 set of sensors (1 player). Would you like to continue with this 1 player training?",
			DialogWindow.Type.YesNo,
			GUIUtilities.DialogWindowModalityClass.Low,
			_isModal: true);

		LayoutTwoPersonAlert();
	}

	/// <summary>
	/// Decides whether the user first goes through calibration screens or an empty page before
	/// Open. In Pioneer versions, calibration is skipped when the secondary screen will auto-open
	/// or is already opening or running.
	/// </summary>
	void DelayedOpen() {
		bool shouldOpenEmptyPageScreenToCalibrate = true;
		if (SVClient.instance.IsPioneerVersion) {

			if ((!parameters.SecondaryScreenAutoOpeningDisabled && SVClient.instance.AlwaysOpenSecondaryGraphScreenWithMatchingFeedback) ||
				SecondaryGraphingScreen.Instance.IsOpening || SecondaryGraphingScreen.Instance.IsRunning) {
				shouldOpenEmptyPageScreenToCalibrate = false;
			}
		}

		bool shouldOpenEmptyPageScreenForDevice = NeedOpenEmptyPageToSeeDeviceError();

		if (shouldOpenEmptyPageScreenToCalibrate && (parameters.CalibrationAllowed || shouldOpenEmptyPageScreenForDevice)) {

			// Without an explicit channel set, the active user's current feedback becomes a
			// single-handle set.
			var feedbackSet = parameters.FeedbackChannelSet ?? new FeedbackChannelHandleSet(new FeedbackChannelHandle(ActiveUser.instance.Feedback));

			var sequence = new FeedbackCalibrationSequence(feedbackSet);
			// If there are screens, Open runs later through the last screen's NextAction. With no
			// calibratable class but a device error to show, the empty page is opened instead.
			// Otherwise the method falls through to Open directly.
			if (!sequence.IsEmpty) {
				sequence.ExecuteNext();
				return;

			} else if (shouldOpenEmptyPageScreenForDevice) {
				ActiveUser.instance.NextAction = new ActiveUser.Action() {
					ToExecute = Instance.Open,
					ToCancel = Instance.CancelOpen,
				};
				GraphTrainingLayout.OpenEmptyPageScreen();
				return;
			}

		}

		Open();
	}

	/// <summary>
	/// Only external games qualify. The result is true when an iFeel sensor is present, either as a
	/// device or named in either user's saved GP8 heart-rate source. The generic device's last
	/// error must also say the sensor is undiscovered or still connecting, and GetStatusAsPausing
	/// must return -1.
	/// </summary>
	bool NeedOpenEmptyPageToSeeDeviceError()
	{
		bool shouldOpenEmptyPageScreen = false;
		if (parameters.ExternalGame)
		{
			bool iFeelDeviceExists = SVClient.instance.DeviceExists("IFEEL");
			if (!iFeelDeviceExists && SVClient.instance.DeviceExists("GP8"))
			{
				string GP8HRSetting = string.Empty;
				string GP8DualHRSetting = string.Empty;
				GP8HRSourceOptions gp8HROption = new GP8HRSourceOptions(SVClient.instance.mAdvancedGraphing, false);
				GP8User2HRSourceOptions gp8User2HROption = new GP8User2HRSourceOptions(SVClient.instance.mAdvancedGraphing, false);
				if (gp8HROption != null)
					GP8HRSetting = gp8HROption.GetSavedOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString());
				if (gp8User2HROption != null)
					GP8DualHRSetting = gp8User2HROption.GetSavedOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString());
				// A plain substring match on "iFeel" in either saved setting counts as using the
				// sensor.
				iFeelDeviceExists = GP8HRSetting.Contains("iFeel") || GP8DualHRSetting.Contains("iFeel");
			}
			if (iFeelDeviceExists)
			{
				bool isDeviceUnplugged = SVClient.instance.GenericDevice.LastErrorMessage.Contains("Cannot discover the iFeel Labs sensor");
				bool isDeviceSearching = SVClient.instance.GenericDevice.LastErrorMessage.Contains("Connecting to the iFeel Labs sensor") ||
										SVClient.instance.GenericDevice.LastErrorMessage.Contains("Please connect your iFeel Sensor. Looking for iFeel Sensor on COM");

				shouldOpenEmptyPageScreen = (StatusAlert.GetStatusAsPausing(StatusAlert.StatusIgnoreFlags.None) == -1) &&
											(isDeviceUnplugged || isDeviceSearching);
			}
		}
		return shouldOpenEmptyPageScreen;
	}

	/// <summary>
	/// True only when the handles resolve to at least two different valid channel numbers. Example:
	/// handles on channels 1 and 2 give true, while two handles on channel 1 give false. Unknown
	/// classes, invalid channels and, with a GP8 amp, EMG are ignored.
	/// </summary>
	private bool IsReallyTwoPersonGame
	{
		get
		{
			bool hasGP8Amp = SVClient.instance.DeviceExists("GP8");

			if (parameters.FeedbackChannelSet == null)
			{
				var fc = SVClient.instance.FindFeedbackClass(ActiveUser.instance.Feedback);
				if (fc == null)
					return false;
				return fc.ChannelCount > 1 && (!hasGP8Amp || fc.Name != "EMG");
			}

			// Check if we're training 2 players
			OneBasedFeedbackChannelNumber detectedChannelNumber = OneBasedFeedbackChannelNumber.Invalid;
			foreach (var handle in parameters.FeedbackChannelSet)
			{
				var fc = SVClient.instance.FindFeedbackClass(handle.ClassName);
				if (fc == null)
					continue;

				if (hasGP8Amp && fc.Name == "EMG")
					continue;

				var foundChannelNumber = fc.ChannelNumberById(handle.ChannelNumberId);
				if (foundChannelNumber == OneBasedFeedbackChannelNumber.Invalid)
					continue;

				if (detectedChannelNumber != OneBasedFeedbackChannelNumber.Invalid && detectedChannelNumber != foundChannelNumber)
				{
					// We detect more than 1 channel number, this is a 2 person game
					return true;
				}

				detectedChannelNumber = foundChannelNumber;
			}
			return false;
		}
	}

	/// <summary>
	/// Coarser than IsReallyTwoPersonGame: it is true as soon as any known feedback class has more
	/// than one channel, whichever channel the handles use. EMG does not count when a GP8 amp is
	/// present.
	/// </summary>
	private bool IsTwoPersonGame
	{
		get
		{
			bool hasGP8Amp = SVClient.instance.DeviceExists("GP8");

			if (parameters.FeedbackChannelSet == null)
			{
				var fc = SVClient.instance.FindFeedbackClass(ActiveUser.instance.Feedback);
				if (fc == null)
					return false;
				return fc.ChannelCount > 1 && (!hasGP8Amp || fc.Name != "EMG");
			}

			// Check if we're training 2 players
			foreach (var handle in parameters.FeedbackChannelSet)
			{
				var fc = SVClient.instance.FindFeedbackClass(handle.ClassName);
				if (fc == null)
					continue;

				if (fc.ChannelCount <= 1)
					continue;

				if (hasGP8Amp && fc.Name == "EMG")
					continue;

				return true;
			}

			return false;
		}
	}



	/// <summary>
	/// Returns the message only when all of these hold: a channel set is given, a GP8 amp exists,
	/// either user's current heart-rate source is the GP8 ECG electrodes, and the set contains both
	/// an EMG-family class and a heart-rate-based class. Otherwise it returns null.
	/// </summary>
	string InconsistentFeedbackChannelSetErrorMessage
	{
		get
		{
			if (parameters.FeedbackChannelSet == null)
				return null;

			bool hasGP8Amp = SVClient.instance.DeviceExists("GP8");
			if (!hasGP8Amp)
				return null;

			// Reads current option values, not the saved values that
			// NeedOpenEmptyPageToSeeDeviceError reads.
			var gp8HROption = new GP8HRSourceOptions(true, false);
			var gp8User2HROption = new GP8User2HRSourceOptions(true, false);
			bool ecgNotInUse = (gp8HROption.GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) != "ECG - GP8 Electrodes" &&
										gp8User2HROption.GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) != "ECG - GP8 Electrodes");
			if (ecgNotInUse)
				return null;

			bool validEMGWhenUsingGP8 = false;
			foreach (var handle in parameters.FeedbackChannelSet)
			{
				validEMGWhenUsingGP8 = handle.ClassName == "EMG" || handle.ClassName == "EMGAuto" || handle.ClassName == "EMGAutoTensing" || handle.ClassName == "EMGSum" || handle.ClassName == "EMGDiff";
				if (validEMGWhenUsingGP8)
					break;
			}
			if (!validEMGWhenUsingGP8)
				return null;

			foreach (var handle in parameters.FeedbackChannelSet)
			{
				if (handle.ClassName == "HRV" || handle.ClassName == "HRVRaw" || handle.ClassName == "HRHFOverOther" ||
				handle.ClassName == "HRVAutoRanged" || handle.ClassName == "HRRange" || handle.ClassName == "HRRangeAuto" ||
				handle.ClassName == "HRAverage" || handle.ClassName == "HRAverageAuto" || handle.ClassName == "Valence" ||
				handle.ClassName == "Arousal" || handle.ClassName == "ArousalExcitement" || handle.ClassName == "Relaxation")
				{
					return "EMG and ECG can't be measured or trained simultaneously with the GP8 Amp. To train heart rate, change the feedback selected on the main menu to any feedback except EMG.";
				}
			}

			return null;
		}
	}

	/// <summary>
	/// Reached from Open or after Yes on the two-person alert. If the audio prompt is shown, Update
	/// later sets the audio mode from the answer and calls DelayedOpen. Otherwise, in Pioneer
	/// versions, the stored preference becomes the session's audio mode.
	/// </summary>
	void ProceedWithOpening() {
		ShowRecordSessionAudioDialog();
		// ShowRecordSessionAudioDialog could show nothing if not waiting for input. But we're usually
		// waiting for input.
		if (recordSessionAudioDialog != null) {
			// the dialog is shown
			return;
		}
		if (SVClient.instance.IsPioneerVersion) {
			SVClient.instance.CurrentSessionAudioMode = SVClient.instance.SessionAudioModePreference;
		}

		DelayedOpen();
	}

	/// <summary>
	/// Last screen size seen by Update; both start at 0, so the first frame always lays out any
	/// pending dialog.
	/// </summary>
	int lastScreenWidth;
	int lastScreenHeight;
	/// <summary>
	/// Polls pending dialogs once per frame; the Unknown value means the user has not answered yet.
	/// </summary>
	void Update() {
		if (inconsistentFeedbackChannelSetAlert != null && inconsistentFeedbackChannelSetAlert.Value != DialogWindow.ButtonType.Unknown) {
			inconsistentFeedbackChannelSetAlert = null;
			CancelOpen();
		}

		if (twoPersonAlert != null) {
			var result = twoPersonAlert.Value;
			if (result != DialogWindow.ButtonType.Unknown) {
				// The field is cleared before acting, so the answer is handled once and
				// ProceedWithOpening can show the audio prompt, which is skipped while any audio
				// dialog is still stored.
				twoPersonAlert = null;

				if (result == DialogWindow.ButtonType.Yes) {
					ProceedWithOpening();
				} else {
					CancelOpen();
				}
			}
		}

		if (recordSessionAudioDialog != null) {
			var result = recordSessionAudioDialog.Value;
			if (result != DialogWindow.ButtonType.Unknown) {
				recordSessionAudioDialog = null;

				if (result == DialogWindow.ButtonType.Yes) {
					SVClient.instance.CurrentSessionAudioMode = TeldeTix.Session.SessionAudioMode.AlwaysRecordAudio;
				} else {
					SVClient.instance.CurrentSessionAudioMode = TeldeTix.Session.SessionAudioMode.NeverRecordAudio;
				}
				// Keep the audio mode that was selected.
				DelayedOpen();
			}
		}

		// On a resolution change, every pending dialog is re-centred; the layout methods do
		// nothing for dialogs that are not shown.
		if (lastScreenWidth != Screen.width || lastScreenHeight != Screen.height) {
			LayoutTwoPersonAlert();
			LayoutInconsistentFeedbackChannelSetAlert();
			LayoutRecordSessionAudioDialog();
			lastScreenWidth = Screen.width;
			lastScreenHeight = Screen.height;
		}
	}

	void LayoutTwoPersonAlert() {
		if (twoPersonAlert == null)
			return;

		// Example: at 1920x1080 the dialog is 1280x540 at (320, 270), centred on the screen.
		float width = Screen.width / 1.5f;
		float height = Screen.height / 2f;
		twoPersonAlert.ParentRect = new Rect((Screen.width - width) / 2, (Screen.height - height) / 2, width, height);
	}

	void LayoutInconsistentFeedbackChannelSetAlert() {
		if (inconsistentFeedbackChannelSetAlert == null)
			return;

		float width = Screen.width / 1.5f;
		float height = Screen.height / 2f;
		inconsistentFeedbackChannelSetAlert.ParentRect = new Rect((Screen.width - width) / 2, (Screen.height - height) / 2, width, height);
	}

	/// <summary>
	/// Prompts only in Pioneer versions, when the request allows it, no prompt is pending, the
	/// preference is AskUser, and no custom workshop is active beyond Stopped or Loading.
	/// </summary>
	void ShowRecordSessionAudioDialog() {
		if (!SVClient.instance.IsPioneerVersion) {
			return;
		}
		if (parameters.MicrophoneAudioPromptDisabled) {
			return;
		}
		if (recordSessionAudioDialog != null) {
			return;
		}
		if (SVClient.instance.SessionAudioModePreference != TeldeTix.Session.SessionAudioMode.AskUser) {
			return;
		}
		if (CustomWorkshops.IsAlive && CustomWorkshops.Instance.CurrentState != CustomWorkshops.State.Stopped && CustomWorkshops.Instance.CurrentState != CustomWorkshops.State.Loading) {
			return;
		}
		recordSessionAudioDialog = GUIUtilities.Instance.MessageBox(
			"Session Audio",
			"Would you like to record microphone audio for this session?",
			DialogWindow.Type.YesNo,
			GUIUtilities.DialogWindowModalityClass.Low,
			_isModal: true);
		LayoutRecordSessionAudioDialog();
	}

	void LayoutRecordSessionAudioDialog() {
		if (recordSessionAudioDialog == null) {
			return;
		}

		float width = Screen.width / 1.5f;
		float height = Screen.height / 2f;
		recordSessionAudioDialog.ParentRect = new Rect((Screen.width - width) / 2, (Screen.height - height) / 2, width, height);
	}
}
