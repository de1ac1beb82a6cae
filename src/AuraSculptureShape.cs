/*
 * Defines the animated centerline of every aura strand. Sample maps an aura, a strand index, a
 * position u from 0 to 1 along the strand, and time to a point, a ribbon width and a roll. Fit can
 * then squeeze that point into a smaller local shape. Count fixes how many strands each aura has,
 * which sets the even angular spacing Sample uses. Each aura case writes angle, radius and height
 * in cylindrical terms, converted to Cartesian only at the end, and one shared taper closes both
 * ends.
 */
using System;
using System.Numerics;

namespace MonsterLure;

internal static class AuraSculptureShape
{
    private const float Tau = MathF.PI * 2;
    /// <summary>
    /// Strand count per aura, indexed 0 to 15; an index outside that range throws.
    /// </summary>
    private static readonly int[] Counts = { 6, 3, 6, 3, 4, 4, 4, 5, 4, 3, 5, 5, 3, 4, 6, 7 };
    internal static int Count(int aura) => Counts[aura];

    /// <summary>Local mode is an inspection of the bearer, not of the whole monster wreck.</summary>
    internal static Vector3 Fit(Vector3 position, bool local)
    {
        // Outside local mode, points pass through unchanged. Local mode pushes points inside
        // radius 0.46 out to that radius, moving an on-axis point to x = 0.46. It then widens by
        // 1.12 and flattens height by 0.65 into [-0.38, 0.42], so (0.23, 1, 0) becomes (0.515,
        // 0.42, 0).
        if (!local) return position;
        var radial = MathF.Sqrt(position.X * position.X + position.Z * position.Z);
        if (radial < .46f)
        {
            if (radial < .0001f) position.X = .46f;
            else { position.X *= .46f / radial; position.Z *= .46f / radial; }
        }
        return new Vector3(position.X * 1.12f, Math.Clamp(position.Y * .65f, -.38f, .42f), position.Z * 1.12f);
    }

