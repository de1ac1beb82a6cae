/*
 * Builds and animates glowing ribbons around one player for one aura index, drawing each ribbon as
 * a LineRenderer on a child object. Initialize must run first: it picks the shader, creates the
 * texture and material, and creates between zero and five strands according to the aura. Update
 * rebuilds every strand's curve in the shared _points buffer on a throttled clock, and recolours
 * the strands every 0.1 s. OnDestroy frees the strand objects, texture and material that
 * Initialize created.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MonsterLure;

internal sealed class AuraEnergy : MonoBehaviour
{
    private readonly List<LineRenderer> _strands = new();
    private Vector3[] _points = [];
    private Material? _material;
    private Texture2D? _ribbonTexture;
    private PlayerAvatar? _player;
    private bool _local;
    private readonly GradientColorKey[] _colorKeys = new GradientColorKey[7];
    /// <summary>
    /// Alpha fades from 0 at both ends to 0.55 between 0.18 and 0.82, so each ribbon tapers out
    /// softly.
    /// </summary>
    private readonly GradientAlphaKey[] _alphaKeys =
    [
        new(0f, 0f), new(0.55f, 0.18f), new(0.55f, 0.82f), new(0f, 1f)
    ];
    private readonly Gradient _gradient = new();
    private int _aura;
    private float _nextColor;
    private float _nextAnimation;

    internal void Initialize(int aura, PlayerAvatar player)
    {
        _aura = aura;
        _player = player;
        _local = player == PlayerAvatar.instance;
        _points = new Vector3[AuraVisualSettings.CurvePoints];
        // Aura 14 uses a near-black colour, and additive blending of near-black would add almost
        // nothing, so that aura always takes Sprites/Default.
        var shader = aura != 14
            ? Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default")
            : Shader.Find("Sprites/Default");
        if (shader == null)
        {
            // With no shader nothing has been created yet, so OnDestroy finds an empty strand list
            // and null assets.
            Destroy(this);
            return;
        }
        _ribbonTexture = AuraArt.RibbonTexture(12f);
        _material = new(shader) { mainTexture = _ribbonTexture };
        // Aura indices not listed here get zero strands, so the component animates nothing for
        // them.
        var count = aura switch
        {
            0 or 5 or 10 or 14 => 3, 1 or 3 or 4 or 9 or 13 => 2, 6 or 7 or 8 or 11 => 1,
            2 or 15 => 5, _ => 0
        };
        if (AuraVisualSettings.Quality == AuraQuality.Basse) count = Mathf.Min(count, 2);
        for (var index = 0; index < count; index++)
        {
            var strand = new GameObject("Aura energy strand");
            strand.transform.SetParent(transform, false);
            var renderer = strand.AddComponent<LineRenderer>();
            renderer.sharedMaterial = _material;
            renderer.useWorldSpace = false;
            renderer.positionCount = _points.Length;
            // The local player's strands are narrower than a remote player's, and Update also
            // keeps them lower to the body.
            renderer.widthMultiplier = _local
                ? 0.012f
                : aura is 0 or 14 ? 0.045f : 0.025f;
            if (aura is 15 or 3 or 4 or 8) renderer.widthMultiplier = _local ? 0.022f : 0.052f;
            renderer.textureMode = LineTextureMode.Stretch;
            renderer.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0f),
                new Keyframe(.2f, .8f), new Keyframe(.5f, 1f), new Keyframe(.8f, .6f),
                new Keyframe(1f, 0f));
            renderer.numCornerVertices = 2;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            _strands.Add(renderer);
        }
    }

    private void Update()
    {
        if (_player == null) { Destroy(this); return; }
        // Animation runs at most once per AnimationInterval, and colour refreshes at most every
        // 0.1 s on top of that.
        if (Time.time < _nextAnimation) return;
        _nextAnimation = Time.time + AuraVisualSettings.AnimationInterval;
        var time = Time.time;
        var refreshesColour = time >= _nextColor;
        if (refreshesColour) _nextColor = time + 0.1f;
        for (var index = 0; index < _strands.Count; index++)
        {
            var renderer = _strands[index];
            renderer.enabled = !_player.deadSet;
            if (!renderer.enabled) continue;
            // Strands are spread evenly around the body; with three strands the phases are 0, 2π/3
            // and 4π/3.
            var phase = index * Mathf.PI * 2f / _strands.Count;
            for (var point = 0; point < _points.Length; point++)
            {
                // u runs from 0 at the first point to 1 at the last, and the angle sweeps 3.2π
                // along the strand while the whole spiral turns at 0.48 rad/s.
                var u = point / (float)(_points.Length - 1);
                var angle = phase + u * Mathf.PI * 3.2f + time * .48f;
                var radius = 0.62f + .09f * Mathf.Sin(u * 11f + time + phase);
                // A remote player's ribbon climbs from -0.65 to 1.2 in local space; the local one
                // only from -0.25 to 0.21.
                var height = _local ? -.25f + u * .46f : -.65f + u * 1.85f;
                var wobble = Mathf.PerlinNoise(u * 8f + index * 7, time * .65f) - .5f;
                radius += wobble * .15f;
                if (_aura == 5)
                {
                    angle = phase;
                    // Aura 5 splits u into four sides of a diamond, and each nextCorner value is
                    // the next corner. At u = 0.6, s = 2.4, so side 2 and local 0.4 lerp (.22, 0)
                    // toward (0, -.32), giving (0.132, -0.128). The Min keeps u = 1 on side 3.
                    var s = u * 4f;
                    var side = Mathf.Min(3, Mathf.FloorToInt(s));
                    var local = s - side;
                    Vector2 anchor = side switch
                    {
                        0 => new(-.22f, 0f), 1 => new(0f, .32f),
                        2 => new(.22f, 0f), _ => new(0f, -.32f)
                    };
                    Vector2 nextCorner = side switch
                    {
                        0 => new(0f, .32f), 1 => new(.22f, 0f),
                        2 => new(0f, -.32f), _ => new(-.22f, 0f)
                    };
                    var square = Vector2.Lerp(anchor, nextCorner, local);
                    var spin = phase + time * .2f;
                    // The diamond is offset sideways from a point at radius 0.62 that slowly spins
                    // around the player.
                    _points[point] = new(Mathf.Cos(spin) * .62f + square.x * Mathf.Sin(spin),
                        (_local ? -.05f : .2f) + square.y * (_local ? .5f : 1f),
                        Mathf.Sin(spin) * .62f - square.x * Mathf.Cos(spin));
                    continue;
                }
                if (_aura is 0 or 5 or 12 or 13 or 14)
                {
                    angle = phase + Mathf.Sin(u * 8f - time * 1.4f + phase) * .3f;
                    radius += wobble * .3f;
                }
                if (_aura == 2)
                {
                    angle = phase + .12f * Mathf.Sin(time * .8f);
                    radius += Mathf.Sin(point * 2.7f + Mathf.Floor(time * 7f)) * .07f;
                }
                if (_aura == 9) height = _local ? -.1f + Mathf.Sin(angle) * .13f : .25f + Mathf.Sin(angle) * .4f;
                if (_aura is 4 or 10 or 11)
                {
                    angle = u * Mathf.PI * 2f + time * .2f;
                    // For aura 4 the radius cycles from 0.5 to 0.7 every 4 s, with each strand
                    // half a cycle apart; each strand also sits at its own height.
                    radius = _aura == 4 ? .5f + Mathf.Repeat(time * .25f + index * .5f, 1f) * .2f : .6f;
                    height = _local ? -.2f + index * .12f : -.5f + index * .45f;
                    if (_aura == 11)
                        radius = .55f / Mathf.Max(.87f, Mathf.Cos(Mathf.Repeat(angle, Mathf.PI / 3f) - Mathf.PI / 6f));
                }
                // For aura 7, the first strand of a remote player becomes a flat ring of radius
                // 0.3 at height 1.2.
                if (_aura == 7 && index == 0 && !_local)
                {
                    angle = u * Mathf.PI * 2f;
                    height = 1.2f;
                    radius = .3f;
                }
                _points[point] = new(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);
            }
            // SetPositions copies the points into the renderer, so the one buffer can be reused
            // for the next strand.
            renderer.SetPositions(_points);
            if (!refreshesColour) continue;
            for (var key = 0; key < _colorKeys.Length; key++)
            {
                // Aura 15 spreads seven hues along the strand, shifts them by a fifth per strand
                // and cycles them over about 22 s. Other auras take the team colour, 12% toward
                // white.
                var baseColour = _aura == 15 ? Color.HSVToRGB(Mathf.Repeat(key / 6f + time * 0.045f + index / 5f, 1f), 0.85f, 1f)
                    : TeamAuras.Colors[_aura];
                var colour = _aura != 14
                    ? Color.Lerp(baseColour, Color.white, 0.12f)
                    : new(0.035f, 0.015f, 0.055f);
                _colorKeys[key] = new(colour, key / 6f);
            }
            _gradient.SetKeys(_colorKeys, _alphaKeys);
            renderer.colorGradient = _gradient;
        }
    }

    private void OnDestroy()
    {
        // The strands are separate child objects and the texture and material are runtime assets,
        // so each is destroyed here explicitly.
        foreach (var renderer in _strands)
            if (renderer != null)
                Destroy(renderer.gameObject);
        if (_ribbonTexture != null) Destroy(_ribbonTexture);
        if (_material != null) Destroy(_material);
    }
}
