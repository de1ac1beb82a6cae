/*
 * Turns at most one valuable per level into a magic orb and keeps the orb and the cursed web in
 * sync between host and guests. Assets come from a bundle file stored beside the plugin assembly.
 * After the host's SetupHost coroutine finishes, the host rolls a 1-in-50 chance (or a forced
 * spawn) and picks an eligible valuable. It hides that valuable's renderers and parents an
 * animated orb overlay to it. Guests learn the orb and web PhotonView IDs through one custom
 * Photon event, then poll for those views and attach the same visuals locally. Pressing E while
 * holding the orb destroys it natively and unlocks the power; a guest asks the host, which checks
 * the grab and broadcasts "grant", and every scene change clears all per-level state.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace MonsterLure
{
    /// <summary>
    /// Lazily opens one asset bundle and caches it after the first successful open. A missing or
    /// invalid file throws on every call, and the open is retried next time because _bundle stays
    /// null.
    /// </summary>
    internal static class MonsterLureContent
    {
        internal const string BundleName = "monsterlure.assets.bundle";
        static AssetBundle _bundle;

        internal static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (_bundle == null)
            {
                string folder = Path.GetDirectoryName(typeof(MonsterLure).Assembly.Location);
                _bundle = AssetBundle.LoadFromFile(Path.Combine(folder, BundleName));
            }
            if (_bundle == null) throw new InvalidOperationException("MonsterLure: missing or invalid " + BundleName);
            T asset = _bundle.LoadAsset<T>(path);
            // Missing assets throw instead of returning null, so callers either catch the error
            // (LoadVisual) or fail outright (the constructor).
            if (asset == null) throw new InvalidOperationException("MonsterLure asset missing: " + path);
            return asset;
        }
    }


    internal sealed class MonsterLureOrbSystem
    {
        /// <summary>
        /// Random.Range(0, 50) on ints yields 0 through 49, so exactly one value in 50 spawns the
        /// orb.
        /// </summary>
        const int SpawnDenominator = 50;
        const int OrbValue = 5000;
        const string VisualFolder = "Assets/MonsterLure/";

        /// <summary>
        /// Reads the private "dead" flag, which ConsumeOrb checks both before and after destroying
        /// the object.
        /// </summary>
        static readonly AccessTools.FieldRef<PhysGrabObject, bool> GrabDead =
            AccessTools.FieldRefAccess<PhysGrabObject, bool>("dead");

        /// <summary>
        /// Prefers the two-bool overload and falls back to the one-bool overload; null if neither
        /// exists, which ConsumeOrb checks before invoking.
        /// </summary>
        static readonly MethodInfo DestroyNative =
            AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "DestroyObject",
                new Type[] { typeof(bool), typeof(bool) })
            ?? AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "DestroyObject", new Type[] { typeof(bool) });

        readonly CursedWeb _web;
        readonly MonsterLure _plugin;
        readonly Func<bool> _forceSpawn;
        GameObject _visualPrefab;
        AnimationClip _rings;
        ValuableObject _valuable;
        PhysGrabObject _grab;
        PhysGrabObjectImpactDetector _impact;
        GameObject _overlay;
        GameObject _testMarker;
        /// <summary>
        /// Limits the spawn roll to once per level; ResetLevel clears it.
        /// </summary>
        bool _rolled;
        /// <summary>
        /// A view ID of 0 means none is known yet. _renderedWebView records which web view already
        /// has its visual, so that visual is attached only once.
        /// </summary>
        int _remoteOrbView, _remoteWebView, _renderedWebView;
        float _nextWebLookup;
        float _nextViewLookup = 0f;
        float _nextItemsRequest = 0f;
        /// <summary>
        /// Set once the host answers "items?", which stops the two-second request loop in Tick.
        /// </summary>
        bool _receivedItems;
        const byte SharedEvent = 187;
        /// <summary>
        /// Both ends must carry this exact string; packets with any other value are ignored.
        /// </summary>
        const string Protocol = "MonsterLure.AllClients.2";
        internal bool Unlocked { get; private set; }
        /// <summary>
        /// True only on the machine whose local player grabs the orb, which is why a guest must ask
        /// the host to consume it.
        /// </summary>
        internal bool HoldingOrb => _valuable != null && _grab != null && _grab.grabbedLocal;
        /// <summary>
        /// Set by the host for a guest who consumed the orb; only this avatar's "cast" requests are
        /// honoured.
        /// </summary>
        PlayerAvatar _guestWithPower;
        /// <summary>
        /// Holds only the renderers this code switched off, so a reset never re-enables renderers
        /// that were already hidden.
        /// </summary>
        readonly List<Renderer> _hidden = new List<Renderer>();

        /// <summary>
        /// Loads every asset eagerly and throws if one is missing or the web mesh is unreadable.
        /// Such a failure happens before the event subscriptions below, so nothing is left
        /// subscribed.
        /// </summary>
        internal MonsterLureOrbSystem(MonsterLure plugin, Func<bool> forceSpawn)
        {
            _visualPrefab = MonsterLureContent.Load<GameObject>(VisualFolder + "MonsterLure_Orb_Visual.prefab");
            _rings = MonsterLureContent.Load<AnimationClip>(VisualFolder + "MonsterLureOrbRings.anim");
            Mesh web = MonsterLureContent.Load<Mesh>(VisualFolder + "ToileMaudite.asset");
            if (!web.isReadable) throw new InvalidOperationException("MonsterLure web mesh must be readable for ceiling deployment.");
            _plugin = plugin;
            _web = new CursedWeb(plugin);
            _forceSpawn = forceSpawn;
            SceneManager.activeSceneChanged += OnSceneChanged;
            PhotonNetwork.NetworkingClient.EventReceived += ReceiveShared;
        }

        internal void Dispose()
        {
            SceneManager.activeSceneChanged -= OnSceneChanged;
            PhotonNetwork.NetworkingClient.EventReceived -= ReceiveShared;
            // Also runs a full reset, which restores the hidden renderers and removes the overlay.
            ResetLevel();
        }

        void OnSceneChanged(UnityEngine.SceneManagement.Scene before, UnityEngine.SceneManagement.Scene after) => ResetLevel();

        /// <summary>
        /// Renderers are re-enabled before the list is cleared. Clearing the list first would leave
        /// the original valuable permanently invisible.
        /// </summary>
        void ResetLevel()
        {
            ClientWebStatus.Clear();
            if (_overlay != null) UnityEngine.Object.Destroy(_overlay);
            foreach (Renderer renderer in _hidden) if (renderer != null) renderer.forceRenderingOff = false;
            _hidden.Clear();
            _overlay = null;
            if (_testMarker != null) UnityEngine.Object.Destroy(_testMarker);
            _testMarker = null;
            _valuable = null;
            _grab = null;
            _impact = null;
            _web.Reset();
            _rolled = false;
            _remoteOrbView = _remoteWebView = 0;
            _renderedWebView = 0;
            _nextWebLookup = 0f;
            _nextViewLookup = 0f;
            _nextItemsRequest = 0f;
            _receivedItems = false;
            _guestWithPower = null;
            Unlocked = false;
            _plugin.ResetLureForNewLevel();
        }

        /// <summary>
        /// Runs only on the host or in singleplayer, only in a level, and only once per level. A
        /// forced spawn skips the 1-in-50 roll.
        /// </summary>
        internal void OnValuablesGenerated()
        {
            if (_rolled || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;
            _rolled = true;
            bool spawnOrb = _forceSpawn() || UnityEngine.Random.Range(0, SpawnDenominator) == 0;
            MonsterLure.Logger.LogInfo($"MonsterLure All-Clients: 1/{SpawnDenominator} roll: {(spawnOrb ? "ORB" : "no orb")}.");
            if (!spawnOrb || !LoadVisual()) return;

            // Eligible valuables are active, have a PhysGrabObject, an impact detector and a
            // collider, and a durability preset whose fragility is exactly 50 and durability
            // exactly 100.
            ValuableObject[] candidates = UnityEngine.Object.FindObjectsOfType<ValuableObject>()
                .Where(item => item.isActiveAndEnabled && item.durabilityPreset != null &&
                    item.durabilityPreset.fragility == 50f && item.durabilityPreset.durability == 100f &&
                    item.GetComponent<PhysGrabObject>() != null && item.GetComponent<PhysGrabObjectImpactDetector>() != null &&
                    item.GetComponentInChildren<Collider>() != null)
                .ToArray();
            // If no valuable qualifies, a replacement valuable is created only in forced mode;
            // otherwise the level gets no orb.
            ValuableObject chosen = candidates.Length > 0
                ? candidates[UnityEngine.Random.Range(0, candidates.Length)]
                : (_forceSpawn() ? ForcedValuableSpawn.Create(false) : null);
            if (chosen == null) { MonsterLure.Logger.LogWarning("MonsterLure All-Clients: no eligible native valuable; skipping this level."); return; }

            AttachVisual(chosen, chosen.GetComponentInChildren<Collider>());
            // Overrides the chosen valuable's starting value with 5000.
            ForcedValuableSpawn.SetInitialValue(chosen, OrbValue);
            if (_forceSpawn()) _testMarker = TestMapMarker.Attach(chosen.transform, "Orbe MonsterLure");
            _valuable = chosen;
            // Only the host records _impact, so ConsumeOrb returns false on a guest, whose Tick
            // branch sets only _valuable and _grab.
            _grab = chosen.GetComponent<PhysGrabObject>();
            _impact = chosen.GetComponent<PhysGrabObjectImpactDetector>();
            MonsterLure.Logger.LogInfo($"MonsterLure All-Clients: {chosen.name} is the orb, initial value {OrbValue}.");
        }

        /// <summary>
        /// Returns true at once when both cached assets exist. Otherwise it reloads them, logging
        /// and returning false on any load error. The web mesh is loaded only to confirm it is
        /// present.
        /// </summary>
        bool LoadVisual()
        {
            if (_visualPrefab != null && _rings != null) return true;
            try
            {
                _visualPrefab = MonsterLureContent.Load<GameObject>(VisualFolder + "MonsterLure_Orb_Visual.prefab");
                _rings = MonsterLureContent.Load<AnimationClip>(VisualFolder + "MonsterLureOrbRings.anim");
                MonsterLureContent.Load<Mesh>(VisualFolder + "ToileMaudite.asset");
                return true;
            }
            catch (Exception error) { MonsterLure.Logger.LogError(error.Message); return false; }
        }

        /// <summary>
        /// Returns null when the assets cannot load. The orb's combined renderer bounds are
        /// measured in world space after parenting, and root is scaled so the largest side becomes
        /// 2.8. For example, a measured 0.7 gives a factor of 4, and sizes of 0.001 or less are
        /// left unscaled.
        /// </summary>
        internal GameObject CreateSpellOrb(Transform parent)
        {
            if (!LoadVisual()) return null;
            GameObject root = new GameObject("SpellOrb");
            root.transform.SetParent(parent, false);
            Transform visual = new GameObject("Object").transform;
            visual.SetParent(root.transform, false);
            GameObject focusOrb = UnityEngine.Object.Instantiate(_visualPrefab, visual, false);
            focusOrb.name = _visualPrefab.name;
            Renderer[] renderers = focusOrb.GetComponentsInChildren<Renderer>();
            if (renderers.Length > 0)
            {
                Bounds bounds = renderers[0].bounds;
                foreach (Renderer renderer in renderers) bounds.Encapsulate(renderer.bounds);
                float size = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
                if (size > 0.001f) root.transform.localScale *= 2.8f / size;
            }
            Animation animation = root.AddComponent<Animation>();
            animation.AddClip(_rings, _rings.name);
            animation.wrapMode = WrapMode.Loop;
            animation.Play(_rings.name);
            return root;
        }

        void AttachVisual(ValuableObject item, Collider collider)
        {
            // The true argument includes inactive children, so the valuable's hidden parts stay
            // hidden if they are enabled later.
            Renderer[] renderers = item.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers) if (!renderer.forceRenderingOff) { renderer.forceRenderingOff = true; _hidden.Add(renderer); }

            _overlay = new GameObject("MonsterLureLocalVisual");
            Transform anchor = _overlay.transform;
            // Parenting to the item makes the overlay follow it while it is carried; the overlay
            // is centred on the collider's bounds, not on the item's pivot.
            anchor.SetParent(item.transform, false);
            anchor.position = collider.bounds.center;
            // For example, a bounds diagonal of 0.5 gives 0.3, while a diagonal of 2 gives 1.2,
            // which is clamped to 0.7.
            float size = Mathf.Clamp(collider.bounds.size.magnitude * 0.6f, 0.18f, 0.7f);
            anchor.localScale = Vector3.one * size;
            Transform visual = new GameObject("Object").transform;
            visual.SetParent(anchor, false);

            GameObject focusOrb = UnityEngine.Object.Instantiate(_visualPrefab, visual, false);
            focusOrb.name = _visualPrefab.name;
            Renderer[] orbRenderers = focusOrb.GetComponentsInChildren<Renderer>();
            if (orbRenderers.Length > 0)
            {
                Bounds orbBounds = orbRenderers[0].bounds;
                foreach (Renderer renderer in orbRenderers) orbBounds.Encapsulate(renderer.bounds);
                float orbSize = Mathf.Max(orbBounds.size.x, Mathf.Max(orbBounds.size.y, orbBounds.size.z));
                // Multiplies the anchor scale by 0.75 divided by the orb's measured world size.
                // For example, a measured size of 0.3 multiplies the scale by 2.5.
                if (orbSize > 0.001f) anchor.localScale *= 0.75f / orbSize;
            }
            MagicAura.Attach(_overlay, new Color(0.08f, 0.85f, 1f), 0.43f, false);

            Animation animation = _overlay.AddComponent<Animation>();
            animation.AddClip(_rings, _rings.name);
            animation.wrapMode = WrapMode.Loop;
            // Animation stops advancing while the overlay's renderers are off-screen.
            animation.cullingType = AnimationCullingType.BasedOnRenderers;
            animation.Play(_rings.name);
            // The point light is added only when the plugin setting enables it.
            if (_plugin.UseOrbPointLight)
            {
                Light light = _overlay.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(0.18f, 0.78f, 1f);
                light.range = 2.5f;
                light.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// Guests take the first branch and always return early, so the host-only consumption below
        /// never runs on a guest.
        /// </summary>
        internal void Tick()
        {
            ClientWebStatus.Tick();
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                // Asks the host for the item IDs every 2 seconds of unscaled time until an answer
                // arrives. A request sent before the host has rolled goes unanswered, so it is
                // simply sent again.
                if (!_receivedItems && RunManager.instance != null && SemiFunc.RunIsLevel() && Time.unscaledTime >= _nextItemsRequest)
                {
                    _nextItemsRequest = Time.unscaledTime + 2f;
                    Request("items?");
                }
                // The orb's view may not exist on this client yet, so it is looked up every half
                // second until it is found and the overlay is attached.
                if (_valuable == null && _remoteOrbView > 0 && Time.unscaledTime >= _nextViewLookup)
                {
                    _nextViewLookup = Time.unscaledTime + 0.5f;
                    ValuableObject remote = PhotonView.Find(_remoteOrbView)?.GetComponent<ValuableObject>();
                    Collider collider = remote != null ? remote.GetComponentInChildren<Collider>() : null;
                    if (remote != null && collider != null && LoadVisual()) { AttachVisual(remote, collider); _valuable = remote; _grab = remote.GetComponent<PhysGrabObject>(); }
                }
                // Retries every half second until the web view is found, and then only when the
                // host reports a different web view.
                if (_remoteWebView > 0 && _renderedWebView != _remoteWebView && Time.unscaledTime >= _nextWebLookup)
                {
                    _nextWebLookup = Time.unscaledTime + 0.5f;
                    ValuableObject remoteWeb = PhotonView.Find(_remoteWebView)?.GetComponent<ValuableObject>();
                    if (remoteWeb != null) { CursedWebVisual.Attach(remoteWeb); _renderedWebView = _remoteWebView; }
                }
                // The orb request takes precedence; the web request is sent only when this player
                // is not holding the orb and locally grabs the web.
                if (Input.GetKeyDown(KeyCode.E))
                {
                    if (HoldingOrb) { Request("orb"); return; }
                    if (_remoteWebView > 0)
                    {
                        PhotonView v = PhotonView.Find(_remoteWebView);
                        if (v != null && (v.GetComponent<PhysGrabObject>()?.grabbedLocal ?? false)) { Request("web"); return; }
                    }
                }
                return;
            }
            // On the host or in singleplayer, one E press tries the web first and can then also
            // consume a held orb.
            if (Input.GetKeyDown(KeyCode.E)) _web.TryActivate(PlayerAvatar.instance, true);
            if (!Unlocked && HoldingOrb && _impact != null && Input.GetKeyDown(KeyCode.E) &&
                SemiFunc.IsMasterClientOrSingleplayer() && ConsumeOrb())
                GrantLocal();
        }

        void GrantLocal()
        {
            Unlocked = true;
            _plugin.NotifyPowerUnlocked();
        }

        internal void RequestCast(Vector3 point) => Request("cast", point);

        /// <summary>
        /// Sent only to the master client, whose ReceiveShared handles "items?", "orb", "web" and
        /// "cast".
        /// </summary>
        static void Request(string action, params object[] data) => Send(Photon.Realtime.ReceiverGroup.MasterClient, action, data);

        /// <summary>
        /// ReceiverGroup.All includes the host itself. Its own copy is dropped in ReceiveShared
        /// because the host only handles request actions.
        /// </summary>
        internal static void Broadcast(string action, params object[] data)
        { if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) Send(Photon.Realtime.ReceiverGroup.All, action, data); }

        /// <summary>
        /// The payload is always [Protocol, action, data] and is sent reliably; ReceiveShared
        /// rejects any other shape.
        /// </summary>
        static void Send(Photon.Realtime.ReceiverGroup receivers, string action, object[] data)
            => PhotonNetwork.RaiseEvent(SharedEvent, new object[] { Protocol, action, data },
                new Photon.Realtime.RaiseEventOptions { Receivers = receivers }, ExitGames.Client.Photon.SendOptions.SendReliable);

        void ReceiveShared(ExitGames.Client.Photon.EventData packet)
        {
            // Drops anything that is not this event code with a three-element array carrying the
            // matching protocol string, a string action and an object-array payload.
            if (!PhotonNetwork.InRoom || packet.Code != SharedEvent || !(packet.CustomData is object[] message) || message.Length != 3 || !(message[0] is string protocol) || protocol != Protocol || !(message[1] is string action) || !(message[2] is object[] data)) return;
            if (PhotonNetwork.IsMasterClient)
            {
                // Answers only after the roll and only to the sender, with the orb and web view
                // IDs.
                if (action == "items?" && _rolled) { PhotonNetwork.RaiseEvent(SharedEvent, new object[] { Protocol, "items", ItemIds() }, new Photon.Realtime.RaiseEventOptions { TargetActors = new[] { packet.Sender } }, ExitGames.Client.Photon.SendOptions.SendReliable); return; }
                if (action != "orb" && action != "web" && action != "cast") return;
                // Identifies the requester by matching the packet's sender to the owner actor
                // number of a player avatar; requests from unmatched actors are dropped.
                PlayerAvatar avatar = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>().FirstOrDefault(player => player.photonView != null && player.photonView.OwnerActorNr == packet.Sender);
                if (avatar == null) return;
                if (action == "orb") ConsumeForPlayer(avatar);
                else if (action == "web") _web.TryActivate(avatar, false);
                else if (ReferenceEquals(_guestWithPower, avatar) && data.Length == 1 && data[0] is Vector3 point && (point - avatar.transform.position).sqrMagnitude <= 3600f) _plugin.HostCastAt(point);
                return;
            }
            // Guests accept messages only from the current master client.
            if (packet.Sender != PhotonNetwork.MasterClient?.ActorNumber) return;
            switch (action)
            {
                case "items":
                    if (data.Length == 2 && data[0] is int orbView && data[1] is int webView)
                    { _receivedItems = true; _remoteOrbView = orbView; _remoteWebView = webView; }
                    break;
                case "grant":
                    // Clearing _remoteOrbView stops Tick from looking up the orb's now-destroyed
                    // view.
                    if (data.Length == 1 && data[0] is int actor && actor == PhotonNetwork.LocalPlayer.ActorNumber) { _remoteOrbView = 0; GrantLocal(); }
                    break;
                case "castFx":
                    if (data.Length == 2 && data[0] is Vector3 castPoint && data[1] is float cooldown)
                        _plugin.PlaySharedCast(castPoint, cooldown);
                    break;
                case "beam":
                    if (data.Length == 4 && data[0] is int enemyView && data[1] is Vector3 beamStart && data[2] is Vector3 beamTarget && data[3] is float duration)
                        _plugin.ShowSharedBeam(enemyView, beamStart, beamTarget, duration);
                    break;
                case "webFx":
                    if (data.Length == 4 && data[0] is int actorView && data[1] is Vector3 start && data[2] is Vector3 ceiling && data[3] is Vector3 floor)
                    {
                        PlayerAvatar avatar = PhotonView.Find(actorView)?.GetComponent<PlayerAvatar>();
                        if (avatar != null) _web.PlayRemote(avatar, start, ceiling, floor);
                    }
                    break;
                case "pop":
                    _plugin.PlaySharedPop();
                    break;
                case "webCapture":
                    // The expiry time must arrive as a double; a float fails this pattern and the
                    // capture is ignored.
                    if (data.Length == 4 && data[0] is int targetView && data[1] is Vector3 webCeiling && data[2] is double expires && data[3] is int activatorView)
                    {
                        ClientWebStatus.Capture(targetView, activatorView, expires);
                        PlayerAvatar avatar = PhotonView.Find(targetView)?.GetComponent<PlayerAvatar>();
                        if (avatar != null) _web.PlayCaptureRemote(avatar, webCeiling);
                    }
                    break;
            }
        }

        /// <summary>
        /// Consumes the orb only if the requesting avatar is among the players currently grabbing
        /// it. The "grant" broadcast then tells the matching guest to unlock its power.
        /// </summary>
        void ConsumeForPlayer(PlayerAvatar avatar)
        {
            if (_grab?.playerGrabbing != null && _grab.playerGrabbing.Any(holder => holder != null && holder.playerAvatar == avatar) && ConsumeOrb())
            { _guestWithPower = avatar; Broadcast("grant", avatar.photonView.OwnerActorNr); }
        }

        /// <summary>
        /// Runs after OnValuablesGenerated, so the current orb, or null, is passed to the web
        /// selection. The IDs are then pushed to clients already in the room, sparing them the
        /// request loop.
        /// </summary>
        internal void SelectWeb()
        {
            if (SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel())
            {
                _web.Select(_valuable);
                Broadcast("items", ItemIds());
            }
        }

        /// <summary>
        /// Uses 0 for the orb when there is no orb or it has no PhotonView; the second entry is the
        /// web's view ID.
        /// </summary>
        object[] ItemIds() => new object[] { _valuable != null ? _valuable.GetComponent<PhotonView>()?.ViewID ?? 0 : 0, _web.ViewId };

        /// <summary>
        /// Invokes the native DestroyObject with (false, true) or (false), depending on which
        /// overload was found. It then checks that the dead flag became set, and if it did not, it
        /// keeps the references and returns false so the orb can be tried again.
        /// </summary>
        bool ConsumeOrb()
        {
            if (_valuable == null || _grab == null || _impact == null) return false;
            if (DestroyNative == null) { MonsterLure.Logger.LogError("MonsterLure All-Clients: native destruction method unavailable."); return false; }
            PhysGrabObject grab = _grab;
            if (GrabDead(grab)) return false;
            object[] arguments = DestroyNative.GetParameters().Length == 2 ? new object[] { false, true } : new object[] { false };
            DestroyNative.Invoke(_impact, arguments);
            if (grab != null && !GrabDead(grab)) return false;
            _valuable = null;
            _grab = null;
            _impact = null;
            return true;
        }

    }


    /// <summary>
    /// Wraps the SetupHost coroutine so the roll and web selection run only after the original has
    /// run to completion. The finally disposes the original if the wrapper is stopped early; in
    /// that case the calls after it never run. OnValuablesGenerated must come first, because
    /// SelectWeb reads the orb it sets.
    /// </summary>
    [HarmonyPatch(typeof(ValuableDirector), "SetupHost")]
    internal static class MonsterLureValuableDirectorPatch
    {
        static IEnumerator Postfix(IEnumerator __result)
        {
            try
            {
                while (__result.MoveNext()) yield return __result.Current;
            }
            finally
            {
                (__result as IDisposable)?.Dispose();
            }
            MonsterLureOrbSystem system = MonsterLure.Instance?.OrbSystem;
            system?.OnValuablesGenerated();
            system?.SelectWeb();
        }
    }
}
