/// <summary>
/// Options for the page's SCLGraphJerkinessFix constant, which selects
/// UseUrgentMeasurementReadings.
/// </summary>
public enum SCLGraphJerkinessFix
{
	Original,
	UseTimeStream,
	UseUrgentMeasurementReadings
}
