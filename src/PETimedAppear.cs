/*
 * Scales the object in, holds it, then scales it out, driven by the Feedback session's
 * elapsed-to-duration ratio. The ratio becomes a 0–1 factor on the object's scale.
 */
using UnityEngine;

public class PETimedAppear : MonoBehaviour {
    public float percentStartAppear = 0.1f;
    public float percentEndAppear = 0.2f;
    public float percentStartDisappear = 0.3f;
    public float percentEndDisappear = 0.4f;

    Feedback feedbackComponent;

    Vector3 startSize;
    public bool sizeChangesExternally = false;

    void Start() {
        // Requires a Feedback component somewhere in the scene; LateUpdate reads it every frame.
        feedbackComponent = FindObjectOfType<Feedback>();

        startSize = gameObject.transform.localScale;
    }

    void LateUpdate() {
        float durationRatio = feedbackComponent.GetRatioSessionTimeToDuration();
        float ratio = 0f;
        if(durationRatio <= percentStartAppear || durationRatio >= percentEndDisappear){
            ratio = 0;
        }else if(durationRatio > percentStartAppear && durationRatio <= percentEndAppear){
            // For example, with appear from 0.1 to 0.2, a session ratio of 0.15 gives a factor of
            // 0.5.
            ratio = Mathf.InverseLerp(percentStartAppear, percentEndAppear, durationRatio);
        }else if(durationRatio > percentEndAppear && durationRatio <= percentStartDisappear){
            ratio = 1;
        }else if(durationRatio > percentStartDisappear && durationRatio <= percentEndDisappear)
        {
            // The swapped bounds make the factor fall from 1 at percentStartDisappear to 0 at
            // percentEndDisappear.
            ratio = Mathf.InverseLerp(percentEndDisappear, percentStartDisappear, durationRatio);
        }

        if (!sizeChangesExternally) {
            gameObject.transform.localScale = startSize * ratio;
        }
        else {
            // Multiplies whatever scale is current at this point instead of the size saved in
            // Start.
            gameObject.transform.localScale = gameObject.transform.localScale * ratio;
        }
    }
}
