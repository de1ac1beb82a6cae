/*
 * Builds one player's aura and animates it each tick. Initialize picks a shader and mesh for the
 * theme index and creates child mesh objects, plus line ribbons for theme 8 when the identity
 * style is off. Update is throttled by AnimationInterval. It hides everything when the player is
 * dead, too far away or muted by the cinematic settings. Otherwise it sets each visible child's
 * position, rotation and scale from the time plus a per-player phase, and the cinematic and
 * identity helpers can override the base motion. OnDestroy removes the children and the meshes,
 * materials and textures this component holds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MonsterLure;

/// <summary>
/// Ties one player's aura to its child objects. The aura index must be 0 to 15, because Themes is
/// indexed by it when the material and children are named.
/// </summary>
internal sealed class AuraElements : MonoBehaviour
{
    private readonly List<Transform> _elements = new();
    private readonly List<LineRenderer> _ribbons = new();
    /// <summary>
    /// Has 24 slots, so Initialize caps the element count at 24 and Update can index it by element.
    /// </summary>
    private readonly MeshRenderer[] _renderers = new MeshRenderer[24];
    /// <summary>
    /// Property blocks for theme 15, created on first use per element slot and reused on later
    /// ticks.
    /// </summary>
    private readonly MaterialPropertyBlock[] _rainbowBlocks = new MaterialPropertyBlock[24];
    /// <summary>
    /// Next time each ribbon's rainbow gradient may be rebuilt; there is one slot per ribbon, up to
    /// three.
    /// </summary>
    private readonly float[] _nextGradient = new float[3];
    private Mesh _mesh;
    private Material _material;
    private Texture2D _elementTexture;
    private bool _authored;
    private Material _ribbonMaterial;
    private Texture2D _ribbonTexture;
    private static readonly string[] Themes = {
        "Flammes", "Lave", "Éclairs", "Feuilles", "Gouttes", "Orbes arcaniques",
        "Coeurs", "Plumes", "Cristaux turquoise", "Constellation", "Lingots", "Cristaux",
        "Roches", "Cendres", "Éclipse", "Prismes"
    };
    private PlayerAvatar _player;
    private int _aura;
    private bool _local;
    private bool _cinematic;
    private bool _identity;
    private float _phase;
    /// <summary>
    /// Earliest Time.time at which Update will recompute the motion.
    /// </summary>
    private float _nextAnimation;

    /// <summary>
    /// Must run once before Update does any work. It reads the visual settings a single time, so
    /// later changes to Cinematic or SculptedAuras do not reach an aura that already exists.
    /// </summary>
    internal void Initialize(int aura, PlayerAvatar player)
    {
        _aura = aura;
        _player = player;
        _local = player == PlayerAvatar.instance;
        _cinematic = AuraVisualSettings.Cinematic;
        _identity = _cinematic && AuraVisualSettings.SculptedAuras;
        // Per-player phase offset so auras of different players do not move in step; for example
        // an instance ID of -12345 gives 345 * 0.017 = 5.865.
        _phase = Mathf.Abs(player.GetInstanceID() % 1000) * 0.017f;
        _authored = AuraArt.TryLoad(aura, out _mesh, out _elementTexture);
        Shader shader = null;
        // Only authored art and the leaf theme get a lit shader. The URP Lit shader is tried only
        // while a render pipeline asset is active, with Standard as the next choice.
        if (_authored || aura == 3)
        {
            if (GraphicsSettings.currentRenderPipeline != null)
                shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null || !shader.isSupported) shader = Shader.Find("Standard");
        }
        // Every other theme, and any case where the lit shaders are missing or unsupported, falls
        // back to Sprites/Default.
        if (shader == null || !shader.isSupported) shader = Shader.Find("Sprites/Default");
        if (shader == null)
        {
            // Without a shader the component removes itself before any child exists, so OnDestroy
            // has nothing but the loaded art to release.
            Destroy(this);
            return;
        }
        _material = new Material(shader) { name = $"Aura {Themes[aura]}" };
        if (_authored)
        {
            _material.mainTexture = _elementTexture;
            _material.color = Color.white;
            // Themes 10, 11, 14 and 15 get a metallic look and the water-like theme 4 shares their
            // higher smoothness; themes 0, 1, 2, 5 and 9 glow strongly (0.8) and the rest only
            // faintly (0.12).
            bool metal = aura == 10 || aura == 11 || aura == 14 || aura == 15;
            float metallic = metal ? 0.65f : 0f;
            float smoothness = aura == 4 || metal ? 0.72f : 0.3f;
            float emission = aura == 0 || aura == 1 || aura == 2 || aura == 5 || aura == 9 ? 0.8f : 0.12f;
            // In the identity style, chosen themes get their own emission, smoothness, tint or
            // metallic values, and any theme not listed keeps the value set just above.
            if (_identity)
            {
                emission = aura switch { 3 => 0.27f, 5 => 0.67f, 6 => 0.46f, 8 => 0.45f,
                    10 => 0.3f, 11 => 0.2f, _ => emission };
                smoothness = aura switch { 5 => 0.26f, 8 => 0.58f, 10 => 0.64f, _ => smoothness };
                if (aura == 5) _material.color = new Color(0.74f, 0.66f, 0.9f);
                if (aura == 10) metallic = 0.46f;
            }
            // Each property is set only when the shader has it, so the same code serves Standard
            // (_Glossiness), URP (_Smoothness) and Sprites/Default, which takes none of them.
            if (_material.HasProperty("_Metallic")) _material.SetFloat("_Metallic", metallic);
            if (_material.HasProperty("_Glossiness")) _material.SetFloat("_Glossiness", smoothness);
            if (_material.HasProperty("_Smoothness")) _material.SetFloat("_Smoothness", smoothness);
            if (_material.HasProperty("_EmissionColor"))
            {
                // The keyword and emission map make the texture itself glow, scaled by the
                // emission strength.
                _material.EnableKeyword("_EMISSION");
                _material.SetTexture("_EmissionMap", _elementTexture);
                _material.SetColor("_EmissionColor", Color.white * emission);
            }
        }
        else if (aura == 3)
        {
            // Leaf theme without authored art: builds its mesh and texture at runtime and gives
            // them a very dim green emission.
            _mesh = AuraLeaf.BuildMesh();
            _elementTexture = AuraLeaf.BuildTexture();
            _material.mainTexture = _elementTexture;
            _material.color = Color.white;
            if (_material.HasProperty("_Glossiness")) _material.SetFloat("_Glossiness", 0.22f);
            if (_material.HasProperty("_Metallic")) _material.SetFloat("_Metallic", 0f);
            if (_material.HasProperty("_EmissionColor"))
            {
                _material.EnableKeyword("_EMISSION");
                _material.SetTexture("_EmissionMap", _elementTexture);
                _material.SetColor("_EmissionColor", new Color(0.04f, 0.06f, 0.02f));
            }
        }
        else _mesh = CreateMesh(aura);
        // Theme 15 gets four extra elements, and the cap of 24 matches the renderer array; for
        // example ElementCount 22 with theme 15 gives min(24, 26) = 24.
        int count = Mathf.Min(24, AuraVisualSettings.ElementCount + (aura == 15 ? 4 : 0));
        if (_cinematic)
            count = _identity ? IdentityElementBudget() : aura == 3 ? 8 : 5;
        for (int index = 0; index < count; index++)
        {
            var child = new GameObject(Themes[aura]);
            child.transform.SetParent(transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            // Only the lit materials receive shadows; Sprites/Default does not use lighting.
            renderer.receiveShadows = _authored || aura == 3;
            _renderers[index] = renderer;
            _elements.Add(child.transform);
        }
        // Ribbons exist only for theme 8 outside the identity style. If no ribbon shader is found
        // they are skipped, while the elements already made stay.
        if (aura == 8 && !_identity)
        {
            var ribbonShader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
            if (ribbonShader == null) return;
            _ribbonTexture = AuraArt.RibbonTexture(12f);
            _ribbonMaterial = new Material(ribbonShader) { mainTexture = _ribbonTexture };
            int ribbonCount = aura == 15 ? 3 : 1;
            for (int ribbonIndex = 0; ribbonIndex < ribbonCount; ribbonIndex++)
            {
                var ribbon = new GameObject("Ruban lumineux");
                ribbon.transform.SetParent(transform, false);
                var line = ribbon.AddComponent<LineRenderer>();
                line.sharedMaterial = _ribbonMaterial;
                line.useWorldSpace = false;
                // 65 points sampled by Update; the width curve tapers both ends to zero over the
                // first and last 20 percent of the line.
                line.positionCount = 65;
                line.widthMultiplier = aura == 15 ? 0.018f : 0.012f;
                line.widthCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.2f, 1f),
                    new Keyframe(0.8f, 1f), new Keyframe(1f, 0f));
                line.shadowCastingMode = ShadowCastingMode.Off;
                _ribbons.Add(line);
            }
        }
    }

    /// <summary>
    /// Runs every frame but recomputes only once per AnimationInterval, so motion advances in steps
    /// at that rate.
    /// </summary>
    private void Update()
    {
        // The aura is removed as soon as its player object is gone, and OnDestroy then cleans up
        // the children.
        if (_player == null) { Destroy(this); return; }
        if (Time.time < _nextAnimation) return;
        _nextAnimation = Time.time + AuraVisualSettings.AnimationInterval;
        // The distance counts as zero for the local player's own aura, or when there is no local
        // avatar to measure from.
        float distance = _local || PlayerAvatar.instance == null ? 0f
            : Vector3.Distance(transform.position, PlayerAvatar.instance.transform.position);
        // Hidden when the player is dead or 25 units or more away. In cinematic mode it is also
        // hidden when the intensity is zero, and the local player's own aura when the local
        // strength is zero.
        bool active = !_player.deadSet && distance < 25f && (!_cinematic ||
            AuraVisualSettings.CinematicIntensity > 0f && (!_local || AuraVisualSettings.CinematicLocalStrength > 0f));
        int visibleCount = _cinematic ? CinematicElementCount() : _elements.Count;
        // Remote auras shrink from full size at 20 units to nothing at 25, eased by SmoothStep; at
        // 22.5 units InverseLerp gives 0.5 and the scale is 0.5.
        float scale = _local ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(25f, 20f, distance));
        float time = Time.time + _phase;

        for (int index = 0; index < _elements.Count; index++)
        {
            var element = _elements[index];
            // Elements past visibleCount stay created but inactive, so a change of quality only
            // toggles them.
            bool visible = active && index < visibleCount;
            if (element.gameObject.activeSelf != visible) element.gameObject.SetActive(visible);
            if (!visible) continue;
            // A fixed step of about 2.4 radians between indices spreads consecutive elements
            // around the ring without clustering.
            float theta = index * 2.399963f;
            // Leaves turn at 0.65 rad/s and other themes at 0.35 + 0.035 per theme index, so theme
            // 10 turns at 0.7 rad/s.
            float angularSpeed = _aura == 3 ? 0.65f : 0.35f + _aura * 0.035f;
            float angle = theta + time * angularSpeed;
            float crownRadius = 0.55f + 0.1f * Mathf.Sin(time * 0.7f + theta);
            // Elements are stacked on 4 levels from -0.18 to 0.18 around the local player and on 6
            // levels from -0.55 to 0.75 around others, so the local view stays close to the
            // camera.
            float height = _local ? -0.18f + 0.36f * ((index % 4) / 3f) : -0.55f + 1.3f * ((index % 6) / 5f);
            float wisp = Mathf.Sin(time * 1.2f + theta) * (_local ? 0.035f : 0.09f);
            if (_aura is 0 or 1)
            {
                // Themes 0 and 1 rise in a loop that repeats about every 2.2 seconds, with indices
                // offset by twelfths, while the ring narrows by up to 20 percent toward the top.
                // Their angle no longer advances with time and only sways.
                float rise = Mathf.Repeat(time * 0.45f + index / 12f, 1f);
                height = _local ? -0.25f + rise * 0.45f : -0.6f + rise * 1.4f;
                crownRadius *= 1f - rise * 0.2f;
                angle = theta + 0.12f * Mathf.Sin(time * 3f + theta);
            }
            // Themes 4, 7 and 13 fall instead, wrapping back to the top about every 5.6 seconds.
            if (_aura is 4 or 7 or 13)
                height = _local ? 0.18f - Mathf.Repeat(time * 0.18f + index / 12f, 1f) * 0.4f
                    : 0.7f - Mathf.Repeat(time * 0.18f + index / 12f, 1f) * 1.4f;
            if (_aura == 2) crownRadius += 0.04f * Mathf.Sin(time * 9f + theta);
            if (_aura == 9) angle = theta + time * 0.08f;
            if (_aura == 3)
            {
                angle = theta + time * (0.38f + 0.025f * (index % 5)) + 0.18f * Mathf.Sin(time * 0.8f + theta);
                crownRadius += 0.06f * Mathf.Sin(time * 1.7f + theta);
                wisp += Mathf.Sin(time * 0.7f + theta * 2f) * (_local ? 0.025f : 0.12f);
            }
            element.localPosition = new Vector3(Mathf.Cos(angle) * crownRadius, height + wisp, Mathf.Sin(angle) * crownRadius);
            element.localRotation = Quaternion.Euler(20f * Mathf.Sin(time + theta), -angle * Mathf.Rad2Deg,
                _aura == 3 || _aura == 6 ? Mathf.Sin(time * 2f + theta) * 35f : time * 15f + index * 30);
            if (_aura == 3) element.localRotation = Quaternion.Euler(30f + 35f * Mathf.Sin(time * 1.6f + theta),
                -angle * Mathf.Rad2Deg + 25f * Mathf.Sin(time * 0.9f + theta), 30f * Mathf.Sin(time * 2.3f + theta) + index * 37);
            float baseScale = _aura == 3 ? 0.16f : _aura == 14 ? 0.12f : 0.09f;
            // Authored meshes use their own base sizes, shrunk by 20 percent on the local player
            // so they do not fill the view.
            if (_authored)
            {
                baseScale = _aura == 3 || _aura == 7 ? 0.18f
                    : _aura == 12 ? 0.14f : 0.12f;
                if (_local) baseScale *= 0.8f;
            }
            float alpha = 1f;
            // The accent helpers may move the element again and return a fade factor. Themes 3 and
            // 6 have identity motion, but in plain cinematic mode the leaves keep the base motion.
            if (_identity) alpha = AnimateIdentityAccent(element, index, visibleCount, time);
            else if (_cinematic && _aura != 3) alpha = AnimateCinematicAccent(element, index, visibleCount, time);
            if (_identity) baseScale *= IdentityScale();
            // The fade is applied through scale, not transparency. The per-index factor ranges
            // from 0.55 to 1.05, and the distance scale multiplies everything.
            element.localScale = Vector3.one * baseScale * (0.8f + 0.25f * Mathf.Sin(theta)) * alpha * scale;
            if (_aura == 15)
            {
                var block = _rainbowBlocks[index] ??= new MaterialPropertyBlock();
                // The hue is spread evenly over the visible elements and shifts by 0.045 turns per
                // second, so a full cycle takes about 22 seconds. Max(1, ...) guards against
                // division by zero.
                block.SetColor("_Color", Color.HSVToRGB(Mathf.Repeat((float)index / Mathf.Max(1, visibleCount) + time * 0.045f, 1f), 0.65f, 1f));
                if (_authored)
                {
                    Color prism = Color.HSVToRGB(Mathf.Repeat((float)index / Mathf.Max(1, visibleCount) + time * 0.045f, 1f), 0.7f, 1f);
                    block.SetColor("_EmissionColor", prism * 0.65f);
                }
                _renderers[index].SetPropertyBlock(block);
            }
        }
        for (int index = 0; index < _ribbons.Count; index++)
        {
            var ribbon = _ribbons[index];
            // Ribbons share the element visibility rule but not visibleCount.
            ribbon.enabled = active;
            if (!active) continue;
            for (int point = 0; point < 65; point++)
            {
                float u = point / 64f;
                // Each ribbon winds 1.3 turns on a 0.65 radius while rising, and ribbons are
                // offset by a third of a turn so up to three spread evenly.
                float angle = u * Mathf.PI * 2f * 1.3f + time * 0.4f + index * Mathf.PI * 2f / 3f;
                float height = _local ? -0.2f + u * 0.4f : -0.65f + u * 1.4f;
                ribbon.SetPosition(point, new Vector3(Mathf.Cos(angle) * 0.65f, height, Mathf.Sin(angle) * 0.65f));
            }
            // Builds a new Gradient at most every 0.1 seconds per ribbon instead of on every tick.
            // Its alpha keys fade both ends, like the width curve.
            if (_aura == 15 && Time.time >= _nextGradient[index])
            {
                _nextGradient[index] = Time.time + 0.1f;
                var keys = new GradientColorKey[7];
                for (int key = 0; key < keys.Length; key++)
                    keys[key] = new GradientColorKey(Color.HSVToRGB(Mathf.Repeat(key / 6f + time * 0.06f + index / 3f, 1f), 0.7f, 1f), key / 6f);
                var gradient = new Gradient();
                gradient.SetKeys(keys, new []
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.65f, 0.2f),
                    new GradientAlphaKey(0.65f, 0.8f), new GradientAlphaKey(0f, 1f)
                });
                ribbon.colorGradient = gradient;
            }
            else if (_aura != 15)
            {
                var color = TeamAuras.Colors[_aura];
                ribbon.startColor = ribbon.endColor = color;
            }
        }
    }
    /// <summary>
    /// Chooses how many of the created elements show at each quality level; the highest level shows
    /// them all. In the identity style a Basse setting returns 4 or 3 even when the budget is
    /// lower, but Update never shows more elements than exist.
    /// </summary>
    private int CinematicElementCount()
    {
        if (_identity) return AuraVisualSettings.Quality switch
        {
            AuraQuality.Basse => _aura == 3 ? 4 : 3,
            AuraQuality.Moyenne => Mathf.Min(IdentityElementBudget(), _aura == 3 ? 6 : 4),
            _ => IdentityElementBudget()
        };
        bool special = _aura == 3;
        return AuraVisualSettings.Quality switch
        {
            AuraQuality.Basse => special ? 4 : 3,
            AuraQuality.Moyenne => special ? 6 : 4,
            _ => special ? 8 : 5
        };
    }
    /// <summary>
    /// Element count per theme in the identity style; it is used both when creating elements and as
    /// the highest visible count.
    /// </summary>
    private int IdentityElementBudget() => _aura switch
    {
        3 => 8, 6 => 7, 7 => 6, 8 => 4, 9 => 6, 10 => 5, 12 => 6, _ => 5
    };
    /// <summary>
    /// Size multiplier per theme in the identity style, applied on top of the base scale.
    /// </summary>
    private float IdentityScale() => _aura switch
    {
        3 => 1.12f, 5 => 1.75f, 6 => 1.53f, 8 => 1.82f, 9 => 1.45f,
        10 => 1.95f, 11 => 1.45f, 12 => 1.32f, _ => 1f
    };
    /// <summary>
    /// The local player's elements turn toward a point 1.05 units above the aura center, so the
    /// motifs face the player. Other players' elements face outward, tilted slightly upward.
    /// </summary>
    private Quaternion MotifFace(Vector3 position, Vector3 radial)
        => Quaternion.LookRotation(_local ? Vector3.up * 1.05f - position : radial + Vector3.up * 0.18f, Vector3.up);
    /// <summary>
    /// Themes 3, 5, 6, 8, 9, 10 and 12 overwrite the element's position and rotation and return a
    /// fade factor. Other themes go to the cinematic path. Here the elements are spaced evenly over
    /// count (always at least 3 in cinematic mode) instead of by the fixed 2.4-radian step.
    /// </summary>
    private float AnimateIdentityAccent(Transform element, int index, int count, float time)
    {
        float theta = index * Mathf.PI * 2f / count;
        switch (_aura)
        {
            case 3:
            {
                float angle = theta + time * 0.43f + 0.12f * Mathf.Sin(time * 0.95f + theta);
                float radius = 0.61f + 0.09f * Mathf.Sin(time * 1.05f + theta);
                float lift = (_local ? 0.13f : 0.35f) * Mathf.Sin(time * 1.15f + theta * 2f);
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Each leaf points mostly upward and nods outward and back, while its up axis
                // follows the tangent of the ring.
                var bloomDirection = Vector3.up + outward * (0.38f * Mathf.Sin(time * 1.4f + theta));
                var facing = Vector3.Cross(Vector3.up, outward);
                element.localPosition = new Vector3(Mathf.Cos(angle) * radius, lift, Mathf.Sin(angle) * radius);
                element.localRotation = Quaternion.LookRotation(bloomDirection, facing) *
                    Quaternion.AngleAxis(22f * Mathf.Sin(time * 1.35f + theta), Vector3.forward);
                return 1f;
            }
            case 5:
            {
                float angle = theta + time * 0.2f;
                float lift = (_local ? 0.16f : 0.39f) * Mathf.Sin(angle + 0.8f);
                element.localPosition = new Vector3(Mathf.Cos(angle) * 0.64f, lift, Mathf.Sin(angle) * 0.64f);
                element.localRotation = Quaternion.Euler(30f + 18f * Mathf.Sin(time * 0.4f + theta),
                    time * 26f + index * 45f, 28f * Mathf.Cos(time * 0.52f + theta));
                // A gentle pulse between 0.9 and 1.0 of full size.
                return 0.95f + 0.05f * Mathf.Sin(time * 1.15f + theta);
            }
            case 6:
            {
                float angle = theta + time * 0.21f;
                float radial = 0.66f + 0.035f * Mathf.Sin(time * 0.7f + theta);
                float height = (_local ? 0.16f : 0.4f) * Mathf.Sin(time * 0.8f + theta);
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                element.localPosition = outward * radial + Vector3.up * height;
                element.localRotation = MotifFace(element.localPosition, outward) *
                    Quaternion.AngleAxis(9f * Mathf.Sin(time * 0.9f + theta), Vector3.forward);
                return 0.9f + 0.1f * Mathf.Sin(time * 1.8f + theta);
            }
            case 8:
            {
                float angle = theta - time * 0.095f;
                float wave = 0.67f + 0.025f * Mathf.Sin(time * 0.7f + theta);
                float height = (_local ? 0.095f : 0.26f) * Mathf.Sin(time * 0.7f + theta);
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                element.localPosition = outward * wave + Vector3.up * height;
                // The local view tilts the shapes more (38 degrees) than the remote view (14
                // degrees).
                element.localRotation = Quaternion.LookRotation(outward, Vector3.up) *
                    Quaternion.Euler((_local ? 38f : 14f) + 6f * Mathf.Sin(time * 0.5f + theta),
                    12f * Mathf.Sin(time * 0.4f + theta), 7f * Mathf.Cos(time * 0.6f + theta));
                return 1f;
            }
            case 9:
            {
                float angle = theta + time * 0.085f;
                float wave = 0.62f + 0.035f * Mathf.Sin(theta * 3f);
                float height = (_local ? 0.15f : 0.48f) * Mathf.Sin(theta + time * 0.085f);
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                element.localPosition = outward * wave + Vector3.up * height;
                element.localRotation = MotifFace(element.localPosition, outward) *
                    Quaternion.AngleAxis(theta * Mathf.Rad2Deg + time * 9f, Vector3.forward);
                return 0.9f + 0.1f * Mathf.Sin(time * 0.9f + theta * 3f);
            }
            case 10:
            {
                float angle = theta + time * 0.1f;
                element.localPosition = new Vector3(Mathf.Cos(angle) * 0.69f,
                    (_local ? 0.075f : 0.24f) * Mathf.Sin(time * 0.5f + theta), Mathf.Sin(angle) * 0.69f);
                element.localRotation = Quaternion.LookRotation(
                    new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)), Vector3.up) *
                    Quaternion.Euler((_local ? -12f : 8f) + 6f * Mathf.Sin(time * 0.45f + theta),
                    0f, 5f * Mathf.Sin(time * 0.3f + theta));
                return 1f;
            }
            case 12:
            {
                // Each index turns slightly faster than the one before, so the shapes drift apart
                // and regroup over time.
                float angle = theta + time * (0.13f + 0.013f * index);
                float radial = 0.59f + 0.075f * Mathf.Sin(time * 0.55f + theta);
                // Kept low around the body, below the aura center.
                float height = (_local ? -0.26f : -0.43f) + 0.05f * Mathf.Sin(time * 0.75f + theta);
                element.localPosition = new Vector3(Mathf.Cos(angle) * radial, height, Mathf.Sin(angle) * radial);
                element.localRotation = Quaternion.Euler(time * 17f + theta * 30f, time * 9f + index * 43f,
                    24f * Mathf.Sin(time * 0.46f + theta));
                return 1f;
            }
            default:
                return AnimateCinematicAccent(element, index, count, time);
        }
    }
    /// <summary>
    /// Overrides motion for themes 6, 7, 11, 12 and 15. Any other theme returns 1 at once and keeps
    /// the base motion and rotation from Update.
    /// </summary>
    private float AnimateCinematicAccent(Transform element, int index, int count, float time)
    {
        float theta = index * 2.399963f;
        float angle = theta + time * 0.28f;
        float radius = 0.55f;
        float height = 0f;
        float alpha = 1f;
        switch (_aura)
        {
            case 6:
            {
                // Each element's life runs from 0 to 1 about every 7.7 seconds, with indices
                // evenly offset so they are at different stages; the element rises with it and
                // fades at both ends.
                float life = Mathf.Repeat(time * 0.13f + (float)index / count, 1f);
                angle += 0.18f * Mathf.Sin(time * 0.9f + theta);
                radius += 0.05f * Mathf.Sin(time * 1.1f + theta);
                height = _local ? -0.23f + life * 0.43f : -0.55f + life * 1.3f;
                element.localRotation = Quaternion.Euler(20f + 48f * Mathf.Sin(time * 1.3f + theta),
                    -angle * Mathf.Rad2Deg, 45f * Mathf.Sin(time * 0.8f + theta));
                alpha = CycleFade(life);
                break;
            }
            case 7:
            {
                // Falls from top to bottom over about 10.5 seconds per cycle.
                float life = Mathf.Repeat(time * 0.095f + (float)index / count, 1f);
                angle = theta + time * 0.12f + 0.13f * Mathf.Sin(time * 0.85f + theta);
                radius += 0.07f * Mathf.Sin(time * 0.6f + theta);
                height = _local ? 0.2f - life * 0.43f : 0.8f - life * 1.4f;
                element.localRotation = Quaternion.Euler(18f * Mathf.Sin(time + theta), -angle * Mathf.Rad2Deg +
                    12f * Mathf.Sin(time * 0.4f + theta), 55f + 24f * Mathf.Sin(time * 1.2f + theta));
                alpha = CycleFade(life);
                break;
            }
            case 11:
                angle = theta - time * (0.18f + 0.015f * index);
                height = (_local ? 0.1f : 0.38f) * Mathf.Sin(time * 0.7f + theta);
                element.localRotation = Quaternion.Euler(10f * Mathf.Sin(time * 0.65f + theta), time * 28f + index * 72f,
                    12f * Mathf.Cos(time * 0.8f + theta));
                break;
            case 12:
                angle = theta + time * (0.16f + 0.018f * index);
                radius = 0.53f + 0.055f * Mathf.Sin(time * 0.55f + theta);
                height = (_local ? -0.19f : -0.45f) + (_local ? 0.04f : 0.1f) * Mathf.Sin(time * 0.8f + theta);
                element.localRotation = Quaternion.Euler(time * 11f + theta * 30f, time * 17f + index * 43f,
                    16f * Mathf.Sin(time * 0.5f + theta));
                break;
            case 15:
                angle = theta + time * (0.23f + 0.012f * index);
                radius = 0.59f + 0.035f * Mathf.Sin(time * 0.75f + theta);
                height = (_local ? 0.17f : 0.48f) * Mathf.Sin(angle * 1.2f + theta);
                element.localRotation = Quaternion.Euler(20f * Mathf.Sin(time * 0.6f + theta),
                    time * 31f + index * 72f, time * 14f + theta * 20f);
                break;
            default:
                return alpha;
        }
        // Only the themes handled above reach this line, so the default case never moves the
        // element.
        element.localPosition = new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);
        return alpha;
    }
    /// <summary>
    /// Fades in over the first 12 percent of a cycle and out over the last 12 percent, and
    /// SmoothStep clamps the middle to 1; for example life 0.06 gives min(0.5, 7.83) = 0.5 and a
    /// factor of 0.5.
    /// </summary>
    private static float CycleFade(float life)
        => Mathf.SmoothStep(0f, 1f, Mathf.Min(life / 0.12f, (1f - life) / 0.12f));

    /// <summary>
    /// Builds a flat shape as a fan: vertex 0 is a center lightened toward white and 48 rim points
    /// are darkened toward black, all tinted by the theme color (white for theme 15). The formula
    /// for each theme bends the rim radius into that theme's outline.
    /// </summary>
    internal static Mesh CreateMesh(int aura)
    {
        const int samples = 48;
        var vertices = new List<Vector3> { Vector3.zero };
        var colors = new List<Color>();
        var color = aura == 15 ? Color.white : TeamAuras.Colors[aura];
        colors.Add(Color.Lerp(color, Color.white, 0.65f));
        for (int index = 0; index < samples; index++)
        {
            float angle = index * Mathf.PI * 2f / samples;
            Vector2 point = aura switch
            {
                0 => new Vector2(Mathf.Cos(angle) * (0.4f + 0.2f * Mathf.Sin(angle)), Mathf.Sin(angle) * 1.25f),
                1 => new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (1f + 0.25f * Mathf.Sin(5f * angle)),
                2 => new Vector2(Mathf.Cos(angle) * 0.25f + Mathf.Sign(Mathf.Sin(angle * 3f)) * 0.24f, Mathf.Sin(angle) * 1.2f),
                3 => new Vector2(Mathf.Cos(angle) * 0.48f, Mathf.Sin(angle)),
                4 => new Vector2(Mathf.Cos(angle) * (0.55f - 0.35f * Mathf.Sin(angle)), Mathf.Sin(angle)),
                5 => new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (index % 12 < 6 ? 1f : 0.5f),
                6 => new Vector2(Mathf.Pow(Mathf.Sin(angle), 3f), (13f * Mathf.Cos(angle) - 5f * Mathf.Cos(2f * angle) - 2f * Mathf.Cos(3f * angle) - Mathf.Cos(4f * angle)) / 16f),
                7 => new Vector2(Mathf.Cos(angle) * (0.25f + 0.06f * Mathf.Cos(16f * angle)), Mathf.Sin(angle) * 1.2f),
                8 => new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 0.2f + Mathf.Sin(Mathf.Cos(angle) * 4f) * 0.3f),
                9 => new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (0.35f + 0.65f * Mathf.Pow(Mathf.Abs(Mathf.Cos(2f * angle)), 6f)),
                10 => new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (0.7f + 0.3f * Mathf.Cos(12f * angle)),
                11 or 15 => new Vector2(Mathf.Cos(angle) * 0.6f, Mathf.Sin(angle)) * (1f / (Mathf.Abs(Mathf.Cos(angle)) + Mathf.Abs(Mathf.Sin(angle)))),
                12 => new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (0.8f + 0.12f * Mathf.Sin(5f * angle) + 0.08f * Mathf.Cos(7f * angle)),
                13 => new Vector2(Mathf.Cos(angle) * 0.7f, Mathf.Sin(angle) * 0.3f),
                _ => index < 24
                    ? new Vector2(Mathf.Cos(-Mathf.PI * 0.5f + index / 23f * Mathf.PI), Mathf.Sin(-Mathf.PI * 0.5f + index / 23f * Mathf.PI))
                    : new Vector2(Mathf.Cos(Mathf.PI * 0.5f - (index - 24) / 23f * Mathf.PI) * 0.6f, Mathf.Sin(Mathf.PI * 0.5f - (index - 24) / 23f * Mathf.PI))
            };
            // The leaf outline is curved by lifting z with the square of x; every other theme
            // stays flat.
            vertices.Add(new Vector3(point.x, point.y, aura == 3 ? 0.2f * point.x * point.x : 0f));
            colors.Add(Color.Lerp(color, Color.black, 0.2f));
        }
        var triangles = new List<int>();
        for (int index = 0; index < samples; index++)
        {
            // The modulo wraps the last rim point back to vertex 1; for index 47 next is 1.
            int next = (index + 1) % samples + 1;
            // Each triangle is added in both windings so the shape shows from either side without
            // a double-sided shader.
            triangles.AddRange(new[] { 0, index + 1, next, 0, next, index + 1 });
        }
        // For theme 14 the fan is replaced with a strip joining the outer arc (front, from vertex
        // 1 upward) to the inner arc (rear, from vertex 48 downward), which leaves the space
        // between them open. The 23 quads are again written in both windings.
        if (aura == 14)
        {
            triangles.Clear();
            for (int index = 0; index < 23; index++)
            {
                int front = index + 1;
                int rear = samples - index;
                triangles.AddRange(new[] { front, front + 1, rear, front + 1, rear - 1, rear,
                    rear, front + 1, front, rear, rear - 1, front + 1 });
            }
        }
        if (aura == 3 || aura == 7)
        {
            // Leaf and feather themes get five pairs of slanted side veins and a central vein, and
            // each vein appends its own vertices after the rim.
            for (int vein = -2; vein <= 2; vein++)
            {
                AddVein(vertices, colors, triangles, new Vector2(0f, vein * 0.22f),
                    new Vector2(0.32f, vein * 0.22f + 0.18f));
                AddVein(vertices, colors, triangles, new Vector2(0f, vein * 0.22f),
                    new Vector2(-0.32f, vein * 0.22f + 0.18f));
            }
            AddVein(vertices, colors, triangles, new Vector2(0f, -0.9f), new Vector2(0f, 0.9f));
        }
        var mesh = new Mesh { name = $"Aura element {Themes[aura]}" };
        mesh.SetVertices(vertices);
        mesh.SetColors(colors);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Appends a thin quad 0.028 wide along a to b, pushed to z = -0.025 so it sits just in front
    /// of the blade, with a fixed green color and both windings.
    /// </summary>
    private static void AddVein(List<Vector3> vertices, List<Color> colors, List<int> triangles, Vector2 a, Vector2 b)
    {
        int start = vertices.Count;
        // A perpendicular of the segment direction, scaled to half the width of the vein.
        var side = new Vector2(-(b - a).y, (b - a).x).normalized * 0.014f;
        foreach (var point in new[] { a - side, a + side, b + side, b - side })
        {
            vertices.Add(new Vector3(point.x, point.y, -0.025f));
            colors.Add(new Color(0.65f, 0.9f, 0.22f));
        }
        triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3,
            start + 2, start + 1, start, start + 3, start + 2, start });
    }

    /// <summary>
    /// Destroys the child objects and every mesh, material and texture this component holds,
    /// including art returned by AuraArt.TryLoad.
    /// </summary>
    private void OnDestroy()
    {
        foreach (var element in _elements)
            if (element != null) Destroy(element.gameObject);
        foreach (var ribbon in _ribbons)
            if (ribbon != null) Destroy(ribbon.gameObject);
        if (_ribbonMaterial != null) Destroy(_ribbonMaterial);
        if (_ribbonTexture != null) Destroy(_ribbonTexture);
        if (_mesh != null) Destroy(_mesh);
        if (_material != null) Destroy(_material);
        if (_elementTexture != null) Destroy(_elementTexture);
    }
}
