/*
 * Builds one camera-facing ribbon mesh and draws a creature's aura with it: flame sheets curling
 * around the body, pale streaks near its silhouette, rising sparks, crackling arcs, a low swirl
 * while awakening, and helical lightning along the arm while reaching. Render is the only entry
 * point. It culls by distance, throttles rebuilds and converts the viewer and the motion into
 * local space, then calls the draw methods. Each draw method writes a polyline into the shared
 * _bolt buffer and hands it to Ribbon, which appends vertices, colors, atlas UVs and triangles to
 * reused lists that Render uploads at the end. Randomness comes from Random01 on seeds derived
 * from the instance ID, so shapes change only with time, while one material and procedural texture
 * are shared and reference-counted through Initialize and OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MonsterLure;

/// <summary>
/// The Revenant's second aura. Curved rising flame sheets supply the long motion,
/// while jagged electric arcs live inside them and a white streak marks the leading edge.
/// Everything is drawn as camera-facing ribbons on one dynamic mesh.
/// </summary>
internal sealed class RevenantElectricAura : MonoBehaviour
{
    /// <summary>
    /// Length of the polylines held in _bolt and _sheetWidths; long strands use all of it,
    /// BrokenArc uses six points and each spark three.
    /// </summary>
    private const int Samples = 17;
    /// <summary>
    /// The atlas constants are V coordinates into bands laid out by BuildRibbonTexture: this one
    /// lies in the plain band below 0.24, FlameBase to FlameTip in the blue flame band from 0.24 to
    /// 0.52, VioletBase to VioletTip in the violet band from 0.52 to 0.79, Spark in the white band,
    /// and Silver in the top band from 0.9375. Moving a constant across a band edge changes which
    /// image a ribbon samples.
    /// </summary>
    private const float Filament = 0.112f; // thin arc filament row
    private const float FlameBase = 0.254f;
    private const float FlameTip = 0.485f;
    private const float VioletBase = 0.537f;
    private const float VioletTip = 0.768f;
    private const float Spark = 0.885f;
    private const float Silver = 0.962f; // soft cool leading streak
    /// <summary>
    /// Compared as a square against squared distances, so 46 units becomes 2116.
    /// </summary>
    private const float MaxRenderDistance = 46f;

    /// <summary>
    /// Preallocated and cleared on every rebuild so steady frames reuse storage; they stay
    /// parallel, with two vertices, colors and UVs per polyline sample.
    /// </summary>
    private readonly List<Vector3> _vertices = new(2700);
    private readonly List<Color32> _colors = new(2700);
    private readonly List<Vector2> _uv = new(2700);
    private readonly List<int> _indices = new(7600);
    /// <summary>
    /// Scratch polyline shared by all draw methods: each writer must pass its points to Ribbon
    /// before the next one writes, and BrokenArc overwrites the first six entries.
    /// </summary>
    private readonly Vector3[] _bolt = new Vector3[Samples];
    /// <summary>
    /// Per-sample half widths, read by Ribbon only for flame ribbons.
    /// </summary>
    private readonly float[] _sheetWidths = new float[Samples];
    /// <summary>
    /// Shared by every instance; _materialUsers counts the instances that initialized with it, so
    /// the last one destroyed frees the material and the texture.
    /// </summary>
    private static Material _sharedMaterial;
    private static Texture2D _sharedTexture;
    private static int _materialUsers;

    private Mesh _mesh;
    private MeshRenderer _renderer;
    private Camera _camera;
    private bool _initialized;
    /// <summary>
    /// Unscaled time at which the next rebuild is allowed; Hide resets it to zero.
    /// </summary>
    private float _nextBuild;
    private float _nextCameraLookup;
    /// <summary>
    /// Viewer position in this object's local space; Ribbon uses it to face the camera, and the
    /// draw methods use it to find the viewer's angle around the body.
    /// </summary>
    private Vector3 _view;
    /// <summary>
    /// Local offset that bends strand tips away from the direction of motion, capped at 0.65 units.
    /// </summary>
    private Vector3 _wakeTrail;
    /// <summary>
    /// Instance ID, so that separate instances draw different patterns.
    /// </summary>
    private int _seed;

    internal void Render(
        float alert,
        float charge,
        float reach,
        float awakening,
        Vector3 leftShoulder,
        Vector3 leftHand,
        Vector3 worldVelocity = default)
    {
        // Only the strongest of these three inputs decides whether anything is drawn; awakening
        // alone never shows the aura.
        float alive = Mathf.Clamp01(Mathf.Max(alert, Mathf.Max(charge, reach)));
        if (alive <= 0.001f)
        {
            Hide();
            return;
        }

        // The camera lookup and the throttle use unscaled time, but the shapes below read
        // Time.time, so a zero time scale keeps rebuilding the same frozen shapes.
        float now = Time.unscaledTime;
        if (now >= _nextCameraLookup) { _camera = Camera.main; _nextCameraLookup = now + 0.5f; }
        // Without a main camera, the viewer is taken as a point 6 units behind the object and 1.4
        // units above it, in its local frame.
        Vector3 viewer = _camera != null ? _camera.transform.position : transform.TransformPoint(0f, 1.4f, -6f);
        float viewerSq = (viewer - transform.TransformPoint(0f, 1.1f, 0f)).sqrMagnitude;
        if (reach > 0.01f) viewerSq = Mathf.Min(viewerSq, (viewer - leftHand).sqrMagnitude);
        // Cull by distance to the body, or to the hand while reaching.
        if (viewerSq > MaxRenderDistance * MaxRenderDistance) { Hide(); return; }
        // Between rebuilds, the last uploaded mesh stays on screen unchanged.
        if (now < _nextBuild) return;
        // Beyond 22 units the mesh is rebuilt about 16 times a second; closer in, about 40 times.
        _nextBuild = now + (viewerSq > 22f * 22f ? 0.061f : 0.025f);

        // Initialize runs only after the cull and the throttle pass, so far or idle instances
        // allocate nothing; when no usable shader exists it leaves _mesh null, and every later
        // call stops here.
        if (!_initialized) Initialize();
        if (_mesh == null || _renderer == null) return;

        _view = transform.InverseTransformPoint(viewer);
        // Takes the object's position 0.13 seconds back along its velocity, in local space; with
        // no scaling, 10 units per second forward gives a point 1.3 units behind, which the next
        // step shortens to 0.65 along the same direction.
        Vector3 trailOffset = transform.InverseTransformPoint(transform.position - worldVelocity * 0.13f);
        float trailLengthSq = trailOffset.sqrMagnitude;
        _wakeTrail = trailLengthSq > 0.65f * 0.65f ? trailOffset.normalized * 0.65f : trailOffset;
        _vertices.Clear(); _colors.Clear(); _uv.Clear(); _indices.Clear();
        // Power ignores alert, so the corona and the arm react only to charge and reach.
        float power = Mathf.Clamp01(Mathf.Max(charge, reach));
        float time = Time.time;
        // Near means within 20 units; near builds use more strands, sparks and side arcs.
        bool near = viewerSq <= 20f * 20f;

        DrawFlameEnvelope(time, alive, power, awakening, near); // long springing flame behind the line
        DrawSilverEdge(time, alive, awakening, near);     // white leading ribbon
        if (power > 0.1f) DrawCorona(time, alive, power, near);
        DrawAscendingSparks(time, alive, awakening, near);
        if (awakening > 0.01f) DrawWakeSurge(time, awakening, near);
        // Arm points are converted to local space because every ribbon is built in the child's
        // frame, which matches this object's frame.
        if (reach > 0.01f) DrawArm(transform.InverseTransformPoint(leftShoulder), transform.InverseTransformPoint(leftHand), time, reach, power);

        // Clearing first drops the old triangles, which could index past a smaller new vertex
        // list; passing true to SetTriangles recalculates bounds so culling follows the new shape.
        _mesh.Clear(); _mesh.SetVertices(_vertices); _mesh.SetColors(_colors); _mesh.SetUVs(0, _uv);
        _mesh.SetTriangles(_indices, 0, true);
        _renderer.enabled = true;
    }

    /// <summary>
    /// Draws 28 flame sheets when near and 16 otherwise; each is a curved strand wrapping the body
    /// that rises and fades over its own life cycle.
    /// </summary>
    private void DrawFlameEnvelope(float time, float intensity, float power, float awakening, bool near)
    {
        // Angle of the viewer around the vertical axis, in the local XZ plane.
        float viewerAzimuth = Mathf.Atan2(_view.z, _view.x);
        Vector3 trail = _wakeTrail;
        float brightness = Mathf.Clamp01(Mathf.Max(intensity, awakening));
        for (int count = near ? 28 : 16, i = 0; i < count; i++)
        {
            int seed = _seed + i * 5333;
            // Every fourth sheet uses the violet band and rises higher; every third is wider, sits
            // further out and turns the other way; sheet 0 and every twelfth sheet are both, and
            // take the violet band.
            bool rare = i % 4 == 0;
            bool cyanAccent = i % 3 == 0;
            // Consecutive sheets are 2.399963 radians apart, so they spread around the body
            // without lining up.
            float baseAngle = i * 2.399963f + time * (cyanAccent ? -0.15f : 0.21f) + Random01(seed) * 0.41f;
            float life = Mathf.Repeat(time * Mathf.Lerp(0.71f, 1.6f, Random01(seed + 47)) + Random01(seed + 91), 1f);
            // Unity's SmoothStep clamps its input, so riseIn reaches 1 once life passes about
            // 0.32, and fadeOut stays 1 until life reaches 0.5, then falls to 0 at 1.
            float riseIn = Mathf.SmoothStep(0f, 1f, life * 3.1f);
            float fadeOut = 1f - Mathf.SmoothStep(0f, 1f, (life - 0.5f) / 0.5f);
            float pulse = riseIn * fadeOut;
            float geometry = Random01(seed + 21) * Mathf.PI * 2f;
            float baseHeight = Mathf.Lerp(0.04f, rare ? 2.25f : 1.8f, life * life);
            float riseHeight = Mathf.Lerp(0.85f, cyanAccent ? 2.95f : 2.51f, Random01(seed + 14)) * Mathf.Lerp(0.82f, 1f, brightness);
            // The tip is capped at 3.42 units, plus 0.25 per unit of awakening.
            float tip = Mathf.Min(baseHeight + riseHeight * (0.66f + 0.44f * riseIn) + 0.48f * awakening + 0.16f * power, 3.42f + 0.25f * awakening);
            float baseWidth = (cyanAccent ? 0.32f : 0.19f) * Mathf.Lerp(0.63f, 1.46f, Random01(seed + 39));
            // A sheet pointing straight at the viewer keeps only 8% of its opacity, while one at
            // 90 degrees or behind the body keeps all of it, so the silhouette shows and the front
            // stays clear.
            float centered = Mathf.Max(0f, Mathf.Cos(baseAngle - viewerAzimuth));
            float atForwardEdge = 1f - 0.92f * centered * centered;
            float visible = (rare ? 0.4f : cyanAccent ? 0.57f : 0.74f) * atForwardEdge * pulse;
            visible *= Mathf.Lerp(0.61f, 1f, brightness) + 0.4f * awakening;

            for (int s = 0; s < Samples; s++)
            {
                float u = s / (Samples - 1f); // once up the bolt
                float height = Mathf.Lerp(baseHeight, tip, u);
                float phase = geometry + height * 5.1f - time * (8.7f + 1.4f * power);
                // Two erratic frequencies make the flame feel alive without increasing tesselation.
                float flicker = Mathf.Sin(phase) * 0.082f + Mathf.Sin(phase * 1.35f + geometry) * 0.036f;
                // Growing with u squared, this flares the tip outward by 0.22 units, or up to 0.35
                // at full awakening.
                float pressure = u * u * (0.22f + 0.13f * awakening);
                float radius = BodyRadius(height) + (cyanAccent ? 0.22f : 0.12f) + pressure + flicker;
                float angle = baseAngle + 1.4f * flicker
                    + Mathf.Sin(geometry + u * 4.4f - time * 2.8f) * u * 0.14f;
                _bolt[s] = new Vector3(Mathf.Cos(angle) * radius, height,
                    Mathf.Sin(angle) * radius * 0.72f) + trail * (u * u);
                // Widths run from 1.2 times baseWidth at the base to 0.37 times at the tip, with
                // an 11% wobble.
                _sheetWidths[s] = baseWidth * (1.2f - 0.83f * u * u)
                    * (0.89f + 0.11f * Mathf.Sin(phase * 1.11f + geometry));
            }

            // For flame ribbons, Ribbon reads widths from _sheetWidths rather than from the width
            // argument.
            Ribbon(Samples, baseWidth, visible, rare ? VioletBase : FlameBase, rare ? VioletTip : FlameTip, true);
        }
    }

    private static float BodyRadius(float height)
    {
        // A broad lower shell, waist and shoulder come directly from the figure.
        // The flame thins into a haunting vertical spire instead of blooming upward.
        float lower = Mathf.SmoothStep(0.27f, 0.36f, height / 0.94f);
        // A sine bump that peaks at 0.19 at height 1.45 and is zero outside 0.56 to 2.34, since
        // InverseLerp clamps.
        float shoulder = 0.19f * Mathf.Sin(Mathf.PI * Mathf.InverseLerp(0.56f, 2.34f, height));
        float spire = 0.15f * Mathf.SmoothStep(0f, 1f, (height - 1.66f) / 0.46f);
        // Example: at height 1.45 this gives 0.36 + 0.19 = 0.55; at 2.5 the bump is 0 and the
        // spire takes 0.15, giving 0.21.
        return lower + shoulder - spire;
    }

    /// <summary>
    /// Draws 8 streaks when near and 4 otherwise, in the Silver band at constant width.
    /// </summary>
    private void DrawSilverEdge(float time, float intensity, float awakening, bool near)
    {
        float viewerAzimuth = Mathf.Atan2(_view.z, _view.x);
        for (int count = near ? 8 : 4, i = 0; i < count; i++)
        {
            int seed = _seed + i * 4987;
            // Streaks alternate between the two sides of the viewer direction, 1.51 to 2.08
            // radians away, which keeps them at or just past the silhouette.
            float orbitSign = i % 2 == 0 ? -1f : 1f;
            float baseAngle = viewerAzimuth + orbitSign * (1.51f + 0.57f * Random01(seed + 3));
            float life = Mathf.Repeat(time * (0.57f + Random01(seed) * 0.38f) + Random01(seed + 72), 1f);
            // The bottom climbs from 0.06 to 0.77 over each life cycle, while the tip stays fixed
            // for a given seed and awakening.
            float bottom = 0.06f + life * life * 0.71f;
            float tip = 2.32f + 0.47f * Random01(seed + 312) + 0.36f * awakening;
            float width = Mathf.Lerp(0.033f, 0.073f, Random01(seed + 113));
            // Opacity dips to 67% at the start and end of each life and peaks mid-life.
            float visible = Mathf.Lerp(0.36f, 0.8f, intensity) * (0.67f + 0.33f * Mathf.Sin(Mathf.PI * life));
            for (int s = 0; s < Samples; s++)
            {
                float u = s / (Samples - 1f);
                float height = Mathf.Lerp(bottom, tip, u);
                float phase = height * 6.6f - time * 11.3f + i * 1.5f;
                float radius = BodyRadius(height) + 0.11f + 0.105f * u * u + Mathf.Sin(phase) * 0.057f;
                float angle = baseAngle + Mathf.Sin(phase * 0.7f) * 0.081f;
                _bolt[s] = new Vector3(Mathf.Cos(angle) * radius, height,
                    Mathf.Sin(angle) * radius * 0.84f) + _wakeTrail * (0.55f * u * u);
            }
            Ribbon(Samples, width, visible, Silver, Silver);
        }
    }

    /// <summary>
    /// Draws 51 sparks when near and 22 otherwise, each a three-point ribbon.
    /// </summary>
    private void DrawAscendingSparks(float time, float intensity, float awakening, bool near)
    {
        for (int count = near ? 51 : 22, i = 0; i < count; i++)
        {
            int seed = _seed + i * 8093 + 677;
            float rate = Mathf.Lerp(0.53f, 1.7f, Random01(seed + 1));
            float phase = time * rate + Random01(seed + 22);
            float life = Mathf.Repeat(phase, 1f);
            // Seeding angle and radius with the count of completed lives moves a spark to a new
            // spot each time its life wraps back to 0.
            int cycle = Mathf.FloorToInt(phase);
            float angle = Random01(seed + cycle * 1951) * Mathf.PI * 2f + time * 0.16f;
            float radius = Mathf.Lerp(0.36f, 1.12f, Random01(seed + cycle * 7187));
            radius += life * (0.13f + 0.22f * awakening);
            Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 center = outward * radius + Vector3.up * (0.1f + Mathf.Lerp(1.6f, 3.2f, Random01(seed + 67)) * life);
            float size = Mathf.Lerp(0.008f, 0.028f, Random01(seed + 897));
            float visible = Mathf.Sin(Mathf.PI * life) * Mathf.Lerp(0.56f, 1f, intensity);
            center += _wakeTrail * (life * 0.7f);
            // The tail sits below the center, and the head sits above it, nudged along the
            // horizontal direction.
            _bolt[0] = center - Vector3.up * size * 3.2f;
            _bolt[1] = center;
            _bolt[2] = center + Vector3.up * size * 2.8f + outward * size * 0.8f;
            Ribbon(3, size, visible, Spark, Spark);
        }
    }

    /// <summary>
    /// Draws 5 strands when near and 3 otherwise, evenly spaced and turning together at 0.9 radians
    /// per second.
    /// </summary>
    private void DrawWakeSurge(float time, float awakening, bool near)
    {
        int count = near ? 5 : 3;
        float radius = 0.31f + 1.17f * awakening;
        for (int strand = 0; strand < count; strand++)
        {
            float angle = strand * Mathf.PI * 2f / count + time * 0.9f;
            for (int s = 0; s < Samples; s++)
            {
                // Each strand is a spiral arc of 1.32 radians; its radius grows from 73% to 100%
                // and its height rises from 0.09 to 0.52, plus 0.2 per unit of awakening.
                float t = s / (float)(Samples - 1);
                float a = angle + t * 1.32f;
                float r = radius * (0.73f + 0.27f * t);
                _bolt[s] = new Vector3(Mathf.Cos(a) * r, 0.09f + 0.43f * t + 0.2f * t * awakening,
                    Mathf.Sin(a) * r * 0.88f);
                _sheetWidths[s] = 0.087f * (1f - 0.48f * t);
            }
            Ribbon(Samples, 0.087f, 0.36f * awakening, FlameBase, FlameTip, true);
        }
    }

    private void DrawCorona(float time, float intensity, float power, bool near)
    {
        // Five bolts when near with power above 0.55, three when near otherwise, and two when far.
        int bolts = near ? (power > 0.55f ? 5 : 3) : 2;
        float visible = Mathf.Lerp(0.26f, 0.61f, intensity) * power;
        for (int b = 0; b < bolts; b++)
        {
            int seed = _seed + b * 1013;
            // Ticks 9 to 12 times a second with power; whatever is seeded from it stays fixed
            // within a tick and then jumps, so bolts flicker instead of sliding, and the b offset
            // staggers the ticks between bolts.
            int cycle = Mathf.FloorToInt(time * (9f + 3f * power) + b * 0.31f);
            float baseAngle = b * 2.399963f + time * 0.24f + Random01(seed) * 0.29f;
            float life = Mathf.Repeat(time * (0.43f + 0.3f * Random01(seed + 5)) + Random01(seed + 6), 1f);
            // Every third bolt, starting with the first, begins at the ground; the rest begin
            // between 0.14 and 0.9, depending on life.
            float bottom = b % 3 == 0 ? 0.035f : Mathf.Lerp(0.14f, 0.9f, life);
            float toTipFrame = Mathf.Lerp(1.25f, 2.68f, Random01(seed + 7));
            float tip = Mathf.Min(bottom + toTipFrame + 0.21f * power, 2.91f);
            var ribbonWidth = 0.035f + 0.018f * power;
            for (int s = 0; s < Samples; s++)
            {
                float u = s / (Samples - 1f);
                float height = Mathf.Lerp(bottom, tip, u);
                // Bulges the path outward through the body's middle; it is zero at the ground and
                // at 2.55 units and above.
                float taper = Mathf.Sin(Mathf.PI * Mathf.Clamp01(height / 2.55f));
                // Seeded by tick and sample, this jag shifts both radius and angle at each sample,
                // so the bolt re-jags every tick.
                float radialChoice = (Random01(seed + cycle * 6271 + s * 733) - 0.5f) * (0.3f + power * 0.14f);
                float radius = 0.38f + 0.34f * taper + 0.18f * u * u + radialChoice;
                float angle = baseAngle + 0.32f * Mathf.Sin(4.3f * u + b) + radialChoice * 1.45f;
                _bolt[s] = new Vector3(Mathf.Cos(angle) * radius, height,
                    Mathf.Sin(angle) * radius * 0.85f);
            }
            // Sets the bolt's opacity between 74% and 100% each tick.
            float opacity = Mathf.Lerp(0.74f, 1f, Random01(seed + cycle * 2399));
            Ribbon(Samples, ribbonWidth, visible * opacity, Filament, Filament);

            // A short side arc forks off the main bolt itself instead of
            // separate atmospheric zigzags.
            if (!near || b % 2 != 0) continue;
            // Only near, even-numbered bolts fork, starting from sample 4 to 8 as chosen by the
            // tick; the point is copied out, and the main bolt has already been emitted before
            // BrokenArc overwrites _bolt.
            Vector3 forkStart = _bolt[4 + cycle % 5];
            // Horizontal direction outward from the vertical axis through that point.
            Vector3 outward = new Vector3(forkStart.x, 0f, forkStart.z).normalized;
            BrokenArc(forkStart, forkStart + outward * (0.27f + 0.2f * power) + Vector3.up * (0.28f + 0.1f * power),
                seed + cycle * 8429, 0.085f, 0.047f + 0.017f * power, visible * 0.68f);
        }

        // Short ground arcs that flare outward over each life and re-jag 12 times a second; they
        // share the bolts' base opacity, faded by the sine of life.
        int sparks = near ? 5 : 3;
        for (int i = 0; i < sparks; ++i)
        {
            int seed = _seed + 11_321 + i * 601;
            float life = Mathf.Repeat(time * (1.17f + 0.4f * Random01(seed)) + i * 0.213f, 1f);
            float baseAngle = i * 2.399963f - time * 0.83f;
            var dir = new Vector3(Mathf.Cos(baseAngle), 0f, Mathf.Sin(baseAngle));
            float taper = Mathf.Sin(Mathf.PI * life);
            var from = dir * (0.21f + life * 0.25f) + Vector3.up * 0.06f;
            var to = dir * (0.58f + life * 0.53f + power * 0.16f) + Vector3.up * (0.11f + 0.17f * taper);
            BrokenArc(from, to, seed + Mathf.FloorToInt(time * 12f), 0.105f, 0.052f, visible * taper);
        }
    }

    /// <summary>
    /// Draws four helical strands from shoulder to hand, each with a fork that ends near the hand.
    /// </summary>
    private void DrawArm(Vector3 shoulder, Vector3 hand, float time, float reach, float power)
    {
        Vector3 along = hand - shoulder;
        // Arms shorter than about 0.35 units are skipped.
        if (along.sqrMagnitude < 0.12f) return;
        Vector3 axis = along.normalized;
        // u and v form a frame across the arm; when the arm points straight up or down, the cross
        // product is zero and right is used instead.
        Vector3 u = Vector3.Cross(axis, Vector3.up).normalized;
        if (u.sqrMagnitude < 0.01f) u = Vector3.right;
        Vector3 v = Vector3.Cross(u, axis);
        // Wave amplitudes are reseeded 15 times a second.
        int cycle = Mathf.FloorToInt(time * 15f);
        for (int strand = 0; strand < 4; ++strand)
        {
            int seed = _seed + strand * 1217 + cycle * 293;
            for (int s = 0; s < Samples; ++s)
            {
                float t = s / (Samples - 1f);
                float phase = t * (7.5f + strand) - time * 8f + strand * 1.57f;
                // Amplitude is 0.11 to 0.21, scaled from 1.2 times at the shoulder to 0.72 times
                // at the hand.
                float wave = (0.11f + 0.1f * Random01(seed + s * 53)) * Mathf.Lerp(1.2f, 0.72f, t);
                // The u and v terms trace a circle around the arm axis, so each strand is a helix,
                // with strands a quarter turn apart.
                _bolt[s] = shoulder + along * t + (u * Mathf.Sin(phase) + v * Mathf.Cos(phase)) * wave;
            }
            Ribbon(Samples, 0.08f + 0.019f * power, Mathf.Lerp(0.5f, 0.97f, reach), Filament, Filament);
            // A real fork, not an adjacent copy, makes the charge read as divided lightning.
            Vector3 split = _bolt[8 + strand % 3];
            float baseAngle = strand * 1.57f + time * 5.5f;
            Vector3 fork = u * Mathf.Sin(baseAngle) + v * Mathf.Cos(baseAngle);
            BrokenArc(split, hand + fork * (0.22f + 0.14f * power), seed, 0.105f, 0.051f, reach * 0.92f);
        }
    }

    private void BrokenArc(Vector3 from, Vector3 to, int seed, float jitter, float width, float strength)
    {
        // Five equal legs and six vertices read angular rather than sinusoidal.
        Vector3 axis = (to - from).normalized;
        // Same cross-axis frame as in DrawArm, with the same fallback for vertical segments.
        Vector3 u = Vector3.Cross(axis, Vector3.up).normalized;
        if (u.sqrMagnitude < 0.01f) u = Vector3.right;
        Vector3 v = Vector3.Cross(u, axis);
        _bolt[0] = from; _bolt[5] = to;
        // Inner points are offset across the segment by up to half of jitter on each of two axes,
        // while the endpoints stay exact.
        for (int i = 1; i < 5; ++i)
        {
            float t = i / 5f;
            _bolt[i] = Vector3.Lerp(from, to, t) + jitter * ((Random01(seed + i * 113) - 0.5f) * u +
                (Random01(seed + i * 593) - 0.5f) * v);
        }
        Ribbon(6, width, strength, Filament, Filament);
    }

    /// <summary>
    /// Needs count of at least 2, since u divides by count minus one; callers pass 3, 6 or Samples.
    /// </summary>
    private void Ribbon(int count, float width, float strength, float atlasBase = Filament, float atlasTip = Filament, bool flame = false)
    {
        int start = _vertices.Count;
        for (int i = 0; i < count; ++i)
        {
            Vector3 center = _bolt[i];
            // Central difference inside the strand, one-sided at the two ends.
            Vector3 tangent = _bolt[Mathf.Min(i + 1, count - 1)] - _bolt[Mathf.Max(0, i - 1)];
            // Perpendicular to both the strand and the line to the viewer, so the flat side faces
            // the camera; the fallbacks cover a strand pointing at the viewer or a zero tangent.
            Vector3 side = Vector3.Cross(tangent, _view - center).normalized;
            if (side.sqrMagnitude < 0.01f) side = Vector3.Cross(tangent, Vector3.up).normalized;
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            float u = i / (count - 1f);
            // Revenant's flame and electricity dissolve into the body; keep both ends nearly finite.
            float taper = flame ? Mathf.Clamp01(Mathf.Min(u * 8f, (1f - u) * 3.3f)) :
                Mathf.Clamp01(Mathf.Min(u * 6f, (1f - u) * 5f));
            float halfWidth = flame ? _sheetWidths[i] : width;
            // Ends shrink to 12% of full width rather than to zero.
            Vector3 spread = side * (halfWidth * Mathf.Lerp(0.12f, 1f, taper));
            byte a = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(strength * taper));
            // Only alpha varies, so the texture supplies all of the color.
            var color = new Color32(255, 255, 255, a);
            _vertices.Add(center - spread); _vertices.Add(center + spread);
            _colors.Add(color); _colors.Add(color);
            float atlasV = Mathf.Lerp(atlasBase, atlasTip, u);
            _uv.Add(new Vector2(0.0f, atlasV)); _uv.Add(new Vector2(1.0f, atlasV));
            if (i == 0) continue;
            // Each sample after the first adds two triangles joining its vertex pair to the
            // previous pair; for the second sample, b is start, and the quad spans start to
            // start+3.
            int b = start + (i - 1) * 2;
            _indices.Add(b); _indices.Add(b + 2); _indices.Add(b + 1);
            _indices.Add(b + 1); _indices.Add(b + 2); _indices.Add(b + 3);
        }
    }

    /// <summary>Source code deliberately avoids C#'s hash-based helpers for platform stability.</summary>
    private static float Random01(int seed)
    {
        // The multiplications wrap; the low 16 bits divided by 65535 give 0 to 1 inclusive, and
        // the same seed always yields the same value.
        unchecked
        {
            uint x = (uint)seed;
            x ^= x >> 16; x *= 0x7feb352d; x ^= x >> 15; x *= 0x846ca68b; x ^= x >> 16;
            return (x & 0xffff) / 65535f;
        }
    }

    private void Hide()
    {
        if (_renderer != null) _renderer.enabled = false;
        // Lets the next visible call rebuild at once, since the renderer stays off until a rebuild
        // enables it.
        _nextBuild = 0f;
    }

    private void Initialize()
    {
        // Set first so a failed shader lookup is not retried on every call; in that case _mesh
        // stays null and _materialUsers is not incremented, which OnDestroy relies on.
        _initialized = true;
        _seed = GetInstanceID();
        if (_sharedMaterial == null)
        {
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (shader == null || !shader.isSupported) shader = Shader.Find("Sprites/Default");
            if (shader == null || !shader.isSupported) return;
            _sharedTexture = BuildRibbonTexture();
            _sharedMaterial = new Material(shader) { name = "Revenant lightning", mainTexture = _sharedTexture };
        }
        _materialUsers++;

        var child = new GameObject("Revenant lightning corona");
        // Passing false keeps the child at the identity local transform, so local-space points
        // from the draw methods land where they are computed.
        child.transform.SetParent(transform, false);
        _mesh = new Mesh { name = "Revenant lightning arcs" };
        _mesh.MarkDynamic();
        child.AddComponent<MeshFilter>().sharedMesh = _mesh;
        _renderer = child.AddComponent<MeshRenderer>();
        _renderer.sharedMaterial = _sharedMaterial;
        _renderer.shadowCastingMode = ShadowCastingMode.Off;
        _renderer.receiveShadows = false;
        // Stays off until Render uploads its first build.
        _renderer.enabled = false;
    }

    /// <summary>
    /// x = strand side, y = wide lightning Gaussian. RGB forms an inner arc
    /// and an outer veil rather than one razor-sharp line. A slow Perlin noise modulates opacity so
    /// the corona is never a perfectly rigid moving river.
    /// </summary>
    private static Texture2D BuildRibbonTexture()
    {
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false){name = "Revenant aura — flame, lightning and sparks"};
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        var px = new Color32[128 * 128];
        for (int y = 0; y < 128; ++y)
        {
            // Row center in V: row 30 gives about 0.238 (plain band), and row 31 gives 0.244
            // (flame band).
            float atlasV = (y + 0.5f) / 128f;
            // The bottom rows hold the ordinary filament; the flame band starts above them.
            bool flameRow = atlasV >= 0.24f && atlasV < 0.79f;
            bool violetRow = atlasV >= 0.52f & flameRow;
            bool whiteRow = atlasV >= 0.79f && atlasV < 0.9375f; // separate tiny white-hot sparks
            bool silverRow = atlasV >= 0.9375f; // silver leading edge
            // Position within the flame or violet band, clamped, so rows below the band's base
            // constant read 0.
            float v = Mathf.InverseLerp(violetRow ? VioletBase : FlameBase, violetRow ? VioletTip : FlameTip, atlasV);
            for (int x = 0; x < 128; ++x)
            {
                float u = (x + 0.5f) / 128f;
                float side = 2f * u - 1f;
                // In the flame bands the filament center wanders sideways with two sine terms, so
                // the bright line zigzags along the ribbon.
                float switchback = flameRow ? 0.095f * Mathf.Sin(v * 19f + (violetRow ? 4f : 0f)) +
                    0.055f * Mathf.Sin(v * 41f + 1f) : 0f;
                float distance = Mathf.Abs(side - switchback);
                // A bright filament with a wider luminous skirt.
                float core = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(flameRow ? 0.09f : 0.065f,
                    flameRow ? 0.36f : 0.19f, distance));
                // Gaussian skirt, forced to zero across the outer quarter on each side so the
                // ribbon edges are transparent.
                float soft = Mathf.Exp(-distance * distance * (flameRow ? 3.8f : 5.3f)) *
                    Mathf.Clamp01((1f - Mathf.Abs(side)) * 4f);
                float noise = flameRow ? 0.68f + 0.32f * Mathf.PerlinNoise(u * 6.4f + 1.1f,
                    v * 13f + (violetRow ? 6f : 2f)) : 1f;
                Color deep = violetRow ? new Color(0.31f, 0.13f, 0.83f) : new Color(0.12f, 0.37f, 0.99f);
                Color luminous = violetRow ? new Color(0.61f, 0.41f, 1f) : new Color(0.26f, 0.83f, 1f);
                Color hot = violetRow ? new Color(0.77f, 0.61f, 1f) : (flameRow ? new Color(0.66f, 0.93f, 1f) :
                    new Color(0.91f, 0.98f, 1f));
                if (silverRow)
                {
                    // Preserve the old leading-edge image: a cool edge with a pale core, not a flat white bar.
                    deep = new Color(0.37f, 0.61f, 0.93f);
                    luminous = new Color(0.75f, 0.91f, 1f);
                }
                // Shifts from deep toward luminous near the filament, then toward hot, or toward
                // white in the top two bands, by core strength.
                Color rgb = Color.Lerp(Color.Lerp(deep, luminous, Mathf.Clamp01(1f - distance * 1.17f)),
                    whiteRow || silverRow ? Color.white : hot, core);
                rgb.a = Mathf.Clamp01(Mathf.Max(core * (flameRow ? 0.8f : 0.95f), soft *
                    (flameRow ? 0.62f : 0.51f)) * noise);
                px[y * 128 + x] = rgb;
            }
        }
        // No mipmaps, and marking the texture non-readable drops its CPU copy of the pixels.
        tex.SetPixels32(px); tex.Apply(false, true); return tex;
    }

    private void OnDisable() => Hide();

    private void OnDestroy()
    {
        // No mesh means Initialize either never ran or found no shader, and no material use was
        // counted.
        if (_mesh == null) return;
        Destroy(_mesh);
        if (_renderer != null) Destroy(_renderer.gameObject);
        // The last user frees the shared material and texture and clears the statics so that a
        // later instance builds new ones.
        if (--_materialUsers != 0) return;
        Destroy(_sharedMaterial);
        Destroy(_sharedTexture);
        _sharedMaterial = null;
        _sharedTexture = null;
    }
}
