/*
 * Pans an object through timed segments: startProgressTime lists session ratios from a Feedback
 * component, and from each one on, the object moves at the matching x, y and z speeds scaled by
 * real time. The speed arrays are indexed in step with startProgressTime and must be at least as
 * long.
 */
using UnityEngine;

public class PanningBackgroundTransform : MonoBehaviour
{

    Vector3 currentLocation = new Vector3(0, 0.1f, 0);
    /// <summary>
    /// Index of the active segment; it only grows.
    /// </summary>
    int arrayPointer;
    bool progressActive;
    float currentProgressTime;
    float nextProgressTime;
    float currentXSpeed;
    float currentYSpeed;
    float currentZSpeed;
    public float[] xSpeedValues;
    public float[] ySpeedValues;
    public float[] zSpeedValues;
    public float[] startProgressTime;
    public float speedMultiplier = 1f;
    public GameObject feedbackObject;
    Feedback feedbackComponent;

    public Camera cameraForRefresh;
    // Start is called before the first frame update
    void Start()
    {
        feedbackComponent = feedbackObject.GetComponent<Feedback>();
        // As with the first segment's speeds, the object starts one hundredth of them ahead of its
        // scene position.
        currentLocation = transform.localPosition;
        currentLocation.x += xSpeedValues[0] * 0.01f;
        currentLocation.y += ySpeedValues[0] * 0.01f;
        currentLocation.z += zSpeedValues[0] * 0.01f;

        cameraForRefresh.depth = 0f;

    }

    // Update is called once per frame
    void Update()
    {

        float ratioSessionTimeToDuration;
        ratioSessionTimeToDuration = feedbackComponent.GetRatioSessionTimeToDuration();
        // Movement starts at the first entry's ratio, where arrayPointer is still 0.
        if ((progressActive == false) && (ratioSessionTimeToDuration >= startProgressTime[0]))
        {
            progressActive = true;
            currentProgressTime = startProgressTime[arrayPointer];
            currentXSpeed = xSpeedValues[arrayPointer];
            currentYSpeed = ySpeedValues[arrayPointer];
            currentZSpeed = zSpeedValues[arrayPointer];
            if ((arrayPointer + 1) < startProgressTime.Length)
            {
                nextProgressTime = startProgressTime[arrayPointer + 1];
            }
            else
            {
                // A ratio of 1.01 marks that there is no later segment, so the last speeds stay in
                // force past a ratio of 1.
                nextProgressTime = 1.01f;
            }

        }
        if (progressActive == true)
        {
            currentLocation.x += currentXSpeed * Time.deltaTime * speedMultiplier;
            currentLocation.y += currentYSpeed * Time.deltaTime * speedMultiplier;
            currentLocation.z += currentZSpeed * Time.deltaTime * speedMultiplier;
            transform.localPosition = currentLocation;

            // At most one segment is advanced per frame. Example: with times {0.1, 0.5}, speeds[0]
            // apply from 0.1, speeds[1] from 0.5, and then the next time becomes 1.01.
            if (ratioSessionTimeToDuration >= nextProgressTime)
            {
                arrayPointer += 1;
                currentProgressTime = nextProgressTime;
                currentXSpeed = xSpeedValues[arrayPointer];
                currentYSpeed = ySpeedValues[arrayPointer];
                currentZSpeed = zSpeedValues[arrayPointer];
                if ((arrayPointer + 1) < startProgressTime.Length)
                {
                    nextProgressTime = startProgressTime[arrayPointer + 1];
                }
                else
                {
                    nextProgressTime = 1.01f;
                }

            }
        }
    }


}
