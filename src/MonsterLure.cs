/*
 * Adds a key-activated lure that pulls nearby monsters toward an aimed NavMesh point and then
 * stuns them, with shared effects and a HUD. Awake binds the settings, builds the sub-systems and
 * applies the Harmony patches. Update then runs each frame. It ticks those systems, reads the
 * activation key and counts down the cooldown. When the key is pressed, the host calls HostCastAt
 * directly, while other clients pass the point to OrbSystem.RequestCast. HostCastAt stores one
 * AttractionData per nav agent in _activeAttractions. LateUpdate re-steers each agent during the
 * pull, and ProcessAttractions stuns it and drops it afterwards. The "castFx", "beam" and "pop"
 * broadcasts carry the same data that PlaySharedCast, ShowSharedBeam and PlaySharedPop take.
 */
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using MonoMod.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using BepInEx.Logging;

namespace MonsterLure
{
    /// <summary>
    /// The GUID given here also names the Harmony instance created in Patch and is written to the
    /// log when Awake finishes.
    /// </summary>
    [BepInPlugin("MonsterLure.MonsterLure", "MonsterLure All-Clients", "0.4.46")]
    public class MonsterLure : BaseUnityPlugin
    {
        /// <summary>
        /// Set first thing in Awake. The static Logger below reads through it, so it cannot be used
        /// before Awake runs.
        /// </summary>
        internal static MonsterLure Instance { get; private set; } = null!;
        internal static BepInEx.Logging.ManualLogSource Logger => Instance._logger;
        private BepInEx.Logging.ManualLogSource _logger => base.Logger;
        /// <summary>
        /// Keyed by the nav agent's GetInstanceID, so an agent has at most one pending pull. A new
        /// cast on the same agent replaces its entry and destroys the old beam.
        /// </summary>
        private readonly Dictionary<int, AttractionData> _activeAttractions = new Dictionary<int, AttractionData>();
        /// <summary>
        /// Reused buffer of keys to remove, because _activeAttractions cannot be changed while
        /// ProcessAttractions is enumerating it.
        /// </summary>
        private readonly List<int> _expiredAttractions = new List<int>();

        /// <summary>
        /// Holds a KeyCode name limited to AvailableKeys. ActivationPressed parses it every frame,
        /// so a changed value takes effect on the next frame.
        /// </summary>
        private ConfigEntry<string> _activationKey = null!;
        private ConfigEntry<KeyboardShortcut> _legacyActivateKey = null!;
        /// <summary>
        /// Each entry must be a KeyCode enum name for Enum.TryParse in ActivationPressed to
        /// succeed. Mouse buttons appear as "Mouse2" to "Mouse4".
        /// </summary>
        private static readonly string[] AvailableKeys =
        {
            "F", "H", "J", "K", "L", "G", "R", "T", "Y", "U", "I", "O", "P",
            "V", "B", "N", "M", "Q", "E", "X", "C", "Z", "A", "S", "D", "W",
            "Alpha1", "Alpha2", "Alpha3", "Alpha4", "Alpha5", "Alpha6", "Alpha7",
            "Alpha8", "Alpha9", "Alpha0", "F1", "F2", "F3", "F4", "F5", "F6",
            "F7", "F8", "F9", "F10", "F11", "F12", "Space", "Tab",
            "LeftShift", "RightShift", "LeftControl", "RightControl",
            "LeftAlt", "RightAlt", "Mouse2", "Mouse3", "Mouse4"
        };
        /// <summary>
        /// Once true, the key migration in Awake is skipped on later loads.
        /// </summary>
        private ConfigEntry<bool> _migratedToModSettings = null!;
        private ConfigEntry<float> _attractionRadius = null!;
        private ConfigEntry<float> _attractionDuration = null!;
        private ConfigEntry<float> _stunDuration = null!;
        private ConfigEntry<float> _aimDistance = null!;
        private ConfigEntry<float> _cooldown = null!;
        private ConfigEntry<bool> _showCooldownHud = null!;
        private ConfigEntry<bool> _enableComicSounds = null!;
        private ConfigEntry<float> _comicSoundVolume = null!;
        private ConfigEntry<float> _spellSoundVolume = null!;
        private ConfigEntry<float> _orbActiveSoundVolume = null!;
        private AudioSource _comicAudioSource = null!;
        private AudioClip? _boingClip;
        private AudioClip? _popClip;
        private ConfigEntry<bool> _forceOrbForTests = null!;
        private ConfigEntry<bool> _orbPointLight = null!;
        /// <summary>
        /// Clamped to 0..1. The null-conditional gives 1 when the entry is not bound yet, for
        /// example if read before Awake.
        /// </summary>
        internal float SpellSoundVolume => Mathf.Clamp01(_spellSoundVolume?.Value ?? 1f);
        internal float OrbActiveSoundVolume => Mathf.Clamp01(_orbActiveSoundVolume?.Value ?? 0.4f);
        internal bool UseOrbPointLight => _orbPointLight?.Value ?? false;
        internal MonsterLureOrbSystem? OrbSystem { get; private set; }
        private MaskarnNetwork? _maskarn;
        private RevenantNetwork? _revenant;
        private TeamAuras? _auras;
        /// <summary>
        /// These three toast and notice deadlines are compared with Time.unscaledTime, so they keep
        /// running while time scale is changed.
        /// </summary>
        private float _powerToastUntil;
        private float _lockedToastUntil;
        /// <summary>
        /// Time.time at which the next cast is allowed. Zero means no cooldown is pending, and
        /// Update resets it to zero once reached so the ready notice fires only once.
        /// </summary>
        private float _nextAvailableAt;
        private float _cooldownNoticeUntil;
        private float _readyNoticeUntil;
        private GUIStyle? _hudTextStyle;
        private GUIStyle? _hudHintStyle;
        private GUIStyle? _orbToastStyle;
        internal Harmony? Harmony { get; set; }
        /// <summary>
        /// Only one target effect exists at a time. CreateLureVisual destroys the previous one, and
        /// ShowSharedBeam parents shared beams under it.
        /// </summary>
        private GameObject? _lureVisual;
        private Light? _lureLight;
        /// <summary>
        /// Used only by the fallback sphere visual in UpdateLureVisual. The orb effect path passes
        /// the remaining lifetime to OrbSpellEffect.Initialize.
        /// </summary>
        private float _visualExpiresAt;
        /// <summary>
        /// The two materials are created lazily by the first CreateLureVisual call. They are then
        /// shared by every visual, ring and beam, and destroyed only in OnDestroy.
        /// </summary>
        private Material? _visualMaterial;
        private Material? _lineMaterial;

