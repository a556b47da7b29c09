/*
 * Orbits this object around a target at a fixed angular speed while carrying it along with the
 * target's movement.
 */
using UnityEngine;

public class MoveAroundObject : MonoBehaviour
{
    public float orbitDegreesPerSec = 30.0f;
    public Vector3 direction = Vector3.up;

    public Transform target;
    private Vector3 relativeDistance = Vector3.zero;

    void Start()
    {
        if (target != null)
        {
            relativeDistance = transform.position - target.position; //offset
        }
    }

    void Orbit()
    {
        if (target != null)
        {
            // Restoring the stored offset first follows any target movement; at 30 degrees per
            // second and 60 frames per second, each frame turns the object 0.5 degrees.
            transform.position = target.position + relativeDistance;

            transform.RotateAround(target.position, direction, orbitDegreesPerSec * Time.deltaTime);

            relativeDistance = transform.position - target.position;
        }
    }

    void LateUpdate()
    {
        Orbit();
    }
}
