/*
 * Drives the main menu page of a Unity immediate-mode GUI. PassUpdate advances a load state
 * machine (Unknown, InitializingGameEntries, Loading, Main) and handles dialog answers, while
 * PassOnGUIPage draws the sections, their popups and the dropdown buttons on each GUI pass.
 * Refresh rebuilds the feedback and heart-rate source dropdowns, clears the game entries and
 * resets the state. Once entries and the feedback dropdown are ready, RequestStatisticsFromServer
 * asks the server for per-section statistics, and Main is reached only after every response is in.
 * All controls share GUI.enabled and Event.current, so drawing order decides which control
 * receives input, and the server's run mode chooses between normal menus, a read-only review and
 * two chooser modes.
 */
using TeldeTix;
using TeldeTix.SessionStatistics;
using TeldeTix.Collections;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.UnityEngine;
using UnityEngine;
using System.Collections.Generic;
using System;
using RunMode = SVClient.RunMode;

public partial class MMPageMainMenu : MMPageBase {
	/// <summary>
	/// Draws one immediate-mode pass. The dropdown buttons are drawn inert first, with
	/// AcceptsUserInput false. They are drawn again with input only when no section popup is open,
	/// so an open popup takes the clicks while those controls stay visible.
	/// </summary>
	public override void PassOnGUIPage() {
		// Until PassUpdate reaches a drawable state, only the loading message is shown.
		if (currentSection == PageSection.Loading || currentSection == PageSection.Unknown || currentSection == PageSection.InitializingGameEntries) {
			GUI.Label(loadingMessageRect, loadingMessage, chooserModeTextStyle.Internal);
		} else {
			// Without a connected client the menu behaves as in Normal mode.
			SVClient.RunMode mode = RunMode.Normal;
			
			if (SVClient.instance != null && SVClient.instance.IsConnected()) {
				mode = SVClient.instance.GetRunMode();
			}

			// The encouragement label is hidden only in Review mode when there is no feedback
			// dropdown.
			if (mode != RunMode.Review || feedbackButton != null) {
				GUI.Label(encouragementLabelRect, SVClient.instance.GetEncouragementText(), encouragementStyle.Internal);
			}
			
			// Saved so that later controls can be handed the original event after an earlier
			// control has marked it Used.
			EventType eventType = Event.current.type;
			
			showSuggestionButton.AcceptsUserInput = false;
			showSuggestionButton.OnGUI();
			
			ITrainingCategoryManager categoryManager = SVClient.instance;
			
			switch (mode) {
				case RunMode.Normal:
				case RunMode.Review:
					// NOP
					break;
				// Chooser modes draw everything disabled by default; only the chooser's own
				// section is re-enabled further down.
				default:
					GUI.Label(chooserModeTextRect, chooserModeText, chooserModeTextStyle.Internal);
					GUI.enabled = false;
					// oldRunMode is updated at the end of each pass, so the items are rewritten
					// once when a chooser mode is entered, not on every pass. Each non-separator
					// item outside the wanted category gets the Disabled style, loses its usage
					// text and gets an empty sub-popup, so it leads nowhere.
					if (oldRunMode == null || mode != oldRunMode.Value) {
						if (mode == RunMode.MiniGamesChooser) {
							ITrainingCategory gameCat = categoryManager.FindCategory("MiniGames");
							
							for (int i = 0; i < section[(int)SectionEnum.Games].popup.items.Length; i++) {
								if (!section[(int)SectionEnum.Games].popup.items[i].isSeparator) {
									if (section[(int)SectionEnum.Games].popup.items[i].gameEntry == null || section[(int)SectionEnum.Games].popup.items[i].gameEntry.TrainingCategoryFilter.TrainingCategory != gameCat) {
										section[(int)SectionEnum.Games].popup.items[i].style = ItemStyle.Disabled;
										section[(int)SectionEnum.Games].popup.items[i].usageText = null;
										section[(int)SectionEnum.Games].popup.items[i].popup = new PopupMenu();
									}
								}
							}
						}
						else if (mode == RunMode.EnvironmentsChooser) {
							ITrainingCategory envCat = categoryManager.FindCategory("Environments");
							
							for (int i = 0; i < section[(int)SectionEnum.Alive].popup.items.Length; i++) {
								if (!section[(int)SectionEnum.Alive].popup.items[i].isSeparator) {
									// Besides items outside the environments category, an item
									// whose full filter has this particular display name is
									// disabled too.
									if (section[(int)SectionEnum.Alive].popup.items[i].gameEntry == null || section[(int)SectionEnum.Alive].popup.items[i].gameEntry.TrainingCategoryFilter.TrainingCategory != envCat || (section[(int)SectionEnum.Alive].popup.items[i].gameEntry.TrainingCategoryFilter.IsFull && section[(int)SectionEnum.Alive].popup.items[i].gameEntry.TrainingCategoryFilter.TrainingCategoryItem.DisplayName == "Limbus")) {
										section[(int)SectionEnum.Alive].popup.items[i].style = ItemStyle.Disabled;
										section[(int)SectionEnum.Alive].popup.items[i].usageText = null;
										section[(int)SectionEnum.Alive].popup.items[i].popup = new PopupMenu();
									}
								}
							}
						}
					}
					break;
			}

			// Index of the section whose popup was left open by the previous pass;
			// SectionEnum.Count means none is open.
			SectionEnum currentGroup = SectionEnum.Count;

			for (int i = 0; i < section.Length; i++) {
				if (section[i].button.active && section[i].popup.visible) {
					currentGroup = (SectionEnum)i;
					break;
				}
			}
			
			for (int groupNum = 0; groupNum < section.Length; groupNum++) {
				SectionEnum group = (SectionEnum)groupNum;
				
				if (section[groupNum].button.active) {
					bool extraComplex = false;

					// While Game.IsOpening every section is drawn disabled. In a chooser mode the
					// matching section is drawn enabled, and extraComplex restores the disabled
					// state right after it.
					if (Game.IsOpening) {
						GUI.enabled = false;
					}
					else if ((group == SectionEnum.Alive && mode == RunMode.EnvironmentsChooser) || (group == SectionEnum.Games && mode == RunMode.MiniGamesChooser)) {
						GUI.enabled = true;
						extraComplex = true;
					}
				
					GUI.Box(section[groupNum].thumbRect, "", section[groupNum].style);
					
					// A section button can be clicked only when no popup is open; otherwise it is
					// drawn as a box without button behaviour.
					if (currentGroup == SectionEnum.Count && (!section[groupNum].itemsRectAdjusted || !section[groupNum].popup.visible)) {
						section[groupNum].button.GUIButton();
					} else {
						section[groupNum].button.GUIButtonAsBox();
					}
					
					GUI.DrawTexture(section[groupNum].hrvRect, sectionHRV);
					GUI.DrawTexture(section[groupNum].usageRect, sectionUsage);
					
					GUI.Label(section[groupNum].hrvTextRect, section[groupNum].hrvText, sectionHRVStyle.Internal);
					GUI.Label(section[groupNum].hrvLast3TextRect, section[groupNum].hrvLast3Text, sectionHRVLast3Style.Internal);
					GUI.Label(section[groupNum].usageTextRect, section[groupNum].usageText, sectionUsageStyle.Internal);
				
					if (extraComplex) {
						GUI.enabled = false;
					}
				}
			}
				
			// newCurrentSection ends as the index of the popup to draw this pass, or
			// section.Length for none. Example: with three sections and the mouse over the second
			// button it becomes 1; with no hover and no visible popup it stays 3.
			int newCurrentSection = section.Length;
			bool inComplex = false;

			for (int i = 0; i < section.Length; i++) {
				SectionEnum groupNum = (SectionEnum)i;
				
				// A disabled GUI in Normal or Review mode closes every popup.
				if (!GUI.enabled && (mode == RunMode.Normal || mode == RunMode.Review)) {
					section[i].popup.visible = false;
				} else if (Game.IsOpening) {
					section[i].popup.visible = false;
				} else if (!section[i].button.active) {
					section[i].popup.visible = false;
				} else {
					// In a chooser mode the chooser's section popup is forced open and inComplex
					// is set; every other section is closed and skipped, so only that section can
					// be used.
					if ((groupNum == SectionEnum.Alive && mode == RunMode.EnvironmentsChooser) || (groupNum == SectionEnum.Games && mode == RunMode.MiniGamesChooser)) {
						section[i].popup.visible = true;
						inComplex = true;
					} else if (mode == RunMode.EnvironmentsChooser || mode == RunMode.MiniGamesChooser) {
						section[i].popup.visible = false;
						continue;
					}
					// Hovering opens a popup, and a popup already visible stays open. The first
					// visible one wins and the loop stops there.
					if (section[i].button.Over()) {
						section[i].popup.visible = true;
					}
					if (section[i].popup.visible) {
						newCurrentSection = i;
						break;
					}
				}
			}
			
			// Inert renders of the dropdown buttons. Each first restores the saved event type,
			// because a previous control may have consumed the event.
			if (heartRateSourceButton != null) {
				if (Event.current.type == EventType.Used) {
					Event.current.type = eventType;
				}
			
				heartRateSourceButton.AcceptsUserInput = false;
				heartRateSourceButton.Render();
			}
			
			if (user2HeartRateSourceButton != null) {
				if (Event.current.type == EventType.Used) {
					Event.current.type = eventType;
				}
			
				user2HeartRateSourceButton.AcceptsUserInput = false;
				user2HeartRateSourceButton.Render();
			}
			
			if(difficultyLevelsButton != null) {
				if (Event.current.type == EventType.Used) {
					Event.current.type = eventType;
				}
			
				difficultyLevelsButton.AcceptsUserInput = false;
				difficultyLevelsButton.Render();
			}
			
			if (feedbackButton != null) {
				if (Event.current.type == EventType.Used) {
					Event.current.type = eventType;
				}
			
				feedbackButton.AcceptsUserInput = false;
				feedbackButton.Render();
			}
			
			// Re-enables the GUI so the chooser popup drawn below accepts input while the rest of
			// the page stays disabled.
			if (inComplex) {
				GUI.enabled = true;
			}
			
			// Reacts only to a change of the shown popup, so the workshop list is requested once
			// each time popup 0 opens, not on every pass.
			if (shownPopupIndex != newCurrentSection) {
				shownPopupIndex = newCurrentSection;
				
				if (shownPopupIndex == 0) {
					Singleton<CustomWorkshops>.Instance.RequestListOfWorkshops();
				}
			}
			
			if (newCurrentSection < section.Length) {
				if (Event.current.type == EventType.Used) {
					Event.current.type = eventType;
				}
			
				if (!section[newCurrentSection].itemsRectAdjusted) {
					GUI.DrawTexture(section[newCurrentSection].itemsTopRect, itemsBackgroundTop);
				}
			
				// The popup is prerendered as hovered while in a chooser or while the mouse is on
				// its button. In Review it is rendered read-only, and any selection is ignored.
				PrerenderPopup(ref section[newCurrentSection].popup, inComplex || section[newCurrentSection].button.Over());
				
				IGameEntry selectedGameEntry = RenderPopup(ref section[newCurrentSection].popup, mode == RunMode.Review);

				if (selectedGameEntry != null && mode != RunMode.Review) {
					HandleGameEntrySelection(selectedGameEntry, true);
				}
			}
			
			// The suggestion button gets input only when no section popup is open. Each dropdown
			// below can clear this flag when it has just selected an item or still shows its list,
			// so one click is not handled twice.
			bool shouldEnableInGUI = newCurrentSection >= section.Length;
			bool difficultyChanged = false;
			if (difficultyLevelsButton != null && newCurrentSection >= section.Length) {
				if (Event.current.type == EventType.Used) {
					Event.current.type = eventType;
				}

				difficultyLevelsButton.AcceptsUserInput = true;
				// Items were added with the level name as their value, so the selection is a
				// string converted back to a DifficultyLevel.
				object selectedItem = difficultyLevelsButton.Render().AsActiveItem();
				
				if (selectedItem != null) {
					ActiveUser.DifficultyLevel newDifficulty = (ActiveUser.DifficultyLevel)(string)selectedItem;

					if (newDifficulty.IsValid && newDifficulty != ActiveUser.instance.CurrentDifficultyLevel) {
						// A switch between a level named with "Smoothness" and the coherence-named
						// level sets difficultyChanged. So does any new level while coherence is
						// in use with one of the four listed feedbacks. Either case triggers a
						// full Refresh at the end of this pass.
						if ((ActiveUser.instance.CurrentDifficultyLevel.Name.Contains("Smoothness") && newDifficulty.Name.Contains("HeartMath Coherence")) || (ActiveUser.instance.CurrentDifficultyLevel.Name.Contains("HeartMath Coherence") && newDifficulty.Name.Contains("Smoothness"))) {
							difficultyChanged = true;
						}

						ActiveUser.instance.CurrentDifficultyLevel = newDifficulty;
						difficultyLevelsButton.Title = TeldeTix.Project.Config.Current.SmoothnessWordingCapitalized + " Difficulty: " + ActiveUser.instance.CurrentDifficultyLevel.Name;
						
						if (ActiveUser.instance.IsUsingCoherence()) {
							if (ActiveUser.instance.Feedback == "Valence" || ActiveUser.instance.Feedback == "HRVAutoRanged" || ActiveUser.instance.Feedback == "HRVRaw" || ActiveUser.instance.Feedback == "HRHFOverOther") {
								// need to change feedback for difficulty update
								difficultyChanged = true;
							}
						}

						if (feedbackButton != null) {
							feedbackButton.DifficultyLevel = ActiveUser.instance.CurrentDifficultyLevel;
						}

						guiNeedsLayout = true;
					}
				}
				
				if (shouldEnableInGUI) {
					shouldEnableInGUI = selectedItem == null && !difficultyLevelsButton.DropdownListVisible;
				}
			}
			
			if (feedbackButton != null && newCurrentSection >= section.Length) {
				if (Event.current.type == EventType.Used) {
					Event.current.type = eventType;
				}
			
				feedbackButton.AcceptsUserInput = true;
				FeedbackMenu.RenderResult? renderResult = feedbackButton.Render();
				
				FeedbackClass selected = null;

				// A selection counts only when it resolves to a specific feedback and the client
				// is connected. The first-change dialog is queued only when the name really
				// differs.
				if (renderResult != null && (selected = renderResult.Value.selectedItem.AsSpecificFeedback(feedbackButton)) != null) {
					if (SVClient.instance != null && SVClient.instance.IsConnected()) {
						if (ActiveUser.instance.Feedback != selected.Name) {
							dialogWindowsToShow.Add(DialogWindowType.FirstFeedbackChange);
						}

						// The new feedback is loaded as the only channel handle, the difficulty
						// dropdown is shown and the coach status is sent for the main menu page.
						// Refresh then rebuilds the feedback dropdown itself.
						ActiveUser.instance.Feedback = selected.Name;
						SVClient.instance.LoadFeedbackChannelSet(new FeedbackChannelHandleSet(new FeedbackChannelHandle(ActiveUser.instance.Feedback)));
						
						if (difficultyLevelsButton != null) {
							difficultyLevelsButton.Visible = true;
						}

						statisticsFeedback = null;
						SVClient.instance.SVSendCoachStatus(MainMenuNav.MMPage.MainMenu.ToString());
						
						if (mode != RunMode.Review) {
							showSuggestionButton.Visible = FeedbackAllowsSuggestions(ActiveUser.instance.Feedback);
						}

						Refresh();
					}
				}
				
				if (shouldEnableInGUI) {
					shouldEnableInGUI = selected == null && !feedbackButton.DropdownListVisible;
				}
			}
			
			// Heart-rate source dropdowns take input only with no popup open. One options object
			// is chosen in priority order, and only the last branch has a second user's dropdown.
			// DrawHeartRateSourceButton receives shouldEnableInGUI by reference.
			if (newCurrentSection >= section.Length) {
				if(bioSignalsOptions != null ) {
					DrawHeartRateSourceButton(heartRateSourceButton, eventType, bioSignalsOptions, ref shouldEnableInGUI);
				} else if(cygnetCombiSensorOptions != null ) {
					DrawHeartRateSourceButton(heartRateSourceButton, eventType, cygnetCombiSensorOptions, ref shouldEnableInGUI);
				} else {
					DrawHeartRateSourceButton(heartRateSourceButton, eventType, gp8HRSourceOptions, ref shouldEnableInGUI);
					DrawHeartRateSourceButton(user2HeartRateSourceButton, eventType, gp8User2HRSourceOptions, ref shouldEnableInGUI);
				}
			}

			if (shouldEnableInGUI) {
				if (Event.current.type == EventType.Used) {
					Event.current.type = eventType;
				}

				showSuggestionButton.AcceptsUserInput = true;

				// A click on the suggestion button sends a request only while connected.
				if (showSuggestionButton.OnGUI() == SVGUIElement.State.Active && SVClient.instance != null && SVClient.instance.IsConnected()) {
					SVClient.instance.SVRequestSuggestion();
				}
			}
			
			// Stored after all chooser handling, so the item rewrite above runs again only on the
			// next mode change.
			oldRunMode = mode;

			if (currentDialogWindow != null) {
				currentDialogWindow.Render();
			}

			if (youTubeWorkshopCreatorDialog != null) {
				youTubeWorkshopCreatorDialog.Render();
			}

			// A Refresh caused by a difficulty change runs last, after this pass's dialogs are
			// drawn.
			if (difficultyChanged) {
				Refresh();
			}
		}
	}

