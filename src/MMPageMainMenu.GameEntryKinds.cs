/*
 * Defines the main-menu entry kinds, each a GameEntry subclass that decides whether it can launch
 * and what happens when it is chosen. Most entries launch through Game.Open, with parameters built
 * from the entry's flags, calibration requirement and feedback channel set. Entries that implement
 * Game.IRunnable pass themselves as the data, and their Run method does the actual section switch,
 * workshop open or level load. Externally launched games need a connected SVClient and a full
 * training category key. Product-gated entries resolve their nullable productStatus lazily from
 * static caches, then from SVClient product information, and show a disabled style when the status
 * is NotRegistered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using static Util;
using TeldeTix;
using TeldeTix.Activation;
using TeldeTix.Arcade;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.Games;
using TrainingCategoryKey = TeldeTix.TrainingCategoryFilter;
using CategoryKey = TeldeTix.TrainingCategoryFilter;

/** Handles visual presentation associated with the MMPageMainMenu UI page.
 * This class connects most of our data structures to the UIItem classes that build the UI.
 */
public partial class MMPageMainMenu : MMPageBase
{
	/** Nested class containing the list of entries for the game pages.
	 */
	public static partial class GameEntries
	{
		private partial class JetSkiGame : StandaloneGame
		{
			/// <summary>
			/// Launches only when SVClient exists and is connected and the key names a concrete
			/// item. If any of these fails, the method returns false and nothing is opened.
			/// </summary>
			protected override bool OnNavigate()
			{
				bool Retval = false;

				if ((SVClient.instance != null) && SVClient.instance.IsConnected() && this.trainingCategoryKey.IsFull)
				{
					Retval = true;
					
					// autopilot is a nullable flag. When it is set, its value is pushed to the
					// client as the item's "AutoPilot" display property ("1" or "0") before the
					// game is opened, so the setting is in place at launch.
					if (this.autopilot != null)
					{
						SVClient.instance.SVSetDisplayProperty(this.trainingCategoryKey.TrainingCategoryItem.DisplayName, "AutoPilot", this.autopilot.Value ? "1" : "0");
					}

					// TwoPersonModeSupported is a bit test: OR-ing SupportsTwoPersonMode into
					// flags leaves flags unchanged only when that bit is already set. The same
					// expression is used by every Game.Open call in this document.
					Game.Open(new Game.Parameters<Game.TrainingCategoryItem>()
					{
						Data = (Game.TrainingCategoryItem)this.trainingCategoryKey.TrainingCategoryItem,
						CalibrationAllowed = this.RequiresFeedbackCalibration,
						TwoPersonModeSupported = (flags | GameEntry.Flags.SupportsTwoPersonMode) == flags,
						FeedbackChannelSet = this.FeedbackChannelSet,
						ExternalGame = true,
					});
				}
				return Retval;
			}

			public override string UserFriendlyName
			{
				get
				{
					// A full key uses the item's name, otherwise the category's name. For example,
					// item name "Jet Ski" with autopilot true gives "Jet Ski Autopilot", followed
					// by UserFriendlyNameSuffix.
					string Retval = (trainingCategoryKey.IsFull) ? trainingCategoryKey.TrainingCategoryItem.UserFriendlyName : trainingCategoryKey.TrainingCategory.UserFriendlyName;
					if (autopilot != null)
					{
						Retval += (autopilot.Value ? " Autopilot" : " Manual");
					}
					return Retval + this.UserFriendlyNameSuffix;
				}
			}
		}
	
		/** Coach games - games within the coach section
		 */
		private class CoachGame : GameEntry, Game.IRunnable
		{
			/// <summary>
			/// The coach page that Run selects. The sentinels Unknown and Count mark it as
			/// unusable.
			/// </summary>
			private PageNav.Page coachPage;
			/// <summary>
			/// Copied into ActiveUser on each Run. The two constructors without this argument leave
			/// it false.
			/// </summary>
			private bool useAlternativeCoachSceneOnce;
	
			public CoachGame(SectionEnum section, TrainingCategoryKey trainingCategoryKey, GameEntry.Flags flags, PageNav.Page coachPage)
				: base(section, trainingCategoryKey, flags)
			{
				this.coachPage = coachPage;
				this.productStatus = ProductStatus.Registered;
			}
			
			public CoachGame(SectionEnum section, TrainingCategoryKey trainingCategoryKey, GameEntry.Flags flags, PageNav.Page coachPage, bool useAlternativeCoachScene)
				: base(section, trainingCategoryKey, flags)
			{
				this.coachPage = coachPage;
				this.productStatus = ProductStatus.Registered;
				this.useAlternativeCoachSceneOnce = useAlternativeCoachScene;
			}
			
			public CoachGame(SectionEnum section, TrainingCategoryKey trainingCategoryKey, PageNav.Page coachPage)
				: base(section, trainingCategoryKey)
			{
				this.coachPage = coachPage;
				this.productStatus = ProductStatus.Registered;
			}
			
