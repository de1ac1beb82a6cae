// Stand-in for UnityEngine's rendering types (materials, shaders, meshes, renderers, textures,
// lights, cameras, particles, gradients): not the real engine. Nothing is drawn; each type holds
// the values it is given so a run can read them back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Rendering objects only store what they are given and hand it back, and nothing is drawn.
    /// Derived values such as bounds, normals, pixels and curve values come from simple sums over
    /// the stored data.
    /// </summary>
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum MeshTopology { Triangles = 0, Lines = 3, Points = 5 }

    public class Shader : Object
    {
        Shader(string n) => name = n;
        /// <summary>
        /// Any name yields a new shader here, while Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string n) => new(n);
        public static int PropertyToID(string n) => n.GetHashCode();
        public bool isSupported => true;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new();
        readonly HashSet<string> _keywords = new();
        public Shader shader { get; set; }
        public Material(Shader s) { shader = s; name = s?.name ?? ""; }
        public Material(Material m) { shader = m.shader; name = m.name; _props = new(m._props); _keywords = new(m._keywords); renderQueue = m.renderQueue; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get; set; }
        /// <summary>
        /// Every property name counts as present whenever a shader is set, unlike Unity, which
        /// checks the shader's own properties.
        /// </summary>
        public bool HasProperty(string n) => shader != null;
        public void SetColor(string n, Color c) => _props[n] = c;
        public Color GetColor(string n) => _props.TryGetValue(n, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string n, float f) => _props[n] = f;
        public float GetFloat(string n) => _props.TryGetValue(n, out object v) && v is float f ? f : 0f;
        public void SetInt(string n, int i) => _props[n] = (float)i;
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public Texture GetTexture(string n) => _props.TryGetValue(n, out object v) ? v as Texture : null;
        public void SetVector(string n, Vector4 v) => _props[n] = v;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Values = new();
        public void SetColor(string n, Color c) => Values[n] = c;
        public void SetFloat(string n, float f) => Values[n] = f;
        public void Clear() => Values.Clear();
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        int[] _triangles = Array.Empty<int>();
        Vector3[] _vertices = Array.Empty<Vector3>();
        // Like Unity's, the getter and setter copy, so edits to a handed-out array never reach the mesh (or an asset it was instantiated from).
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        /// <summary>
        /// The stored array itself is handed out and kept here, as it is for normals, uv and
        /// colors, while Unity copies these arrays in both directions.
        /// </summary>
        public int[] triangles { get => _triangles; set => _triangles = value; }
        public BoneWeight[] boneWeights { get; set; } = Array.Empty<BoneWeight>();
        public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;
        public int vertexCount => _vertices.Length;
        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; }
        public void MarkDynamic() { }
        public void Clear() { _vertices = Array.Empty<Vector3>(); normals = Array.Empty<Vector3>(); uv = Array.Empty<Vector2>(); colors = Array.Empty<Color>(); _triangles = Array.Empty<int>(); }
        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        public void SetVertices(List<Vector3> v, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => _vertices = v.Skip(start).Take(length).ToArray();
        public void SetColors(List<Color> c, int start, int length) => colors = c.Skip(start).Take(length).ToArray();
        public void SetColors(List<Color32> c) => colors = c.Select(x => (Color)x).ToArray();
        public void SetVertices(Vector3[] v, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => _vertices = v.Skip(start).Take(length).ToArray();
        public void SetNormals(Vector3[] n, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => normals = n.Skip(start).Take(length).ToArray();
        public void SetColors(Color32[] c, int start, int length) => colors = c.Skip(start).Take(length).Select(x => (Color)x).ToArray();
        public void SetUVs(int channel, Vector2[] u, int start, int length) { if (channel == 0) uv = u.Skip(start).Take(length).ToArray(); }
        public void SetUVs(int channel, List<Vector2> u, int start, int length) { if (channel == 0) uv = u.Skip(start).Take(length).ToArray(); }
        /// <summary>
        /// The submesh index and calculateBounds are ignored here. All indices go into one list,
        /// and bounds change only through RecalculateBounds, whereas Unity keeps each submesh apart
        /// and can recalculate bounds on assignment.
        /// </summary>
        public void SetTriangles(List<int> t, int sub, bool calculateBounds) => SetTriangles(t, sub);
        public void SetTriangles(int[] t, int sub, bool calculateBounds) => SetTriangles(t, sub);
        public void SetIndices(int[] idx, MeshTopology topology, int sub, bool calculateBounds) => SetIndices(idx, topology, sub);
        public void SetVertices(Vector3[] v) => _vertices = (Vector3[])v.Clone();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetNormals(Vector3[] n) => normals = (Vector3[])n.Clone();
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); }
        public void SetUVs(int channel, Vector2[] u) { if (channel == 0) uv = (Vector2[])u.Clone(); }
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetColors(Color[] c) => colors = (Color[])c.Clone();
        public void SetTriangles(List<int> t, int sub) => _triangles = t.ToArray();
        public void SetTriangles(int[] t, int sub) => _triangles = (int[])t.Clone();
        public void SetIndices(int[] idx, MeshTopology topology, int sub) => _triangles = (int[])idx.Clone();
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(_vertices[_triangles[i + 1]] - _vertices[_triangles[i]], _vertices[_triangles[i + 2]] - _vertices[_triangles[i]]);
                n[_triangles[i]] += f; n[_triangles[i + 1]] += f; n[_triangles[i + 2]] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
        /// <summary>
        /// This does nothing here, while Unity computes the tangents.
        /// </summary>
        public void RecalculateTangents() { }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }

    /// <summary>
    /// The mesh property returns the shared mesh here, whereas Unity gives the filter its own copy
    /// on first access.
    /// </summary>
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => _materials.FirstOrDefault(); set => _materials = new[] { value }; }
        /// <summary>
        /// The material and materials properties return the shared ones here, whereas Unity makes
        /// copies for the renderer on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => _materials; set => _materials = value ?? Array.Empty<Material>(); }
        public Material[] materials { get => _materials; set => _materials = value ?? Array.Empty<Material>(); }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        /// <summary>
        /// These bounds are centred on the transform and ignore rotation and the mesh's own centre,
        /// unlike Unity's world box around the rendered mesh.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, Vector3.Scale(transform.lossyScale, LocalSize()));
        public Bounds localBounds { get; set; } = new(Vector3.zero, Vector3.one);
        protected virtual Vector3 LocalSize() { Mesh m = GetComponent<MeshFilter>()?.sharedMesh; return m != null && m.vertexCount > 0 ? m.bounds.size : Vector3.one; }
        internal MaterialPropertyBlock Block;
        public void SetPropertyBlock(MaterialPropertyBlock b) => Block = b;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        protected override Vector3 LocalSize() => sharedMesh != null && sharedMesh.vertexCount > 0 ? sharedMesh.bounds.size : Vector3.one;
    }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public SpriteMaskInteraction maskInteraction { get; set; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[2];
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public void SetPosition(int i, Vector3 p) => _positions[i] = p;
        public Vector3 GetPosition(int i) => _positions[i];
        public void SetPositions(Vector3[] p) { for (int i = 0; i < Math.Min(p.Length, _positions.Length); i++) _positions[i] = p[i]; }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) => Resize(width, height);
        internal void Resize(int w, int h) { width = w; height = h; _pixels = new Color[w * h]; }
        public bool isReadable { get; private set; } = true;
        static Texture2D _white;
        public static Texture2D whiteTexture { get { if (_white == null) { _white = new Texture2D(4, 4); _white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); } return _white; } }
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// Out-of-range coordinates are always clamped here, whereas Unity clamps or repeats them
        /// according to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] c) => Array.Copy(c, _pixels, Math.Min(c.Length, _pixels.Length));
        public void SetPixels32(Color32[] c) { for (int i = 0; i < Math.Min(c.Length, _pixels.Length); i++) _pixels[i] = c[i]; }
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the PNG header for the size; the pixels are left blank (no decoder here).</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Only PNG data is accepted here, while Unity also decodes JPG.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }

    public class RenderTexture : Texture { public RenderTexture(int w, int h, int depth) { width = w; height = h; } }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is dropped here, unlike Unity, which keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot) => new() { texture = tex, rect = rect };
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
    }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This falls back to any camera when none is tagged, unlike Unity, which returns null in
        /// that case.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera")) ?? FindObjectOfType<Camera>();
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new(0f, 0f, 1f, 1f);
        public Ray ViewportPointToRay(Vector3 p)
        {
            float t = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 local = new((p.x - 0.5f) * 2f * t * Screen.width / Screen.height, (p.y - 0.5f) * 2f * t, 1f);
            // The ray starts at the camera position here, while Unity starts it on the near clip
            // plane.
            return new Ray(transform.position, transform.rotation * local);
        }
        public Vector3 WorldToViewportPoint(Vector3 w)
        {
            Vector3 local = transform.InverseTransformPoint(w);
            float t = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (MathF.Abs(local.z) < 1e-6f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(local.x / (local.z * t * Screen.width / Screen.height) * 0.5f + 0.5f, local.y / (local.z * t) * 0.5f + 0.5f, local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 w) { Vector3 v = WorldToViewportPoint(w); return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z); }
    }

    public static class Screen { public static int width { get; set; } = 1920; public static int height { get; set; } = 1080; }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new(Color.white, 0f), new(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new(1f, 0f), new(1f, 1f) };
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
        public Color Evaluate(float t)
        {
            Color c = Lerp(colorKeys.Select(k => (k.time, k.color)).ToArray(), t, Color.Lerp);
            c.a = Lerp(alphaKeys.Select(k => (k.time, k.alpha)).ToArray(), t, Mathf.Lerp);
            return c;
        }
        static T Lerp<T>((float time, T value)[] keys, float t, Func<T, T, float, T> lerp)
        {
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time) return lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            return keys[^1].value;
        }
    }

    public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }
    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new(new Keyframe(t0, v0), new Keyframe(t1, v1));
        /// <summary>
        /// EaseInOut gives a straight line here rather than Unity's smoothed curve.
        /// </summary>
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => Linear(t0, v0, t1, v1);
        /// <summary>
        /// Keys are joined by straight lines here, whereas Unity interpolates using each key's
        /// tangents.
        /// </summary>
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            return keys[^1].value;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum RenderQueue { Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public class RenderPipelineAsset : Object { }
    /// <summary>No scriptable render pipeline is set here: the built-in path is used.</summary>
    public static class GraphicsSettings { public static RenderPipelineAsset currentRenderPipeline { get; set; } }
}