	/// <summary>
	/// Handler for the client's training-category events, which CleanupPage unsubscribes. It
	/// updates the entries, rebuilds the sections before filling their items, and requests a new
	/// layout.
	/// </summary>
	void UpdateTrainingCategories(TeldeTix.Collections.IReadOnlyDictionary<string, ITrainingCategory> categories) {
		GameEntries.UpdateTrainingCategories(categories);

		CreateSections();
		UpdateSectionsItems();

		guiNeedsLayout = true;
	}

	/// <summary>
	/// Resets the page so PassUpdate loads everything again: it rebuilds the feedback dropdown and
	/// the heart-rate source dropdowns, returns to an initializing state and clears the game
	/// entries. Always returns true.
	/// </summary>
	public override bool Refresh() {
		Debug.Log("Reloading main menu");

		SVClient.RunMode mode = RunMode.Normal;
		bool isSim = false;

		if (SVClient.instance != null && SVClient.instance.IsConnected()) {
			mode = SVClient.instance.GetRunMode();
			isSim = SVClient.instance.IsSimulation;
		}
		
		feedbackButton = null;
		CreateFeedbackButton();
		
		// The first overload is tried first. Only when it yields no button are the generic
		// overloads used, for both users.
		heartRateSourceButton = CreateHeartRateSourceButton(out bioSignalsOptions);
		if (heartRateSourceButton == null) {
			heartRateSourceButton = CreateHeartRateSourceButton(out gp8HRSourceOptions);
			user2HeartRateSourceButton = CreateHeartRateSourceButton(out gp8User2HRSourceOptions);
		}

		// Review and simulation skip the game-entry path that PassUpdate walks from
		// InitializingGameEntries through Loading to Main.
		if (mode == RunMode.Review || isSim) {
			currentSection = PageSection.InitializingReview;
		} else {
			currentSection = PageSection.InitializingGameEntries;
		}
		
		GameEntries.Clear();
		
		return true;
	}
	