			/// <summary>
			/// Adds the coach-page sentinel check to the base validity test, so an entry built with
			/// Unknown or Count is not treated as set.
			/// </summary>
			protected override bool IsThisSet
			{
				get
				{
					return base.IsThisSet
						&& (coachPage != PageNav.Page.Unknown)
						&& (coachPage != PageNav.Page.Count);
				}
			}
			
			/// <summary>
			/// Hands this entry to Game.Open as the IRunnable data instead of switching sections
			/// directly. Microphone audio prompts are disabled for coach sessions.
			/// </summary>
			protected override bool OnNavigate()
			{
				if (!CanRun)
				{
					return false;
				}

				Game.Open(new Game.Parameters<Game.IRunnable>() {
					Data = this,
					CalibrationAllowed = this.RequiresFeedbackCalibration,
					TwoPersonModeSupported = (flags | GameEntry.Flags.SupportsTwoPersonMode) == flags,
					FeedbackChannelSet = this.FeedbackChannelSet,
					MicrophoneAudioPromptDisabled = true,
				});
				
				return true;
			}
	
			/// <summary>
			/// Order matters: the coach page, the from-main-menu flag and the alternative-scene
			/// flag must be stored on ActiveUser before the Coach section opens, because that
			/// section's own code is not passed any of them.
			/// </summary>
			public void Run()
			{
				ActiveUser.instance.SetCoachPage((int)coachPage);
				ActiveUser.instance.SetDirectedFromMMenu(true);
				ActiveUser.instance.UseAlternativeCoachSceneOnce = useAlternativeCoachSceneOnce;
				Nav.instance.OpenSection(Nav.Section.Coach);
			}
			
			public bool CanRun
			{
				get
				{
					return (coachPage != PageNav.Page.Unknown)
						&& (coachPage != PageNav.Page.Count);
				}
			}
		}
		
		/** Simple game entry to open a non-game section directly
		 */
		private class Section : GameEntry
		{
			/// <summary>
			/// The navigation section to open. The sentinels Unknown and Count make the entry
			/// unset.
			/// </summary>
			private Nav.Section section;
	
			public Section(SectionEnum mainMenuSection, TrainingCategoryKey trainingCategoryKey, GameEntry.Flags flags, Nav.Section section)
				: base(mainMenuSection, trainingCategoryKey, flags)
			{
				this.section = section;
				this.productStatus = ProductStatus.Registered;
			}
			
			public Section(SectionEnum mainMenuSection, TrainingCategoryKey trainingCategoryKey, Nav.Section section)
				: base(mainMenuSection, trainingCategoryKey)
			{
				this.section = section;
				this.productStatus = ProductStatus.Registered;
			}
			
			protected override bool IsThisSet
			{
				get
				{
					return base.IsThisSet
						&& (section != Nav.Section.Unknown)
						&& (section != Nav.Section.Count);
				}
			}
			
			/// <summary>
			/// Opens the section directly without Game.Open, so no calibration or feedback
			/// parameters apply. Returns false when IsThisSet fails.
			/// </summary>
			protected override bool OnNavigate()
			{
				bool Retval = false;
				
				if (IsThisSet)
				{
					Retval = true;
					ActiveUser.instance.SetDirectedFromMMenu(true);
					Nav.instance.OpenSection(section);
				}
				
				return Retval;
			}
		}
		
		/** Simple game entry to open a game in the [bundled games] section directly
		 */
		private class BundledGame : GameEntry
		{
			/// <summary>
			/// When this is anything other than MMPage.Unknown, navigation opens this main-menu
			/// page instead of launching a game.
			/// </summary>
			private MainMenuNav.MMPage mainMenuPage;
			/// <summary>
			/// Name/value pairs sent as display properties for the item before launch. Null when
			/// the constructor was not given any.
			/// </summary>
			private Util.Pair<string, string>[] gameProperties;

			public BundledGame(SectionEnum mainMenuSection, TrainingCategoryKey trainingCategoryKey, GameEntry.Flags flags, Util.Pair<string, string>[] properties)
				: base(mainMenuSection, trainingCategoryKey, flags)
			{
				this.productStatus = ProductStatus.Registered;
				this.gameProperties = properties;
			}
			
			public BundledGame(SectionEnum mainMenuSection, TrainingCategoryKey trainingCategoryKey, GameEntry.Flags flags)
				: base(mainMenuSection, trainingCategoryKey, flags)
			{
				this.productStatus = ProductStatus.Registered;
			}
			
			public BundledGame(SectionEnum mainMenuSection, TrainingCategoryKey trainingCategoryKey, Util.Pair<string, string>[] properties)
				: base(mainMenuSection, trainingCategoryKey)
			{
				this.productStatus = ProductStatus.Registered;
				this.gameProperties = properties;
			}

