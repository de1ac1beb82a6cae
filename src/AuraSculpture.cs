/*
 * Draws one aura as a tube mesh. Initialize builds the fixed topology, UVs, two materials and a
 * grayscale noise texture once. Each Render call then resamples every strand's centerline from
 * AuraSculptureShape, builds a rolled frame along it, sweeps the cross-section from AuraIdentity
 * and rewrites the vertices. Vertex colors are recomputed at most every 0.08 s and are kept in
 * _colors between uploads. Render does nothing until Initialize has created the renderer, and
 * OnDestroy releases everything Initialize created.
 */
using System.Numerics;
using MVector3 = UnityEngine.Vector3;
using MColor = UnityEngine.Color;

namespace MonsterLure;

/// <summary>
/// A dynamic mesh of ribbon tubes swept along animated paths.
/// Color and geometry carry the identity.
/// </summary>
internal sealed class AuraSculpture : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Sides of each tube ring; each ring stores Sides + 1 vertices so the UV seam gets its own
    /// column.
    /// </summary>
    private const int Sides = 8;
    private int _aura, _strands, _segments;
    private bool _local;
    private UnityEngine.Mesh _mesh;
    private UnityEngine.MeshRenderer _renderer;
    private UnityEngine.Material _body, _glow;
    private UnityEngine.Texture2D _texture;
    private MVector3[] _vertices;
    private MVector3[] _centers;
    private MColor[] _colors;
    private float[] _widths, _rolls;
    /// <summary>
    /// Time after which Render rebuilds vertex colors; because it starts at zero, the first Render
    /// recolors.
    /// </summary>
    private float _nextColors;

    internal void Initialize(int aura, bool local)
    {
        _aura = aura;
        _local = local;
        _strands = AuraSculptureShape.Count(aura);
        // Low quality keeps at most three strands, except Fortune (15), whose seven strands each
        // carry one rainbow color.
        if (AuraVisualSettings.Quality == AuraQuality.Basse && aura != 15)
            _strands = UnityEngine.Mathf.Min(3, _strands);
        _segments = AuraVisualSettings.Quality switch
        {
            AuraQuality.Basse => 24,
            AuraQuality.Moyenne => 32,
            AuraQuality.Ultra => 64,
            _ => 48
        };

        var bodyShader = UnityEngine.Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                         ?? UnityEngine.Shader.Find("Sprites/Default");
        var glowShader = UnityEngine.Shader.Find("Legacy Shaders/Particles/Additive") ?? bodyShader;
        _texture = CreateTexture(aura);
        _body = new UnityEngine.Material(bodyShader)
        { name = "Sculpted aura color body", mainTexture = _texture, renderQueue = 3000 };
        _glow = new UnityEngine.Material(glowShader)
        { name = "Sculpted aura soft glow", mainTexture = _texture, renderQueue = 3001 };
        SetTint(_body, new MColor(1, 1, 1, AuraIdentity.BodyOpacity(aura)));
        SetTint(_glow, new MColor(1, 1, 1, AuraIdentity.GlowOpacity(aura)));

        _renderer = gameObject.AddComponent<UnityEngine.MeshRenderer>();
        _renderer.sharedMaterials = new[] { _body, _glow };
        _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _renderer.receiveShadows = false;
        _renderer.enabled = false;

        _mesh = new UnityEngine.Mesh { name = $"Sculpted aura {aura}" };
        _mesh.MarkDynamic();
        gameObject.AddComponent<UnityEngine.MeshFilter>().sharedMesh = _mesh;

        // Aura 0 at the default 48 segments gives 6 × 49 × 9 = 2646 vertices and 6 × 48 × 8 × 6 =
        // 13824 triangle indices.
        var vertexCount = _strands * (_segments + 1) * (Sides + 1);
        _vertices = new MVector3[vertexCount]; _colors = new MColor[vertexCount];
        _centers = new MVector3[_segments + 1]; _widths = new float[_segments + 1]; _rolls = new float[_segments + 1];
        var uv = new UnityEngine.Vector2[vertexCount];
        var triangles = new int[_strands * _segments * Sides * 6];
        var t = 0;
        for (var strand = 0; strand < _strands; strand++)
            for (var segment = 0; segment <= _segments; segment++)
                for (var side = 0; side <= Sides; side++)
                {
                    var id = (strand * (_segments + 1) + segment) * (Sides + 1) + side;
                    // U runs to 2 along each strand, so the texture repeats twice lengthwise; V
                    // goes around the tube.
                    uv[id] = new UnityEngine.Vector2(segment / (float)_segments * 2, side / (float)Sides);
                    // The last segment row and the seam column only close quads started by their
                    // neighbours.
                    if (segment == _segments || side == Sides) continue;
                    var next = id + Sides + 1;
                    triangles[t++] = id; triangles[t++] = next; triangles[t++] = id + 1;
                    triangles[t++] = id + 1; triangles[t++] = next; triangles[t++] = next + 1;
                }
        _mesh.vertices = _vertices; _mesh.uv = uv; _mesh.subMeshCount = 2;
        // Both submeshes share one index list, so the tubes are drawn once per material: body,
        // then glow.
        _mesh.SetTriangles(triangles, 0, false); _mesh.SetTriangles(triangles, 1, false);
        // Bounds are set by hand because vertices are rewritten each frame without recalculating
        // them; the box is 4 units wide, centered 0.2 above the pivot.
        _mesh.bounds = new UnityEngine.Bounds(UnityEngine.Vector3.up * .2f, UnityEngine.Vector3.one * 4);
    }

    internal void Render(float time, float intensity, float inspection, MVector3 wake, bool visible)
    {
        if (_renderer == null) return;
        // Hidden or zero-intensity auras skip all mesh work.
        _renderer.enabled = visible && intensity > 0;
        if (!_renderer.enabled) return;
        var alpha = UnityEngine.Mathf.Clamp01(intensity);
        SetTint(_body, new MColor(1, 1, 1, AuraIdentity.BodyOpacity(_aura) * alpha));
        SetTint(_glow, new MColor(1, 1, 1, AuraIdentity.GlowOpacity(_aura) * alpha));
        // Repeat keeps both offsets in [0, 1), scrolling the texture along the strands at the
        // aura's speed and drifting it slowly around them.
        var offset = new UnityEngine.Vector2(UnityEngine.Mathf.Repeat(-time * AuraIdentity.ScrollSpeed(_aura), 1),
            UnityEngine.Mathf.Repeat(time * .025f, 1));
        _body.mainTextureOffset = offset; _glow.mainTextureOffset = offset;
        var recolor = time >= _nextColors;
        if (recolor) _nextColors = time + .08f;
        for (var strand = 0; strand < _strands; strand++)
        {
            for (var segment = 0; segment <= _segments; segment++)
            {
                var u = segment / (float)_segments;
                var shape = AuraSculptureShape.Sample(_aura, strand, u, time);
                var p = new MVector3(shape.Position.X, shape.Position.Y, shape.Position.Z);
                // The wake pulls upper points more: its weight is 0 at y = -0.6, 0.5 at y = 0.25
                // and 1 at y = 1.1.
                p += wake * UnityEngine.Mathf.InverseLerp(-.6f, 1.1f, p.y);
                var fit = AuraSculptureShape.Fit(new Vector3(p.x, p.y, p.z), _local);
                p = new MVector3(fit.X, fit.Y, fit.Z);
                _centers[segment] = p;
                // In local mode, inspection widens strands by up to 10 %.
                _widths[segment] = shape.Width * AuraIdentity.WidthScale(_aura) * (_local ? UnityEngine.Mathf.Lerp(1f, 1.1f, inspection) : 1);
                _rolls[segment] = shape.Roll;
            }
            for (var segment = 0; segment <= _segments; segment++)
            {
                var u = segment / (float)_segments;
                // Central differences give the tangent, one-sided at both ends; coincident points
                // fall back to up.
                var tangent = (_centers[UnityEngine.Mathf.Min(segment + 1, _segments)]
                               - _centers[UnityEngine.Mathf.Max(segment - 1, 0)]).normalized;
                if (tangent.sqrMagnitude < .001f) tangent = UnityEngine.Vector3.up;
                var radial = new MVector3(_centers[segment].x, 0, _centers[segment].z).normalized;
                // The normal is perpendicular to the path and to the horizontal outward direction.
                // When those are parallel, or the point sits on the vertical axis, it falls back
                // to up and then to right.
                var normal = UnityEngine.Vector3.Cross(tangent, radial);
                if (normal.sqrMagnitude < .001f) normal = UnityEngine.Vector3.Cross(tangent, UnityEngine.Vector3.up);
                if (normal.sqrMagnitude < .001f) normal = UnityEngine.Vector3.right;
                normal.Normalize();
                var binormal = UnityEngine.Vector3.Cross(tangent, normal).normalized;
                var roll = _rolls[segment];
                // Rotates normal and binormal by the sampled roll in radians, twisting the flat
                // ribbon about its path.
                var rolledNormal = normal * UnityEngine.Mathf.Cos(roll) + binormal * UnityEngine.Mathf.Sin(roll);
                binormal = binormal * UnityEngine.Mathf.Cos(roll) - normal * UnityEngine.Mathf.Sin(roll);
                normal = rolledNormal;
                var baseColor = recolor ? Palette(u, strand, time) : default;
                for (var side = 0; side <= Sides; side++)
                {
                    var angle = side / (float)Sides * UnityEngine.Mathf.PI * 2;
                    var id = (strand * (_segments + 1) + segment) * (Sides + 1) + side;
                    var section = AuraIdentity.Section(_aura, side / (float)Sides, u, time);
                    // The AuraIdentity section gives 2D offsets in the rolled frame, which are
                    // scaled by this segment's width.
                    _vertices[id] = _centers[segment] + _widths[segment] * (normal * section.X + binormal * section.Y);
                    if (recolor)
                    {
                        // Aura 14 blends toward deep violet near angles 0 and π, more strongly
                        // toward u = 1. Other auras shade from 1.0 at angle 0 to 0.6 at π.
                        var color = _aura == 14 ? MColor.Lerp(baseColor,
                                new MColor(.14f, .052f, .23f),
                                UnityEngine.Mathf.Pow(UnityEngine.Mathf.Abs(UnityEngine.Mathf.Cos(angle)), 12) * (.45f + .55f * u))
                            : baseColor * (.8f + .2f * UnityEngine.Mathf.Cos(angle));
                        // Alpha fades in over the first and last ninth of each strand: u = 0 gives
                        // 0, and 1/9 ≤ u ≤ 8/9 gives 1.
                        var alongFade = UnityEngine.Mathf.SmoothStep(0, 1, UnityEngine.Mathf.Min(u, 1 - u) * 9);
                        // For aura 2, integer division gives both strands of a pair the same
                        // flicker, dimming alpha to as low as 0.5. Aura 4 gains a pale highlight
                        // near angle 0.
                        if (_aura == 2) alongFade *= .75f + .25f * UnityEngine.Mathf.Sin(time * 4.2f + strand / 2 * 2.3f);
                        else if (_aura == 4) color = MColor.Lerp(color, new MColor(.69f, .92f, 1f),
                            .72f * UnityEngine.Mathf.Pow(UnityEngine.Mathf.Max(0, UnityEngine.Mathf.Cos(angle)), 10));
                        color.a = alongFade;
                        _colors[id] = color;
                    }
                }
            }
        }
        _mesh.SetVertices(_vertices);
        // Colors are uploaded only when recomputed; the mesh keeps the previous set in between.
        if (recolor) _mesh.SetColors(_colors);
    }

    /// <summary>
    /// Aura 0 is a fixed orange-to-red gradient that reaches red at u = 0.8. Other auras swing
    /// between colors a and b by a factor from 0.25 to 0.9 that travels along the strand over time.
    /// </summary>
    private MColor Palette(float u, int strand, float time)
    {
        if (_aura == 15) // Fortune: one rainbow color per strand.
            return strand switch
            {
                0 => new MColor(1, .025f, .045f),
                1 => new MColor(1, .32f, .015f),
                2 => new MColor(1, .92f, .02f),
                3 => new MColor(.035f, .9f, .18f),
                4 => new MColor(.025f, .8f, 1),
                5 => new MColor(.12f, .13f, 1),
                _ => new MColor(.64f, .045f, 1)
            };
        // Only cases 2 and 6 keep a from TeamAuras.Colors; the default case covers aura 14.
        var a = TeamAuras.Colors[_aura]; var b = a;
        switch (_aura)
        {
            case 0:
                return MColor.Lerp(new MColor(1, .52f, .09f), new MColor(.92f, .022f, .012f),
                    UnityEngine.Mathf.Clamp01(u * 1.25f));
            case 1: a = new MColor(.84f, .065f, .012f); b = new MColor(1, .25f, .035f); break;
            case 2: b = new MColor(1, .95f, .42f); break;
            case 3: a = new MColor(.045f, .52f, .08f); b = new MColor(.5f, 1, .1f); break;
            case 4: a = new MColor(.02f, .16f, .88f); b = new MColor(.08f, .85f, 1); break;
            case 5: a = new MColor(.28f, .025f, .7f); b = new MColor(.75f, .18f, 1); break;
            case 6: b = new MColor(1, .38f, .65f); break;
            case 7: a = new MColor(.62f, .75f, .9f); b = new MColor(.94f, .97f, 1); break;
            case 8: a = new MColor(.015f, .48f, .62f); b = new MColor(.1f, 1, .78f); break;
            case 9: a = new MColor(.11f, .045f, .58f); b = new MColor(.48f, .3f, 1); break;
            case 10: a = new MColor(.8f, .28f, .015f); b = new MColor(1, .8f, .15f); break;
            case 11: a = new MColor(.28f, .4f, .58f); b = new MColor(.78f, .91f, 1); break;
            case 12: a = new MColor(.22f, .085f, .025f); b = new MColor(.65f, .32f, .1f); break;
            case 13: a = new MColor(.12f, .17f, .23f); b = new MColor(.5f, .6f, .7f); break;
            default: a = new MColor(.009f, .008f, .014f); b = new MColor(.026f, .02f, .042f); break;
        }
        return MColor.Lerp(a, b, .25f + .65f * (.5f + .5f * UnityEngine.Mathf.Sin(u * 7 - time * .7f + strand)));
    }

    private static void SetTint(UnityEngine.Material material, MColor color)
    {
        // A shader with _TintColor receives the color halved, one with _Color receives it
        // unchanged, and a shader with neither is left untouched.
        if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", color * .5f);
        else if (material.HasProperty("_Color")) material.SetColor("_Color", color);
    }

    private static UnityEngine.Texture2D CreateTexture(int aura)
    {
        // A 128×128 repeating texture with mipmaps, generated for this aura in Initialize.
        var texture = new UnityEngine.Texture2D(128, 128, UnityEngine.TextureFormat.RGBA32, true)
        { name = "Sculpted energy turbulence", wrapMode = UnityEngine.TextureWrapMode.Repeat, filterMode = UnityEngine.FilterMode.Trilinear };
        var pixels = new MColor[128 * 128];
        for (var y = 0; y < 128; y++) for (var x = 0; x < 128; x++)
            {
                var surface = AuraIdentity.Surface(aura, x / 127f, y / 127f);
                var pigment = AuraIdentity.Pigment(aura, x / 127f, y / 127f);
                if (aura == 0) pigment *= .55f + surface * .45f;
                // Grayscale pigment goes in RGB and the surface value in alpha; for aura 0,
                // pigment is also darkened where the surface is low, down to 0.55.
                pixels[y * 128 + x] = new MColor(pigment, pigment, pigment, surface);
            }
        // Apply(true, true) builds the mipmaps and releases the CPU copy, so pixels cannot be read
        // back afterwards.
        texture.SetPixels(pixels); texture.Apply(true, true);
        return texture;
    }

    /// <summary>
    /// The mesh, materials and texture were created in code by this component and are destroyed
    /// here along with it.
    /// </summary>
    private void OnDestroy()
    {
        if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
        if (_body != null) UnityEngine.Object.Destroy(_body);
        if (_glow != null) UnityEngine.Object.Destroy(_glow);
        if (_texture != null) UnityEngine.Object.Destroy(_texture);
    }
}