	/// <summary>
	/// Requests statistics for the Techniques, Alive and Games sections. Returns true once they are
	/// sent, or false when the client is absent or disconnected. Each entry that uses statistics
	/// gets a request with techniqueRequestParameter1 and its own filter. Then one combined request
	/// with techniqueRequestParameter2 covers the section's full-filter items and partial-filter
	/// categories. Example: entries A (full), B (partial) and C (no statistics) give two single
	/// requests and one combined request with A's item and B's category.
	/// </summary>
	protected bool RequestStatisticsFromServer() {
		bool scheduled = false;

		if (SVClient.instance != null && SVClient.instance.IsConnected()) {
			// Per-entry parameters: the duration-weighted average of percent to target, the total
			// duration, and the same weighted average over the last 3.
			StatisticParameter[] techniqueRequestParameter1 = new StatisticParameter[3] {
				new StatisticParameter(
					StatisticType.PercentToTargetAverage, 
					StatisticMethod.AverageWeightedByDuration
				), new StatisticParameter(
					StatisticType.Duration, 
					StatisticMethod.Total
				), new StatisticParameter(
					StatisticType.PercentToTargetAverage, 
					StatisticMethod.AverageWeightedByDuration, 
					StatisticOrderModifier.Last, 
					3
				)
			};

			// The combined request asks only for the last-3 weighted average.
			StatisticParameter[] techniqueRequestParameter2 = new StatisticParameter[1] {
				new StatisticParameter(
					StatisticType.PercentToTargetAverage, 
					StatisticMethod.AverageWeightedByDuration, 
					StatisticOrderModifier.Last, 
					3
				)
			};
			
			List<IGameEntry> allEntries = GameEntries.GetBySection(SectionEnum.Techniques);

			List<ITrainingCategory> selectedCats = new List<ITrainingCategory>();
			List<ITrainingCategoryItem> selectedItems = new List<ITrainingCategoryItem>();
			
			// A section with no list sends nothing, while an empty list still sends the combined
			// request with empty lists. Only the Techniques requests include sessions with null
			// feedback.
			if (allEntries != null) {
				for (int i = 0; i < allEntries.Count; i++) {
					if (allEntries[i].UsesStatistics) {
						TrainingCategoryFilter filter = allEntries[i].TrainingCategoryFilter;

						SVClient.instance.RequestStatistics(
							new TrainingCategoryFilteringParameters {
								SessionFeedback = StatisticsFeedback,
								TrainingCategoryFilter = filter,
								IncludeSessionsWithNullFeedback = true,
							},
							techniqueRequestParameter1
						);

						if (filter.IsFull) {
							selectedItems.Add(filter.TrainingCategoryItem);
						}
						else if (filter.IsPartial) {
							selectedCats.Add(filter.TrainingCategory);
						}
					}
				}

				SVClient.instance.RequestStatistics(
					new TrainingCategoryComplexFilteringParameters {
						SessionFeedback = StatisticsFeedback,
						TrainingCategories = selectedCats,
						TrainingCategoryItems = selectedItems,
						IncludeSessionsWithNullFeedback = true,
					},
					techniqueRequestParameter2
				);
			}

			allEntries = GameEntries.GetBySection(SectionEnum.Alive);
			
			if (allEntries != null) {
				// The lists are cleared so each section's combined request covers only its own
				// filters.
				selectedCats.Clear();
				selectedItems.Clear();
				
				for (int i = 0; i < allEntries.Count; i++) {
					if (allEntries[i].UsesStatistics) {
						TrainingCategoryFilter filter = allEntries[i].TrainingCategoryFilter;

						SVClient.instance.RequestStatistics(
							new TrainingCategoryFilteringParameters {
								SessionFeedback = StatisticsFeedback,
								TrainingCategoryFilter = filter
							},
							techniqueRequestParameter1
						);

						if (filter.IsFull) {
							selectedItems.Add(filter.TrainingCategoryItem);
						}
						else if (filter.IsPartial) {
							selectedCats.Add(filter.TrainingCategory);
						}
					}
				}

				SVClient.instance.RequestStatistics(
					new TrainingCategoryComplexFilteringParameters {
						SessionFeedback = StatisticsFeedback,
						TrainingCategories = selectedCats,
						TrainingCategoryItems = selectedItems
					},
					techniqueRequestParameter2
				);
			}
			
			allEntries = GameEntries.GetBySection(SectionEnum.Games);

			if (allEntries != null) {
				selectedCats.Clear();
				selectedItems.Clear();
				
				for (int i = 0; i < allEntries.Count; i++) {
					if (allEntries[i].UsesStatistics) {
						TrainingCategoryFilter filter = allEntries[i].TrainingCategoryFilter;

						SVClient.instance.RequestStatistics(
							new TrainingCategoryFilteringParameters {
								SessionFeedback = StatisticsFeedback,
								TrainingCategoryFilter = filter
							},
							techniqueRequestParameter1
						);
						
						if (filter.IsFull) {
							selectedItems.Add(filter.TrainingCategoryItem);
						}
						else if (filter.IsPartial) {
							selectedCats.Add(filter.TrainingCategory);
						}
					}
				}

				SVClient.instance.RequestStatistics(
					new TrainingCategoryComplexFilteringParameters {
						SessionFeedback = StatisticsFeedback,
						TrainingCategories = selectedCats,
						TrainingCategoryItems = selectedItems
					},
					techniqueRequestParameter2
				);
			}
			
			scheduled = true;
		}
		
		return scheduled;
	}
	
