/*
 * Host-side spawner for one roaming enemy per floor, driven by Tick once a floor is generated and
 * in its main state. On each new floor it waits, rolls once, and records the roll in a room
 * property so no other client rolls that floor again. After a winning roll it searches level path
 * points for a navmesh spot near a living player but not beside one, retrying up to five times.
 * The enemy comes from a template built at construction, which a wrapper installed as Photon's
 * prefab pool serves for the prefab key; Dispose removes that wrapper again.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace MonsterLure
{
    internal sealed class RevenantNetwork : IDisposable
    {
        /// <summary>
        /// Sent as the first instantiation data item, followed by the floor key.
        /// </summary>
        internal const string Marker = "MonsterLure.Revenant.2";

        /// <summary>
        /// Prefab id that RevenantPool maps to the template instead of passing it to the wrapped
        /// pool.
        /// </summary>
        private const string PrefabKey = "MonsterLure/Le Revenant";
        /// <summary>
        /// Room property holding the floor key last rolled, so a floor is rolled once even if the
        /// master changes.
        /// </summary>
        private const string RollKey = "MonsterLure.Revenant.Floor";
        private readonly ConfigEntry<bool> _enabled;
        private readonly ConfigEntry<bool> _force;
        private readonly ConfigEntry<int> _chance;
        private readonly GameObject _template;
        private RevenantPool _pool;
        /// <summary>
        /// Floor key seen on the last ready tick; a different value restarts the per-floor
        /// sequence.
        /// </summary>
        private string _floor;
        private bool _rolled;
        /// <summary>
        /// True after a winning roll until a spawn point is used or five searches fail.
        /// </summary>
        private bool _waitingForPoint;
        private float _nextAttempt;
        private int _attempts;

        internal RevenantNetwork(MonsterLure plugin)
        {
            _enabled = plugin.Config.Bind("Revenant", "Enabled", true, "Autorise l’apparition du Revenant. Réglage de l’hôte.");
            _force = plugin.Config.Bind("Revenant", "ForceSpawnForTesting", false, "Tente une apparition à chaque étage. Réglage de l’hôte.");
            // With N = 5 the roll wins when Random.Range(0, 5) yields 0, one value out of 0 to 4,
            // so 20 %; N = 1 always wins.
            _chance = plugin.Config.Bind("Revenant", "OneChanceIn", 5, new ConfigDescription("Une chance sur N par étage.", new AcceptableValueRange<int>(1, 100)));
            _template = RevenantFactory.CreateTemplate();
            // Installed at once so Photon instantiations of the prefab key resolve even before the
            // first Tick.
            EnsurePool();
            SceneManager.activeSceneChanged += SceneChanged;
        }

        /// <summary>
        /// Completed-level count plus level name, such as "2/" followed by the name, so the same
        /// map met twice in a run still gives distinct keys; null outside a run level.
        /// </summary>
        internal static string CurrentFloor => RunManager.instance != null && RunManager.instance.levelCurrent != null && SemiFunc.RunIsLevel()
            ? RunManager.instance.levelsCompleted + "/" + RunManager.instance.levelCurrent.name
            : null;

        internal static bool LevelReady => CurrentFloor != null && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated &&
            GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main;

        /// <summary>
        /// If another component has replaced the pool since, a new wrapper is built around the
        /// replacement, so both stay reachable.
        /// </summary>
        private void EnsurePool()
        {
            if (_pool != null && PhotonNetwork.PrefabPool == _pool) return;
            _pool = new RevenantPool(PhotonNetwork.PrefabPool, _template);
            PhotonNetwork.PrefabPool = _pool;
        }

        internal void Tick()
        {
            // Rechecked on every tick because the pool can be swapped at any time.
            EnsurePool();
            if (!LevelReady || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            string floor = CurrentFloor;
            // New floor: reset the roll and wait 3 s before the first attempt.
            if (_floor != floor) { _floor = floor; _rolled = false; _waitingForPoint = false; _nextAttempt = Time.time + 3f; }
            if (!_enabled.Value || Time.time < _nextAttempt) return;

            if (!_rolled)
            {
                _rolled = true;
                // This floor was already rolled, for instance by a previous master, so it is not
                // rolled again.
                if (PhotonNetwork.InRoom && Equals(PhotonNetwork.CurrentRoom.CustomProperties[RollKey], floor)) return;
                if (RevenantActorMarker.ExistsOn(floor)) return;

                if (PhotonNetwork.InRoom)
                    PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RollKey, floor } });
                _waitingForPoint = _force.Value || UnityEngine.Random.Range(0, _chance.Value) == 0;
                _attempts = 0;
            }

            if (!_waitingForPoint) return;
            _nextAttempt = Time.time + 4f;
            // A failed search retries 4 s later. Failures raise _attempts from 1 to 4 and return;
            // the fifth makes it 5, falls through, stops the search and logs the warning.
            if (!TrySpawn(floor) && ++_attempts < 5) return;
            _waitingForPoint = false;
            if (_attempts == 5) MonsterLure.Logger.LogWarning("Revenant : aucun point d’apparition adapté sur cet étage.");
        }

        private bool TrySpawn(string floor)
        {
            List<LevelPoint> points = LevelGenerator.Instance.LevelPathPoints;
            if (points == null || points.Count == 0) return false;
            List<PlayerAvatar> players = SemiFunc.PlayerGetList();
            if (!players.Exists(p => p != null && !p.deadSet)) return false;

            // Starting at a random index and wrapping around visits each point once: 10 points
            // with offset 7 are checked as 7, 8, 9, 0, and so on up to 6.
            int offset = UnityEngine.Random.Range(0, points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                LevelPoint point = points[(offset + i) % points.Count];
                if (point == null || point.Room != null && point.Room.Truck) continue;
                // Snaps to the navmesh within 1.5 units; points with no navmesh nearby are
                // skipped.
                if (!NavMesh.SamplePosition(point.transform.position, out NavMeshHit hit, 1.5f, NavMesh.AllAreas)) continue;

                // Squared distances avoid square roots: 64 is 8 units and 2025 is 45 units. A
                // point qualifies when some living player is within 45 units and none is within 8.
                bool near = false, tooClose = false;
                foreach (PlayerAvatar player in players)
                {
                    if (player == null || player.deadSet) continue;
                    float sqr = (player.transform.position - hit.position).sqrMagnitude;
                    if (sqr < 64f) { tooClose = true; break; }
                    if (sqr < 2025f) near = true;
                }
                if (!near || tooClose) continue;

                try
                {
                    // In a room the object is created as a room object through the prefab pool,
                    // with the marker and floor as data. Offline the template is cloned directly,
                    // then tagged and activated here.
                    GameObject actor = PhotonNetwork.InRoom
                        ? PhotonNetwork.InstantiateRoomObject(PrefabKey, hit.position, point.transform.rotation, 0, new object[] { Marker, floor })
                        : UnityEngine.Object.Instantiate(_template, hit.position, point.transform.rotation);
                    if (!PhotonNetwork.InRoom)
                    {
                        actor.GetComponent<RevenantActorMarker>().Floor = floor;
                        actor.SetActive(true);
                    }
                    if (actor != null) MonsterLure.Logger.LogInfo("Revenant : ennemi indépendant créé, 650 PV.");
                    else MonsterLure.Logger.LogWarning("Revenant : l’apparition réseau a échoué.");
                }
                catch (Exception error) { MonsterLure.Logger.LogError("Revenant : apparition interrompue. " + error.GetBaseException().Message); }
                // Returns true once a qualifying point has been used, even if creation threw, so
                // Tick stops searching.
                return true;
            }
            return false;
        }

        private void SceneChanged(Scene oldScene, Scene newScene)
        {
            // Passes false, where Dispose passes true.
            RevenantActorMarker.RemoveActivated(false);
            _floor = null; _rolled = false; _waitingForPoint = false;
        }

        public void Dispose()
        {
            SceneManager.activeSceneChanged -= SceneChanged;
            RevenantActorMarker.RemoveActivated(true);
            // Restores the previous pool only if the wrapper is still installed, leaving any later
            // replacement in place.
            if (_pool != null && PhotonNetwork.PrefabPool == _pool) PhotonNetwork.PrefabPool = _pool.Inner;
            UnityEngine.Object.Destroy(_template);
        }

        private sealed class RevenantPool : IPunPrefabPool
        {
            private readonly GameObject _template;
            internal IPunPrefabPool Inner { get; }
            internal RevenantPool(IPunPrefabPool inner, GameObject template) { Inner = inner; _template = template; }
            /// <summary>
            /// Only the prefab key is served from the template, and only while the template exists;
            /// every other id goes to the wrapped pool.
            /// </summary>
            public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
                => prefabId == PrefabKey && _template != null ? UnityEngine.Object.Instantiate(_template, position, rotation) : Inner.Instantiate(prefabId, position, rotation);
            public void Destroy(GameObject gameObject)
            {
                // Objects carrying the marker are destroyed directly rather than handed back to
                // the wrapped pool.
                if (gameObject.GetComponent<RevenantActorMarker>() != null) UnityEngine.Object.Destroy(gameObject);
                else Inner.Destroy(gameObject);
            }
        }
    }
}