			public BundledGame(SectionEnum mainMenuSection, TrainingCategoryKey trainingCategoryKey)
				: base(mainMenuSection, trainingCategoryKey)
			{
				this.productStatus = ProductStatus.Registered;
			}
			
			public BundledGame(SectionEnum mainMenuSection, TrainingCategoryKey trainingCategoryKey, MainMenuNav.MMPage mainMenuPage)
				: base(mainMenuSection, trainingCategoryKey)
			{
				this.productStatus = ProductStatus.Registered;
				this.mainMenuPage = mainMenuPage;
			}
			
			public BundledGame(SectionEnum mainMenuSection, TrainingCategoryKey trainingCategoryKey, GameEntry.Flags flags, MainMenuNav.MMPage mainMenuPage)
				: base(mainMenuSection, trainingCategoryKey, flags)
			{
				this.productStatus = ProductStatus.Registered;
				this.mainMenuPage = mainMenuPage;
			}
			
			/// <summary>
			/// Takes one of two paths. A main-menu page opens that page. Otherwise, with a
			/// connected client and a full key, the stored properties are pushed and a game is
			/// opened. Returns false when neither path applies.
			/// </summary>
			protected override bool OnNavigate()
			{
				bool Retval = false;
				
				if (IsThisSet)
				{
					if (mainMenuPage != MainMenuNav.MMPage.Unknown)
					{
						Retval = true;
						ActiveUser.instance.SetDirectedFromMMenu(true);
						MainMenuNav.instance.Open(this.mainMenuPage);
					}
					else if ((SVClient.instance != null) && SVClient.instance.IsConnected() && this.trainingCategoryKey.IsFull)
					{
						Retval = true;

						if (this.gameProperties != null)
						{
							// Properties are applied in array order. A repeated name is therefore
							// overwritten by the later pair.
							for (int index = 0; index < this.gameProperties.Length; ++index)
							{
								SVClient.instance.SVSetDisplayProperty(this.trainingCategoryKey.TrainingCategoryItem.DisplayName, this.gameProperties[index].First, this.gameProperties[index].Second);
							}
						}

						// The DualDrive instance reads its item from SVClient. When that item
						// equals the key's item, the instance itself is opened. Otherwise the
						// key's item is opened as a plain training category item.
						var game = new DualDrive { TrainingCategoryManager = SVClient.instance };
						bool suboptimalTrainingCategory = game.TrainingCategoryItem != trainingCategoryKey.TrainingCategoryItem;
						if (suboptimalTrainingCategory)
						{
							game.AutoPilotEnabled = true;
						}
						if (game.TrainingCategoryItem == trainingCategoryKey.TrainingCategoryItem)
						{
							Game.Open(new Game.Parameters<DualDrive>()
							{
								Data = game,
								CalibrationAllowed = this.RequiresFeedbackCalibration,
								TwoPersonModeSupported = (flags | GameEntry.Flags.SupportsTwoPersonMode) == flags ,
								FeedbackChannelSet = this.FeedbackChannelSet,
								ExternalGame = true,
							});
						}
						else
						{
							Game.Open(new Game.Parameters<Game.TrainingCategoryItem>()
							{
								Data = (Game.TrainingCategoryItem)trainingCategoryKey.TrainingCategoryItem,
								CalibrationAllowed = this.RequiresFeedbackCalibration,
								TwoPersonModeSupported = (flags | GameEntry.Flags.SupportsTwoPersonMode) == flags ,
								FeedbackChannelSet = this.FeedbackChannelSet,
								ExternalGame = true,
							});
						}
					}
				}
				
				return Retval;
			}
		}

		/** Arcade match3 - bundled variant of ArcadeMatch3
		 */
		private sealed class ArcadeMatch3Basic : BundledGame
		{
			public ArcadeMatch3Basic(TrainingCategoryKey trainingCategoryKey, GameEntry.Flags flags)
				: base(MMPageMainMenu.SectionEnum.Games, trainingCategoryKey, flags)
			{
				// Clears the Registered status set by the BundledGame constructor, leaving this
				// entry's status unset.
				productStatus = null;
			}
		}

		/** Simple game entry for particle play. Keeps track of level appropriately */
		private class ParticlePlayEnvironment : GameEntry, Game.IRunnable
		{
			/// <summary>
			/// Scene name passed to LoadingScreen.LoadLevel. Null or empty makes the entry unset
			/// and unrunnable.
			/// </summary>
			private readonly string levelName;
			
			public ParticlePlayEnvironment(SectionEnum section, TrainingCategoryKey trainingCategoryKey, GameEntry.Flags flags)
				: base(section, trainingCategoryKey, flags)
			{
				// Without an explicit level name, a full key supplies the item's friendly name. A
				// category-only key yields null, so that entry can never run.
				this.levelName = trainingCategoryKey.IsFull ? trainingCategoryKey.TrainingCategoryItem.UserFriendlyName : null;
				productStatus = ProductStatus.Registered;
			}
	
