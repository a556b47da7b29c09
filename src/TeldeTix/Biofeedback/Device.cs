namespace TeldeTix.Biofeedback {
    /// <summary>
    /// A delegate that handlers can subscribe to to be notified of a device update in a measurement channel.
    /// </summary>
    /// <param name="device">The device for which <paramref name="dataChannel"/> is updated.</param>
    /// <param name="measurementId">A textual identification of the measurement channel.</param>
    /// <param name="dataChannel">The data channel with updates.</param>
    /// <param name="flags">Update flags.</param>
    public delegate void DataChannelUpdatedDelegate(IDevice device, string measurementId,
        Data.IDataChannel dataChannel, ScalarDataChannelUpdateFlag flags);

    /// <summary>
    /// A delegate that handlers can subscribe to to be notified of a change in a device's connection status.
    /// </summary>
    /// <param name="device">The device whose connection status has changed.</param>
    public delegate void DeviceConnectionStringChangedDelegate(IDevice device);

    /// <summary>
    /// Represents a performance mode for a biosignal device (<see cref="IDevice"/>).
    /// </summary>
    /// <remarks>
    /// A device may be suited for a particular use case--for instance, a heart rate device might or might not be suited
    /// for breath training. A device will typically start in a default calibration mode and can change into other
    /// modes during use. For devices that do not provide explicit control over their calibration, a mode called
    /// <see cref="Manual"/> is available that can be used by report runs and the like that don't really care about
    /// calibration in practice.
    /// </remarks>
    /// <seealso cref="IDevice"/>
    public enum CalibrationMode {
        /// <summary>
        /// A calibration mode used for report runs and similar manual control.
        /// </summary>
        /// <remarks>
        /// This calibration mode is not explicitly controllable for devices that can explicitly control their
        /// calibration (<see cref="IDevice.SetProgrammaticCalibrationMode"/>), and it provides no guarantees about
        /// the calibration state. The <c>Start*Calibration</c> methods in the device doesn't have any effect when in
        /// this mode.
        /// </remarks>
        Manual = 1,

        /// <summary>
        /// The regular calibration mode that programs can explicitly control.
        /// </summary>
        /// <remarks>
        /// This calibration mode is explicitly controllable (<see cref="IDevice.SetProgrammaticCalibrationMode"/>).
        /// All the methods associated with calibration work as specified in such devices.
        /// </remarks>
        Programmatic = 0
    }
}