        internal string CurrentKey => _activationKey?.Value ?? "F";
        /// <summary>
        /// Negative configured cooldowns are treated as zero.
        /// </summary>
        internal float CooldownSeconds => Mathf.Max(0f, _cooldown.Value);

        /// <summary>
        /// Order matters here. The key entries are bound and migrated before the other settings,
        /// audio is created before anything can play, and Patch runs last.
        /// </summary>
        private void Awake()
        {
            Instance = this;

            // AcceptableValueList limits the entry to AvailableKeys, which keeps
            // ActivationPressed's parse from needing its fallback in normal use.
            _activationKey = Config.Bind(
                "Controls",
                "AttractionKey",
                "F",
                new ConfigDescription(
                    "Touche MonsterLure (F par defaut). Avec REPOConfig : menu Mods > MonsterLure > Controls > Attraction Key. Les changements sont immediats.",
                    new AcceptableValueList<string>(AvailableKeys)
                )
            );

            _legacyActivateKey = Config.Bind(
                "General",
                "ActivateKey",
                new KeyboardShortcut(KeyCode.F),
                new ConfigDescription("Ancienne touche (utilisez Controls/AttractionKey).", null, "HideFromREPOConfig")
            );

            _migratedToModSettings = Config.Bind(
                "Internal",
                "MigratedToModSettings",
                false,
                new ConfigDescription("Migration depuis MonsterLure 0.2.4.", null, "HideFromREPOConfig")
            );

            // The key from the older General/ActivateKey shortcut is copied over only if it is not
            // H or F, has no modifiers and appears in AvailableKeys. For example, G alone becomes
            // "G", while Ctrl+G keeps the default. The flag is then saved so this block runs once.
            if (!_migratedToModSettings.Value)
            {
                var legacyKey = _legacyActivateKey.Value.MainKey;
                var legacyName = legacyKey.ToString();
                if (legacyKey != KeyCode.H && legacyKey != KeyCode.F &&
                    !_legacyActivateKey.Value.Modifiers.Any() && AvailableKeys.Contains(legacyName))
                {
                    _activationKey.Value = legacyName;
                }
                _migratedToModSettings.Value = true;
                Config.Save();
            }

            _attractionRadius = Config.Bind(
                "Gameplay",
                "AttractionRadius",
                15f,
                "Maximum distance from the aimed point for monsters to be affected."
            );

            _attractionDuration = Config.Bind(
                "Gameplay",
                "AttractionDuration",
                2.5f,
                "How long monsters are pulled toward the aimed point before being stunned."
            );

            _stunDuration = Config.Bind(
                "Gameplay",
                "StunDuration",
                5f,
                "How long affected monsters remain immobilized after being pulled in."
            );

            _aimDistance = Config.Bind(
                "Gameplay",
                "AimDistance",
                60f,
                "Maximum distance of the aiming ray."
            );

            _cooldown = Config.Bind(
                "Gameplay",
                "Cooldown",
                8f,
                "Cooldown in seconds between two activations (set to 0 for quick testing)."
            );
            _showCooldownHud = Config.Bind(
                "Interface",
                "ShowCooldownHUD",
                true,
                "Display the MonsterLure cooldown and remaining seconds in the game HUD."
            );

            _enableComicSounds = Config.Bind(
                "Audio",
                "EnableComicSounds",
                true,
                "Jouer les sons comiques (BOING a l'activation, PLOP a l'immobilisation)."
            );

            _comicSoundVolume = Config.Bind(
                "Audio",
                "ComicSoundVolume",
                0.65f,
                new ConfigDescription(
                    "Volume des sons comiques (0 = muet, 1 = maximum).",
                    new AcceptableValueRange<float>(0f, 1f)
                )
            );

            _spellSoundVolume = Config.Bind(
                "Audio",
                "SpellSoundVolume",
                1f,
                new ConfigDescription(
                    "Volume general des sorts orbe et toile (0 = muet, 1 = volume habituel). Multiplie les reglages individuels. Ne modifie pas les voix de Maskarn. Applique aux prochains sons joues.",
                    new AcceptableValueRange<float>(0f, 1f)
                )
            );

            _orbActiveSoundVolume = Config.Bind(
                "Audio",
                "OrbActiveSoundVolume",
                0.4f,
                new ConfigDescription(
                    "Volume du son pendant le sort de l'orbe : 0.4 = 40 % du volume habituel. Ne modifie pas les sons d'apparition ou de disparition. Multiplie par SpellSoundVolume. Applique au prochain lancement du son.",
                    new AcceptableValueRange<float>(0f, 1f)
                )
            );

            _forceOrbForTests = Config.Bind(
                "Rare Orb", "ForceSpawnForTesting", false,
                "TEST UNIQUEMENT : force l'apparition de l'orbe a chaque niveau pour verifier l'objet. A remettre sur false ensuite.");
            _orbPointLight = Config.Bind(
                "Rare Orb", "OrbDynamicLight", false,
                "Lumiere dynamique optionnelle de l'orbe. False recommande pour les performances.");

            // Keep a detached GameObject so map/player hierarchy shifts cannot destroy us.
            gameObject.transform.parent = null;
            // Hides the object from the hierarchy and keeps it from being saved into scenes or
            // unloaded as an unused asset.
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // If clip generation fails inside this call, the clips stay null and PlayComicSound
            // returns early instead of failing later.
            InitializeComicAudio();
            // The orb system gets a delegate rather than the current value, so
            // ForceSpawnForTesting is read each time the delegate is invoked.
            OrbSystem = new MonsterLureOrbSystem(this, () => _forceOrbForTests.Value);
            _maskarn = new MaskarnNetwork(this);
            _revenant = new RevenantNetwork(this);
            _auras = new TeamAuras();
            Patch();

            Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
        }