	/// <summary>
	/// Fills the items of the three sections, each starting at index 0.
	/// </summary>
	protected void UpdateSectionsItems() {
		UpdateSectionItems(SectionEnum.Techniques, 0);
		UpdateSectionItems(SectionEnum.Alive, 0);
		UpdateSectionItems(SectionEnum.Games, 0);
	}
	
	/// <summary>
	/// Advances the page once per frame. Unknown waits for the feedback dropdown, and
	/// InitializingGameEntries waits for entries and dropdown, settles the feedback and requests
	/// statistics. Loading waits for all statistics and product checks before building the
	/// sections. Any other state, Main included, keeps titles and the suggestion button current and
	/// handles dialog answers.
	/// </summary>
	public override void PassUpdate() {
		if (currentSection == PageSection.Unknown) {
			if (feedbackButton.IsReady) {
				currentSection = PageSection.InitializingGameEntries;
			}
		} else if (currentSection == PageSection.InitializingGameEntries) {
			if (GameEntries.IsReady && feedbackButton.IsReady) {
				currentSection = PageSection.Loading;
				feedbackButton.SelectItem(FeedbackMenu.Item.SpecificFeedback(ActiveUser.instance.Feedback).Shown);
				// feedbackDontLikeIt marks one of the four listed feedbacks while coherence is in
				// use, the same set that triggers a refresh on a difficulty change in
				// PassOnGUIPage.
				bool feedbackDontLikeIt = false;
				if (ActiveUser.instance != null && ActiveUser.instance.IsUsingCoherence()) {
					if (ActiveUser.instance.Feedback == "Valence" || ActiveUser.instance.Feedback == "HRVAutoRanged" || ActiveUser.instance.Feedback == "HRVRaw" || ActiveUser.instance.Feedback == "HRHFOverOther") {
						// need to change feedback for difficulty update
						feedbackDontLikeIt = true;
					}
				}
				// The feedback is replaced when it is one of those four, or when it is missing
				// from the dropdown, which is checked only when never-trained feedbacks are left
				// out. The default class is used if the dropdown lists it; otherwise the
				// dropdown's selected item is used.
				if (feedbackButton.IgnoreNeverTrainedFeedbacks || feedbackDontLikeIt) {
					bool currentFeedbackMissing = !feedbackButton.Contains(ActiveUser.instance.Feedback) || feedbackDontLikeIt;
					bool defaultFeedbackPresent = feedbackButton.Contains(SVClient.instance.DefaultFeedbackClass.Name);
	
					if (currentFeedbackMissing) {
						if (defaultFeedbackPresent) {
							ActiveUser.instance.Feedback = SVClient.instance.DefaultFeedbackClass.Name;
							SVClient.instance.LoadFeedbackChannelSet(new FeedbackChannelHandleSet(new FeedbackChannelHandle(ActiveUser.instance.Feedback)));
							
							if (difficultyLevelsButton != null) {
								difficultyLevelsButton.Visible = true;
							}
							
							feedbackButton.SelectItem(FeedbackMenu.Item.SpecificFeedback(ActiveUser.instance.Feedback).Shown);
						} else {
							ActiveUser.instance.Feedback = feedbackButton.SelectedItem.AsSpecificFeedback();
							SVClient.instance.LoadFeedbackChannelSet(new FeedbackChannelHandleSet(new FeedbackChannelHandle(ActiveUser.instance.Feedback)));
							
							if (difficultyLevelsButton != null) {
								difficultyLevelsButton.Visible = true;
							}
						}
						
						statisticsFeedback = null;
					}
				}
				
				// The dropdown is dropped when it offers no real choice: with never-trained
				// feedbacks left out it needs at least 1 item, otherwise at least 2. Example:
				// ItemCount 1 with IgnoreNeverTrainedFeedbacks false removes it.
				if ((feedbackButton.IgnoreNeverTrainedFeedbacks && feedbackButton.ItemCount < 1) || (!feedbackButton.IgnoreNeverTrainedFeedbacks && feedbackButton.ItemCount < 2)) {
					feedbackButton = null;
				}
				
				RequestStatisticsFromServer();
			}
		} else if (currentSection == PageSection.Loading) {
			bool allCertified = true;
			
			// Any entry whose product status is still Pending holds the page in Loading.
			for (int i = 0; i < GameEntries.Count; i++) {
				if (GameEntries.Get(i).ProductStatus == TeldeTix.Activation.ProductStatus.Pending) {
					allCertified = false;
					break;
				}
			}
			
			// Main is set only here, and the sections are built and laid out before the one-shot
			// ready event fires.
			if (AllStatisticResponsesReturned() && allCertified) {
				currentSection = PageSection.Main;

				CreateSections();
				UpdateSectionsItems();

				guiNeedsLayout = true;

				FireOneShotReadyEvent();
			}
		} else {
			// Catches difficulty changes made outside this page and retitles the dropdown once per
			// change.
			if (difficultyLevelsButton != null && lastDifficultyLevel != ActiveUser.instance.CurrentDifficultyLevel) {
				difficultyLevelsButton.Title = TeldeTix.Project.Config.Current.SmoothnessWordingCapitalized + " Difficulty: " + ActiveUser.instance.CurrentDifficultyLevel.Name;
				lastDifficultyLevel = ActiveUser.instance.CurrentDifficultyLevel;
				guiNeedsLayout = true;
			}
			
			SVClient.RunMode mode = RunMode.Normal;
			
			if (SVClient.instance != null && SVClient.instance.IsConnected()) {
				mode = SVClient.instance.GetRunMode();
			}
			
			// The suggestion button is visible only outside Review and for feedbacks that allow
			// suggestions; the property is written only when it differs.
			if (showSuggestionButton.Visible != (mode != RunMode.Review && FeedbackAllowsSuggestions(ActiveUser.instance.Feedback))) {
				showSuggestionButton.Visible = (mode != RunMode.Review && FeedbackAllowsSuggestions(ActiveUser.instance.Feedback));
			}
			
			CheckCurrentDialogWindow();
			
			// The notice dialog closes once any of its buttons has been answered.
			if (browserOpenedDlg != null && browserOpenedDlg.Value != global::DialogWindow.ButtonType.Unknown) {
				browserOpenedDlg.Close();
				browserOpenedDlg = null;
			}
			
			// Only one of the download and purchase dialogs is handled per update, the download
			// dialog first. Unknown means no answer yet.
			if (downloadDlg != null) {
				global::DialogWindow.ButtonType buttonType = downloadDlg.Value;
				
				if (buttonType != global::DialogWindow.ButtonType.Unknown) {
					if (buttonType == global::DialogWindow.ButtonType.Yes) {
						if (SVClient.instance != null && SVClient.instance.IsConnected()) {
							SVClient.instance.SVOpenUrl(selectedGameEntry.DownloadURL);
							
							string productTitle = selectedGameEntry.ProductTitle;
							
							// The URL is shown with "&amp;" turned back into "&" so it reads as
							// typed.
							browserOpenedDlg = GUIUtilities.Instance.MessageBox("Web Browser Opened", "To install " + productTitle + " click the download link at:\n" + selectedGameEntry.DownloadURL.Replace("&amp;", "&") + "\n\nAfter you download " + productTitle + ", make sure to open the " + productTitle + " setup file to start installation.", global::DialogWindow.Type.OK, GUIUtilities.DialogWindowModalityClass.High, true);
							
							browserOpenedDlg.ParentRect = mainContentRect;
						}
					}
					
					// Any answer ends the pending selection and closes the dialog.
					selectedGameEntry = null;
					downloadDlg.Close();
					downloadDlg = null;
				}
			} else if (purchaseDlg != null) {
				global::DialogWindow.ButtonType buttonType = purchaseDlg.Value;
				
				if (buttonType != global::DialogWindow.ButtonType.Unknown) {
					purchaseDlg.Close();
					purchaseDlg = null;
					
					if (buttonType == global::DialogWindow.ButtonType.First) {
						if (SVClient.instance != null && SVClient.instance.IsConnected()) {
							SVClient.instance.SVOpenUrl(selectedGameEntry.PurchaseURL);
							
							string productTitle = selectedGameEntry.ProductTitle;
							
							// Same &amp; unescaping as the download notice.
							browserOpenedDlg = GUIUtilities.Instance.MessageBox("Web Browser Opened", productTitle + " can be purchased online at:\n" + selectedGameEntry.PurchaseURL.Replace("&amp;", "&"), global::DialogWindow.Type.OK, GUIUtilities.DialogWindowModalityClass.High, true);
							
							browserOpenedDlg.ParentRect = mainContentRect;
						}
						
						selectedGameEntry = null;
					} else {
						// Any other purchase answer passes the entry back to
						// HandleGameEntrySelection with false. The field is cleared first, so it
						// is null while the handler runs.
						IGameEntry temp = selectedGameEntry;
						selectedGameEntry = null;
						
						HandleGameEntrySelection(temp, false);
					}
				}
			}
			
			if (currentDialogWindow != null) {
				currentDialogWindow.Update();
			}
		}
	}

