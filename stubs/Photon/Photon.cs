// Stand-in for Photon (PUN, Realtime, ExitGames.Client.Photon): not the real network. One process
// holds one room. The host program picks which client it is (SwitchTo), events raised by a client
// are queued per receiver, and Deliver hands the current client's queued events to its listeners;
// so a guest's request reaching the host, and the answer coming back, are two Deliver calls.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out object v) ? v : null; set => base[key] = value; }
    }
    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
        public static readonly SendOptions SendUnreliable = new() { Reliability = false };
    }
    public class EventData
    {
        public byte Code { get; set; }
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }
    public enum EventCaching { DoNotCache }
    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
        public int[] TargetActors { get; set; }
        public EventCaching CachingOption { get; set; }
        public static readonly RaiseEventOptions Default = new();
    }

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public Hashtable CustomProperties { get; } = new();
        public bool IsMasterClient => PhotonNetwork.CurrentRoom?.MasterClientId == ActorNumber;
        public bool IsLocal => PhotonNetwork.LocalPlayer == this;
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
        public override string ToString() => $"#{ActorNumber} '{NickName}'";
    }

    public class Room
    {
        public string Name { get; set; } = "Room";
        public Hashtable CustomProperties { get; } = new();
        public Dictionary<int, Player> Players { get; } = new();
        public int PlayerCount => Players.Count;
        public int MasterClientId { get; set; }
        /// <summary>A null value removes the key, as in the real room.</summary>
        public bool SetCustomProperties(Hashtable changes)
        {
            foreach (var kv in changes) { if (kv.Value == null) CustomProperties.Remove(kv.Key); else CustomProperties[kv.Key] = kv.Value; }
            return true;
        }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Raise(EventData e) => EventReceived?.Invoke(e);
    }

    public interface IOnEventCallback { void OnEvent(EventData photonEvent); }
}

