/*
 * Defines the kinds of main-menu game entry and how each one starts when chosen. Every kind
 * derives from GameEntry and overrides OnNavigate, which returns true only when it started
 * something. It can open a main-menu page, open a Nav section, or call Game.Open. Game.Open
 * receives either the connected client's training-category item, which needs a live SVClient
 * connection and a full filter, or the entry itself as a Game.IRunnable whose Run does the work.
 * Static tables map category names to generator methods and fix the display order. Arcade works
 * out its status from its child items, and reading ProductStatus caches the fallback that
 * navigation later uses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TeldeTix;
using static Util;
using activation = TeldeTix.Activation;

public partial class MMPageMainMenuSoldeTo : MMPageBase
{
    public static partial class GameEntries
    {
        private static IGameEntry[] entries = null;
        /// <summary>
        /// A single default-constructed entry held for the lifetime of the class; being readonly,
        /// the reference can never be replaced.
        /// </summary>
        private static readonly GameEntry invalidGameEntry = new GameEntry();
        /// <summary>
        /// Entries grouped by main-menu section, one list per SectionEnum key; it starts null.
        /// </summary>
        private static Dictionary<SectionEnum, List<IGameEntry>> sectionGameEntries = null;
        private static activation.IProduct jetSkiProduct = null;
        private static Arcade arcade = null;
        private static Dictionary<string, PageNav.Page> categoryItemNameToCoachPageMap = null;

        /// <summary>
        /// Maps a training-category name to the method that handles it; each method receives the
        /// category and the list of entries being built. A name missing here has no generator in
        /// this map, and adding a key twice in this initializer throws when the class is first
        /// used.
        /// </summary>
        private static readonly Dictionary<string, System.Action<ITrainingCategory, List<IGameEntry>>> entriesGenerator = new Dictionary<string, System.Action<ITrainingCategory, List<IGameEntry>>>()
            {
                {
                    "GraphTraining", CreateGraphTraining
                },
                {
                    "CustomWorkshops", CreateCustomWorkshops
                },
                {
                    "Workshops", CreateWorkshops
                },
                {
                    "PioneerEnvironments", CreatePioneerEnviroments
                },
                {
                    "ParticleEditor", CreateParticleEditor
                },
                {
                    "Dreamscapes", CreateDreamscapes
                },
                {
                    "VR", CreateVR
                },
                {
                    "DualDriveII", CreateDualDriveII
                },
                {
                    "Games", CreateGames
                },
                {
                    "MiniGames", CreateMiniGames
                },
                {
                    "SpoonBending", CreateSpoonBending
                },
                {
                    "InnerTube", CreateInnerTube
                },
                {
                    "JetSki", CreateJetSki
                },
                {
                    "MediaPlayer", CreateMediaPlayer
                },
                {
                    "Environments", CreateEnvironments
                },
                {
                    "Arcade", CreateArcade
                }
            };

        /// <summary>
        /// Order in which category names are listed. It has names that the generator map does not,
        /// such as ParticlePlay and StroopTest, so the two tables are kept separately and need not
        /// match.
        /// </summary>
        private static readonly string[] categoriesOrder = new string[]
            {
                "GraphTraining",
                "CustomWorkshops",
                "Workshops",
                "PioneerEnvironments",
                "Environments",
                "ParticleEditor",
                "ParticlePlay",
                "Dreamscapes",
                "Arcade",
                "VR",
                "DualDriveII",
                "Games",
                "MiniGames",
                "SpoonBending",
                "StroopTest",
                "InnerTube",
                "JetSki",
                "MediaPlayer",
            };

        /// <summary>
        /// Entry for a game that either opens a main-menu page or is run through the connected
        /// client by its training-category item; subclasses supply fixed purchase and download
        /// addresses.
        /// </summary>
        private class StandaloneGame : GameEntry
        {
            /// <summary>
            /// Left at the enum default by the constructors that do not take it, which makes
            /// OnNavigate skip the page path.
            /// </summary>
            private MainMenuNav.MMPage mainMenuPage;

            public StandaloneGame(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, string purchaseURL, string downloadURL, Flags flags, MainMenuNav.MMPage mainMenuPage)
                : base(section, trainingCategoryKey, purchaseURL, downloadURL, flags)
            {
                this.mainMenuPage = mainMenuPage;
            }

            public StandaloneGame(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, string purchaseURL, string downloadURL, MainMenuNav.MMPage mainMenuPage)
                : base(section, trainingCategoryKey, purchaseURL, downloadURL)
            {
                this.mainMenuPage = mainMenuPage;
            }

            public StandaloneGame(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, string purchaseURL, string downloadURL, Flags flags)
                : base(section, trainingCategoryKey, purchaseURL, downloadURL, flags)
            {
            }

            public StandaloneGame(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, string purchaseURL, string downloadURL)
                : base(section, trainingCategoryKey, purchaseURL, downloadURL)
            {
            }


            /// <summary>
            /// Tries a main-menu page first; otherwise, if the client is connected and the filter
            /// names a full item, opens that item as an external game. Returns false when neither
            /// applies, so nothing opens.
            /// </summary>
            protected override bool OnNavigate()
            {
                bool rtn = false;
                if (this.mainMenuPage != default(MainMenuNav.MMPage))
                {
                    rtn = true;
                    ActiveUser.instance.SetDirectedFromMMenu(true);
        
                    MainMenuNav.instance.Open(this.mainMenuPage);
                }
                else if (SVClient.instance != null && SVClient.instance.IsConnected())
                {
                    // Reads the virtual TrainingCategoryFilter property rather than the field, so
                    // a subclass override decides which item is launched.
                    if (TrainingCategoryFilter.IsFull)
                    {
                        rtn = true;
                        // The two-person test ORs the flag into flags and compares: with flags =
                        // SupportsTwoPersonMode | X the OR changes nothing, giving true; without
                        // the bit the OR adds it, giving false.
                        Game.Open((Game.Parameters<Game.IRunnable>)new Game.Parameters<Game.TrainingCategoryItem>
                                  {
                                      Data                 = (Game.TrainingCategoryItem)TrainingCategoryFilter.TrainingCategoryItem,
                                      CalibrationAllowed   = RequiresFeedbackCalibration,
                                      TwoPersonModeSupported = (flags | Flags.SupportsTwoPersonMode) == flags,
                                      FeedbackChannelSet   = FeedbackChannelSet,
                                      ExternalGame = true
                                  });
                    }
                }

                return rtn;
            }
        }

        /// <summary>
        /// Jet-ski entry whose optional autopilot choice is sent to the client as a display
        /// property before the game opens.
        /// </summary>
        private class JetSkiGame : StandaloneGame
        {
            /// <summary>
            /// Three states: null leaves the AutoPilot property untouched and adds no name suffix,
            /// true sends "1", false sends "0".
            /// </summary>
            private bool? autopilot;

            public JetSkiGame(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, Flags flags, bool? autopilot)
                : base(section, trainingCategoryKey, "http://www.product-vendor.example/TropicalHeatAlive", "http://www.product-vendor.example/trial.php?M=D&amp;P=T", flags)
            {
                this.autopilot = autopilot;
            }

            /// <summary>
            /// Unlike the base, never checks a main-menu page; it needs a connected client and a
            /// full filter, otherwise returns false.
            /// </summary>
            override protected bool OnNavigate()
            {
                bool rtn = false;
                if (SVClient.instance != null && SVClient.instance.IsConnected() && trainingCategoryKey.IsFull)
                {
                    rtn = true;

                    if (autopilot.HasValue)
                    {
                        // Written before Game.Open so the property is already on the client when
                        // the game starts.
                        SVClient.instance.SVSetDisplayProperty(trainingCategoryKey.TrainingCategoryItem.DisplayName, "AutoPilot", autopilot.Value ? "1" : "0");
                    }

                    Game.Open((Game.Parameters<Game.IRunnable>)new Game.Parameters<Game.TrainingCategoryItem>
                              {
                                  Data                 = (Game.TrainingCategoryItem)trainingCategoryKey.TrainingCategoryItem,
                                  CalibrationAllowed   = RequiresFeedbackCalibration,
                                  TwoPersonModeSupported = (flags | Flags.SupportsTwoPersonMode) == flags,
                                  FeedbackChannelSet   = FeedbackChannelSet,
                                  ExternalGame = true
                              });
                }//if ((SVClient.instance != null) ...

                return rtn;
            }

            public override string UserFriendlyName
            {
                get
                {
                    // Uses the item name when the filter is full, else the category name. For
                    // example, an item named "Jet Ski" with autopilot true yields "Jet Ski
                    // Autopilot" followed by UserFriendlyNameSuffix.
                    string s = trainingCategoryKey.IsFull ? trainingCategoryKey.TrainingCategoryItem.UserFriendlyName : trainingCategoryKey.TrainingCategory.UserFriendlyName;
                    if (autopilot.HasValue)
                    {
                        s += autopilot.Value ? " Autopilot" : " Manual";
                    }
                    return s + UserFriendlyNameSuffix;
                }//get
            }
        }

        /// <summary>
        /// Entry that opens the Coach section at a given coach page; it is passed to Game.Open as
        /// its own runnable.
        /// </summary>
        private class CoachGame : GameEntry, Game.IRunnable
        {
            private PageNav.Page coachPage;
            /// <summary>
            /// Copied into ActiveUser on every Run; stays false for the constructors that do not
            /// take it.
            /// </summary>
            private bool useAlternativeCoachSceneOnce;
            public CoachGame(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, Flags flags, PageNav.Page coachPage)
                : base(section, trainingCategoryKey, flags)
            {
                this.coachPage = coachPage;

                // Coach entries are marked Registered at construction rather than asking the
                // product for a status.
                this.productStatus = activation.ProductStatus.Registered;
            }

            public CoachGame(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, Flags flags, PageNav.Page coachPage, bool useAlternativeCoachScene)
                : base(section, trainingCategoryKey, flags)
            {
                this.coachPage = coachPage;

                this.productStatus = activation.ProductStatus.Registered;
                this.useAlternativeCoachSceneOnce = useAlternativeCoachScene;
            }

            public CoachGame(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, PageNav.Page coachPage)
                : base(section, trainingCategoryKey)
            {
                this.coachPage = coachPage;

                this.productStatus = activation.ProductStatus.Registered;
            }

            protected override bool IsThisSet
            {
                get
                {
                    // The enum default and the Count value both mean no coach page, so either
                    // makes the entry unset.
                    return (base.IsThisSet && coachPage != default(PageNav.Page) && coachPage != PageNav.Page.Count);
                }
            }

            protected override bool OnNavigate()
            {
                if (!this.CanRun)
                {
                    return false;
                }
                // Passes this entry as the runnable data, with the microphone audio prompt
                // disabled.
                Game.Open(new Game.Parameters<Game.IRunnable>
                {
                    Data = this,
                    CalibrationAllowed = RequiresFeedbackCalibration,
                    TwoPersonModeSupported = (flags | Flags.SupportsTwoPersonMode) == flags,
                    FeedbackChannelSet = FeedbackChannelSet,
                    MicrophoneAudioPromptDisabled = true
                });
                return true;
            }

            public void Run()
            {
                // The page, the menu-origin flag and the alternative-scene choice are stored on
                // ActiveUser first, so they are in place when the Coach section opens.
                ActiveUser.instance.SetCoachPage((int)coachPage);
                ActiveUser.instance.SetDirectedFromMMenu(true);
                ActiveUser.instance.UseAlternativeCoachSceneOnce = this.useAlternativeCoachSceneOnce;

                Nav.instance.OpenSection(Nav.Section.Coach);
            }

            public bool CanRun
            {
                get
                {
                    // Same page test as IsThisSet, without the base conditions.
                    return (coachPage != default(PageNav.Page) && coachPage != PageNav.Page.Count);
                }
            }
        }

        /// <summary>
        /// Entry that opens a Nav section directly; the main-menu section it belongs to goes to the
        /// base as mainMenuSection.
        /// </summary>
        private class Section : GameEntry
        {
            private Nav.Section   section;

            public Section(SectionEnum mainMenuSection, TrainingCategoryFilter trainingCategoryKey, Flags flags, Nav.Section section)
                : base(mainMenuSection, trainingCategoryKey, flags)
            {
                this.section          = section;

                this.productStatus = activation.ProductStatus.Registered;
            }

            public Section(SectionEnum mainMenuSection, TrainingCategoryFilter trainingCategoryKey, Nav.Section section)
                : base(mainMenuSection, trainingCategoryKey)
            {
                this.section          = section;

                this.productStatus = activation.ProductStatus.Registered;
            }

            protected override bool IsThisSet
            {
                get
                {
                    // Like the coach page test: the default value and Count both count as no
                    // section.
                    return (base.IsThisSet && section != default(Nav.Section) && section != Nav.Section.Count);
                }
            }

            protected override bool OnNavigate()
            {
                bool rtn = false;
                if (this.IsThisSet)
                {
                    rtn = true;
                    ActiveUser.instance.SetDirectedFromMMenu(true);

                    Nav.instance.OpenSection(section);
                }
                return rtn;
            }
        }

        /// <summary>
        /// Entry for a game shipped with the product: it opens a main-menu page when one is given,
        /// or else runs its item through the connected client after sending optional display
        /// properties.
        /// </summary>
        private class BundledGame : GameEntry
        {
            private MainMenuNav.MMPage mainMenuPage;
            /// <summary>
            /// Name/value pairs written as display properties for the item before launch; null when
            /// no constructor argument supplies them.
            /// </summary>
            private Pair<string, string>[] gameProperties;

            public BundledGame(
                MMPageMainMenuSoldeTo.SectionEnum mainMenuSection,
                TeldeTix.TrainingCategoryFilter trainingCategoryKey,
                GameEntry.Flags flags,
                Pair<string, string>[] properties)
                : base(mainMenuSection, trainingCategoryKey, flags)
            {
                this.productStatus = activation.ProductStatus.Registered;

                this.gameProperties = properties;
            }

            public BundledGame(
                MMPageMainMenuSoldeTo.SectionEnum mainMenuSection,
                TeldeTix.TrainingCategoryFilter trainingCategoryKey,
                GameEntry.Flags flags)
                : base(mainMenuSection, trainingCategoryKey, flags)
            {
                this.productStatus = activation.ProductStatus.Registered;
            }

            public BundledGame(
                MMPageMainMenuSoldeTo.SectionEnum mainMenuSection,
                TeldeTix.TrainingCategoryFilter trainingCategoryKey,
                Pair<string, string>[] properties)
                : base(mainMenuSection, trainingCategoryKey)
            {
                this.productStatus = activation.ProductStatus.Registered;

                this.gameProperties = properties;
            }

            public BundledGame(
                MMPageMainMenuSoldeTo.SectionEnum mainMenuSection,
                TeldeTix.TrainingCategoryFilter trainingCategoryKey)
                : base(mainMenuSection, trainingCategoryKey)
            {
                this.productStatus = activation.ProductStatus.Registered;
            }

            public BundledGame(
                MMPageMainMenuSoldeTo.SectionEnum mainMenuSection,
                TeldeTix.TrainingCategoryFilter trainingCategoryKey,
                MainMenuNav.MMPage mainMenuPage)
                : base(mainMenuSection, trainingCategoryKey)
            {
                this.productStatus = activation.ProductStatus.Registered;
                this.mainMenuPage = mainMenuPage;
            }

            public BundledGame(
                MMPageMainMenuSoldeTo.SectionEnum mainMenuSection,
                TeldeTix.TrainingCategoryFilter trainingCategoryKey,
                GameEntry.Flags flags,
                MainMenuNav.MMPage mainMenuPage)
                : base(mainMenuSection, trainingCategoryKey, flags)
            {
                this.productStatus = activation.ProductStatus.Registered;
                this.mainMenuPage = mainMenuPage;
            }

            protected override bool OnNavigate()
            {
                bool rtn = false;
                // Nothing opens and false is returned unless the base and subclass conditions in
                // IsThisSet hold.
                if (this.IsThisSet)
                {
                    if (mainMenuPage != default(MainMenuNav.MMPage))
                    {
                        rtn = true;
                        ActiveUser.instance.SetDirectedFromMMenu(true);

                        MainMenuNav.instance.Open(mainMenuPage);
                    }
                    else if (SVClient.instance != null && SVClient.instance.IsConnected() && trainingCategoryKey.IsFull)
                    {
                        rtn = true;

                        if (gameProperties != null)
                        {
                            // Each pair is sent in array order under the item's display name,
                            // before the game opens.
                            for (int i = 0; i < gameProperties.Length; ++i)
                            {
                                SVClient.instance.SVSetDisplayProperty(
                                    trainingCategoryKey.TrainingCategoryItem.DisplayName,
                                    gameProperties[i].First,
                                    gameProperties[i].Second);
                            }
                        }

                        // A DualDrive object is created on each launch and bound to the client so
                        // its item can be compared with this entry's item.
                        TeldeTix.Games.DualDrive dd1 = new TeldeTix.Games.DualDrive();
                        dd1.TrainingCategoryManager = SVClient.instance;
                        if (dd1.TrainingCategoryItem != this.trainingCategoryKey.TrainingCategoryItem)
                        {
                            dd1.AutoPilotEnabled = true;
                        }

                        // When this entry's item is the one DualDrive reports, the DualDrive
                        // object itself is the game data; any other item is opened as a plain
                        // training-category item.
                        if (dd1.TrainingCategoryItem == this.trainingCategoryKey.TrainingCategoryItem)
                        {
                            Game.Open((Game.Parameters<Game.IRunnable>)new Game.Parameters<TeldeTix.Games.DualDrive>
                                      {
                                          Data                 = dd1,
                                          CalibrationAllowed   = RequiresFeedbackCalibration,
                                          TwoPersonModeSupported = (flags | GameEntry.Flags.SupportsTwoPersonMode) == flags,
                                          FeedbackChannelSet   = FeedbackChannelSet,
                                          ExternalGame = true
                                      });
                        }
                        else
                        {
                            Game.Open((Game.Parameters<Game.IRunnable>)new Game.Parameters<Game.TrainingCategoryItem>
                                      {
                                          Data                 = (Game.TrainingCategoryItem)this.trainingCategoryKey.TrainingCategoryItem,
                                          CalibrationAllowed   = RequiresFeedbackCalibration,
                                          TwoPersonModeSupported = (flags | GameEntry.Flags.SupportsTwoPersonMode) == flags,
                                          FeedbackChannelSet   = FeedbackChannelSet,
                                          ExternalGame = true
                                      });
                        }
                    }//if ((SVClient.instance != null) ...
                }//if (this.IsThisSet)
                return rtn;
            }
        }//class BundledGame

        /// <summary>
        /// Bundled game fixed to the TrainingGames section and marked Registered.
        /// </summary>
        private sealed class ArcadeMatch3Basic : BundledGame
        {
            public ArcadeMatch3Basic(TrainingCategoryFilter trainingCategoryKey, Flags flags)
                : base(SectionEnum.TrainingGames, trainingCategoryKey, flags)
            {
                productStatus = activation.ProductStatus.Registered;
            }
        }

        /// <summary>
        /// Bundled game fixed to the TrainingGames section and marked Registered.
        /// </summary>
        private sealed class XRacer : BundledGame
        {
            public XRacer(TrainingCategoryFilter trainingCategoryKey, Flags flags)
                : base(SectionEnum.TrainingGames, trainingCategoryKey, flags)
            {
                productStatus = activation.ProductStatus.Registered;
            }
        }

        /// <summary>
        /// Entry that loads a Unity level by name when run; the name comes from the item's friendly
        /// name or is given directly.
        /// </summary>
        private class ParticlePlayEnvironment : GameEntry, Game.IRunnable
        {
            private readonly string levelName;

            public ParticlePlayEnvironment(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, Flags flags)
                : base(section, trainingCategoryKey, flags)
            {
                // Null when the filter is not full, which leaves the entry unset and unable to
                // run.
                levelName = trainingCategoryKey.IsFull ? trainingCategoryKey.TrainingCategoryItem.UserFriendlyName : null;
                productStatus = activation.ProductStatus.Registered;
            }

            public ParticlePlayEnvironment(SectionEnum section, TrainingCategoryFilter trainingCategoryKey)
                : base(section, trainingCategoryKey)
            {
                levelName = trainingCategoryKey.IsFull ? trainingCategoryKey.TrainingCategoryItem.UserFriendlyName : null;
                productStatus = activation.ProductStatus.Registered;
            }

            public ParticlePlayEnvironment(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, Flags flags, string levelName)
                : base(section, trainingCategoryKey, flags)
            {
                this.levelName = levelName;
                productStatus = activation.ProductStatus.Registered;
            }

            public ParticlePlayEnvironment(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, string levelName)
                : base(section, trainingCategoryKey)
            {
                this.levelName = levelName;
                productStatus = activation.ProductStatus.Registered;
            }

            protected override bool IsThisSet
            {
                get
                {
                    // An empty or null level name makes the entry unset, in addition to the base
                    // conditions.
                    return base.IsThisSet && !string.IsNullOrEmpty(levelName);
                }
            }

            protected override bool OnNavigate()
            {
                if (!CanRun)
                {
                    return false;
                }
                Game.Open(new Game.Parameters<Game.IRunnable>
                          {
                              Data                 = this,
                              CalibrationAllowed   = RequiresFeedbackCalibration,
                              TwoPersonModeSupported = (flags | Flags.SupportsTwoPersonMode) == flags,
                              FeedbackChannelSet   = FeedbackChannelSet
                          });
                return true;
            }

            public void Run()
            {
                // These Feedback settings are static, so they apply globally from here on, not
                // only to this level.
                Feedback.perfectFeedbackWhenPaused = false;
                Feedback.allowTimescaleZero        = true;
                Feedback.allowAudioZero            = true;

                LoadingScreen.LoadLevel(levelName);
            }

            public bool CanRun
            {
                get
                {
                    return !string.IsNullOrEmpty(levelName);
                }
            }
        }

        /// <summary>
        /// Standalone game with fixed purchase and download addresses and no extra behaviour.
        /// </summary>
        private class Dreamscapes : StandaloneGame
        {
            public Dreamscapes(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, Flags flags)
                : base(section, trainingCategoryKey, "http://www.product-vendor.example/Dreamscapes", "http://www.product-vendor.example/trial.php?M=D&amp;P=Z", flags)
            {
            }
        }

        /// <summary>
        /// Standalone game with fixed purchase and download addresses and no extra behaviour.
        /// </summary>
        private class VR : StandaloneGame
        {
            public VR(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, Flags flags)
                : base(section, trainingCategoryKey, "http://www.product-vendor.example/VR", "http://www.product-vendor.example/trial.php?M=D&amp;P=D", flags)
            {
            }
        }

        /// <summary>
        /// Arcade entry: with a full filter it launches its own item after writing shared
        /// preferences; with only a category it stands in for one of the category's Arcade items,
        /// chosen by product status.
        /// </summary>
        private class Arcade : StandaloneGame
        {
            /// <summary>
            /// Child entries keyed by item Name, created lazily and reused, so each item gets one
            /// StandaloneGame across repeated status reads.
            /// </summary>
            private IDictionary<string, StandaloneGame> children;
            /// <summary>
            /// Set only as a side effect of reading ProductStatus when the filter is not full, so
            /// TrainingCategoryFilter and OnNavigate see whatever the last read chose, or null if
            /// it was never read.
            /// </summary>
            private StandaloneGame fallbackGame;

            public Arcade(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, Flags flags)
                : base(section, trainingCategoryKey, "http://www.product-vendor.example/Arcade", "http://www.product-vendor.example/trial.php?M=D&amp;P=H", flags)
            {
            }

            /// <summary>
            /// Public access to the protected flags, so they can be changed after construction.
            /// </summary>
            public Flags Flags
            {
                get
                {
                    return flags;
                }
                set
                {
                    flags = value;
                }
            }

            public override TrainingCategoryFilter TrainingCategoryFilter
            {
                get
                {
                    // Full filter: the base filter. Otherwise the fallback child's filter when one
                    // has been chosen, else this entry's own partial filter.
                    return this.trainingCategoryKey.IsFull ? base.TrainingCategoryFilter : fallbackGame != null ? fallbackGame.TrainingCategoryFilter : this.trainingCategoryKey;
                }
            }

            override protected bool OnNavigate()
            {
                if (this.trainingCategoryKey.IsFull)
                {
                    if (ActiveUser.instance != null)
                    {
                        // The user name is set before the integer is written, so the value is
                        // stored for the current user; with no active user the name is left as it
                        // was.
                        TeldeTix.Arcade.SharedPlayerPrefsByUser.Instance.UserName = ActiveUser.instance.Name;
                    }
                    // Stores 1 only when the item's Name is exactly "ArcadeAutopilot", otherwise
                    // 0, then flushes so the value is saved before base.OnNavigate launches the
                    // game.
                    TeldeTix.Arcade.SharedPlayerPrefsByUser.SetInt("AutopilotOption.value", this.trainingCategoryKey.TrainingCategoryItem.Name == "ArcadeAutopilot" ? 1 : 0);
                    TeldeTix.Arcade.SharedPlayerPrefsByUser.Flush();
                    return base.OnNavigate();
                }
                if (SVClient.instance != null && SVClient.instance.IsConnected() && fallbackGame != null)
                {
                    // Here calibration is always allowed, rather than taken from
                    // RequiresFeedbackCalibration as in the other launches.
                    Game.Open((Game.Parameters<Game.IRunnable>)new Game.Parameters<Game.TrainingCategoryItem>
                              {
                                  Data = (Game.TrainingCategoryItem)fallbackGame.TrainingCategoryFilter.TrainingCategoryItem,
                                  CalibrationAllowed   = true,
                                  TwoPersonModeSupported = (flags | Flags.SupportsTwoPersonMode) == flags,
                                  FeedbackChannelSet   = FeedbackChannelSet,
                                  ExternalGame = true
                              });
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Walks the category's non-separator items whose DisplayName is "Arcade" and picks one
            /// by status. A child with the enum's default status clears the result and sets the
            /// candidate to the default, which blocks every later pick, so the result is null.
            /// While the candidate is Registered any child replaces it; while it is Trial only a
            /// non-Registered child does. Trace: Trial then Registered ends on the Trial child;
            /// Registered then Trial also ends on the Trial child.
            /// </summary>
            private StandaloneGame FindFallbackGame()
            {
                StandaloneGame rtn = null;
                // Registered works as the starting candidate so that the first matching child is
                // always accepted unless its status is the default.
                activation.ProductStatus candidateStatus = activation.ProductStatus.Registered;

                for (int i = 0; i < this.trainingCategoryKey.TrainingCategory.ItemCount; i++)
                {
                    ITrainingCategoryItem tci = this.trainingCategoryKey.TrainingCategory.GetItemAt(i);
                    if (tci != this.trainingCategoryKey.TrainingCategory.SeparatorItem && tci.DisplayName == "Arcade")
                    {
                        if (children == null)
                        {
                            children = new Dictionary<string, StandaloneGame>();
                        }
                        StandaloneGame child = null;
                        children.TryGetValue(tci.Name, out child);
                        if (child == null)
                        {
                            // A new child shares this entry's section, addresses and flags, with a
                            // filter made from the single item.
                            child = new StandaloneGame(mainMenuSection, new TrainingCategoryFilter(tci), purchaseURL, downloadURL, flags);
                            children[tci.Name] = child;
                        }
                        activation.ProductStatus childStatus = child.ProductStatus;
                        if (childStatus == default(activation.ProductStatus))
                        {
                            candidateStatus = childStatus;
                            rtn = null;
                        }
                        if (candidateStatus != default(activation.ProductStatus) && candidateStatus != activation.ProductStatus.NotRegistered)
                        {
                            if (candidateStatus == activation.ProductStatus.Registered)
                            {
                                candidateStatus = childStatus;
                                rtn = child;
                            }
                            else if (candidateStatus == activation.ProductStatus.Trial && childStatus != activation.ProductStatus.Registered)
                            {
                                candidateStatus = childStatus;
                                rtn = child;
                            }
                        }
                    }
                }
                return rtn;
            }

            /// <summary>
            /// With a full filter the normal status is used. Otherwise the fallback is recomputed
            /// on every read and its status returned, or Pending when none was found.
            /// </summary>
            public override activation.ProductStatus ProductStatus
            {
                get
                {
                    if (this.trainingCategoryKey.IsFull)
                    {
                        return base.ProductStatus;
                    }
                    fallbackGame = FindFallbackGame();
                    return fallbackGame == null ? activation.ProductStatus.Pending : fallbackGame.ProductStatus;
                }
            }

        }

        /// <summary>
        /// Media player entry with all flags set, whose feedback support depends on the installed
        /// product version.
        /// </summary>
        private class MediaPlayer : StandaloneGame
        {
            public MediaPlayer(SectionEnum section, TrainingCategoryFilter trainingCategoryKey)
                : base(section, trainingCategoryKey, "http://www.product-vendor.example/AdvancedMediaPlayer", "http://www.product-vendor.example/trial.php?M=D&amp;P=V", Flags.All)
            {
            }

            /// <summary>
            /// Gets a version string from the client product named by the item's display name. A
            /// version of 3.0 or above supports every feedback except EMGDiff and EMGSum; an
            /// unknown status, no product, an empty or unparsable version, or one below 3.0 falls
            /// back to the base answer.
            /// </summary>
            override public bool SupportsFeedback(string feedback)
            {
                if (this.ProductStatus == default(activation.ProductStatus))
                {
                    Debug.LogError("Still waiting for the version number");
                    return base.SupportsFeedback(feedback);
                }
                activation.IProduct product = SVClient.instance.GetProduct(trainingCategoryKey.TrainingCategoryItem.DisplayName);
                if (product == null)
                {
                    Debug.LogError("No product for " + trainingCategoryKey.TrainingCategoryItem.DisplayName);
                    return base.SupportsFeedback(feedback);
                }
                Debug.Log("ADVMP version: " + product.Version);
                if (!string.IsNullOrEmpty(product.Version))
                {
                    try
                    {
                        // System.Version needs at least major and minor: "3.1" parses and compares
                        // as at least 3.0, while "3" or "abc" throws, is logged, and the base
                        // answer is used.
                        System.Version v = new Version(product.Version);
                        if (v.CompareTo(new Version(3, 0)) >= 0)
                        {
                            return feedback != "EMGDiff" && feedback != "EMGSum";
                        }
                    }
                    catch (Exception x)
                    {
                        Debug.LogException(x);
                    }
                }
                return base.SupportsFeedback(feedback);
            }
        }

        /// <summary>
        /// Standalone game with fixed purchase and download addresses and no extra behaviour.
        /// </summary>
        private class DualDriveII : StandaloneGame
        {
            public DualDriveII(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, Flags flags)
                : base(section, trainingCategoryKey, "http://www.product-vendor.example/DualDriveII", "http://www.product-vendor.example/trial.php?M=D&amp;P=F", flags)
            {
            }
        }

        /// <summary>
        /// Entry that opens a custom workshop for a full training-category item, running as its own
        /// runnable.
        /// </summary>
        private class CustomWorkshop : GameEntry, Game.IRunnable
        {
            private readonly string userFriendlyName;

            public CustomWorkshop(
                SectionEnum section,
                TeldeTix.TrainingCategoryFilter trainingCategoryKey,
                GameEntry.Flags flags)
                : base(section, trainingCategoryKey, flags)
            {
                this.productStatus = activation.ProductStatus.Registered;
                var name = trainingCategoryKey.IsFull ?
                    trainingCategoryKey.TrainingCategoryItem.UserFriendlyName : trainingCategoryKey.TrainingCategory.UserFriendlyName;
                // The display name is fixed for right-to-left text once, at construction, and
                // cached; later changes to the item name are not reflected.
                userFriendlyName = RTLSupport.FixTextDirection(name);
            }

            protected override bool IsThisSet
            {
                get
                {
                    return base.IsThisSet && CanRun;
                }
            }

            protected override bool OnNavigate()
            {
                if (!CanRun)
                {
                    return false;
                }

                // For this one item name, the secondary graphing screen is switched to the full
                // absolute-value monitoring page before the game opens.
                if (trainingCategoryKey.TrainingCategoryItem.Name == "Precise Meditation Bell")
                {
                    Singleton<SecondaryGraphingScreen>.Instance.SetProperty("GraphingScreen", GraphTrainingLayout.PageEnum.PageFullMonitoringAbsoluteValues.ToString());
                }

                Game.Open(new Game.Parameters<Game.IRunnable>
                          {
                              Data = this,
                              CalibrationAllowed = RequiresFeedbackCalibration,
                              TwoPersonModeSupported = (flags | Flags.SupportsTwoPersonMode) == flags,
                              FeedbackChannelSet = FeedbackChannelSet,
                              MicrophoneAudioPromptDisabled = true
                          });
                return true;
            }

            public bool CanRun
            {
                get
                {
                    // A workshop needs a specific item, so a category-only filter cannot run.
                    return this.trainingCategoryKey.IsFull;
                }
            }

            public void Run()
            {
                Singleton<CustomWorkshops>.Instance.OpenWorkshop(trainingCategoryKey);
            }

            public override string UserFriendlyName
            {
                get
                {
                    return userFriendlyName;
                }
            }
        }
    }

    /// <summary>
    /// Abstract window with a show/hide, update and render cycle; the content rectangle can only be
    /// set, not read, and the type is set only by subclasses.
    /// </summary>
    private abstract class DialogWindow
    {
        public abstract void Show();

        public abstract void Hide();

        public abstract Rect ContentRect { set; }

        public abstract void Update();

        public abstract void Render();

        public DialogWindowType Type { get; protected set; }
    }

    private partial struct MessageBoxSetupAttributes
    {
        /// <summary>
        /// The global:: prefix is needed because inside this class the name DialogWindow resolves
        /// to the nested abstract class above, not to the top-level type that declares Type.
        /// </summary>
        public global::DialogWindow.Type? InternalDialogWindowType { get; set; }
    }
}
