/*
 * Draws a ring of drifting gray smoke puffs around a point near a character's feet, using one
 * dynamic mesh of camera-facing quads. Initialize must succeed first: it generates the smoke
 * texture and a material, then creates a hidden child renderer and an empty mesh. It returns false
 * when neither shader is usable. Render then runs per frame. It resizes the mesh through SetCount
 * when the quality setting changes the puff count, moves the puffs over time, sorts them far to
 * near, and rewrites vertex positions and colors. OnDestroy releases everything Initialize
 * created.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MonsterLure;

internal sealed class AuraSmokeBank : MonoBehaviour
{
    /// <summary>
    /// Sizes every buffer below, with four vertices per puff; Ultra uses all 14 puffs and lower
    /// qualities use only the first entries.
    /// </summary>
    private const int MaxPuffs = 14;
    private readonly Vector3[] _centers = new Vector3[MaxPuffs];
    private readonly float[] _depths = new float[MaxPuffs];
    /// <summary>
    /// Puff indices sorted by decreasing camera depth, so quads are written far to near for alpha
    /// blending.
    /// </summary>
    private readonly int[] _order = new int[MaxPuffs];
    private readonly Vector3[] _vertices = new Vector3[MaxPuffs * 4];
    private readonly Color32[] _colors = new Color32[MaxPuffs * 4];
    private readonly Vector2[] _uv = new Vector2[MaxPuffs * 4];
    private GameObject _batch;
    private MeshRenderer _renderer;
    private Mesh _mesh;
    private Material _material;
    private Texture2D _texture;
    /// <summary>
    /// Puff count the mesh topology is currently built for; it starts at 0 so the first visible
    /// Render builds the triangles.
    /// </summary>
    private int _count;

    internal bool Initialize()
    {
        var shader = Shader.Find("Sprites/Default");
        if (shader == null || !shader.isSupported) shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        if (shader == null || !shader.isSupported) return false;
        _texture = CreateSmokeTexture();
        _material = new Material(shader)
        {
            name = "Gray aura low cloud",
            mainTexture = _texture
        };
        // Materials exposing _TintColor, such as the particle fallback shader, get a mid-gray
        // half-alpha tint.
        if (_material.HasProperty("_TintColor")) _material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        _batch = new GameObject("Gray aura smoke bank");
        _batch.transform.SetParent(transform, false);
        _batch.layer = gameObject.layer;
        _renderer = _batch.AddComponent<MeshRenderer>();
        _renderer.sharedMaterial = _material;
        _renderer.shadowCastingMode = ShadowCastingMode.Off;
        _renderer.receiveShadows = false;
        _renderer.lightProbeUsage = LightProbeUsage.Off;
        _renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        // Starts hidden; Render decides visibility every call.
        _renderer.enabled = false;
        _mesh = new Mesh { name = "Gray aura smoke puffs" };
        _mesh.MarkDynamic();
        _batch.AddComponent<MeshFilter>().sharedMesh = _mesh;
        return true;
    }

    internal void Render(Vector3 feet, Camera camera, float time, float intensity, bool visible, bool local)
    {
        // Calling Render before a successful Initialize does nothing.
        if (_renderer == null || _mesh == null || _batch == null) return;
        // Hidden when not visible, when intensity is 0.005 or less, or without a camera; the
        // return below then skips all mesh work.
        _renderer.enabled = visible && intensity > 0.005f && camera != null;
        if (!_renderer.enabled || camera == null) return;
        // Haute and any other unlisted quality take the default of 12 puffs.
        int count = AuraVisualSettings.Quality switch
        {
            AuraQuality.Basse => 8,
            AuraQuality.Moyenne => 10,
            AuraQuality.Ultra => MaxPuffs,
            _ => 12
        };
        if (_count != count) SetCount(count);
        var ringBase = feet + Vector3.up * .15f;
        var cameraPosition = camera.transform.position;
        // For the local player the ring base stays at least 0.82 below the camera. For example, a
        // camera at 1.6 over feet at 0 leaves y at 0.15, while a camera at 0.9 lowers it to 0.08.
        if (local)
            ringBase.y = Mathf.Min(ringBase.y, cameraPosition.y - .82f);
        var viewDirection = cameraPosition - ringBase;
        // Falls back to the camera's backward axis when the camera sits on the ring base, where
        // normalizing would fail.
        if (viewDirection.sqrMagnitude < .0001f) viewDirection = -camera.transform.forward;
        viewDirection.Normalize();
        // Builds a quad axis perpendicular to the view direction; when camera right is parallel to
        // it, the projection vanishes and camera up is used instead.
        var right = Vector3.ProjectOnPlane(camera.transform.right, viewDirection).normalized;
        if (right.sqrMagnitude < .001f) right = Vector3.ProjectOnPlane(camera.transform.up, viewDirection).normalized;
        var up = Vector3.Cross(right, viewDirection);
        // 0 for a level view and 1 looking straight down or up; this dims the smoke by up to 10%
        // and thickens the quads.
        var topDown = Mathf.SmoothStep(0f, 1f, Mathf.Abs(viewDirection.y));
        var drawnIntensity = Mathf.Clamp01(intensity) * Mathf.Lerp(1f, .9f, topDown);
        for (var i = 0; i < _count; i++)
        {
            var seed = i * 2.399963f;
            // Even puffs orbit at 0.21 rad/s, and odd ones at -0.14 rad/s in the opposite
            // direction.
            var angle = seed + time * (i % 2 == 0 ? .21f : -.14f);
            // i % 4 picks base radii of 0.34, 0.43, 0.52 or 0.61, and each radius sways by up to
            // 0.085.
            var radius = .34f + .27f * (i % 4) / 3f + .085f * Mathf.Sin(time * .72f + seed);
            // i % 3 picks base heights of 0.03, 0.0875 or 0.145, and each height bobs by up to
            // 0.065.
            var height = .03f + .115f * (i % 3) / 2f + .065f * Mathf.Sin(time * .97f + seed);
            var p = ringBase + new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);
            _centers[i] = p;
            _depths[i] = Vector3.Dot(camera.transform.forward, p - cameraPosition);
            var slot = i;
            // Insertion sort, largest depth first; equal depths keep their earlier order. For
            // example, depths 2 then 5 give the order [1, 0].
            while (slot > 0 && _depths[_order[slot - 1]] < _depths[i]) { _order[slot] = _order[slot - 1]; slot--; }
            _order[slot] = i;
        }
        // Corners are computed in world space and converted into the batch's local space, because
        // the mesh is drawn through that transform.
        var toLocalSpace = _batch.transform.worldToLocalMatrix;
        for (var itemIndex = 0; itemIndex < _count; itemIndex++)
        {
            var index = _order[itemIndex];
            var seed = index * 2.399963f;
            // Size breathes between 0.81 and 1.03.
            var growth = .92f + .11f * Mathf.Sin(time * .89f + seed);
            var twist = .23f * Mathf.Sin(time * .59f + seed);
            var lateral = (right + up * twist) * (.42f * growth);
            var thickness = (up - right * twist) * (Mathf.Lerp(.225f, .37f, topDown) * growth);
            var center = _centers[index];
            // Vertical gap between the camera and the quad's highest corner.
            var clearanceFromCamera = cameraPosition.y - center.y - Mathf.Abs(lateral.y) - Mathf.Abs(thickness.y);
            // For the local player a puff is invisible at a clearance of 0.27 or less and fully
            // visible at 0.58 or more. A clearance of 0.425 gives 0.5.
            var localPresence = local ? Mathf.Clamp01((clearanceFromCamera - .27f) / .31f) : 1f;
            // At full intensity with a level view, the alpha ranges from about 65 to 113.
            var alpha = (byte)Mathf.RoundToInt(255f * drawnIntensity * localPresence * (.35f + .095f * Mathf.Sin(time * .76f + seed)));
            // Gray levels are 179, 196, 213 or 230, chosen by index % 4.
            var value = (byte)(179 + index % 4 * 17);
            var color = new Color32(value, value, value, alpha);
            var offset = itemIndex * 4;
            _vertices[offset] = toLocalSpace.MultiplyPoint3x4(center - lateral - thickness);
            _vertices[offset + 1] = toLocalSpace.MultiplyPoint3x4(center + lateral - thickness);
            _vertices[offset + 2] = toLocalSpace.MultiplyPoint3x4(center + lateral + thickness);
            _vertices[offset + 3] = toLocalSpace.MultiplyPoint3x4(center - lateral + thickness);
            for (var corner = 0; corner < 4; corner++) _colors[offset + corner] = color;
        }
        // Only the active vertices are uploaded; the bounds are recomputed so culling follows the
        // moving puffs.
        _mesh.SetVertices(_vertices, 0, _count * 4);
        _mesh.SetColors(_colors, 0, _count * 4);
        _mesh.RecalculateBounds();
    }

    /// <summary>
    /// Rebuilds the topology for a new puff count: two triangles per quad (corners 0-1-2 and 0-2-3)
    /// and UVs covering the whole texture.
    /// </summary>
    private void SetCount(int count)
    {
        if (_mesh == null) return;
        _count = count;
        _mesh.Clear();
        // The vertex count must be restored after Clear, before SetTriangles references those
        // indices.
        _mesh.SetVertices(_vertices, 0, count * 4);
        var triangles = new int[count * 6];
        for (var i = 0; i < count; i++)
        {
            var offset = i * 4;
            _uv[offset] = Vector2.zero;
            _uv[offset + 1] = Vector2.right;
            _uv[offset + 2] = Vector2.one;
            _uv[offset + 3] = Vector2.up;
            var triangle = i * 6;
            triangles[triangle] = offset;
            triangles[triangle + 1] = offset + 1;
            triangles[triangle + 2] = offset + 2;
            triangles[triangle + 3] = offset;
            triangles[triangle + 4] = offset + 2;
            triangles[triangle + 5] = offset + 3;
        }
        _mesh.SetUVs(0, _uv, 0, count * 4);
        // Bounds are skipped here because Render recalculates them after writing positions.
        _mesh.SetTriangles(triangles, 0, false);
    }

    /// <summary>
    /// Builds a 96x96 round puff. Three Perlin octaves, weighted 0.59, 0.28 and 0.13, form the
    /// billow. Alpha is full inside a radius of about 0.714 and falls to zero at radius 1, so the
    /// corners stay transparent. Shade brightens with billow and toward the top.
    /// </summary>
    private static Texture2D CreateSmokeTexture()
    {
        const int size = 96;
        var pixels = new Color32[size * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var u = x / (float)(size - 1);
                var v = y / (float)(size - 1);
                var offsetX = u * 2f - 1f;
                var offsetY = v * 2f - 1f;
                var radius = Mathf.Sqrt(offsetX * offsetX + offsetY * offsetY);
                var low = Mathf.PerlinNoise(9.8f + u * 4.2f, 3.1f + v * 4.2f);
                var medium = Mathf.PerlinNoise(2.3f + u * 8.7f, 6.7f + v * 8.7f);
                var fine = Mathf.PerlinNoise(12.5f + u * 18f, 4.1f + v * 18f);
                var billow = low * .59f + medium * .28f + fine * .13f;
                var edge = Mathf.Clamp01((1f - radius) * 3.5f);
                var depth = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1.08f - radius + (billow - .51f) * .66f) * 2.2f));
                var shade = Mathf.Clamp01(.47f + .4f * billow + .11f * v);
                var lightness = (byte)Mathf.RoundToInt(shade * 255f);
                var alpha = (byte)Mathf.RoundToInt(depth * edge * (.52f + .48f * billow) * 255f);
                pixels[y * size + x] = new Color32(lightness, lightness, lightness, alpha);
            }
        }
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "Gray aura shaded smoke sprite", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
        texture.SetPixels32(pixels);
        // Generates mipmaps and drops the CPU-side pixel copy.
        texture.Apply(true, true);
        return texture;
    }

    private void OnDestroy()
    {
        if (_batch != null) Destroy(_batch);
        if (_mesh != null) Destroy(_mesh);
        if (_material != null) Destroy(_material);
        if (_texture != null) Destroy(_texture);
    }
}