			public ParticlePlayEnvironment(SectionEnum section, TrainingCategoryKey trainingCategoryKey)
				: base(section, trainingCategoryKey)
			{
				this.levelName = trainingCategoryKey.IsFull ? trainingCategoryKey.TrainingCategoryItem.UserFriendlyName : null;
				productStatus = ProductStatus.Registered;
			}
			
			public ParticlePlayEnvironment(SectionEnum section, TrainingCategoryKey trainingCategoryKey, GameEntry.Flags flags, string levelName)
				: base(section, trainingCategoryKey, flags)
			{
				this.levelName = levelName;
				productStatus = ProductStatus.Registered;
			}
	
			public ParticlePlayEnvironment(SectionEnum section, TrainingCategoryKey trainingCategoryKey, string levelName)
				: base(section, trainingCategoryKey)
			{
				this.levelName = levelName;
				productStatus = ProductStatus.Registered;
			}
			
			protected override bool IsThisSet
			{
				get
				{
					return base.IsThisSet && !string.IsNullOrEmpty(levelName);
				}
			}
	
			/// <summary>
			/// Fails fast when no level name exists. Otherwise the level load is deferred to Run
			/// through Game.Open.
			/// </summary>
			protected override bool OnNavigate()
			{
				if (!CanRun)
				{
					return false;
				}
				
				Game.Open(new Game.Parameters<Game.IRunnable>() {
					Data = this,
					CalibrationAllowed = this.RequiresFeedbackCalibration,
					TwoPersonModeSupported = (flags | GameEntry.Flags.SupportsTwoPersonMode) == flags,
					FeedbackChannelSet = this.FeedbackChannelSet,
				});
				
				return true;
			}
	
			public void Run()
			{
				// Sets some flags, then directly executes the LoadingScreen code.
				Feedback.perfectFeedbackWhenPaused = false;
				// These static Feedback settings persist after Run, so they also affect whatever
				// runs next until other code changes them.
				Feedback.allowTimescaleZero = true;
				Feedback.allowAudioZero = true;

				LoadingScreen.LoadLevel(this.levelName);
			}
	
			public bool CanRun
			{
				get
				{
					return !string.IsNullOrEmpty(levelName);
				}
			}
		}
		
		/** Dreamscapes requires special management
		 */
		private class Dreamscapes : StandaloneGame
		{
			public Dreamscapes(SectionEnum section, TrainingCategoryKey trainingCategoryKey, GameEntry.Flags flags)
				: base(section, trainingCategoryKey, "http://www.teldetix.example/Dreamscapes", "http://www.teldetix.example/trial.php?M=D&amp;P=Z", flags)
			{
			}
		}

		/** VR requires special management
		 */
		private class VR : StandaloneGame
		{
			public VR(SectionEnum section, TrainingCategoryKey trainingCategoryKey, GameEntry.Flags flags)
				: base(section, trainingCategoryKey, "http://www.teldetix.example/VR", "http://www.teldetix.example/trial.php?M=D&amp;P=D", flags)
			{
			}
		}

		/** Arcade requires special management
		 */
		private class Arcade : StandaloneGame
		{
			/// <summary>
			/// Lazily created cache of per-item entries keyed by item Name. It lets repeated status
			/// checks reuse the same StandaloneGame objects.
			/// </summary>
			private IDictionary<string, StandaloneGame> children;
			/// <summary>
			/// Set only as a side effect of reading ProductStatus on a category-only key.
			/// OnNavigate and TrainingCategoryFilter both depend on that read having happened
			/// first.
			/// </summary>
			private StandaloneGame fallbackGame;

			public Arcade(SectionEnum section, TrainingCategoryKey trainingCategoryKey, GameEntry.Flags flags)
				: base(section, trainingCategoryKey, "http://www.teldetix.example/Arcade", "http://www.teldetix.example/trial.php?M=D&amp;P=H", flags)
			{
			}
			
			/// <summary>
			/// Exposes the inherited flags for reading and replacing after construction.
			/// </summary>
			public GameEntry.Flags Flags
			{
				get { return flags; }
				set { flags = value; }
			}
			
			/// <summary>
			/// A full key behaves like the base. A category-only key reports the chosen fallback
			/// item's filter, or its own key while no fallback has been found.
			/// </summary>
			public override TrainingCategoryKey TrainingCategoryFilter
			{
				get
				{
					if (trainingCategoryKey.IsFull)
					{
						return base.TrainingCategoryFilter;
					}
					
					return (fallbackGame == null) ? trainingCategoryKey : fallbackGame.TrainingCategoryFilter;
				}
			}