	/// <summary>
	/// True only in Main, which PassUpdate sets after all statistics have returned.
	/// </summary>
	public override bool Ready {
		get {
			return currentSection == PageSection.Main;
		}
	}

	/// <summary>
	/// Hides open dialogs, clears the game entries and unsubscribes from both training-category
	/// events. ControlPanelsManager is re-enabled only if the workshop creator dialog was still
	/// shown.
	/// </summary>
	public override void CleanupPage() {
		if (currentDialogWindow != null) {
			currentDialogWindow.Hide();
			currentDialogWindow = null;
		}
		
		if (youTubeWorkshopCreatorDialog != null) {
			if (youTubeWorkshopCreatorDialog.IsShown) {
				ControlPanelsManager.Enabled = true;
			}

			youTubeWorkshopCreatorDialog.Hide();
			youTubeWorkshopCreatorDialog = null;
		}

		GameEntries.Clear();
		
		if (SVClient.instance != null) {
			SVClient.instance.OnTrainingCategoriesAdded -= UpdateTrainingCategories;
			SVClient.instance.OnTrainingCategoriesChanged -= UpdateTrainingCategories;
		}
	}
	
	/// <summary>
	/// Creates the difficulty dropdown only once, and only when levels are defined and the client
	/// is connected. Each item uses the level name as both label and value, which PassOnGUIPage
	/// casts back to a level. lastDifficultyLevel is seeded so PassUpdate does not retitle the
	/// dropdown at once.
	/// </summary>
	void CreateDifficultyLevelsButton() {
		if (ActiveUser.DifficultyLevel.Count > 0 && difficultyLevelsButton == null && SVClient.instance != null && SVClient.instance.IsConnected()) {
			difficultyLevelsButton = new DropdownListButton();
			difficultyLevelsButton.Title = TeldeTix.Project.Config.Current.SmoothnessWordingCapitalized + " Difficulty: " + ActiveUser.instance.CurrentDifficultyLevel.Name;
			difficultyLevelsButton.Background = PushButton.BackgroundType.Black;
			difficultyLevelsButton.Icon = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
			difficultyLevelsButton.IconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
			difficultyLevelsButton.DropdownListScrollable = true;
			
			foreach(ActiveUser.DifficultyLevel difficultyLevel in ActiveUser.DifficultyLevels) {
				difficultyLevelsButton.AddItem(difficultyLevel.Name, difficultyLevel.Name);
			}
			
			lastDifficultyLevel = ActiveUser.instance.CurrentDifficultyLevel;
			
			difficultyLevelsButton.Visible = true;
		}
	}

