using TeldeTix;
using static Game;

namespace TeldeTix.Games {
    /// <summary>
    /// The object integrating DualDrive into the client's menu system.
    /// </summary>
    public struct DualDrive : IRunnable {
        /// <summary>
        /// For tester use only...
        /// Gets whether to set the autopilot property of the game.
        /// </summary>
        public bool AutoPilotEnabled {
            get { return autoPilotEnabled; }

            set {
                if (autoPilotEnabled == value) {
                    return;
                }
                autoPilotEnabled = value;
                // The item name depends on the autopilot flag, so the item is looked up again
                // whenever the flag changes.
                FindTrainingCategoryItem();
            }
        }

        /// <summary>
        /// For tester use only...
        /// Gets/sets the training category manager...
        /// Setting this property re-finds the training category item.
        /// </summary>
        public ITrainingCategoryManager TrainingCategoryManager {
            get { return trainingCategoryManager; }

            set {
                trainingCategoryManager = value;
                FindTrainingCategoryItem();
            }
        }

        /// <summary>
        /// Whether this item is runnable, i.e. not null.
        /// Part of the IRunnable interface.
        /// </summary>
        public bool CanRun {
            // Without a manager, a "Games" category or a matching item, this is false.
            get { return trainingCategoryItem != null; }
        }

        /// <summary>
        /// Callback to run the game by auto/manual.
        /// </summary>
        public void Run() {
            if (trainingCategoryItem == null) {
                return;
            }

            // The AutoPilot display property is set before RunItem, so the game starts with the
            // chosen mode.
            SVClient.instance.SVSetDisplayProperty
                (trainingCategoryItem.DisplayName, "AutoPilot", autoPilotEnabled ? "1" : "0");
            trainingCategoryManager.RunItem(trainingCategoryItem);
        }

        /// <summary>
        /// Represent the items by its training category item...
        /// </summary>
        public override string ToString() {
            if (trainingCategoryItem == null) {
                return base.ToString();
            }
            return trainingCategoryItem.ToString();
        }

        /// <summary>
        /// For tester use only...
        /// </summary>
        public ITrainingCategoryItem TrainingCategoryItem {
            get { return trainingCategoryItem; }
        }

        private void FindTrainingCategoryItem() {
            // Cleared first, so any failed lookup below leaves CanRun false.
            trainingCategoryItem = null;

            if (trainingCategoryManager == null) {
                return;
            }

            var cat = trainingCategoryManager.FindCategory("Games");
            if (cat == null) {
                return;
            }

            // The item is "DualDriveAuto" with autopilot on and "DualDriveManual" otherwise.
            trainingCategoryItem = cat.FindItem(autoPilotEnabled
                    ? "DualDriveAuto"
                    : "DualDriveManual");
        }

        bool autoPilotEnabled;
        ITrainingCategoryItem trainingCategoryItem;
        ITrainingCategoryManager trainingCategoryManager;
    }
}
