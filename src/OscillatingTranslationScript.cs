/*
 * Moves an object along a drifting path with a sine wobble once session progress from a Feedback
 * component reaches a start ratio. The drift follows Speed over real time, and the wobble is a sum
 * of sines driven by the session ratio. It is applied across the main direction of travel, or
 * diagonally when there is no x or y drift.
 */
using UnityEngine;

public class OscillatingTranslationScript : MonoBehaviour
{

    /// <summary>
    /// Position written to the transform each frame; Update assigns it before working out this
    /// frame's wobble, so the shown position trails the computed one by one frame.
    /// </summary>
    Vector3 currentLocation = new Vector3(0, 0.1f, 0);
    float medianXLocation, medianYLocation;
    /// <summary>
    /// Latches true on the first frame whose ratio reaches startProgressTime and is never reset.
    /// </summary>
    bool progressActive;
    public Vector3 Speed = new Vector3(0, 2, 0);
    public float speedMultiplier = 1f;
    public float startProgressTime = 0.01f;
    /// <summary>
    /// Paired by index with oscillationAmplitudeValues, which needs at least as many entries.
    /// </summary>
    public float[] oscillationPeriodValues;
    public float[] oscillationAmplitudeValues;
    float currentOscillationValue;
    float medianOscillationXValue;
    float medianOscillationYValue;

    public GameObject feedbackObject;
    Feedback feedbackComponent;


    // Start is called before the first frame update
    void Start()
    {
        feedbackComponent = feedbackObject.GetComponent<Feedback>();
        currentLocation = transform.localPosition;
        // Start sits one hundredth of Speed ahead of the scene position, and both median pairs
        // begin at that point.
        currentLocation.x += Speed.x * 0.01f;
        currentLocation.y += Speed.y * 0.01f;
        currentLocation.z += Speed.z * 0.01f;
        medianOscillationXValue = currentLocation.x;
        medianOscillationYValue = currentLocation.y;
        medianXLocation = currentLocation.x;
        medianYLocation = currentLocation.y;
    }

    // Update is called once per frame
    void Update()
    {

        float ratioSessionTimeToDuration;
        ratioSessionTimeToDuration = feedbackComponent.GetRatioSessionTimeToDuration();
        // Reads the ratio once per frame so that the start test and the sine phase use the same
        // value.
        if ((progressActive == false) && (ratioSessionTimeToDuration >= startProgressTime)) progressActive = true;
        if (progressActive == true)
        {
            // Only the drift medians move on x and y; the wobble is added to them below, while z
            // drifts directly.
            medianXLocation += Speed.x * Time.deltaTime * speedMultiplier;
            medianYLocation += Speed.y * Time.deltaTime * speedMultiplier;
            currentLocation.z += Speed.z * Time.deltaTime * speedMultiplier;
            transform.localPosition = currentLocation;
            // With horizontal drift dominant, the wobble moves the object vertically. If |x| and
            // |y| are equal but not zero, no branch runs and x and y stay fixed.
            if (Mathf.Abs(Speed.x) > Mathf.Abs(Speed.y))
            {
                float auxX;
                float auxOscillationSum;
                auxX = ratioSessionTimeToDuration - startProgressTime;
                auxOscillationSum = 0f;
                for (int i = 0; i < oscillationPeriodValues.Length; ++i)
                {
                    float auxSineY;
                    // The wobble is measured from the start ratio, and each term repeats every
                    // period/10 of ratio (2π·period/62.8), so a period of 1 gives a full cycle
                    // every 0.1 of the session.
                    auxSineY = Mathf.Sin(auxX * 62.8f / oscillationPeriodValues[i]);
                    auxOscillationSum += auxSineY * oscillationAmplitudeValues[i];
                }
                currentLocation.y = medianYLocation + auxOscillationSum;
                currentLocation.x = medianXLocation;
            }
            else if (Mathf.Abs(Speed.y) > Mathf.Abs(Speed.x))
            {
                float auxX;
                float auxOscillationSum;
                auxX = ratioSessionTimeToDuration - startProgressTime;
                auxOscillationSum = 0f;
                for (int i = 0; i < oscillationPeriodValues.Length; ++i)
                {
                    float auxSineY;
                    auxSineY = Mathf.Sin(auxX * 62.8f / oscillationPeriodValues[i]);
                    auxOscillationSum += auxSineY * oscillationAmplitudeValues[i];
                }
                currentLocation.x = medianXLocation + auxOscillationSum;
                currentLocation.y = medianYLocation;
            }
            else if ((Mathf.Abs(Speed.x) == 0) && (Mathf.Abs(Speed.y) == 0))
            {
                float auxX;
                float auxOscillationSum;
                auxX = ratioSessionTimeToDuration - startProgressTime;
                auxOscillationSum = 0f;
                for (int i = 0; i < oscillationPeriodValues.Length; ++i)
                {
                    float auxSineY;
                    auxSineY = Mathf.Sin(auxX * 62.8f / oscillationPeriodValues[i]);
                    auxOscillationSum += auxSineY * oscillationAmplitudeValues[i];
                }
                // With no x or y drift, the same sum goes on both axes around the fixed start
                // point, giving a diagonal wobble.
                currentLocation.y = medianOscillationYValue + auxOscillationSum;
                currentLocation.x = medianOscillationXValue + auxOscillationSum;
            }
        }
    }



}