	/// <summary>
	/// Builds a heart-rate source dropdown when the device checked by DeviceExists is present,
	/// listing every HRSource option value and titled with the current one. Without the device it
	/// returns null and leaves options null.
	/// </summary>
	DropdownListButton CreateHeartRateSourceButton(out CygnetCombiSensorOptions options) {
		DropdownListButton button = null;
		options = null;
		
		if (SVClient.instance != null && SVClient.instance.DeviceExists("CygnetCombiSensor")) {
			button = new DropdownListButton();
			
			options = new CygnetCombiSensorOptions(false);
			
			foreach (string option in options.GetOptionValues(CygnetCombiSensorOptions.Options.HRSource.ToString())) {
				button.AddItem(option);
			}
			
			button.Title = "Heart Rate Source: " + options.GetCurrentOptionValue(CygnetCombiSensorOptions.Options.HRSource.ToString());
			button.Background = PushButton.BackgroundType.Black;
			button.Icon = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
			button.IconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
			button.Visible = true;
		}
		
		return button;
	}

	/// <summary>
	/// The GP8 heart-rate source dropdown of one user: T is GP8HRSourceOptions for user 1 or
	/// GP8User2HRSourceOptions for user 2. Without a GP8 device there is no button and options is null.
	/// </summary>
	DropdownListButton CreateHeartRateSourceButton<T>(out T options) where T : GP8HRSourceOptions {
		DropdownListButton button = null;
		options = null;
		
		if (SVClient.instance != null && SVClient.instance.DeviceExists("GP8")) {
			button = new DropdownListButton();
			
			// T is created through reflection with two false arguments, so each T used needs a
			// constructor taking two such values.
			options = (T)Activator.CreateInstance(typeof(T), false, false);
			
			foreach (string option in options.GetOptionValues(GP8HRSourceOptions.Options.GP8HRSource.ToString())) {
				button.AddItem(option);
			}
			
			button.Title = options.GetTitleString();
			button.Background = PushButton.BackgroundType.Black;
			button.Icon = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
			button.IconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
			button.Visible = true;
		}
		
		return button;
	}

