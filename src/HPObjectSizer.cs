/*
 * Pulses an object's scale, and optionally a second object's scale, between its base scale and (1
 * - resizeAmount) times that base. The base scale can also be grown or shrunk on request. Update
 * drives the pulse. FixedUpdate eases startSize toward the targetSize set by IncreaseSize or
 * DecreaseSize. Because the pulse multiplies the eased base, the two effects combine.
 */
using UnityEngine;

public class HPObjectSizer : MonoBehaviour
{
    public bool inSync = false;
    public bool pulsate = true;
    public float resizeAmount = 0.25f;
    public float velocity = 0.4f;
    public float changingSizeSpeed = 20;

    /// <summary>
    /// Pulse multiplier, kept within [1 - resizeAmount, 1].
    /// </summary>
    private float size = 1;

    private Vector3 startSize = new Vector3(1, 1, 1);
    private Vector3 targetSize = new Vector3(1, 1, 1);
    private float changingTime = 0f;

    public GameObject additionalObject;

    private Vector3 additionalStartSize = new Vector3(1, 1, 1);
    private Vector3 additionalTargetSize = new Vector3(1, 1, 1);

    void Start()
    {
        startSize = gameObject.transform.localScale;
        targetSize = startSize;

        if (additionalObject)
        {
            additionalStartSize = additionalObject.transform.localScale;
            additionalTargetSize = additionalStartSize;
        }

        changingTime = 0;
        
        // Instances that are not in sync start at a random point and direction in the range, so
        // several objects do not pulse in step.
        if (!inSync)
        {
            size = 1 - (Random.value * resizeAmount);
            if (Random.value >= 0.5f)
            {
                velocity = -velocity;
            }
        }
    }

    void Update()
    {
        if (pulsate)
        {
            // With resizeAmount 0.25, velocity 0.4 and Reward 1, size moves 0.1 per second, so a
            // sweep from 1 down to 0.75 takes 2.5 seconds before the direction flips.
            size -= resizeAmount * Time.deltaTime * velocity * Feedback.Reward;
            if (size < (1 - resizeAmount))
            {
                size = 1 - resizeAmount;
                velocity = -velocity;
            }
            else if (size > 1)
            {
                size = 1;
                velocity = -velocity;
            }

            gameObject.transform.localScale = startSize * size;
            
            if (additionalObject)
            {
                additionalObject.transform.localScale = additionalStartSize * size;
            }
        }
    }

    void FixedUpdate()
    {
        if (startSize != targetSize)
        {
           // changingTime both grows each step and serves as the lerp fraction, so the easing
           // speeds up. Once it reaches 1, Lerp returns targetSize exactly and easing stops. With
           // fixedDeltaTime 0.02 and speed 20, it grows 0.04 per step and reaches 1 after 25
           // steps.
           changingTime += Time.fixedDeltaTime * changingSizeSpeed / 10.0f;
            startSize = Vector3.Lerp(startSize, targetSize, changingTime);
                        
            if (additionalObject)
            {
                additionalStartSize = Vector3.Lerp(additionalStartSize, additionalTargetSize, changingTime);
            }

            // While pulsing, Update writes the scale from startSize, so the eased base is applied
            // directly only when pulsing is off.
            if (!pulsate)
            {
                gameObject.transform.localScale = startSize;
                if (additionalObject)
                {
                    additionalObject.transform.localScale = additionalStartSize;
                }
            }
        }
    }

    public void DecreaseSize(float percentages)
    {
        // The percentage is taken from the current startSize, which may still be mid-ease. For
        // example, 20 on a scale of 2 targets 1.6. Resetting changingTime restarts the easing.
        targetSize = startSize - (startSize * (percentages / 100.0f));
        if (additionalObject)
        {
            additionalTargetSize = additionalStartSize - (additionalStartSize * (percentages / 100.0f));
        }

        changingTime = 0;
    }

    public void IncreaseSize(float percentages)
    {
        targetSize = startSize + (startSize * (percentages / 100.0f));
        if (additionalObject)
        {
            additionalTargetSize = additionalStartSize + (additionalStartSize * (percentages / 100.0f));
        }

        changingTime = 0;
    }

    public bool IsSizeChanging(bool ignorePulsate = true)
    {
        // With ignorePulsate false, ongoing pulsing also counts as changing.
        return (pulsate && !ignorePulsate) || (startSize != targetSize);
    }
}
