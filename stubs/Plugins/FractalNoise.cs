// Stand-in for the FractalNoise script of Unity's procedural examples: sums octaves of Perlin noise (hybrid multifractal).
using UnityEngine;

public class FractalNoise
{
    private readonly Perlin noise;
    private readonly float lacunarity;
    private readonly float octaves;
    private readonly float[] exponents;

    /// <param name="inH">Fractal increment: how fast the weight of each finer octave falls.</param>
    /// <param name="inLacunarity">Frequency step from one octave to the next.</param>
    /// <param name="inOctaves">Number of octaves; a fraction adds part of one more.</param>
    public FractalNoise(float inH, float inLacunarity, float inOctaves)
    {
        this.lacunarity = inLacunarity;
        this.octaves = inOctaves;
        this.noise = new Perlin();
        exponents = new float[(int)inOctaves + 1];
        float frequency = 1f;
        for (int i = 0; i < exponents.Length; i++)
        {
            exponents[i] = Mathf.Pow(frequency, -inH);
            frequency *= inLacunarity;
        }
    }

    /// <summary>
    /// Hybrid multifractal noise at (x, y): each octave is weighted by the ones before it, so
    /// rough detail shows where the signal is already high. offset lifts each octave's noise.
    /// </summary>
    public float HybridMultifractal(float x, float y, float offset)
    {
        float result = (noise.Noise(x, y) + offset) * exponents[0];
        float weight = result;
        x *= lacunarity;
        y *= lacunarity;

        int i;
        for (i = 1; i < (int)octaves; i++)
        {
            if (weight > 1f)
            {
                weight = 1f;
            }
            float signal = (noise.Noise(x, y) + offset) * exponents[i];
            result += weight * signal;
            weight *= signal;
            x *= lacunarity;
            y *= lacunarity;
        }

        float remainder = octaves - (int)octaves;
        if (remainder > 0f)
        {
            result += remainder * noise.Noise(x, y) * exponents[i];
        }
        return result;
    }
}
