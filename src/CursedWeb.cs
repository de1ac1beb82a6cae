/*
 * Turns at most one sturdy valuable per level into a cursed object and, when its holder breaks it,
 * plays a web effect that pins nearby players. On the master client, Select picks the object, and
 * TryActivate destroys it, broadcasts the effect and runs Deploy authoritatively. Other clients
 * run Deploy through PlayRemote for visuals only and draw tethers from PlayCaptureRemote. Deploy
 * shoots a strand to the ceiling, grows a web, and on the master lures monsters, stuns players and
 * keeps pulling and catching them for ten seconds before ReleasePlayers and ClearEffects end it.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace MonsterLure;

internal sealed class CursedWeb(MonsterLure plugin)
{
    private const float Duration = 10f;
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Dead =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
    private static readonly AccessTools.FieldRef<PhysGrabObject, bool> GrabDead =
        AccessTools.FieldRefAccess<PhysGrabObject, bool>("dead");
    private static readonly MethodInfo DestroyNative = AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "DestroyObject", [typeof(bool), typeof(bool)]) ??
        AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "DestroyObject", [typeof(bool)]);
    private static readonly MethodInfo TumbleNative = AccessTools.Method(typeof(PlayerTumble), "TumbleSet", [typeof(bool), typeof(bool), typeof(bool)]) ??
        AccessTools.Method(typeof(PlayerTumble), "TumbleSet", [typeof(bool), typeof(bool)]);
    private static readonly MethodInfo StunNative = AccessTools.Method(typeof(PlayerTumble), "TumbleStunTime", [typeof(float)]);
    private static readonly AccessTools.FieldRef<PlayerTumble, bool> IsTumbling =
        AccessTools.FieldRefAccess<PlayerTumble, bool>("isTumbling");

    private readonly MonsterLure _plugin = plugin;
    /// <summary>
    /// _chance is the n in a 1-in-n roll per level, kept between 1 and 1000; _force skips the roll
    /// and may spawn an object when none qualifies.
    /// </summary>
    private readonly ConfigEntry<bool> _force = plugin.Config.Bind("Cursed Web", "ForceSpawnForTesting", false, "Force la Toile Maudite au prochain niveau.");
    private readonly ConfigEntry<int> _chance = plugin.Config.Bind("Cursed Web", "OneChanceIn", 50, new ConfigDescription("Frequence par niveau normal.", new AcceptableValueRange<int>(1, 1000)));
    private PhysGrabObject? _grab;
    private PhysGrabObjectImpactDetector? _impact;
    private GameObject? _effect;
    private GameObject? _testMarker;
    private Material? _material;
    private Material? _ceilingMaterial;
    private Coroutine? _routine;
    private bool _rolled;
    /// <summary>
    /// _activeCeiling identifies the current web so that remote capture messages for another web
    /// are ignored; _captureEnd is on Photon time so every client agrees when a capture ends.
    /// </summary>
    private Vector3 _activeCeiling;
    private double _captureEnd;
    private int _activatorView;
    /// <summary>
    /// Holds only tumbles this web started, so release never stands up a player who was already
    /// tumbling.
    /// </summary>
    private readonly List<PlayerTumble> _forcedTumbles = [];
    private readonly List<AudioClip> _sounds = [];
    /// <summary>
    /// Tethers drawn from capture messages on clients that do not run the capture logic; Deploy
    /// animates them alongside its own strands.
    /// </summary>
    private readonly List<(PlayerAvatar Player, LineRenderer Line)> _remoteStrands = [];

    /// <summary>
    /// Zero when no cursed object is held or it has no PhotonView.
    /// </summary>
    internal int ViewId => _grab == null ? 0 : _grab.GetComponent<PhotonView>()?.ViewID ?? 0;

    /// <summary>
    /// Runs on the authoritative side for each new captive: it records the capture locally, then
    /// broadcasts it with the ceiling point so other clients can match it to their web and lock the
    /// target.
    /// </summary>
    private void AnnounceCapture(PlayerAvatar player)
    {
        if (_effect == null) return;
        SpellAudio.Play(_effect, "Spider_Web_Grab_Song", player.transform.position);
        var target = player.photonView?.ViewID ?? 0;
        ClientWebStatus.Capture(target, _activatorView, _captureEnd);
        MonsterLureOrbSystem.Broadcast("webCapture", target, _activeCeiling, _captureEnd, _activatorView);
    }

    internal void PlayCaptureRemote(PlayerAvatar player, Vector3 ceiling)
    {
        // A ceiling more than 0.1 units from the active one (squared distance 0.01) means the
        // message belongs to a different web, or that none is running yet.
        if (_effect == null || (ceiling - _activeCeiling).sqrMagnitude > 0.01f) return;
        SpellAudio.Play(_effect, "Spider_Web_Grab_Song", player.transform.position);
        var strand = Line(ceiling, player.transform.position + Vector3.up * 0.5f, 0.055f);
        if (strand != null) _remoteStrands.Add((player, strand));
    }

    internal void Select(ValuableObject orb)
    {
        // Rolls at most once per level, on the master or in singleplayer; Reset clears _rolled.
        if (_rolled || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;
        _rolled = true;
        // Random.Range with ints excludes the upper bound, so with the default 50 only a roll of 0
        // out of 0..49 continues, a 1-in-50 chance; a value of 1 always continues.
        if (!_force.Value && UnityEngine.Random.Range(0, _chance.Value) != 0) return;
        // Takes the first active valuable other than the orb whose fragility is above 0 and at
        // most 40 and which has both grab and impact components.
        var target = UnityEngine.Object.FindObjectsOfType<ValuableObject>().FirstOrDefault(value =>
            value != orb && value.isActiveAndEnabled && value.durabilityPreset != null && value.durabilityPreset.fragility > 0 &&
            value.durabilityPreset.fragility <= 40f && value.GetComponent<PhysGrabObject>() != null &&
            value.GetComponent<PhysGrabObjectImpactDetector>() != null);
        if (target == null && _force.Value) target = ForcedValuableSpawn.Create(true);
        if (target == null)
        {
            MonsterLure.Logger.LogInfo("Toile Maudite: aucun precieux robuste eligible.");
            return;
        }
        ForcedValuableSpawn.SetInitialValue(target, 666);
        CursedWebVisual.Attach(target);
        if (_force.Value) _testMarker = TestMapMarker.Attach(target.transform, "Toile Maudite");
        _grab = target.GetComponent<PhysGrabObject>();
        _impact = target.GetComponent<PhysGrabObjectImpactDetector>();
        MonsterLure.Logger.LogInfo($"Toile Maudite: {target.name}, valeur intacte 666 $.");
    }

    internal void PlayRemote(PlayerAvatar actor, Vector3 start, Vector3 ceiling, Vector3 floor)
    {
        // The ??= ignores repeated effect messages while a deployment is already running.
        _routine ??= _plugin.StartCoroutine(Deploy(actor, start, ceiling, floor, false));
    }

    internal void TryActivate(PlayerAvatar actor, bool local)
    {
        // Only the master acts, and only while a live cursed object exists and the destroy method
        // was found.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || actor == null || Dead(actor) || _grab == null || _impact == null ||
            DestroyNative is null || GrabDead(_grab)) return;
        bool holder;
        // For the master's own avatar the local grab flag decides; for a remote request the actor
        // must be among the players grabbing the object.
        if (local) holder = _grab.grabbedLocal;
        else holder = _grab.playerGrabbing is not null &&
            _grab.playerGrabbing.Any(value => value != null && value.playerAvatar == actor);
        if (!holder) return;
        var origin = actor.transform.position + Vector3.up * 0.6f;
        RaycastHit hit;
        NavMeshHit land;
        // Needs a static ceiling within 12 units above the head, found on every layer but layer 2
        // and facing down (normal y at most -0.65), plus a navmesh point within 2 units of the
        // actor; otherwise the object stays intact.
        if (!Physics.Raycast(origin, Vector3.up, out hit, 12f, ~4, QueryTriggerInteraction.Ignore) || hit.normal.y > -0.65f || hit.collider.attachedRigidbody != null ||
            !NavMesh.SamplePosition(actor.transform.position, out land, 2f, NavMesh.AllAreas))
        {
            MonsterLure.Logger.LogInfo("Toile Maudite: plafond ou sol navigable absent, objet conserve.");
            return;
        }
        var grab = _grab;
        var startPosition = grab.transform.position;
        // The argument list matches whichever DestroyObject overload this game build exposes.
        DestroyNative.Invoke(_impact, DestroyNative.GetParameters().Length == 2 ? [false, true] : [false]);
        // If the object still exists and is not marked dead, destruction did not happen, so the
        // curse stays armed and nothing is broadcast.
        if (grab != null && !GrabDead(grab)) return;
        _grab = null;
        _impact = null;
        // The start, ceiling and floor points are broadcast so that remote clients replay the same
        // geometry through PlayRemote.
        MonsterLureOrbSystem.Broadcast("webFx", actor.photonView?.ViewID ?? 0, startPosition, hit.point, land.position);
        _routine = _plugin.StartCoroutine(Deploy(actor, startPosition, hit.point, land.position, true));
    }

    /// <summary>
    /// authoritative is true only on the master path and gates monster luring, stunning, pulling
    /// and capture announcements; both paths draw the same web visuals.
    /// </summary>
    private IEnumerator Deploy(PlayerAvatar actor, Vector3 start, Vector3 ceiling, Vector3 floor, bool authoritative)
    {
        _effect = new GameObject("Toile Maudite");
        _activeCeiling = ceiling;
        // The material must exist before Line is called, since Line returns null without it.
        var shader = Shader.Find("Sprites/Default");
        if (shader != null) _material = new Material(shader);
        var projectile = Line(start, start, 0.08f);
        // The projectile tip reaches the ceiling over 0.35 s; at 0.175 s the tip is halfway up and
        // the middle point is a quarter of the way.
        for (float elapsed = 0; elapsed < 0.35f; elapsed += Time.deltaTime)
        {
            if (projectile != null)
            {
                var reached = Vector3.Lerp(start, ceiling, elapsed / 0.35f);
                projectile.SetPosition(1, Vector3.Lerp(start, reached, 0.5f));
                projectile.SetPosition(2, reached);
            }
            yield return null;
        }
        if (projectile != null) UnityEngine.Object.Destroy(projectile.gameObject);
        // The web hangs 0.32 units below the ceiling hit point.
        var center = ceiling - Vector3.up * 0.32f;
        _effect.transform.position = center;
        var ceilingShader = Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
        Transform? ceilingWeb = null;
        if (ceilingShader != null)
        {
            _ceilingMaterial = new Material(ceilingShader) { color = new Color(0.85f, 0.025f, 0.13f) };
            ceilingWeb = CursedWebVisual.CreateCeilingVisual(_effect.transform, _ceilingMaterial);
            ceilingWeb.localScale = Vector3.one * 0.05f;
        }
        // SmoothStep eases the growth from 5% to full size over 0.65 s.
        for (float elapsed = 0; elapsed < 0.65f; elapsed += Time.deltaTime)
        {
            if (ceilingWeb != null) ceilingWeb.localScale = Vector3.one * Mathf.Lerp(0.05f, 1f, Mathf.SmoothStep(0f, 1f, elapsed / 0.65f));
            yield return null;
        }
        var wisps = new List<LineRenderer>();
        const float cocoonRadius = 0.65f;
        for (int i = 0; i < 6; i++)
        {
            // Six wisps are spaced 60° apart on a 0.65-unit circle around the centre, each hanging
            // 0.45 units down.
            var side = center + Quaternion.Euler(0, i * 60f, 0) * Vector3.forward * cocoonRadius;
            var wisp = Line(side, side - Vector3.up * 0.45f, 0.025f);
            if (wisp != null) wisps.Add(wisp);
        }
        int drawn = 0;
        var enemies = authoritative ? UnityEngine.Object.FindObjectsOfType<Enemy>() : [];
        foreach (var enemy in enemies)
        {
            if (!enemy.isActiveAndEnabled || !enemy.HasStateInvestigate || enemy.StateInvestigate == null) continue;
            // Each qualifying monster is sent to investigate the floor point below the web, not
            // the ceiling.
            enemy.StateInvestigate.Set(floor, true);
            drawn++;
        }
        SpellAudio.Play(_effect, "Spider_Web_Song", center);
        // The capture expiry uses Photon time so remote clients share it; the local loop below
        // uses Time.time over the same 10 s span.
        _captureEnd = PhotonNetwork.Time + Duration;
        _activatorView = actor.photonView?.ViewID ?? 0;
        var captured = new HashSet<PlayerAvatar>();
        var strands = new List<(PlayerAvatar Player, LineRenderer Line)>();
        int victims = 0;
        if (authoritative && (StunNative is null || TumbleNative is null)) MonsterLure.Logger.LogWarning("Toile Maudite: immobilisation native indisponible sur cette version.");
        foreach (var tumble in UnityEngine.Object.FindObjectsOfType<PlayerTumble>())
        {
            var player = tumble.playerAvatar;
            // This first sweep takes every other live, active player within reach (InReach).
            if (player == null || player == actor || !player.isActiveAndEnabled || Dead(player)) continue;
            var top = player.transform.position + Vector3.up * 0.5f;
            if (!InReach(player.transform.position, top, floor, center)) continue;
            if (authoritative)
            {
                // Without both native methods, no player is stunned or captured on the
                // authoritative side.
                if (StunNative is null || TumbleNative is null) continue;
                if (!IsTumbling(tumble)) _forcedTumbles.Add(tumble);
                SetTumble(tumble, true);
                StunNative.Invoke(tumble, new object[] { Duration });
                var direction = floor + Vector3.up * 0.5f - top;
                // The pull toward the floor runs only when the head is more than 0.5 units away
                // and a 0.25-radius sphere cast on the Default layer is clear; force is capped at
                // 3, so a 5-unit gap pushes with magnitude 3.
                if (direction.sqrMagnitude > 0.25f && !Physics.SphereCast(top, 0.25f, direction.normalized, out _, direction.magnitude, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                    tumble.TumbleForce(direction.normalized * Mathf.Min(3f, direction.magnitude));
            }

            // Non-authoritative runs draw no tethers here; theirs come from PlayCaptureRemote.
            var line = authoritative ? Line(center, top, 0.055f) : null;
            if (line != null) strands.Add((player, line));
            captured.Add(player);
            if (authoritative) AnnounceCapture(player);
            victims++;
        }
        MonsterLure.Logger.LogInfo($"Toile Maudite: {victims} joueurs affectes, {drawn} monstres alertes.");
        var expires = Time.time + Duration;
        var refresh = new WaitForSeconds(0.1f);
        while (Time.time < expires)
        {
            // Every 0.1 s, captives get a gentle pull of one tenth of the distance, capped at 0.5,
            // so a 3-unit gap gives 0.3; it needs a gap over about 0.71 units (squared 0.5) and a
            // clear sphere cast.
            if (authoritative)
                foreach (var player in captured)
                {
                    if (player == null || Dead(player) || player == actor) continue;
                    var tumble = AccessTools.Field(typeof(PlayerAvatar), "tumble")?.GetValue(player) as PlayerTumble;
                    if (tumble == null) continue;
                    var top = tumble.transform.position + Vector3.up * 0.3f;
                    var direction = floor + Vector3.up * 0.6f - top;
                    if (direction.sqrMagnitude > 0.5f && !Physics.SphereCast(top, 0.3f, direction.normalized, out _, direction.magnitude, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                        tumble.TumbleForce(direction.normalized * Mathf.Min(0.5f, direction.magnitude * 0.1f));
                }
            // Late arrivals are caught once they come within reach (InReach).
            if (authoritative && StunNative is not null && TumbleNative is not null)
                foreach (var player in SemiFunc.PlayerGetList())
                {
                    if (player == null || player == actor || captured.Contains(player) || !player.isActiveAndEnabled || Dead(player)) continue;
                    var top = player.transform.position + Vector3.up * 0.5f;
                    if (!InReach(player.transform.position, top, floor, center)) continue;
                    var channel = center - top;
                    var tumble = AccessTools.Field(typeof(PlayerAvatar), "tumble")?.GetValue(player) as PlayerTumble;
                    if (tumble == null) continue;
                    if (!IsTumbling(tumble)) _forcedTumbles.Add(tumble);
                    SetTumble(tumble, true);
                    // Late captives are stunned only for the time left, and for at least 0.1 s.
                    StunNative.Invoke(tumble, new object[] { Mathf.Max(0.1f, expires - Time.time) });
                    if (channel.sqrMagnitude > 0.25f) tumble.TumbleForce(channel.normalized * Mathf.Min(3f, channel.magnitude));
                    captured.Add(player);
                    var playerLine = Line(center, top, 0.055f);
                    if (playerLine != null) strands.Add((player, playerLine));
                    AnnounceCapture(player);
                }
            // pulse swings between 0 and 1 at about 0.64 Hz, scaling the web between 98% and 100%
            // and blending its colour between two reds.
            var pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 4f);
            if (ceilingWeb != null) ceilingWeb.localScale = Vector3.one * (0.98f + pulse * 0.02f);
            if (_ceilingMaterial != null) _ceilingMaterial.color = Color.Lerp(new Color(0.42f, 0.015f, 0.24f), new Color(1f, 0.035f, 0.1f), pulse);
            for (int i = 0; i < wisps.Count; i++)
            {
                var wisp = wisps[i];
                var fusion = wisp.GetPosition(0);
                // Wisp tips bob between 0.28 and 0.52 units below their base and sway 0.08 units
                // sideways, each phase-shifted by its index.
                var tip = fusion - Vector3.up * (0.4f + 0.12f * Mathf.Sin(Time.time * 3f + i)) + Vector3.right * Mathf.Sin(Time.time * 2f + i) * 0.08f;
                wisp.SetPosition(1, Vector3.Lerp(fusion, tip, 0.5f));
                wisp.SetPosition(2, tip);
            }
            // Local and remote tethers follow their player each tick, with the middle point
            // wobbling up to 0.14 units.
            foreach (var tether in strands.Concat(_remoteStrands))
                if (tether.Player != null && tether.Line != null)
                {
                    var target = tether.Player.transform.position + Vector3.up * 0.5f;
                    tether.Line.SetPosition(1, Vector3.Lerp(center, target, 0.5f) + Vector3.up * (Mathf.Sin(Time.time * 9f) * 0.14f));
                    tether.Line.SetPosition(2, target);
                }
            yield return refresh;
        }
        // Clearing _routine lets a later PlayRemote start a new deployment.
        _routine = null;
        ReleasePlayers();
        ClearEffects();
    }

    /// <summary>
    /// Builds a three-point strand parented to _effect, so destroying _effect removes every strand;
    /// the animations move only the middle and end points.
    /// </summary>
    private LineRenderer? Line(Vector3 from, Vector3 to, float width)
    {
        if (_material == null || _effect == null) return null;
        var gameObject = new GameObject("Filament");
        gameObject.transform.SetParent(_effect.transform, false);
        var line = gameObject.AddComponent<LineRenderer>();
        line.sharedMaterial = _material;
        line.positionCount = 3;
        line.SetPosition(0, from);
        line.SetPosition(1, Vector3.Lerp(from, to, 0.5f));
        line.SetPosition(2, to);
        line.startWidth = line.endWidth = width;
        line.startColor = new Color(0.54f, 0.025f, 0.12f);
        line.endColor = new Color(0.29f, 0.035f, 0.34f);
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return line;
    }

    /// <summary>
    /// The web's reach: feet within 2 units vertically and 10 horizontally of the floor point, and
    /// nothing on the Default layer between the head and the web.
    /// </summary>
    private static bool InReach(Vector3 feet, Vector3 head, Vector3 floor, Vector3 center)
    {
        var feetOffset = feet - floor;
        return Mathf.Abs(feetOffset.y) <= 2f && new Vector2(feetOffset.x, feetOffset.z).magnitude <= 10f &&
            !Physics.Linecast(head, center, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Synthesises a mono 22050 Hz clip whose base frequency falls linearly from pitch to zero. It
    /// adds harmonics at 3.1 and 5.3 times that frequency, smoothed noise, a 25 ms fade-in and a
    /// decaying tail; the seed depends on pitch, so a given pitch always sounds the same.
    /// </summary>
    private void PlaySound(Vector3 position, float seconds, float pitch)
    {
        var samples = new float[Mathf.RoundToInt(seconds * 22050)];
        var random = new System.Random(666 + Mathf.RoundToInt(pitch));
        float noise = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            var t = i / 22050f;
            var phase = 2 * Mathf.PI * pitch * t * (1 - t / (seconds * 2));
            noise = noise * 0.7f + ((float)random.NextDouble() * 2 - 1) * 0.3f;
            var envelope = Mathf.Min(1, t / 0.025f) * Mathf.Pow(1 - t / seconds, 0.7f);
            var web = Mathf.Sin(phase + Mathf.Sin(t * 43f)) * 0.33f;
            var spell = Mathf.Sin(phase * 3.1f) * 0.16f + Mathf.Sin(phase * 5.3f) * 0.1f;
            var hiss = noise * (0.4f + 0.2f * Mathf.Sin(t * 89f));
            samples[i] = Mathf.Clamp((web + spell + hiss) * envelope, -0.95f, 0.95f);
        }
        var clip = AudioClip.Create("Toile Maudite", samples.Length, 1, 22050, false);
        clip.SetData(samples, 0);
        // Clips are kept so that ClearEffects can destroy them; the source needs _effect to exist.
        _sounds.Add(clip);
        var source = new GameObject("Son de la toile").AddComponent<AudioSource>();
        source.transform.SetParent(_effect!.transform, false);
        source.transform.position = position;
        source.spatialBlend = 0.65f;
        source.priority = 32;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 8f;
        source.maxDistance = 35f;
        source.volume = 0.9f;
        source.dopplerLevel = 0f;
        source.clip = clip;
        source.Play();
    }

    /// <summary>
    /// Stops any running deployment, releases players and rearms the level roll.
    /// </summary>
    internal void Reset()
    {
        if (_routine is not null) _plugin.StopCoroutine(_routine);
        _routine = null;
        _rolled = false;
        if (_testMarker != null) UnityEngine.Object.Destroy(_testMarker);
        _testMarker = null;
        _grab = null;
        _impact = null;
        ReleasePlayers();
        ClearEffects();
    }

    private static void SetTumble(PlayerTumble tumble, bool active)
    {
        // Passes the extra false arguments that match whichever TumbleSet overload was found.
        if (TumbleNative is not null) TumbleNative.Invoke(tumble, TumbleNative.GetParameters().Length == 3 ? [active, false, false] : [active, false]);
    }

    private void ReleasePlayers()
    {
        // Only the master undoes tumbles; a player who is dead, still held by a monster web or
        // being grabbed stays tumbling.
        if (_forcedTumbles.Count > 0 && SemiFunc.IsMasterClientOrSingleplayer())
            foreach (var tumble in _forcedTumbles)
            {
                if (tumble == null || tumble.playerAvatar == null || Dead(tumble.playerAvatar) ||
                    ClientWebStatus.MonsterWebActive(tumble.playerAvatar.photonView?.ViewID ?? 0)) continue;
                var grab = tumble.GetComponent<PhysGrabObject>();
                if (grab == null || grab.playerGrabbing is null || grab.playerGrabbing.Count == 0) SetTumble(tumble, false);
            }
        _forcedTumbles.Clear();
    }

    private void ClearEffects()
    {
        // Remote strands are children of _effect and are destroyed with it, so only the list needs
        // clearing here.
        _remoteStrands.Clear();
        if (_effect != null) UnityEngine.Object.Destroy(_effect);
        if (_material != null) UnityEngine.Object.Destroy(_material);
        if (_ceilingMaterial != null) UnityEngine.Object.Destroy(_ceilingMaterial);
        _ceilingMaterial = null;
        foreach (var sound in _sounds) UnityEngine.Object.Destroy(sound);
        _sounds.Clear();
        _effect = null;
        _material = null;
    }
}
