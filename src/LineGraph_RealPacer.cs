using UnityEngine;

/// <summary>
/// Clears its own trace, and the breath pacer's, when the linked value appears or disappears.
/// </summary>
public class LineGraph_RealPacer : LineGraph {
	public LineGraph breathPacer;
	bool prevHasPropValue = false;
    protected override void Update() {
		if (SessionReviewMode) {
            base.Update();
            return;
        }
        bool hasProp = ServerData.HasPropValue(linkProp);
        // Resets only on a change of presence, and only when a pacer is assigned.
        if (hasProp != prevHasPropValue && breathPacer != null) {
            resetData();
            if (hasProp) { //Certain things (with server data leak issues) were busting breath pacer on quest reset.
				// The pacer is cleared only when the value appears, not when it disappears.
				breathPacer.resetData();
            }
        }
        prevHasPropValue = hasProp;
        base.Update();
    }
}
