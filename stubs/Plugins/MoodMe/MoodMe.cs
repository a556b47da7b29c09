// Stand-in for the MoodMe facial-expression plug-in: the webcam and emotion components. This host has no webcam, so no camera image is ready and no emotion is detected.
using System;
using UnityEngine;

namespace MoodMe
{
    /// <summary>
    /// Runs the webcam. WebcamReady and GetTexture describe its image.
    /// </summary>
    public class CameraManager : MonoBehaviour
    {
        /// <summary>
        /// True once the webcam delivers frames.
        /// </summary>
        public static bool WebcamReady { get; private set; }

        /// <summary>
        /// The latest webcam frame, or null.
        /// </summary>
        public static Texture GetTexture { get; private set; }
    }

    /// <summary>
    /// Detects emotions in the webcam image.
    /// </summary>
    public class EmotionsManager : MonoBehaviour
    {
    }

    /// <summary>
    /// Reports the emotion last detected, by name.
    /// </summary>
    public class GetLastEmotion : MonoBehaviour
    {
        public event Action<string> OnEmotionDetected;
    }
}
