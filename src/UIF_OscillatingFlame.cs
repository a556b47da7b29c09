/*
 * Moves the flame on each update to a local offset that swings between oscillateMin and
 * oscillateMax on each axis, at that axis's own speed, driven by the effect's elapsed time.
 */
using UnityEngine;

[AddComponentMenu("")]
public class UIF_OscillatingFlame : ParticleSystemRMFX
{
    public Vector3 oscillateMin = Vector3.zero;
    public Vector3 oscillateMax = Vector3.zero;
    public Vector3 oscillateSpeed = Vector3.one;
    
    private Vector3 oscillateOffset = Vector3.zero;

	public override void OnUpdate()
    {
        // Mathf.Lerp clamps t to 0..1, so during the negative half of the sine wave the axis holds
        // at oscillateMin.
        oscillateOffset.x = Mathf.Lerp(oscillateMin.x, oscillateMax.x, Mathf.Sin(oscillateSpeed.x * timing.elapsedTime));
        oscillateOffset.y = Mathf.Lerp(oscillateMin.y, oscillateMax.y, Mathf.Sin(oscillateSpeed.y * timing.elapsedTime));
        oscillateOffset.z = Mathf.Lerp(oscillateMin.z, oscillateMax.z, Mathf.Sin(oscillateSpeed.z * timing.elapsedTime));

        transform.localPosition = oscillateOffset;
    }
}