	/// <summary>
	/// Works like the overloads above, except that a device offering fewer than 2 heart-rate
	/// sources gets no dropdown and null options. This is what makes Refresh fall back to the
	/// generic overload. Example: one source gives null, two give a dropdown listing both.
	/// </summary>
	DropdownListButton CreateHeartRateSourceButton(out BioSignalsOptions options) {
		DropdownListButton button = null;
		options = null;
		
		if (SVClient.instance != null && SVClient.instance.DeviceExists("BioSignals")) {
			options = new BioSignalsOptions(false);
			
			List<string> hrSources = options.GetOptionValues(BioSignalsOptions.Options.HRSource.ToString());
			
			if (hrSources.Count < 2) {
				options = null;
				return button;
			}
			
			button = new DropdownListButton();

			foreach (string hrSource in hrSources) {
				button.AddItem(hrSource);
			}
			
			button.Title = "Heart Rate Source: " + options.GetCurrentOptionValue(BioSignalsOptions.Options.HRSource.ToString());
			button.Background = PushButton.BackgroundType.Black;
			button.Icon = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
			button.IconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
			button.Visible = true;
		}
		
		return button;
	}

	/// <summary>
	/// Maps an item style to its GUIStyle; a value not listed falls back to sectionItemsStyle.
	/// </summary>
	TeldeTix.UnityEngine.GUIStyle GetItemStyle(ItemStyle itemStyleEnum) {
		TeldeTix.UnityEngine.GUIStyle itemStyle = sectionItemsStyle;

		switch (itemStyleEnum) {
			case ItemStyle.Active:
				itemStyle = sectionItemsStyle;
				break;
			case ItemStyle.Disabled:
				itemStyle = sectionInactiveItemsStyle;
				break;
			case ItemStyle.SlightlyDisabled:
				itemStyle = sectionSlightlyDisabledItemsStyle;
				break;
		}

		return itemStyle;
	}
}
