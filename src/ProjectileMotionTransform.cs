/*
 * Moves this object along a parabolic arc in its parent's space after a Feedback session passes a
 * set progress ratio. Start places the arc's peak distanceToPivot away along local x. Each frame
 * Update moves x at a constant speed and sets y from the parabola.
 */
using UnityEngine;

public class ProjectileMotionTransform : MonoBehaviour
{
    /// <summary>
    /// Half the arc's horizontal span, and its sign sets the direction. It must not be 0, since the
    /// parabola divides by it.
    /// </summary>
    public float distanceToPivot;

    private bool progressActive;

    private float startingXLocation;

    private float relativeXLocation;

    private float relativeYLocation;

    public GameObject feedbackObject;

    private Feedback feedbackComponent;

    private Vector3 currentLocation = new Vector3(0f, 0.1f, 0f);

    private Vector3 pivotLocation = new Vector3(0.1f, 0.1f, 0.1f);

    public float projectileSpeed = 1f;

    public float projectileHeight = 1f;

    /// <summary>
    /// A progress ratio; the arc starts moving once Feedback's ratio reaches it.
    /// </summary>
    public float startProgressTime = 0.01f;

    private void Start()
    {
        feedbackComponent = feedbackObject.GetComponent<Feedback>();
        currentLocation = base.transform.localPosition;
        pivotLocation.x = base.transform.localPosition.x + distanceToPivot;
        pivotLocation.y = base.transform.localPosition.y;
        pivotLocation.z = base.transform.localPosition.z;
        startingXLocation = pivotLocation.x;
        if (distanceToPivot >= 0f)
        {
            // Starting at -|distanceToPivot| puts the object at one end of the arc, where the
            // height offset is 0.
            relativeXLocation = distanceToPivot * -1f;
        }
        else
        {
            relativeXLocation = distanceToPivot;
        }
    }

    private void Update()
    {
        float ratioSessionTimeToDuration = feedbackComponent.GetRatioSessionTimeToDuration();
        // Latched once on, so the motion continues even if the ratio falls again.
        if (!progressActive && ratioSessionTimeToDuration >= startProgressTime)
        {
            progressActive = true;
        }
        if (progressActive)
        {
            relativeXLocation += Time.deltaTime * projectileSpeed;
            // For example, with distanceToPivot 2 and height 1, relativeX -2 gives 0, 0 gives the
            // peak of 1, and 2 gives 0 again. Beyond that the value keeps falling below 0.
            relativeYLocation = projectileHeight - projectileHeight * Mathf.Pow(relativeXLocation / distanceToPivot, 2f);
            if (distanceToPivot >= 0f)
            {
                // startingX is the pivot's x, so start + (-2) puts the object back at its original
                // x, and the arc moves toward +x.
                currentLocation.x = startingXLocation + relativeXLocation;
                currentLocation.y = pivotLocation.y + relativeYLocation;
                base.transform.localPosition = currentLocation;
                base.transform.localPosition = currentLocation;
            }
            else
            {
                // Here relativeX starts at distanceToPivot and grows, so subtracting it moves the
                // object toward -x from its original place.
                currentLocation.x = startingXLocation - relativeXLocation;
                currentLocation.y = pivotLocation.y + relativeYLocation;
                base.transform.localPosition = currentLocation;
                base.transform.localPosition = currentLocation;
            }
        }
    }
}
