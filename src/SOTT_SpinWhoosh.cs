/*
 * Spins its transform about the local y axis at a steady rate, counting from when Start runs.
 */
using UnityEngine;

[AddComponentMenu("")]
public class SOTT_SpinWhoosh : MonoBehaviour {
    public float degreesPerSecond = 30.0f;
    private float startTime;

    private void Start() {
        startTime = Time.time;
    }

    private void Update() {
        Vector3 rot = transform.localEulerAngles;
        // E.g. 13 s at 30°/s is 390°, wrapped to 30°.
        rot.y = Mathf.Repeat((Time.time - startTime) * degreesPerSecond, 360.0f);
        transform.localEulerAngles = rot;
    }
}
