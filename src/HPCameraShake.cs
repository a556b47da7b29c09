/*
 * Jitters a transform's local position around the spot it held when the component was enabled, for
 * as long as shake stays positive. When shake runs out, the position snaps back to that spot.
 */
using UnityEngine;

public class HPCameraShake : MonoBehaviour
{
    public Transform camTransform;

    public float shake = 0f;

    public float shakeAmount = 0.7f;
    public float decreaseFactor = 1.0f;
    public float smoothTime = 1f;

    private Vector3 originalPos;

    void Awake()
    {
        if (camTransform == null)
        {
            camTransform = GetComponent(typeof(Transform)) as Transform;
        }
    }

    void OnEnable()
    {
        originalPos = camTransform.localPosition;
    }

    void Update()
    {
        if (shake > 0)
        {
            // velocity restarts at zero every frame, so each frame SmoothDamp moves from rest
            // toward a fresh random point within shakeAmount of originalPos.
            Vector3 velocity = Vector3.zero;
            camTransform.localPosition = Vector3.SmoothDamp(camTransform.localPosition, originalPos + Random.insideUnitSphere * shakeAmount, ref velocity, TimescaleHelper.GetAdjustedDeltaTime() * smoothTime);
            // shake counts down in seconds scaled by decreaseFactor, so shake 0.5 with factor 1
            // lasts about half a second.
            shake -= Time.deltaTime * decreaseFactor;
        }
        else
        {
            shake = 0f;
            camTransform.localPosition = originalPos;
        }
    }
}
