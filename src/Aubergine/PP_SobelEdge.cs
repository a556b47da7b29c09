/*
 * Applies an edge-detection shader with an adjustable threshold to the rendered camera image, and
 * can drive that threshold from a feedback link each frame. Awake looks up the hidden shader,
 * Update may recompute the threshold, and Start and OnRenderImage push it to the material.
 */
using UnityEngine;

namespace Aubergine
{
    [ExecuteInEditMode]
    [AddComponentMenu("Aubergine/Image Effects/SobelEdge")]
    public sealed class PP_SobelEdge : PostProcessBase
    {
        #region member variables
        public Feedback.Links linkToThreshold;
        public float threshold = 1.0f;
        public float thresholdMax = 1.0f;
        public float thresholdMin = 0.0f;
        public Feedback.LerpWeighting lerpWeight;
        public bool useFeedbackLowHigh;
        public float feedbackLow;
        public float feedbackHigh = 1.0f;
        [HideInInspector, SerializeField] private bool disableOnMobile = true;
        #endregion

        #region unity events
        private void Awake()
        {
            shader = Shader.Find("Hidden/Aubergine/ImageEffects/SobelEdge");
        }

        void Start()
        {
            material.SetFloat("_Threshold", threshold);
        }

        void Update()
        {
            if (linkToThreshold != Feedback.Links.None)
            {
                // The weighted link value picks a point between thresholdMin and thresholdMax, so
                // a weight of 0.5 with min 0 and max 1 gives 0.5; this overwrites any inspector
                // value every frame.
                threshold = Mathf.Lerp(thresholdMin, thresholdMax, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToThreshold], lerpWeight, useFeedbackLowHigh, feedbackLow, feedbackHigh));
            }
        }

        /// <summary>
        /// The threshold is sent again every frame so that values changed by Update or the
        /// inspector reach the shader before the single blit.
        /// </summary>
        void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            // shader properties
            material.SetFloat("_Threshold", threshold);

            //pass1
            Graphics.Blit(source, destination, material);
        }
        #endregion
    }
}
