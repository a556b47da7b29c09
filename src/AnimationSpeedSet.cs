using UnityEngine;

public class AnimationSpeedSet : MonoBehaviour
{
    public float speed = 1f;
    public Animation animation;
    // Start is called before the first frame update
    void Start()
    {
        // Applied once at Start; later changes to speed have no effect.
        foreach (AnimationState animationState in animation)
        {
            animationState.speed = speed;
        }

    }
}
