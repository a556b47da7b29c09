/*
 * Adds a small random two-dimensional drift to a vector. Every wiggleTime seconds it picks a new
 * direction with components in [-wiggleAmount, wiggleAmount] and spreads that step over the
 * period. The caller calls Start once, then Wiggle each frame with the frame's delta, and uses the
 * returned vector.
 */
using UnityEngine;

public class HPWiggle {

    public float wiggleAmount = 0.05f;
    public float wiggleTime = 0.1f;
    public Vector2 wiggleLoc = new Vector2(0, 0);
    private Vector2 wiggleDirection = new Vector2(0, 0);
    private float wiggleCounter = 0;

    public void Start()
    {
        // A random phase keeps several instances from changing direction at the same moment.
        wiggleCounter = UnityEngine.Random.value * wiggleTime;
    }

    public Vector3 Wiggle(Vector3 inputVector, float deltaTime)
    {
        Vector2 deltaWiggle = wiggleDirection * (deltaTime / wiggleTime);
        inputVector += new Vector3(deltaWiggle.x, deltaWiggle.y, 0);
        // wiggleLoc accumulates the total offset so that later directions can be turned back
        // toward the centre.
        wiggleLoc += deltaWiggle;

        wiggleCounter += deltaTime;
        if (wiggleCounter > wiggleTime)
        {
            wiggleCounter = 0;

            wiggleDirection.x = (UnityEngine.Random.value - 0.5f) * 2 * wiggleAmount;
            wiggleDirection.y = (UnityEngine.Random.value - 0.5f) * 2 * wiggleAmount;

            // A component that would push further past the plus or minus wiggleAmount bound is
            // flipped. For example, wiggleLoc.x 0.06 with a chosen direction of 0.03 becomes
            // -0.03, which keeps the drift roughly bounded.
            if (((wiggleLoc.x <= -wiggleAmount) && (wiggleDirection.x < 0)) || 
                ((wiggleLoc.x >= wiggleAmount) && (wiggleDirection.x > 0)))
            {
                wiggleDirection.x = -wiggleDirection.x;
            }

            if (((wiggleLoc.y <= -wiggleAmount) && (wiggleDirection.y < 0)) ||
                ((wiggleLoc.y >= wiggleAmount) && (wiggleDirection.y > 0)))
            {
                wiggleDirection.y = -wiggleDirection.y;
            }
        }

        return inputVector;
    }
}
