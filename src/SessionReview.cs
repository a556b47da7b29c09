/*
 * Static cache and state machine for reviewing past training sessions against a filter of feedback
 * names and training category. BeginReview sets the filter and waits for statistics. IsReadyForUse
 * requests five server statistics per statistic type, polls until they are complete and stores
 * them as a CategoryStatistic. On the first success it builds the current set of summaries and, if
 * preloading is on, subscribes a timer that requests summaries in batches. Summaries come back
 * through AddSummary, tagged with a review id that Clear increments, and are indexed by date, by
 * overall index and by position in the current set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TeldeTix.Biofeedback.Extensions;

// In a review scenario we'd like to
// - Iterate through the nth previous session and show summary statistics.
// - Iterate through all nth previous category records

public static class SessionReview
{


	#region Members

	/// <summary>
	/// Empty statistic used whenever none exists for the current filter, so the getters return 0
	/// instead of dereferencing null.
	/// </summary>
	private static readonly SessionReview.CategoryStatistic nullCategoryStatistic = new SessionReview.CategoryStatistic();

	/// <summary>
	/// Starts as the empty filter: no feedback names and an empty category filter, which the code
	/// treats as "All".
	/// </summary>
	private static SessionReview.Filter currentFilter = new SessionReview.Filter();
	
	private static string currentTrainingCategoryDisplayName = string.Empty;

	/// <summary>
	/// Summaries of the current set, indexed by position within the category or sub-category. It is
	/// null until the set is built, and for the unfiltered review it is the same array as
	/// allSummariesArray.
	/// </summary>
	private static MutableSummary[] currentSessionSummaries = null;

	/// <summary>
	/// Every received summary, keyed by session date. A date already present makes a later arrival
	/// be ignored, and OnCurrentCategoryChanged walks this list in ascending date order.
	/// </summary>
	private static SortedList<System.DateTime, MutableSummary> allSessionSummaries
		= new SortedList<System.DateTime, MutableSummary>();

	/// <summary>
	/// Every received summary, indexed by overall SessionIndex. It grows to the server's session
	/// count or to the highest index seen.
	/// </summary>
	private static MutableSummary[] allSummariesArray = null;

	/// <summary>
	/// Statistics per category filter. The entry for the current filter is removed on BeginReview,
	/// EndReview and reload, so it is fetched again.
	/// </summary>
	private static Dictionary<TeldeTix.TrainingCategoryFilter, CategoryStatistic > categoryStatistics = new Dictionary<TeldeTix.TrainingCategoryFilter, CategoryStatistic >();

	#endregion
	
	/// <summary>
	/// More info is offered only with a live connection to a clinical server version.
	/// </summary>
	public static bool IsMoreInfoEnabled()
	{
		if (SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.IsClinicalVersion)
		{
			return true;
		}

		return false;
	}
	
	#region State

	/// <summary>
	/// None means never begun or cleared; NonActive means ended. WaitingForStatistics means begun
	/// with no statistics yet. ReadyButWaitingForExtraStatistics means usable while a
	/// later-requested type is still outstanding, and Ready means every requested type has arrived.
	/// </summary>
	private enum State { None, NonActive, WaitingForStatistics, ReadyButWaitingForExtraStatistics, Ready }

	private static State state = State.None;

	/// <summary>
	/// Both waiting states count as active, so callers can see a review in progress before its data
	/// is usable.
	/// </summary>
	public static bool IsActive()
	{
		return (state != State.None && state != State.NonActive);
	}

	#endregion

	#region General Methods and properties

	/// <summary>
	/// Validation runs before the already-running check, so an invalid filter (no connection,
	/// unknown category or unknown item) ends a running review instead of being ignored. A valid
	/// filter never replaces a running review; EndReview must come first. A change in either
	/// feedback name wipes every cache through Clear, while a category-only change keeps received
	/// summaries and drops only that category's statistics.
	/// </summary>
	public static void BeginReview(Filter filter)
    {
		if (SVClient.instance == null || !SVClient.instance.IsConnected())
		{
			EndReview();
			return;
		}

		if (!filter.TrainingCategoryFilter.IsEmpty)
		{
			if (!SVClient.instance.CategoryExists(filter.TrainingCategoryFilter.TrainingCategory))
			{
				UnityEngine.Debug.LogError("Invalid training category");
				EndReview();
				return;
			}

			if (filter.TrainingCategoryFilter.IsFull && !filter.TrainingCategoryFilter.TrainingCategory.ItemExists(filter.TrainingCategoryFilter.TrainingCategoryItem))
			{
				UnityEngine.Debug.LogError("Invalid training category item");
				EndReview();
				return;
			}
		}

		if (state != State.None && state != State.NonActive)
		{
			UnityEngine.Debug.LogError("Can not begin review: already doing some review");
			return;
		}

		// StatisticFeedback falls back to SessionFeedback, so a filter that sets only
		// SessionFeedback is compared on that value in both terms.
		if (currentFilter.SessionFeedback != filter.SessionFeedback || currentFilter.StatisticFeedback != filter.StatisticFeedback)
		{
			Clear();
		}

		currentFilter = filter;

		// The display name follows the filter's depth: "All" for no category, the category's name
		// for a partial filter, and the item's name for a full one.
		if (currentFilter.TrainingCategoryFilter.IsEmpty)
		{
			currentTrainingCategoryDisplayName = "All";
		}
		else if (currentFilter.TrainingCategoryFilter.IsPartial)
		{
			currentTrainingCategoryDisplayName = currentFilter.TrainingCategoryFilter.TrainingCategory.UserFriendlyName;
		}
		else
		{
			currentTrainingCategoryDisplayName = currentFilter.TrainingCategoryFilter.TrainingCategoryItem.UserFriendlyName;
		}
	
		// From here IsReadyForUse drives progress. Preload position, timer and pending batch are
		// reset so that no batch from an earlier set carries on against the new one.
		state = State.WaitingForStatistics;
		categoryStatistics.Remove(currentFilter.TrainingCategoryFilter);
		currentSessionSummaries = null;
		preloadBatchPosition = -1;
		SVTimer.Instance.RemoveSubscriber(timerEventSubscriber);
		timerEventSubscriber = null;
		pendingPreloadBatchSummaries.Clear();
	}

	public static void BeginReview()
	{
		BeginReview(new Filter());
	}

	/// <summary>
	/// Restarts with the filter already in use. EndReview leaves currentFilter untouched, so this
	/// repeats the previous review.
	/// </summary>
	public static void BeginLastCategoryReview()
	{
		BeginReview(currentFilter);
	}

	/// <summary>
	/// Does nothing unless a review is active. Received summaries, allSummariesArray and
	/// currentFilter are kept, so a later review can reuse them.
	/// </summary>
	public static void EndReview()
	{
		if (state != State.None && state != State.NonActive)
		{
			categoryStatistics.Remove(currentFilter.TrainingCategoryFilter);
			currentSessionSummaries = null;
			preloadBatchPosition = -1;
			SVTimer.Instance.RemoveSubscriber(timerEventSubscriber);
			timerEventSubscriber = null;
			pendingPreloadBatchSummaries.Clear();
			state = State.NonActive;
			statisticsOfInterest.Clear();
		}
	}

    /// <summary>
    /// The timer is touched here only once statistics are ready. Before that,
    /// OnCurrentCategoryChanged subscribes it on its first run if the flag is on.
    /// </summary>
    public static bool PreloadSummaries
    {
        get
        {
            return preloadSummaries;
        }
        set
        {
            if (preloadSummaries != value)
            {
                if (state == State.Ready || state == State.ReadyButWaitingForExtraStatistics) {
                    if (!value && preloadSummaries) {
                        SVTimer.Instance.RemoveSubscriber(timerEventSubscriber);
                        timerEventSubscriber = null;
                    } else if (value && !preloadSummaries) {
                        timerEventSubscriber = SVTimer.Instance.AddSubscriber(1, TimerEventHandler);
                    }
                }
                preloadSummaries = value;
            }
        }
    }

    /// <summary>
    /// Number of summaries CheckPreloadBatch aims to have in flight at once; no range check is
    /// made.
    /// </summary>
    public static int PreloadBatchSize
    {
        get { return preloadBatchSize;  }
        set { preloadBatchSize = value;  }
    }

    /// <summary>
    /// Full reset. serverReviewId is incremented, going from UInt32.MaxValue to 1 rather than
    /// overflowing, so replies carrying an older id are dropped by InternalAddSummary. Unlike
    /// EndReview it also empties the summary caches, resets the filter and returns state to None,
    /// after which AddSummary ignores everything until the next BeginReview.
    /// </summary>
    public static void Clear()
	{
		if (serverReviewId == UInt32.MaxValue)
		{
			serverReviewId = 0;
		}

		serverReviewId++;

		currentSummaryIndex = -1;
		currentSessionSummaries = null;
		allSummariesArray = null;
		allSessionSummaries.Clear();
		categoryStatistics.Clear();
		
		state = State.None;
		currentFilter = new Filter();
		currentTrainingCategoryDisplayName = "All";

		preloadBatchPosition = -1;
		SVTimer.Instance.RemoveSubscriber(timerEventSubscriber);
		timerEventSubscriber = null;
		pendingPreloadBatchSummaries.Clear();
		statisticsOfInterest.Clear();
		if (SVClient.instance != null)
		{
			SVClient.instance.ClearSubSessionReview();
		}
	}

    /// <summary>
    /// Asks for every StatisticType the enum defines.
    /// </summary>
    public static bool IsReadyForUse()
	{
		return IsReadyForUse((TeldeTix.SessionStatistics.StatisticType[])Enum.GetValues(typeof(TeldeTix.SessionStatistics.StatisticType)));
	}

    /// <summary>
    /// Polls only the types already listed in statisticsOfInterest and never requests new ones.
    /// With an empty list and a live connection it turns Ready at once without storing any
    /// CategoryStatistic. OnCurrentCategoryChanged runs only on the step out of
    /// WaitingForStatistics.
    /// </summary>
    public static bool IsReadyForUseNew()
    {
        if (state == State.WaitingForStatistics || state == State.ReadyButWaitingForExtraStatistics) {
            if (CheckStatisticsReceived(statisticsOfInterest.Keys))
            {
                State oldState = state;
                state = State.Ready;
                if (oldState == State.WaitingForStatistics) {
                    OnCurrentCategoryChanged();
                }
            }
        }

        return state == State.Ready || state == State.ReadyButWaitingForExtraStatistics;
    }

    /// <summary>
    /// Forgets the current category's statistics and which types were requested, so the next
    /// IsReadyForUse asks the server again. Cached summaries are kept.
    /// </summary>
    public static void ReloadCurrentSummarySetStatistics() {
        if (state == State.ReadyButWaitingForExtraStatistics || state == State.Ready) {
            categoryStatistics.Remove(currentFilter.TrainingCategoryFilter);
            statisticsOfInterest.Clear();
            state = State.WaitingForStatistics;
        }
    }

	/// <summary>
	/// Each call first requests any type not yet asked for; if there was one, it returns false and
	/// turns Ready into ReadyButWaitingForExtraStatistics. Otherwise it waits for the passed types
	/// only. It returns true once they are in, but turns Ready only when every type requested by
	/// any caller has arrived. Example: a first call with types A and B sends 10 parameters and
	/// returns false; later calls return false until all 10 are complete, then true.
	/// </summary>
	public static bool IsReadyForUse(IEnumerable<TeldeTix.SessionStatistics.StatisticType> statisticsOfInterest)
	{
        if (state == State.None || state == State.NonActive) {
            return false; 
        }

		if (RequestCategoryStatistics(statisticsOfInterest) > 0)
		{
			if (state == State.Ready) {
                state = State.ReadyButWaitingForExtraStatistics;
			}
			return false;
		}

		if (state == State.WaitingForStatistics || state == State.ReadyButWaitingForExtraStatistics)
		{
			if (!CheckStatisticsReceived(statisticsOfInterest))
			{
				return false;
			}

			State oldState = state;
			// The second check covers types requested by other callers. Types already marked
			// Received are skipped inside, so they are not fetched again.
			if (CheckStatisticsReceived(SessionReview.statisticsOfInterest.Keys))
			{
				state = State.Ready;
			}
			else
			{
                state = State.ReadyButWaitingForExtraStatistics;
			}

			if (oldState == State.WaitingForStatistics)
			{
				OnCurrentCategoryChanged();
			}
		}

		return true;
	}

	public static string CurrentTrainingCategoryDisplayName
	{
		get { return currentTrainingCategoryDisplayName; }
	}

    /// <summary>
    /// Sets currentCategoryStatistic from the stored entry for the filter. Without an entry it
    /// falls back to the empty statistic and leaves the summary array as it is. For a category
    /// filter, a fresh array of SessionCount slots is filled from received summaries at their index
    /// within the category or sub-category. Slots with no summary stay null for later requests, and
    /// a count of 0 leaves the array null, so the set size reads 0.
    /// </summary>
    private static void OnCurrentCategoryChanged()
    {
        if (!categoryStatistics.TryGetValue(currentFilter.TrainingCategoryFilter, out currentCategoryStatistic))
        {
			currentCategoryStatistic = nullCategoryStatistic;
            return;
        }
		
		// For the unfiltered review the current set is the overall array itself, so writes through
		// either one are seen through both.
		if (currentFilter.TrainingCategoryFilter.IsEmpty)
		{
			currentSessionSummaries = allSummariesArray;
		}
		else
		{
			if (currentCategoryStatistic.SessionCount > 0)
			{
				currentSessionSummaries = new MutableSummary[currentCategoryStatistic.SessionCount];
				foreach (KeyValuePair<System.DateTime, MutableSummary> item in allSessionSummaries)
				{
					MutableSummary s = item.Value;

					// Only summaries that have already arrived are copied; pending placeholders
					// from earlier requests are not carried into the new array.
					if (s != null && s.CurrentState == Summary.State.Ready)
					{
						// A summary without a category never matches a category filter. For an
						// item-level filter, a summary tagged only with a category is skipped.
						if (!s.TrainingCategoryFilter.IsEmpty && currentFilter.TrainingCategoryFilter.TrainingCategory.Equals(s.TrainingCategoryFilter.TrainingCategory))
						{
							if (currentFilter.TrainingCategoryFilter.IsPartial)
							{
								currentSessionSummaries[s.SessionIndexWithinCategory] = s;
							}
							else if (!s.TrainingCategoryFilter.IsPartial && currentFilter.TrainingCategoryFilter.TrainingCategoryItem.Equals(s.TrainingCategoryFilter.TrainingCategoryItem))
							{
								currentSessionSummaries[s.SessionIndexWithinSubCategory] = s;
							}
						}
					}
				}
			}
		}

		if (currentSessionSummaries != null)
		{
			// Preloading starts from the last slot and works down towards index 0.
			preloadBatchPosition = currentSessionSummaries.Length - 1;
		}

        // Subscribes only if no subscription exists, so repeated calls do not stack timers.
        if (preloadSummaries && timerEventSubscriber == null)
        {
            timerEventSubscriber = SVTimer.Instance.AddSubscriber(1, TimerEventHandler);
        }
	}
	
	public static int AllSummariesCount()
	{
		if (allSummariesArray == null)
		{
			return 0;
		}

		return allSummariesArray.Length;
	}

	/// <summary>
	/// Ignored only while state is None, that is before any BeginReview or after Clear; after
	/// EndReview, summaries are still accepted.
	/// </summary>
	public static void AddSummary(Dictionary<string, string> summaryAttributes)
	{
		if (state != State.None)
		{
			InternalAddSummary(summaryAttributes);
		}
	}

	/// <summary>
	/// Returns 0 when the type has not been received for the current category, because the out
	/// value defaults to 0. The four getters below work the same way.
	/// </summary>
	public static float GetCurrentSummarySetAvgOf(TeldeTix.SessionStatistics.StatisticType val)
	{
		float returnResult = 0f;
		currentCategoryStatistic.TryGetAverageValue(val, out returnResult);
		return returnResult;
	}

	public static float GetCurrentSummarySetMaxOf(TeldeTix.SessionStatistics.StatisticType val)
	{
		float returnResult = 0f;
		currentCategoryStatistic.TryGetMaxValue(val, out returnResult);
		return returnResult;
	}

	public static float GetCurrentSummarySetMinOf(TeldeTix.SessionStatistics.StatisticType val)
	{
		float returnResult = 0f;
		currentCategoryStatistic.TryGetMinValue(val, out returnResult);
		return returnResult;	}

	public static float GetCurrentSummarySetAvgFirst15Of(TeldeTix.SessionStatistics.StatisticType val)
	{
		float returnResult = 0f;
		currentCategoryStatistic.TryGetAverageValueFirst15(val, out returnResult);
		return returnResult;
	}

	public static float GetCurrentSummarySetAvgLast33Of(TeldeTix.SessionStatistics.StatisticType val)
	{
		float returnResult = 0f;
		currentCategoryStatistic.TryGetAverageValueLast33(val, out returnResult);
		return returnResult;
	}

	/// <summary>
	/// Counts slots, not arrived summaries; some slots may be null or still pending.
	/// </summary>
	public static int GetCurrentSummarySetSize()
	{
		if (currentSessionSummaries == null)
		{
			return 0;
		}
		
		return currentSessionSummaries.Length;
	}

	/// <summary>
	/// Asks only for types never requested or reset to None, marking each Requested before sending.
	/// Each type adds five parameters: the duration-weighted average, max, min, and weighted
	/// averages over the first 15 and last 33 percent. All of them go out in one request for the
	/// current filter. The result is the number of new types; for example, 10 parameters give 10 /
	/// 5 = 2. Without a connection nothing is marked and 0 is returned.
	/// </summary>
	private static int RequestCategoryStatistics(IEnumerable<TeldeTix.SessionStatistics.StatisticType> statisticsOfInterest)
	{
		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			List<TeldeTix.SessionStatistics.StatisticParameter> request = null;

			foreach (TeldeTix.SessionStatistics.StatisticType statisticOfInterest in statisticsOfInterest)
			{
				StatisticOfInterestStatus status;
				if (!SessionReview.statisticsOfInterest.TryGetValue(statisticOfInterest, out status) || status == StatisticOfInterestStatus.None)
				{
					SessionReview.statisticsOfInterest[statisticOfInterest] = StatisticOfInterestStatus.Requested;

					if (request == null)
					{
						request = new List<TeldeTix.SessionStatistics.StatisticParameter>();
					}

					request.Add(new TeldeTix.SessionStatistics.StatisticParameter(
						statisticOfInterest,
						TeldeTix.SessionStatistics.StatisticMethod.AverageWeightedByDuration));
					request.Add(new TeldeTix.SessionStatistics.StatisticParameter(
						statisticOfInterest,
						TeldeTix.SessionStatistics.StatisticMethod.Max));
					request.Add(new TeldeTix.SessionStatistics.StatisticParameter(
						statisticOfInterest,
						TeldeTix.SessionStatistics.StatisticMethod.Min));
					request.Add(new TeldeTix.SessionStatistics.StatisticParameter(
						statisticOfInterest,
						TeldeTix.SessionStatistics.StatisticMethod.AverageWeightedByDuration,
						TeldeTix.SessionStatistics.StatisticOrderModifier.PercentFirst,
						15));
					request.Add(new TeldeTix.SessionStatistics.StatisticParameter(
						statisticOfInterest,
						TeldeTix.SessionStatistics.StatisticMethod.AverageWeightedByDuration,
						TeldeTix.SessionStatistics.StatisticOrderModifier.PercentLast,
						33));
				}
			}

			if (request != null)
			{
				SVClient.instance.RequestStatistics(
					new TeldeTix.SessionStatistics.TrainingCategoryFilteringParameters()
					{
						SessionFeedback = currentFilter.SessionFeedback,
						StatisticFeedback = currentFilter.StatisticFeedback,
						TrainingCategoryFilter = currentFilter.TrainingCategoryFilter,
						IncludeSessionsWithNullFeedback = currentFilter.IncludeSessionsWithNullFeedback
					},
					request.ToArray());
				return request.Count / 5;
			}
		}

		return 0;
	}

	/// <summary>
	/// True only when every given type has an entry and, for each type still marked Requested, all
	/// five of its values report IsComplete. Received types are not checked again, and the result
	/// is false without a connection.
	/// </summary>
	private static bool AllStatisticResponsesReturned(IEnumerable<TeldeTix.SessionStatistics.StatisticType> statisticsOfInterest)
	{
		if (SVClient.instance == null || !SVClient.instance.IsConnected())
		{
			return false;
		}
		
		TeldeTix.RequestResult<TeldeTix.SessionStatistics.Statistic> avgOf;
		TeldeTix.SessionStatistics.TrainingCategoryFilteringParameters parameters = new TeldeTix.SessionStatistics.TrainingCategoryFilteringParameters()
		{
			SessionFeedback = currentFilter.SessionFeedback,
			StatisticFeedback = currentFilter.StatisticFeedback,
			TrainingCategoryFilter = currentFilter.TrainingCategoryFilter,
			IncludeSessionsWithNullFeedback = currentFilter.IncludeSessionsWithNullFeedback
		};

		foreach (TeldeTix.SessionStatistics.StatisticType statisticOfInterest in statisticsOfInterest)
		{
			StatisticOfInterestStatus status;
			if (!SessionReview.statisticsOfInterest.TryGetValue(statisticOfInterest, out status))
			{
				return false;
			}

			if (status == StatisticOfInterestStatus.Requested)
			{
				avgOf = SVClient.instance.GetStatistic(
					parameters,
					new TeldeTix.SessionStatistics.StatisticParameter(
						statisticOfInterest,
						TeldeTix.SessionStatistics.StatisticMethod.AverageWeightedByDuration));
				if (!avgOf.IsComplete)
				{
					return false;
				}

				avgOf = SVClient.instance.GetStatistic(
					parameters,
					new TeldeTix.SessionStatistics.StatisticParameter(
						statisticOfInterest,
						TeldeTix.SessionStatistics.StatisticMethod.Max));
				if (!avgOf.IsComplete)
				{
					return false;
				}

				avgOf = SVClient.instance.GetStatistic(
					parameters,
					new TeldeTix.SessionStatistics.StatisticParameter(
						statisticOfInterest,
						TeldeTix.SessionStatistics.StatisticMethod.Min));
				if (!avgOf.IsComplete)
				{
					return false;
				}

				avgOf = SVClient.instance.GetStatistic(
					parameters,
					new TeldeTix.SessionStatistics.StatisticParameter(
						statisticOfInterest,
						TeldeTix.SessionStatistics.StatisticMethod.AverageWeightedByDuration,
						TeldeTix.SessionStatistics.StatisticOrderModifier.PercentFirst,
						15));
				if (!avgOf.IsComplete)
				{
					return false;
				}
				
				avgOf = SVClient.instance.GetStatistic(
					parameters,
					new TeldeTix.SessionStatistics.StatisticParameter(
						statisticOfInterest,
						TeldeTix.SessionStatistics.StatisticMethod.AverageWeightedByDuration,
						TeldeTix.SessionStatistics.StatisticOrderModifier.PercentLast,
						33));
				if (!avgOf.IsComplete)
				{
					return false;
				}
			}
		}

		return true;
	}

	/// <summary>
	/// Once every response is complete, copies the five values of each Requested type into the
	/// category statistic and marks that type Received. Each value's sample count must equal the
	/// session count, which comes from a stored statistic if there is one and otherwise from the
	/// first average. Example: a first average with count 12 and a max with count 11 is a mismatch,
	/// so the loop stops and nothing is stored. The method still returns true because the responses
	/// were complete.
	/// </summary>
	private static bool CheckStatisticsReceived(IEnumerable<TeldeTix.SessionStatistics.StatisticType> statisticsOfInterest)
	{
		bool returnResult = false;

		if (SVClient.instance != null && AllStatisticResponsesReturned(statisticsOfInterest))
		{
			returnResult = true;

			TeldeTix.SessionStatistics.Statistic statistic;
			TeldeTix.SessionStatistics.Statistic avgOf;

			TeldeTix.SessionStatistics.TrainingCategoryFilteringParameters parameters = new TeldeTix.SessionStatistics.TrainingCategoryFilteringParameters()
			{
				SessionFeedback = currentFilter.SessionFeedback,
				StatisticFeedback = currentFilter.StatisticFeedback,
				TrainingCategoryFilter = currentFilter.TrainingCategoryFilter,
				IncludeSessionsWithNullFeedback = currentFilter.IncludeSessionsWithNullFeedback
			};

			int? sessionCount = null;
			CategoryStatistic categoryStatistic;

			categoryStatistics.TryGetValue(currentFilter.TrainingCategoryFilter, out categoryStatistic);
			// Reuses the stored statistic so new types are added to it; max and min keep the more
			// extreme of the old and new values.
			if (categoryStatistic == null)
			{
				categoryStatistic = new CategoryStatistic();
			}
			else
			{
				sessionCount = categoryStatistic.SessionCount;
			}

			// Iterates over a copy because the loop writes into statisticsOfInterest, whose key
			// collection may be the very sequence passed in.
			foreach (TeldeTix.SessionStatistics.StatisticType statisticOfInterest in new List<TeldeTix.SessionStatistics.StatisticType>(statisticsOfInterest))
			{
				if (SessionReview.statisticsOfInterest[statisticOfInterest] == StatisticOfInterestStatus.Requested)
				{
					SessionReview.statisticsOfInterest[statisticOfInterest] = StatisticOfInterestStatus.Received;

					// Average
					avgOf = (TeldeTix.SessionStatistics.Statistic)SVClient.instance.GetStatistic(
						parameters,
						new TeldeTix.SessionStatistics.StatisticParameter(
							statisticOfInterest,
							TeldeTix.SessionStatistics.StatisticMethod.AverageWeightedByDuration));
					// The first type's average sample count becomes the session count when no
					// statistic was stored before.
					categoryStatistic.SetAverageValue(statisticOfInterest, (float)avgOf.Data.Value);
					if (!sessionCount.HasValue)
					{
						sessionCount = avgOf.Data.SampleCount;
					}
					else if (sessionCount.Value != avgOf.Data.SampleCount)
					{
						UnityEngine.Debug.LogError("Session count mismatch");
						sessionCount = null;
						break;
					}


					// Max
					statistic = (TeldeTix.SessionStatistics.Statistic)SVClient.instance.GetStatistic(
						parameters,
						new TeldeTix.SessionStatistics.StatisticParameter(
							statisticOfInterest,
							TeldeTix.SessionStatistics.StatisticMethod.Max));
					categoryStatistic.SetMaxValue(
						statisticOfInterest,
						(float)statistic.Data.Value);
					if (sessionCount.Value != statistic.Data.SampleCount)
					{
						UnityEngine.Debug.LogError("Session count mismatch");
						sessionCount = null;
						break;
					}

					// Min
					statistic = (TeldeTix.SessionStatistics.Statistic)SVClient.instance.GetStatistic(
						parameters,
						new TeldeTix.SessionStatistics.StatisticParameter(
							statisticOfInterest,
							TeldeTix.SessionStatistics.StatisticMethod.Min));
					categoryStatistic.SetMinValue(
						statisticOfInterest,
						(float)statistic.Data.Value);
					if (sessionCount.Value != statistic.Data.SampleCount)
					{
						UnityEngine.Debug.LogError("Session count mismatch");
						sessionCount = null;
						break;
					}

					// Average first 15
					avgOf = (TeldeTix.SessionStatistics.Statistic)SVClient.instance.GetStatistic(
						parameters,
						new TeldeTix.SessionStatistics.StatisticParameter(
							statisticOfInterest,
							TeldeTix.SessionStatistics.StatisticMethod.AverageWeightedByDuration,
							TeldeTix.SessionStatistics.StatisticOrderModifier.PercentFirst,
							15));
					categoryStatistic.SetAverageValueFirst15(
						statisticOfInterest,
						(float)avgOf.Data.Value);
					if (sessionCount.Value != avgOf.Data.SampleCount)
					{
						UnityEngine.Debug.LogError("Session count mismatch");
						sessionCount = null;
						break;
					}

					// Average last 33
					avgOf = (TeldeTix.SessionStatistics.Statistic)SVClient.instance.GetStatistic(
						parameters,
						new TeldeTix.SessionStatistics.StatisticParameter(
							statisticOfInterest,
							TeldeTix.SessionStatistics.StatisticMethod.AverageWeightedByDuration,
							TeldeTix.SessionStatistics.StatisticOrderModifier.PercentLast,
							33));
					categoryStatistic.SetAverageValueLast33(
						statisticOfInterest,
						(float)avgOf.Data.Value);
					if (sessionCount.Value != avgOf.Data.SampleCount)
					{
						UnityEngine.Debug.LogError("Session count mismatch");
						sessionCount = null;
						break;
					}
				}
			}

			// Stored only when every sample count agreed; after a mismatch the whole statistic for
			// this pass is discarded.
			if (sessionCount.HasValue)
			{
				categoryStatistic.SessionCount = sessionCount.Value;

				if (currentFilter.TrainingCategoryFilter.IsEmpty)
				{
					// For the unfiltered review the overall array grows to the server's session
					// count so every session has a slot; it never shrinks here.
					if ((allSummariesArray == null && categoryStatistic.SessionCount > 0)
						 || (allSummariesArray != null && allSummariesArray.Length < categoryStatistic.SessionCount))
					{
						Array.Resize(ref allSummariesArray, categoryStatistic.SessionCount);
					}
				}

				categoryStatistics[currentFilter.TrainingCategoryFilter] = categoryStatistic;
			}
		} 

		return returnResult;
	}

	#endregion

	#region Summaries and related stuff

	/// <summary>
	/// Read-only view of one session's summary handed to callers. Its setters have empty bodies;
	/// MutableSummary writes the protected fields.
	/// </summary>
	public class Summary
	{
		public enum State { None, Pending, Ready };

		/// <summary>
		/// Dictionary key pairing a statistic type with the feedback name it belongs to, so one
		/// summary can hold the same type for several feedbacks. The hash is the type's integer XOR
		/// the name's hash, and null and empty names count as different keys.
		/// </summary>
		protected struct StatisticKey : System.IEquatable<StatisticKey>
		{
			public TeldeTix.SessionStatistics.StatisticType StatisticType 
			{
				get;
				set;
			}

			public string StatisticFeedback
			{
				get;
				set;
			}

			override public bool Equals(object obj)
			{
				if (obj == null) return false;
				if (!(obj is StatisticKey)) return false;

				StatisticKey statisticKey = (StatisticKey)obj;
				return Equals(statisticKey);
			}

			public bool Equals(StatisticKey p)
			{
				if (StatisticFeedback != p.StatisticFeedback) return false;
				if (StatisticType != p.StatisticType) return false;
				return true;
			}

			override public int GetHashCode()
			{
				int hash = (int)StatisticType;
				if (StatisticFeedback != null) hash ^= StatisticFeedback.GetHashCode();
				return hash;
			}

			public static bool operator ==(StatisticKey a, StatisticKey b)
			{
				return a.Equals(b);
			}

			public static bool operator !=(StatisticKey a, StatisticKey b)
			{
				return !a.Equals(b);
			}
		}

		protected string fileName = string.Empty;

        protected string sessionType = string.Empty;
		
		protected string sessionSubType = string.Empty;

		/// <summary>
		/// None means the slot was never requested, Pending means a request was sent, and Ready
		/// means the data has arrived. Only None slots are requested, so a pending summary is never
		/// asked for twice.
		/// </summary>
		protected State currentState = State.None;
		
		protected Dictionary<StatisticKey, float> data = new Dictionary<StatisticKey, float>();

		protected string sessionName = string.Empty;

		protected DateTime date;

		protected float duration = 0;

		protected string originalDateString = string.Empty;

		protected TeldeTix.TrainingCategoryFilter trainingCategoryFilter;

		// Index refers (effectively) to the nth previous session
		protected int sessionIndex = -1;

		/// <summary>
		/// Stays -1 until the summary arrives; InternalAddSummary sets all three indices.
		/// </summary>
		protected int sessionIndexWithinCategory = -1;

		protected int sessionIndexWithinSubCategory = -1;

		/// <summary>
		/// Stays 0 when the attribute is missing or does not parse.
		/// </summary>
		protected int subSessionCount = 0;

		protected string labelText = string.Empty;

		protected string statisticFeedback = string.Empty;

		protected string feedbackDescription = string.Empty;

		protected string primaryFeedbackClassName = string.Empty;

		public string StatisticFeedback
		{
			get { return statisticFeedback; }
		}

		public string PrimaryFeedbackClassName
		{
			get { return primaryFeedbackClassName; }
		}

		public string FeedbackDescription
		{
			get { return feedbackDescription; }
		}

		public int SessionIndex 
		{ 
			get { return sessionIndex;  }
			private set { }
		}

		public int SessionIndexWithinCategory
		{
			get { return sessionIndexWithinCategory; }
			private set { }
		}
		public int SessionIndexWithinSubCategory
		{
			get { return sessionIndexWithinSubCategory; }
			private set { }
		}

		/// <summary>
		/// Looks the value up under the current filter's statistic feedback, or under this
		/// summary's own feedback when the filter has none. It returns null when nothing was stored
		/// under that key; a value stored as NaN comes back as NaN, not null.
		/// </summary>
		public Nullable<float> this[TeldeTix.SessionStatistics.StatisticType val]
		{
			get 
			{ 
			    float value; 
			    if (!data.TryGetValue(new StatisticKey { StatisticType = val, StatisticFeedback = string.IsNullOrEmpty(SessionReview.CurrentFilter.StatisticFeedback) ? statisticFeedback : SessionReview.CurrentFilter.StatisticFeedback}, out value)) 
			    { 
			        return null; 
			    }
			    return  value;
			}
		}

		public string FileName
		{
			get { return fileName; }
			private set { }
		}

		public string SessionType
		{
			get { return sessionType; }
			private set { }
		}
		
		public string SessionSubType
		{
			get { return sessionSubType; }
			private set { }
		}

		public DateTime Date
		{
			get { return date; }
			private set { }
		}

		public float Duration
		{
			get { return duration; }
			private set { }
		}

		public string OriginalDateString
		{
			get { return originalDateString; }
			private set { }
		}

		public TeldeTix.TrainingCategoryFilter TrainingCategoryFilter
		{
			get { return trainingCategoryFilter; }
			private set { }
		}

		public string SessionName
		{
			get { return sessionName; }
			private set { }
		}

		public string Label
		{
			get { return labelText; }
			private set {}
		}

		public State CurrentState
		{
			get { return currentState;  }
			private set { }
		}
		
		public int SubSessionCount
		{
			get { return subSessionCount;  }
			private set { }
		}

        /// <summary>
        /// Shared placeholder returned for missing or out-of-range summaries; its fields hold
        /// defaults and its state is None.
        /// </summary>
        public static Summary NullSummary = new Summary();

	}

	/// <summary>
	/// Writable subclass used only inside SessionReview. Its new properties hide the base ones, so
	/// writes work only through a MutableSummary reference.
	/// </summary>
	private class MutableSummary : Summary
	{
		public new string StatisticFeedback
		{
			get { return statisticFeedback;  }
			set { statisticFeedback = value;  }
		}

		public new string FeedbackDescription
		{
			get { return feedbackDescription; }
			set { feedbackDescription = value; }
		}

		public new string PrimaryFeedbackClassName
		{
			get { return primaryFeedbackClassName; }
			set { primaryFeedbackClassName = value; }
		}

		public new int SessionIndex
		{
			get { return sessionIndex;  }
			set { sessionIndex = value;  }
		}

		public new int SessionIndexWithinCategory
		{
			get { return sessionIndexWithinCategory; }
			set { sessionIndexWithinCategory = value; }
		}

		public new int SessionIndexWithinSubCategory
		{
			get { return sessionIndexWithinSubCategory; }
			set { sessionIndexWithinSubCategory = value; }
		}

		/// <summary>
		/// True for feedback names that AddStatisticValue has recorded on this summary.
		/// </summary>
		public bool HasStatisticFeedback(string statisticFeedback)
		{
			return statisticFeedbacks.Contains(statisticFeedback);
		}

		/// <summary>
		/// Adding a value again for the same type and feedback overwrites the earlier one.
		/// </summary>
		public void AddStatisticValue(string statisticFeedback, TeldeTix.SessionStatistics.StatisticType statisticType, float statisticValue)
		{
			statisticFeedbacks.Add(statisticFeedback);
			data[new StatisticKey { StatisticType = statisticType, StatisticFeedback = statisticFeedback }] = statisticValue;
		}

		public new string FileName
		{
			get { return fileName;  }
			set { fileName = value;  }
		}


		public new string SessionType
		{
			get { return sessionType; }
			set { sessionType = value; }
		}
		
		public new string SessionSubType
		{
			get { return sessionSubType; }
			set { sessionSubType = value; }
		}

		public new DateTime Date
		{
			get { return date;  }
			set { date = value;  }
		}

		public new float Duration
		{
			get { return duration;  }
			set { duration = value;  }
		}

		public new State CurrentState
		{
			get { return currentState;  }
			set { currentState = value;  }
		}

		public new string OriginalDateString
		{
			get { return originalDateString;  }
			set { originalDateString = value;  }
		}

		public new TeldeTix.TrainingCategoryFilter TrainingCategoryFilter
		{
			get { return trainingCategoryFilter;  }
			set { trainingCategoryFilter = value;  }
		}

		public new string SessionName
		{
			get { return sessionName;  }
			set { sessionName = value;  }
		}

		public new string Label
		{
			get { return labelText;  }
			set { labelText = value;  }
		}

		public new int SubSessionCount
		{
			get { return subSessionCount;  }
			set { subSessionCount = value;  }
		}

		private HashSet<string> statisticFeedbacks = new HashSet<string>();
	}
	
	/// <summary>
	/// Category-wide values per statistic type as returned by the server, together with the session
	/// count they cover.
	/// </summary>
	private class CategoryStatistic
	{
		protected Dictionary<TeldeTix.SessionStatistics.StatisticType, float> maxValues = new Dictionary<TeldeTix.SessionStatistics.StatisticType, float>();
		protected Dictionary<TeldeTix.SessionStatistics.StatisticType, float> minValues = new Dictionary<TeldeTix.SessionStatistics.StatisticType, float>();
		protected Dictionary<TeldeTix.SessionStatistics.StatisticType, float> avgValues = new Dictionary<TeldeTix.SessionStatistics.StatisticType, float>();
		protected Dictionary<TeldeTix.SessionStatistics.StatisticType, float> avgValuesFirst15 = new Dictionary<TeldeTix.SessionStatistics.StatisticType, float>();
		protected Dictionary<TeldeTix.SessionStatistics.StatisticType, float> avgValuesLast33 = new Dictionary<TeldeTix.SessionStatistics.StatisticType, float>();

		protected int sessionCount = 0;
		
		public bool TryGetMaxValue(TeldeTix.SessionStatistics.StatisticType summaryValue, out float result)
		{
			return maxValues.TryGetValue(summaryValue, out result);
		}

		public bool TryGetMinValue(TeldeTix.SessionStatistics.StatisticType summaryValue, out float result)
		{
			return minValues.TryGetValue(summaryValue, out result);
		}

		public bool TryGetAverageValue(TeldeTix.SessionStatistics.StatisticType summaryValue, out float result)
		{
			return avgValues.TryGetValue(summaryValue, out result);
		}

		public bool TryGetAverageValueFirst15(TeldeTix.SessionStatistics.StatisticType summaryValue, out float result)
		{
			return avgValuesFirst15.TryGetValue(summaryValue, out result);
		}

		public bool TryGetAverageValueLast33(TeldeTix.SessionStatistics.StatisticType summaryValue, out float result)
		{
			return avgValuesLast33.TryGetValue(summaryValue, out result);
		}

		public int SessionCount
		{
			get { return sessionCount;  }
			set { sessionCount = value;  }
		}

		/// <summary>
		/// Keeps the larger of the stored and the new max, so updates can only raise it.
		/// SetMinValue does the reverse, while the averages are simply overwritten.
		/// </summary>
		public void SetMaxValue(TeldeTix.SessionStatistics.StatisticType summaryValue, float value)
		{
			float refValue;
			if (maxValues.TryGetValue(summaryValue, out refValue))
			{
				if (value > refValue)
				{
					maxValues[summaryValue] = value;
				}
			}
			else
			{
				maxValues[summaryValue] = value;
			}
		}
		public void SetMinValue(TeldeTix.SessionStatistics.StatisticType summaryValue, float value)
		{
			float refValue;
			if (minValues.TryGetValue(summaryValue, out refValue))
			{
				if (value < refValue)
				{
					minValues[summaryValue] = value;
				}
			}
			else
			{
				minValues[summaryValue] = value;
			}
		}
		public void SetAverageValue(TeldeTix.SessionStatistics.StatisticType summaryValue, float value)
		{
			avgValues[summaryValue] = value;
		}
		
		public void SetAverageValueLast33(TeldeTix.SessionStatistics.StatisticType summaryValue, float value)
		{
			avgValuesLast33[summaryValue] = value;
		}

		public void SetAverageValueFirst15(TeldeTix.SessionStatistics.StatisticType summaryValue, float value)
		{
			avgValuesFirst15[summaryValue] = value;
		}
	}

	/// <summary>
	/// Initialised from nullCategoryStatistic, which works because that field appears earlier in
	/// the class and so is initialised first.
	/// </summary>
	private static CategoryStatistic currentCategoryStatistic = nullCategoryStatistic;

	#endregion
	
	#region Preloading

	/// <summary>
	/// Cleared at the start of each RequestSummariesFromCurrentSet call and then filled with the
	/// indices that call marked Pending.
	/// </summary>
	private static Util.MutableList<int> lastRequestedSummaries = new Util.MutableList<int>();

	/// <summary>
	/// Overall SessionIndex of the chosen summary, not its position in the current set; -1 means no
	/// summary is chosen.
	/// </summary>
	private static int currentSummaryIndex = -1;

	private static bool preloadSummaries = false;

	private static int preloadBatchSize = 30;

	/// <summary>
	/// Current-set indices requested by the running preload batch. InternalAddSummary removes each
	/// one as it arrives, and a new batch starts only when the list is empty.
	/// </summary>
	private static List<int> pendingPreloadBatchSummaries = new List<int>();

	/// <summary>
	/// Current-set index the preload works down from; a negative value means there is nothing left
	/// to preload.
	/// </summary>
	private static int preloadBatchPosition = -1;

	public delegate void SummaryArrivalEventHandler(int summaryIndexWithinCurrentSet, Summary summary);

	/// <summary>
	/// Raised by InternalAddSummary, only while statistics are ready, with the summary's position
	/// in the current set or its overall index when it has none.
	/// </summary>
	public static event SummaryArrivalEventHandler OnSummaryBecomeAvailable;

	private static object timerEventSubscriber = null;

	/// <summary>
	/// Returns true on every event; only IntervalElapsed leads to a batch check.
	/// </summary>
	private static bool TimerEventHandler(SVTimer sender, SVTimer.EventType eventType)
	{
		if (eventType == SVTimer.EventType.IntervalElapsed)
		{
            CheckPreloadBatch();
		}
		return true;
	}

    public static SessionReview.Filter CurrentFilter
    {
        get
        {
            return currentFilter;
        }
    }

    /// <summary>
    /// A null or empty class gives the fully empty filter when connected to a pioneer version with
    /// a GP8 device, dropping the current category too. Without those, it gives HRV statistics with
    /// any session feedback. SpO2 sets only the statistic feedback, and any other class sets both
    /// feedbacks. Every case except the empty filter keeps the current category and null-feedback
    /// setting.
    /// </summary>
    public static Filter FilterByUserPreferredFeedback(string feedbackClass)
    {
        Filter returnResult;

        if ((feedbackClass ?? "") == "")
        {
            if (SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.IsPioneerVersion && SVClient.instance.DeviceExists("GP8"))
            {
                returnResult = new Filter();
            }
            else
            {
                returnResult = new Filter(CurrentFilter)
                {
                    StatisticFeedback = "HRV",
                    SessionFeedback = null
                };
            }
        }
        else if (feedbackClass == "SpO2")
        {
            returnResult = new Filter(CurrentFilter)
            {
                StatisticFeedback = feedbackClass,
                SessionFeedback = null
            };
        }
        else
        {
            returnResult = new Filter(CurrentFilter)
            {
                StatisticFeedback = feedbackClass,
                SessionFeedback = feedbackClass
            };
        }

        return returnResult;
    }

    /// <summary>
    /// When the filter has no session feedback, an active feedback class matching the summary's
    /// primary class wins, unless statistics are filtered to SpO2. Otherwise the filter's statistic
    /// feedback is used, and failing that the summary's own.
    /// </summary>
    public static string PreferredFeedbackForSummary(Summary summary)
    {
        if (string.IsNullOrEmpty(CurrentFilter.SessionFeedback))
        {
            if (CurrentFilter.StatisticFeedback != "SpO2" && SVClient.instance != null)
            {
                TeldeTix.FeedbackClass feedbackClass = SVClient.instance.FindFeedbackClass(summary.PrimaryFeedbackClassName);
                if (feedbackClass != null && SVClient.instance.IsFeedbackClassActive(feedbackClass.Name)) {
                    return feedbackClass.Name;
                }
            }
        }

        if (!string.IsNullOrEmpty(CurrentFilter.StatisticFeedback))
        {
            return CurrentFilter.StatisticFeedback;
        }
        return summary.StatisticFeedback;
    }

	/// <summary>
	/// Value type, so assigning a filter copies it. StatisticFeedback falls back to SessionFeedback
	/// when its own value is null or empty, so setting only SessionFeedback makes both read the
	/// same.
	/// </summary>
	public struct Filter : IEquatable<Filter>
	{
		private string statisticFeedback;

		/// <summary>
		/// Copies the raw field rather than the property, so an unset statistic feedback still
		/// falls back after the copy.
		/// </summary>
		public Filter(Filter other)
		{
			this = new Filter();
			this.SessionFeedback = other.SessionFeedback;
			this.statisticFeedback = other.statisticFeedback;
			this.TrainingCategoryFilter = other.TrainingCategoryFilter;
            this.IncludeSessionsWithNullFeedback = other.IncludeSessionsWithNullFeedback;
		}

		public string SessionFeedback { get; set; }

        public string StatisticFeedback
        {
            get
            {
                if (string.IsNullOrEmpty(statisticFeedback))
                {
                    return SessionFeedback;
                }
                return statisticFeedback;
            }
            set
            {
                statisticFeedback = value;
            }
        }
        
        public TeldeTix.TrainingCategoryFilter TrainingCategoryFilter { get; set; }

        public bool IncludeSessionsWithNullFeedback { get; set; }

		override public bool Equals(object obj)
		{
			if (obj == null) return false;
			if (!(obj is Filter)) return false;

			Filter filter = (Filter)obj;
			return Equals(filter);
		}

		public bool Equals(Filter p)
		{
            if (this.IncludeSessionsWithNullFeedback != p.IncludeSessionsWithNullFeedback) return false;
			if (SessionFeedback != p.SessionFeedback) return false;
			if (StatisticFeedback != p.StatisticFeedback) return false;
			if (!TrainingCategoryFilter.Equals(p.TrainingCategoryFilter)) return false;
			return true;
		}

		override public int GetHashCode()
		{
			// Equals and the hash both read StatisticFeedback through its fallback, so equal
			// filters hash alike. The null-feedback flag is ORed into the lowest bit.
			int hash = TrainingCategoryFilter.GetHashCode() | (IncludeSessionsWithNullFeedback ? 1 : 0);
			if (SessionFeedback != null) hash ^= SessionFeedback.GetHashCode();
			if (StatisticFeedback != null) hash ^= StatisticFeedback.GetHashCode();
			return hash;
		}

		public static bool operator ==(Filter a, Filter b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(Filter a, Filter b)
		{
			return !a.Equals(b);
		}

		/// <summary>
		/// IncludeSessionsWithNullFeedback plays no part in emptiness.
		/// </summary>
		public bool IsEmpty { 
			get 
			{ 
				return string.IsNullOrEmpty(SessionFeedback) && string.IsNullOrEmpty(StatisticFeedback) && this.TrainingCategoryFilter.IsEmpty; 
			}
		}

    }

    /// <summary>
    /// Never returns null: missing or out-of-range slots give Summary.NullSummary. The summary
    /// returned may still be pending.
    /// </summary>
    public static Summary GetSummaryFromCurrentSet(int index)
    {
        Summary returnResult = Summary.NullSummary;
        if (currentSessionSummaries != null && index >= 0 && index < currentSessionSummaries.Length)
        {
            MutableSummary result = currentSessionSummaries[index];
            if (result != null)
            {
                returnResult = result;
            }
        }
        return returnResult;
    }


    /// <summary>
    /// Moves the selection only when no request had to be sent. If this call requests the summary,
    /// the selection stays put and the caller must try again once it arrives. A pending slot still
    /// has SessionIndex -1, which selects nothing. The stored index is the overall one, so
    /// CurrentSummary reads from allSummariesArray.
    /// </summary>
    public static void SetCurrentSummary(int index)
    {
		if (state == State.Ready || state == State.ReadyButWaitingForExtraStatistics)
		{
			if (!RequestSummaryFromCurrentSet(index) && currentSessionSummaries != null && index >= 0 && index < currentSessionSummaries.Length
				&& currentSessionSummaries[index] != null)
			{
				currentSummaryIndex = currentSessionSummaries[index].SessionIndex;
			}
		}
	}

	public static Summary CurrentSummary
	{
		get
        {
			// Gives NullSummary when nothing is selected or the index is out of range; an in-range
			// slot is returned as it is, which can be null right after ReloadCurrentSummary.
			Summary result = Summary.NullSummary;
			if (currentSummaryIndex >= 0 && allSummariesArray != null && currentSummaryIndex < allSummariesArray.Length) 
			{
				result = allSummariesArray[currentSummaryIndex];
			}
			return result;
		}
	}

	/// <summary>
	/// Creates an empty slot when needed and, only if that slot is still None, requests that single
	/// session under serverReviewId and marks it Pending. Returns true only when a request was
	/// sent.
	/// </summary>
	public static bool RequestSummaryFromCurrentSet(int index)
	{
		bool returnResult = false;

		if (SVClient.instance != null && SVClient.instance.IsConnected() && currentSessionSummaries != null && index >= 0 && index < currentSessionSummaries.Length)
		{
			MutableSummary s = currentSessionSummaries[index];
			if (s == null)
			{
				s = new MutableSummary();
				currentSessionSummaries[index] = s;
			}
		
			if (s.CurrentState == Summary.State.None)
			{
				SVClient.instance.RequestSummaries(new TeldeTix.SessionReview.FilteringParameters()
				{
					SessionFeedback = currentFilter.SessionFeedback,
                    StatisticFeedback = currentFilter.StatisticFeedback,
                    TrainingCategoryFilter = currentFilter.TrainingCategoryFilter,
					SessionStartIndex = index,
					SessionCount = 1,
                    IncludeSessionsWithNullFeedback = currentFilter.IncludeSessionsWithNullFeedback
				},
				serverReviewId.ToString());
				s.CurrentState = Summary.State.Pending;
				returnResult = true;
			}
		}

		return returnResult;
	}

	/// <summary>
	/// Starts a batch only after the previous one has fully arrived; count is the number of
	/// requests still allowed in it. Example with 100 slots and batch size 30: the first call
	/// covers only slot 99, leaving 29, so the position drops to 70 and slots 70 to 98 fill the
	/// batch. When those arrive, the next tick finds 70 to 99 handled, moves to 40 and requests 40
	/// to 69. Near the start the position is clamped to 0 once and then goes negative, which ends
	/// preloading.
	/// </summary>
	private static void CheckPreloadBatch()
	{
		if (pendingPreloadBatchSummaries.Count == 0)
		{
			Util.ImmutableList<int> requestedSummaries;

			int count = preloadBatchSize;
			while (pendingPreloadBatchSummaries.Count < preloadBatchSize && preloadBatchPosition >= 0)
			{
				requestedSummaries = RequestSummariesFromCurrentSet(preloadBatchPosition, count);
				for (int i = 0; i < requestedSummaries.Count; i++)
				{
					pendingPreloadBatchSummaries.Add(requestedSummaries[i]);
				}

				count -= requestedSummaries.Count;
				
				if (preloadBatchPosition > 0 && preloadBatchPosition - count < 0)
				{
					preloadBatchPosition = 0;
				}
				else
				{
					preloadBatchPosition -= count;
				}		
			}
		}
	}

	/// <summary>
	/// Walks slots start to start+count-1, clipped to the set, and creates empty slots as needed.
	/// Every None slot is marked Pending, and one server request is sent per run of consecutive
	/// None slots. Example: slots 5 to 9 with 7 already arrived give two requests, for 5 to 6 and 8
	/// to 9. Returns the indices it marked; nothing is requested without a connection or a built
	/// set.
	/// </summary>
	public static Util.ImmutableList<int> RequestSummariesFromCurrentSet(int startIndex, int count)
	{
		lastRequestedSummaries.Clear();

		if (SVClient.instance != null && SVClient.instance.IsConnected() && currentSessionSummaries != null && 
			 startIndex >= 0)
		{
			int rangeStartIndex = -1;
			int rangeEndIndex = -1;

			for (int i = startIndex; i < currentSessionSummaries.Length && i < startIndex + count; i++)
			{
				MutableSummary s = currentSessionSummaries[i];
				if (s == null)
				{
					s = new MutableSummary();
					currentSessionSummaries[i] = s;
				}
				
				if (s.CurrentState == Summary.State.None)
				{
					if (rangeStartIndex < 0)
					{
						rangeStartIndex = i;
					}

					s.CurrentState = Summary.State.Pending;
					lastRequestedSummaries.Add(i);

					if (i + 1 >= currentSessionSummaries.Length || i + 1 >= startIndex + count)
					{
						rangeEndIndex = i;
					}
				} 
				else if (rangeStartIndex >= 0)
				{
					rangeEndIndex = i - 1;
					if (rangeEndIndex < 0)
					{
						rangeEndIndex = 0;
					}
				}

				if (rangeStartIndex >= 0 && rangeEndIndex >= 0)
				{
					int rangeCount = rangeEndIndex - rangeStartIndex + 1;

					SVClient.instance.RequestSummaries(new TeldeTix.SessionReview.FilteringParameters()
					{
						SessionFeedback = currentFilter.SessionFeedback,
                        StatisticFeedback = currentFilter.StatisticFeedback,
                        TrainingCategoryFilter = currentFilter.TrainingCategoryFilter,
						SessionStartIndex = rangeStartIndex,
						SessionCount = rangeCount,
                        IncludeSessionsWithNullFeedback = currentFilter.IncludeSessionsWithNullFeedback
					},
					serverReviewId.ToString());

					rangeStartIndex = -1;
					rangeEndIndex = -1;
				}
			}
		}

		return lastRequestedSummaries;
	}

	/// <summary>
	/// Handles one summary arriving from the server as attribute strings. It drops a summary for
	/// another statistic feedback, one tagged with a different review id, an unparsable or already
	/// stored date, and one missing any of the three indices; a missing RequestId is accepted. The
	/// summary goes into its current-set slot when its category matches the filter, otherwise into
	/// its overall slot, reusing any placeholder already there. It is then stored by date and by
	/// overall index.
	/// </summary>
	private static void InternalAddSummary(Dictionary<string, string> summaryAttributes)
	{
		// Filter by the statistic feedback -- since we can not do that on the server
		string statisticFeedback;
		summaryAttributes.TryGetValue("StatisticFeedback", out statisticFeedback);
		if (!string.IsNullOrEmpty(currentFilter.StatisticFeedback) && statisticFeedback != currentFilter.StatisticFeedback)
		{
			return;
		}

		string sRequestId;
		summaryAttributes.TryGetValue("RequestId", out sRequestId);

		if (!string.IsNullOrEmpty(sRequestId))
		{
			uint requestId;
			if (!UInt32.TryParse(sRequestId, out requestId) || requestId != serverReviewId)
            {
				UnityEngine.Debug.LogWarning("Ignoring belated summary response. Request id " + sRequestId);
				return;
			}
        }

		string value;
		if (summaryAttributes.TryGetValue("Date", out value))
		{
			bool goOn = true;
			DateTime dateOfSummary = new DateTime();
            try
            {
                // Convert.ToDateTime parses using the current culture. A failure is only logged,
                // and the summary is skipped.
                dateOfSummary = Convert.ToDateTime(value);   
            }
            catch (Exception e)
            {
                goOn = false;
				UnityEngine.Debug.Log(e.Message);
            }
				
			// Date is the duplicate key: a second summary with the same timestamp is dropped even
			// if its indices differ.
			if (goOn && !allSessionSummaries.ContainsKey(dateOfSummary)) 
			{
				string originalDate = value;
				
				int sessionIndex;
				int sessionIndexWithinCategory;
				int sessionIndexWithinSubCategory;
				
				// All three indices must be present, non-empty and integers; otherwise the summary
				// is dropped without logging.
				if (summaryAttributes.TryGetValue("SessionIndex", out value) && value != string.Empty && int.TryParse(value, out sessionIndex) && 
					summaryAttributes.TryGetValue("SessionIndexWithinCategory", out value) && value != string.Empty && int.TryParse(value, out sessionIndexWithinCategory) && 
					summaryAttributes.TryGetValue("SessionIndexWithinSubCategory", out value) && value != string.Empty && int.TryParse(value, out sessionIndexWithinSubCategory))
				{
					string sessionType = string.Empty;
					string sessionSubType = string.Empty;
					string ptsCategory = string.Empty;
					string ptsSubCategory = string.Empty;
					summaryAttributes.TryGetValue(RenviTor.ATT_SESSION_TYPE.ToString(), out sessionType);
                    summaryAttributes.TryGetValue(RenviTor.ATT_SESSION_SUBTYPE.ToString(), out sessionSubType);
					summaryAttributes.TryGetValue("Category", out ptsCategory);
					summaryAttributes.TryGetValue("SubCategory", out ptsSubCategory);

					string subSessionCountString;
					int subSessionCount = 0;
					if (summaryAttributes.TryGetValue("SubSessionCount", out subSessionCountString) && subSessionCountString != string.Empty)
					{
						if (!int.TryParse(subSessionCountString, out subSessionCount))
						{
							subSessionCount = 0;
						}
					}

					// A known category becomes an item-level filter when the sub-category names a
					// known item, and a category-level filter otherwise. An unknown category
					// leaves the filter empty.
					TeldeTix.ITrainingCategory category = SVClient.instance.FindCategory(ptsCategory);
					TeldeTix.TrainingCategoryFilter trainingCategoryFilter = new TeldeTix.TrainingCategoryFilter();
					if (category != null)
					{
						TeldeTix.ITrainingCategoryItem item = category.FindItem(ptsSubCategory);
						trainingCategoryFilter = new TeldeTix.TrainingCategoryFilter(item);
						if (trainingCategoryFilter.IsEmpty)
						{
							trainingCategoryFilter = new TeldeTix.TrainingCategoryFilter(category);
						}
					}

					// Grows the overall array until sessionIndex fits; for example, index 41 in a
					// 30-slot array gives 42 slots.
					if (allSummariesArray == null || sessionIndex >= allSummariesArray.Length)
					{
						Array.Resize(ref allSummariesArray, sessionIndex + 1);
					}

					MutableSummary s = null;

					// Defaults to the overall index, which is what the event reports for the
					// unfiltered review or for a summary outside the current category.
					int indexInCurrentSet = sessionIndex; 
					// For a matching category the placeholder made by a request is reused, so the
					// slot keeps the same object. The current set grows if the server's index goes
					// past its end.
					if (!currentFilter.TrainingCategoryFilter.IsEmpty && !trainingCategoryFilter.IsEmpty)
					{
						if (currentFilter.TrainingCategoryFilter.IsFull)
						{
							if (currentFilter.TrainingCategoryFilter.TrainingCategoryItem.Equals(trainingCategoryFilter.TrainingCategoryItem))
							{
								if (currentSessionSummaries == null || sessionIndexWithinSubCategory >= currentSessionSummaries.Length)
								{
									Array.Resize(ref currentSessionSummaries, sessionIndexWithinSubCategory + 1);
								}
								
								indexInCurrentSet = sessionIndexWithinSubCategory;

								s = currentSessionSummaries[sessionIndexWithinSubCategory];
								if (s == null)
								{
									s = new MutableSummary();
									currentSessionSummaries[sessionIndexWithinSubCategory] = s;
								}
							}
						}
						else
						{
							if (currentFilter.TrainingCategoryFilter.TrainingCategory.Equals(trainingCategoryFilter.TrainingCategory))
							{
								if (currentSessionSummaries == null || sessionIndexWithinCategory >= currentSessionSummaries.Length)
								{
									Array.Resize(ref currentSessionSummaries, sessionIndexWithinCategory + 1);
								}
								
								indexInCurrentSet = sessionIndexWithinCategory;
								
								s = currentSessionSummaries[sessionIndexWithinCategory];
								if (s == null)
								{
									s = new MutableSummary();
									currentSessionSummaries[sessionIndexWithinCategory] = s;
								}
							}
						}
					}

					// Falls back to the overall slot, so a summary outside the current category
					// never lands in currentSessionSummaries.
					if (s == null)
					{
						s = allSummariesArray[sessionIndex];
					}
					
					if (s == null)
					{
						s = new MutableSummary();
					}

					// These fields are overwritten on every arrival, so a placeholder takes on the
					// server's values.
					s.TrainingCategoryFilter = trainingCategoryFilter;
					s.SessionIndex = sessionIndex;
					s.SessionIndexWithinCategory = sessionIndexWithinCategory;
					s.SessionIndexWithinSubCategory = sessionIndexWithinSubCategory;
					s.SessionType = sessionType;
					s.SessionSubType = sessionSubType;
					s.SubSessionCount = subSessionCount;

					if (summaryAttributes.TryGetValue(RenviTor.ATT_SESSION_NAME.ToString(), out value))
					{
						s.SessionName = value;
					}
					if (summaryAttributes.TryGetValue(RenviTor.ATT_FILENAME.ToString(), out value))
					{
						s.FileName = value;
					}
					if (summaryAttributes.TryGetValue("Label", out value))
					{
						s.Label = value;
					}
					if (summaryAttributes.TryGetValue("FeedbackType", out value))
					{
						s.FeedbackDescription = value;
					}
					if (summaryAttributes.TryGetValue("StatisticFeedback", out value))
					{
						s.StatisticFeedback = value;
					}
					if (summaryAttributes.TryGetValue("PrimaryFeedbackClassName", out value))
					{
						s.PrimaryFeedbackClassName = value;
					}

					if (summaryAttributes.TryGetValue("Duration", out value)) {
						if (value != string.Empty) {
							float durationFloat = 0.0f;
							if (float.TryParse(value, out durationFloat)) {
								s.Duration = durationFloat;
							}
						}
					}
					
					// Each StatisticType is looked up as an attribute key by its enum name.
					Array statisticTypes = Enum.GetValues(typeof(TeldeTix.SessionStatistics.StatisticType));
					for (int i = 0; i < statisticTypes.Length; i++)
					{
						float statisticValue;
						if (summaryAttributes.TryGetValue(statisticTypes.GetValue(i).ToString(), out value))
						{
							// An empty value is stored as NaN, so the type still gets an entry,
							// while unparsable text stores nothing. float.TryParse uses the
							// current culture.
							statisticValue = float.NaN;
							if (string.IsNullOrEmpty(value) || float.TryParse(value, out statisticValue))
							{
								TeldeTix.SessionStatistics.StatisticType statisticType = (TeldeTix.SessionStatistics.StatisticType)statisticTypes.GetValue(i);
								if (statisticType == TeldeTix.SessionStatistics.StatisticType.SCLAverage || statisticType == TeldeTix.SessionStatistics.StatisticType.SCLChange) {
									// This is dumb :(, SV2 sends it without multipling it by SCL_RESISTANCE_MULTIPLIER
									statisticValue *= SVClient.SkinConductanceValueMultiplier;
								}
								s.AddStatisticValue(statisticFeedback, statisticType, statisticValue);
							}
						}
					}

					s.CurrentState = Summary.State.Ready;
					s.Date = dateOfSummary;
					s.OriginalDateString = originalDate;
					// SortedList.Add throws on a duplicate key, which the ContainsKey check above
					// rules out.
					allSessionSummaries.Add(dateOfSummary, s);
					allSummariesArray[sessionIndex] = s;
					// Listeners are told only once statistics are ready. Earlier arrivals are
					// stored silently and picked up when the current set is built.
					if (state == State.Ready || state == State.ReadyButWaitingForExtraStatistics)
					{
						if (OnSummaryBecomeAvailable != null)
						{
							// no need to broadcast events about stuff that does not belong to currently selected category
							if (!s.TrainingCategoryFilter.IsEmpty || currentFilter.TrainingCategoryFilter.IsEmpty)
							{
								OnSummaryBecomeAvailable(indexInCurrentSet, s);
							}
						} 
					}

					// Removes only the first matching entry, comparing against the current-set
					// index that the batch recorded.
					for (int i = 0; i < pendingPreloadBatchSummaries.Count; i++)
					{
						if (pendingPreloadBatchSummaries[i] == indexInCurrentSet)
						{
							pendingPreloadBatchSummaries.RemoveAt(i);
							break;
						}
					}
				}
			}
		}
	}

    /// <summary>
    /// Drops the selected summary from both caches and from the current set, then requests it again
    /// by its position in the set. If it was not found there in the Ready state, the position stays
    /// -1 and nothing is requested, although the caches are still cleared.
    /// </summary>
    public static void ReloadCurrentSummary()
    {
        if (currentSummaryIndex >= 0 && allSummariesArray != null && currentSummaryIndex < allSummariesArray.Length)
        {
            int summaryIndexWithinCurrentSet = -1;
            for (int i = 0; currentSessionSummaries != null && i < currentSessionSummaries.Length; i++)
            {
                if (currentSessionSummaries[i] != null && currentSessionSummaries[i].SessionIndex == currentSummaryIndex && currentSessionSummaries[i].CurrentState == Summary.State.Ready)
                {
                    summaryIndexWithinCurrentSet = i;
                    break;
                }
            }

            MutableSummary summary = allSummariesArray[currentSummaryIndex];
            if (summary != null && summary.CurrentState == Summary.State.Ready)
            {
                allSessionSummaries.Remove(summary.Date);
                allSummariesArray[currentSummaryIndex] = null;
            }

            if (currentSessionSummaries != null && summaryIndexWithinCurrentSet >= 0 && summaryIndexWithinCurrentSet < currentSessionSummaries.Length)
            {
                currentSessionSummaries[summaryIndexWithinCurrentSet] = null;
            }

            RequestSummaryFromCurrentSet(summaryIndexWithinCurrentSet);
        }
    }
	#endregion

    #region Statistics stuff

    /// <summary>
    /// None means not requested yet, Requested means values are pending, and Received means the
    /// values have been copied into the category statistic.
    /// </summary>
    private enum StatisticOfInterestStatus { None, Requested, Received }
    
    /// <summary>
    /// Shared by all callers of IsReadyForUse. It is cleared by EndReview, Clear and
    /// ReloadCurrentSummarySetStatistics, but not by BeginReview.
    /// </summary>
    private static readonly Dictionary<TeldeTix.SessionStatistics.StatisticType, StatisticOfInterestStatus> statisticsOfInterest = new Dictionary<TeldeTix.SessionStatistics.StatisticType, StatisticOfInterestStatus>();
    
    #endregion

	#region Server identification

	/// <summary>
	/// Sent with every summary request and compared with the RequestId that comes back; Clear
	/// increments it so older replies are ignored.
	/// </summary>
	private static uint serverReviewId = 0;

	#endregion

    #region Feedback filtering constants

    public const string AnyFeedback = "";
	
	#endregion
}
