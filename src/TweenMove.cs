/*
 * Starts a looping iTween ping-pong move of moveAmount, taking moveTime per leg after the initial
 * delay.
 */
using UnityEngine;

public class TweenMove : MonoBehaviour {
    public Vector3 moveAmount = new Vector3(0f, 0f, 0f);
    public float moveTime = 1f;
    public float delay = 0.1f;
    public iTween.EaseType easeType = iTween.EaseType.easeInOutCirc;

    // Use this for initialization
    void Start () {
        iTween.MoveBy(gameObject, iTween.Hash("amount", moveAmount, "time", moveTime, "easeType", easeType, "loopType", "pingPong", "delay", delay));
    }
}
