// Stand-in for the Perlin noise script of Unity's procedural examples: gradient noise in one and two dimensions, about -1..1, smooth, 0 at whole numbers.
using UnityEngine;

/// <summary>
/// This stub offers noise in one and two dimensions only, while the Unity example also has a
/// three-dimensional Noise(x, y, z).
/// </summary>
public class Perlin
{
    private const int Size = 256;

    private readonly int[] permutation = new int[Size * 2];
    private readonly Vector2[] gradients2 = new Vector2[Size];
    private readonly float[] gradients1 = new float[Size];

    public Perlin()
    {
        var random = new System.Random();
        for (int i = 0; i < Size; i++)
        {
            permutation[i] = i;
            gradients1[i] = (float)(random.NextDouble() * 2.0 - 1.0);
            double angle = random.NextDouble() * 2.0 * System.Math.PI;
            gradients2[i] = new Vector2((float)System.Math.Cos(angle), (float)System.Math.Sin(angle));
        }
        for (int i = Size - 1; i > 0; i--)
        {
            int j = random.Next(i + 1);
            int swap = permutation[i];
            permutation[i] = permutation[j];
            permutation[j] = swap;
        }
        for (int i = 0; i < Size; i++)
        {
            permutation[Size + i] = permutation[i];
        }
    }

    public float Noise(float x)
    {
        int cell = Mathf.FloorToInt(x);
        float offset = x - cell;
        int i0 = cell & (Size - 1);
        int i1 = (i0 + 1) & (Size - 1);
        float n0 = gradients1[permutation[i0]] * offset;
        float n1 = gradients1[permutation[i1]] * (offset - 1f);
        return 2f * Mathf.Lerp(n0, n1, Fade(offset));
    }

    public float Noise(float x, float y)
    {
        int cellX = Mathf.FloorToInt(x);
        int cellY = Mathf.FloorToInt(y);
        float dx = x - cellX;
        float dy = y - cellY;
        int ix = cellX & (Size - 1);
        int iy = cellY & (Size - 1);

        float n00 = Dot(permutation[ix + permutation[iy]], dx, dy);
        float n10 = Dot(permutation[ix + 1 + permutation[iy]], dx - 1f, dy);
        float n01 = Dot(permutation[ix + permutation[iy + 1]], dx, dy - 1f);
        float n11 = Dot(permutation[ix + 1 + permutation[iy + 1]], dx - 1f, dy - 1f);

        float u = Fade(dx);
        return 1.4142135f * Mathf.Lerp(Mathf.Lerp(n00, n10, u), Mathf.Lerp(n01, n11, u), Fade(dy));
    }

    private float Dot(int hash, float x, float y)
    {
        Vector2 gradient = gradients2[hash & (Size - 1)];
        return gradient.x * x + gradient.y * y;
    }

    private static float Fade(float t)
    {
        return t * t * t * (t * (t * 6f - 15f) + 10f);
    }
}
