/*
 * Marks segments of the WDBVP and WDRAWBVP lines as errors. It reads the matching error channel
 * from the live device when one is present, or otherwise from playback at the segment's x, and a
 * positive value switches the segment to the scheme's error color.
 */
using UnityEngine;
using UnityEngine.UI;

public class BVPTraceGraph : AdvancedLineGraph
{
	protected override void CheckGraphLineSegment(LineGraphTraining.CustomGraphLine graphLine, Vector2 point, ref Color segColor, ref bool error)
	{
		string measError = null;

		if (graphLine.MeasurementID == "WDBVP")
			measError = "WDBVPERROR";
		else if (graphLine.MeasurementID == "WDRAWBVP")
			measError = "WDRAWBVPERROR";

		// The defaults are set before the early returns, so other lines, missing channels and
		// unset values draw in the line's own color.
		error = false;
		segColor = graphLine.LineColor;

		if (measError == null)
			return;

		if (GenericDevice != null)
		{
			var dataChannel = GenericDevice.GetDataChannel(measError);
			// WDRAWBVP falls back to WDBVPERROR when its own channel is absent.
			if (dataChannel == null && measError == "WDRAWBVPERROR")
				dataChannel = GenericDevice.GetDataChannel("WDBVPERROR");

			if (dataChannel == null || !dataChannel.Value.IsSet)
				return;

			if (dataChannel.Value.Get(0f) > 0)
			{
				error = true;
				segColor = this.ColorScheme.ErrorLineColor;
			}
		}
		else if (PlaybackDataProvider != null)
		{
			var dataChannel = PlaybackDataProvider.GetScalarDataChannel(measError);
			if (dataChannel == null && measError == "WDRAWBVPERROR" )
				dataChannel = PlaybackDataProvider.GetScalarDataChannel("WDBVPERROR");

			var value = LineGraphTraining.GetScalarDataChannelValueStrict(dataChannel, point.x, null);
			if (value.Get(0f) > 0)
			{
				error = true;
				segColor = this.ColorScheme.ErrorLineColor;
			}
		}
	}

}
