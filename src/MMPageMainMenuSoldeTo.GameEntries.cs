/*
 * Builds and caches the main menu's list of game entries from the training categories that the
 * connected SVClient singleton reports. On first read, Entries walks categoriesOrder, looks up
 * each category, and calls the entriesGenerator delegate stored under that name with the category
 * and one shared list. Each Create method appends entries to that list with a menu section, a set
 * of GameEntry flags and, for some games, a page target or feedback channel set. The finished
 * array is kept in entries until Clear runs, and GetBySection groups it on demand.
 * UpdateTrainingCategories rebuilds the array from a new set of categories without touching the
 * product information gathered by Entries.
 */
using TeldeTix;
using Project = TeldeTix.Project;
using TeldeTix.Activation;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.Collections;
using TeldeTix.Games;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public partial class MMPageMainMenuSoldeTo : MMPageBase
{
    #region GameEntries

    /// <summary>
    /// Singleton class for creating and storing
    /// all game entries on the main menu page.
    /// </summary>
    public static partial class GameEntries
    {
        /// <summary>
        /// Adds one CustomWorkshop in the AllergyTreatment section for each item that is neither
        /// removed nor the separator, in category order. A null category adds nothing. Each entry
        /// carries only UsesStatistics, with no calibration or separator flags.
        /// </summary>
        static void CreateCustomWorkshops(ITrainingCategory categoryCWS, List<IGameEntry> entryList)
        {
            GameEntry.Flags groupFlags = GameEntry.Flags.UsesStatistics;

            if (categoryCWS != null)
            {
                int entryIndex = 0;

                for (int i = 0; i < categoryCWS.ItemCount; ++i)
                {
                    ITrainingCategoryItem item = categoryCWS.GetItemAt(i);

                    if (!item.IsRemoved)
                    {
                        // Removed items are filtered out first, so this skip applies only to a
                        // separator that is still present; either way the separator never becomes
                        // an entry.
                        if (item == categoryCWS.SeparatorItem)
                            continue;

                        GameEntry.Flags flags = groupFlags;

                        entryList.Add(new CustomWorkshop(SectionEnum.AllergyTreatment, new TrainingCategoryFilter(item), flags));

                        entryIndex += 1;
                    }
                }
            }
        }

        /// <summary>
        /// Adds one entry for the whole category, not one per item. This happens only in the
        /// pioneer version and outside PPZ/ZALRIRA, and only when the category exists.
        /// </summary>
        static void CreatePioneerEnviroments(ITrainingCategory categoryPVE, List<IGameEntry> entryList)
        {
            if (SVClient.instance.IsPioneerVersion)
            {
                if (categoryPVE != null)
                {
                    if (Project.Config.CurrentVersion != Project.Version.PPZ && Project.Config.CurrentVersion != Project.Version.ZALRIRA)
                    {
                        entryList.Add(new BundledGame(SectionEnum.RelaxationPractice, new TrainingCategoryFilter(categoryPVE), MainMenuNav.MMPage.PioneerEnvironments));
                    }
                }

            }
        }


        /// <summary>
        /// Adds one RelaxationPractice entry per remaining item, each requiring feedback
        /// calibration and using statistics. ItemCount is read without a null check, so the
        /// category has to exist when this generator runs.
        /// </summary>
        static void CreateEnvironments(ITrainingCategory categoryEV, List<IGameEntry> entryList)
        {
            int entryIndex = 0;
            // Becomes true when the separator item is passed, so that the next real item is
            // flagged as starting a new visual group.
            bool likelyLast = false;

            for (int i = 0; i < categoryEV.ItemCount; ++i)
            {
                ITrainingCategoryItem item = categoryEV.GetItemAt(i);

                if (!item.IsRemoved)
                {
                    if (item != categoryEV.SeparatorItem)
                    {
                        GameEntry.Flags flags = GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics;

                        // For items [A, B, separator, C]: A gets HasUpperSeparator because
                        // entryIndex is 0, B gets none, the separator sets likelyLast, and C gets
                        // HasUpperSeparator, which clears likelyLast again.
                        if (entryIndex == 0 || likelyLast)
                        {
                            flags |= GameEntry.Flags.HasUpperSeparator;

                            likelyLast = false;
                        }

                        // Items whose SessionType is exactly "Alive Environments" become
                        // ParticlePlayEnvironment entries. Every other item becomes a BundledGame
                        // with the same section, filter and flags.
                        if (item.SessionType == "Alive Environments")
                        {
                            entryList.Add(new ParticlePlayEnvironment(SectionEnum.RelaxationPractice, new TrainingCategoryFilter(item), flags));
                        }
                        else
                        {
                            entryList.Add(new BundledGame(SectionEnum.RelaxationPractice, new TrainingCategoryFilter(item), flags));
                        }

                        entryIndex += 1;
                    }
                    else
                    {
                        likelyLast = true;
                    }
                }
            }
        }

        /// <summary>
        /// Lists at most one entry: the first remaining item named "ParticleEditor". The loop
        /// breaks after it is added. A null category adds nothing.
        /// </summary>
        static void CreateParticleEditor(ITrainingCategory categoryPE, List<IGameEntry> entryList)
        {
            if (categoryPE != null)
            {
                for (int i = 0; i < categoryPE.ItemCount; ++i)
                {
                    ITrainingCategoryItem item = categoryPE.GetItemAt(i);
                    if (!item.IsRemoved)
                    {
                        // PPZ and ZALRIRA editions hide inactive items completely, separator included.
                        // Other editions still list an inactive editor, but without
                        // RequiresFeedbackCalibration.
                        if (Project.Config.CurrentVersion == Project.Version.PPZ || Project.Config.CurrentVersion == Project.Version.ZALRIRA)
                        {
                            if (!item.IsActive)
                            {
                                continue;
                            }
                        }

                        // The edition check above comes before the separator check, so in
                        // PPZ/ZALRIRA an inactive separator is skipped by the continue rather than
                        // here.
                        if (item != categoryPE.SeparatorItem)
                        {
                            if (item.Name == "ParticleEditor")
                            {
                                if (Project.Config.CurrentVersion == Project.Version.PPZ || Project.Config.CurrentVersion == Project.Version.ZALRIRA)
                                {
                                    // On macOS, PPZ/ZALRIRA still list the editor but give it no
                                    // ParticleEditor page target. The standalone variant below
                                    // adds RequiresWindowsPC instead.
                                    if (Application.platform != RuntimePlatform.OSXEditor && Application.platform != RuntimePlatform.OSXPlayer)
                                    {
                                        entryList.Add(new BundledGame(SectionEnum.RelaxationPractice, new TrainingCategoryFilter(item), MainMenuNav.MMPage.ParticleEditor));
                                    }
                                    else
                                    {
                                        entryList.Add(new BundledGame(SectionEnum.RelaxationPractice, new TrainingCategoryFilter(item)));
                                    }
                                }
                                else
                                {
                                    // In other editions the editor is a StandaloneGame built from
                                    // two address strings, with both upper and lower separators.
                                    // Feedback calibration is added only when the item is active.
                                    StandaloneGame standaloneGame = null;

                                    if (Application.platform != RuntimePlatform.OSXEditor && Application.platform != RuntimePlatform.OSXPlayer)
                                    {
                                        // Off macOS, the entry also gets the ParticleEditor page
                                        // target. An inactive item ends up with just
                                        // HasUpperSeparator | HasLowerSeparator.
                                        standaloneGame = new StandaloneGame(SectionEnum.RelaxationPractice, new TrainingCategoryFilter(item), "http://www.app-vendor.example/ParticleEditorAlive",
                                            "http://www.app-vendor.example/trial.php?M=D&amp;P=C", (item.IsActive ? GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.HasUpperSeparator | GameEntry.Flags.HasLowerSeparator : GameEntry.Flags.HasUpperSeparator | GameEntry.Flags.HasLowerSeparator), MainMenuNav.MMPage.ParticleEditor);
                                    }
                                    else
                                    {
                                        standaloneGame = new StandaloneGame(SectionEnum.RelaxationPractice, new TrainingCategoryFilter(item), "http://www.app-vendor.example/ParticleEditorAlive",
                                            "http://www.app-vendor.example/trial.php?M=D&amp;P=C", (item.IsActive ? GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.RequiresWindowsPC | GameEntry.Flags.HasUpperSeparator | GameEntry.Flags.HasLowerSeparator : GameEntry.Flags.HasUpperSeparator | GameEntry.Flags.HasLowerSeparator));
                                    }

                                    // When a device named "GP8" exists, the entry gets three
                                    // channels in this order: the active user's feedback channel,
                                    // then "HRV", then "SCL". Otherwise FeedbackChannelSet is left
                                    // unassigned.
                                    if (SVClient.instance.DeviceExists("GP8"))
                                    {
                                        standaloneGame.FeedbackChannelSet = new FeedbackChannelHandleSet(new FeedbackChannelHandle(ActiveUser.instance.Feedback));
                                        standaloneGame.FeedbackChannelSet.Add(new FeedbackChannelHandle("HRV"));
                                        standaloneGame.FeedbackChannelSet.Add(new FeedbackChannelHandle("SCL"));
                                    }

                                    entryList.Add(standaloneGame);
                                }

                                // Stops at the first "ParticleEditor" item, so any later item with
                                // the same name is ignored.
                                break;
                            }
                        }


                    }

                }
            }
        }

        /// <summary>
        /// Adds one Dreamscapes entry in TrainingGames, with every flag set, for the first
        /// remaining non-separator item named "Dreamscapes". If no such item exists, nothing is
        /// added. The category must be non-null because its ItemCount is read directly.
        /// </summary>
        static void CreateDreamscapes(ITrainingCategory categoryDS, List<IGameEntry> entryList)
        {
            for (int i = 0; i < categoryDS.ItemCount; ++i)
            {
                ITrainingCategoryItem item = categoryDS.GetItemAt(i);

                if (!item.IsRemoved)
                {
                    if (item != categoryDS.SeparatorItem)
                    {
                        if (item.Name == "Dreamscapes")
                        {
                            GameEntries.Dreamscapes dreamscapes = new Dreamscapes(SectionEnum.TrainingGames, new TrainingCategoryFilter(item), GameEntry.Flags.All);

                            entryList.Add(dreamscapes);

                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Chooses between a basic fallback list and the full Arcade entries. The choice depends on
        /// how many active "Arcade" items exist and on the registration status of the arcade field
        /// that Entries creates for the whole category before any generator runs.
        /// </summary>
        static void CreateArcade(ITrainingCategory categoryAA, List<IGameEntry> entryList)
        {

            // Counts the items that are not removed, not the separator, have DisplayName "Arcade"
            // and are active. The count decides which branch below runs.
            int actualCount = 0;

            for (int i = 0; i < categoryAA.ItemCount; ++i)
            {
                ITrainingCategoryItem item = categoryAA.GetItemAt(i);

                if (!item.IsRemoved)
                {
                    if (item != categoryAA.SeparatorItem)
                    {
                        if (item.DisplayName == "Arcade")
                        {
                            if (item.IsActive)
                            {
                                actualCount++;
                            }
                        }
                    }
                }
            }

            // With no active Arcade items, or an unregistered arcade product, only the basic games
            // are offered: Match3 and XRacer. Each is added only if found, not removed and active,
            // with calibration and statistics flags.
            if (actualCount == 0 || arcade.ProductStatus == ProductStatus.NotRegistered)
            {
                ITrainingCategoryItem item = categoryAA.FindItem("Match3");

                if (item != null)
                {
                    if (!item.IsRemoved)
                    {
                        if (item.IsActive)
                        {
                            GameEntries.ArcadeMatch3Basic arcadeMatch3Basic = new ArcadeMatch3Basic(new TrainingCategoryFilter(item), GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics);

                            entryList.Add(arcadeMatch3Basic);
                        }
                    }
                }

                // XRacer is checked independently of Match3, so the fallback can add zero, one or
                // two entries.
                item = categoryAA.FindItem("XRacer");

                if (item != null)
                {
                    if (!item.IsRemoved)
                    {
                        if (item.IsActive)
                        {
                            GameEntries.XRacer xRacer = new XRacer(new TrainingCategoryFilter(item), GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics);

                            entryList.Add(xRacer);
                        }
                    }
                }
            }
            else
            {

                // Separator bookkeeping here follows the same scheme as CreateEnvironments, but
                // only for items whose DisplayName is "Arcade".
                int entryIndex = 0;
                bool likelyLast = false;

                for (int i = 0; i < categoryAA.ItemCount; ++i)
                {
                    ITrainingCategoryItem item = categoryAA.GetItemAt(i);

                    if (!item.IsRemoved)
                    {
                        if (item.DisplayName == "Arcade")
                        {
                            GameEntries.Arcade arcade = null;
                            // With exactly one active Arcade item, a single entry with every flag
                            // set is added for the first item that is active and not the
                            // separator, and the loop stops there.
                            if (actualCount == 1)
                            {
                                if (item != categoryAA.SeparatorItem && item.IsActive)
                                {
                                    arcade = new Arcade(SectionEnum.TrainingGames, new TrainingCategoryFilter(item), GameEntry.Flags.All);

                                    entryList.Add(arcade);

                                    break;
                                }
                            }
                            else
                            {
                                // The DisplayName check comes first, so the separator sets
                                // likelyLast only when its DisplayName is also "Arcade".
                                if (item == categoryAA.SeparatorItem)
                                {
                                    likelyLast = true;
                                }
                                else
                                {
                                    // With two or more active Arcade items, every non-removed
                                    // Arcade item gets an entry, whether it is active or not. For
                                    // example, three Arcade items with none removed give three
                                    // entries, and only the first (plus any item after an Arcade
                                    // separator) has HasUpperSeparator.
                                    GameEntry.Flags flags = GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics;

                                    if (entryIndex == 0 || likelyLast)
                                    {
                                        flags |= GameEntry.Flags.HasUpperSeparator;

                                        likelyLast = false;
                                    }

                                    arcade = new Arcade(SectionEnum.TrainingGames, new TrainingCategoryFilter(item), flags);

                                    entryList.Add(arcade);

                                    entryIndex += 1;
                                }

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds nothing on macOS, whether in the player or the editor. Elsewhere it adds one VR
        /// entry with every flag set for the first remaining item named "VR".
        /// </summary>
        static void CreateVR(ITrainingCategory categoryVR, List<IGameEntry> entryList)
        {
            if ((Application.platform == RuntimePlatform.OSXPlayer) || (Application.platform == RuntimePlatform.OSXEditor))
                return;

            for (int i = 0; i < categoryVR.ItemCount; ++i)
            {
                ITrainingCategoryItem item = categoryVR.GetItemAt(i);

                if (!item.IsRemoved)
                {
                    if (item != categoryVR.SeparatorItem)
                    {
                        if (item.Name == "VR")
                        {
                            GameEntries.VR vr = new VR(SectionEnum.TrainingGames, new TrainingCategoryFilter(item), GameEntry.Flags.All);

                            entryList.Add(vr);

                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds one DualDriveII entry in TrainingGames with every flag set, for the first remaining
        /// non-separator item named "DualDriveII", then stops.
        /// </summary>
        static void CreateDualDriveII(ITrainingCategory categoryDD2, List<IGameEntry> entryList)
        {
            for (int i = 0; i < categoryDD2.ItemCount; ++i)
            {
                ITrainingCategoryItem item = categoryDD2.GetItemAt(i);

                if (!item.IsRemoved)
                {
                    if (item != categoryDD2.SeparatorItem)
                    {
                        if (item.Name == "DualDriveII")
                        {
                            GameEntries.DualDriveII dualDriveII = new DualDriveII(SectionEnum.TrainingGames, new TrainingCategoryFilter(item), GameEntry.Flags.All);

                            entryList.Add(dualDriveII);

                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds one BundledGame per listed item in TrainingGames. The item tracked by DualDrive
        /// also gets a two-channel feedback set and two-person mode.
        /// </summary>
        static void CreateGames(ITrainingCategory categoryGM, List<IGameEntry> entryList)
        {
            ITrainingCategoryManager sv = SVClient.instance;
            FeedbackChannelHandleSet setFC = null;

            // The two-channel set is built only when the active user's feedback class is found, is
            // active and has more than one channel. For example, a class with three channels uses
            // ChannelNumbers[0] and [1]. With one channel, setFC stays null.
            FeedbackClass fcGSR = SVClient.instance.FindFeedbackClass(ActiveUser.instance.Feedback);

            if (fcGSR != null && SVClient.instance.IsFeedbackClassActive(fcGSR.Name) && fcGSR.ChannelCount > 1)
            {
                setFC = new FeedbackChannelHandleSet(new FeedbackChannelHandle(fcGSR.Name, (FeedbackChannelNumberId)fcGSR.ChannelNumbers[0]),
                                                     new FeedbackChannelHandle(fcGSR.Name, (FeedbackChannelNumberId)fcGSR.ChannelNumbers[1]));
            }

            int entryIndex = 0;
            bool likelyLast = false;

            for (int i = 0; i < categoryGM.ItemCount; ++i)
            {
                ITrainingCategoryItem item = categoryGM.GetItemAt(i);

                if (!item.IsRemoved)
                {
                    // Active items always pass. Inactive items pass unless they are the separator
                    // or are named "HL2". So an inactive separator neither adds an entry nor sets
                    // likelyLast.
                    if (item.IsActive || (item != categoryGM.SeparatorItem && item.Name != "HL2"))
                    {
                        if (item != categoryGM.SeparatorItem)
                        {
                            GameEntry.Flags flags = GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics;

                            if (entryIndex == 0 || likelyLast)
                            {
                                flags |= GameEntry.Flags.HasUpperSeparator;

                                likelyLast = false;
                            }

                            FeedbackChannelHandleSet tempFC = null;

                            // A fresh DualDrive is created for each item and given the shared
                            // category manager, so that its TrainingCategoryItem can be compared
                            // with the current item.
                            DualDrive dd = new DualDrive();

                            dd.TrainingCategoryManager = sv;

                            if (dd.TrainingCategoryItem != item)
                            {
                                dd.AutoPilotEnabled = true;
                            }

                            // Only the item matching the DualDrive's TrainingCategoryItem gets
                            // setFC and SupportsTwoPersonMode. That match is made by reference.
                            if (dd.TrainingCategoryItem == item)
                            {
                                tempFC = setFC;

                                flags |= GameEntry.Flags.SupportsTwoPersonMode;
                            }


                            BundledGame bundledGames = new BundledGame(SectionEnum.TrainingGames, new TrainingCategoryFilter(item), flags);
                            // For every other item tempFC stays null, so their FeedbackChannelSet
                            // is explicitly null.
                            bundledGames.FeedbackChannelSet = tempFC;

                            entryList.Add(bundledGames);

                            entryIndex += 1;
                        }
                        else
                        {
                            likelyLast = true;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Adds one BundledGame per remaining mini-game item, with calibration and statistics
        /// flags. HasUpperSeparator is set on the first entry and on the first entry after the
        /// separator, as in CreateEnvironments.
        /// </summary>
        static void CreateMiniGames(ITrainingCategory categoryMG, List<IGameEntry> entryList)
        {
            int entryIndex = 0;
            bool likelyLast = false;

            for (int i = 0; i < categoryMG.ItemCount; ++i)
            {
                ITrainingCategoryItem item = categoryMG.GetItemAt(i);

                if (!item.IsRemoved)
                {
                    if (item != categoryMG.SeparatorItem)
                    {
                        GameEntry.Flags flags = GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics;

                        if (entryIndex == 0 || likelyLast)
                        {
                            flags |= GameEntry.Flags.HasUpperSeparator;

                            likelyLast = false;
                        }

                        entryList.Add(new BundledGame(SectionEnum.TrainingGames, new TrainingCategoryFilter(item), flags));

                        entryIndex += 1;


                    }
                    else
                    {
                        likelyLast = true;
                    }
                }
            }

        }

        /// <summary>
        /// Adds a single CoachGame with every flag set for the first remaining item named
        /// "SpoonBending". The entry points at the SpoonBendingGame page instead of a main menu
        /// page.
        /// </summary>
        static void CreateSpoonBending(ITrainingCategory categorySB, List<IGameEntry> entryList)
        {
            for (int i = 0; i < categorySB.ItemCount; ++i)
            {
                ITrainingCategoryItem item = categorySB.GetItemAt(i);

                if (!item.IsRemoved)
                {
                    if (item != categorySB.SeparatorItem)
                    {
                        if (item.Name == "SpoonBending")
                        {
                            CoachGame coachGame = new CoachGame(SectionEnum.TrainingGames, new TrainingCategoryFilter(item), GameEntry.Flags.All, PageNav.Page.SpoonBendingGame);

                            entryList.Add(coachGame);

                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists at most one entry, for the first remaining item named "InnerTube". A null category
        /// adds nothing. Unlike the particle editor, no macOS distinction is made.
        /// </summary>
        static void CreateInnerTube(ITrainingCategory categoryIT, List<IGameEntry> entryList)
        {
            if (categoryIT != null)
            {
                for (int i = 0; i < categoryIT.ItemCount; ++i)
                {
                    ITrainingCategoryItem item = categoryIT.GetItemAt(i);

                    if (!item.IsRemoved)
                    {
                        // As with the particle editor, PPZ/ZALRIRA drop inactive items. Other editions
                        // list the standalone game and add calibration only when the item is
                        // active.
                        if (Project.Config.CurrentVersion == Project.Version.PPZ || Project.Config.CurrentVersion == Project.Version.ZALRIRA)
                        {
                            if (!item.IsActive)
                            {
                                continue;
                            }
                        }

                        if (item != categoryIT.SeparatorItem)
                        {
                            if (item.Name == "InnerTube")
                            {
                                if (Project.Config.CurrentVersion == Project.Version.PPZ || Project.Config.CurrentVersion == Project.Version.ZALRIRA)
                                {
                                    // In PPZ/ZALRIRA it is a BundledGame with the InnerTube page
                                    // target and no explicit flags.
                                    entryList.Add(new BundledGame(SectionEnum.TrainingGames, new TrainingCategoryFilter(item), MainMenuNav.MMPage.InnerTube));
                                }
                                else
                                {
                                    // Elsewhere it is a StandaloneGame with both separators and
                                    // the InnerTube page target. Feedback calibration is added
                                    // only when the item is active.
                                    StandaloneGame standaloneGame = new StandaloneGame(SectionEnum.TrainingGames, new TrainingCategoryFilter(item), "http://www.app-vendor.example/InnerTubeAlive",
                                        "http://www.app-vendor.example/trial.php?M=D&amp;P=B", item.IsActive ? GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.HasUpperSeparator | GameEntry.Flags.HasLowerSeparator : GameEntry.Flags.HasUpperSeparator | GameEntry.Flags.HasLowerSeparator, MainMenuNav.MMPage.InnerTube);

                                    // The same three-channel set as the particle editor is
                                    // attached when a "GP8" device exists.
                                    if (SVClient.instance.DeviceExists("GP8"))
                                    {
                                        standaloneGame.FeedbackChannelSet = new FeedbackChannelHandleSet(new FeedbackChannelHandle(ActiveUser.instance.Feedback));
                                        standaloneGame.FeedbackChannelSet.Add(new FeedbackChannelHandle("HRV"));
                                        standaloneGame.FeedbackChannelSet.Add(new FeedbackChannelHandle("SCL"));
                                    }

                                    entryList.Add(standaloneGame);
                                }

                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds either two JetSki entries or one, depending on whether the item is active, the
        /// product version is at least 2.2 and the product is registered. Only the first "JetSki"
        /// item is considered.
        /// </summary>
        static void CreateJetSki(ITrainingCategory categoryJS, List<IGameEntry> entryList)
        {
            // JetSki is never listed in PPZ/ZALRIRA. jetSkiProduct must already be set by Entries,
            // because its Version and Status are read here.
            if (Project.Config.CurrentVersion != Project.Version.PPZ && Project.Config.CurrentVersion != Project.Version.ZALRIRA)
            {
                // Stays null when the product reports no version string or when the string cannot
                // be parsed. The parse error is only logged.
                Version currentVersion = null;

                if (!string.IsNullOrEmpty(jetSkiProduct.Version))
                {
                    try
                    {
                        currentVersion = new Version(jetSkiProduct.Version);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e.Message);
                    }
                }

                // CompareTo returning 0 or 1 means the version is at least 2.2. For example, "2.1"
                // gives -1 (false), "2.2" gives 0 (true), and "2.2.1" gives 1 because a set build
                // number ranks above an unset one. A null version counts as false.
                bool greaterThanOrEqualTo22 = currentVersion != null && currentVersion.CompareTo(new Version(2, 2)) > -1;

                for (int i = 0; i < categoryJS.ItemCount; ++i)
                {
                    ITrainingCategoryItem item = categoryJS.GetItemAt(i);

                    if (!item.IsRemoved)
                    {
                        if (item != categoryJS.SeparatorItem)
                        {
                            if (item.Name == "JetSki")
                            {
                                // The two entries differ in their last argument (true, then
                                // false). Only the first one starts a group with
                                // HasUpperSeparator, so the pair shows as one block.
                                if (item.IsActive && greaterThanOrEqualTo22 && jetSkiProduct.Status == ProductStatus.Registered)
                                {
                                    entryList.Add(new JetSkiGame(SectionEnum.TrainingGames, new TrainingCategoryFilter(item), (item.IsActive ? GameEntry.Flags.RequiresFeedbackCalibration : GameEntry.Flags.None) | GameEntry.Flags.RequiresWindowsPC | GameEntry.Flags.HasUpperSeparator, true));

                                    entryList.Add(new JetSkiGame(SectionEnum.TrainingGames, new TrainingCategoryFilter(item), (item.IsActive ? GameEntry.Flags.RequiresFeedbackCalibration : GameEntry.Flags.None) | GameEntry.Flags.RequiresWindowsPC, false));
                                }
                                else
                                {
                                    // Otherwise a single entry with both separators,
                                    // RequiresWindowsPC and a null last argument is added.
                                    // Calibration is included only for an active item.
                                    entryList.Add(new JetSkiGame(SectionEnum.TrainingGames, new TrainingCategoryFilter(item), (item.IsActive ? GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.HasUpperSeparator | GameEntry.Flags.HasLowerSeparator : GameEntry.Flags.HasUpperSeparator | GameEntry.Flags.HasLowerSeparator) | GameEntry.Flags.RequiresWindowsPC, null));
                                }

                                break;
                            }
                        }
                    }

                }

            }
        }

        /// <summary>
        /// The media player appears only outside PPZ/ZALRIRA and not on macOS. Only the first matching
        /// item is used.
        /// </summary>
        static void CreateMediaPlayer(ITrainingCategory categoryMP, List<IGameEntry> entryList)
        {
            if (Project.Config.CurrentVersion != Project.Version.PPZ && Project.Config.CurrentVersion != Project.Version.ZALRIRA)
            {
                if (Application.platform != RuntimePlatform.OSXEditor && Application.platform != RuntimePlatform.OSXPlayer)
                {
                    for (int i = 0; i < categoryMP.ItemCount; ++i)
                    {
                        ITrainingCategoryItem item = categoryMP.GetItemAt(i);

                        if (!item.IsRemoved)
                        {
                            if (Project.Config.CurrentVersion != Project.Version.PPZ && Project.Config.CurrentVersion != Project.Version.ZALRIRA)
                            {
                                if (item != categoryMP.SeparatorItem)
                                {
                                    if (item.Name == "MediaPlayer")
                                    {
                                        // The media player entry is built without flags or a page
                                        // target.
                                        entryList.Add(new MediaPlayer(SectionEnum.TrainingGames, new TrainingCategoryFilter(item)));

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
		/// Built lazily on the first read and cached in entries. It keeps returning null until
		/// SVClient is connected and neither the JetSki nor the arcade product status is Pending,
		/// so callers have to poll, typically through IsReady.
		/// </summary>
		static IGameEntry[] Entries
		{
			get
			{
				if (entries == null)
				{
				    // Without a connected client, nothing is built and entries stays as it is.
				    var sv = (SVClient.instance != null && SVClient.instance.IsConnected()) ? SVClient.instance : null;
					if (sv != null)
                    {
                        ITrainingCategory categoryJS = sv.FindCategory("JetSki");

                        if (Project.Config.CurrentVersion != Project.Version.PPZ && Project.Config.CurrentVersion != Project.Version.ZALRIRA)
                        {
                            // Product information for JetSki is requested once, by the DisplayName
                            // of the "JetSki" item, and kept until Clear. That item has to exist
                            // in the JetSki category.
                            if (jetSkiProduct == null)
                            {
                                SVClient.instance.RequestProductInformation(categoryJS.FindItem("JetSki").DisplayName);

                                jetSkiProduct = SVClient.instance.GetProduct(categoryJS.FindItem("JetSki").DisplayName);
                            }

                            // While the JetSki status is Pending, the getter returns the current
                            // cache without building, so the next read checks again.
                            if (jetSkiProduct.Status == ProductStatus.Pending)
                            {
                                return entries;
                            }
                        }

                        ITrainingCategory categoryAA = sv.FindCategory("Arcade");

                        // This whole-category Arcade object exists only to supply ProductStatus.
                        // CreateArcade reads it later, so it has to be created before the
                        // generators run.
                        if (arcade == null)
                        {
                            arcade = new Arcade(SectionEnum.TrainingGames, new TrainingCategoryFilter(categoryAA), GameEntry.Flags.HasUpperSeparator | GameEntry.Flags.HasLowerSeparator | GameEntry.Flags.UsesStatistics);
                        }

                        if (arcade.ProductStatus == ProductStatus.Pending)
                        {
                            return entries;
                        }

                        List<IGameEntry> entryList = new List<IGameEntry>();

                        // The order of categoriesOrder sets the order of entries in the menu. A
                        // name without a generator is skipped, and FindCategory may hand a
                        // generator a null category.
                        foreach (string categoryName in categoriesOrder)
                        {
                            ITrainingCategory category = sv.FindCategory(categoryName);
                            if (entriesGenerator.ContainsKey(categoryName))
                            {
                                entriesGenerator[categoryName](category, entryList);
                            }
                        }

                        // The array is cached only when the whole build completes. Any later read
                        // returns it unchanged until Clear or UpdateTrainingCategories replaces
                        // it.
                        entries = entryList.ToArray();
                    }

                }

                return entries;
			}
		}
        
        /// <summary>
        /// Reading this property triggers the build in Entries, so checking readiness can also
        /// start the product requests.
        /// </summary>
        public static bool IsReady
        {
            get { return Entries != null; }
            private set { }
        }

        /// <summary>
        /// Resets every cache, including the JetSki product and the arcade object. The next read of
        /// Entries therefore requests product information again and rebuilds every entry.
        /// </summary>
        public static void Clear() 
        {
            entries = null;
            sectionGameEntries = null;
            jetSkiProduct = null;
            arcade = null;
        }

        /// <summary>
        /// Returns a new list on each call, so callers can change it without affecting the cache.
        /// Before the build completes it is empty rather than null.
        /// </summary>
        public static List<IGameEntry> All
		{
			get
			{
				if (IsReady == false)
					return new List<IGameEntry>();

				return new List<IGameEntry>(Entries);
			}
		}

		/// <summary>
		/// On the first call after a build, groups entries by their Section, keeping array order
		/// inside each group. The result is returned null when nothing is built yet or when the
		/// section has no entries.
		/// </summary>
		public static List<IGameEntry> GetBySection(SectionEnum section)
		{
			if (IsReady && sectionGameEntries == null)
			{
				sectionGameEntries = new Dictionary<SectionEnum, List<IGameEntry>>();

                // For example, entries in sections [RelaxationPractice, TrainingGames,
                // RelaxationPractice] give two lists: RelaxationPractice with entries 0 and 2, and
                // TrainingGames with entry 1.
                for (int i = 0; i < entries.Length; ++i)
                {
                    List<IGameEntry> sectionList = null;

                    if (!sectionGameEntries.TryGetValue(entries[i].Section, out sectionList))
                    {
                        sectionList = new List<IGameEntry>();

                        sectionGameEntries.Add(entries[i].Section, sectionList);
                    }

                    sectionList.Add(entries[i]);
                }
			}

			if (sectionGameEntries != null)
			{
                List<IGameEntry> sectionList = null;

                // TryGetValue leaves sectionList null for a missing section, so a caller cannot
                // tell an empty section from an unbuilt cache.
                sectionGameEntries.TryGetValue(section, out sectionList);

                return sectionList;
			}
            else
			    return null;
		}

        /// <summary>
        /// Rebuilds the entry array in categoriesOrder order. Categories present in the given
        /// dictionary are regenerated through entriesGenerator. For any category that is absent,
        /// the current entries whose filter category has that name are kept.
        /// </summary>
        public static void UpdateTrainingCategories(TeldeTix.Collections.IReadOnlyDictionary<string, ITrainingCategory> categories)
        {
            List<IGameEntry> entryList = new List<IGameEntry>();

            foreach(string categoryName in categoriesOrder)
            {
                ITrainingCategory category = null;
                if (categories.TryGetValue(categoryName, out category))
                {
                    if (entriesGenerator.ContainsKey(categoryName))
                    {
                        entriesGenerator[categoryName](category, entryList);
                    }
                }
                else
                {
                    // Kept entries are matched by category name and keep their original relative
                    // order. This step reads the existing entries array.
                    foreach(var entry in entries.Where( e=> e.TrainingCategoryFilter.TrainingCategory.Name == categoryName))
                    {
                        entryList.Add(entry);
                    }
                }
            }

            entries = entryList.ToArray();
            // The grouping is dropped so that the next GetBySection call regroups the new array.
            // jetSkiProduct and arcade are left as they were.
            sectionGameEntries = null;
        }

    }

    #endregion GameEntries
}
