/*
 * Interfaces for training categories and the manager that lists, finds and runs their items.
 * DualDrive elsewhere in this code asks the manager for the category named "Games", asks that
 * category for an item by name, and passes the item to RunItem.
 */
using System;

namespace TeldeTix {
    /// <summary>
    /// Equality between categories goes through IEquatable&lt;ITrainingCategory&gt;.Equals, not
    /// only reference comparison.
    /// </summary>
    public interface ITrainingCategory : IEquatable<ITrainingCategory> {
        string Name { get; }

        string UserFriendlyName { get; }

        ITrainingCategoryItem GetItemAt(int index);

        int ItemCount { get; }

        int SeparatorItemCount { get; }

        ITrainingCategoryItem FindItem(string itemName);

        bool ItemExists(ITrainingCategoryItem item);

        ITrainingCategoryItem SeparatorItem { get; }

        bool CustomItemsAllowed { get; }

        bool IsNewItem(string itemName);

        string GetProductFeatureRequiredByItem(string itemName);
    }

    public interface ITrainingCategoryManager {
        ITrainingCategory GetCategoryAt(int index);

        int CategoryCount { get; }

        ITrainingCategory FindCategory(string categoryName);

        bool CategoryExists(ITrainingCategory category);

        void RunItem(ITrainingCategoryItem item);

        /// <summary>
        /// The feedback is named by a string, and the answer applies to one item.
        /// </summary>
        bool ItemSupportsFeedback(ITrainingCategoryItem item, string feedback);
    }
}
