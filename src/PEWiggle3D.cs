/*
 * Moves the object in a random jitter. Every wiggleTime it picks a new velocity per enabled axis
 * within ±wiggleAmount. wiggleLoc tracks the total offset, and the direction is flipped on any
 * axis that is already past its bound and still heading outward.
 */
using UnityEngine;

public class PEWiggle3D : MonoBehaviour {
    public float wiggleTime = 0.1f;
    public Vector3 wiggleAmount;

    float wiggleCounter;

    public Vector3 wiggleLoc;

    public Vector3  wiggleDirection;
    public bool wiggleX = true;
    public bool wiggleY = true;
    public bool wiggleZ = true;
    public bool wiggleZAllowsNegative = true;

    Vector3 startingLoc;

    public void Start() {
        // A random starting phase keeps several wigglers from changing direction in the same
        // frame.
        wiggleCounter = Random.value * wiggleTime;
        NewRandomDirection();
        startingLoc = gameObject.transform.position;
    }

    public void Update() {
        gameObject.transform.position = Wiggle(gameObject.transform.position, Time.deltaTime);
        // When negative Z is not allowed, the object is clamped so it never goes behind its
        // starting Z.
        if (!wiggleZAllowsNegative && gameObject.transform.position.z < startingLoc.z) {
            gameObject.transform.position = new Vector3(gameObject.transform.position.x, gameObject.transform.position.y, startingLoc.z);
        }
    }

    public void NewRandomDirection() {
        if (wiggleX) { wiggleDirection.x = (Random.value - 0.5f) * 2f * wiggleAmount.x; }
        else { wiggleDirection.x = 0f; }
        if (wiggleY) { wiggleDirection.y = (Random.value - 0.5f) * 2f * wiggleAmount.y; }
        else { wiggleDirection.y = 0f; }
        if (wiggleZ) { wiggleDirection.z = (Random.value - 0.5f) * 2f * wiggleAmount.z; }
        else { wiggleDirection.z = 0f; }
    }

    public Vector3 Wiggle(Vector3 inputVector, float deltaTime) {
        // The step is sized so one full wiggleTime covers wiggleDirection. For example, a
        // direction of 0.6, wiggleTime 0.1 and deltaTime 0.02 move 0.12 this frame.
        Vector3 wiggleThisCycle = wiggleDirection * (deltaTime / wiggleTime);
        inputVector = inputVector + wiggleThisCycle;
        wiggleLoc = wiggleLoc + wiggleThisCycle;
        wiggleCounter = wiggleCounter + deltaTime;
        if (wiggleCounter > wiggleTime) {
            wiggleCounter = 0f;
            NewRandomDirection();
            // Bounds are checked only when the direction changes, so wiggleLoc can pass
            // ±wiggleAmount by up to one period's movement before it turns back.
            if ((wiggleLoc.x <= -wiggleAmount.x && wiggleDirection.x < 0f) || (wiggleLoc.x >= wiggleAmount.x && wiggleDirection.x > 0f)) { wiggleDirection.x = -wiggleDirection.x; }
            if ((wiggleLoc.y <= -wiggleAmount.y && wiggleDirection.y < 0f) || (wiggleLoc.y >= wiggleAmount.y && wiggleDirection.y > 0f)) { wiggleDirection.y = -wiggleDirection.y; }
            if ((wiggleLoc.z <= -wiggleAmount.z && wiggleDirection.z < 0f) || (wiggleLoc.z >= wiggleAmount.z && wiggleDirection.z > 0f)) { wiggleDirection.z = -wiggleDirection.z; }
        }
        return inputVector;
    }
}