        internal void Patch()
        {
            // ??= reuses the same Harmony instance, so Unpatch followed by Patch reapplies the
            // patches under one ID.
            Harmony ??= new Harmony(Info.Metadata.GUID);
            Harmony.PatchAll();
        }

        internal void Unpatch()
        {
            Harmony?.UnpatchAll(Harmony.Id);
        }

        private bool ActivationPressed()
        {
            // The parse is case-insensitive, so "space" works. An unknown name falls back to F
            // rather than disabling the key.
            if (!Enum.TryParse(_activationKey.Value, true, out KeyCode key))
                key = KeyCode.F;
            return Input.GetKeyDown(key);
        }

        internal void NotifyPowerUnlocked()
        {
            // Shows the unlock toast for 7 unscaled seconds and clears the locked toast.
            // DrawOrbMessage would rank the unlock toast first anyway.
            _powerToastUntil = Time.unscaledTime + 7f;
            _lockedToastUntil = 0f;
        }

        /// <summary>
        /// Clears the cooldown and every notice, and destroys the beams and target effect. Monsters
        /// still being pulled are dropped from tracking, so ProcessAttractions never stuns them.
        /// </summary>
        internal void ResetLureForNewLevel()
        {
            _nextAvailableAt = 0f;
            _cooldownNoticeUntil = 0f;
            _readyNoticeUntil = 0f;
            _powerToastUntil = 0f;
            _lockedToastUntil = 0f;

            foreach (var attraction in _activeAttractions.Values)
                if (attraction.Beam != null) Destroy(attraction.Beam.gameObject);
            _activeAttractions.Clear();
            if (_lureVisual != null) Destroy(_lureVisual);
            _lureVisual = null;
            _lureLight = null;
        }

        /// <summary>
        /// The steps run in this order each frame: sub-system ticks, key input, cooldown expiry,
        /// the stun step for finished pulls, and finally the fallback visual animation.
        /// </summary>
        private void Update()
        {
            OrbSystem?.Tick();
            _maskarn?.Tick();
            _revenant?.Tick();
            _auras?.Tick();

            if (ActivationPressed())
            {
                ActivateLure();
            }

            // Detects the moment the cooldown ends. For example, a cast at Time.time 10 with an 8
            // s cooldown clears the timer at 18 and shows the ready notice for 1.4 s.
            if (_nextAvailableAt > 0f && Time.time >= _nextAvailableAt)
            {
                _nextAvailableAt = 0f;
                _readyNoticeUntil = Time.unscaledTime + 1.4f;
            }

            ProcessAttractions();
            UpdateLureVisual();
        }

