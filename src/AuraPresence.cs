/*
 * Stores one fixed visual profile per aura in a static table read by index through Get, with Count
 * giving its size. Each profile is a read-only struct of seven floats and an integer, filled only
 * by the private constructor.
 */
using UnityEngine; using System;
namespace MonsterLure;
/// <summary>Gabarit géométrique immuable d’une aura : aucun état, aucun API host, aucune attache gameplay.</summary>
internal readonly struct AuraPresence
{
    internal readonly float Width, VeilOpacity, VeilRate, Rise, Orbit, Height, Gain;
    internal readonly int Strands;
    /// <summary>
    /// Get indexes the array directly, so an aura outside 0 to Count - 1 throws
    /// IndexOutOfRangeException.
    /// </summary>
    internal static int Count => Profiles.Length; internal static AuraPresence Get(int aura) => Profiles[aura];
    private AuraPresence(float width, float opacity, float rate, float rise, float orbit, float height, float gain, int strands)
    { Width = width; VeilOpacity = opacity; VeilRate = rate; Rise = rise; Orbit = orbit; Height = height; Gain = gain; Strands = strands; }
    /// <summary>
    /// Sixteen entries, one per aura index 0 to 15; arguments follow constructor order, ending with
    /// the integer Strands.
    /// </summary>
    private static readonly AuraPresence[] Profiles = { new AuraPresence(.052f, .85f, 22, .78f, .12f, 1.65f, 1, 3), new AuraPresence(.049f, .8f, 18, .65f, .6f, 1.35f, 1, 3), new AuraPresence(.028f, .65f, 8, .48f, .18f, 1.1f, .9f, 4), new AuraPresence(.035f, .65f, 8, .42f, .34f, 1.25f, .7f, 2), new AuraPresence(.06f, .82f, 14, .45f, .65f, 1.25f, 1, 3), new AuraPresence(.05f, .82f, 16, .58f, .35f, 1.6f, 1, 3), new AuraPresence(.043f, .7f, 8, .4f, .25f, 1.3f, .85f, 2), new AuraPresence(.038f, .6f, 9, .44f, .15f, 1.4f, .75f, 2), new AuraPresence(.054f, .78f, 13, .48f, .5f, 1.4f, 1, 2), new AuraPresence(.046f, .8f, 10, .36f, .28f, 1.4f, 1, 3), new AuraPresence(.044f, .72f, 9, .4f, .3f, 1.15f, .9f, 3), new AuraPresence(.041f, .65f, 9, .42f, .2f, 1.3f, .8f, 2), new AuraPresence(.043f, .82f, 12, .32f, .45f, 1.3f, .9f, 1), new AuraPresence(.046f, .86f, 17, .52f, .22f, 1.65f, .9f, 2), new AuraPresence(.048f, .88f, 18, .58f, .12f, 1.65f, 1, 3), new AuraPresence(.049f, .76f, 14, .5f, .4f, 1.45f, .9f, 5) };
}
