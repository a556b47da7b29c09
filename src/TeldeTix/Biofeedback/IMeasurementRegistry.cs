/*
 * Enumerable registry of a device's measurements, with lookup by id and a readiness flag. Each of
 * its four events passes the registry and a read-only dictionary keyed by string, holding the
 * measurements that the change concerns.
 */
using System.Collections;
using System.Collections.Generic;

namespace TeldeTix.Biofeedback
{
    public delegate void MeasurementRegistryEventhandler(IMeasurementRegistry sender,
                                                         TeldeTix.Collections.IReadOnlyDictionary<string, Measurement> measurementsOfInterest);

    public interface IMeasurementRegistry : IEnumerable<Measurement>
    {
        Measurement FindMeasurement(string measurementId);

        bool IsReady { get; }

        event MeasurementRegistryEventhandler MeasurementsAdded;
        event MeasurementRegistryEventhandler MeasurementsRemoved;
        event MeasurementRegistryEventhandler PopulationChanged;
        event MeasurementRegistryEventhandler ExistingMeasurementsChanged;
    }
}
