/*
 * Builds the main-menu page that lists environment thumbnails in titled groups and wires their
 * hover tooltips and first-visit help dialog. InitPage walks the "PioneerEnvironments" training
 * category. It maps each item by name through the static table to feedback classes, or handles it
 * as a complex or custom-image item, and appends MediaThumbnail entries to per-section lists in
 * thumbPacks. Each tooltip or custom-image title load is started just before its thumbnail is
 * added, with the list count as the index the thumbnail will get. The coroutine later writes its
 * text back through that section and index. Non-empty sections then become groups in
 * thumbnailContainer, which LayoutPage sizes and PassOnGUIPage draws each GUI pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static Game;
using Display = Game.Display;
using TeldeTix;
using TeldeTix.Collections;
using TeldeTix.Activation.Extensions;
using UnityEngine;

public class MMPagePioneerEnvironments : MMPageBase
{
	/// <summary>
	/// Maps a category item Name to the feedback class names used for its auto-ranged and
	/// manual-ranged thumbnails. An entry without a manual name yields no manual thumbnail, and one
	/// without an auto name yields no auto, double or two-person thumbnail.
	/// ManualRangedMeasurementThumbnailImage overrides the manual thumbnail image, which otherwise
	/// falls back to the auto class name.
	/// </summary>
	private static readonly IDictionary<string, TrainingCategoryItemData> trainingCategoryItemData = new Dictionary<string, TrainingCategoryItemData>()
	{
		{ "BVPAmplitude", new TrainingCategoryItemData() { ManualRangedMeasurementFeedbackClass = "BVPRange", AutoRangedMeasurementFeedbackClass = "BVPRangeAuto" } },
		{ "AverageHeartRate", new TrainingCategoryItemData() { ManualRangedMeasurementFeedbackClass = "HRAverage", AutoRangedMeasurementFeedbackClass = "HRAverageAuto" } },
		{ "HeartRateRange", new TrainingCategoryItemData() { ManualRangedMeasurementFeedbackClass = "HRRange", AutoRangedMeasurementFeedbackClass = "HRRangeAuto" } },
		{ "SCL", new TrainingCategoryItemData() { ManualRangedMeasurementFeedbackClass = "SCL", AutoRangedMeasurementFeedbackClass = "SCLAuto" } },
		{ "SCLStability", new TrainingCategoryItemData() { ManualRangedMeasurementFeedbackClass = "SCLStability", AutoRangedMeasurementFeedbackClass = "SCLStabilityAuto" } },
		{ "Smoothness", new TrainingCategoryItemData() { AutoRangedMeasurementFeedbackClass = "HRVAutoRanged" } },
		{ "LFOverHF", new TrainingCategoryItemData() { ManualRangedMeasurementFeedbackClass = "HRVRaw", ManualRangedMeasurementThumbnailImage = "HRVAutoRanged" } },
		{ "HFOverOther", new TrainingCategoryItemData() { ManualRangedMeasurementFeedbackClass = "HRHFOverOther", ManualRangedMeasurementThumbnailImage = "HRVAutoRanged" } },
		{ "ArousalExcitement", new TrainingCategoryItemData() { AutoRangedMeasurementFeedbackClass = "ArousalExcitement" } },
		{ "ArousalRelaxation", new TrainingCategoryItemData() { AutoRangedMeasurementFeedbackClass = "Arousal" } },
		{ "Valence", new TrainingCategoryItemData() { AutoRangedMeasurementFeedbackClass = "Valence" } },
		{ "EMG", new TrainingCategoryItemData() { ManualRangedMeasurementFeedbackClass = "EMG", AutoRangedMeasurementFeedbackClass = "EMGAutoTensing" } },
		{ "Temperature", new TrainingCategoryItemData() { ManualRangedMeasurementFeedbackClass = "Temp", AutoRangedMeasurementFeedbackClass = "TempAuto" } }
	};

	/// <summary>
	/// Holds one group per non-empty section. It reports hover and selection through the callbacks
	/// set at the end of InitPage.
	/// </summary>
	protected SVGUIGroupContainerView thumbnailContainer = new SVGUIGroupContainerView();

	/// <summary>
	/// ToolTip component shared by all thumbnails. It also hosts every file-loading coroutine
	/// started by this page.
	/// </summary>
	protected ToolTip toolTip;

	/// <summary>
	/// Non-null only while the first-visit dialog is open. PassOnGUIPage renders it, and the button
	/// callback or CleanupPage clears it.
	/// </summary>
	private DialogWindowUtils.MessageBox firstTimeOpenMessage;

	/// <summary>
	/// One pack per ThumbSections value, indexed by the enum's integer value.
	/// </summary>
	private ThumbPack_PE[] thumbPacks;

	private struct TrainingCategoryItemData
	{
		public string ManualRangedMeasurementFeedbackClass { get; set; }
		public string AutoRangedMeasurementFeedbackClass { get; set; }

		/// <summary>
		/// Resolves to null when the name is empty, unknown to SVClient, or not active, so callers
		/// only need a null check.
		/// </summary>
		public FeedbackClass ManualRangedMeasurementFeedback
		{
			get
			{
				return FindFeedback(ManualRangedMeasurementFeedbackClass);
			}
		}

		public FeedbackClass AutoRangedMeasurementFeedback
		{
			get
			{
				return FindFeedback(AutoRangedMeasurementFeedbackClass);
			}
		}

		public string ManualRangedMeasurementThumbnailImage { get; set; }

		/// <summary>
		/// Example: "Smoothness" has no manual name, so its ManualRangedMeasurementFeedback is null
		/// and no manual thumbnail is built for it.
		/// </summary>
		private static FeedbackClass FindFeedback(string feedbackClassName)
		{
			if (string.IsNullOrEmpty(feedbackClassName))
				return null;

			FeedbackClass feedbackClass = SVClient.instance.FindFeedbackClass(feedbackClassName);
			// Returns the null result of a failed lookup as is.
			if (feedbackClass == null)
				return feedbackClass;

			if (!SVClient.instance.IsFeedbackClassActive(feedbackClass.Name))
				return null;

			return feedbackClass;
		}
	}

	/// <summary>
	/// The values index thumbPacks and also fix the display order of the groups. TWO_PERSON comes
	/// first because it is 0, and LAST_ITEM equals the number of real sections (7).
	/// </summary>
	private enum ThumbSections
	{
		TWO_PERSON = 0,
		SINGLE_AUTO_RANGED_FEEDBACK, 
		SINGLE_MANUAL_RANGED_FEEDBACK, 
		DOUBLE_FEEDBACK, 
		COMPLEX, 
		CUSTOM_IMAGE_SETS, 
		CUSTOM_IMAGE_SETS_EXPERIMENTAL, 
		LAST_ITEM, 
	}

	/// <summary>
	/// Pairs a shown thumbnail with the category item it was built from.
	/// </summary>
	private struct ThumbData_PE
	{
		public readonly TitledThumbnail thumb;
		public readonly ITrainingCategoryItem TrainingCategoryItem;

		public ThumbData_PE(TitledThumbnail _thumb, ITrainingCategoryItem trainingCategoryItem)
		{
			thumb = _thumb;
			TrainingCategoryItem = trainingCategoryItem;
		}
	}

	/// <summary>
	/// Array elements of this struct are changed in place through thumbPacks[i]. A copy, such as a
	/// foreach variable, gets its own lazily created list and does not affect the array.
	/// </summary>
	private struct ThumbPack_PE
	{
		private List<ThumbData_PE> thumbs;

		public string Description { get; set; }

		/// <summary>
		/// Creates the list on first access. A default array element therefore starts with a null
		/// list that appears empty here.
		/// </summary>
		public List<ThumbData_PE> Thumbs
		{
			get
			{
				if (thumbs == null)
					thumbs = new List<ThumbData_PE>();

				return thumbs;
			}
		}

		public ThumbPack_PE(string _desc)
		{
			thumbs = null;
			Description = _desc;
		}
	}

	/// <summary>
	/// Drops one trailing separator first so the last real directory is removed rather than the
	/// empty segment after it. Example: "a/b/c/" becomes "a/b/c" and then returns "a/b". A null or
	/// empty path is returned unchanged.
	/// </summary>
	private static string GetParentDirectory(string path)
	{
		if (string.IsNullOrEmpty(path))
			return path;

		char lastChar = path[path.Length - 1];

		if (lastChar == Path.DirectorySeparatorChar ||
			lastChar == Path.AltDirectorySeparatorChar)
			path = path.Substring(0, path.Length - 1);

		return Path.GetDirectoryName(path);
	}

	/// <summary>
	/// Reads "&lt;parent of the working directory&gt;/Settings/&lt;settingsFileName&gt;" with its
	/// extension replaced by ".txt", and passes the text decoded as UTF-8 to the callback.
	/// </summary>
	private IEnumerator LoadTooltip(string settingsFileName, Action<string> onTooltipLoaded)
	{
		RequestResult<string> svWorkingDirProducer = SVClient.instance.SVGetWorkingDirectory();
		// If the working-directory request has not already completed, the coroutine ends at once
		// and the thumbnail keeps no tooltip.
		if (!svWorkingDirProducer.IsComplete)
			yield break;

		string uri;

		// Invalid path characters in the working directory or in the settings name throw here. The
		// error is logged and the coroutine ends without calling back.
		try
		{
			string settingsFileBaseName = Path.Combine(Path.Combine(GetParentDirectory((string)svWorkingDirProducer), "Settings"),
				settingsFileName);
			string settingsFilePath = Path.ChangeExtension(settingsFileBaseName, "txt");
			uri = "file://" + settingsFilePath;
		}
		catch (Exception e)
		{
			Debug.LogError(e.Message);
			yield break;
		}

		WWW www = new WWW(uri);
		// Suspends the coroutine until the download finishes.
		yield return www;

		onTooltipLoaded(Encoding.UTF8.GetString(www.bytes));
	}

	/// <summary>
	/// Must be called before the thumbnail is added, with thumbIndex set to that section's current
	/// count. The callback then writes into the entry added right after this call.
	/// </summary>
	private void LoadTooltip(string settingsFileName, ThumbSections section, int thumbIndex)
	{
		Action<string> onTooltipLoaded = (string t) =>
		{
			// The tuple in the list is a struct copy, but thumb is a reference, so the text lands
			// on the thumbnail shown in the container.
			thumbPacks[(int)section].Thumbs[thumbIndex].thumb.TooltipText = t;
		};

		toolTip.StartCoroutine(LoadTooltip(settingsFileName, onTooltipLoaded));
	}

	/// <summary>
	/// Each category item can produce several thumbnails. An auto-ranged class gives a single entry
	/// and, when the settings name has a base name, possibly a double and a two-person entry, and a
	/// manual class gives another entry. Items not in the table are handled only if named "Complex"
	/// or "ComplexEmotion", or if their name contains "CustomImages".
	/// </summary>
	public override void InitPage(MainMenuNav.MMPage page)
	{
		// Reuses an existing tooltip object found by name, or creates one with a ToolTip
		// component.
		GameObject textObject = GameObject.Find("ToolTip Object");
		if (textObject == null)
		{
			textObject = new GameObject("ToolTip Object");
			textObject.AddComponent<ToolTip>();
		}

		toolTip = textObject.GetComponent<ToolTip>();
		toolTip.FadeInTime = 0.5f;
		toolTip.FadeOutTime = 0.5f;
		toolTip.TimeToWaitBeforeDisplay = 0.3f;
		toolTip.HidesIfHoveringOverTheTrackedArea = false;
		// Kept false so OnThumbnailHover places the tooltip over the thumbnail title instead of at
		// the cursor.
		toolTip.FollowsMouseCursor = false;
		toolTip.UseMaxWidthAsFixed = true;

		// Sized to the seven real sections. Descriptions are set below, and lists are created
		// lazily by the Thumbs getter.
		thumbPacks = new ThumbPack_PE[7];

		// Special Categories
		thumbPacks[(int)ThumbSections.SINGLE_AUTO_RANGED_FEEDBACK].Description = "Choose an Automatically Ranged Feedback Type";
		thumbPacks[(int)ThumbSections.SINGLE_MANUAL_RANGED_FEEDBACK].Description = "Choose a Manually Ranged Feedback Type";
		thumbPacks[(int)ThumbSections.DOUBLE_FEEDBACK].Description = "Feedback Selected In Main Menu Combined With:";
		thumbPacks[(int)ThumbSections.TWO_PERSON].Description = "Two Person Training";
		thumbPacks[(int)ThumbSections.COMPLEX].Description = "Complex Feedback";
		thumbPacks[(int)ThumbSections.CUSTOM_IMAGE_SETS].Description = "Custom Image Sets";
		thumbPacks[(int)ThumbSections.CUSTOM_IMAGE_SETS_EXPERIMENTAL].Description = "Custom Image Sets - Images Enlarge as Positive Feedback";

		var pioEnvCategory = SVClient.instance.FindCategory("PioneerEnvironments");
		// A list of available channel numbers, not a count. The two-person case uses its first two
		// entries.
		var numberOfFeedbackChannels = SVClient.instance.AllFeedbackChannelNumbers();
		for (int i = 0; i < pioEnvCategory.ItemCount; ++i)
		{
			ITrainingCategoryItem pioEnv = pioEnvCategory.GetItemAt(i);
			// Separator entries in the category produce no thumbnail.
			if (pioEnv == pioEnvCategory.SeparatorItem)
				continue;

			TrainingCategoryItemData itemData;
			// Table matches take priority, so a table item is never treated as complex or
			// custom-image.
			if (trainingCategoryItemData.TryGetValue(pioEnv.Name, out itemData))
			{
				FeedbackClass autoRangedMeasurementFeedback = itemData.AutoRangedMeasurementFeedback;
				if (autoRangedMeasurementFeedback != null)
				{
					string sessionSubtype = pioEnv.SessionSubtype;
					// Uses the unmodified settings name. The double and two-person entries below
					// use the renamed one.
					LoadTooltip(sessionSubtype, ThumbSections.SINGLE_AUTO_RANGED_FEEDBACK, thumbPacks[(int)ThumbSections.SINGLE_AUTO_RANGED_FEEDBACK].Thumbs.Count);
					var singleAutoRangedMeasurementFeedbackParameters = new Parameters<Display>()
					{
						Data = new Display()
						{
							Name = pioEnv.DisplayName,
							SettingsFile = sessionSubtype
						},
						FeedbackChannelSet = new FeedbackChannelHandleSet(new FeedbackChannelHandle(autoRangedMeasurementFeedback.Name)),
						ExternalGame = true
					};
					thumbPacks[(int)ThumbSections.SINGLE_AUTO_RANGED_FEEDBACK].Thumbs.Add(
						new ThumbData_PE(
							new MediaThumbnail(
								singleAutoRangedMeasurementFeedbackParameters,
								autoRangedMeasurementFeedback.UserFriendlyName,
								"thumbs/" + autoRangedMeasurementFeedback.Name, string.Empty
							),
							pioEnv
						)
					);

					// Double Feedback
					int extensionStart = sessionSubtype.LastIndexOf('.');
					// Builds "<dir><base>AndSelectedFeedback<.ext>" from the settings name.
					// extensionStart ends as the index of the last base-name character, and
					// pathStart as the index of its first character. Example: "Waves.txt" gives
					// extensionStart 4 and pathStart 0, producing "WavesAndSelectedFeedback.txt".
					// "Waves" with no dot gives "WavesAndSelectedFeedback".
					if (extensionStart < 0)
						extensionStart = sessionSubtype.Length - 1;
					else
						--extensionStart;

					int pathStart = sessionSubtype.LastIndexOf(Path.DirectorySeparatorChar);
					if (pathStart < 0)
						pathStart = sessionSubtype.LastIndexOf(Path.AltDirectorySeparatorChar);

					if (pathStart < 0)
						pathStart = 0;
					else
						++pathStart;

					// Skips the renaming and both combined entries when there is no base name.
					// Examples are a name ending in a separator, or ".txt", where extensionStart
					// becomes -1.
					if (pathStart < sessionSubtype.Length &&
						extensionStart >= pathStart)
					{
						StringBuilder settingsFilePath = new StringBuilder(sessionSubtype.Substring(0, pathStart));
						settingsFilePath.Append(sessionSubtype, pathStart, (extensionStart - pathStart) + 1);

						string quantityName = "AndSelectedFeedback";
						settingsFilePath.Append(quantityName);

						// Appends the extension, dot included, only when one exists after the base
						// name.
						if (extensionStart < sessionSubtype.Length - 1)
							settingsFilePath.Append(sessionSubtype, (extensionStart + 1), sessionSubtype.Length - extensionStart - 1);

						sessionSubtype = settingsFilePath.ToString();

						// The feedback chosen on the main menu, looked up by the active user's
						// Feedback name.
						FeedbackClass selectedFeedbackClass = SVClient.instance.FindFeedbackClass(ActiveUser.instance.Feedback);
						// Picks the first channel number supported by both the auto-ranged class
						// and the selected class.
						OneBasedFeedbackChannelNumber commonChannelNumber =
							autoRangedMeasurementFeedback.ChannelNumbers
							.Intersect(selectedFeedbackClass.ChannelNumbers)
							.FirstOrDefault();

						// Offered only when the two classes share a channel. Both handles then run
						// on that one channel, with calibration allowed.
						if (commonChannelNumber.IsSet)
						{
							LoadTooltip(sessionSubtype, ThumbSections.DOUBLE_FEEDBACK, thumbPacks[(int)ThumbSections.DOUBLE_FEEDBACK].Thumbs.Count);
							var doubleFeedbackParameters = new Parameters<Display>()
							{
								Data = new Display()
								{
									Name = pioEnv.DisplayName,
									SettingsFile = sessionSubtype
								},
								FeedbackChannelSet = new FeedbackChannelHandleSet(
									new FeedbackChannelHandle(autoRangedMeasurementFeedback.Name, (FeedbackChannelNumberId)commonChannelNumber),
									new FeedbackChannelHandle(ActiveUser.instance.Feedback, (FeedbackChannelNumberId)commonChannelNumber)
								),
								CalibrationAllowed = true,
								ExternalGame = true
							};

							thumbPacks[(int)ThumbSections.DOUBLE_FEEDBACK].Thumbs.Add(
								new ThumbData_PE(
									new MediaThumbnail(
										doubleFeedbackParameters,
										autoRangedMeasurementFeedback.UserFriendlyName,
										"thumbs/" + autoRangedMeasurementFeedback.Name, string.Empty
									),
									pioEnv
								)
							);
						}

						// Needs at least two channels, with the auto-ranged class supporting the
						// first and the selected class supporting the second. Each feedback then
						// runs on its own channel and two-person mode is allowed.
						if (numberOfFeedbackChannels.Count >= 2
							&& autoRangedMeasurementFeedback.ChannelNumbers.Contains(numberOfFeedbackChannels[0])
							&& selectedFeedbackClass.ChannelNumbers.Contains(numberOfFeedbackChannels[1]))
						{
							LoadTooltip(sessionSubtype, ThumbSections.TWO_PERSON, thumbPacks[(int)ThumbSections.TWO_PERSON].Thumbs.Count);
							var twoPersonParameters = new Parameters<Display>()
							{
								Data = new Display()
								{
									Name = pioEnv.DisplayName,
									SettingsFile = sessionSubtype
								},
								FeedbackChannelSet = new FeedbackChannelHandleSet(
									new FeedbackChannelHandle(autoRangedMeasurementFeedback.Name, (FeedbackChannelNumberId)numberOfFeedbackChannels[0]),
									new FeedbackChannelHandle(ActiveUser.instance.Feedback, (FeedbackChannelNumberId)numberOfFeedbackChannels[1])
								),
								CalibrationAllowed = true,
								TwoPersonModeSupported = true,
								ExternalGame = true
							};

							thumbPacks[(int)ThumbSections.TWO_PERSON].Thumbs.Add(
								new ThumbData_PE(
									new MediaThumbnail(
										twoPersonParameters,
										autoRangedMeasurementFeedback.UserFriendlyName,
										"thumbs/" + autoRangedMeasurementFeedback.Name, string.Empty
									),
									pioEnv
								)
							);
						}
					}
				}

				FeedbackClass manualRangedMeasurementFeedback = itemData.ManualRangedMeasurementFeedback;
				if (manualRangedMeasurementFeedback != null)
				{
					// Manual entries use the original settings name and allow calibration.
					string sessionSubtype = pioEnv.SessionSubtype;
					LoadTooltip(sessionSubtype, ThumbSections.SINGLE_MANUAL_RANGED_FEEDBACK, thumbPacks[(int)ThumbSections.SINGLE_MANUAL_RANGED_FEEDBACK].Thumbs.Count);
					var singleManualRangedMeasurementFeedbackParameters = new Parameters<Display>()
					{
						Data = new Display()
						{
							Name = pioEnv.DisplayName,
							SettingsFile = sessionSubtype
						},
						FeedbackChannelSet = new FeedbackChannelHandleSet(new FeedbackChannelHandle(manualRangedMeasurementFeedback.Name)),
						CalibrationAllowed = true,
						ExternalGame = true
					};
					// Example: "LFOverHF" uses "HRVAutoRanged", and "BVPAmplitude" falls back to
					// "BVPRangeAuto".
					string thumbnailImageName = !string.IsNullOrEmpty(itemData.ManualRangedMeasurementThumbnailImage) ? itemData.ManualRangedMeasurementThumbnailImage : itemData.AutoRangedMeasurementFeedbackClass;
					thumbPacks[(int)ThumbSections.SINGLE_MANUAL_RANGED_FEEDBACK].Thumbs.Add(
						new ThumbData_PE(
							new MediaThumbnail(
								singleManualRangedMeasurementFeedbackParameters,
								manualRangedMeasurementFeedback.UserFriendlyName,
								"thumbs/" + thumbnailImageName, string.Empty
							),
							pioEnv
						)
					);
				}
			}
			else if (pioEnv.Name == "Complex" || pioEnv.Name == "ComplexEmotion")
			{
				FeedbackChannelHandleSet feedbackChannelHandleSet = null;
				// "Complex" combines HRV with five auto-ranged classes, and "ComplexEmotion"
				// combines Valence with Arousal.
				if (pioEnv.Name == "Complex")
				{
					feedbackChannelHandleSet = new FeedbackChannelHandleSet(new FeedbackChannelHandle("HRV"))
					{
						new FeedbackChannelHandle("HRAverageAuto"), new FeedbackChannelHandle("SCLAuto"),
						new FeedbackChannelHandle("BVPRangeAuto"), new FeedbackChannelHandle("SCLStabilityAuto"),
						new FeedbackChannelHandle("HRRangeAuto")
					};
				}
				else
				{
					feedbackChannelHandleSet =
						new FeedbackChannelHandleSet(new FeedbackChannelHandle("Valence")) { new FeedbackChannelHandle("Arousal") };
				}

				// Drops the whole item if any one class in its set is missing or inactive, since a
				// partial set is never offered.
				foreach (FeedbackChannelHandle feedbackChannelHandle in feedbackChannelHandleSet)
				{
					if (SVClient.instance.FindFeedbackClass(feedbackChannelHandle.ClassName) == null)
					{
						feedbackChannelHandleSet = null;
						break;
					}

					if (!SVClient.instance.IsFeedbackClassActive(feedbackChannelHandle.ClassName))
					{
						feedbackChannelHandleSet = null;
						break;
					}
				}

				if (feedbackChannelHandleSet != null)
				{
					string sessionSubtype = pioEnv.SessionSubtype;
					LoadTooltip(sessionSubtype, ThumbSections.COMPLEX, thumbPacks[(int)ThumbSections.COMPLEX].Thumbs.Count);
					// Passes the category item itself as the session data instead of a Display
					// built from its name and settings name.
					var parameters = new Parameters<TrainingCategoryItem>()
					{
						Data = (TrainingCategoryItem)pioEnv,
						FeedbackChannelSet = feedbackChannelHandleSet,
						ExternalGame = true
					};

					thumbPacks[(int)ThumbSections.COMPLEX].Thumbs.Add(
						new ThumbData_PE(
							new MediaThumbnail(
								parameters,
								pioEnv.UserFriendlyName,
								"thumbs/" + pioEnv.Name, string.Empty
							),
							pioEnv
						)
					);
				}
			}
			else if (pioEnv.Name.Contains("CustomImages"))
			{
				string experimentalModifier = "_Experimental";
				// Names ending in "_Experimental" go to the experimental section. Their thumbnail
				// image and folder name come from the name without that suffix.
				bool isExperimental = pioEnv.Name.EndsWith(experimentalModifier);
				ThumbSections section = !isExperimental ? ThumbSections.CUSTOM_IMAGE_SETS : ThumbSections.CUSTOM_IMAGE_SETS_EXPERIMENTAL;
				string sessionSubtype = pioEnv.SessionSubtype;
				LoadTooltip(sessionSubtype, section, thumbPacks[(int)section].Thumbs.Count);
				var customImagesParameters = new Parameters<TrainingCategoryItem>()
				{
					Data = (TrainingCategoryItem)pioEnv,
					ExternalGame = true
				};


				string thumbnailTitle = pioEnv.UserFriendlyName;
				// Example: "CustomImages_Nature_Experimental" gives workingName
				// "CustomImages_Nature", thumbnail "thumbs/CustomImages_Nature" and folder
				// "Nature".
				string workingName = isExperimental ? pioEnv.Name.Substring(0, pioEnv.Name.Length - experimentalModifier.Length) : pioEnv.Name;
				string prefix = "CustomImages_";
				int prefixIndex = workingName.IndexOf(prefix);
				// Without the "CustomImages_" prefix, the title stays UserFriendlyName and no
				// options file is read.
				if (prefixIndex >= 0)
				{
					prefixIndex += prefix.Length;
					// Called before the Add below with the current count, so the async title
					// replaces this thumbnail's initial title.
					LoadThumbnailTitle(workingName.Substring(prefixIndex), pioEnv.UserFriendlyName, section, thumbPacks[(int)section].Thumbs.Count);
				}

				thumbPacks[(int)section].Thumbs.Add(
					new ThumbData_PE(
						new MediaThumbnail(
							customImagesParameters,
							thumbnailTitle,
							"thumbs/" + workingName, string.Empty
						),
						pioEnv
					)
				);
			}
		}

		// Groups are added in enum order, and sections left empty are skipped.
		foreach (var section in thumbPacks)
		{
			if (section.Thumbs.Count == 0)
				continue;

			SVGUIElement[] thumbnails = new SVGUIElement[section.Thumbs.Count];
			int idx = 0;
			foreach (var thumb in section.Thumbs)
				thumbnails[idx++] = thumb.thumb;

			if (thumbnails.Length == 0)
				continue;

			var thumbnailGroup = new SVGUIElementGroup(section.Description, thumbnails);
			thumbnailContainer.AddGroup(thumbnailGroup);
		}

		// Spacing between thumbnails is set as horizontal 10 and vertical 18.
		thumbnailContainer.InterElementSpacing = new Vector2(10, 18);
		thumbnailContainer.ElementHoverCallback = new SVGUIGroupContainerView.ElementStateDelegate(OnThumbnailHover);
		thumbnailContainer.ElementSelectionCallback = new SVGUIGroupContainerView.ElementStateDelegate(OnThumbnailSelected);
		thumbnailContainer.Title = "Pioneer Environments";
		thumbnailContainer.AllowHorizontalScrolling = false;


		// A stored 0 or a missing key means the help dialog has not been dismissed for good.
		bool isFirstTimeOpen = PlayerPrefs.GetInt("PioneerEnvironmentsFirstTimeOpen", 0) == 0;
		// Earlier dismissals stored only as a user flag are copied into PlayerPrefs, so the dialog
		// stays hidden.
		if (isFirstTimeOpen)
		{
			// migration code
			if (ActiveUser.instance.GetUserFlag("PioneerEnvironmentsFirstTimeOpen") > 0)
			{
				isFirstTimeOpen = false;
				PlayerPrefs.SetInt("PioneerEnvironmentsFirstTimeOpen", 1);
			}
		}

		if (isFirstTimeOpen)
		{
			string message = "After you open any environment you can go to Music Options and select which music" +
				" you would like to hear. Your music selection will be remembered for that environment.\n\n" +
				"Most Pioneer Environments use a specific Pioneer feedback type (such as Arousal). " +
				"For these environments it doesn't matter what feedback you have selected on the Alive Main Menu. " +
				"If you are not familiar with a feedback type, please read the Alive Pioneer User Guide PDF.\n\n" +
				"Pioneer Environments are separated into the following categories:\n\n" +
				"Automatically Ranged Feedback - Choose one of these environments to train with feedback that is " +
				"automatically ranged. You don't need to set starting and target values, and you don't need to use the " +
				"secondary graphing screen.\n\n" +
				"Manually Ranged Feedback - Choose one of these environments to train with feedback which you can " +
				"manually range. You can set starting and target values using the secondary graphing screen. Using a " +
				"computer with two screens is recommended so you can put the environment window on one screen and the " +
				"graph window on the other screen. If you don't have two screens you can switch back and forth, or " +
				"resize both windows and place them side by side.\n\n" +
				"Feedback Selected in Main Menu Combined - Choose one of these environments to train two types of " +
				"feedback at the same time. Select a manual or automatic feedback type from the Alive Main Menu, then " +
				"select one of these Pioneer Environments to begin. If the measurement selected on the Alive Main Menu " +
				"is low, the shape disappears.\n\n" +
				"Complex Feedback - Complex\n" +
				"The Complex environment represents almost all Pioneer feedback measurements at the same time. " +
				"This creates interesting patterns that can be used for fun exploration, relaxation, or a less focused " +
				"training period. The Valence and Arousal environment shows Valence and Arousal at the same time.\n\n" +
				"Custom Image Sets - Shows the sequence of images placed in the Alive Custom Images folders. " +
				"Images are less effective than movies for eliciting emotions, but are more discrete and can be " +
				"useful for research. A marker is added to the session each time a new image is displayed. " +
				"Some example images are provided in each folder, add your own images to suit your desired " +
				"training.";

			// Shown without a caption and with show-again buttons. Its result goes to
			// OnFirstTimeOpenMessageButtonClick.
			firstTimeOpenMessage = new DialogWindowUtils.MessageBox(new DialogWindowUtils.MessageBoxParameters()
			{
				Caption = "",
				Text = message,
				DialogWindowType = DialogWindow.Type.ShowAgainButtons,
				DialogWindowModalityClass = GUIUtilities.DialogWindowModalityClass.Low,
				Action = OnFirstTimeOpenMessageButtonClick,
			});

			firstTimeOpenMessage.Show();
		}
	}

	/// <summary>
	/// Any button closes the dialog. Only DontShowAgain stores 1, so other choices show it again on
	/// the next InitPage.
	/// </summary>
	private void OnFirstTimeOpenMessageButtonClick(DialogWindow.ButtonType btn)
	{
		firstTimeOpenMessage = null;

		if (btn == DialogWindow.ButtonType.DontShowAgain)
		{
			PlayerPrefs.SetInt("PioneerEnvironmentsFirstTimeOpen", 1);
		}
	}

	public override void LayoutPage()
	{
		string left = "Choose a Pioneer Environment from the thumbnails on the right.\n\n" +
					  "Scroll down for more environments and custom image sets.";
		MainMenuLayout.instance.SetLeftBarLabel(left);

		// The thumbnail container fills the page's main background area.
		thumbnailContainer.Frame = mainBackgroundRect;
	}

	public override void PassOnGUIPage()
	{
		// The dialog is drawn on each GUI pass until a button or CleanupPage clears the field.
		if (firstTimeOpenMessage != null)
			firstTimeOpenMessage.Render();

		// Ties the tooltip to the GUI enabled state, so it is switched off while GUI input is
		// disabled.
		toolTip.enabled = GUI.enabled;
		thumbnailContainer.PassOnGUI();
	}

	/// <summary>
	/// A null element means nothing is hovered, and the tooltip is then disabled.
	/// </summary>
	protected void OnThumbnailHover(SVGUIElement element)
	{
		if (element != null)
		{
			if (!toolTip.enabled)
				toolTip.enabled = true;

			// trigger using the whole area including the title text since it does not include links
			Rect area = thumbnailContainer.GetVisibleScreenRect(element);
			// Tracks the visible part of the whole thumbnail, title included.
			toolTip.AreaToTrack = area;

			if (!toolTip.FollowsMouseCursor)
			{
				var thumbnail = element as MediaThumbnail;

				toolTip.MaxWidth = element.Frame.width;
				Rect thumbScreenRect = thumbnailContainer.GetVisibleRect(element);
				// Subtracts the part of the thumbnail scrolled out of view so the tooltip stays
				// level with the title. Example: frame height 200, visible height 150 and
				// TitleRect.y 170 give a vertical offset of 120.
				toolTip.OffsetRelativeToTheTrackedAreaOrigin = new Vector2(0, thumbnail.TitleRect.y - (element.Frame.height - thumbScreenRect.height));
			}

			// Shows the tooltip string Unity GUI reported for the control under the mouse.
			toolTip.Text = GUI.tooltip;
		}
		else
		{
			if (toolTip.enabled)
				toolTip.enabled = false;
		}
	}

	protected void OnThumbnailSelected(SVGUIElement element)
	{
		// Selection only writes a log line here.
		Debug.Log("OnThumbnailSelected");
	}

	/// <summary>
	/// Reads the "Folder Name=" line of the folder's "_Options.txt" file in the custom images
	/// folder under My Documents. If the file is missing, fails to load, has no such line or gives
	/// an empty value, defaultItemName is used.
	/// </summary>
	private IEnumerator GetFriendlyItemName(string folder, string defaultItemName, Action<string> onFriendlyItemNameLoaded)
	{
		string friendlyItemName = defaultItemName;

		string settingsFilePath = "";
		// When SVClient.instance is null the URI stays empty, the load fails, and the default name
		// is used.
		if (SVClient.instance != null)
		{
			string myDocumentsDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
			if (string.IsNullOrEmpty(myDocumentsDir))
				Debug.LogError("My Documents folder not found!");

			settingsFilePath += "file://";
			settingsFilePath += myDocumentsDir;
			settingsFilePath += Path.DirectorySeparatorChar + "Alive Custom Images" + Path.DirectorySeparatorChar + folder + Path.DirectorySeparatorChar + "_Options.txt";
		}

		var www = new WWW(settingsFilePath);
		yield return www;

		if (string.IsNullOrEmpty(www.error) && www.isDone)
		{
			char[] delimiters = new char[] { '\r', '\n' };
			// Splitting on both CR and LF with empty entries removed handles either line-ending
			// style.
			string[] settingsLines = www.text.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
			foreach (string line in settingsLines)
			{
				if (line.StartsWith("Folder Name="))
				{
					// Takes the first matching line only and removes every double quote. Example:
					// Folder Name="Calm Lakes" becomes Calm Lakes.
					friendlyItemName = line.Substring("Folder Name=".Length, line.Length - "Folder Name=".Length);
					friendlyItemName = friendlyItemName.Replace("\"", "");
					break;
				}
			}
		}

		if (string.IsNullOrEmpty(friendlyItemName))
			friendlyItemName = defaultItemName;

		onFriendlyItemNameLoaded(friendlyItemName);
	}

	/// <summary>
	/// Like LoadTooltip, it must run before the thumbnail is added so thumbIndex points at it. The
	/// callback replaces the MediaThumbnail's Title.
	/// </summary>
	private void LoadThumbnailTitle(string imageFolder, string defaultItemName, ThumbSections section, int thumbIndex)
	{
		Action<string> onFriendlyItemNameLoaded = (string t) =>
		{
			var thumb = thumbPacks[(int)section].Thumbs[thumbIndex].thumb as MediaThumbnail;
			thumb.Title = t;
		};

		toolTip.StartCoroutine(GetFriendlyItemName(imageFolder, defaultItemName, onFriendlyItemNameLoaded));
	}

	/// <summary>
	/// Hides the dialog and drops the reference when leaving the page, so it does not render later.
	/// </summary>
	public override void CleanupPage()
	{
		base.CleanupPage();

		if (firstTimeOpenMessage != null)
		{
			firstTimeOpenMessage.Hide();
			firstTimeOpenMessage = null;
		}
	}
}
