/*
 * An observable breath pacer with three behaviours. Events report breath time changes, behaviour
 * changes and changes in whether adaptive behaviour is allowed.
 */
using System;

namespace TeldeTix {
    public enum BreathPacerBehaviour {
        Regular,
        Adaptive,
        Custom,
    }

    /// <summary>
    /// Passes the pacer that raised the event along with its new breath time.
    /// </summary>
    public delegate void BreathPacerBreathTimeChangedDelegate(IBreathPacer sender, float newBreathTime);

    /// <summary>
    /// A breath pacer whose breath time and behaviour can be observed.
    /// </summary>
    public interface IBreathPacer {
        event BreathPacerBreathTimeChangedDelegate BreathTimeChanged;

        event Action<IBreathPacer> CurrentBehaviourChanged;

        /// <summary>
        /// Nullable, so the pacer may report no current behaviour at all.
        /// </summary>
        BreathPacerBehaviour? CurrentBehaviour { get; }

        event Action<IBreathPacer> AdaptiveBehaviourAllowednessChanged;

        bool AdaptiveBehaviourAllowed { get; set; }

        bool CustomBehaviourAllowed { get; set; }
    }
}