namespace Photon.Pun
{
    public enum ViewSynchronization { Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange }
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)] public sealed class PunRPC : Attribute { }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    /// <summary>The default pool: prefabs come from Resources, instances start inactive.</summary>
    public class DefaultPool : IPunPrefabPool
    {
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabId);
            if (prefab == null) { Debug.LogError("DefaultPool failed to load \"" + prefabId + "\""); return null; }
            bool was = prefab.activeSelf;
            if (was) prefab.SetActive(false);
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (was) prefab.SetActive(true);
            return go;
        }
        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class PhotonView : MonoBehaviour
    {
        public enum ObservableSearch { Manual, AutoFindActive, AutoFindAll }
        static readonly Dictionary<int, PhotonView> _views = new();
        static int _nextSceneId = 1;
        int _viewId;
        public int ViewID
        {
            get => _viewId;
            set { if (_viewId != 0 && _views.TryGetValue(_viewId, out PhotonView v) && v == this) _views.Remove(_viewId); _viewId = value; if (value != 0) _views[value] = this; }
        }
        public int OwnerActorNr { get; set; }
        public Player Owner => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.TryGetValue(OwnerActorNr, out Player p) ? p : null;
        public bool IsMine => OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : PhotonNetwork.LocalPlayer?.ActorNumber == OwnerActorNr;
        public object[] InstantiationData { get; set; }
        public ObservableSearch observableSearch { get; set; }
        public List<Component> ObservedComponents { get; set; } = new();
        public ViewSynchronization Synchronization { get; set; }
        public static PhotonView Find(int viewId) => _views.TryGetValue(viewId, out PhotonView v) && v ? v : null;
        internal static int NextId() { while (_views.ContainsKey(_nextSceneId)) _nextSceneId++; return _nextSceneId++; }
        void Awake() { if (_viewId == 0) ViewID = NextId(); }
        void OnDestroy() { if (_views.TryGetValue(_viewId, out PhotonView v) && ReferenceEquals(v, this)) _views.Remove(_viewId); }
        /// <summary>Runs the [PunRPC] method on this process's copy of the object.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // Only this process's copy runs the method. Others sends nothing, All runs here alone,
            // and MasterClient from a non-master client is dropped, where PUN sends each over the
            // network. Only the first component with the method is called, with extra arguments
            // cut off, whereas PUN calls every component that has it.
            if (target == RpcTarget.Others) return;
            if (target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient) return;
            foreach (MonoBehaviour b in GetComponents<MonoBehaviour>())
            {
                var m = b.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (m != null && m.GetCustomAttributes(typeof(PunRPC), true).Length > 0) { m.Invoke(b, parameters.Take(m.GetParameters().Length).ToArray()); return; }
            }
        }
    }

    public static class PhotonNetwork
    {
        static readonly Dictionary<int, Queue<EventData>> _inbox = new();
        public static LoadBalancingClient NetworkingClient { get; } = new();
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new(1, "Local");
        public static bool InRoom => CurrentRoom != null;
        /// <summary>
        /// Only stored here: unlike PUN, setting it opens no offline room, so InRoom stays false.
        /// </summary>
        public static bool OfflineMode { get; set; }
        /// <summary>
        /// True outside a room, where PUN gives true only in offline mode.
        /// </summary>
        public static bool IsMasterClient => !InRoom || CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player MasterClient => InRoom && CurrentRoom.Players.TryGetValue(CurrentRoom.MasterClientId, out Player p) ? p : null;
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : new[] { LocalPlayer };
        public static Player[] PlayerListOthers => PlayerList.Where(p => p != LocalPlayer).ToArray();
        /// <summary>
        /// Local Unity time, not the server clock that PUN synchronises across clients.
        /// </summary>
        public static double Time => UnityEngine.Time.timeAsDouble;
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        /// <summary>Host side of the stand-in: opens a room with these players; the first is the master client.</summary>
        public static void CreateRoom(params string[] nickNames)
        {
            CurrentRoom = new Room { MasterClientId = 1 };
            for (int i = 0; i < nickNames.Length; i++) CurrentRoom.Players[i + 1] = new Player(i + 1, nickNames[i]);
            LocalPlayer = CurrentRoom.Players[1];
            _inbox.Clear();
        }
        public static void LeaveRoom() { CurrentRoom = null; LocalPlayer = new Player(1, "Local"); _inbox.Clear(); }
        /// <summary>Host side of the stand-in: this process now acts as the client with this actor number.</summary>
        public static void SwitchTo(int actorNumber) => LocalPlayer = CurrentRoom.Players[actorNumber];
        /// <summary>Hands the current client the events queued for it; returns how many.</summary>
        public static int Deliver()
        {
            if (!_inbox.TryGetValue(LocalPlayer.ActorNumber, out Queue<EventData> q)) return 0;
            int n = 0;
            while (q.Count > 0) { NetworkingClient.Raise(q.Dequeue()); n++; }
            return n;
        }
        /// <summary>Events queued for an actor and not yet delivered.</summary>
        public static int Pending(int actorNumber) => _inbox.TryGetValue(actorNumber, out Queue<EventData> q) ? q.Count : 0;

        /// <summary>
        /// The sender's own listeners run inside this call, where PUN dispatches events later from
        /// the network. Other receivers wait in their queues for Deliver.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            options ??= RaiseEventOptions.Default;
            IEnumerable<int> targets = options.TargetActors ?? (options.Receivers switch
            {
                ReceiverGroup.All => CurrentRoom.Players.Keys,
                ReceiverGroup.MasterClient => new[] { CurrentRoom.MasterClientId },
                _ => CurrentRoom.Players.Keys.Where(a => a != LocalPlayer.ActorNumber)
            });
            foreach (int actor in targets.ToList())
            {
                var e = new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent };
                if (actor == LocalPlayer.ActorNumber) { NetworkingClient.Raise(e); continue; }
                if (!_inbox.TryGetValue(actor, out Queue<EventData> q)) _inbox[actor] = q = new Queue<EventData>();
                q.Enqueue(e);
            }
            return true;
        }

        /// <summary>
        /// Spawns even outside a room, where PUN logs an error and returns null.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            Spawn(prefabName, position, rotation, data, LocalPlayer.ActorNumber);
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            IsMasterClient ? Spawn(prefabName, position, rotation, data, 0) : null;
        static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, object[] data, int owner)
        {
            GameObject go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null) return null;
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = PhotonView.NextId(); view.OwnerActorNr = owner; view.InstantiationData = data;
            }
            if (!go.activeSelf) go.SetActive(true);
            return go;
        }
        /// <summary>
        /// Removes only this process's copy, whereas PUN also destroys it on other clients.
        /// </summary>
        public static void Destroy(GameObject go) { if (go != null) PrefabPool.Destroy(go); }
    }
}
