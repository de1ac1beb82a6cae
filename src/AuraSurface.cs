/*
 * Generates white alpha-only textures for aura visuals: a 256x64 ribbon strip that repeats along
 * U, or a 32x32 round glint. Create samples AuraSurfacePattern at every pixel and stores the
 * result as alpha. The pattern's shape is chosen by aura index.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MonsterLure;

internal static class AuraSurface
{
    internal static Texture2D Create(int aura, bool mote)
    {
        var width = mote ? 32 : 256;
        var height = mote ? 32 : 64;
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, true)
        {
            name = mote ? "Aura glint" : "Aura flowing fibers",
            wrapModeU = mote ? TextureWrapMode.Clamp : TextureWrapMode.Repeat,
            wrapModeV = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 2
        };
        var pixels = new Color[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // u and v run from 0 to 1 inclusive. Ribbon angle terms use only whole-number
                // multiples of u times Tau, so the first and last columns match and the Repeat
                // wrap shows no seam.
                var u = x / (float)(width - 1); var v = y / (float)(height - 1);
                var alpha = mote ? AuraSurfacePattern.Mote(aura, u, v) : AuraSurfacePattern.Ribbon(aura, u, v);
                pixels[y * width + x] = new Color(1, 1, 1, alpha);
            }
        texture.SetPixels(pixels);
        texture.Apply(true, true);
        return texture;
    }
}

internal static class AuraSurfacePattern
{
    private const double Tau = Math.PI * 2;

    internal static float Ribbon(int aura, float u, float v)
    {
        var angle = u * Tau;
        double across = v * 2 - 1;
        // Squared, this fades the strip to zero at both long edges.
        var lateral = Math.Max(0, 1 - across * across);
        lateral *= lateral;
        // The ribbon centre line waves 2, 3 or 4 times along its length, depending on aura % 3.
        double waveCount = 2 + aura % 3;
        var wave = .11 * Math.Sin(angle * waveCount + aura);
        var centre = across - wave;
        var alpha = Math.Exp(-centre * centre * 48);
        var halo = Math.Exp(-across * across * 5) * .32;
        var modulation = .74 + .26 * Math.Sin(angle * 3 + across * 6 + aura);
        if (aura is 0 or 1 or 14) // brillance en vagues
        {
            var shimmer = Math.Exp(-Math.Pow(across + .28 * Math.Sin(angle * 2 + aura), 2) * 55);
            alpha = alpha * .65 + shimmer * .45;
            modulation = .6 + .4 * Math.Pow(.5 + .5 * Math.Sin(angle * 5 - across * 8), 2);
        }
        else if (aura is 4 or 8)
        {
            var fissure = across - .3 * Math.Sin(angle * 3);
            alpha = alpha * .6 + .6 * Math.Exp(-fissure * fissure * 65);
        }
        else if (aura is 2 or 11)
        {
            alpha = Math.Exp(-Math.Pow(across - .16 * Math.Sin(angle * 9), 2) * 90);
            modulation = .7 + .3 * Math.Pow(.5 + .5 * Math.Cos(angle * 6), 8);
        }
        else if (aura is 12 or 13)
        {
            alpha *= .4; halo *= 1.8;
            modulation = .65 + .35 * Math.Sin(angle * 2 + across * 9);
        }
        else if (aura is 5 or 9 or 10 or 15) alpha += .35 * Math.Exp(-across * across * 16) * Math.Pow(.5 + .5 * Math.Cos(angle * 7), 12);
        // Example for aura 3 at u = 0, v = 0.5: alpha is about 0.988, halo 0.32 and modulation
        // about 0.777, so the result is about 0.863.
        return (float)Math.Min(1, Math.Max(0, (alpha * .8 + halo) * modulation * lateral));
    }

    internal static float Mote(int aura, float u, float v)
    {
        double x = u * 2 - 1; double y = v * 2 - 1;
        var radius2 = x * x + y * y;
        // Squared in the return, this forces zero alpha outside the unit circle.
        var round = Math.Max(0, 1 - radius2);
        var alpha = Math.Exp(-radius2 * 8);
        // Adds thin horizontal and vertical streaks, forming a four-point star.
        if (aura is 5 or 7 or 9 or 10 or 11 or 15) alpha += .55 * (Math.Exp(-x * x * 160 - y * y * 4) + Math.Exp(-y * y * 160 - x * x * 4));
        else if (aura is 4 or 8) alpha = Math.Exp(-x * x * (18 + 8 * y) - y * y * 5); // flamme allongee
        return (float)Math.Min(1, alpha * round * round);
    }
}
