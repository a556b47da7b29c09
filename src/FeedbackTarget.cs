/*
 * Base component whose RespondToFeedback override receives one float value.
 */
using UnityEngine;

public class FeedbackTarget : MonoBehaviour
{
    public virtual void RespondToFeedback( float value1 )
    {
        
    }

}
