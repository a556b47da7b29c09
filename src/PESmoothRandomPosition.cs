/*
 * Each frame, moves the object away from its starting position by a SmoothRandom vector scaled per
 * axis by range.
 */
using UnityEngine;

public class PESmoothRandomPosition : MonoBehaviour {
    public float speed = 1f;
    public Vector3 range = new Vector3(1f,1f,1f);
    Perlin noise = new Perlin();

    Vector3 position;

    void Start(){
        position = transform.position;
    }

    void Update(){
        transform.position = position + Vector3.Scale(SmoothRandom.GetVector3(speed), range);
    }
}
