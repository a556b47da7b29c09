/*
 * Eases the camera's field of view toward a feedback-driven target once the session has progressed
 * far enough, and back to its starting value before that. An optional second link widens or
 * narrows the range the target is picked from.
 */
using UnityEngine;

public class PECameraFeedback : MonoBehaviour
{
    public Camera camera;
    public Feedback.Links linkToFieldOfView;
    public Feedback.Links linkToFieldOfViewRange;

    public float FieldOfViewMin = 60;
    public float FieldOfViewMax = 60;
    /// <summary>
    /// Compared with Feedback's ratio of session time to duration; the default -1 lets any ratio
    /// above -1 through.
    /// </summary>
    public float sessionProgressBeforeFOVChanges = -1;

    public float FieldOfViewEndMin = 15;
    public float FieldOfViewEndMax = 120;

    private float startingFieldOfView = 60;

    public Feedback.LerpWeighting FieldOfViewLerpWeight;
    public Feedback.LerpWeighting FieldOfViewRangeLerpWeight;

    public float smoothTime = 2;

    [HideInInspector]
    [SerializeField]
    bool disableOnMobile;

    // Use this for initialization
    void Start()
    {
        startingFieldOfView = camera.fieldOfView;
    }

    // Update is called once per frame
    void Update()
    {
        if (linkToFieldOfView != Feedback.Links.None)
        {
            if (Feedback.instance != null && Feedback.instance.GetRatioSessionTimeToDuration() > sessionProgressBeforeFOVChanges)
            {
                if (linkToFieldOfViewRange != Feedback.Links.None)
                {
                    // The range link moves each bound toward its end value, e.g. a weight of 0.5
                    // turns 60 to 60 into 37.5 to 90, and a field-of-view weight of 0.5 then aims
                    // at 63.75.
                    float minRange = Mathf.Lerp(FieldOfViewMin, FieldOfViewEndMin, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToFieldOfViewRange], FieldOfViewRangeLerpWeight));
                    float maxRange = Mathf.Lerp(FieldOfViewMax, FieldOfViewEndMax, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToFieldOfViewRange], FieldOfViewRangeLerpWeight));
                    float newFOV = Mathf.Lerp(minRange, maxRange, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToFieldOfView], FieldOfViewLerpWeight));

                    // Each frame closes the fraction deltaTime / smoothTime of the remaining gap,
                    // e.g. 1% at 0.02 s per frame with smoothTime 2.
                    camera.fieldOfView += (newFOV - camera.fieldOfView) / (smoothTime / Time.deltaTime);
                }
                else
                {
                    camera.fieldOfView += (Mathf.Lerp(FieldOfViewMin, FieldOfViewMax, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToFieldOfView], FieldOfViewLerpWeight)) - camera.fieldOfView) / (smoothTime / Time.deltaTime);
                }
            }
            else
            {
                //Eases back to the starting fov
                camera.fieldOfView += (startingFieldOfView - camera.fieldOfView) / (smoothTime / Time.deltaTime);
            }




        }
    }
}
