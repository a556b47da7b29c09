/*
 * Gives an object a pulsing glow colour. At start it picks a random pulse speed and phase. When a
 * client instance exists, it also looks up the link property for the configured enum, provided
 * some loaded feedback channel's class name is among the selected feedback types. Each frame it
 * maps that property's ranged value onto a colour gradient, or else falls back to the inverted
 * main cube glow. It then multiplies the colour by a sine pulse and writes it to both the material
 * emission and the Light.
 */
using UnityEngine;
using TeldeTix;
using TeldeTix.Links;
using TeldeTix.Enumeration;

public class SENBDLGlowingOrbitingCube : MonoBehaviour
{
    private Vector3 Vec3(float x)
    {
        return new Vector3(x, x, x);
    }

    private float pulseSpeed;
    private float phase;

    /// <summary>
    /// Smoothed 0..1 position along colorRange; it starts at the midpoint until live values pull
    /// it.
    /// </summary>
    float percentToTargetColor = 0.5f;

    /// <summary>
    /// Inspector settings that map a linked value onto a colour gradient; simulate swaps the live
    /// value for the fixed percentToTargetColor.
    /// </summary>
    [System.Serializable]
	public class ColorFeedback
	{
		[SerializeField, EnumBitMask(typeof(FeedbackType))]
		public StringArrayWrapper feedbackTypes;

		[System.Serializable]
		public sealed class UtilLinkPropertyEnumWrapper : EnumWrapper<TeldeTix.Alive.Links.Enumeration.UtilLinkProperty>
		{
		}

		[SerializeField, EnumWrapper]
		public UtilLinkPropertyEnumWrapper linkToPercentToTargetColor;

		[SerializeField]
		public Color[] colorRange;

		[SerializeField, Range(0, 1)]
		public float percentToTargetColor;

		[SerializeField]
		public bool simulate;

		[SerializeField, Range(0, 1)]
		public float percentToWhite;

		[SerializeField]
		public float reactionSpeed = 1;
	}

	[SerializeField]
	ColorFeedback colorFeedback;
    /// <summary>
    /// Stays null when there is no client, no enum setting or no matching channel, and Update then
    /// uses the fallback colour.
    /// </summary>
    public ILinkProperty percentToTargetColorLinkProperty;

    private void Awake()
    {
    }

    void OnDestroy()
    {
    }

    // Use this for initialization
    void Start()
    {
        transform.localScale = Vec3(1.5f);

        pulseSpeed = UnityEngine.Random.Range(4f, 8f);
        phase = UnityEngine.Random.Range(0, 2 * Mathf.PI);

        if (SVClient.instance != null)
		{
			// First, check if the enum property is set to a valid value
			var linkPropSetting = (TeldeTix.Alive.Links.Enumeration.UtilLinkProperty?)colorFeedback.linkToPercentToTargetColor;
			if (linkPropSetting != null)
			{
				// Now check the loaded feedback channels for a feedback class
				// that supports the util link properties
				var set = SVClient.instance.LoadedFeedbackChannelSet;
				if (set != null)
				{
					foreach (var handle in set)
					{
						if (EnumBitMask.HasFlagSet<FeedbackType>(colorFeedback.feedbackTypes, handle.ClassName))
						{
							// Now get the link property
							ILinkPropertyProvider<TeldeTix.Alive.Links.Enumeration.UtilLinkProperty> prov = SVClient.instance;

							percentToTargetColorLinkProperty = prov.FindLinkProperty(linkPropSetting.Value);
							// The first matching channel ends the search, so later channels are
							// never examined.
							return;
						}
					} // Loop through all feedback channels
				} // Channels are loaded
			} // Valid enum setting
		} // Client present
    }

    // Update is called once per frame
    void Update()
    {
        Color glowColor;

        if (percentToTargetColorLinkProperty != null &&
            colorFeedback.colorRange != null && colorFeedback.colorRange.Length >= 2)
        {
            // Get the control's value
            if (percentToTargetColorLinkProperty.RangedResult != null)
            {
                if (!colorFeedback.simulate)
                {
                    // Exponential smoothing moves a fraction deltaTime * reactionSpeed of the gap
                    // each frame, clamped to 1; at 60 fps with reactionSpeed 1, it closes about
                    // 1/60 of the gap per frame.
                    percentToTargetColor = Mathf.Lerp(percentToTargetColor, percentToTargetColorLinkProperty.RangedResult.Value, Mathf.Clamp01(UnityEngine.Time.deltaTime * colorFeedback.reactionSpeed));
                }
                else
                {
                    percentToTargetColor = colorFeedback.percentToTargetColor;
                }

                // Turns the percentage into a fractional index: 0.6 with four colours gives 1.8,
                // which blends colours 1 and 2 at 0.8.
                float min = percentToTargetColor * (colorFeedback.colorRange.Length - 1);
                int minIndex = Mathf.FloorToInt(min);

                // At exactly 1 the index lands on the last colour, which has no successor, so that
                // colour is used unblended.
                if (minIndex < colorFeedback.colorRange.Length - 1)
                {
                    glowColor = Color.Lerp(colorFeedback.colorRange[minIndex], colorFeedback.colorRange[minIndex + 1], min - minIndex);
                }
                else
                {
                    glowColor = colorFeedback.colorRange[colorFeedback.colorRange.Length - 1];
                }

                // percentToWhite then lightens the gradient colour toward white.
                glowColor = Color.Lerp(glowColor, Color.white, colorFeedback.percentToWhite);
            }
            else
            {
                // While the property has no ranged value, the complement of the main cube's glow,
                // lightened 10%, is used instead.
                glowColor = SENBDLGlobal.mainCube.glowColor;
                glowColor.r = 1 - glowColor.r;
                glowColor.g = 1 - glowColor.g;
                glowColor.b = 1 - glowColor.b;

                glowColor = Color.Lerp(glowColor, Color.white, 0.1f);
            }
        }
        else
        {
            // The same fallback applies when no property was found or colorRange holds fewer than
            // two colours.
            glowColor = SENBDLGlobal.mainCube.glowColor;
            glowColor.r = 1 - glowColor.r;
            glowColor.g = 1 - glowColor.g;
            glowColor.b = 1 - glowColor.b;

            glowColor = Color.Lerp(glowColor, Color.white, 0.1f);
        }

        // The base runs from 0.02 to 1.0, so after squaring the pulse spans 0.0004 to 1; with
        // pulseSpeed between 4 and 8, one cycle lasts about 0.79 to 1.57 seconds.
        float pulse = Mathf.Pow((Mathf.Sin(UnityEngine.Time.time * pulseSpeed + phase) * 0.49f + 0.51f), 2);

        glowColor *= pulse;
        // Requires both a Renderer and a Light on this object; the pulse also scales alpha,
        // because Color multiplication affects all four channels.
        GetComponent<Renderer>().material.SetColor("_EmissionColor", glowColor);
        GetComponent<Light>().color = glowColor;
    }
}
