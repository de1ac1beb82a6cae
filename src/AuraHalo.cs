/*
 * Attaches a coloured aura to one player. Initialize either hands everything to an AuraCinematic
 * component, or builds three looping particle layers, a radial glow texture, a wisp texture (a
 * loaded atlas or a procedural veil), a point light, and AuraElements and AuraEnergy companions.
 * Update starts or clears the layers when the player's deadSet flag changes, re-tints them each
 * frame with a slow flicker, and dims the light with distance from the local player. For the local
 * player, LateUpdate re-anchors the halo under the camera and fades or removes particles near eye
 * height. OnDestroy releases the materials and textures, and Update depends on the state
 * Initialize sets.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MonsterLure;

internal sealed class AuraHalo : MonoBehaviour
{
    /// <summary>
    /// One slot per CreateLayer index: 0 soft envelope, 1 rising wisps, 2 light motes; the
    /// visibility toggle and LateUpdate skip empty slots.
    /// </summary>
    private readonly ParticleSystem[] _layers = new ParticleSystem[3];
    /// <summary>
    /// Reused scratch buffer for GetParticles in LateUpdate, so at most the first 64 particles of a
    /// layer are read and rewritten each frame.
    /// </summary>
    private readonly ParticleSystem.Particle[] _particleBuffer = new ParticleSystem.Particle[64];

    private Material _material;
    private Texture2D _texture;
    private Texture2D _wispTexture;
    private Material _wispMaterial;
    /// <summary>
    /// True only when a sprite atlas was loaded; it switches layer 1 to a 4x4 texture-sheet
    /// billboard instead of stretched procedural streaks.
    /// </summary>
    private bool _animatedWisps;
    /// <summary>
    /// Non-null in cinematic mode: Update then does nothing and LateUpdate only repositions the
    /// local halo.
    /// </summary>
    private AuraCinematic _cinematic;
    private Light _light;
    private PlayerAvatar _player;
    private int _aura;
    /// <summary>
    /// Last applied visibility; it starts false, so the first Update with a living player calls
    /// Play on every layer.
    /// </summary>
    private bool _visible;
    private SkinnedMeshRenderer _body;
    private float _phase;
    private bool _local;

    internal int Aura => _aura;

    internal void Initialize(int aura, PlayerAvatar player)
    {
        _aura = aura;
        _player = player;
        // Must be set before CreateLayer runs, because emission rates, emitter shapes and particle
        // sizes all branch on it.
        _local = player == PlayerAvatar.instance;

        // In cinematic mode none of the particles, textures or light below are created; the
        // cinematic component is the only visual.
        if (AuraVisualSettings.Cinematic)
        {
            transform.localPosition = Vector3.up * 0.65f;
            _cinematic = gameObject.AddComponent<AuraCinematic>();
            _cinematic.Initialize(aura, player);
            return;
        }

        // Per-player flicker offset in radians, so neighbouring halos pulse out of step. Example:
        // instance ID -12345 gives -345 in C#, abs 345, phase 5.865.
        _phase = Mathf.Abs(player.GetInstanceID() % 1000) * 0.017f;
        foreach (var renderer in player.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            // A first-person body has an enormous local-space mesh;
            // skip it and keep the largest remaining renderer.
            if (renderer.sharedMesh == null ||
                renderer.bounds.size.sqrMagnitude > 16f) continue;
            // Keeps the renderer with the largest bounds diagonal among those at most 4 units
            // across (squared size up to 16); on a tie the earlier renderer stays.
            if (_body != null &&
                renderer.bounds.size.sqrMagnitude <= _body.bounds.size.sqrMagnitude)
                continue;
            _body = renderer;
        }

        transform.localPosition = Vector3.up * 0.65f;
        // Falls back to Sprites/Default when the additive shader is absent; with neither, the halo
        // object is destroyed and no layers, light or companions are made.
        var shader = Shader.Find("Legacy Shaders/Particles/Additive") ??
                     Shader.Find("Sprites/Default");
        if (shader == null)
        {
            Destroy(gameObject);
            return;
        }

        _texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                   {
                       wrapMode = TextureWrapMode.Clamp,
                       filterMode = FilterMode.Bilinear,
                       name = "Aura soft radiance"
                   };
        // Radial falloff: texel coordinates map to -1..1, alpha is a Gaussian exp(-5r²) cut to
        // zero at r² = 1 by a clamp that ramps over r² from .75 to 1. Example: centre alpha about
        // 1, r² = .5 gives exp(-2.5) ≈ .082, r² = .9 gives .011 × .4.
        for (int yy = 0; yy < 64; yy++)
        for (int xx = 0; xx < 64; xx++)
        {
            var centered = new Vector2((xx - 31.5f) / 31.5f,
                (yy - 31.5f) / 31.5f);
            float radiusSquared = centered.sqrMagnitude;
            float alpha = Mathf.Exp(-radiusSquared * 5f) *
                Mathf.Clamp01((1f - radiusSquared) * 4f);
            _texture.SetPixel(xx, yy, new Color(1f, 1f, 1f, alpha));
        }
        // Frees the CPU-side copy, so the pixels cannot be read back or edited afterwards.
        _texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        _material = new Material(shader)
                    {
                        mainTexture = _texture,
                        name = "Aura radiance"
                    };

        // Only auras 13 and 14 load smoke-atlas.png and only 0, 1, 5 and 15 load fire-atlas.png;
        // all others always get the procedural veil.
        string? sprite = aura is 13 or 14 ? "smoke-atlas.png" :
                         aura is 0 or 1 or 5 or 15 ? "fire-atlas.png" : null;
        if (AuraVisualSettings.BlenderElements && sprite != null)
            _wispTexture = AuraArt.LoadTexture(sprite);
        // If BlenderElements is off or LoadTexture yields null, the procedural texture below is
        // generated instead.
        _animatedWisps = _wispTexture != null;
        if (!_animatedWisps)
        {
            _wispTexture = new Texture2D(128, 128, TextureFormat.RGBA32, true)
                           {
                               wrapMode = TextureWrapMode.Clamp,
                               filterMode = FilterMode.Trilinear,
                               name = "Aura turbulent veil"
                           };
            var pixels = new Color[128 * 128];
            for (int yy = 0; yy < 128; yy++)
            for (int xx = 0; xx < 128; xx++)
            {
                float along = xx / 127f;
                float across = yy / 127f;
                // Fixed-octave coherent noise. Several peaks ride the
                // flow while Perlin's orthogonal gradients avoid the
                // blockiness of per-texel white noise. There is still
                // no per-frame material or renderer allocation.
                float warp = Mathf.PerlinNoise(along * 4f, across * 6f);
                float flow = Mathf.PerlinNoise(along * 9f + warp * 2f,
                    across * 11f);
                float detail = Mathf.PerlinNoise(along * 23f,
                    across * 29f);
                // body is a sin·sin window that is 0 on every edge and 1 at the centre, so the
                // veil never shows a hard border. banding keeps only texels whose flow lies within
                // 1/7 of .5, cubed for thin filaments; e.g. flow .55 gives .65³ ≈ .27.
                float body = Mathf.Pow(Mathf.Sin(along * Mathf.PI) *
                    Mathf.Sin(across * Mathf.PI), 1.5f);
                float banding = Mathf.Pow(Mathf.Clamp01(1f -
                    Mathf.Abs(flow - .5f) * 7f), 3f);
                // Detail noise only modulates alpha between 40% and 100% of the window-times-band
                // value; colour stays white for the particle tint.
                pixels[yy * 128 + xx] =
                    new Color(1f, 1f, 1f, body * banding *
                        (.4f + detail * .6f));
            }
            _wispTexture.SetPixels(pixels);
            _wispTexture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        }
        // Auras 13 and 14 draw wisps with the alpha-blended Sprites/Default shader rather than the
        // additive one; if it is missing, the particle shader is reused.
        var wispShader = aura is 14 or 13 ?
            Shader.Find("Sprites/Default") : shader;
        _wispMaterial = new Material(wispShader ?? shader)
                      {
                          mainTexture = _wispTexture,
                          name = "Aura flowing veil"
                      };

        // Arguments are index, name, emission per second, longest lifetime, start size range,
        // upward speed and peak alpha; CreateLayer overrides some of them per aura and for the
        // local player.
        CreateLayer(0, "Soft envelope", 16f, 1.8f, .65f, 1.05f, .12f, .1f);
        CreateLayer(1, "Rising wisps", 22f, 1.5f, .18f, .4f, .42f, .26f);
        CreateLayer(2, "Light motes", 10f, 1.4f, .018f, .045f, .25f, .65f);

        // Created disabled; Update turns it on only for a living player within 12 units when
        // lighting is enabled.
        _light = gameObject.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.range = 2.2f;
        _light.shadows = LightShadows.None;
        _light.renderMode = LightRenderMode.Auto;
        _light.enabled = false;
        gameObject.AddComponent<AuraElements>().Initialize(aura, player);
        gameObject.AddComponent<AuraEnergy>().Initialize(aura, player);
    }

    /// <summary>
    /// Builds one child ParticleSystem and stores it in _layers[index]. It reads _local, _aura,
    /// _body, _material and _wispMaterial, so Initialize must set those first.
    /// </summary>
    private void CreateLayer(int index, string label, float rate,
        float lifetime, float minSize, float maxSize, float rise, float opacity)
    {
        var child = new GameObject(label);
        child.transform.SetParent(transform, false);
        var system = child.AddComponent<ParticleSystem>();
        _layers[index] = system;
        // Created stopped and cleared with playOnAwake off, so nothing emits until Update sees the
        // player alive.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = system.main;
        main.loop = true;
        main.playOnAwake = false;
        // Lifetimes vary from 70% to 100% of the argument; e.g. 1.5 gives 1.05 to 1.5 seconds.
        main.startLifetime = new ParticleSystem.MinMaxCurve(
            lifetime * .7f, lifetime);
        main.startSpeed = .04f;
        main.startColor = Tint(index);
        main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
        main.startRotation = new ParticleSystem.MinMaxCurve(
            0f, Mathf.PI * 2f);
        main.maxParticles = AuraVisualSettings.ParticleLimit;
        // Only the motes simulate in world space, so they stay where they spawned while the body
        // moves; the other layers move with the halo.
        main.simulationSpace = index == 2 ?
            ParticleSystemSimulationSpace.World :
            ParticleSystemSimulationSpace.Local;
        main.cullingMode = ParticleSystemCullingMode.Automatic;

        var emission = system.emission;
        emission.rateOverTime = rate;
        // Overrides in order: layer 0 ignores its rate argument (5 per second, 0 for the local
        // player); layer 1 is off for auras 3, 4, 6, 7, 11, 12 and raised for 0, 13, 14; Density
        // then scales the result. Example: remote aura 13 at Density 1.5 emits 32 × 1.5 = 48 per
        // second.
        if (index == 0)
            emission.rateOverTime = _local ? 0f : 5f;
        if (index == 1 &&
            _aura is 3 or 4 or 6 or 7 or 11 or 12)
            emission.rateOverTime = 0f;
        else if (index == 1)
        {
            if (_aura is 0 or 13 or 14)
                emission.rateOverTime = _local ? 14f : 32f;
            if (_aura is 0 or 13 or 14)
                main.startSize = new ParticleSystem.MinMaxCurve(
                    .12f, _local ? .2f : .45f);
        }
        emission.rateOverTimeMultiplier *= AuraVisualSettings.Density;

        // Default emitter is the outer 15% shell of a .48 sphere stretched 1.6 times vertically
        // around the halo.
        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = .48f;
        shape.radiusThickness = .15f;
        shape.scale = new Vector3(1f, 1.6f, 1f);
        // The local player gets a wider, flattened emitter and sizes capped at .06 and .12; e.g.
        // min .18 becomes .06 and max .4 becomes .12. This replaces any earlier startSize,
        // including the aura 0, 13, 14 wisp size.
        if (_local)
        {
            shape.radius = .58f;
            shape.scale = new Vector3(1f, .35f, 1f);
            main.startSize = new ParticleSystem.MinMaxCurve(
                Mathf.Min(minSize * .4f, .06f),
                Mathf.Min(maxSize * .4f, .12f));
        }
        else if (_body != null)
        {
            // Remote players with a found body emit from its mesh triangles, pushed outward along
            // normals by .12 for the envelope and .035 for the rest.
            shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
            shape.skinnedMeshRenderer = _body;
            shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
            shape.normalOffset = index == 0 ? .12f : .035f;
            shape.scale = Vector3.one;
        }

        var velocity = system.velocityOverLifetime;
        velocity.enabled = true;
        // Rise is applied in world space, so particles climb straight up however the halo is
        // rotated.
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.y = rise;

        var noise = system.noise;
        noise.enabled = true;
        noise.strength = index == 0 ? .06f : .12f;
        noise.frequency = .65f;
        noise.scrollSpeed = .18f;
        noise.quality = ParticleSystemNoiseQuality.Medium;
        noise.octaveCount = 2;
        noise.damping = true;

        var size = system.sizeOverLifetime;
        size.enabled = true;
        // Particles grow from 35% to full size over the first 30% of life, then shrink to 15% at
        // death.
        size.size = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(new Keyframe(0f, .35f),
                new Keyframe(.3f, 1f), new Keyframe(1f, .15f)));

        var color = system.colorOverLifetime;
        color.enabled = true;
        // Colour keys are white so the tint comes from startColor; alpha rises to opacity at 25%
        // of life, falls to 65% of it at 60%, and reaches 0 at the end.
        var gradient = new Gradient();
        gradient.SetKeys(new[]
        {
            new GradientColorKey(Color.white, 0f),
            new GradientColorKey(Color.white, 1f)
        }, new[]
        {
            new GradientAlphaKey(0f, 0f),
            new GradientAlphaKey(opacity, .25f),
            new GradientAlphaKey(opacity * .65f, .6f),
            new GradientAlphaKey(0f, 1f)
        });
        color.color = gradient;

        var renderer = child.GetComponent<ParticleSystemRenderer>();
        // Layers 0 and 2 share the radiance material; layer 1 uses the wisp material. Both belong
        // to this halo and are destroyed in OnDestroy.
        renderer.sharedMaterial = _material;
        if (index == 1) renderer.sharedMaterial = _wispMaterial;
        renderer.shadowCastingMode =
            UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        // Caps each particle's on-screen size as a fraction of the viewport: 2.5% for the local
        // player, 8% otherwise.
        renderer.maxParticleSize = _local ? .025f : .08f;

        if (index == 1)
        {
            // Plays the 16 atlas tiles once across each particle's life; the curve ends at .999 so
            // the index stays within the 16 tiles. Rotation is narrowed to ±.25 rad so sprites
            // stay near upright.
            if (_animatedWisps)
            {
                var sheet = system.textureSheetAnimation;
                sheet.enabled = true;
                sheet.numTilesX = 4;
                sheet.numTilesY = 4;
                sheet.animation = ParticleSystemAnimationType.WholeSheet;
                sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f,
                    AnimationCurve.Linear(0f, 0f, 1f, .999f));
                sheet.cycleCount = 1;
                main.startRotation = new ParticleSystem.MinMaxCurve(
                    -.25f, .25f);
            }
            // Procedural wisps are stretched along velocity; lengthScale and velocityScale only
            // take effect in Stretch mode.
            renderer.renderMode = _animatedWisps ?
                ParticleSystemRenderMode.Billboard :
                ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 1.8f;
            renderer.velocityScale = .18f;
            renderer.cameraVelocityScale = 0f;
        }
    }

    private Color Tint(int layer)
    {
        // Aura 15 cycles hue over time, one full turn about every 11 seconds (1/.09), with layers
        // a third of the wheel apart. Other auras index TeamAuras.Colors, so _aura must be a valid
        // index there.
        var tint = _aura == 15 ? Color.HSVToRGB(
            Mathf.Repeat(Time.time * .09f + layer / 3f, 1f),
            .72f, 1f) : TeamAuras.Colors[_aura];
        // Blends toward white by 35% for the motes and 8% for the other layers.
        return Color.Lerp(tint, Color.white, layer == 2 ? .35f : .08f);
    }

    private void Update()
    {
        // Cinematic mode manages its own visuals.
        if (_cinematic != null) return;
        // When the player object is gone, the halo removes itself.
        if (_player == null)
        {
            Destroy(gameObject);
            return;
        }

        bool visible = !_player.deadSet;
        // Acts only on changes; because _visible starts false, a player who is already dead never
        // starts the layers.
        if (_visible != visible)
        {
            foreach (var system in _layers)
            {
                if (system == null) continue;
                if (visible)
                    system.Play();
                else
                    system.Stop(true, ParticleSystemStopBehavior
                        .StopEmittingAndClear);
            }
            _visible = visible;
        }

        // No light means Initialize returned early, so there is nothing to tint.
        if (_light == null) return;
        // Without a local player the distance counts as 0, so the light and tint behave as if
        // close by.
        float distance = PlayerAvatar.instance == null ? 0f :
            Vector3.Distance(transform.position,
                PlayerAvatar.instance.transform.position);
        _light.enabled = visible && distance < 12f &&
                         AuraVisualSettings.Lighting;
        if (!visible) return;
        // Two slow sines give a brightness factor between .82 and 1.0, offset per player by
        // _phase.
        float flicker = .91f + .06f * Mathf.Sin(Time.time * 1.3f + _phase) +
            .03f * Mathf.Sin(Time.time * 2.1f + _phase);
        // Start colours are rewritten every frame so aura 15's hue cycle reaches newly emitted
        // particles; the light takes the envelope's tint.
        for (int i = 0; i < _layers.Length; i++)
        {
            var tint = Tint(i);
            var main = _layers[i].main;
            main.startColor = tint * new Color(flicker, flicker, flicker, 1f);
            if (i == 0) _light.color = tint;
        }
        // Full intensity up to 8 units, fading to 0 at 12; e.g. at 10 units the factor is (12 -
        // 10) / 4 = .5, giving .15 × flicker.
        _light.intensity = .3f * flicker *
                            Mathf.Clamp01((12f - distance) / 4f);
    }

    private void LateUpdate()
    {
        if (_cinematic != null)
        {
            // Even in cinematic mode the local halo is pinned 1.05 units below the camera at the
            // player's horizontal position.
            if (_local && _player != null && Camera.main != null)
            {
                transform.position = new Vector3(
                    _player.transform.position.x,
                    Camera.main.transform.position.y - 1.05f,
                    _player.transform.position.z);
                transform.rotation = Quaternion.identity;
            }
            return;
        }
        // Only the local player's visible halo is reprocessed; remote halos keep their own
        // transform.
        if (!_local || !_visible) return;
        var camera = Camera.main;
        if (camera == null) return;

        var head = camera.transform.position;
        float firstPersonY = head.y - 1.05f;
        // Anchors the halo 1.05 units under the camera at the player's horizontal position, with
        // world-aligned rotation.
        transform.position = new Vector3(_player.transform.position.x,
            firstPersonY, _player.transform.position.z);
        transform.rotation = Quaternion.identity;

        foreach (var system in _layers)
        {
            if (system == null) continue;
            bool worldSpace = system.main.simulationSpace ==
                ParticleSystemSimulationSpace.World;
            int count = system.GetParticles(_particleBuffer);
            for (int i = 0; i < count; i++)
            {
                // Local-space particles are converted to world positions so they can be compared
                // with the camera height.
                var position = worldSpace ?
                    _particleBuffer[i].position :
                    system.transform.TransformPoint(_particleBuffer[i].position);
                float firstPersonHeight = head.y - position.y;
                var color = _particleBuffer[i].startColor;
                // Caps alpha from 0 at .55 below the head to full at .80 below; e.g. .675 below
                // gives .5, so alpha is at most 127. Alpha is a byte here, hence the cast.
                color.a = (byte)Mathf.Min(color.a,
                    255f * Mathf.Clamp01((firstPersonHeight - .55f) / .25f));
                _particleBuffer[i].startColor = color;
                // Emitters follow the body after spawning, while
                // particles are simulated in world space. Removing the
                // ones close to the first-person lens clears them at once.
                if (firstPersonHeight < .55f)
                    _particleBuffer[i].remainingLifetime = 0f;
            }
            // Writing back is what applies the fades and removals; without it the changes are
            // discarded.
            system.SetParticles(_particleBuffer, count);
        }
    }

    /// <summary>
    /// Null checks cover the cinematic and early-exit paths where some of these objects were never
    /// created.
    /// </summary>
    private void OnDestroy()
    {
        if (_material != null) Destroy(_material);
        if (_texture != null) Destroy(_texture);
        if (_wispTexture != null) Destroy(_wispTexture);
        if (_wispMaterial != null) Destroy(_wispMaterial);
    }
}