			/// <summary>
			/// With a full key, user name and autopilot preferences are written and flushed before
			/// delegating to the base navigation. Otherwise the fallback item is opened through
			/// Game.Open with calibration always allowed. Returns false when neither applies.
			/// </summary>
			protected override bool OnNavigate()
			{
				if (trainingCategoryKey.IsFull)
				{
					if (ActiveUser.instance != null)
					{
						TeldeTix.Arcade.SharedPlayerPrefsByUser.Instance.UserName = ActiveUser.instance.Name;
					}

					// Set the AutopilotOption value based on training category
					TeldeTix.Arcade.SharedPlayerPrefsByUser.SetInt("AutopilotOption.value", trainingCategoryKey.TrainingCategoryItem.Name == "ArcadeAutopilot" ? 1 : 0);

					// Flush persists the user name and autopilot option together before the launch
					// path reads them.
					TeldeTix.Arcade.SharedPlayerPrefsByUser.Flush();

					return base.OnNavigate();
				}
				else if ((SVClient.instance != null) && SVClient.instance.IsConnected() && (fallbackGame != null))
				{
					Game.Open(new Game.Parameters<Game.TrainingCategoryItem>()
					{
						Data = (Game.TrainingCategoryItem)fallbackGame.TrainingCategoryFilter.TrainingCategoryItem,
						CalibrationAllowed = true,
						TwoPersonModeSupported = (flags | GameEntry.Flags.SupportsTwoPersonMode) == flags ,
						FeedbackChannelSet = this.FeedbackChannelSet,
						ExternalGame = true,
					});
					return true;
				}

				return false;
			}
			
			/// <summary>
			/// Walks the category's items, skipping the separator and any item whose DisplayName is
			/// not "Arcade", and keeps the item with the worst status. For example, the statuses
			/// Registered, Trial, NotRegistered select the first, then the second, then the third
			/// item. A Pending item clears the choice and freezes the result at null.
			/// </summary>
			private StandaloneGame FindFallbackGame()
			{
				StandaloneGame fallbackGame = null;
				ProductStatus worstProductStatus = ProductStatus.Registered;
				for (int index = 0; index < trainingCategoryKey.TrainingCategory.ItemCount; ++index)
				{
					ITrainingCategoryItem item = trainingCategoryKey.TrainingCategory.GetItemAt(index);
					if (item != trainingCategoryKey.TrainingCategory.SeparatorItem)
					{
						if (item.DisplayName == "Arcade")
						{
							if (children == null)
							{
								children = new Dictionary<string, StandaloneGame>();
							}

							StandaloneGame entry = null;
							// TryGetValue leaves entry null on a miss. A new entry is then built
							// with this entry's links and flags and cached under the item Name.
							children.TryGetValue(item.Name, out entry);
							if (entry == null)
							{
								entry = new StandaloneGame(mainMenuSection, new TrainingCategoryKey(item), purchaseURL, downloadURL, flags);
								children[item.Name] = entry;
							}
							
							ProductStatus productStatus = entry.ProductStatus;
							// Pending takes priority over every other status: the choice is
							// dropped, and the next check stops all further updates.
							if (productStatus == ProductStatus.Pending)
							{
								worstProductStatus = productStatus;
								fallbackGame = null;
							}
							
							// Once the worst status is NotRegistered or Pending, nothing replaces
							// it. Trial is replaced only by a non-Registered status, and
							// Registered is replaced by anything.
							if ((worstProductStatus != ProductStatus.NotRegistered) && (worstProductStatus != ProductStatus.Pending))
							{
								if (worstProductStatus == ProductStatus.Registered)
								{
									worstProductStatus = productStatus;
									fallbackGame = entry;
								}
								else if ((worstProductStatus == ProductStatus.Trial) && (productStatus != ProductStatus.Registered))
								{
									worstProductStatus = productStatus;
									fallbackGame = entry;
								}
							}
						}
					}
				}
				
				return fallbackGame;
			}
			
			/// <summary>
			/// Reading this on a category-only key recomputes fallbackGame on every call. The
			/// result is Pending when no fallback exists, for example when there are no matching
			/// items or one of them is Pending.
			/// </summary>
			public override ProductStatus ProductStatus
			{
				get
				{
					if (trainingCategoryKey.IsFull)
					{
						return base.ProductStatus;
					}
					else
					{
						fallbackGame = FindFallbackGame();
						return (fallbackGame == null) ? ProductStatus.Pending : fallbackGame.ProductStatus;
					}
				}
			}
		}

		/** Media player requires some feedback-related maintenance.
		 */
		private class MediaPlayer : StandaloneGame
		{
			public MediaPlayer(SectionEnum section, TrainingCategoryKey trainingCategoryKey)
				: base(section, trainingCategoryKey, "http://www.teldetix.example/AdvancedMediaPlayer", "http://www.teldetix.example/trial.php?M=D&amp;P=V", GameEntry.Flags.All)
			{
			}

