/*
 * Pure functions keyed by an aura number describe a procedural body: which auras have a volume or
 * elements, per-aura opacities, width and scroll speed, a cross-section shape, and two scalar
 * surface patterns. Numbers missing from a switch fall to its default, which is 0 for the
 * opacities and scroll speed, so unlisted auras get no body or glow alpha. The code uses
 * System.Numerics vectors and MathF rather than Unity types, so it can be evaluated off the main
 * thread.
 */
using System;
using System.Numerics;

namespace MonsterLure;

/// <summary>
/// Plain-data identity for shared native aura meshes.
/// </summary>
internal static class AuraIdentity
{
    /// <summary>Does this source own a renderable body volume?</summary>
    internal static bool HasVolume(int aura) =>
        aura is 0 or 1 or 2 or 4 or 7 or 14 or 15;

    /// <summary>Does this source use native elements?</summary>
    internal static bool HasElements(int aura) =>
        aura is 3 or 5 or 6 or 7 or 8 or 9 or 10 or 11 or 12 or 15;

    /// <summary>Canonical section width.</summary>
    internal static float WidthScale(int aura) => aura switch
    {
        1 => 1,
        2 => .36f,
        8 => .65f,
        _ => 1
    };

    /// <summary>Body-emitter opacity while alive.</summary>
    internal static float BodyOpacity(int aura) => aura switch
    {
        0 => .4f, 1 => .82f, 2 => .28f, 4 => .66f,
        7 => .35f, 8 => .45f, 14 => .92f, 15 => .42f,
        _ => 0
    };

    /// <summary>Glow opacity.</summary>
    internal static float GlowOpacity(int aura) => aura switch
    {
        0 => .34f, 1 => .36f, 2 => .48f, 4 => .10f,
        7 => .14f, 8 => .20f, 14 => .035f, 15 => .28f,
        _ => 0
    };

    /// <summary>Surface scroll speed.</summary>
    internal static float ScrollSpeed(int aura) => aura switch
    {
        0 => .32f, 1 => .025f, 2 => .06f, 4 => .12f,
        7 => .025f, 8 => .22f, 14 => .045f, 15 => .065f,
        _ => 0
    };

    /// <summary>
    /// Evaluate one profile. `side` is centred turns [-.5,.5),
    /// `u` is the closed body direction [0,1), and `time` is seconds.
    /// </summary>
    internal static Vector2 Section(int aura, float side, float u, float time)
    {
        // One turn of side traces an ellipse: width is cos·.5 (±.5) and depth is sin (±1) before
        // per-aura scaling. Example: aura 2 with side .25 gives width ≈ 0 and crush .32; side 0
        // gives width .5 and crush 0.
        float theta = side * MathF.PI * 2f;
        float width = MathF.Cos(theta) * .5f;
        float depth = MathF.Sin(theta);
        // Aura 0's depth ripples between .02 and .07 along u and drifts over time; unlisted auras
        // use .28.
        float depthScale = aura switch
        {
            0 => .045f + .025f * MathF.Sin(u * 19 - time * 2),
            1 => .045f,
            2 => .32f,
            4 => .10f,
            7 => .035f,
            8 => .26f,
            14 => .08f,
            15 => .035f,
            _ => .28f
        };
        // Aura 7's width ripples 24 times around u, between 66% and 100%.
        if (aura == 7) width *= .83f + .17f * MathF.Cos(u * MathF.PI * 24);
        // Aura 14's width varies between 80% and 100%, shifting slowly with time.
        if (aura == 14) width *= .8f + .2f * MathF.Sin(u * 31 + time * .5f);
        float crush = depth * depthScale;
        // Aura 4 adds an arch: .15 extra at the centre (width 0), falling to 0 at the edges where
        // width is ±.5.
        if (aura == 4) crush += .15f * (1f - 4 * width * width);
        return new Vector2(width, crush);
    }

    /// <summary>Discrete pigment stops or emissive body variation.</summary>
    internal static float Pigment(int aura, float u, float v)
    {
        // Only aura 1 varies. High powers turn the two cosine fields into narrow bright streaks
        // over a .022 floor; e.g. warp .9 gives .9^18 ≈ .15, so about .17.
        if (aura != 1) return 1;
        float theta = u * MathF.PI * 2;
        float phi = v * MathF.PI * 2;
        float warp = .5f + .5f * MathF.Cos(theta * 3f + 1.5f *
            MathF.Sin(phi * 3f + MathF.Sin(theta * 2f)));
        float flow = .5f + .5f * MathF.Cos(phi * 3f + 1.2f *
            MathF.Sin(theta * 4f + phi));
        return .022f + .978f * MathF.Max(MathF.Pow(warp, 18f),
            .74f * MathF.Pow(flow, 22f));
    }

    internal static float Surface(int aura, float u, float v)
    {
        // Auras without a volume return 0; u and v are full turns around the surface.
        if (!HasVolume(aura)) return 0;
        float theta = u * MathF.PI * 2;
        float phi = v * MathF.PI * 2;
        float value;
        switch (aura)
        {
            case 0:
                float ember = .5f + .5f * MathF.Sin(phi * 4f +
                    MathF.Sin(theta * 3f) * 2f + MathF.Sin(theta * 7f - phi));
                value = .02f + .9f * ember * ember * ember *
                    (.68f + .32f * MathF.Sin(theta * 8f + phi * 2f));
                break;
            case 1:
                value = .9f;
                break;
            case 2:
                value = .82f + .16f * MathF.Cos(phi * 2f);
                break;
            case 4:
                float crest = MathF.Pow(.5f + .5f * MathF.Cos(phi +
                    .55f * MathF.Sin(theta * 4)), 9f);
                float band = .5f + .5f * MathF.Sin(theta * 5f - phi * 3f);
                value = .13f + .21f * band + .55f * crest;
                break;
            case 7:
                value = .12f + .68f * MathF.Pow(.5f + .5f *
                    MathF.Cos(theta * 12f + MathF.Sin(phi) * 3f), 3f);
                break;
            case 8:
                value = .32f + .38f * (.5f + .5f * MathF.Sin(theta * 3 -
                    phi * 2));
                break;
            case 14:
                float smoke = .5f + .5f * MathF.Sin(phi * 3 +
                    2 * MathF.Sin(theta * 2) + MathF.Sin(theta * 9));
                value = .42f + .52f * MathF.Pow(smoke, 2);
                break;
            case 15:
                value = .15f + .6f * MathF.Pow(.5f + .5f * MathF.Sin(phi * 4 +
                    .6f * MathF.Sin(theta)), 2);
                break;
            default:
                value = 0;
                break;
        }
        // Math.Clamp keeps every case within 0..1.
        return Math.Clamp(value, 0f, 1f);
    }
}
