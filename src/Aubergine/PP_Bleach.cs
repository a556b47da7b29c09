/*
 * Blits each rendered frame through a bleach shader with the current opacity; while playing,
 * opacity can follow a Feedback link value mapped between opacityMin and opacityMax.
 */
using UnityEngine;


namespace Aubergine {
	[ExecuteInEditMode]
	[AddComponentMenu("Aubergine/Image Effects/Bleach")]
	public sealed class PP_Bleach : PostProcessBase {
		public float opacity = 1.0f;
		public float opacityMax = 1.0f;

		public Feedback.Links linkToOpacity;
		public float opacityMin;
		public bool exponential;
		public bool log;

		void Awake() => shader = Shader.Find("Hidden/Aubergine/ImageEffects/Bleach");
		
		void Start() => material.SetFloat("_Opacity", opacity);

		void Update() {
			// Runs only in play mode with a non-zero link, and exponential takes precedence over
			// log; for a link value of 0.25, exponential gives t = 0.5 and log gives 0.0625.
			if(Application.isPlaying)
				if(linkToOpacity != 0)
					if(exponential)
						opacity = Mathf.Lerp(opacityMin, opacityMax, Mathf.Sqrt(Feedback.linkValues[(int)linkToOpacity]));
					else if(log)
						opacity = Mathf.Lerp(opacityMin, opacityMax, Feedback.linkValues[(int)linkToOpacity] * Feedback.linkValues[(int)linkToOpacity]);
					else
						opacity = Mathf.Lerp(opacityMin, opacityMax, Feedback.linkValues[(int)linkToOpacity]);
		}

		void OnRenderImage(RenderTexture source, RenderTexture destination) {
			// Set again every frame because Update may have changed opacity since Start.
			material.SetFloat("_Opacity", opacity);
			Graphics.Blit(source, destination, material);
		}
	}
}