			/// <summary>
			/// Falls back to the base answer while the status is still Pending or the product
			/// record is missing, logging an error in both cases.
			/// </summary>
			public override bool SupportsFeedback(string feedback)
			{
				if (this.ProductStatus == ProductStatus.Pending)
				{
					UnityEngine.Debug.LogError("Still waiting for the version number");
					return base.SupportsFeedback(feedback);
				}
				var product = SVClient.instance.GetProduct(this.trainingCategoryKey.TrainingCategoryItem.DisplayName);
				if (product == null)
				{
					UnityEngine.Debug.LogError("No product for " + this.trainingCategoryKey.TrainingCategoryItem.DisplayName);
					return base.SupportsFeedback(feedback);
				}

				// Advanced media player version 3 uses new filters that don't support EMGSum or EMGDiff
				UnityEngine.Debug.Log("ADVMP version: " + product.Version);
				// The Version(string) constructor needs at least major.minor. A value such as "3"
				// throws, is logged, and falls through to the base answer, while "3.1.2" compares
				// at or above 3.0.
				if (!String.IsNullOrEmpty(product.Version))
				{
					try
					{
						Version version = new Version(product.Version);
						if (version.CompareTo(new Version(3, 0)) >= 0)
						{
							// Version 3.0 and later reject exactly the feedback names "EMGDiff"
							// and "EMGSum" and accept everything else. Earlier versions use the
							// base answer.
							return (feedback != "EMGDiff") && (feedback != "EMGSum");
						}
					}
					catch (Exception e)
					{
						UnityEngine.Debug.LogException(e);
					}
				}
				
				// Just in case we failed to answer the question about what feedback the media player supports...
				return base.SupportsFeedback(feedback);
			}
		}

		/** Advanced browser requires special management for the Alive All Access pass
		 */
		private sealed class AdvancedBrowser : StandaloneGame
		{
			/// <summary>
			/// Static status shared with InnerTube4. Once either entry resolves it, new instances
			/// of both start from the cached value.
			/// </summary>
			public static ProductStatus? AliveAllAccessStatus;

			/// <summary>
			/// Fixed at construction by checking for the "CygnetCombiSensor" device. When true, the
			/// base status and rollover text apply instead of the shared product.
			/// </summary>
			private readonly bool cygnetVersion;

			public AdvancedBrowser(SectionEnum section, TrainingCategoryKey trainingCategoryKey)
				: base(section, trainingCategoryKey, "https://www.teldetix.example/AdvancedBrowser", "https://www.teldetix.example/trial.php?P=N&amp;M=D", GameEntry.Flags.All)
			{
				this.cygnetVersion = SVClient.instance.DeviceExists("CygnetCombiSensor");
				if (!this.cygnetVersion)
				{
					this.productStatus = AliveAllAccessStatus;
					this.rolloverTextForWhenDisabled = "requires\nAlive All Access Pass";
				}
				else
				{
					this.rolloverTextForWhenDisabled = "requires\nAdvanced Browser for Cygnet";
				}
			}
			
			/// <summary>
			/// Resolution order: the instance value, then the static cache. When both are empty,
			/// product information is requested, then the product status is read. A null or Pending
			/// result is re-read from SVClient on every access and written back to both the
			/// instance and the static cache.
			/// </summary>
			public override ProductStatus ProductStatus
			{
				get
				{
					if (this.cygnetVersion)
					{
						return base.ProductStatus;
					}
					if (productStatus == null)
					{
						productStatus = AliveAllAccessStatus;
						if (productStatus == null)
						{
							SVClient.instance.RequestProductInformation("AliveAllAccess");
						}
					}

					if ((productStatus == null) || (productStatus == ProductStatus.Pending))
					{
						IProduct product = SVClient.instance.GetProduct("AliveAllAccess");

						productStatus = product.Status;
						AliveAllAccessStatus = product.Status;
					}

					return productStatus.Value;
				}
			}

			/// <summary>
			/// Only the device variant maps NotRegistered to Disabled here. The other variant
			/// leaves styling to the base.
			/// </summary>
			public override ItemStyle Style
			{
				get
				{
					if (this.cygnetVersion)
					{
						if (ProductStatus == ProductStatus.NotRegistered)
						{
							return ItemStyle.Disabled;
						}
					}
					return base.Style;
				}
			}
		}

		/** Lyra shooter requires special management when on the Cygnet
		 */
		private sealed class LyraShooter : StandaloneGame
		{
			/// <summary>
			/// Decided once at construction from the "CygnetCombiSensor" device check. It selects
			/// the rollover text and the disabled styling.
			/// </summary>
			private readonly bool cygnetVersion;

			public LyraShooter(SectionEnum section, TrainingCategoryKey trainingCategoryKey)
				: base(section, trainingCategoryKey, "https://www.teldetix.example/Lyra", "https://www.teldetix.example/trial.php?M=D&amp;P=Y", GameEntry.Flags.All)
			{
				this.cygnetVersion = SVClient.instance.DeviceExists("CygnetCombiSensor");
				if (this.cygnetVersion)
				{
					this.rolloverTextForWhenDisabled = "requires\nLyra Arena for Cygnet";
				}
			}

