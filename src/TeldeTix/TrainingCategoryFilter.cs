/*
 * Holds a filter that selects nothing, a whole training category, or one item together with its
 * category, and orders such filters. The constructors fix the category and item pair and build the
 * ToString text up front. The item constructor takes the category from the item and drops the item
 * when that category is null. IsEmpty, IsPartial and IsFull classify the pair.
 * TrainingCategoryFilterComparer sorts empty filters before category filters, and category filters
 * before item filters, ordering by user-friendly name within a kind.
 */
using System.Collections.Generic;

namespace TeldeTix
{
    public struct TrainingCategoryFilter : System.IEquatable<TrainingCategoryFilter>
    {
        public readonly ITrainingCategory TrainingCategory;
        /// <summary>
        /// Both constructors keep this rule: a non-null item implies a non-null category taken from
        /// that item.
        /// </summary>
        public readonly ITrainingCategoryItem TrainingCategoryItem;
        public readonly string ToStringResult;

        /// <summary>
        /// A null category yields an empty filter shown as "{}".
        /// </summary>
        public TrainingCategoryFilter(ITrainingCategory trainingCategory)
        {
            this.TrainingCategory = trainingCategory;
            this.TrainingCategoryItem = null;
            if (this.TrainingCategory != null)
            {
                this.ToStringResult = string.Format("{{ category: {0} }}", this.TrainingCategory.UserFriendlyName);
            }
            else
            {
                this.ToStringResult = "{}";
            }
        }
        /// <summary>
        /// A non-null item whose Category is null leaves both fields null, so the filter reports
        /// IsEmpty while ToString shows "{ ERROR }".
        /// </summary>
        public TrainingCategoryFilter(ITrainingCategoryItem trainingCategoryItem)
        {
            this.TrainingCategory = null;
            this.TrainingCategoryItem = trainingCategoryItem;
            if (this.TrainingCategoryItem != null)
            {
                this.TrainingCategory = this.TrainingCategoryItem.Category;
                if (this.TrainingCategory == null)
                {
                    // Illegal
                    this.TrainingCategoryItem = null;
                    this.ToStringResult = "{ ERROR }";
                }
                else
                {
                    this.ToStringResult = string.Format("{{ category: {0}, item: {1} }}", this.TrainingCategory.UserFriendlyName,
                        this.TrainingCategoryItem.UserFriendlyName);
                }
            }
            else
            {
                this.ToStringResult = "{}";
            }
        }

        /// <summary>
        /// Relies on the constructor rule that an item always comes with its category.
        /// </summary>
        public bool IsFull
        {
            get { return this.TrainingCategoryItem != null; }
        }

        public bool IsPartial
        {
            get { return this.TrainingCategory != null && this.TrainingCategoryItem == null; }
        }

        public bool IsEmpty
        {
            get { return this.TrainingCategory == null; }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (!(obj is TrainingCategoryFilter))
                return false;

            TrainingCategoryFilter c = (TrainingCategoryFilter)obj;
            return this.Equals(c);
        }
        /// <summary>
        /// Each field passes when both sides hold the same reference, both null included, because
        /// the object casts make the test a reference comparison. Otherwise this side must be
        /// non-null and its Equals must accept the other.
        /// </summary>
        public bool Equals(TrainingCategoryFilter k)
        {
            if ((object)this.TrainingCategory != (object)k.TrainingCategory)
            {
                if (this.TrainingCategory == null || this.TrainingCategory.Equals(k.TrainingCategory) == false)
                    return false;
            }
            if ((object)this.TrainingCategoryItem != (object)k.TrainingCategoryItem)
            {
                if (this.TrainingCategoryItem == null || this.TrainingCategoryItem.Equals(k.TrainingCategoryItem) == false)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// XORs the hashes of the non-null fields, so an empty filter hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            int result = 0;
            if (this.TrainingCategory != null)
                result ^= this.TrainingCategory.GetHashCode();
            if (this.TrainingCategoryItem != null)
                result ^= this.TrainingCategoryItem.GetHashCode();

            return result;
        }
        /// <summary>
        /// A default-constructed filter never ran a constructor, so this returns null for it.
        /// </summary>
        public override string ToString()
        {
            return this.ToStringResult;
        }

        public static bool operator ==(TrainingCategoryFilter a, TrainingCategoryFilter b)
        {
            return a.Equals(b);
        }
        public static bool operator !=(TrainingCategoryFilter a, TrainingCategoryFilter b)
        {
            return !a.Equals(b);
        }
    }
    public struct TrainingCategoryFilterComparer : IComparer<TrainingCategoryFilter>
    {
        /// <summary>
        /// Full filters sort after all others and compare by item name only, so items from
        /// different categories interleave. Partial filters sort after empty ones and compare by
        /// category name.
        /// </summary>
        int IComparer<TrainingCategoryFilter>.Compare(TrainingCategoryFilter x, TrainingCategoryFilter y)
        {
            if (x == y)
            {
                return 0;
            }
            else if (x.TrainingCategoryItem != null)
            {
                if (y.TrainingCategoryItem == null)
                {
                    return 1;
                }
                else
                {
                    // Uses string.CompareTo, which is culture-sensitive.
                    return x.TrainingCategoryItem.UserFriendlyName.CompareTo(y.TrainingCategoryItem.UserFriendlyName);
                }
            }
            else if (x.TrainingCategory != null)
            {
                if (y.TrainingCategory == null)
                {
                    return 1;
                }
                else if (y.TrainingCategoryItem == null)
                {
                    return x.TrainingCategory.UserFriendlyName.CompareTo(y.TrainingCategory.UserFriendlyName);
                }
            }

            // Reached when x is empty and y is not, or when x is partial and y is full; both cases
            // place x first.
            return -1;
        }
    }
}