        /// <summary>
        /// Runs after every Update, so it re-sends the lure destination each frame while the pull
        /// lasts, overriding any destination other code set that frame. It also drags the beam
        /// start along with the enemy.
        /// </summary>
        private void LateUpdate()
        {
            foreach (var attraction in _activeAttractions.Values)
            {
                if (attraction.Agent == null || attraction.Enemy == null) continue;
                if (!attraction.Agent.isActiveAndEnabled || !attraction.Enemy.isActiveAndEnabled) continue;
                // Expired pulls are left alone here. ProcessAttractions stuns them and removes
                // their entries.
                if (Time.time >= attraction.PullEndsAt) continue;

                // Failures are logged only at debug level, so one broken agent does not stop the
                // loop from steering the rest.
                try
                {
                    attraction.Agent.SetDestination(attraction.Destination);
                    if (attraction.Beam != null)
                    {
                        // The 0.8 and 0.65 height offsets match those used in
                        // CreateAttractionBeam, so the beam does not jump on the first update.
                        attraction.Beam.SetPosition(0, attraction.Enemy.transform.position + Vector3.up * 0.8f);
                        attraction.Beam.SetPosition(1, attraction.Destination + Vector3.up * 0.65f);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogDebug("MonsterLure: navigation update skipped: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order, each with its own feedback: locked power shows the locked
        /// toast, an active cooldown shows the amber HUD notice, and a missing NavMesh aim point
        /// only logs a warning.
        /// </summary>
        private void ActivateLure()
        {
            var orb = OrbSystem;
            if (orb == null || !orb.Unlocked)
            {
                _lockedToastUntil = Time.unscaledTime + 2.8f;
                return;
            }
            if (Time.time < _nextAvailableAt)
            {
                _cooldownNoticeUntil = Time.unscaledTime + 1.6f;
                Logger.LogInfo($"MonsterLure: cooldown, wait {(_nextAvailableAt - Time.time):0.0}s.");
                return;
            }
            if (!TryGetAimPoint(out Vector3 targetPoint))
            {
                Logger.LogWarning("MonsterLure: no valid NavMesh target under cursor.");
                return;
            }
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                HostCastAt(targetPoint);
            }
            else
            {
                // A non-host client sends only the aim point. Its local cooldown is not started
                // here.
                orb.RequestCast(targetPoint);
            }
        }

        /// <summary>
        /// Host status and cooldown are checked again here, so every caller is held to the same
        /// rules. It returns true once the cast starts, even if no monster is in range.
        /// </summary>
        internal bool HostCastAt(Vector3 targetPoint)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || Time.time < _nextAvailableAt)
                return false;
            // Snaps the point onto the NavMesh within 5 units, because agents can only be sent to
            // reachable positions.
            if (!NavMesh.SamplePosition(targetPoint, out NavMeshHit navHit, 5f, NavMesh.AllAreas))
                return false;
            targetPoint = navHit.position;

            CreateLureVisual(targetPoint);
            SpellAudio.Play(_lureVisual!, "Orb_Spawning_Song", _lureVisual!.transform.position, false, 1f, 0f, 0f);
            PlayComicSound(_boingClip);

            // The cooldown starts before any enemy is processed. The same clamped value is
            // broadcast with the point so other clients can time their own cooldown display.
            _nextAvailableAt = Time.time + Mathf.Max(0f, _cooldown.Value);
            MonsterLureOrbSystem.Broadcast("castFx",
                targetPoint, Mathf.Max(0f, _cooldown.Value));
            _cooldownNoticeUntil = 0f;
            _readyNoticeUntil = 0f;

            var enemies = FindObjectsOfType<Enemy>();
            int affectedCount = 0;
            // Distances are compared squared to avoid square roots. A radius of 15 gives 225, and
            // a negative radius squares to the same positive value.
            float maxDistanceSqr = _attractionRadius.Value * _attractionRadius.Value;
            // Every monster caught by this cast shares the same pull end time. The duration is at
            // least 0.1 s, so even a zero setting gives a brief pull.
            float pullEndsAt = Time.time + Mathf.Max(0.1f, _attractionDuration.Value);

            foreach (var enemy in enemies)
            {
                // Already-stunned monsters are skipped, so a recast cannot pull a monster out of
                // its stun.
                if (enemy == null || !enemy.isActiveAndEnabled || enemy.IsStunned()) continue;
                if ((enemy.transform.position - targetPoint).sqrMagnitude > maxDistanceSqr) continue;

                // Both components are looked up in the same order: on the enemy, then in its
                // children including inactive ones, then through the named private field via
                // Traverse.
                var navAgent = enemy.GetComponent<EnemyNavMeshAgent>()
                             ?? enemy.GetComponentInChildren<EnemyNavMeshAgent>(true)
                             ?? Traverse.Create(enemy).Field("NavMeshAgent").GetValue<EnemyNavMeshAgent>();
                var stunnedState = enemy.GetComponent<EnemyStateStunned>()
                                 ?? enemy.GetComponentInChildren<EnemyStateStunned>(true)
                                 ?? Traverse.Create(enemy).Field("StateStunned").GetValue<EnemyStateStunned>();
                if (navAgent == null || stunnedState == null || !navAgent.isActiveAndEnabled)
                {
                    Logger.LogDebug("MonsterLure: skipped " + enemy.name + "; no usable navigation or stun component.");
                    continue;
                }

                // Keying by agent instance ID means a second cast on the same monster restarts its
                // pull. The earlier beam is destroyed first so it does not stay in the scene.
                int agentId = navAgent.GetInstanceID();
                if (_activeAttractions.TryGetValue(agentId, out var previous) && previous.Beam != null)
                    Destroy(previous.Beam.gameObject);

                _activeAttractions[agentId] = new AttractionData
                {
                    Enemy = enemy,
                    Agent = navAgent,
                    StunnedState = stunnedState,
                    Destination = targetPoint,
                    PullEndsAt = pullEndsAt,
                    StunSeconds = Mathf.Max(0.1f, _stunDuration.Value),
                    Beam = CreateAttractionBeam(enemy, targetPoint)
                };

                // If SetDestination throws, the entry and its beam are removed, so the monster is
                // neither pulled nor stunned by ProcessAttractions.
                try
                {
                    navAgent.SetDestination(targetPoint);
                    affectedCount++;
                    var pv = enemy.GetComponentInParent<PhotonView>();
                    // A ViewID of 0 is sent when the enemy has no PhotonView. ShowSharedBeam then
                    // draws a beam that does not follow any enemy.
                    MonsterLureOrbSystem.Broadcast("beam",
                        pv?.ViewID ?? 0, enemy.transform.position, targetPoint, Mathf.Max(0.1f, _attractionDuration.Value));
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("MonsterLure: " + enemy.name + " cannot move toward the lure: " + ex.Message);
                    if (_activeAttractions[agentId].Beam != null)
                        Destroy(_activeAttractions[agentId].Beam.gameObject);
                    _activeAttractions.Remove(agentId);
                }
            }

            Logger.LogInfo($"MonsterLure: lure activated at {targetPoint}. Affected monsters: {affectedCount}. Pull: {_attractionDuration.Value:0.0}s; stun: {_stunDuration.Value:0.0}s.");
            if (affectedCount == 0)
                Logger.LogWarning("MonsterLure: no active, unstunned monsters were found within the attraction radius.");
            return true;
        }


        /// <summary>
        /// Shows the target effect and sound at the given point and starts this instance's cooldown
        /// from the given seconds, so the HUD and ActivateLure follow it. No enemies are touched
        /// here.
        /// </summary>
        internal void PlaySharedCast(Vector3 point, float cooldown)
        {
            CreateLureVisual(point);
            SpellAudio.Play(_lureVisual!, "Orb_Spawning_Song", _lureVisual!.transform.position, false, 1f, 0f, 0f);
            PlayComicSound(_boingClip);
            _nextAvailableAt = Time.time + cooldown;
        }

        internal void PlaySharedPop()
        {
            PlayComicSound(_popClip);
        }

        /// <summary>
        /// Non-positive IDs, or IDs that PhotonView.Find cannot resolve, give a static beam.
        /// Parenting it under the current target effect means it is destroyed whenever that effect
        /// is replaced or removed.
        /// </summary>
        internal void ShowSharedBeam(int viewId, Vector3 start, Vector3 end, float duration)
        {
            Enemy? enemy = viewId <= 0
                ? null
                : PhotonView.Find(viewId)?.GetComponentInChildren<Enemy>();
            var beam = CreateAttractionBeam(start, end);
            if (_lureVisual != null) beam.transform.SetParent(_lureVisual.transform);
            StartCoroutine(FollowSharedBeam(beam, enemy, duration));
        }

        /// <summary>
        /// Each frame, the beam start is moved to the enemy while the end stays fixed. The loop
        /// stops early if the beam was already destroyed, because a destroyed Unity object compares
        /// equal to null.
        /// </summary>
        private static IEnumerator FollowSharedBeam(LineRenderer beam, Enemy? enemy, float duration)
        {
            float expires = Time.time + duration;
            while (beam != null && Time.time < expires)
            {
                if (enemy != null)
                    beam.SetPosition(0, enemy.transform.position + Vector3.up * 0.8f);
                yield return null;
            }
            if (beam != null) Destroy(beam.gameObject);
        }

        /// <summary>
        /// Casts a ray through the screen centre. With aim distance 60 and nothing hit, the
        /// fallback point is 60 units ahead. If that point is in mid-air with no NavMesh within 6
        /// units, the method returns false.
        /// </summary>
        private bool TryGetAimPoint(out Vector3 targetPoint)
        {
            targetPoint = Vector3.zero;

            Camera cam = Camera.main;
            if (cam == null) cam = FindObjectOfType<Camera>();
            if (cam == null) return false;

            Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            Vector3 rayPoint = ray.origin + ray.direction * Mathf.Max(1f, _aimDistance.Value);

            // Prefer the visible world surface so the search ring follows the cursor.
            if (Physics.Raycast(ray, out RaycastHit hit, _aimDistance.Value, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore))
            {
                rayPoint = hit.point;
            }

            if (!NavMesh.SamplePosition(rayPoint, out NavMeshHit navHit, 6f, NavMesh.AllAreas))
                return false;

            targetPoint = navHit.position;
            return true;
        }

        /// <summary>
        /// Entries whose enemy, agent or stun state has been destroyed are dropped with their
        /// beams. Entries past their pull end get stunned and are removed even if the stun throws,
        /// so a failing stun is not retried every frame.
        /// </summary>
        private void ProcessAttractions()
        {
            if (_activeAttractions.Count == 0) return;

            _expiredAttractions.Clear();
            bool playedStunSound = false;
            foreach (var kvp in _activeAttractions)
            {
                var attraction = kvp.Value;
                if (attraction.Enemy == null || attraction.Agent == null || attraction.StunnedState == null)
                {
                    if (attraction.Beam != null) Destroy(attraction.Beam.gameObject);
                    _expiredAttractions.Add(kvp.Key);
                    continue;
                }

                if (Time.time < attraction.PullEndsAt) continue;
                try
                {
                    attraction.StunnedState.Set(attraction.StunSeconds);
                    // The pop plays and broadcasts at most once per frame. Several monsters
                    // stunned together give a single sound.
                    if (!playedStunSound)
                    {
                        PlayComicSound(_popClip);
                        MonsterLureOrbSystem.Broadcast("pop");
                        playedStunSound = true;
                    }
                    Logger.LogInfo($"MonsterLure: {attraction.Enemy.name} immobilized for {attraction.StunSeconds:0.0}s.");
                }
                catch (Exception ex)
                {
                    Logger.LogError($"MonsterLure: failed to stun {attraction.Enemy.name}: {ex}");
                }
                if (attraction.Beam != null) Destroy(attraction.Beam.gameObject);
                _expiredAttractions.Add(kvp.Key);
            }

            // Removal happens after the loop, because changing a dictionary during foreach throws.
            foreach (int key in _expiredAttractions) _activeAttractions.Remove(key);
        }

        /// <summary>
        /// Returns true only while the agent's pull window is open. It returns false after the stun
        /// step runs or before any cast.
        /// </summary>
        internal bool IsPullingEnemy(EnemyNavMeshAgent agent)
        {
            return _activeAttractions.TryGetValue(agent.GetInstanceID(), out var attraction) &&
                   attraction.Enemy != null && Time.time < attraction.PullEndsAt;
        }

        /// <summary>
        /// Overwrites the caller's destination with the lure point only during an active pull.
        /// Otherwise the ref value is left unchanged.
        /// </summary>
        internal void RedirectEnemyDestination(EnemyNavMeshAgent agent, ref Vector3 destination)
        {
            if (agent != null && _activeAttractions.TryGetValue(agent.GetInstanceID(), out var attraction) &&
                attraction.Enemy != null && Time.time < attraction.PullEndsAt)
            {
                destination = attraction.Destination;
            }
        }

        private LineRenderer CreateAttractionBeam(Enemy enemy, Vector3 destination)
        {
            return CreateAttractionBeam(enemy.transform.position, destination);
        }

        /// <summary>
        /// A two-point world-space line tapering from 0.065 to 0.015. It uses the shared line
        /// material only when CreateLureVisual has already created one; otherwise the renderer
        /// keeps its default.
        /// </summary>
        private LineRenderer CreateAttractionBeam(Vector3 origin, Vector3 destination)
        {
            var go = new GameObject("MonsterLure_AttractionBeam");

            var beam = go.AddComponent<LineRenderer>();
            beam.useWorldSpace = true;
            beam.positionCount = 2;
            beam.startWidth = 0.065f;
            beam.endWidth = 0.015f;
            beam.startColor = new Color(0.2f, 0.95f, 1f, 0.65f);
            beam.endColor = new Color(0.1f, 0.6f, 1f, 0.9f);
            if (_lineMaterial != null) beam.material = _lineMaterial;
            beam.SetPosition(0, origin + Vector3.up * 0.8f);
            beam.SetPosition(1, destination + Vector3.up * 0.65f);
            go.AddComponent<OrbSpellCable>();
            return beam;
        }

        /// <summary>
        /// Lifetime is the pull plus the stun, both clamped to at least 0.1 s. With the defaults,
        /// 2.5 + 5 gives 7.5 s.
        /// </summary>
        private void CreateLureVisual(Vector3 position)
        {
            if (_lureVisual != null) Destroy(_lureVisual);

            _lureVisual = new GameObject("MonsterLure_TargetEffect");
            _lureVisual.transform.position = position + Vector3.up * 0.08f;
            _visualExpiresAt = Time.time + Mathf.Max(0.1f, _attractionDuration.Value) + Mathf.Max(0.1f, _stunDuration.Value);

            // Shader.Find returns null for missing shaders, so the first available shader in this
            // chain is used.
            Shader? visualShader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Sprites/Default");

            // The materials are built only once. Later casts reuse them, even if the shader lookup
            // would now give something different.
            if (visualShader != null && _visualMaterial == null)
            {
                _visualMaterial = new Material(visualShader);
                _visualMaterial.color = new Color(0.12f, 0.85f, 1f, 1f);
                // Emission is set only when the chosen shader exposes the property.
                // Sprites/Default does not, so it gets plain color.
                if (_visualMaterial.HasProperty("_EmissionColor"))
                {
                    _visualMaterial.EnableKeyword("_EMISSION");
                    _visualMaterial.SetColor("_EmissionColor", new Color(0.05f, 0.7f, 1f, 1f) * 2f);
                }
            }

            var lineShader = Shader.Find("Sprites/Default") ?? visualShader;
            if (lineShader != null && _lineMaterial == null)
            {
                _lineMaterial = new Material(lineShader);
                _lineMaterial.color = new Color(0.2f, 0.9f, 1f, 0.95f);
            }

            // When the orb system supplies a spell orb and a line material exists, OrbSpellEffect
            // manages the visual. UpdateLureVisual then leaves it alone, and the fallback below is
            // skipped.
            var spellOrb = OrbSystem?.CreateSpellOrb(_lureVisual.transform);
            if (spellOrb != null && _lineMaterial != null)
            {
                var effect = _lureVisual.AddComponent<OrbSpellEffect>();
                effect.Initialize(spellOrb, _visualExpiresAt - Time.time, _lineMaterial);
                return;
            }

            var core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            core.name = "LureCore";
            core.transform.SetParent(_lureVisual.transform, false);
            core.transform.localPosition = Vector3.up * 0.65f;
            core.transform.localScale = Vector3.one * 0.38f;
            var coreCollider = core.GetComponent<Collider>();
            // CreatePrimitive adds a collider. Removing it keeps the sphere from blocking physics
            // or catching later raycasts such as the one in TryGetAimPoint.
            if (coreCollider != null) Destroy(coreCollider);

            var renderer = core.GetComponent<Renderer>();
            if (renderer != null && _visualMaterial != null) renderer.material = _visualMaterial;

            _lureLight = core.AddComponent<Light>();
            _lureLight.type = LightType.Point;
            _lureLight.color = new Color(0.15f, 0.8f, 1f);
            _lureLight.range = 8f;
            _lureLight.intensity = 2.2f;

            // Plane 0 is a flat ring just above the ground. Planes 1 and 2 are vertical rings in
            // the XY and ZY planes, centred on the core's 0.65 height.
            CreateRing(_lureVisual.transform, 1.25f, 0);
            CreateRing(_lureVisual.transform, 0.95f, 1);
            CreateRing(_lureVisual.transform, 0.95f, 2);
        }

        /// <summary>
        /// Local-space coordinates make the rings move with their parent. Dividing by 48 over 49
        /// points makes the last point land on the first, closing the circle even without loop.
        /// </summary>
        private void CreateRing(Transform parent, float radius, int plane)
        {
            var ringGo = new GameObject("LureEnergyNet_Ring");
            ringGo.transform.SetParent(parent, false);

            var ring = ringGo.AddComponent<LineRenderer>();
            ring.useWorldSpace = false;
            ring.loop = true;
            ring.positionCount = 49;
            ring.startWidth = 0.035f;
            ring.endWidth = 0.035f;
            ring.startColor = new Color(0.2f, 0.9f, 1f, 0.95f);
            ring.endColor = new Color(0.2f, 0.9f, 1f, 0.95f);
            if (_lineMaterial != null) ring.material = _lineMaterial;

            for (int i = 0; i < 49; i++)
            {
                float angle = (Mathf.PI * 2f) * i / 48f;
                float a = Mathf.Cos(angle) * radius;
                float b = Mathf.Sin(angle) * radius;
                switch (plane)
                {
                    case 0: ring.SetPosition(i, new Vector3(a, 0.04f, b)); break;
                    case 1: ring.SetPosition(i, new Vector3(a, b + 0.65f, 0f)); break;
                    default: ring.SetPosition(i, new Vector3(0f, b + 0.65f, a)); break;
                }
            }
        }

        /// <summary>
        /// Animates and expires only the fallback sphere visual. The core scale pulses between
        /// about 0.334 and 0.426 (0.38 ± 12%), and the light between 1.3 and 2.7.
        /// </summary>
        private void UpdateLureVisual()
        {
            if (_lureVisual == null || _lureVisual.GetComponent<OrbSpellEffect>() != null) return;

            if (Time.time >= _visualExpiresAt)
            {
                Destroy(_lureVisual);
                _lureVisual = null;
                _lureLight = null;
                return;
            }

            float pulse = 1f + Mathf.Sin(Time.time * 6f) * 0.12f;
            if (_lureLight != null) _lureLight.intensity = 2f + Mathf.Sin(Time.time * 5f) * 0.7f;

            Transform? core = _lureVisual.transform.Find("LureCore");
            if (core != null) core.localScale = Vector3.one * (0.38f * pulse);
        }

        /// <summary>
        /// The source is fully 2D (spatialBlend 0), so the comic sounds play at the same loudness
        /// wherever the lure is.
        /// </summary>
        private void InitializeComicAudio()
        {
            try
            {
                _comicAudioSource = gameObject.AddComponent<AudioSource>();
                _comicAudioSource.playOnAwake = false;
                _comicAudioSource.spatialBlend = 0f;
                _comicAudioSource.loop = false;
                _comicAudioSource.volume = 1f;

                _boingClip = CreateCartoonSound("MonsterLure_CartoonBoing", 0.67f, false);
                _popClip   = CreateCartoonSound("MonsterLure_CartoonPop", 0.23f, true);
                Logger.LogInfo("MonsterLure: cartoon BOING and PLOP sounds ready.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("MonsterLure: comic audio unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a mono clip at 22050 Hz. For example, 0.23 s gives ceil(5071.5) = 5072 samples.
        /// Phase is accumulated per sample rather than computed as sin(2πft), so the wave stays
        /// continuous while the pitch changes.
        /// </summary>
        private static AudioClip CreateCartoonSound(string name, float seconds, bool isPop)
        {
            const int frequency = 22050;
            int sampleCount = Mathf.CeilToInt(frequency * seconds);
            var samples = new float[sampleCount];
            double phase = 0d;

            for (int i = 0; i < sampleCount; i++)
            {
                double t = i / (double)frequency;
                double frequencyHz;
                double amplitude;

                if (isPop)
                {
                    // Short comic "plop": a rapid upward pitch slide with soft bounce.
                    frequencyHz = 170d + 510d * Math.Exp(-t * 23d);
                    amplitude = 0.58d * Math.Min(1d, t * 260d) * Math.Exp(-t * 24d);
                }
                else
                {
                    // "BOING": starts low, springs upward quickly, then wobbles while fading.
                    frequencyHz = 190d + 540d * Math.Exp(-t * 13d) +
                                  65d * Math.Exp(-t * 4d) * Math.Sin(2d * Math.PI * 11d * t);
                    amplitude = 0.61d * Math.Min(1d, t * 170d) *
                                Math.Pow(Math.Max(0d, 1d - t / seconds), 1.4d) *
                                Math.Exp(-t * 1.35d);
                }

                phase += 2d * Math.PI * frequencyHz / frequency;
                // Adds a second harmonic at 18% for a brighter tone. The clamp keeps the sum
                // within the valid -1..1 sample range.
                double harmonic = Math.Sin(phase) + 0.18d * Math.Sin(2d * phase);
                samples[i] = Mathf.Clamp((float)(amplitude * harmonic), -1f, 1f);
            }

            var clip = AudioClip.Create(name, sampleCount, 1, frequency, false);
            // If SetData fails, the unused clip is destroyed before the exception propagates to
            // InitializeComicAudio's catch.
            if (!clip.SetData(samples, 0))
            {
                Destroy(clip);
                throw new InvalidOperationException("Unable to initialize audio clip " + name + ".");
            }
            return clip;
        }

        /// <summary>
        /// The final volume is the comic volume times the global spell volume. For example, 0.65 ×
        /// 1 gives 0.65, and any product of 0 skips playback.
        /// </summary>
        private void PlayComicSound(AudioClip? clip)
        {
            if (clip == null || _comicAudioSource == null || !_enableComicSounds.Value) return;
            float volume = Mathf.Clamp01(_comicSoundVolume.Value) * SpellSoundVolume;
            if (volume <= 0f) return;
            _comicAudioSource.PlayOneShot(clip, volume);
        }

        /// <summary>
        /// The roulette and orb message draw every GUI pass. The cooldown panel appears only when
        /// the HUD is enabled, the power is unlocked, and either a cooldown is running or the ready
        /// notice is still showing.
        /// </summary>
        private void OnGUI()
        {
            _auras?.DrawRoulette();
            DrawOrbMessage();
            if (_showCooldownHud == null || !_showCooldownHud.Value) return;
            MonsterLureOrbSystem? orb = OrbSystem;
            if (orb == null || !orb.Unlocked) return;

            float remaining = Mathf.Max(0f, _nextAvailableAt - Time.time);
            bool onCooldown = remaining > 0f;
            bool ready = Time.unscaledTime < _readyNoticeUntil;
            if (!onCooldown && !ready) return;

            // Styles are created here rather than in Awake because GUI.skin is only usable inside
            // OnGUI. Font sizes are recomputed each call to follow resolution, for example 1080 /
            // 66 rounds to 16.
            if (_hudTextStyle == null)
            {
                _hudTextStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    wordWrap = false
                };
                _hudTextStyle.normal.textColor = new Color(0.86f, 0.98f, 1f);
            }
            if (_hudHintStyle == null)
            {
                _hudHintStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Normal,
                    wordWrap = false
                };
                _hudHintStyle.normal.textColor = new Color(0.64f, 0.87f, 0.94f);
            }
            _hudTextStyle.fontSize = Mathf.RoundToInt(Mathf.Clamp(Screen.height / 66f, 12f, 19f));
            _hudHintStyle.fontSize = Mathf.RoundToInt(Mathf.Clamp(Screen.height / 91f, 10f, 14f));

            float width = Mathf.Min(330f, Screen.width - 20f);
            float height = 65f;
            float x = (Screen.width - width) * 0.5f;
            // The panel sits at 72% of screen height but is pushed up so its 65 px stay at least
            // 15 px above the bottom.
            float y = Mathf.Min(Screen.height * 0.72f, Screen.height - height - 15f);
            var rect = new Rect(x, y, width, height);
            // Amber marks a key press made during cooldown, for 1.6 s after the attempt. Otherwise
            // the accent is cyan.
            bool failedAttempt = onCooldown && Time.unscaledTime < _cooldownNoticeUntil;
            var accent = failedAttempt
                ? new Color(1f, 0.73f, 0.30f, 0.95f)
                : new Color(0.2f, 0.84f, 1f, 0.95f);

            Color oldColor = GUI.color;
            try
            {
                GUI.color = new Color(0.025f, 0.08f, 0.13f, 0.79f);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = accent;
                GUI.DrawTexture(new Rect(x, y, width, 2f), Texture2D.whiteTexture);
                GUI.color = Color.white;

                string title = onCooldown
                    ? failedAttempt
                        ? $"MonsterLure indisponible : {remaining:0.0} s"
                        : $"MonsterLure : {remaining:0.0} s"
                    : "MonsterLure pret !";
                GUI.Label(new Rect(x + 8f, y + 5f, width - 16f, 25f), title, _hudTextStyle);

                string hint = onCooldown
                    ? failedAttempt ? "Patiente avant de relancer" : "Recharge en cours"
                    : "Capacite disponible";
                GUI.Label(new Rect(x + 8f, y + 28f, width - 16f, 18f), hint, _hudHintStyle);

                // With an 8 s cooldown and 2 s remaining, progress is 0.75. The 0.01 floor avoids
                // dividing by zero when the setting is 0, and the clamp covers a mismatch between
                // the current setting and the cooldown actually started.
                float progress = onCooldown
                    ? 1f - remaining / Mathf.Max(0.01f, _cooldown.Value)
                    : 1f;
                progress = Mathf.Clamp01(progress);

                GUI.color = new Color(0.16f, 0.29f, 0.36f, 0.9f);
                GUI.DrawTexture(new Rect(x + 13f, y + height - 12f, width - 26f, 5f), Texture2D.whiteTexture);
                if (progress > 0f)
                {
                    GUI.color = accent;
                    GUI.DrawTexture(new Rect(x + 13f, y + height - 12f, (width - 26f) * progress, 5f), Texture2D.whiteTexture);
                }
            }
            finally
            {
                // Restoring GUI.color in finally keeps a tinted color from leaking into other GUI
                // drawn later in the frame.
                GUI.color = oldColor;
            }
        }

        /// <summary>
        /// Messages are ranked: holding the orb before absorbing it, then the unlock toast, then
        /// the locked toast. Nothing is drawn without an active PlayerController.
        /// </summary>
        private void DrawOrbMessage()
        {
            if (PlayerController.instance == null || !PlayerController.instance.isActiveAndEnabled) return;
            string? message = null;
            if (OrbSystem != null && OrbSystem.HoldingOrb && !OrbSystem.Unlocked)
                message = "ORBE RARE — E : absorber le pouvoir  |  Extraire : 5 000 $";
            else if (Time.unscaledTime < _powerToastUntil)
                message = "MONSTERLURE DEBLOQUE !  [" + CurrentKey + "] : lancer le filet (jusqu'a la fin du niveau)";
            else if (Time.unscaledTime < _lockedToastUntil)
                message = "Pouvoir verrouille — Trouve et absorbe l'orbe rare !";
            if (message == null) return;

            // A single compact dark plate with a cyan accent keeps the message readable
            // without hiding the HUD or combat area.
            Color oldColor = GUI.color;
            float width = Mathf.Min(Screen.width - 24f, 610f);
            var rect = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.79f, width, 42f);
            GUI.color = new Color(0.02f, 0.09f, 0.14f, 0.84f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = new Color(0.38f, 0.9f, 1f, 1f);
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 2f), Texture2D.whiteTexture);
            GUI.color = Color.white;

            if (_orbToastStyle == null)
            {
                _orbToastStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true,
                };
                _orbToastStyle.normal.textColor = new Color(0.83f, 0.98f, 1f);
            }

            // Scaled with screen height and clamped to 11..17. For example, 1080 / 80 = 13.5
            // rounds to 14.
            _orbToastStyle.fontSize = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 80f), 11, 17);
            GUI.Label(new Rect(rect.x + 7f, rect.y + 2f, rect.width - 14f, rect.height - 4f), message, _orbToastStyle);
            GUI.color = oldColor;

        }

        /// <summary>
        /// Releases the generated clips, materials, target effect and beams, which are created at
        /// runtime rather than loaded from the scene, and removes the Harmony patches.
        /// </summary>
        private void OnDestroy()
        {
            _auras?.Dispose();
            _maskarn?.Dispose();
            _revenant?.Dispose();
            OrbSystem?.Dispose();
            Unpatch();
            if (_comicAudioSource != null) _comicAudioSource.Stop();
            if (_boingClip != null) Destroy(_boingClip);
            if (_popClip != null) Destroy(_popClip);
            if (_lureVisual != null) Destroy(_lureVisual);
            if (_visualMaterial != null) Destroy(_visualMaterial);
            if (_lineMaterial != null) Destroy(_lineMaterial);
            foreach (var attraction in _activeAttractions.Values)
                if (attraction.Beam != null) Destroy(attraction.Beam.gameObject);
            _activeAttractions.Clear();
        }

        /// <summary>
        /// One pending pull per agent. Destination is the NavMesh-snapped point, PullEndsAt uses
        /// Time.time, and StunSeconds is passed to StunnedState.Set. The beam is owned by the entry
        /// and destroyed whenever the entry is removed.
        /// </summary>
        private sealed class AttractionData
        {
            public Enemy Enemy = null!;
            public EnemyNavMeshAgent Agent = null!;
            public EnemyStateStunned StunnedState = null!;
            public Vector3 Destination;
            public float PullEndsAt;
            public float StunSeconds;
            public LineRenderer? Beam;
        }
    }
}