			/// <summary>
			/// Disables the entry only for the device variant when its status is NotRegistered.
			/// Otherwise the base style is used.
			/// </summary>
			public override ItemStyle Style
			{
				get
				{
					if (this.cygnetVersion)
					{
						if (ProductStatus == ProductStatus.NotRegistered)
						{
							return ItemStyle.Disabled;
						}
					}
					return base.Style;
				}
			}
		}

		/** Inner Tube 4 requires special management
		 */
		private sealed class InnerTube4 : StandaloneGame
		{
			private readonly bool cygnetVersion;

			public InnerTube4(SectionEnum section, TrainingCategoryKey trainingCategoryKey)
				: base(section, trainingCategoryKey, "", "", GameEntry.Flags.All)
			{
				// Without the device, this entry is gated by the shared
				// AdvancedBrowser.AliveAllAccessStatus cache rather than by its own product.
				this.cygnetVersion = SVClient.instance.DeviceExists("CygnetCombiSensor");
				if (!this.cygnetVersion)
				{
					this.productStatus = MMPageMainMenu.GameEntries.AdvancedBrowser.AliveAllAccessStatus;
					this.rolloverTextForWhenDisabled = "requires\nAlive All Access Pass";
				}
				else
				{
					this.rolloverTextForWhenDisabled = "requires\nNeuro Tunnels for Cygnet";
				}
			}
			
			/// <summary>
			/// Same resolution as AdvancedBrowser.ProductStatus and the same static cache, so a
			/// status read here also updates the browser entry's cache.
			/// </summary>
			public override ProductStatus ProductStatus
			{
				get
				{
					if (this.cygnetVersion)
					{
						return base.ProductStatus;
					}
					if (productStatus == null)
					{
						productStatus = MMPageMainMenu.GameEntries.AdvancedBrowser.AliveAllAccessStatus;
						if (productStatus == null)
						{
							SVClient.instance.RequestProductInformation("AliveAllAccess");
						}
					}

					if ((productStatus == null) || (productStatus == ProductStatus.Pending))
					{
						IProduct product = SVClient.instance.GetProduct("AliveAllAccess");

						productStatus = product.Status;
						MMPageMainMenu.GameEntries.AdvancedBrowser.AliveAllAccessStatus = product.Status;
					}

					return productStatus.Value;
				}
			}

			/// <summary>
			/// Unlike AdvancedBrowser, this disables the entry on NotRegistered for both device
			/// variants.
			/// </summary>
			public override ItemStyle Style
			{
				get
				{
					if (ProductStatus == ProductStatus.NotRegistered)
					{
						return ItemStyle.Disabled;
					}
					return base.Style;
				}
			}
		}

		/** MiriZa (bundled) requires the product group title to be overridden to "MiriZa" when using a unique miriza game.
		 */
		private sealed class MiriZaGame : StandaloneGame
		{
			public MiriZaGame(SectionEnum section, TrainingCategoryKey trainingCategoryKey)
				: base(section, trainingCategoryKey, "", "", GameEntry.Flags.All)
			{
			}

			public override string GroupTitle
			{
				get
				{
					// Every item except "PersonalizedMeditation" is grouped under "MiriZa";
					// that item and category-only keys use no group override.
					if (this.trainingCategoryKey.IsFull && this.trainingCategoryKey.TrainingCategoryItem.Name != "PersonalizedMeditation")
					{
						return "MiriZa";
					}
					return null;
				}
			}
		}

		/** Dual Drive II entry.
		 */
		private class DualDriveII : StandaloneGame
		{
			public DualDriveII(SectionEnum section, TrainingCategoryKey trainingCategoryKey, GameEntry.Flags flags)
				: base(section, trainingCategoryKey, "http://www.teldetix.example/DualDriveII", "http://www.teldetix.example/trial.php?M=D&amp;P=F", flags)
			{
			}
		}
		
		/// <summary>
		/// Workshop entry that may be gated by a named product feature. With no feature name it is
		/// always Registered.
		/// </summary>
		public sealed class CustomWorkshop : GameEntry, Game.IRunnable
		{
			private readonly string userFriendlyName;
			private readonly string requiredProductFeature;
			/// <summary>
			/// Static cache of feature statuses by feature name, shared by all workshop entries. It
			/// is filled by ProductStatus and read by the constructor.
			/// </summary>
			public static readonly IDictionary<string, TeldeTix.Activation.ProductStatus> ProductFeatureStatuses = new Dictionary<string, TeldeTix.Activation.ProductStatus>();