    internal static Section Sample(int aura, int strand, float u, float time)
    {
        u = Math.Clamp(u, 0, 1);
        // Strands are spread evenly around the circle: with aura 0's six strands, phase steps by
        // π/3.
        var phase = strand * Tau / Count(aura);
        float angle = phase, radial = .6f, height = 0, width = .25f, roll = 0;
        // length runs from 0 to π, so sin(length) is 0 at both ends and 1 at the middle; many
        // cases use it to bulge the middle.
        var length = u * MathF.PI;
        switch (aura)
        {
            case 0: // cast iron is a strong regular helical ribbon, not loose smoke
                angle = phase + time * .08f + u * .28f + .17f * MathF.Sin(u * 9 - time * 2.5f + phase) * u;
                radial = .5f + .16f * MathF.Sin(length) + .035f * MathF.Sin(u * 12 - time * .9f + phase);
                height = -.54f + (1.46f + .13f * MathF.Sin(time * 2.4f + phase)) * u;
                width = .3f * (1 - .44f * u) * (.88f + .12f * MathF.Sin(u * 7 - time * 3.2f + phase));
                roll = .35f * MathF.Sin(u * 7 - time * .8f + phase); break;
            case 1: // moderate incomplete loop, never a ring which the crown could cross
            {
                // Spans about 0.94 π of angle centered on the phase, so the path stays an open
                // arc.
                angle = phase + time * .022f + (u - .5f) * MathF.PI * .94f;
                radial = .51f + .19f * MathF.Sin(length) + .025f * MathF.Sin(u * 17 - time * .22f + phase);
                height = -.51f + .17f * MathF.Sin(length) + .028f * MathF.Sin(u * 10 - time * .3f + phase);
                width = .32f * (.87f + .13f * MathF.Sin(u * 12 + phase));
                roll = MathF.PI / 2 + .12f * MathF.Sin(u * 6 - time * .16f);
                break;
            }
            case 2: // pairs of nervous branches rising around three stands
            {
                // Strands come in pairs: strand / 2 picks one of three stands 120° apart. Odd
                // strands are thinner branches that start at 42 % of the height and veer sideways.
                var branch = strand % 2 != 0;
                var local = branch ? .42f + .42f * u : u;
                // Value noise: sine values at integer cells of local × 9 are interpolated
                // linearly, so the wobble changes direction at up to nine points along the strand.
                var cell = local * 9;
                var index = MathF.Floor(cell);
                var offset = cell - index;
                var a = MathF.Sin(index * 7.13f + strand / 2 * 1.7f + time * .35f);
                var b = MathF.Sin((index + 1) * 7.13f + strand / 2 * 1.7f + time * .35f);
                var nervous = a + (b - a) * offset;
                angle = strand / 2 * Tau / 3 + time * .07f + nervous * .14f + (branch ? .32f * u : 0);
                radial = .59f + nervous * .045f + (branch ? .06f * u : 0);
                height = -.48f + 1.45f * local; width = branch ? .13f : .175f; roll = .1f; break;
            }
            case 3: // one slow orbital current around a clear standing waist
                angle = phase + time * .24f + u * Tau * .8f;
                radial = .58f + .09f * MathF.Sin(length + phase + time * .35f);
                height = -.48f + 1.3f * u + .08f * MathF.Sin(u * 10 + phase);
                width = .23f; roll = .45f * MathF.Sin(u * 8 + time * .5f + phase); break;
            case 4: // one broad flutter; not a crown around the whole monster body
                angle = phase + time * .22f + (u - .5f) * MathF.PI * .98f;
                radial = .53f + .19f * MathF.Sin(length) + .035f * MathF.Sin(u * 14 - time * 1.35f + phase);
                // Each of the four strands sits 0.22 above the previous one, stacking the
                // flutters.
                height = -.48f + strand * .22f + .3f * MathF.Sin(length) + .075f * MathF.Sin(u * 10 - time * 1.55f + phase);
                width = .34f;
                roll = .75f + .58f * MathF.Sin(length - time * .7f + phase); break;
            case 5: // long clean helix
                angle = phase + u * Tau * .55f - time * .19f + .2f * MathF.Sin(u * 7 + phase);
                radial = .56f + .08f * MathF.Sin(u * 9 - time * .4f + phase);
                height = -.49f + 1.48f * u + .07f * MathF.Sin(u * 11 + phase);
                width = .28f; roll = .7f * MathF.Sin(u * 6 + time * .35f + phase); break;
            case 6: // short rising arcs
                angle = phase + time * .16f + (u - .5f) * 1.15f;
                radial = .5f + .24f * MathF.Sin(length);
                height = -.35f + 1.15f * u + .06f * MathF.Sin(time * .6f + phase + u * 5);
                width = .32f; roll = MathF.PI * .35f + .4f * MathF.Sin(u * 4 + time * .35f + phase); break;
            case 7: // crown ring on top plus vertical strands
                // Strand 0 is a closed ring at height 1.04; strands 1 to 4 stand at quarter turns
                // whose angle ignores phase.
                if (strand == 0)
                {
                    angle = u * Tau; radial = .47f; height = 1.04f; width = .17f; roll = .1f;
                }
                else
                {
                    angle = (strand - 1) * Tau / 4 + time * .04f;
                    radial = .59f + .035f * MathF.Sin(u * 7 + phase + time * .3f);
                    height = -.35f + 1.37f * u; width = .22f * (1 - u * .3f); roll = .2f;
                }
                break;
            case 8: // sensible weighted sweep; no hair-thin top taper
                angle = phase + time * .18f + u * 2.5f + .3f * MathF.Sin(u * 7 - time * .5f + phase);
                radial = .57f + .085f * MathF.Sin(u * 10 - time * .65f + phase);
                height = -.5f + 1.48f * u; width = .3f; roll = .75f * MathF.Sin(u * 6 - time * .45f + phase); break;
            case 9: // decorative atomic rings
                angle = phase + time * .1f + u * Tau * .88f;
                radial = .62f + .04f * MathF.Sin(u * 9 + phase);
                // Height follows the angle's sine, which tilts each ring; tilt amplitude and roll
                // grow with the strand index.
                height = .1f + (.35f + strand * .09f) * MathF.Sin(angle + phase * .7f);
                width = .21f; roll = .35f + strand * .42f; break;
            case 10: // broad pulse: small wings down, the long middle rises to the top
                angle = phase + time * .1f + (u - .5f) * 1.4f;
                radial = .52f + .18f * MathF.Sin(length);
                // The squared sine keeps both ends near -0.38 and raises the middle to about 0.81.
                height = -.38f + 1.19f * MathF.Pow(MathF.Sin(length), 2) + .03f * MathF.Sin(time * .7f + phase);
                width = .27f; roll = .5f * MathF.Sin(u * 5 + phase); break;
            case 11: // bold descending leaf, pointed without being two tiny tracing needles
                angle = phase + time * .08f + (u - .5f) * .65f;
                radial = .54f + .19f * (1 - MathF.Abs(u * 2 - 1));
                height = -.47f + 1.4f * u + .025f * MathF.Sin(time * .6f + phase);
                width = .25f; roll = .35f + .18f * MathF.Sin(time * .4f + phase); break;
            case 12: // cocoon made of weaving ribbons
                angle = phase + time * .16f + u * Tau * .7f;
                radial = .56f + .14f * MathF.Sin(length);
                height = -.48f + .2f * MathF.Sin(u * 9 - time * .7f + phase);
                width = .34f; roll = .65f + .18f * MathF.Sin(u * 7 - time * .5f); break;
            case 13: // sideways orbit so it cannot replay the cast iron helix
                angle = phase + time * .09f + u * 1.3f + .2f * MathF.Sin(u * 8 - time * .4f + phase);
                radial = .57f + .09f * MathF.Sin(u * 10 - time * .7f + phase);
                height = -.5f + 1.48f * u; width = .35f;
                roll = .65f * MathF.Sin(u * 7 - time * .5f + phase); break;
            case 14: // slow dark braid
                angle = phase + time * .025f + u * .16f + .09f * MathF.Sin(u * 7 - time * .65f + phase);
                radial = .5f + .26f * MathF.Sin(length) + .025f * u;
                height = -.5f + (1.45f + .15f * MathF.Sin(phase)) * u;
                width = .28f * (1 - u * .4f);
                roll = .32f * MathF.Sin(u * 8 - time * .3f + phase); break;
            case 15: // thin nested arcs
                // All strands share one arc and differ only in radius, 0.032 apart, so seven
                // strands span 0.56 to 0.752.
                angle = time * .1f + u * MathF.PI * 1.4f;
                radial = .56f + strand * .032f;
                height = -.42f + .95f * MathF.Sin(length);
                width = .055f; roll = .35f; break;
        }
        // Tapered ribbon ends: low-volume, no hard end caps.
        var taper = u <= 0 || u >= 1 ? 0 : MathF.Pow(MathF.Max(0, MathF.Sin(length)), .65f);
        // Angle and radius become x and z on the horizontal plane, and height becomes y.
        return new Section(new Vector3(MathF.Cos(angle) * radial, height, MathF.Sin(angle) * radial),
            width * taper, roll);
    }

    /// <summary>
    /// Position is the strand center before Fit, Width scales the cross-section offsets in Render,
    /// and Roll is the ribbon twist in radians.
    /// </summary>
    internal readonly struct Section(Vector3 position, float width, float roll)
    {
        internal readonly Vector3 Position = position;
        internal readonly float Width = width;
        internal readonly float Roll = roll;
    }
}
