namespace TeldeTix.Enumeration
{
    /// <summary>
    /// There are different types of feedback that a link can be mapped to. This is an enumeration of those types.
    /// </summary>
    public enum FeedbackType
    {
        /// <summary>
        /// The heart rate variability detected in the earlobe.
        /// </summary>
        HRV,

        /// <summary>
        /// Heart Rate Variability with Auto-Ranges
        /// </summary>
        HRVAutoRanged,

        /// <summary>
        /// HRV evaluated by looking at the raw IBIs of the heart rate.
        /// </summary>
        HRVRaw,

        /// <summary>
        /// <para>
        /// Heart Rate High Frequency component over the sum of the heart rate Low Frequency (LF) and HF (high frequency)
        /// </para>
        /// </summary>
        HRHFOverOther,

        /// <summary>
        /// Skin conductance level measured at the tip of the index finger.
        /// </summary>
        SCL,

        /// <summary>
        /// SCL run continually.
        /// </summary>
        SCLAuto,

        /// <summary>
        /// Autocalibrated heart rate feedback.
        /// </summary>
        HRAverageAuto,

        /// <summary>
        /// Classic heart rate training which uses the N-N intervals of the heart. 
        /// </summary>
        HRAverage,

        /// <summary>
        /// The amplitude of the pulse wave measured at the earlobe. Blood volume feedback refers to the perceived volume or amount 
        /// of blood that flows through the ear lobe with each heart beat.
        /// </summary>
        BVPRangeAuto,

        /// <summary>
        /// the amplitude of the pulse wave taken at the earlobe.
        /// </summary>
        BVPRange,

        /// <summary>
        /// Members take implicit values by position, so HRRange is 10; inserting anything above it
        /// shifts it and every later member.
        /// </summary>
        HRRange,

        /// <summary>
        /// Autocalibrated version of heart rate range feedback. 
        /// </summary>
        HRRangeAuto,

        /// <summary>
        /// Autocalibrated version of SCL stability training.
        /// </summary>
        SCLStabilityAuto,

        /// <summary>
        /// SCLStability is 13, one past SCLStabilityAuto at 12.
        /// </summary>
        SCLStability,

        /// <summary>
        /// Arousal is 14; this member and the next two have no doc comment.
        /// </summary>
        Arousal,

        ArousalExcitement,

        Valence,

        /// <summary>
        /// Autocalibrated version of the facial flexor feedback.
        /// </summary>
        EMGAuto,

        /// <summary>
        /// Just the facial tensing component of autocalibrated facial flexor feedback.
        /// </summary>
        EMGAutoTensing,

        /// <summary>
        /// A two channel EMG-μV feedback where channels are summed. 
        /// </summary>
        EMGSum,

        /// <summary>
        /// A two channel EMG-μV feedback where channels are differenced. (see <see cref="FeedbackType.EMGSum"/>)
        /// </summary>
        EMGDiff,

        /// <summary>
        /// A one channel EMG-μV feedback. (see <see cref="FeedbackType.EMGSum"/>)
        /// </summary>
        EMG,

        /// <summary>
        /// The second channel of a two channel EMG-μV feedback. (see <see cref="FeedbackType.EMGSum"/> )
        /// </summary>
        EMGCH2,

        /// <summary>
        /// Autocalibrated version of Skin Temperature feedback. 
        /// </summary>
        TempAuto,

        /// <summary>
        /// Skin temperature measured at the tip of the index finger.
        /// </summary>
        Temp,

        /// <summary>
        /// Relaxation is 25.
        /// </summary>
        Relaxation,

        /// <summary>
        /// RespirationIn is 26.
        /// </summary>
        RespirationIn,

        /// <summary>
        /// RespirationOut is 27 and last; members added after it leave every existing value
        /// unchanged.
        /// </summary>
        RespirationOut,
    }
}
