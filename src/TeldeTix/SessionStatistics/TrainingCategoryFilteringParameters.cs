/*
 * Two value types describe how sessions are selected for statistics: feedback rules, which
 * training categories to include, and whether sessions without feedback count. Both compare by
 * value, and StatisticFeedback falls back to SessionFeedback when it is null or empty. The complex
 * variant stores its categories and items in hash sets, treats an empty sequence like null,
 * compares the sets regardless of order, and caches its hash code until a setter changes a field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldeTix.SessionStatistics
{
	public struct TrainingCategoryFilteringParameters : IEquatable<TrainingCategoryFilteringParameters>
	{
		/// <summary>Rule on the Performance Feedback of the sessions.</summary>
		private string sessionFeedback;
		/// <summary>Rule on the Performance Feedback used by the Statistics Engine.</summary>
		private string statisticFeedback;
		/// <summary>Filter of the Training Categories of the sessions.</summary>
		private TrainingCategoryFilter trainingCategoryFilter;
		private bool includeSessionsWithNullFeedback;

		public string SessionFeedback
		{
			readonly get
			{
				return sessionFeedback;
			}
			set
			{
				sessionFeedback = value;
			}
		}

		public string StatisticFeedback
		{
			get
			{
				// Returns the effective rule: with SessionFeedback "A" and no statistic rule, the
				// result is "A", so that instance equals one whose statistic rule is explicitly
				// "A".
				return string.IsNullOrEmpty(statisticFeedback) ? SessionFeedback : statisticFeedback;
			}
			set
			{
				statisticFeedback = value;
			}
		}

		/// <summary>Filter of the Training Categories of the sessions.</summary>
		public TrainingCategoryFilter TrainingCategoryFilter
		{
			readonly get
			{
				return trainingCategoryFilter;
			}
			set
			{
				trainingCategoryFilter = value;
			}
		}

		public bool IncludeSessionsWithNullFeedback
		{
			readonly get
			{
				return includeSessionsWithNullFeedback;
			}
			set
			{
				includeSessionsWithNullFeedback = value;
			}
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (!(obj is TrainingCategoryFilteringParameters))
			{
				return false;
			}
			TrainingCategoryFilteringParameters rtm = (TrainingCategoryFilteringParameters)obj;
			return Equals(rtm);
		}

		public bool Equals(TrainingCategoryFilteringParameters p)
		{
			if (IncludeSessionsWithNullFeedback != p.IncludeSessionsWithNullFeedback)
			{
				return false;
			}
			// String inequality compares values, not references.
			if (SessionFeedback != p.SessionFeedback)
			{
				return false;
			}
			if (StatisticFeedback != p.StatisticFeedback)
			{
				return false;
			}
			if (!TrainingCategoryFilter.Equals(p.TrainingCategoryFilter))
			{
				return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			// Uses the effective StatisticFeedback, as Equals does, so equal instances hash alike.
			// When the statistic rule falls back to the session rule, the same string hash is
			// XORed twice and cancels out.
			int hash = TrainingCategoryFilter.GetHashCode() | (IncludeSessionsWithNullFeedback ? 1 : 0);
			if (SessionFeedback != null) hash = hash ^ SessionFeedback.GetHashCode();
			if (StatisticFeedback != null) hash = hash ^ StatisticFeedback.GetHashCode();
			return hash;
		}

		public static bool operator ==(TrainingCategoryFilteringParameters a, TrainingCategoryFilteringParameters b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(TrainingCategoryFilteringParameters a, TrainingCategoryFilteringParameters b)
		{
			return !a.Equals(b);
		}
	}

	public struct TrainingCategoryComplexFilteringParameters : IEquatable<TrainingCategoryComplexFilteringParameters>
	{
		/// <summary>
		/// Null stands for an empty selection; the setter stores null for empty input, so null and
		/// empty compare equal.
		/// </summary>
		private HashSet<ITrainingCategory> trainingCategories;
		private HashSet<ITrainingCategoryItem> trainingCategoryItems;
		private string sessionFeedback;
		private string statisticFeedback;
		private bool includeSessionsWithNullFeedback;
		// cached hash code, needed when hashed in collection since otherwise GetHashCode is called constantly
		private int hashCode;
		/// <summary>
		/// A default struct has this flag false and hashCode 0, which is also what
		/// CalculateHashCode gives for all-default fields.
		/// </summary>
		private bool hashCodeNeedsRecalculating;

		public string SessionFeedback
		{
			get
			{
				return sessionFeedback;
			}
			set
			{
				sessionFeedback = value;
				hashCodeNeedsRecalculating = true;
			}
		}

		public string StatisticFeedback
		{
			get
			{
				return string.IsNullOrEmpty(statisticFeedback) ? SessionFeedback : statisticFeedback;
			}
			set
			{
				statisticFeedback = value;
				hashCodeNeedsRecalculating = true;
			}
		}

		/// <summary>Training Category Items.</summary>
		public IEnumerable<ITrainingCategoryItem> TrainingCategoryItems
		{
			get
			{
				return trainingCategoryItems;
			}
			set
			{
				// Count() enumerates the input once and the set enumerates it again; duplicates
				// collapse in the set.
				if (value == null || value.Count() == 0)
				{
					trainingCategoryItems = null;
				}
				else
				{
					// Copies into a new set, so later changes to the caller's collection do not
					// affect this instance.
					trainingCategoryItems = new HashSet<ITrainingCategoryItem>(value);
				}
				hashCodeNeedsRecalculating = true;
			}
		}

		/// <summary>Training Categories.</summary>
		public IEnumerable<ITrainingCategory> TrainingCategories
		{
			get
			{
				return trainingCategories;
			}
			set
			{
				if (value == null || value.Count() == 0)
				{
					trainingCategories = null;
				}
				else
				{
					trainingCategories = new HashSet<ITrainingCategory>(value);
				}
				hashCodeNeedsRecalculating = true;
			}
		}

		public bool IncludeSessionsWithNullFeedback
		{
			get
			{
				return includeSessionsWithNullFeedback;
			}
			set
			{
				includeSessionsWithNullFeedback = value;
				hashCodeNeedsRecalculating = true;
			}
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (!(obj is TrainingCategoryComplexFilteringParameters))
			{
				return false;
			}
			TrainingCategoryComplexFilteringParameters rtm = (TrainingCategoryComplexFilteringParameters)obj;
			return Equals(rtm);
		}

		public bool Equals(TrainingCategoryComplexFilteringParameters p)
		{
			if (IncludeSessionsWithNullFeedback != p.IncludeSessionsWithNullFeedback)
			{
				return false;
			}
			if (SessionFeedback != p.SessionFeedback)
			{
				return false;
			}
			if (StatisticFeedback != p.StatisticFeedback)
			{
				return false;
			}
			// The reference check covers both-null and same-set cases; otherwise SetEquals
			// compares contents, ignoring order.
			if (trainingCategories != p.trainingCategories)
			{
				if (trainingCategories == null || p.trainingCategories == null)
				{
					return false;
				}
				// Check if the HashSets have the same items.
				if (!trainingCategories.SetEquals(p.trainingCategories))
				{
					return false;
				}
			}
			if (trainingCategoryItems != p.trainingCategoryItems)
			{
				if (trainingCategoryItems == null || p.trainingCategoryItems == null)
				{
					return false;
				}
				// Check if the HashSets have the same items.
				if (!trainingCategoryItems.SetEquals(p.trainingCategoryItems))
				{
					return false;
				}
			}
			return true;
		}

		public override int GetHashCode()
		{
			// Computed on the first call after any setter and reused until the next change.
			if (hashCodeNeedsRecalculating)
			{
				CalculateHashCode();
				hashCodeNeedsRecalculating = false;
			}
			return hashCode;
		}

		/// <summary>
		/// XOR over the elements is order-independent, matching SetEquals, so {a, b} and {b, a}
		/// hash alike; the null-feedback flag seeds the value with 1 or 0.
		/// </summary>
		private void CalculateHashCode()
		{
			hashCode = IncludeSessionsWithNullFeedback ? 1 : 0;
			if (SessionFeedback != null)
			{
				hashCode ^= SessionFeedback.GetHashCode();
			}
			if (StatisticFeedback != null)
			{
				hashCode ^= StatisticFeedback.GetHashCode();
			}
			if (TrainingCategories != null)
			{
				foreach (ITrainingCategory tc in TrainingCategories)
				{
					hashCode ^= tc.GetHashCode();
				}
			}
			if (TrainingCategoryItems != null)
			{
				foreach (ITrainingCategoryItem tc in TrainingCategoryItems)
				{
					hashCode ^= tc.GetHashCode();
				}
			}
		}

		public static bool operator ==(TrainingCategoryComplexFilteringParameters a, TrainingCategoryComplexFilteringParameters b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(TrainingCategoryComplexFilteringParameters a, TrainingCategoryComplexFilteringParameters b)
		{
			return !a.Equals(b);
		}
	}
}