			public CustomWorkshop(SectionEnum section, CategoryKey trainingCategoryKey, string requiredProductFeature, GameEntry.Flags flags)
				: base(section, trainingCategoryKey, flags)
			{
				this.requiredProductFeature = requiredProductFeature;
				// With a feature name, the starting status comes from the cache, or stays null so
				// it is resolved on first read.
				if (!String.IsNullOrEmpty(requiredProductFeature))
				{
					TeldeTix.Activation.ProductStatus status;
					if (CustomWorkshop.ProductFeatureStatuses.TryGetValue(requiredProductFeature, out status))
					{
						this.productStatus = status;
					}
					else
					{
						this.productStatus = null;
					}

					if (requiredProductFeature == "AlivePioneerPlus")
					{
						this.rolloverTextForWhenDisabled = "requires\nAlive All Access Pass or\nPioneer Plus Upgrade";
					}
				}
				else
				{
					productStatus = ProductStatus.Registered;
				}
				// Uses the item's name for a full key, otherwise the category's name. The result
				// is direction-fixed once and cached, so later changes to the key's names are not
				// reflected.
				string DisplayName = ((trainingCategoryKey.IsFull) ? trainingCategoryKey.TrainingCategoryItem.UserFriendlyName : trainingCategoryKey.TrainingCategory.UserFriendlyName);
				// Reading languages, flip names to RTL where appropriate.
				userFriendlyName = RTLSupport.FixTextDirection(DisplayName);
			}
		
			/// <summary>
			/// A category-only key makes the entry unset, because CanRun requires a full key.
			/// </summary>
			protected override bool IsThisSet
			{
				get
				{
					return base.IsThisSet && this.CanRun;
				}
			}

			protected override bool OnNavigate()
			{
				if (!CanRun)
				{
					return false;
				}

				// This exact item Name first sets the secondary graphing screen to the
				// absolute-values monitoring page, before the workshop is opened.
				if (trainingCategoryKey.TrainingCategoryItem.Name == "Precise Meditation Bell")
				{
					Singleton<SecondaryGraphingScreen>.Instance.SetProperty("GraphingScreen", GraphTrainingLayout.PageEnum.PageFullMonitoringAbsoluteValues.ToString());
				}

				Game.Open(new Game.Parameters<Game.IRunnable>() {
					Data = this,
					CalibrationAllowed = this.RequiresFeedbackCalibration,
					TwoPersonModeSupported = (flags | GameEntry.Flags.SupportsTwoPersonMode) == flags,
					FeedbackChannelSet = this.FeedbackChannelSet,
					MicrophoneAudioPromptDisabled = true,

				});
				return true;
			}

			public bool CanRun
			{
				get
				{
					return trainingCategoryKey.IsFull;
				}
			}
			
			/// <summary>
			/// Invoked as the IRunnable passed to Game.Open. It opens the workshop for this entry's
			/// key.
			/// </summary>
			public void Run()
			{
				Singleton<CustomWorkshops>.Instance.OpenWorkshop(trainingCategoryKey);
			}

			public override string UserFriendlyName
			{
				get { return userFriendlyName; }
			}
			
			/// <summary>
			/// When neither the instance nor the cache has a status, information is requested
			/// before the product is read. Any null or Pending result is re-read on each access and
			/// written back to the cache.
			/// </summary>
			public override ProductStatus ProductStatus
			{
				get
				{
					// If we don't require a product feature, return status as registered.
					if (String.IsNullOrEmpty(requiredProductFeature))
					{
						return base.ProductStatus;
					}
					
					// If we have no product status, check the cache. If that fails, request it.
					if (productStatus == null)
					{
						TeldeTix.Activation.ProductStatus status;
						if (CustomWorkshop.ProductFeatureStatuses.TryGetValue(requiredProductFeature, out status))
						{
							this.productStatus = status;
						}
						else
						{
							this.productStatus = null;
						}
						if (productStatus == null)
						{
							SVClient.instance.RequestProductInformation(requiredProductFeature);
						}
					}

					// Fetch the latest actual product details, and save them for the next time we need them.
					if ((productStatus == null) || (productStatus == ProductStatus.Pending))
					{
						IProduct product = SVClient.instance.GetProduct(requiredProductFeature);
						
						productStatus = product.Status;
						CustomWorkshop.ProductFeatureStatuses[requiredProductFeature] = product.Status;
						
						// Rollover text is filled from the product description only when none was
						// set earlier. For example, a description of "X" gives "requires\nX".
						if (String.IsNullOrEmpty(rolloverTextForWhenDisabled) && !String.IsNullOrEmpty(product.Description))
						{
							rolloverTextForWhenDisabled = "requires\n" + product.Description;
						}
					}
					
					// return cached/actual product status
					return productStatus.Value;
				}
			}
			
			/// <summary>
			/// Only feature-gated workshops can be disabled, and only when the resolved status is
			/// NotRegistered.
			/// </summary>
			public override ItemStyle Style
			{
				get
				{
					if (!String.IsNullOrEmpty(requiredProductFeature))
					{
						if (ProductStatus == ProductStatus.NotRegistered)
						{
							return ItemStyle.Disabled;
						}
					}
					return base.Style;
				}
			}
		}
	}
}
