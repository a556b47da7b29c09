/*
 * Extension methods over the activation managers that keep no state: fixed product keys feed the
 * product manager's request and lookup calls, and the feedback manager's registry is walked to
 * list active channel numbers or handed to the registry helpers that collect sensor types.
 */
#nullable enable

using System.Collections.Generic;
using TeldeTix.Biofeedback;
using Collections = TeldeTix.Collections;

namespace TeldeTix.Activation.Extensions
{
    public static class ActivationManagerExtensions
    {
        /// <summary>
        /// The three clinical-version methods all use the product key "AdvancedGraphing", so a
        /// change to it must be made in each of them.
        /// </summary>
        public static void RequestClinicalVersionActivation(this IProductActivationManager activationManager)
        {
            activationManager.RequestProductActivation("AdvancedGraphing");
        }

        public static void RequestClinicalVersionInformation(this IProductActivationManager activationManager)
        {
            activationManager.RequestProductInformation("AdvancedGraphing");
        }

        public static IProduct? GetClinicalVersionProduct(this IProductActivationManager activationManager)
        {
            return activationManager.GetProduct("AdvancedGraphing");
        }

        /// <summary>
        /// The pioneer-version methods share the key "AlivePioneer"; there is no information
        /// request for it here.
        /// </summary>
        public static void RequestPioneerVersionActivation(this IProductActivationManager activationManager)
        {
            activationManager.RequestProductActivation("AlivePioneer");
        }

        public static IProduct? GetPioneerVersionProduct(this IProductActivationManager activationManager)
        {
            return activationManager.GetProduct("AlivePioneer");
        }

        /// <summary>
        /// Merges the channel numbers of every active feedback class into one ascending list
        /// without repeats; numbers used only by inactive classes are left out.
        /// </summary>
        public static Collections.IReadOnlyList<OneBasedFeedbackChannelNumber>
                      AllFeedbackChannelNumbers(this TeldeTix.Activation.IFeedbackActivationManager activationManager)
        {
            var chanNumsList = new List<OneBasedFeedbackChannelNumber>();

            var numFeedbackClasses = activationManager.FeedbackClassRegistry.FeedbackClassCount;

            for (int feedbackClassIndex = 0; feedbackClassIndex < numFeedbackClasses; ++feedbackClassIndex)
            {
                var feedbackClass = activationManager.FeedbackClassRegistry.
                                                      GetFeedbackClassAt(feedbackClassIndex);

                if (!activationManager.IsFeedbackClassActive(feedbackClass.Name))
                {
                    continue;
                }

                for (int chanNumIndex = 0; chanNumIndex < feedbackClass.ChannelNumbers.Count; ++chanNumIndex)
                {
                    var chanNum = feedbackClass.ChannelNumbers[chanNumIndex];
                    var insertPos = chanNumsList.BinarySearch(chanNum);

                    /* NOTE: We don't really need to bother if it's already there since BinarySearch()
                     * will return us a non-negative index in that case, but doing such a check would make
                     * the logic much more hairy without providing any significant speed/performance benefits. */

                    if (insertPos < 0)
                    {
                        // A negative result is the complement of the first larger element's index:
                        // with 1 and 3 in the list, searching 2 gives ~1, so 2 goes in at index 1;
                        // searching 3 again gives 1 and nothing is added.
                        insertPos = ~insertPos;
                        chanNumsList.Insert(insertPos, chanNum);
                    }
                }
            }

            // An empty result shares the Empty view; otherwise the list is copied into the array
            // that the new view wraps.
            return chanNumsList.Count == 0 ? Collections.ReadOnlyArrayView<OneBasedFeedbackChannelNumber>.Empty :
                   new Collections.ReadOnlyArrayView<OneBasedFeedbackChannelNumber>(chanNumsList.ToArray());
        }

        /// <summary>
        /// Passes the manager's own registry and the manager itself, which decides which classes
        /// are active; the registry overload clears and fills the collection.
        /// </summary>
        public static void AllAvailableSensorTypes<T, V>(
                              this TeldeTix.Activation.IFeedbackActivationManager feedbackActivationManager,
                              ref T? sensorTypes)
            where T : class, IDictionary<DeviceSensorType, V>, new()
            where V : class, ICollection<OneBasedFeedbackChannelNumber>, new()
        {
            TeldeTix.Extensions.FeedbackClassRegistryExtensions.AllAvailableSensorTypes<T, V>(
                feedbackActivationManager.FeedbackClassRegistry, feedbackActivationManager,
                ref sensorTypes);
        }

        public static void AllAvailableSensorTypes<T>(
                              this TeldeTix.Activation.IFeedbackActivationManager feedbackActivationManager,
                              ref T? sensorTypes)
            where T : class, ICollection<DeviceSensorType>, new()
        {
            TeldeTix.Extensions.FeedbackClassRegistryExtensions.AllAvailableSensorTypes<T>(
                feedbackActivationManager.FeedbackClassRegistry, feedbackActivationManager,
                ref sensorTypes);
        }
    }
}
