/*
 * Produces smoothly varying pseudo-random values by sampling one lazily created, shared
 * FractalNoise at a position that advances with Time.time.
 */
using UnityEngine;

public class SmoothRandom
{

    private static FractalNoise s_Noise;
    public static Vector3 GetVector3(float speed)
    {
        float t = Time.time * .01f * speed;
        return new Vector3(
            Get().HybridMultifractal(t, 15.73f, .58f),
            Get().HybridMultifractal(t, 63.94f, .58f),
            Get().HybridMultifractal(t, .2f, .58f));

    }

    public static float Get(float speed)
    {
        // Time is scaled by .01 twice here, so at speed 1 and a Time.time of 100 the noise is
        // sampled at 0.01.
        float t = Time.time * .01f * speed;
        return Get().HybridMultifractal(t * .01f, 15.7f, .65f);
    }

    private static FractalNoise Get()
    {
        if (s_Noise == null)
            s_Noise = new FractalNoise(1.27f, 2.04f, 8.36f);

        return s_Noise;
    }
}
