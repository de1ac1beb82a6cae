/*
 * Gives each player a random colour aura per floor, shares the assignment through one Photon room
 * property and draws a halo on every player. The master client, or the single player, rolls auras
 * when a floor first becomes ready and again for players who appear later. It publishes floor key,
 * player ids, aura indices and chest state, while other clients load that snapshot and keep
 * re-reading it. Each throttled Tick works out which auras living players hold, lets AuraRules
 * derive team links, advances the bonus chest and ticks AuraGameplay, which reads Active, Linked
 * and Amount back. Scene changes and leaving a level clear all of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MonsterLure
{
    internal sealed class TeamAuras : IDisposable
    {
        /// <summary>
        /// Room property holding the published snapshot; the master removes it outside levels.
        /// </summary>
        private const string RoomKey = "MonsterLure.Auras.v1";
        /// <summary>
        /// Set by the constructor and cleared by Dispose.
        /// </summary>
        internal static TeamAuras Current;

        internal RainbowChestState ChestState => _chestState;
        internal AuraGameplay Gameplay => _gameplay;
        /// <summary>
        /// Names and Colors are parallel, 16 entries each, indexed by aura number. Names.Length
        /// bounds the random rolls and the validation of received snapshots.
        /// </summary>
        internal static readonly string[] Names = {
            "Rouge", "Orange", "Jaune", "Verte", "Bleue", "Violette", "Rose",
            "Blanche", "Turquoise", "Indigo", "Dorée", "Argentée", "Marron",
            "Grise", "Noire", "Arc-en-ciel" };
        internal static readonly Color[] Colors = {
            new Color(1f, .12f, .08f), new Color(1f, .40f, .05f),
            new Color(1f, .9f, .1f), new Color(.10f, 1f, .35f),
            new Color(.10f, .4f, 1f), new Color(.7f, .10f, 1f),
            new Color(1f, .30f, .65f), Color.white,
            new Color(.1f, 1f, .9f), new Color(.3f, .2f, 1f),
            new Color(1f, .7f, .1f), new Color(.75f, .85f, 1f),
            new Color(.6f, .3f, .12f), new Color(.5f, .55f, .6f),
            new Color(.2f, .1f, .3f), Color.white };

        /// <summary>
        /// Player id to aura index, where the player id is the PhotonView id, or 1 offline.
        /// </summary>
        private readonly Dictionary<int, int> _assignments = new Dictionary<int, int>();
        /// <summary>
        /// One halo per player id, rebuilt when it is missing, destroyed or showing another aura.
        /// </summary>
        private readonly Dictionary<int, AuraHalo> _halos = new Dictionary<int, AuraHalo>();
        /// <summary>
        /// Indexed by aura number, sized to the 16 names. _active marks auras held by living
        /// players; _links is filled by AuraRules.UpdateTeamLinks.
        /// </summary>
        private readonly bool[] _active = new bool[AuraRules.Count];
        private readonly bool[] _links = new bool[AuraRules.Count];
        private readonly AuraGameplay _gameplay = new AuraGameplay();
        private float _nextTick;
        /// <summary>
        /// -1 until the level is ready, then the moment 2 s later when aura work begins.
        /// </summary>
        private float _readyAt = -1f;
        /// <summary>
        /// When the local aura is revealed, 4 s after it is first known.
        /// </summary>
        private float _revealAt = -1f;
        private int _localAura = -1;
        /// <summary>
        /// Floor key in the same form as RevenantNetwork.CurrentFloor.
        /// </summary>
        private string _level = "";
        /// <summary>
        /// True once assignments have come from a valid snapshot or a local roll for this floor.
        /// </summary>
        private bool _loaded;
        private readonly AuraRoulette _roulette = new AuraRoulette();
        private RainbowChestState _chestState = RainbowChestState.Waiting;
        private float _nextChestAttempt;
        private int _chestAttempts;
        /// <summary>
        /// Tracks master status across ticks, so becoming master delays the first chest attempt.
        /// </summary>
        private bool _wasChestMaster;
        private readonly ConfigEntry<string> _panelStyle;
        /// <summary>
        /// Quality the current halos were built with; a change forces a rebuild.
        /// </summary>
        private AuraQuality _visualQuality;

        internal TeamAuras()
        {
            AuraVisualSettings.Initialize(MonsterLure.Instance.Config);
            _visualQuality = AuraVisualSettings.Quality;
            _panelStyle = MonsterLure.Instance.Config.Bind("Interface", "AuraPanelStyle", "Discret",
                new ConfigDescription("Affichage local des effets d'aura : Complet, Discret, Sans fond ou Masque. Modifiable pendant la partie.",
                    new AcceptableValueList<string>("Complet", "Discret", "Sans fond", "Masque")));
            Current = this;
            SceneManager.activeSceneChanged += SceneChanged;
        }
        private void SceneChanged(Scene previous, Scene next) => Clear();

        /// <summary>
        /// Resets every per-floor field, so the next floor starts unloaded with the chest Waiting.
        /// </summary>
        private void Clear()
        {
            foreach (AuraHalo halo in _halos.Values) if (halo != null) UnityEngine.Object.Destroy(halo.gameObject);
            _halos.Clear();
            _assignments.Clear();
            Array.Clear(_active, 0, _active.Length);
            Array.Clear(_links, 0, _links.Length);
            _gameplay.Clear();
            _readyAt = _revealAt = -1f; _localAura = -1; _loaded = false; _level = "";
            _chestState = RainbowChestState.Waiting; _nextChestAttempt = 0f; _chestAttempts = 0; _wasChestMaster = false;
        }

        /// <summary>
        /// Requires loaded assignments, a living holder of the aura and the main game state, so
        /// effects stop between floors.
        /// </summary>
        internal bool Active(int aura) => _loaded && _active[aura] && SemiFunc.RunIsLevel()
            && GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main;

        internal bool Linked(int aura) => Active(aura) && _links[aura];

        /// <summary>
        /// Zero when inactive; otherwise AuraRules decides, given whether the aura is linked.
        /// </summary>
        internal float Amount(int aura) => !Active(aura) ? 0f : AuraRules.Amount(aura, Linked(aura));

        private static int PlayerId(PlayerAvatar player) =>
            SemiFunc.IsMultiplayer() ? player.photonView.ViewID : 1;

        internal void Tick()
        {
            // Runs at most every 0.25 s of unscaled time, whatever the time scale.
            if (Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 0.25f;
            if (_visualQuality != AuraVisualSettings.Quality)
            {
                // SetActive(false) hides the halo at once, because Destroy only takes effect at
                // the end of the frame. The loop further down recreates the missing halos at the
                // new quality.
                foreach (AuraHalo halo in _halos.Values)
                    if (halo != null)
                    { halo.gameObject.SetActive(false); UnityEngine.Object.Destroy(halo.gameObject); }
                _halos.Clear();
                _visualQuality = AuraVisualSettings.Quality;
            }
            if (RunManager.instance == null || !SemiFunc.RunIsLevel())
            {
                // Outside a level, local state is dropped and the master deletes the room snapshot
                // by setting it to null, so a stale floor cannot be loaded.
                if (_loaded) Clear();
                if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient &&
                    PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(RoomKey))
                    PhotonNetwork.CurrentRoom.SetCustomProperties(
                        new Hashtable { { RoomKey, null } });
                return;
            }
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated ||
                GameDirector.instance == null || GameDirector.instance.currentState !=
                    GameDirector.gameState.Main) return;
            // A 2 s delay counted from the first ready tick; Clear resets it for each floor.
            if (_readyAt < 0f) _readyAt = Time.unscaledTime + 2f;
            if (Time.unscaledTime < _readyAt) return;
            _level = RunManager.instance.levelsCompleted + "/" + RunManager.instance.levelCurrent.name;
            List<PlayerAvatar> players = SemiFunc.PlayerGetList().Where(p => p != null).ToList();
            if (players.Count == 0) return;

            if (!_loaded)
            {
                object[] shared = PhotonNetwork.InRoom
                    ? PhotonNetwork.CurrentRoom.CustomProperties[RoomKey] as object[] : null;
                // The snapshot is accepted only for this floor key, with id and aura arrays of
                // equal length and every aura from 0 to 15. Anything else counts as absent.
                if (shared != null && shared.Length >= 3 && shared[0] is string level && level == _level &&
                    shared[1] is int[] ids && shared[2] is int[] values && ids.Length == values.Length &&
                    values.All(a => a >= 0 && a < Names.Length))
                {
                    for (int i = 0; i < ids.Length; i++) _assignments[ids[i]] = values[i];
                    _loaded = true;
                    ReadChestState(shared);
                }
                else if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    foreach (PlayerAvatar player in players)
                        _assignments[PlayerId(player)] = UnityEngine.Random.Range(0, Names.Length);
                    _loaded = true;
                    Publish();
                }
            }
            if (!_loaded) return;
            // Non-master clients re-read the snapshot on every tick, so auras the master adds
            // later and chest updates reach them. Entries are merged, never removed.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                object[] synced = PhotonNetwork.CurrentRoom.CustomProperties[RoomKey] as object[];
                if (synced != null && synced.Length >= 3 && synced[0] is string floor && floor == _level &&
                    synced[1] is int[] ids && synced[2] is int[] values && ids.Length == values.Length &&
                    values.All(a => a >= 0 && a < Names.Length))
                {
                    for (int i = 0; i < ids.Length; i++) _assignments[ids[i]] = values[i];
                    ReadChestState(synced);
                }
            }

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                bool changed = false;
                // Players first seen after the initial roll get an aura here; Publish runs only if
                // something was added.
                foreach (PlayerAvatar player in players)
                    if (!_assignments.ContainsKey(PlayerId(player)))
                    {
                        _assignments[PlayerId(player)] = UnityEngine.Random.Range(0, Names.Length);
                        changed = true;
                    }
                if (changed) Publish();
            }

            foreach (PlayerAvatar player in players)
            {
                int id = PlayerId(player);
                if (!_assignments.TryGetValue(id, out int aura)) continue;
                if (player == PlayerAvatar.instance && _localAura != aura)
                {
                    // The first known aura schedules the reveal 4 s later; later changes are only
                    // logged.
                    if (_localAura < 0) _revealAt = Time.unscaledTime + 4f;
                    _localAura = aura;
                    MonsterLure.Logger.LogInfo("Aura de cet étage: " + Names[aura]);
                }
                // When the aura differs, a new halo object parented to the player replaces the old
                // one.
                if (!_halos.TryGetValue(id, out AuraHalo halo) || halo == null || halo.Aura != aura)
                {
                    if (halo != null)
                    { halo.gameObject.SetActive(false); UnityEngine.Object.Destroy(halo.gameObject); }
                    GameObject effect = new GameObject("Aura " + Names[aura]);
                    effect.transform.SetParent(player.transform, false);
                    halo = effect.AddComponent<AuraHalo>();
                    halo.Initialize(aura, player);
                    _halos[id] = halo;
                }
            }
            // Rebuilt from scratch so auras of dead players drop out: two living players with aura
            // 3 and a dead one with aura 5 leave only index 3 set.
            Array.Clear(_active, 0, _active.Length);
            List<PlayerAvatar> alive = players.Where(p => !p.deadSet && _assignments.ContainsKey(PlayerId(p))).ToList();
            foreach (PlayerAvatar player in alive) _active[_assignments[PlayerId(player)]] = true;
            AuraRules.UpdateTeamLinks(_active, _links);
            TickChest(alive);
            _gameplay.Tick(this);
        }

        /// <summary>
        /// Offline nothing is published. Keys and values come from the same dictionary, so the two
        /// arrays line up pair by pair.
        /// </summary>
        private void Publish()
        {
            if (PhotonNetwork.InRoom)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RoomKey,
                    new object[] { _level, _assignments.Keys.ToArray(), _assignments.Values.ToArray(), (int)_chestState } } });
        }

        /// <summary>
        /// Missing or out-of-range chest fields read as Absent. A local Created state is never
        /// replaced, so a chest that exists cannot be rolled again.
        /// </summary>
        private void ReadChestState(object[] snapshot)
        {
            RainbowChestState received = snapshot.Length > 3 && snapshot[3] is int state && state >= 0 && state <= 3
                ? (RainbowChestState)state : RainbowChestState.Absent;
            if (_chestState != RainbowChestState.Created) _chestState = received;
        }

        internal void RecordBonusChest(string level)
        {
            // Acts only for the current floor, and only once.
            if (level != _level || _chestState == RainbowChestState.Created) return;
            _chestState = RainbowChestState.Created;
            if (SemiFunc.IsMasterClientOrSingleplayer()) Publish();
            MonsterLure.Logger.LogInfo("Arc-en-ciel : coffre bonus partagé créé ; extraction supplémentaire autorisée pour toute l'équipe.");
        }

        private void TickChest(List<PlayerAvatar> alive)
        {
            bool master = SemiFunc.IsMasterClientOrSingleplayer();
            // On becoming master, including the first tick as master, spawn attempts wait 2 s.
            if (master && !_wasChestMaster) _nextChestAttempt = Time.time + 2f;
            _wasChestMaster = master;
            if (!master) return;
            // The chest is rolled once per floor, on the first tick the rainbow aura is active,
            // and the result is published at once.
            if (_chestState == RainbowChestState.Waiting && _active[(int)AuraKind.Arcenciel])
            {
                _chestState = RainbowChestRules.Roll(_chestState, true, UnityEngine.Random.value);
                Publish();
                MonsterLure.Logger.LogInfo("Arc-en-ciel : tirage supplémentaire d'équipe à 5 % : " + _chestState);
            }
            // Only a Pending state leads to spawning, at most once every 5 s.
            if (_chestState != RainbowChestState.Pending || Time.time < _nextChestAttempt) return;
            _nextChestAttempt = Time.time + 5f;
            if (PhotonNetwork.InRoom)
            {
                object[] synced = PhotonNetwork.CurrentRoom.CustomProperties[RoomKey] as object[];
                if (synced == null || synced.Length < 4 || !(synced[0] is string floor) || floor != _level ||
                    !(synced[3] is int state) || state != (int)RainbowChestState.Pending) return;
            }
            // A bonus chest already present for this floor counts as created, which prevents a
            // second one after a master change.
            foreach (CosmeticWorldObject item in UnityEngine.Object.FindObjectsOfType<CosmeticWorldObject>())
                if (RainbowChestDrop.IsBonus(item, out string bonusLevel) && bonusLevel == _level)
                {
                    RecordBonusChest(_level);
                    return;
                }
            if (RainbowChestDrop.TrySpawn(alive, _level))
            {
                RecordBonusChest(_level);
                return;
            }
            // The post-increment warns on attempts 0, 6, 12 and so on, about once every 30 s at 5
            // s spacing.
            if (_chestAttempts++ % 6 == 0) MonsterLure.Logger.LogWarning("Arc-en-ciel : tirage gagné conservé, nouvelle tentative d'apparition dans 5 secondes.");
        }

        internal void DrawRoulette()
        {
            _roulette.Draw(_localAura, _revealAt);
            _gameplay.Draw(this);
            // The status panel is skipped in "Masque" style, before the reveal time, before auras
            // are loaded and outside levels.
            if (_panelStyle.Value != "Masque" && _loaded && _localAura >= 0 && Time.unscaledTime >= _revealAt && SemiFunc.RunIsLevel())
                _roulette.DrawStatus(_localAura, _active, _links,
                    PlayerAvatar.instance != null && PlayerAvatar.instance.deadSet, _panelStyle.Value);
        }

        public void Dispose()
        {
            SceneManager.activeSceneChanged -= SceneChanged;
            Clear();
            _roulette.Dispose();
            Current = null;
        }

    }
}
