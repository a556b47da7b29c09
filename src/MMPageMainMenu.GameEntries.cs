/*
 * Builds, caches and filters the list of main-menu game entries from the training categories
 * reported by the connected client. The `Entries` getter builds the list lazily, but only after
 * the JetSki product status and the Arcade product status are known. It then walks
 * `categoriesOrder` and calls each category's generator from `entriesGenerator`, and every
 * generator appends to one shared list, so menu order follows `categoriesOrder`. `IsReady` drops
 * entries that report themselves unavailable and then latches. `GetBySection` groups what remains
 * by section. `UpdateTrainingCategories` rebuilds only the categories it is given. `Clear` resets
 * all cached state so the next access starts over.
 */
using System.Collections.Generic;
using TeldeTix;
using System.Linq;
using UnityEngine;
using System;

using TeldeTix.Activation;

public partial class MMPageMainMenu : MMPageBase
{
    public static partial class GameEntries
    {
        /// <summary>
        /// Null until `Entries` completes a full build. `IsReady` later removes items from this
        /// list in place, and `UpdateTrainingCategories` replaces it with a new list.
        /// </summary>
        private static IList<IGameEntry> entries = null;

        private static readonly GameEntry invalidGameEntry = new GameEntry();

        /// <summary>
        /// Grouping cache filled by `GetBySection`. It is set back to null whenever `entries` is
        /// replaced or cleared, so it is rebuilt from the current list.
        /// </summary>
        private static Dictionary<SectionEnum, List<IGameEntry>> sectionGameEntries = null;

        /// <summary>
        /// Fetched once inside `Entries` and read by `CreateJetSki` for its version and
        /// registration status. Its `Status` is also polled on each build attempt until it leaves
        /// the default value.
        /// </summary>
        private static IProduct jetSkiProduct = null;

        /// <summary>
        /// Latched to true by `IsReady` after one full pruning pass. From then on, availability is
        /// not checked again until `Clear` resets it.
        /// </summary>
        private static bool isReady = false;

        /// <summary>
        /// Created once by `Entries` from the whole Arcade category. The list is not built while
        /// its `ProductStatus` is still the default value.
        /// </summary>
        private static Arcade arcade = null;

        private static Dictionary<string, PageNav.Page> categoryItemNameToCoachPageMap = null;

