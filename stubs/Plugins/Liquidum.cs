// Stand-in for the Liquidum plug-in: the shared screen-drops settings that the drop and demo scripts read and set, with the clear and fade requests carried out.
using UnityEngine;

public class Liquidum : MonoBehaviour
{
    /// <summary>
    /// The Liquidum object of the scene.
    /// </summary>
    public static Liquidum LiquidumScript;

    public bool Emit = true;
    public Color DropsColor = Color.white;
    public Vector2 DropsScale = new Vector2(0.2f, 0.2f);
    public bool RandomScale = true;
    public bool RandomSpeed = true;
    public float DropFadeSpeed = 1f;
    public float DropSlipSpeed = 100f;
    public int NumDropFrames = 10;
    public float Distortion = 0.5f;
    public Color SplashColor = Color.white;
    public float SplashDistortion = 1f;

    /// <summary>
    /// Requests, carried out and cleared by Update.
    /// </summary>
    public bool ClearAllDropsImmediately;
    public bool FadeInStaticNow;
    public bool FadeOutStaticNow;
    public bool FadeInAdditionalDistortionNow;
    public bool FadeOutAdditionalDistortionNow;

    /// <summary>
    /// How fast (per second) the static and additional distortion layers fade in and out.
    /// </summary>
    public float FadeSpeed = 1f;

    private float staticLevel;
    private float additionalDistortionLevel;
    private float splashLevel;
    private string splashDirection;

    private void Awake()
    {
        LiquidumScript = this;
    }

    /// <summary>
    /// Throws a splash over the screen from "Central", "Left", "Right", "Up" or "Down"; it fades
    /// over a second.
    /// </summary>
    public void SplashNow(string direction)
    {
        splashDirection = direction;
        splashLevel = 1f;
    }

    private void Update()
    {
        if (ClearAllDropsImmediately)
        {
            // Drops live under this object; each one fades itself out.
            BroadcastMessage("ClearImmediate", SendMessageOptions.DontRequireReceiver);
            ClearAllDropsImmediately = false;
        }
        staticLevel = Fade(staticLevel, ref FadeInStaticNow, ref FadeOutStaticNow);
        additionalDistortionLevel = Fade(additionalDistortionLevel, ref FadeInAdditionalDistortionNow, ref FadeOutAdditionalDistortionNow);
        splashLevel = Mathf.MoveTowards(splashLevel, 0f, Time.deltaTime);
    }

    private float Fade(float level, ref bool fadeIn, ref bool fadeOut)
    {
        if (fadeIn)
        {
            level = Mathf.MoveTowards(level, 1f, FadeSpeed * Time.deltaTime);
            fadeIn = level < 1f;
            fadeOut = false;
        }
        else if (fadeOut)
        {
            level = Mathf.MoveTowards(level, 0f, FadeSpeed * Time.deltaTime);
            fadeOut = level > 0f;
        }
        return level;
    }
}
