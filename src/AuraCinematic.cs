/*
 * Builds and animates an aura around one player, chosen by the aura index passed to Initialize.
 * Initialize creates the shaders' materials and textures. It then creates either a smoke bank or a
 * pair of particle emitters (a shaded veil and fine motes), plus an optional sculpture, optional
 * element effects, a set of ribbon line renderers and a disabled point light. LateUpdate fades the
 * local player's particles near the camera every frame. On a throttled interval it also computes a
 * movement wake, a distance fade and a strength, then feeds them to the emitters, smoke bank,
 * sculpture, light and ribbons, whose shapes come from Flow and Fit. OnDestroy releases the child
 * objects, materials and textures this component created.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace MonsterLure;

/// <summary>
/// An execution order of 100 runs this LateUpdate after scripts left at the default order of 0.
/// </summary>
[DefaultExecutionOrder(100)]
internal sealed class AuraCinematic : MonoBehaviour
{
    private PlayerAvatar _player;
    /// <summary>
    /// Aura index that selects every per-aura branch below and indexes TeamAuras.Colors in Tint.
    /// </summary>
    private int _aura;
    /// <summary>
    /// True when the avatar is PlayerAvatar.instance; local auras are smaller, lower, flattened and
    /// faded near the camera so they stay out of the player's own view.
    /// </summary>
    private bool _local;
    /// <summary>
    /// Read once from AuraVisualSettings.SculptedAuras in Initialize; it chooses between the
    /// generic profile-driven tuning and the hand-tuned per-aura paths, so a later setting change
    /// only affects new instances.
    /// </summary>
    private bool _identity;
    /// <summary>
    /// Per-player time offset added to every animation clock so that several players' auras do not
    /// move in step.
    /// </summary>
    private float _phase;
    /// <summary>
    /// Time at which the throttled part of LateUpdate may next run, spaced by
    /// AuraVisualSettings.AnimationInterval.
    /// </summary>
    private float _nextFrame;
    /// <summary>
    /// Last play state sent to the emitters, so Play and Stop are only called when visibility
    /// changes.
    /// </summary>
    private bool _playing;
    private ParticleSystem _veil;
    private ParticleSystem _motes;
    private readonly List<LineRenderer> _ribbons = [];
    private Material _veilMaterial;
    private Material _filamentMaterial;
    private Material _moteMaterial;
    private Texture2D _moteTexture;
    /// <summary>
    /// Player position at the previous throttled update; the difference gives the displacement used
    /// for the wake.
    /// </summary>
    private Vector3 _previousPosition;
    /// <summary>
    /// Smoothed horizontal offset opposite to movement, in world space; _localWake is the same
    /// vector in this object's space for Fit and the sculpture.
    /// </summary>
    private Vector3 _wake;
    private Vector3 _localWake;
    /// <summary>
    /// Reused buffer of ribbon points, sized once in Initialize and filled for each ribbon by Flow.
    /// </summary>
    private Vector3[] _points = [];
    /// <summary>
    /// Reused buffer for GetParticles; 64 matches the maxParticles cap set in CreateParticles, so
    /// every live particle fits.
    /// </summary>
    private readonly ParticleSystem.Particle[] _particles = new ParticleSystem.Particle[64];
    private Texture2D _volumeTexture;
    private Texture2D _filamentTexture;
    private Light _light;
    private readonly Gradient _ribbonGradient = new();
    /// <summary>
    /// Seven colour keys at u = 0, 1/6 … 1 and four alpha keys, reused for every ribbon gradient
    /// refresh to avoid allocating.
    /// </summary>
    private readonly GradientColorKey[] _colors = new GradientColorKey[7];
    private readonly GradientAlphaKey[] _alphas = new GradientAlphaKey[4];
    /// <summary>
    /// Time of the next ribbon gradient refresh, which runs every .08 s rather than every throttled
    /// update.
    /// </summary>
    private float _nextColor;
    /// <summary>
    /// Blend from 0 to 1 of how far the local camera looks downward; widens, unflattens and boosts
    /// the local aura when the player inspects themselves.
    /// </summary>
    private float _inspection;
    private ParticleSystemRenderer _veilRenderer;
    private AuraPresence _profile;
    private AuraSculpture _sculpture;
    private AuraSmokeBank _smokeBank;
    /// <summary>
    /// Time of the last throttled update, used to measure the step length delta.
    /// </summary>
    private float _lastUpdateTime;

    /// <summary>
    /// Must run once, right after the component is added; until _player is set, LateUpdate destroys
    /// the whole object.
    /// </summary>
    internal void Initialize(int aura, PlayerAvatar player)
    {
        _player = player;
        _aura = aura;
        _identity = AuraVisualSettings.SculptedAuras;
        _profile = AuraPresence.Get(aura);
        _previousPosition = player.transform.position;
        _local = player == PlayerAvatar.instance;
        // Gives a phase between 0 and about 17; for example an instance ID of -12345 gives 345
        // after the remainder and Abs, and 345 × .017 = 5.865.
        _phase = Mathf.Abs(player.GetInstanceID() % 1000) * .017f;

        // Each blend mode falls back to Sprites/Default; if neither shader is found, the component
        // removes itself before creating anything.
        Shader additive = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
        Shader alpha = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default");
        if (additive == null || alpha == null)
        {
            Destroy(this);
            return;
        }

        // Auras 0 and 1 use flame artwork, all others mist; if the cinematic texture cannot be
        // loaded, the matching 4×4 atlas is tried instead.
        bool warmCinematic = aura is 0 or 1;
        _volumeTexture = AuraArt.LoadTexture(warmCinematic ? "cinematic-flame.png" : "cinematic-mist.png");
        if (_volumeTexture == null)
        {
            _volumeTexture = AuraArt.LoadTexture(warmCinematic ? "fire-atlas.png" : "smoke-atlas.png");
        }
        _filamentTexture = AuraSurface.Create(aura, false);
        // In sculpted mode aura 8 borrows surface 11 for its glints; every other case uses its own
        // aura surface.
        _moteTexture = AuraSurface.Create(_identity && aura == 8 ? 11 : aura, true);
        // Auras 12–14 use alpha blending so their veil can darken what is behind it, which
        // additive blending cannot do.
        bool opaqueVolume = aura is 12 or 13 or 14;
        _veilMaterial = new Material(opaqueVolume ? alpha : additive)
        {
            name = "Cinematic aura shaded veil",
            mainTexture = _volumeTexture
        };
        _filamentMaterial = new Material(additive) { name = "Cinematic aura filament", mainTexture = _filamentTexture };
        _moteMaterial = new Material(additive) { name = "Aura glints", mainTexture = _moteTexture };
        // The profile gain becomes a grey tint that scales brightness; it is only set where the
        // shader exposes _TintColor.
        Color highlights = new(_profile.Gain, _profile.Gain, _profile.Gain, 1);
        if (_veilMaterial.HasProperty("_TintColor"))
        {
            _veilMaterial.SetColor("_TintColor", highlights);
        }
        if (_filamentMaterial.HasProperty("_TintColor"))
        {
            _filamentMaterial.SetColor("_TintColor", highlights);
        }
        if (_moteMaterial.HasProperty("_TintColor"))
        {
            _moteMaterial.SetColor("_TintColor", highlights);
        }
        // Only sculpted aura 13 tries a smoke bank; if its Initialize fails, the bank is removed
        // and the normal emitters below are created instead.
        if (_identity && aura == 13)
        {
            AuraSmokeBank availableSmoke = gameObject.AddComponent<AuraSmokeBank>();
            if (availableSmoke.Initialize())
            {
                _smokeBank = availableSmoke;
            }
            else
            {
                Destroy(availableSmoke);
            }
        }
        // With a smoke bank, _veil, _veilRenderer and _motes stay null, and every method that
        // touches them checks for null first.
        if (_smokeBank == null)
        {
            _veil = CreateParticles("Shaded moving volume", false);
            _veilRenderer = _veil.GetComponent<ParticleSystemRenderer>();
            _motes = CreateParticles("Fine drifting motes", true);
        }
        // Ribbon resolution is the configured curve point count, capped at 81.
        _points = new Vector3[Mathf.Min(81, AuraVisualSettings.CurvePoints)];
        // Sculpted auras that have a volume get a child object whose AuraSculpture is driven from
        // LateUpdate.
        if (_identity && AuraIdentity.HasVolume(aura))
        {
            GameObject sculptureObject = new("Sculpted aura volumes");
            sculptureObject.transform.SetParent(transform, false);
            _sculpture = sculptureObject.AddComponent<AuraSculpture>();
            _sculpture.Initialize(aura, _local);
        }
        // Sculpted auras draw no ribbons; Minimal quality keeps at most two.
        int strands = _identity ? 0 : _profile.Strands;
        if (AuraVisualSettings.Quality == AuraQuality.Basse)
        {
            strands = Mathf.Min(2, strands);
        }
        for (int i = 0; i < strands; i++)
        {
            GameObject ribbonObject = new("Flowing aura strand");
            ribbonObject.transform.SetParent(transform, false);
            LineRenderer ribbon = ribbonObject.AddComponent<LineRenderer>();
            ribbon.sharedMaterial = _filamentMaterial;
            ribbon.useWorldSpace = false;
            ribbon.positionCount = _points.Length;
            // The width set here is reset on each throttled update, where local auras also widen
            // with _inspection.
            ribbon.widthMultiplier = StrandWidth();
            // Width tapers to zero at both ends, peaking at the 40% mark, so strands fade in and
            // out along their length.
            ribbon.widthCurve = new AnimationCurve(
                new Keyframe(0, 0), new Keyframe(.13f, .6f), new Keyframe(.4f, 1),
                new Keyframe(.83f, .5f), new Keyframe(1, 0));
            ribbon.textureMode = LineTextureMode.Stretch;
            // View alignment keeps each strand facing the camera, and local space lets it follow
            // the player without rewriting positions.
            ribbon.alignment = LineAlignment.View;
            ribbon.numCornerVertices = 2;
            ribbon.shadowCastingMode = ShadowCastingMode.Off;
            ribbon.receiveShadows = false;
            _ribbons.Add(ribbon);
        }

        // The light starts disabled; LateUpdate switches it on only when the aura is shown, near
        // the local player and lighting is enabled.
        _light = gameObject.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.range = 2.1f;
        _light.shadows = LightShadows.None;
        _light.enabled = false;

        // Element effects come from AuraIdentity in sculpted mode, and otherwise from a fixed list
        // of six auras.
        if (_identity ? AuraIdentity.HasElements(aura) :
            aura is 3 or 6 or 7 or 11 or 12 or 15)
        {
            gameObject.AddComponent<AuraElements>().Initialize(aura, player);
        }
    }

    /// <summary>
    /// Creates one child emitter that is stopped and has an emission rate of zero; it only produces
    /// particles once LateUpdate calls Play and sets a rate. The motes flag chooses the small,
    /// world-space glint variant over the large textured veil.
    /// </summary>
    private ParticleSystem CreateParticles(string label, bool motes)
    {
        GameObject emitterObject = new(label);
        emitterObject.transform.SetParent(transform, false);
        // Height offset: -.1 for any local emitter, -.55 for remote motes, -.35 for the aura 12
        // veil and .05 for other veils; sculpted tuning may move it again.
        emitterObject.transform.localPosition = Vector3.up * (_local ? -.1f : motes ? -.55f : _aura == 12 ? -.35f : .05f);
        ParticleSystem ps = emitterObject.AddComponent<ParticleSystem>();
        // Stops and clears anything the new system may have begun emitting before playOnAwake is
        // turned off.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = ps.main;
        main.playOnAwake = false;
        main.loop = true;
        // Never above 64, so the shared _particles buffer in FadeNearCamera can always hold every
        // particle.
        main.maxParticles = Mathf.Min(64, AuraVisualSettings.ParticleLimit);
        main.startLifetime = new ParticleSystem.MinMaxCurve(_local ? .65f : 1.15f, _local ? 1.15f : 2f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(.015f, .06f);
        // Motes live in world space so they are left behind as the player moves; the veil stays in
        // local space and follows the body.
        main.simulationSpace = motes ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
        main.cullingMode = ParticleSystemCullingMode.Automatic;
        main.startSize = motes
            ? new ParticleSystem.MinMaxCurve(.008f, .025f)
            : new ParticleSystem.MinMaxCurve(_local ? .14f : .3f, _local ? .24f : .65f);
        // The veil uses separate axis sizes: a width range, and a height scaled by the profile's
        // Height so taller auras get taller puffs.
        if (!motes)
        {
            main.startSize3D = true;
            main.startSizeX = new ParticleSystem.MinMaxCurve(_local ? .2f : .3f, _local ? .32f : .48f);
            main.startSizeY = new ParticleSystem.MinMaxCurve((_local ? .24f : .45f) * _profile.Height,
                (_local ? .38f : .68f) * _profile.Height);
            main.startSizeZ = 1;
        }
        main.startRotation = new ParticleSystem.MinMaxCurve(-.24f, .24f);
        // Placeholder colour; SetEmission overwrites startColor on each throttled update while
        // shown.
        main.startColor = Tint(0);

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = _local ? .55f : .45f;
        shape.radiusThickness = .14f;
        // The circle is turned 90° about X so it lies flat around the player; the veil then
        // replaces it with a sphere squashed or stretched vertically.
        shape.rotation = new Vector3(90f, 0, 0);
        if (!motes)
        {
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.rotation = Vector3.zero;
            // Vertical sphere scale: .32 for local veils, .4 for the remote aura 12 veil, and 1.25
            // for other remote veils.
            shape.scale = new Vector3(1, _local ? .32f : (_aura == 12 ? .4f : 1.25f), 1);
        }
        ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.Local;
        // Upward drift is the profile rise scaled to 38% locally and 70% remotely; sculpted tuning
        // may replace it.
        velocity.y = _profile.Rise * (_local ? .38f : .7f);
        velocity.orbitalY = _profile.Orbit;
        // Motes drift slightly outward, while veil puffs drift slightly inward toward the body.
        velocity.radial = motes ? .035f : -.025f;

        ParticleSystem.NoiseModule noise = ps.noise;
        noise.enabled = true;
        noise.strength = _local ? .025f : .09f;
        noise.frequency = .8f;
        noise.scrollSpeed = .35f;
        noise.quality = ParticleSystemNoiseQuality.Medium;
        noise.octaveCount = 2;

        ParticleSystem.ColorOverLifetimeModule colorLife = ps.colorOverLifetime;
        colorLife.enabled = true;
        Gradient gradient = new();
        // Fire auras 0 and 1 start warm and end in deep red, auras 4 and 8 end pale blue, and
        // others end grey-blue, all passing through white at 25%.
        Color bright = _aura is 0 or 1 ? new Color(1f, .88f, .56f) : Color.white;
        Color ember = _aura is 0 or 1 ? new Color(.7f, .18f, .1f) :
            _aura is 4 or 8 ? new Color(.4f, .78f, 1f) : new Color(.62f, .66f, .8f);
        // Alpha fades in to its peak at 18% of life (.85 for motes, the profile's veil opacity for
        // the veil), drops to .22 by 72%, and reaches 0 at death.
        gradient.SetKeys(
            [new GradientColorKey(bright, 0), new GradientColorKey(Color.white, .25f), new GradientColorKey(ember, 1)],
            [new GradientAlphaKey(0, 0), new GradientAlphaKey(motes ? .85f : _profile.VeilOpacity, .18f),
                new GradientAlphaKey(.22f, .72f), new GradientAlphaKey(0, 1)]
        );
        colorLife.color = gradient;

        ParticleSystem.SizeOverLifetimeModule sizeLife = ps.sizeOverLifetime;
        sizeLife.enabled = true;
        // Size starts at 35%, reaches full size at 30% of life, then motes shrink to 5% while veil
        // puffs swell to 125%.
        sizeLife.size = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(new Keyframe(0, .35f), new Keyframe(.3f, 1f),
                new Keyframe(1, motes ? .05f : 1.25f)));

        ParticleSystemRenderer renderer = emitterObject.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = motes ? _moteMaterial : _veilMaterial;
        // The pattern binds before &&, so only the motes of auras 0–2 are stretched along their
        // velocity; lengthScale and velocityScale only matter in that mode.
        renderer.renderMode = motes && _aura is 0 or 1 or 2
            ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
        renderer.sortMode = ParticleSystemSortMode.Distance;
        renderer.lengthScale = 1.7f;
        renderer.velocityScale = .08f;
        renderer.cameraVelocityScale = 0;
        // maxParticleSize is a fraction of screen size, so this cap keeps particles close to a
        // local camera from covering the view.
        renderer.maxParticleSize = _local ? (motes ? .035f : .055f) : .13f;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        // Each veil particle plays through the 16 atlas tiles exactly once over its life; the
        // curve ends just below 1 so it never indexes past the last tile.
        if (!motes && _volumeTexture != null)
        {
            ParticleSystem.TextureSheetAnimationModule sheet = ps.textureSheetAnimation;
            sheet.enabled = true;
            sheet.numTilesX = 4;
            sheet.numTilesY = 4;
            sheet.animation = ParticleSystemAnimationType.WholeSheet;
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0f, 1, .999f));
            sheet.cycleCount = 1;
        }

        // Sculpted tuning runs after the generic setup, so its values override the ones above.
        if (_identity)
        {
            ConfigureIdentityParticles(ps, motes);
        }

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = 0;
        return ps;
    }

    /// <summary>
    /// Overrides the generic emitter setup for each sculpted aura; auras or fields left unset keep
    /// the values from CreateParticles. The module structs only forward to the particle system, so
    /// assigning through these local copies changes it directly.
    /// </summary>
    private void ConfigureIdentityParticles(ParticleSystem ps, bool motes)
    {
        ParticleSystem.MainModule main = ps.main;
        ParticleSystem.VelocityOverLifetimeModule flow = ps.velocityOverLifetime;
        ParticleSystem.NoiseModule noise = ps.noise;
        ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
        // Vertical drift of several auras is scaled to 65% for the local player, matching its
        // flatter layout.
        float visualHeight = _local ? .65f : 1;

        switch (_aura)
        {
            case 0:
                flow.y = (motes ? 1.1f : .82f) * visualHeight;
                flow.orbitalY = .07f;
                flow.radial = motes ? .08f : -.015f;
                if (motes)
                {
                    main.startLifetime = new ParticleSystem.MinMaxCurve(.35f, .8f);
                }
                noise.strength = motes ? .055f : (_local ? .035f : .12f);
                break;
            case 1:
                // ShapeShell resets the local position, so any case that needs a different height
                // sets it on the next line, after the call.
                ShapeShell(ps, .61f, .12f);
                ps.transform.localPosition = Vector3.up * (_local ? -.2f : -.48f);
                flow.y = (motes ? .14f : .025f) * visualHeight;
                flow.orbitalY = .16f;
                flow.radial = .025f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(.65f, 1.2f);
                noise.strength = .012f;
                if (motes)
                {
                    renderer.lengthScale = 1.2f;
                    main.startSize = new ParticleSystem.MinMaxCurve(.012f, .024f);
                }
                else
                {
                    main.startSizeX = new ParticleSystem.MinMaxCurve(.2f, .35f);
                    main.startSizeY = new ParticleSystem.MinMaxCurve(.08f, .16f);
                }
                break;
            // Aura 2 only retunes its motes into short, fast, outward-stretched streaks without
            // noise; its veil keeps the generic setup but emits nothing, since its sculpted veil
            // rate is 0.
            case 2:
                if (motes)
                {
                    ShapeShell(ps, .55f, _local ? .25f : .9f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(.13f, .3f);
                    main.startSize = new ParticleSystem.MinMaxCurve(.014f, .03f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(.1f, .25f);
                    flow.y = .03f;
                    flow.orbitalY = 0;
                    flow.radial = .06f;
                    renderer.lengthScale = 3;
                    noise.enabled = false;
                }
                break;
            case 3:
                flow.y = .07f;
                flow.orbitalY = .24f;
                flow.radial = .015f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 2f);
                noise.strength = .045f;
                noise.frequency = 1.3f;
                if (motes)
                {
                    main.startSize = new ParticleSystem.MinMaxCurve(.008f, .018f);
                }
                break;
            case 4:
                if (motes)
                {
                    ShapeShell(ps, .62f, _local ? .2f : .65f);
                    ps.transform.localPosition = Vector3.up * (_local ? .06f : .2f);
                    // Thin, tall, unrotated motes that move downward at about 1 unit per second,
                    // so they read as falling streaks.
                    main.startSize3D = true;
                    main.startSizeX = new ParticleSystem.MinMaxCurve(.01f, .019f);
                    main.startSizeY = new ParticleSystem.MinMaxCurve(.075f, .17f);
                    main.startSizeZ = 1;
                    main.startRotation = 0;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(.4f, .8f);
                    flow.y = -1.02f * visualHeight;
                    flow.orbitalY = .04f;
                    flow.radial = .025f;
                    noise.strength = .012f;
                }
                else
                {
                    flow.y = .03f;
                    flow.orbitalY = .45f;
                }
                break;
            case 5:
                if (motes)
                {
                    ShapeShell(ps, .58f, _local ? .25f : .65f);
                }
                flow.y = .03f;
                flow.orbitalY = -.06f;
                flow.radial = 0;
                main.startLifetime = new ParticleSystem.MinMaxCurve(.8f, 1.6f);
                noise.strength = .018f;
                break;
            case 6:
                if (motes)
                {
                    ShapeShell(ps, .6f, _local ? .2f : .65f);
                }
                flow.y = .045f;
                flow.orbitalY = .025f;
                flow.radial = .015f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(.7f, 1.3f);
                if (motes)
                {
                    main.startSize = new ParticleSystem.MinMaxCurve(.012f, .025f);
                }
                noise.strength = .025f;
                break;
            case 7:
                if (motes)
                {
                    ShapeShell(ps, .6f, _local ? .22f : .7f);
                }
                flow.y = -.065f * visualHeight;
                flow.orbitalY = .025f;
                flow.radial = .01f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2f);
                if (motes)
                {
                    main.startSize = new ParticleSystem.MinMaxCurve(.016f, .03f);
                }
                noise.strength = .015f;
                break;
            case 8:
                if (motes)
                {
                    ShapeShell(ps, .6f, _local ? .24f : .75f);
                }
                // The startSpeed assignments here and in cases 9 and 10 apply to both emitters,
                // replacing the generic random range with a constant.
                main.startSpeed = .01f;
                flow.y = .025f;
                flow.orbitalY = -.035f;
                flow.radial = 0;
                main.startLifetime = new ParticleSystem.MinMaxCurve(.65f, 1.1f);
                noise.strength = .01f;
                if (motes)
                {
                    main.startSize = new ParticleSystem.MinMaxCurve(.02f, .042f);
                    // Sculpted aura 8 motes are already billboards because Stretch mode only
                    // applies to auras 0–2; this line keeps that explicit.
                    renderer.renderMode = ParticleSystemRenderMode.Billboard;
                }
                break;
            case 9:
                if (motes)
                {
                    ShapeShell(ps, .64f, _local ? .3f : .95f);
                }
                main.startSpeed = 0;
                flow.y = .01f;
                flow.orbitalY = .035f;
                flow.radial = 0;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.3f);
                if (motes)
                {
                    main.startSize = new ParticleSystem.MinMaxCurve(.018f, .04f);
                }
                noise.strength = .008f;
                break;
            case 10:
                if (motes)
                {
                    ShapeShell(ps, .6f, _local ? .24f : .75f);
                }
                main.startLifetime = new ParticleSystem.MinMaxCurve(.4f, .8f);
                flow.y = .07f;
                flow.orbitalY = .12f;
                flow.radial = .02f;
                main.startSpeed = .01f;
                noise.strength = .012f;
                if (motes)
                {
                    main.startSize = new ParticleSystem.MinMaxCurve(.018f, .035f);
                }
                break;
            case 11:
                if (motes)
                {
                    ShapeShell(ps, .58f, _local ? .25f : .8f);
                }
                main.startLifetime = new ParticleSystem.MinMaxCurve(.5f, .95f);
                flow.y = .04f;
                flow.orbitalY = 0;
                flow.radial = 0;
                noise.enabled = false;
                if (motes)
                {
                    main.startSize = new ParticleSystem.MinMaxCurve(.018f, .04f);
                }
                break;
            case 12:
                ShapeShell(ps, .6f, .12f);
                ps.transform.localPosition = Vector3.up * (_local ? -.2f : -.44f);
                main.startLifetime = new ParticleSystem.MinMaxCurve(.5f, .95f);
                flow.y = .025f;
                flow.orbitalY = .18f;
                flow.radial = .065f;
                noise.strength = .025f;
                if (!motes)
                {
                    main.startSizeX = new ParticleSystem.MinMaxCurve(.2f, .38f);
                    main.startSizeY = new ParticleSystem.MinMaxCurve(.09f, .18f);
                }
                break;
            case 13:
                ShapeShell(ps, .53f, .16f);
                // After ShapeShell's thin .1 shell, a .75 thickness lets the smoke puffs start
                // throughout most of the sphere rather than on its surface.
                ParticleSystem.ShapeModule cloudShape = ps.shape;
                cloudShape.radiusThickness = .75f;
                ps.transform.localPosition = Vector3.up * (_local ? -.28f : -.52f);
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.7f, 2.7f);
                flow.y = .022f;
                flow.orbitalY = .07f;
                flow.radial = .055f;
                noise.strength = .07f;
                noise.frequency = .7f;
                noise.scrollSpeed = .12f;
                if (!motes)
                {
                    main.startSizeX = new ParticleSystem.MinMaxCurve(.52f, .78f);
                    main.startSizeY = new ParticleSystem.MinMaxCurve(.36f, .55f);
                    // The bigger screen-size cap allows the larger smoke puffs; LateUpdate later
                    // animates this cap for the local player.
                    renderer.maxParticleSize = _local ? .12f : .19f;
                    ParticleSystem.ColorOverLifetimeModule colors = ps.colorOverLifetime;
                    // The smoke keeps high opacity (.96 down to .72) for most of its life instead
                    // of the generic fade to .22.
                    Gradient shadedSmoke = new();
                    shadedSmoke.colorKeys = [new GradientColorKey(Color.white, 0),
                        new GradientColorKey(new Color(.78f, .8f, .83f), 1)];
                    shadedSmoke.alphaKeys = [new GradientAlphaKey(0, 0), new GradientAlphaKey(.96f, .16f),
                        new GradientAlphaKey(.72f, .67f), new GradientAlphaKey(0, 1)];
                    colors.color = shadedSmoke;
                }
                break;
            case 14:
                flow.y = .22f * visualHeight;
                flow.orbitalY = -.25f;
                flow.radial = -.055f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(.8f, 1.3f);
                noise.strength = _local ? .04f : .1f;
                break;
            case 15:
                if (motes)
                {
                    ShapeShell(ps, .67f, _local ? .28f : .95f);
                }
                flow.y = .08f;
                flow.orbitalY = .22f;
                flow.radial = .045f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(.8f, 1.5f);
                if (motes)
                {
                    main.startSize = new ParticleSystem.MinMaxCurve(.016f, .035f);
                }
                noise.strength = .025f;
                break;
        }
    }

    /// <summary>
    /// Turns the emitter into a thin spherical shell of the given radius, squashed vertically by
    /// verticalScale, and places it just below (local) or just above (remote) the parent origin.
    /// </summary>
    private void ShapeShell(ParticleSystem ps, float radius, float verticalScale)
    {
        ps.transform.localPosition = Vector3.up * (_local ? -.08f : .08f);
        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = radius;
        shape.radiusThickness = .1f;
        shape.rotation = Vector3.zero;
        shape.scale = new Vector3(1, verticalScale, 1);
    }

    /// <summary>
    /// Main colour for the veil, the light and the fallback strand colour. Aura 15 cycles hue over
    /// time; for example position .2, time 10 and phase .5 give .2 + .55 + .5 = 1.25, which wraps
    /// to hue .25. Auras 12–14, and sculpted aura 1, return fixed colours; the others take their
    /// team colour lightened 12% toward white. TeamAuras.Colors is indexed for every aura except
    /// 15, even when a fixed colour is returned afterwards.
    /// </summary>
    private Color Tint(float position)
    {
        Color baseColor = _aura == 15
            ? Color.HSVToRGB(Mathf.Repeat(position + Time.time * .055f + _phase, 1), .75f, 1)
            : TeamAuras.Colors[_aura];
        if (_identity && _aura == 1)
        {
            return new Color(.8f, .135f, .02f);
        }
        if (_aura == 14)
        {
            return _identity ? new Color(.05f, .045f, .07f, 1) : new Color(.11f, .025f, .17f, 1);
        }
        if (_aura == 13)
        {
            return _identity ? new Color(.78f, .8f, .83f, 1) : new Color(.48f, .52f, .57f, 1);
        }
        if (_aura == 12)
        {
            return new Color(.34f, .22f, .12f, 1);
        }
        return Color.Lerp(baseColor, Color.white, .12f);
    }

    /// <summary>
    /// Runs every frame. The particle fade near the camera runs every frame, and the rest only once
    /// per AnimationInterval.
    /// </summary>
    private void LateUpdate()
    {
        // Also reached if Initialize was never called, since _player is then unset.
        if (_player == null)
        {
            Destroy(gameObject);
            return;
        }
        // Runs before the throttle check because particles move every frame and could otherwise
        // pass in front of the camera between updates.
        FadeLocalParticles();
        if (Time.time < _nextFrame)
        {
            return;
        }
        // Clamping the step to .1 s keeps a long pause from making the smoothing and wake jump.
        float delta = Mathf.Clamp(Time.time - _lastUpdateTime, 0, .1f);
        _lastUpdateTime = Time.time;
        _nextFrame = Time.time + AuraVisualSettings.AnimationInterval;
        Vector3 currentPosition = _player.transform.position;
        // Displacement since the last throttled update, not a per-second velocity; vertical
        // movement is ignored so jumps and falls do not bend the aura.
        Vector3 displacement = currentPosition - _previousPosition;
        _previousPosition = currentPosition;
        displacement.y = 0;
        // A jump of more than 2 units (squared length over 4), or a zero step, gives no wake.
        // Otherwise the target is the opposite speed × .035 capped at .16; moving .1 in .05 s is 2
        // units/s, giving .07, while 5 units/s gives .175, capped to .16.
        Vector3 targetWake = displacement.sqrMagnitude > 4f || delta <= .0001f
            ? Vector3.zero
            : Vector3.ClampMagnitude(-displacement / delta * .035f, .16f);
        // Frame-rate independent easing; with a .05 s step it closes 1 − e^(−.35) ≈ 30% of the
        // remaining gap.
        _wake = Vector3.Lerp(_wake, targetWake, 1f - Mathf.Exp(-delta * 7f));
        // Ribbons and the sculpture work in this object's local space, so the wake is turned into
        // local coordinates once here.
        _localWake = transform.InverseTransformDirection(_wake);
        if (_filamentMaterial != null)
        {
            // Scrolls the filament texture along the strands, faster for auras with a larger orbit
            // value.
            _filamentMaterial.mainTextureOffset = new Vector2(Mathf.Repeat(-Time.time * (.045f + _profile.Orbit * .09f), 1), 0);
        }
        // Distance to the local player; it is 0 when no local player exists, and also for the
        // local player's own aura.
        float playerDistance = PlayerAvatar.instance == null
            ? 0
            : Vector3.Distance(transform.position, PlayerAvatar.instance.transform.position);
        Camera inspectingCamera = _local ? Camera.main : null;
        // Only the local aura reads camera pitch; looking down with forward.y of −.15 gives 0, −.8
        // gives 1, and −.475 gives .5.
        float pitchBlend = inspectingCamera == null
            ? 0
            : Mathf.InverseLerp(.15f, .8f, -inspectingCamera.transform.forward.y);
        // The inspection blend moves at most 3 per second of step time, so a full change takes
        // about a third of a second.
        _inspection = Mathf.MoveTowards(_inspection, pitchBlend, delta * 3f);
        if (_veilRenderer != null && _local)
        {
            // While inspecting, the local veil may draw larger on screen: .12–.17 for sculpted
            // smoke, .055–.075 otherwise.
            _veilRenderer.maxParticleSize = _identity && _aura == 13
                ? Mathf.Lerp(.12f, .17f, _inspection)
                : Mathf.Lerp(.055f, .075f, _inspection);
        }
        // Hidden when the player is dead, 25 or more units from the local player, when intensity
        // is off, or for the local aura when its own strength is 0.
        bool show = !_player.deadSet && playerDistance < 25 &&
                    AuraVisualSettings.CinematicIntensity > 0 &&
                    (!_local || AuraVisualSettings.CinematicLocalStrength > 0);
        // Stopping also clears live particles, so a hidden aura disappears at once instead of
        // fading.
        if (_playing != show)
        {
            SetPlaying(_veil, show);
            SetPlaying(_motes, show);
            _playing = show;
        }

        // Remote auras are at full strength up to 12 units and fade to 0 at 25; at 18.5 units, (25
        // − 18.5) / 13 = .5.
        float distanceFade = _local ? 1 : Mathf.Clamp01((25 - playerDistance) / 13);
        // Strength is intensity × local strength (local only) × inspection boost (local only) ×
        // 1.2; the light below uses the same product without the boost and the 1.2.
        float strength = AuraVisualSettings.CinematicIntensity * (_local ? AuraVisualSettings.CinematicLocalStrength : 1f);
        if (_local)
        {
            strength *= Mathf.Lerp(1, AuraVisualSettings.SelfInspectionBoost, _inspection);
        }
        strength *= 1.2f;
        if (_light != null)
        {
            // The light needs the aura shown, within 10 units and lighting enabled; sculpted auras
            // 12–14 never light.
            _light.enabled = show && playerDistance < 10 && AuraVisualSettings.Lighting &&
                             (!_identity || (_aura is not (12 or 13 or 14)));
            _light.color = Tint(.2f);
            float normalLocalIntensity = AuraVisualSettings.CinematicIntensity *
                                         (_local ? AuraVisualSettings.CinematicLocalStrength : 1f);
            // A slow sine flicker keeps the intensity between 84% and 100% of .32 × strength ×
            // distance fade.
            _light.intensity = .32f * normalLocalIntensity * distanceFade *
                               (.92f + .08f * Mathf.Sin(Time.time * 2.4f + _phase));
        }
        // Emission is only retuned while shown; when hidden the emitters are already stopped.
        if (show)
        {
            float identityVeilStrength = _identity ? IdentityVeilStrength() : 1f;
            // Veil alpha also carries the per-aura sculpted multiplier; motes sample rim colour at
            // position .45.
            SetEmission(_veil, VeilRate() * AuraVisualSettings.Density * distanceFade, strength * identityVeilStrength, 0);
            SetEmission(_motes, MoteRate() * AuraVisualSettings.Density * distanceFade, strength, .45f);
        }
        if (_smokeBank != null)
        {
            // The smoke bank always receives the show flag and handles hiding itself; remote auras
            // fall back to Camera.main because inspectingCamera is null for them.
            _smokeBank.Render(_player.transform.position, inspectingCamera ?? Camera.main,
                              Time.time + _phase, strength * distanceFade, show, _local);
        }
        if (_sculpture != null)
        {
            _sculpture.Render(Time.time + _phase, strength * distanceFade, _inspection,
                              _localWake, show);
        }
        // One refresh decision is shared by all ribbons this update, so their gradients change
        // together.
        bool updateColors = Time.time >= _nextColor;
        if (updateColors)
        {
            _nextColor = Time.time + .08f;
        }
        for (int i = 0; i < _ribbons.Count; i++)
        {
            LineRenderer ribbon = _ribbons[i];
            ribbon.enabled = show;
            // Hidden ribbons skip the point calculation entirely.
            if (!ribbon.enabled)
            {
                continue;
            }
            for (int point = 0; point < _points.Length; point++)
            {
                // u runs from 0 at the first point to 1 at the last, and strand index i gives each
                // ribbon its own spiral.
                _points[point] = Flow((float)point / (_points.Length - 1), i, Time.time + _phase);
            }
            ribbon.SetPositions(_points);
            ribbon.widthMultiplier = StrandWidth() * (_local ? Mathf.Lerp(1, 1.2f, _inspection) : 1);
            if (updateColors)
            {
                for (int key = 0; key < _colors.Length; key++)
                {
                    _colors[key] = new GradientColorKey(StrandTint(key / 6f, i), key / 6f);
                }
                // Peak alpha is .7 × strength × fade, capped at .85; strength 1.2 at full fade
                // gives .84.
                float peak = Mathf.Min(.85f, .7f * strength * distanceFade);
                _alphas[0] = new GradientAlphaKey(0, 0);
                _alphas[1] = new GradientAlphaKey(peak, .18f);
                _alphas[2] = new GradientAlphaKey(peak * .75f, .8f);
                _alphas[3] = new GradientAlphaKey(0, 1);
                _ribbonGradient.SetKeys(_colors, _alphas);
                ribbon.colorGradient = _ribbonGradient;
            }
        }
    }

    /// <summary>
    /// Colour for the motes and ribbon edges. Auras 12–14 use their own fixed or pulsing tones,
    /// with aura 14 swinging between two purples along position and time unless sculpted; all
    /// others fall back to Tint.
    /// </summary>
    private Color RimTint(float position)
    {
        if (_identity && _aura == 14)
        {
            return new Color(.27f, .09f, .44f);
        }
        if (_aura == 14)
        {
            return Color.Lerp(new Color(.35f, .08f, .55f), new Color(.65f, .27f, .85f),
                .5f + .5f * Mathf.Sin(position * 6f + Time.time));
        }
        if (_aura == 13)
        {
            return new Color(.6f, .68f, .78f);
        }
        if (_aura == 12)
        {
            return new Color(.72f, .42f, .16f);
        }
        return Tint(position);
    }

    /// <summary>
    /// Per-key ribbon colour. Each strand samples the rim colour .17 further along, so strands
    /// differ in hue where it varies. A moving sine swirl then brightens or recolours them per aura
    /// family.
    /// </summary>
    private Color StrandTint(float u, int strand)
    {
        Color baseColor = RimTint(u + strand * .17f);
        // Aura 15 keeps its cycling rainbow unchanged.
        if (_aura == 15)
        {
            return baseColor;
        }
        float swirl = .5f + .5f * Mathf.Sin(u * Mathf.PI * 4f - Time.time * .8f + strand);
        if (_aura is 0 or 1)
        {
            // Fire auras blend toward orange at the start of the strand (65% at u = 0) and keep
            // their base colour at the end (u = 1).
            return Color.Lerp(baseColor, new Color(1f, .66f, .16f), (1 - u) * .65f);
        }
        if (_aura == 14)
        {
            return baseColor * Mathf.Lerp(.65f, 1, swirl);
        }
        // Other auras darken to 78% and lean toward a highlight by up to 32% with the swirl, green
        // for aura 3, cyan for 4 and 8, otherwise white; aura 7 uses only 12%.
        Color highlight = _aura == 3 ? new Color(.65f, 1f, .28f) :
            _aura is 4 or 8 ? new Color(.38f, .94f, 1f) : Color.white;
        return Color.Lerp(baseColor * .78f, highlight, swirl * (_aura == 7 ? .12f : .32f));
    }

    /// <summary>
    /// Local strands are drawn at 1.35× the profile width, remote strands at 1.75×.
    /// </summary>
    private float StrandWidth() => _profile.Width * (_local ? 1.35f : 1.75f);

    /// <summary>
    /// Veil particles per second before density and distance fade. Generic mode uses the profile
    /// rate, while sculpted mode uses the table below, where 0 means the veil stays empty. Both are
    /// cut to 65% for the local player.
    /// </summary>
    private float VeilRate()
    {
        if (!_identity)
        {
            return _profile.VeilRate * (_local ? .65f : 1);
        }
        float rate = _aura switch
        {
            0 => 18, // Lava core
            1 => 6, // Stone body; fissure carried by element mesh
            2 => 0, // Ice shard + FrostCrystal
            3 => 2, // Electric
            4 => 5, // Toxic canister
            5 => 2, // Arcane orbit
            6 => 2, // Honey sphere
            7 => 3, // Human armor
            8 => 0, // Radiation elements
            9 => 0, // Gravity sphere
            10 => 0, // Sound prism
            11 => 0, // Poison needle
            12 => 14, // Smoke
            13 => 23, // Thick black smoke
            14 => 17, // Anglerfish aperture
            15 => 4, // Circus puff
            _ => 0
        };
        return rate * (_local ? .65f : 1);
    }

    /// <summary>
    /// Mote particles per second before density and distance fade; unlike the veil, no local
    /// reduction is applied.
    /// </summary>
    private float MoteRate()
    {
        if (!_identity)
        {
            return _aura is 10 or 15 ? 14 : 8;
        }
        return _aura switch
        {
            0 => 15, // Glowing ember skin
            1 => 10, // Stone motes
            2 => 18, // Ice vapor
            3 => 9, // Arc sparks
            4 => 19, // Toxic droplets
            5 => 5, // Rotating glyphs
            6 => 6, // Golden pollen
            7 => 6, // Rivets/panels
            8 => 8, // Radiation fragments
            9 => 7, // Black grains
            10 => 12, // Tesseract nodes
            11 => 8, // Poison droplets
            12 => 6, // Fog particles
            13 => 0, // Cloud volumes
            14 => 4, // Glowing aperture
            15 => 13, // Glitter
            _ => 6
        };
    }

    /// <summary>
    /// Extra multiplier on the sculpted veil's start alpha; auras absent from the list, including
    /// those whose sculpted veil rate is 0, get .5.
    /// </summary>
    private float IdentityVeilStrength() => _aura switch
    {
        0 => .9f,
        1 => .45f,
        3 => .28f,
        4 => .4f,
        5 => .3f,
        6 => .25f,
        7 => .3f,
        8 => .55f,
        12 => .9f,
        13 => 1.1f,
        14 => .95f,
        15 => .3f,
        _ => .5f
    };

    /// <summary>
    /// Returns one local-space point of a ribbon at position u along strand, at the given time. The
    /// default is a rising spiral from height −.6 to 1.1 at radius about .56, and each aura case
    /// reshapes the angle, radius or height. Every result passes through Fit, and cases 6 and 9
    /// return their own shapes early.
    /// </summary>
    private Vector3 Flow(float u, int strand, float time)
    {
        // 2.399963 rad is the golden angle, about 137.5°, which spreads any number of strands
        // evenly around the body.
        float angle = strand * 2.399963f;
        float turn = angle + u * Mathf.PI * 3.4f + time * .55f;
        float radius = .56f + .045f * Mathf.Sin(u * 11 + time * .8f + angle);
        float height = -.6f + u * 1.7f;

        switch (_aura)
        {
            case 0:
                turn = angle + time * .24f + .3f * Mathf.Sin(u * 8 - time * 2f);
                radius = .48f + .13f * u + .05f * Mathf.Sin(u * 13 - time * 1.4f + angle);
                height = -.62f + u * 1.65f;
                break;
            case 14:
                turn = angle + .23f * Mathf.Sin(u * 12 - time * 1.6f);
                radius += .1f * (Mathf.PerlinNoise(u * 5 + strand, time * .5f) - .5f);
                radius *= 1 - u * .18f;
                break;
            case 1:
                turn += time * .5f;
                radius += .05f * Mathf.Sin(u * 18 - time * 2f);
                break;
            case 2:
                turn = angle + .2f * Mathf.Sin(time * .4f);
                // Floor steps the radius in 12 segments along the strand and changes it 10 times a
                // second, giving a jagged, flickering outline.
                radius += .07f * Mathf.Sin(Mathf.Floor(u * 12) * 8.1f + Mathf.Floor(time * 10));
                break;
            case 3:
                turn = angle + u * Mathf.PI * 3 + time * .35f;
                height += .06f * Mathf.Sin(turn * 2);
                break;
            case 4:
                turn = u * Mathf.PI * 2 + time * .65f + angle;
                radius = .48f + strand * .065f + .055f * Mathf.Sin(u * 12 - time * 1.4f + angle);
                // Here strands are stacked as separate rings at heights .42 apart by index rather
                // than spiralling upward; case 10 does the same with a .44 spacing.
                height = -.46f + strand * .42f + .15f * Mathf.Sin(turn * 2 - time * 1.3f);
                break;
            case 10:
                turn = u * Mathf.PI * 2 + time * .25f + angle;
                radius += .08f * Mathf.Sin(time + angle);
                height = -.4f + strand * .44f + .08f * Mathf.Sin(turn * 3 - time);
                break;
            case 5:
                turn = angle + u * Mathf.PI * 2.4f - time * .25f;
                radius = .5f + .09f * Mathf.Sin(u * 9 - time * .65f + angle);
                height = -.55f + u * 1.55f + .1f * Mathf.Sin(u * 12 + angle);
                break;
            case 6:
                float heartAngle = u * Mathf.PI * 2;
                float heartTurn = time * .3f + angle;
                // Parametric heart curve: sin³ for the sideways offset and the four-cosine sum for
                // height. It is turned about the vertical axis and pushed out to radius .57, with
                // strands stacked .38 apart.
                float radial = .22f * Mathf.Pow(Mathf.Sin(heartAngle), 3);
                float heartHeight = .017f * (13 * Mathf.Cos(heartAngle) - 5 * Mathf.Cos(2 * heartAngle) -
                                             2 * Mathf.Cos(3 * heartAngle) - Mathf.Cos(4 * heartAngle));
                return Fit(new Vector3(Mathf.Cos(heartTurn) * .57f - Mathf.Sin(heartTurn) * radial,
                    -.05f + strand * .38f + heartHeight, Mathf.Sin(heartTurn) * .57f + Mathf.Cos(heartTurn) * radial));
            case 7:
                if (strand == 0)
                {
                    turn = u * Mathf.PI * 2;
                    radius = .34f;
                    height = 1.05f;
                }
                break;
            case 8:
                height += .11f * Mathf.Sin(u * 18 - time * 1.5f);
                break;
            case 9:
                turn = u * Mathf.PI * 2 + time * .15f;
                // Each strand is a great circle of radius .62 tilted by .45 + .35 × strand
                // radians. Together they are spun slowly about the vertical axis and raised .12.
                float lonSkew = .45f + strand * .35f;
                Vector3 sphere = new Vector3(Mathf.Cos(turn) * .62f,
                    Mathf.Sin(turn) * .62f * Mathf.Sin(lonSkew),
                    Mathf.Sin(turn) * .62f * Mathf.Cos(lonSkew));
                return Fit(Quaternion.Euler(0, angle * Mathf.Rad2Deg + time * 3f, 0) * sphere + Vector3.up * .12f);
            case 11:
                radius = .57f;
                height += .07f * Mathf.Sin(u * 24);
                break;
            case 12:
                turn = u * Mathf.PI * 3 + time * .4f;
                radius = .47f + .14f * u;
                height = -.52f + .34f * u + .07f * Mathf.Sin(u * 15 - time);
                break;
            case 13:
                turn = angle + u * 2.7f + time * .22f;
                radius = .5f + .08f * Mathf.Sin(u * 10 - time * .9f + angle);
                height = -.55f + u * 1.55f;
                break;
            case 15:
                turn = angle + u * Mathf.PI * 3.2f + time * .38f;
                radius = .6f + .065f * Mathf.Sin(u * 8 + angle + time * .5f);
                break;
        }

        return Fit(new Vector3(Mathf.Cos(turn) * radius, height, Mathf.Sin(turn) * radius));
    }

    /// <summary>
    /// Bends a ribbon point with the wake in proportion to its height: nothing at −.65, full wake
    /// at 1.1 and above. For the local player it also flattens the height to 30–50% (widening with
    /// inspection) and clamps it to −.3….32. For example, height 1.1 with no inspection becomes .33
    /// and is clamped to .32.
    /// </summary>
    private Vector3 Fit(Vector3 position)
    {
        position += _localWake * Mathf.InverseLerp(-.65f, 1.1f, position.y);
        if (_local)
        {
            float flatten = Mathf.Lerp(.3f, .5f, _inspection);
            position.y = Mathf.Clamp(position.y * flatten, -.3f, .32f);
        }
        return position;
    }

    /// <summary>
    /// Null is tolerated because the smoke bank path never creates emitters; stopping also clears
    /// existing particles.
    /// </summary>
    private static void SetPlaying(ParticleSystem ps, bool play)
    {
        if (ps == null)
        {
            return;
        }
        if (play)
        {
            ps.Play();
        }
        else
        {
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    /// <summary>
    /// Sets the emission rate and the start colour, whose alpha carries intensity, for newly
    /// emitted particles. Motes use the rim colour and the veil the main tint. Sculpted motes of
    /// several auras replace it with a fixed colour. Alpha is clamped to 0–1.
    /// </summary>
    private void SetEmission(ParticleSystem ps, float rate, float intensity, float hue)
    {
        if (ps == null)
        {
            return;
        }
        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = rate;
        ParticleSystem.MainModule main = ps.main;
        Color c = ps == _motes ? RimTint(hue) : Tint(hue);
        if (_identity && ps == _motes)
        {
            c = _aura switch
            {
                0 => new Color(1f, .32f, .035f), // gold-red ember flecks
                1 => new Color(1f, .21f, .025f), // glowing crack sparks + small stars
                4 => new Color(.13f, .65f, 1f),
                5 => new Color(.32f, .035f, .65f),
                8 => new Color(.15f, .95f, 1f),
                12 => new Color(.46f, .29f, .12f),
                13 => new Color(.4f, .47f, .55f),
                _ => c
            };
        }
        c.a = Mathf.Clamp01(intensity);
        main.startColor = c;
    }

    /// <summary>
    /// Only the local aura, and only while playing, has particles removed near the camera.
    /// </summary>
    private void FadeLocalParticles()
    {
        if (!_local || !_playing)
        {
            return;
        }
        Camera camera = Camera.main;
        if (camera == null)
        {
            return;
        }
        FadeNearCamera(_veil, camera.transform.position.y);
        FadeNearCamera(_motes, camera.transform.position.y);
    }

    /// <summary>
    /// Fades and removes particles by the vertical gap between the camera and each particle's upper
    /// edge. A gap of .55 or more leaves alpha as it is, and the fade is linear down to .3, where
    /// the particle is killed. A gap of .425, for example, limits alpha to about 127. Min means the
    /// fade can only lower an existing alpha.
    /// </summary>
    private void FadeNearCamera(ParticleSystem ps, float cameraY)
    {
        if (ps == null)
        {
            return;
        }
        bool worldSpace = ps.main.simulationSpace == ParticleSystemSimulationSpace.World;
        int count = ps.GetParticles(_particles);
        for (int i = 0; i < count; i++)
        {
            // Veil particles are stored in local space and are converted to world space before
            // being compared with the camera height.
            Vector3 position = worldSpace ? _particles[i].position : ps.transform.TransformPoint(_particles[i].position);
            float halfHeight = _particles[i].GetCurrentSize3D(ps).y * .5f;
            float bottom = cameraY - position.y - halfHeight;
            Color32 color = _particles[i].startColor;
            color.a = (byte)Mathf.Min(color.a, 255 * Mathf.Clamp01((bottom - .3f) / .25f));
            _particles[i].startColor = color;
            if (bottom < .3f)
            {
                _particles[i].remainingLifetime = 0;
            }
        }
        // Writes back only the particles read, with the changed colours and lifetimes.
        ps.SetParticles(_particles, count);
    }

    /// <summary>
    /// Destroys what this component created: the smoke bank, the child objects, the light, and the
    /// materials and textures, which are not owned by any scene object.
    /// </summary>
    private void OnDestroy()
    {
        if (_smokeBank != null)
        {
            Destroy(_smokeBank);
        }
        if (_sculpture != null)
        {
            Destroy(_sculpture.gameObject);
        }
        if (_veil != null)
        {
            Destroy(_veil.gameObject);
        }
        if (_motes != null)
        {
            Destroy(_motes.gameObject);
        }
        foreach (LineRenderer ribbon in _ribbons)
        {
            if (ribbon != null)
            {
                Destroy(ribbon.gameObject);
            }
        }
        if (_light != null)
        {
            Destroy(_light);
        }
        if (_veilMaterial != null)
        {
            Destroy(_veilMaterial);
        }
        if (_filamentMaterial != null)
        {
            Destroy(_filamentMaterial);
        }
        if (_moteMaterial != null)
        {
            Destroy(_moteMaterial);
        }
        if (_moteTexture != null)
        {
            Destroy(_moteTexture);
        }
        if (_volumeTexture != null)
        {
            Destroy(_volumeTexture);
        }
        if (_filamentTexture != null)
        {
            Destroy(_filamentTexture);
        }
    }
}
