namespace TeldeTix.Links.Enumeration
{
    /// <summary>
    /// These are specific properties which are only feedback provided (not shared between the 3 modules).
    /// </summary>
    public enum FeedbackLinkProperty
    {
        /// <summary>
        /// Normal biofeedback property specific to feedback modules. Just says 
        /// to send the ranged value of feedback. If the last value is off scale
        /// low or high of a range then the ranged link value is also off scale.
        /// </summary>
        Reward,

        /// <summary>
        /// Normal biofeedback property specific to feedback modules. Just says 
        /// to send the ranged value unless the last reading is off scale low or high 
        /// relative to a range. The ranged link value is never off scale even if
        /// the orginal physiological sample was off a scale.
        /// </summary>
        Inhibit
    }
}