        /// <summary>
        /// Adds at most one entry, for the first item named "VR" that is neither removed nor the
        /// separator. Inactive items still qualify. On macOS players and in the macOS editor
        /// nothing is added at all.
        /// </summary>
        private static void CreateVR(ITrainingCategory categoryVR, List<IGameEntry> entryList)
        {
            if (Application.platform != RuntimePlatform.OSXPlayer && Application.platform != RuntimePlatform.OSXEditor)
            {
                int itemCount = categoryVR.ItemCount;

                for (int i = 0; i < itemCount; ++i)
                {
                    ITrainingCategoryItem item = categoryVR.GetItemAt(i);

                    if (!item.IsRemoved && item != categoryVR.SeparatorItem && item.Name == "VR")
                    {
                        VR entry = new VR(MMPageMainMenu.SectionEnum.Games, new TrainingCategoryFilter(item), GameEntry.Flags.All);

                        entryList.Add(entry);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same single-item search as `CreateVR`, but for "DualDriveII" and with no platform
        /// restriction. The entry carries all flags.
        /// </summary>
        private static void CreateDualDriveII(ITrainingCategory categoryDD2, List<IGameEntry> entryList)
        {
            int itemCount = categoryDD2.ItemCount;

            for (int i = 0; i < itemCount; ++i)
            {
                ITrainingCategoryItem item = categoryDD2.GetItemAt(i);

                if (!item.IsRemoved && item != categoryDD2.SeparatorItem && item.Name == "DualDriveII")
                {
                    DualDriveII entry = new DualDriveII(MMPageMainMenu.SectionEnum.Games, new TrainingCategoryFilter(item), GameEntry.Flags.All);

                    entryList.Add(entry);
                    break;
                }
            }
        }

        /// <summary>
        /// Turns each listed item of the Games category into a `BundledGame` that requires feedback
        /// calibration and uses statistics. Separator items are not added as entries; they only set
        /// the upper-separator flag on the next real entry. The one item that matches DualDrive's
        /// bound item also gets two-person mode and a two-channel feedback set.
        /// </summary>
        private static void CreateGames(ITrainingCategory categoryGM, List<IGameEntry> entryList)
        {
            ITrainingCategoryManager trainingCategoryManager = SVClient.instance;

            FeedbackChannelHandleSet feedbackChannelHandleSet = null;

            // The two-channel set is built only when the user's feedback class is found, is active
            // and has more than one channel, using its first two channel numbers. In every other
            // case it stays null and the DualDrive entry gets no set.
            FeedbackClass photoChannel = SVClient.instance.FindFeedbackClass(ActiveUser.instance.Feedback);
            if (photoChannel != null && SVClient.instance.IsFeedbackClassActive(photoChannel.Name))
            {
                if (photoChannel.ChannelCount > 1)
                {
                    feedbackChannelHandleSet = new FeedbackChannelHandleSet(new FeedbackChannelHandle(photoChannel.Name, (FeedbackChannelNumberId)photoChannel.ChannelNumbers[0]),
                                                                         new FeedbackChannelHandle(photoChannel.Name, (FeedbackChannelNumberId)photoChannel.ChannelNumbers[1]));
                }
            }

            int entriesCount = 0;
            bool separatorAdded = false;
            int itemCount = categoryGM.ItemCount;

            for (int i = 0; i < itemCount; ++i)
            {
                ITrainingCategoryItem item = categoryGM.GetItemAt(i);

                if (item.IsRemoved)
                {
                    continue;
                }

                // An inactive separator is skipped without setting `separatorAdded`, so it causes
                // no gap. An inactive "HL2" item is hidden, while other inactive items are still
                // listed.
                if (!item.IsActive && (item == categoryGM.SeparatorItem || item.Name == "HL2"))
                {
                    continue;
                }

                if (item != categoryGM.SeparatorItem)
                {
                    GameEntry.Flags flags = GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics;

                    // The first entry always gets an upper separator. For example, items [A,
                    // separator, B, C] give A the flag because the count is 0, B the flag because
                    // a separator came before it, and C no flag. Several separators in a row
                    // collapse into one flag.
                    if (entriesCount == 0 || separatorAdded == true)
                    {
                        flags |= GameEntry.Flags.HasUpperSeparator;

                        separatorAdded = false;
                    }

                    FeedbackChannelHandleSet feedbackChannelHandleSetEnteryItem = null;

                    // A new DualDrive instance is made for each item so that its
                    // `TrainingCategoryItem`, resolved through the manager, can be compared with
                    // the current item.
                    TeldeTix.Games.DualDrive dualDrive = new TeldeTix.Games.DualDrive { TrainingCategoryManager = trainingCategoryManager };

                    if (dualDrive.TrainingCategoryItem != item)
                    {
                        dualDrive.AutoPilotEnabled = true;
                    }

                    // Only the matching item receives the shared channel set and the two-person
                    // flag. Every other entry has its `FeedbackChannelSet` assigned null.
                    if (dualDrive.TrainingCategoryItem == item)
                    {
                        feedbackChannelHandleSetEnteryItem = feedbackChannelHandleSet;

                        flags |= GameEntry.Flags.SupportsTwoPersonMode;
                    }

                    BundledGame entry = new BundledGame(MMPageMainMenu.SectionEnum.Games, new TrainingCategoryFilter(item), flags);

                    entry.FeedbackChannelSet = feedbackChannelHandleSetEnteryItem;

                    entryList.Add(entry);

                    entriesCount += 1;
                }
                else
                {
                    separatorAdded = true;
                }
            }
        }

        /// <summary>
        /// Uses the same separator-to-flag logic as `CreateGames`, but inactive items and the
        /// separator itself are not filtered out by activity, and there is no DualDrive handling.
        /// </summary>
        private static void CreateMiniGames(ITrainingCategory categoryMG, List<IGameEntry> entryList)
        {
            int entriesCount = 0;
            bool separatorAdded = false;

            int itemCount = categoryMG.ItemCount;

            for (int i = 0; i < itemCount; ++i)
            {
                ITrainingCategoryItem item = categoryMG.GetItemAt(i);

                if (item.IsRemoved)
                {
                    continue;
                }

                if (item != categoryMG.SeparatorItem)
                {
                    GameEntry.Flags flags = GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics;
                    
                    if (entriesCount == 0 || separatorAdded == true)
                    {
                        flags |= GameEntry.Flags.HasUpperSeparator;

                        separatorAdded = false;
                    }

                    BundledGame entry = new BundledGame(MMPageMainMenu.SectionEnum.Games, new TrainingCategoryFilter(item), flags);

                    entryList.Add(entry);

                    entriesCount += 1;
                }
                else
                {
                    separatorAdded = true;
                }
            }
        }

        /// <summary>
        /// Adds one coach-game entry for the first non-removed "SpoonBending" item. Choosing that
        /// entry leads to the `SpoonBendingGame` coach page.
        /// </summary>
        private static void CreateSpoonBending(ITrainingCategory categorySB, List<IGameEntry> entryList)
        {
            PageNav.Page coachPage = PageNav.Page.SpoonBendingGame;

            int itemCount = categorySB.ItemCount;

            for (int i = 0; i < itemCount; ++i)
            {
                ITrainingCategoryItem item = categorySB.GetItemAt(i);

                if (item.IsRemoved)
                {
                    continue;
                }

                if (item != categorySB.SeparatorItem && item.Name == "SpoonBending")
                {
                    CoachGame entry = new CoachGame(MMPageMainMenu.SectionEnum.Games, new TrainingCategoryFilter(item), GameEntry.Flags.All, coachPage);

                    entryList.Add(entry);

                    break;
                }
            }
        }

        /// <summary>
        /// Leaves the list unchanged, so the StroopTest category keeps its slot in the order but
        /// yields no entry.
        /// </summary>
        private static void CreateStroopTest(ITrainingCategory categoryST, List<IGameEntry> entryList)
        {
            
        }

        /// <summary>
        /// The only generator in this file that tests its category for null; a null category adds
        /// nothing.
        /// </summary>
        private static void CreateInnerTube(ITrainingCategory categoryIT, List<IGameEntry> entryList)
        {
            if (categoryIT != null)
            {
                int itemCount = categoryIT.ItemCount;

                for (int i = 0; i < itemCount; ++i)
                {
                    ITrainingCategoryItem item = categoryIT.GetItemAt(i);

                    if (item.IsRemoved)
                    {
                        continue;
                    }

                    // In the PPZ and ZALRIRA editions, inactive InnerTube items are hidden rather than
                    // shown as not owned.
                    if (TeldeTix.Project.Config.CurrentVersion.Value == TeldeTix.Project.Version.PPZ || TeldeTix.Project.Config.CurrentVersion.Value == TeldeTix.Project.Version.ZALRIRA)
                    {
                        if (!item.IsActive)
                        {
                            continue;
                        }
                    }

                    // Outside PPZ and ZALRIRA the standalone entry is added and the loop ends at
                    // break, so the bundled entry below is only reached in those two editions.
                    if (item != categoryIT.SeparatorItem && item.Name == "InnerTube")
                    {
                        // Outside the two editions, a purchasable standalone entry is built
                        // instead of a bundled one.
                        if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.PPZ)
                        {
                            if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.ZALRIRA)
                            {
                                // Flags depend on ownership. An active item gets
                                // `RequiresFeedbackCalibration`, `UsesStatistics` and
                                // `SupportsFeedbackCalibration`; an inactive item gets only the
                                // first two.
                                StandaloneGame entry = new StandaloneGame(MMPageMainMenu.SectionEnum.Games, new TrainingCategoryFilter(item), "http://www.vendor.example/InnerTubeAlive", "http://www.vendor.example/trial.php?M=D&amp;P=B", item.IsActive ? (GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics | GameEntry.Flags.SupportsFeedbackCalibration) : (GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics), MainMenuNav.MMPage.InnerTube);

                                // When a device named "GP8" exists, the entry gets a three-channel
                                // set: the user's feedback class, then "HRV", then "SCL".
                                // Otherwise the set is left as the base class initialised it.
                                if (TeldeTix.Biofeedback.Extensions.DeviceManagerExtensions.DeviceExists(SVClient.instance, "GP8"))
                                {
                                    entry.FeedbackChannelSet = new FeedbackChannelHandleSet(new FeedbackChannelHandle(ActiveUser.instance.Feedback));

                                    entry.FeedbackChannelSet.Add(new FeedbackChannelHandle("HRV"));

                                    entry.FeedbackChannelSet.Add(new FeedbackChannelHandle("SCL"));
                                }

                                entryList.Add(entry);

                                break;
                            }
                        }

                        // Reached only in PPZ and ZALRIRA. This adds a bundled entry that opens
                        // the InnerTube main-menu page.
                        entryList.Add(new BundledGame(MMPageMainMenu.SectionEnum.Games, new TrainingCategoryFilter(item), MainMenuNav.MMPage.InnerTube));

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds nothing in PPZ or ZALRIRA. Otherwise it needs `jetSkiProduct` to have been assigned
        /// already by `Entries`, because it reads that object's version and status without checking
        /// for null.
        /// </summary>
        private static void CreateJetSki(ITrainingCategory categoryJS, List<IGameEntry> entryList)
        {
            if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.PPZ)
            {
                if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.ZALRIRA)
                {
                    System.Version productVersion = null;

                    // A null or empty version string, or one that `System.Version` rejects (the
                    // error is logged), leaves `productVersion` null, so autopilot is treated as
                    // absent. Versions compare by number, so "2.1" gives false, while "2.2" and
                    // "2.10" give true.
                    if (!String.IsNullOrEmpty(jetSkiProduct.Version))
                    {
                        try
                        {
                            productVersion = new System.Version(jetSkiProduct.Version);
                        }
                        catch (Exception e)
                        {
                            Debug.LogError(e.Message);
                        }
                    }

                    bool hasAutopilot = (productVersion != null) && (productVersion.CompareTo(new System.Version("2.2")) >= 0);

                    int itemCount = categoryJS.ItemCount;

                    for (int i = 0; i < itemCount; ++i)
                    {
                        ITrainingCategoryItem item = categoryJS.GetItemAt(i);

                        if (item.IsRemoved)
                        {
                            continue;
                        }

                        if (item != categoryJS.SeparatorItem && item.Name == "JetSki")
                        {
                            // When the item is active, the product supports autopilot and the
                            // product is registered, two entries are added. The first has
                            // `UsesStatistics` and autopilot true; the second has no statistics
                            // and autopilot false. `IsActive` is already true in this branch, so
                            // both entries get `SupportsFeedbackCalibration`.
                            if (item.IsActive && hasAutopilot && (jetSkiProduct.Status == TeldeTix.Activation.ProductStatus.Registered))
                            {
                                entryList.Add(new JetSkiGame(MMPageMainMenu.SectionEnum.Games, new TrainingCategoryFilter(item), GameEntry.Flags.SupportsAutopilot | (item.IsActive ? GameEntry.Flags.SupportsFeedbackCalibration : 0) | GameEntry.Flags.UsesStatistics, true));

                                entryList.Add(new JetSkiGame(MMPageMainMenu.SectionEnum.Games, new TrainingCategoryFilter(item), GameEntry.Flags.SupportsAutopilot | (item.IsActive ? GameEntry.Flags.SupportsFeedbackCalibration : 0), false));

                                break;
                            }
                            else
                            {
                                // Every other case adds a single entry with autopilot null that
                                // requires calibration and statistics. It also supports
                                // calibration only when the item is active.
                                entryList.Add(new JetSkiGame(MMPageMainMenu.SectionEnum.Games, new TrainingCategoryFilter(item), GameEntry.Flags.SupportsAutopilot | (item.IsActive ? GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics | GameEntry.Flags.SupportsFeedbackCalibration : GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics), null));

                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds nothing in PPZ or ZALRIRA, or on macOS. Otherwise it adds one entry for the first
        /// non-removed, non-separator "MediaPlayer" item.
        /// </summary>
        private static void CreateMediaPlayer(ITrainingCategory categoryMP, List<IGameEntry> entryList)
        {
            if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.PPZ)
            {
                if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.ZALRIRA)
                {
                    if (Application.platform != RuntimePlatform.OSXEditor && Application.platform != RuntimePlatform.OSXPlayer)
                    {
                        int itemCount = categoryMP.ItemCount;

                        for (int i = 0; i < itemCount; ++i)
                        {
                            ITrainingCategoryItem item = categoryMP.GetItemAt(i);

                            if (item.IsRemoved)
                            {
                                continue;
                            }

                            if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.PPZ)
                            {
                                if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.ZALRIRA)
                                {
                                    if (item != categoryMP.SeparatorItem && item.Name == "MediaPlayer")
                                    {
                                        MediaPlayer entry = new MediaPlayer(MMPageMainMenu.SectionEnum.Games, new TrainingCategoryFilter(item));

                                        entryList.Add(entry);

                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same gating as `CreateMediaPlayer`: excluded in both editions and on macOS, and at most
        /// one entry is added, for the "AdvancedBrowser" item.
        /// </summary>
        private static void CreateAdvancedBrowser(ITrainingCategory categoryAB, List<IGameEntry> entryList)
        {
            if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.PPZ)
            {
                if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.ZALRIRA)
                {
                    if (Application.platform != RuntimePlatform.OSXEditor && Application.platform != RuntimePlatform.OSXPlayer)
                    {
                        int itemCount = categoryAB.ItemCount;

                        for (int i = 0; i < itemCount; ++i)
                        {
                            ITrainingCategoryItem item = categoryAB.GetItemAt(i);

                            if (item.IsRemoved)
                            {
                                continue;
                            }

                            if (item != categoryAB.SeparatorItem && item.Name == "AdvancedBrowser")
                            {
                                AdvancedBrowser entry = new AdvancedBrowser(MMPageMainMenu.SectionEnum.Games, new TrainingCategoryFilter(item));

                                entryList.Add(entry);

                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same gating and single-entry search as `CreateAdvancedBrowser`, but for the
        /// "LyraShooter" item.
        /// </summary>
        private static void CreateLyraShooter(ITrainingCategory categoryLS, List<IGameEntry> entryList)
        {
            if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.PPZ)
            {
                if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.ZALRIRA)
                {
                    if (Application.platform != RuntimePlatform.OSXEditor && Application.platform != RuntimePlatform.OSXPlayer)
                    {
                        int itemCount = categoryLS.ItemCount;

                        for (int i = 0; i < itemCount; ++i)
                        {
                            ITrainingCategoryItem item = categoryLS.GetItemAt(i);

                            if (item.IsRemoved)
                            {
                                continue;
                            }

                            if (item != categoryLS.SeparatorItem && item.Name == "LyraShooter")
                            {
                                LyraShooter entry = new LyraShooter(MMPageMainMenu.SectionEnum.Games, new TrainingCategoryFilter(item));

                                entryList.Add(entry);

                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the category registered as "InnerTube2024" and looks for an item of the same name.
        /// Inactive items are skipped, so an unowned copy adds no entry rather than appearing as
        /// not owned.
        /// </summary>
        private static void CreateInnerTube4(ITrainingCategory categoryIT, List<IGameEntry> entryList)
        {
            if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.PPZ)
            {
                if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.ZALRIRA)
                {
                    if (Application.platform != RuntimePlatform.OSXEditor && Application.platform != RuntimePlatform.OSXPlayer)
                    {

                        int itemCount = categoryIT.ItemCount;

                        for (int i = 0; i < itemCount; ++i)
                        {
                            ITrainingCategoryItem item = categoryIT.GetItemAt(i);

                            if (item.IsRemoved)
                            {
                                continue;
                            }

                            if (item.IsActive == false)
                            {
                                continue;
                            }

                            if (item != categoryIT.SeparatorItem && item.Name == "InnerTube2024")
                            {
                                InnerTube4 entry = new InnerTube4(MMPageMainMenu.SectionEnum.Games, new TrainingCategoryFilter(item));

                                entryList.Add(entry);

                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the single-item generators, this one has no `break`. Every active, non-removed
        /// item other than the separator becomes its own entry, in category order, without
        /// separator flags.
        /// </summary>
        private static void CreateMiriZaGames(ITrainingCategory categorWD, List<IGameEntry> entryList)
        {
            if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.PPZ)
            {
                if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.ZALRIRA)
                {
                    int itemCount = categorWD.ItemCount;

                    for (int i = 0; i < itemCount; ++i)
                    {
                        ITrainingCategoryItem item = categorWD.GetItemAt(i);

                        if (item.IsRemoved)
                        {
                            continue;
                        }

                        if (item.IsActive == false)
                        {
                            continue;
                        }

                        if (item != categorWD.SeparatorItem)
                        {

                            MiriZaGame entry = new MiriZaGame(MMPageMainMenu.SectionEnum.Games, new TrainingCategoryFilter(item));

                            entryList.Add(entry);

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null until the client is connected and both product statuses are known. Callers
        /// such as `IsReady` simply retry on a later access. Once built, the same list instance is
        /// returned until it is replaced or cleared.
        /// </summary>
        private static IList<IGameEntry> Entries
        {
            get
            {
                if (entries == null)
                {
                    // With no client or no connection the manager is null, nothing is built, and
                    // `entries` stays null.
                    ITrainingCategoryManager manager = SVClient.instance != null && SVClient.instance.IsConnected() ? SVClient.instance : null;

                    if (manager != null)
                    {
                        ITrainingCategory categoryJS = manager.FindCategory("JetSki");

                        if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.PPZ)
                        {
                            if (TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.ZALRIRA)
                            {
                                // Product information is requested and the product object is
                                // fetched only once. Later accesses re-check the cached object's
                                // `Status`, and while it is still the default this returns
                                // `entries`, which is null here, to signal "not yet".
                                if (jetSkiProduct == null)
                                {
                                    // Assumes the JetSki category and its "JetSki" item both
                                    // exist. The product is looked up by the item's display name.
                                    SVClient.instance.RequestProductInformation(categoryJS.FindItem("JetSki").DisplayName);

                                    jetSkiProduct = SVClient.instance.GetProduct(categoryJS.FindItem("JetSki").DisplayName);
                                }

                                if (jetSkiProduct.Status == default(ProductStatus))
                                {
                                    return entries;
                                }
                            }
                        }

                        ITrainingCategory categorAR = manager.FindCategory("Arcade");

                        // The Arcade object is built from the category as a whole rather than from
                        // one item. Until its product status leaves the default value, the build
                        // is postponed like the JetSki case.
                        if (arcade == null)
                        {
                            arcade = new Arcade(MMPageMainMenu.SectionEnum.Games, new TrainingCategoryFilter(categorAR), GameEntry.Flags.HasUpperSeparator | GameEntry.Flags.HasLowerSeparator | GameEntry.Flags.UsesStatistics);
                        }

                        if (arcade.ProductStatus == default(ProductStatus))
                        {
                            return entries;
                        }

                        List<IGameEntry> entryList = new List<IGameEntry>();

                        // Menu order comes from this array, not from the dictionary. The
                        // `FindCategory` result is passed on unchecked, and names with no
                        // generator are skipped.
                        foreach (var categoryName in categoriesOrder)
                        {
                            ITrainingCategory category = manager.FindCategory(categoryName);

                            if (entriesGenerator.ContainsKey(categoryName))
                            {
                                entriesGenerator[categoryName](category, entryList);
                            }
                        }
                        // Assigned only after every generator has run, so a half-built list is
                        // never cached.
                        entries = entryList;
                    }
                }

                return entries;
            }
        }

        /// <summary>
        /// Maps each category name to the generator that appends its entries to the shared list. A
        /// category listed in `categoriesOrder` without a key here is silently skipped, so new
        /// categories need a key here and a slot in `categoriesOrder`.
        /// </summary>
        private static readonly Dictionary<string, System.Action<ITrainingCategory, List<IGameEntry>>> entriesGenerator = new Dictionary<string, System.Action<ITrainingCategory, List<IGameEntry>>>
        {
            { "GraphTraining", CreateGraphTraining },
            { "CustomWorkshops", CreateCustomWorkshops },
            { "Workshops", CreateWorkshops },
            { "PioneerEnvironments", CreatePioneerEnviroments },
            { "Environments", CreateEnvironments },
            { "ParticleEditor", CreateParticleEditor },
            { "ParticlePlay", CreateParticlePlay },
            { "Dreamscapes", CreateDreamscapes },
            { "Arcade", CreateArcade },
            { "VR", CreateVR },
            { "DualDriveII", CreateDualDriveII },
            { "Games", CreateGames },
            { "MiniGames", CreateMiniGames},
            { "SpoonBending", CreateSpoonBending },
            { "StroopTest", CreateStroopTest },
            { "InnerTube", CreateInnerTube },
            { "JetSki", CreateJetSki },
            { "MediaPlayer", CreateMediaPlayer },
            { "AdvancedBrowser", CreateAdvancedBrowser },
            { "LyraShooter", CreateLyraShooter },
            { "InnerTube2024", CreateInnerTube4 },
            { "MiriZaGames", CreateMiriZaGames }

        };

        /// <summary>
        /// Fixes the order in which generators run, and so the order of entries in the menu.
        /// `UpdateTrainingCategories` walks the same array, which keeps rebuilt lists in the same
        /// order.
        /// </summary>
        private static readonly string[] categoriesOrder =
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
            "AdvancedBrowser",
            "LyraShooter",
            "InnerTube2024",
            "MiriZaGames"
        };

        /// <summary>
        /// Returns false until `Entries` is built and every entry's `IsAvailable` holds a value. It
        /// then removes the unavailable entries from the cached list and latches `isReady`.
        /// </summary>
        public static bool IsReady
        {
            get
            {
                var entriesList = Entries;   // Accessing the entries generates the list if it hasn't been.
                if (entriesList == null)
                {
                    return false;
                }

                if (isReady)
                {
                    return true;
                }

                // The index advances only when an entry is kept, because `RemoveAt` shifts later
                // items down. For example, with [A true, B false, C true], B is removed at index
                // 1, C moves to index 1, and C is kept. If an undecided entry is met, removals
                // made earlier in the same pass stay in effect and the next call resumes on the
                // shortened list.
                for (int i = 0; i < entriesList.Count; )
                {
                    bool? state = entriesList[i].IsAvailable;
                    if (!state.HasValue)
                    {
                        return false;
                    }

                    if (state.Value == false)
                    {
                        entriesList.RemoveAt(i);
                    }
                    else
                    {
                        ++i;
                    }
                }

                isReady = true;

                return true;
            }
        }

        /// <summary>
        /// Resets every cache, including the product-related static state on `CustomWorkshop` and
        /// `AdvancedBrowser`. The next `Entries` access therefore re-requests the JetSki product
        /// and creates a new Arcade object.
        /// </summary>
        public static void Clear()
        {
            entries = null;

            isReady = false;

            sectionGameEntries = null;

            jetSkiProduct = null;

            arcade = null;

            CustomWorkshop.ProductFeatureStatuses.Clear();

            AdvancedBrowser.AliveAllAccessStatus = null;
        }

        /// <summary>
        /// Returns null until `IsReady` succeeds. After that, it also returns null for a section
        /// that has no entries, because `TryGetValue` leaves the out value null. Within each
        /// section the list keeps the order of `entries`.
        /// </summary>
        public static List<IGameEntry> GetBySection(SectionEnum section)
        {
            if (IsReady && (sectionGameEntries == null))
            {
                sectionGameEntries = new Dictionary<SectionEnum, List<IGameEntry>>();

                for (int i = 0; i < entries.Count; ++i)
                {
                    List<IGameEntry> subEntries = null;

                    if (!sectionGameEntries.TryGetValue(entries[i].Section, out subEntries))
                    {
                        subEntries = new List<IGameEntry>();

                        sectionGameEntries.Add(entries[i].Section, subEntries);
                    }

                    subEntries.Add(entries[i]);
                }
            }

            if (sectionGameEntries != null)
            {
                List<IGameEntry> subEntries;

                sectionGameEntries.TryGetValue(section, out subEntries);

                return subEntries;
            }

            return null;
        }

        /// <summary>
        /// Does nothing before `IsReady` succeeds. Categories present in `categories` are
        /// regenerated through their generators. Categories that are absent keep their existing
        /// entries, and entries with an empty filter are moved to the end. `isReady` stays true, so
        /// regenerated entries are not pruned by `IsAvailable` again.
        /// </summary>
        public static void UpdateTrainingCategories(TeldeTix.Collections.IReadOnlyDictionary<string, ITrainingCategory> categories)
        {
            if (!IsReady)
            {
                return;
            }

            List<IGameEntry> updatedEntries = new List<IGameEntry>();

            foreach (var categoryName in categoriesOrder)
            {
                ITrainingCategory category;
                if (categories.TryGetValue(categoryName, out category))
                {
                    if (entriesGenerator.ContainsKey(categoryName))
                    {
                        entriesGenerator[categoryName](category, updatedEntries);
                    }
                }
                else
                {
                    // Kept entries are inserted at their category's position in `categoriesOrder`,
                    // matched by the category name of their filter.
                    foreach (var entry in entries.Where(e => !e.TrainingCategoryFilter.IsEmpty && e.TrainingCategoryFilter.TrainingCategory.Name == categoryName))
                    {
                        updatedEntries.Add(entry);
                    }
                }
            }

            // Add the rest.
            foreach (var entry in entries.Where(e => e.TrainingCategoryFilter.IsEmpty))
            {
                updatedEntries.Add(entry);
            }

            entries = updatedEntries;
            // Forces `GetBySection` to regroup from the new list on its next call.
            sectionGameEntries = null;
        }

        /// <summary>
        /// A game entry that carries purchase and download links and, optionally, a main-menu page
        /// to open instead of launching the game.
        /// </summary>
        private class StandaloneGame : GameEntry
        {
            private MainMenuNav.MMPage mainMenuPage;

            public StandaloneGame(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, string purchaseURL, string downloadURL, GameEntry.Flags flags, MainMenuNav.MMPage mainMenuPage)
                : base(section, trainingCategoryKey, purchaseURL, downloadURL, flags)
            {
                this.mainMenuPage = mainMenuPage;
            }

            public StandaloneGame(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, string purchaseURL, string downloadURL, MainMenuNav.MMPage mainMenuPage)
                : base(section, trainingCategoryKey, purchaseURL, downloadURL)
            {
                this.mainMenuPage = mainMenuPage;
            }

            public StandaloneGame(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, string purchaseURL, string downloadURL, GameEntry.Flags flags)
                : base(section, trainingCategoryKey, purchaseURL, downloadURL, flags)
            {
            }

            public StandaloneGame(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, string purchaseURL, string downloadURL)
                : base(section, trainingCategoryKey, purchaseURL, downloadURL)
            {
            }

            /// <summary>
            /// If a main-menu page was given, it opens that page. Otherwise, when the client is
            /// connected and the filter names both a category and an item, it launches that item as
            /// an external game. It returns false when neither path opens anything.
            /// </summary>
            protected override bool OnNavigate()
            {
                bool navigated = false;

                if (mainMenuPage != default(MainMenuNav.MMPage))
                {
                    navigated = true;

                    ActiveUser.instance.SetDirectedFromMMenu(true);

                    MainMenuNav.instance.Open(mainMenuPage);
                }
                else if (SVClient.instance != null && SVClient.instance.IsConnected())
                {
                    if (TrainingCategoryFilter.IsFull)
                    {
                        navigated = true;

                        // `(flags | SupportsTwoPersonMode) == flags` is true only when that bit is
                        // already set in this entry's flags.
                        Game.Open((Game.Parameters<Game.IRunnable>)new Game.Parameters<Game.TrainingCategoryItem>
                        {
                            Data = (Game.TrainingCategoryItem)TrainingCategoryFilter.TrainingCategoryItem,
                            CalibrationAllowed = RequiresFeedbackCalibration,
                            TwoPersonModeSupported = (flags | GameEntry.Flags.SupportsTwoPersonMode) == flags,
                            FeedbackChannelSet = FeedbackChannelSet,
                            ExternalGame = true
                        });
                    }
                }

                return navigated;
            }
        }

        private partial class JetSkiGame : StandaloneGame
        {
            /// <summary>
            /// Null for the single JetSki entry. True or false for the pair of entries created when
            /// autopilot is available.
            /// </summary>
            private bool? autopilot;

            /// <summary>
            /// Uses fixed JetSki purchase and download links and sets no main-menu page, so
            /// `OnNavigate` launches the training item directly.
            /// </summary>
            public JetSkiGame(SectionEnum section, TrainingCategoryFilter trainingCategoryKey, GameEntry.Flags flags, bool? autopilot)
                : base(section, trainingCategoryKey, "http://www.vendor.example/TropicalHeatAlive", "http://www.vendor.example/trial.php?M=D&amp;P=T", flags)
            {
                this.autopilot = autopilot;
            }
        }
    }
}
