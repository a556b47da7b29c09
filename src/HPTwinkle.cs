/*
 * Makes a sprite twinkle by bouncing a brightness value between two bounds each frame. It writes
 * that value either to the alpha or, in grey mode, to all three colour channels. The band sits
 * below the starting alpha or red channel, and decreaseBrightness lowers both of its bounds.
 */
using UnityEngine;

public class HPTwinkle : MonoBehaviour {

    public float twinkleAmount = 0.25f;

    private Color startColor = new Color(1, 1, 1, 1);
    public float velocity = 1;
    private float brightness = 1;

    private SpriteRenderer spriteRenderer;

    public bool inSync = false;

    public bool alpha = false;

    public float decreaseBrightness = 0.0f;

    void Start () 
    {
        spriteRenderer = gameObject.GetComponent<SpriteRenderer>() ;

        if (spriteRenderer)
        {
            startColor = spriteRenderer.color;

            // The start is randomised within the band. For example, alpha 1, twinkleAmount 0.25
            // and decreaseBrightness 0 give a starting brightness between 0.75 and 1, with a
            // random direction.
            if (!inSync)
            {
                if (alpha)
                {
                    brightness = (Random.value * twinkleAmount) + (startColor.a - twinkleAmount - decreaseBrightness);
                }
                else
                {
                    brightness = (Random.value * twinkleAmount) + (startColor.r - twinkleAmount - decreaseBrightness);
                }
                if (Random.value >= 0.5f)
                {
                    velocity = -velocity;
                }
            }
        }
    }
	
	void LateUpdate () 
    {
        if (spriteRenderer)
        {
            // Brightness changes by twinkleAmount times velocity per second, scaled by
            // Feedback.Reward. The defaults sweep the whole band in one second when Reward is 1.
            brightness -= twinkleAmount * Time.deltaTime * velocity * Feedback.Reward;

            if (alpha)
            {
                // At either bound the value is clamped and velocity flips, so brightness reflects
                // back and forth across the band.
                if (brightness < (startColor.a - twinkleAmount - decreaseBrightness))
                {
                    brightness = startColor.a - twinkleAmount - decreaseBrightness;
                    velocity = -velocity;
                }
                else if (brightness > (startColor.a - decreaseBrightness))
                {
                    brightness = startColor.a  - decreaseBrightness;
                    velocity = -velocity;
                }

                spriteRenderer.color = new Color(spriteRenderer.color.r, spriteRenderer.color.g, spriteRenderer.color.b, brightness);

            }
            else
            {
                if (brightness < (startColor.r - twinkleAmount - decreaseBrightness))
                {
                    brightness = startColor.r - twinkleAmount - decreaseBrightness;
                    velocity = -velocity;
                }
                else if (brightness > (startColor.r - decreaseBrightness))
                {
                    brightness = startColor.r  - decreaseBrightness;
                    velocity = -velocity;
                }

                // Grey mode uses the start red channel as its reference and writes the same value
                // to red, green and blue, so any tint is lost while alpha is kept.
                spriteRenderer.color = new Color(brightness, brightness, brightness, spriteRenderer.color.a);
            }
	    }
	}
}
