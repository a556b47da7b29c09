/*
 * Moves the camera in an orbit around the world origin, always facing it. The orbit turns about a
 * random axis chosen at start, and its distance pulses over time.
 */
using UnityEngine;

public class SENBDLCameraAnimation : MonoBehaviour
{

    private Vector3 randomRotation;
    private Vector3 randomModRotation;

    public float deltaA = 15;
    public float deltaB = 35;

    // Use this for initialization
    void Start()
    {
        randomRotation = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f));
        randomRotation = Vector3.Normalize(randomRotation);

        randomModRotation = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f));
        randomModRotation = Vector3.Normalize(randomModRotation);

    }

    // Update is called once per frame
    void Update()
    {
        // Distance swings between deltaA and deltaA + deltaB. The cosine is mapped to 0..1 and
        // cubed, so it stays near the minimum longer; the defaults give 15 to 50 units, repeating
        // every 2 * deltaA = 30 seconds.
        float lengthMulti = deltaA + Mathf.Pow(Mathf.Cos(Time.time * Mathf.PI / deltaA) * 0.5f + 0.5f, 3) * deltaB;

        // The Euler angles grow linearly with time along the random direction, so the up vector
        // sweeps steadily at rotationSpeed degrees per second per unit component.
        Vector3 pos = Quaternion.Euler(randomRotation * Time.time * rotationSpeed) * (Vector3.up * lengthMulti);
        transform.position = pos;
        transform.LookAt(Vector3.zero);
    }

    public float rotationSpeed = 25;

    public float smoothTime = 0.3f;
    private Vector3 velocity = Vector3.zero;
}
