/*
 * Applies summoning parameters: offsets the group, scales x and z by the radial value and y by the
 * vertical value, and keeps the radial value for child effects.
 */
using UnityEngine;

[AddComponentMenu("")]
public class SOTT_Summoning : SOTT_SummoningBase {
    internal float radialScale = 1.0f;

    public float duration;
    public int flickerCount;
    public Vector2 flickerScaleRange;

    public override void SetParameters(SparksOfTheTempest.SOTT_Parameters p) {
        transform.Translate(p.ringCenterOffset);
        transform.localScale = new Vector3(p.radialScale, p.verticalScale, p.radialScale);
        radialScale = p.radialScale;
    }
}
