/*
 * Runs one ceiling web for as long as its GameObject lives, sharing the victim table between
 * frame, physics and teardown code. Initialize places the web and, on the host, starts a coroutine
 * that sends eligible monsters to investigate the floor point. On the host, Update scans players
 * every 0.1 seconds, captures anyone near the floor with a clear line to the ceiling, broadcasts
 * each capture and deals poison once a second. Every peer draws the strands, while FixedUpdate on
 * the host pulls held bodies up toward the ceiling. Once network time reaches the end, the object
 * destroys itself and OnDestroy releases the captured players.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MonsterLure;

internal sealed class MaskarnWeb : MonoBehaviour
{
    /// <summary>
    /// Reflection handles to private fields and methods of the game's player types, resolved once
    /// when the class is first used.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Dead = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
    private static readonly AccessTools.FieldRef<PlayerHealth, int> Health = AccessTools.FieldRefAccess<PlayerHealth, int>("health");
    private static readonly MethodInfo Tumble = AccessTools.Method(typeof(PlayerTumble), "TumbleSet");
    private static readonly MethodInfo Hurt = AccessTools.Method(typeof(PlayerHealth), "HurtOther");
    private static readonly MethodInfo Stun = AccessTools.Method(typeof(PlayerTumble), "TumbleStunTime");
    private static readonly AccessTools.FieldRef<PlayerTumble, float> StunTimer = AccessTools.FieldRefAccess<PlayerTumble, float>("tumbleStunTimer");
    private static readonly AccessTools.FieldRef<PlayerTumble, float> GravityTimer = AccessTools.FieldRefAccess<PlayerTumble, float>("customGravityOverrideTimer");
    private static readonly MethodInfo Impact = AccessTools.Method(typeof(PlayerTumble), "ImpactHurtSet");
    /// <summary>
    /// Keyed by photon view ID, so each player can be captured at most once per web.
    /// </summary>
    private readonly Dictionary<int, Victim> _victims = new();
    private Material _material;
    private Vector3 _floor;
    private Vector3 _ceiling;
    private double _end;
    private float _nextScan;
    private int _id;

    internal double End => _end;
    internal Vector3 Floor => _floor;
    internal Vector3 Ceiling => _ceiling;

    /// <summary>
    /// Each entry is a two-element array holding the view ID and the network time of capture.
    /// </summary>
    internal object[] Captures()
    {
        var output = new List<object>();
        foreach (var item in _victims) output.Add(new object[] { item.Key, item.Value.Captured });
        return output.ToArray();
    }

    internal void Initialize(int id, Vector3 floor, Vector3 ceiling, double end)
    {
        _id = id; _floor = floor; _ceiling = ceiling; _end = end;
        // The strands start from this point, 0.32 below the ceiling.
        transform.position = ceiling - Vector3.up * 0.32f;
        _material = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.75f, 0.015f, 0.1f) };
        CursedWebVisual.CreateCeilingVisual(transform, _material);
        SpellAudio.Play(gameObject, "Spider_Web_Song", transform.position, false);
        // Only the master client or singleplayer alerts monsters, so the alert runs once per web
        // rather than once per peer.
        if (SemiFunc.IsMasterClientOrSingleplayer()) StartCoroutine(AlertMonsters());
    }

    private IEnumerator AlertMonsters()
    {
        // The batch counts only enemies whose investigate call was attempted; after every two of
        // them the coroutine waits a frame to spread the work.
        int alerted = 0, unsupported = 0, batch = 0;
        foreach (var enemy in FindObjectsOfType<Enemy>())
        {
            if (enemy == null || !enemy.isActiveAndEnabled || enemy.GetComponent<MaskarnController>() != null || enemy.CurrentState == EnemyState.Despawn) continue;
            var health = enemy.GetComponent<EnemyHealth>();
            // The dead flag is looked up through reflection again for each enemy.
            if (health != null && (bool)AccessTools.Field(typeof(EnemyHealth), "dead").GetValue(health)) continue;
            if (!enemy.HasStateInvestigate || enemy.StateInvestigate == null) { unsupported++; continue; }
            try { enemy.StateInvestigate.Set(_floor, true); alerted++; }
            catch (Exception error) { unsupported++; MonsterLure.Logger.LogWarning("Maskarn: alerte ignoree pour " + enemy.name + ": " + error.GetType().Name + "."); }
            if (++batch < 2) continue;
            batch = 0;
            yield return null;
        }
        MonsterLure.Logger.LogInfo(string.Format("Maskarn: toile au plafond, {0} monstres alertes vers la salle, {1} sans reaction native compatible.", alerted, unsupported));
    }

    internal bool Contains(PlayerAvatar player)
    {
        var offset = player.transform.position - _floor;
        // The player must be within 2 units of the floor point vertically and 10 horizontally; for
        // example, offset (6, 1, 8) gives 36 + 64 = 100, which is not above 100, so it passes.
        if (Mathf.Abs(offset.y) > 2f || new Vector2(offset.x, offset.z).sqrMagnitude > 100f) return false;
        // Any Default-layer hit between half a unit above the player and one unit below the
        // ceiling blocks capture.
        return !Physics.Linecast(player.transform.position + Vector3.up * 0.5f,
            _ceiling - Vector3.up, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
    }

    internal void CaptureRemote(PlayerAvatar player, double captured)
    {
        int id = player.photonView.ViewID;
        // Duplicate IDs and players without a tumble body or Rigidbody are ignored, so no strand
        // or victim entry is created for them.
        if (_victims.ContainsKey(id)) return;
        var body = AccessTools.Field(typeof(PlayerAvatar), "tumble").GetValue(player) as PlayerTumble;
        if (body == null) return;
        var rb = body.GetComponent<Rigidbody>();
        if (rb == null) return;

        var strand = new GameObject("Maskarn poison filament");
        strand.transform.SetParent(transform, false);
        var line = strand.AddComponent<LineRenderer>();
        line.sharedMaterial = _material;
        line.positionCount = 3;
        line.startWidth = .055f; line.endWidth = .025f;
        line.startColor = new Color(.6f, 0, .15f);
        line.endColor = new Color(.9f, .02f, .12f);
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Health is the value at capture and is the basis of the poison budget; WasTumbling lets
        // OnDestroy leave already-tumbling players as they were; the first poison tick falls one
        // second after capture.
        _victims.Add(id, new Victim
        {
            Player = player, Body = body, Rb = rb, Strand = line, Health = Health(player.playerHealth), Captured = captured,
            NextTick = captured + 1, WasTumbling = (bool)AccessTools.Field(typeof(PlayerTumble), "isTumbling").GetValue(body)
        });
        ClientWebStatus.Capture(id, -1, _end);
        SpellAudio.Play(gameObject, "Spider_Web_Grab_Song", player.transform.position, false);
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            SetTumble(body, true);
            Stun.Invoke(body, new object[] { .3f });
            // The impact-hurt time is the time left, at least 0.1, plus 2 seconds; with 5.4
            // seconds left it becomes 7.4.
            Impact?.Invoke(body, new object[] { (float)Math.Max(.1, _end - PhotonNetwork.Time) + 2f, 0 });
        }
    }

    private void Update()
    {
        double now = PhotonNetwork.Time;
        bool host = SemiFunc.IsMasterClientOrSingleplayer();
        // Scanning uses local time for throttling and stops once network time reaches the end.
        if (host && now < _end && Time.time >= _nextScan)
        {
            _nextScan = Time.time + 0.1f;
            foreach (var player in SemiFunc.PlayerGetList())
                if (player != null && player.isActiveAndEnabled && !Dead(player) && player.photonView != null &&
                    !_victims.ContainsKey(player.photonView.ViewID) && Contains(player))
                {
                    CaptureRemote(player, now);
                    // The capture is broadcast only if CaptureRemote actually registered the
                    // player.
                    if (_victims.ContainsKey(player.photonView.ViewID))
                        MaskarnNetwork.Send("capture", _id, player.photonView.ViewID, now);
                }
        }

        foreach (var victim in _victims.Values)
        {
            if (victim.Player == null || Dead(victim.Player)) continue;
            Vector3 bodyPosition = victim.Body != null ? victim.Body.transform.position : victim.Player.transform.position;
            victim.Strand.SetPosition(0, transform.position);
            // The middle point sways sideways by up to 0.1 units, six radians per second.
            victim.Strand.SetPosition(1, Vector3.Lerp(transform.position, bodyPosition, .5f) + Vector3.right *
                Mathf.Sin(Time.time * 6f) * .1f);
            victim.Strand.SetPosition(2, bodyPosition);
            if (!host) continue;
            // The budget is treated as a cumulative total over time held, capped at the end time;
            // dealing only the difference from Applied lets a late tick catch up and a final tick
            // at the end settle the remainder, e.g. a budget of 12 with 8 applied deals 4.
            if (now >= victim.NextTick || now >= _end)
            {
                int budget = PoisonBudget.Total(victim.Health, Math.Min(now, _end) - victim.Captured);
                int amount = budget - victim.Applied;
                victim.NextTick = now + 1;
                if (amount > 0)
                {
                    // HurtOther is called with five or four arguments, depending on the signature
                    // found at runtime.
                    object[] arguments = Hurt.GetParameters().Length == 5
                        ? new object[] { amount, Vector3.zero, false, -1, false }
                        : new object[] { amount, Vector3.zero, false, -1 };
                    Hurt.Invoke(victim.Player.playerHealth, arguments);
                    victim.Applied = budget;
                    PoisonFlash.Show(victim.Player);
                    MaskarnNetwork.Send("poison", victim.Player.photonView.ViewID);
                }
            }
        }
        // Destruction happens on every peer after the final poison tick of this frame.
        if (now >= _end) Destroy(gameObject);
    }

    private void FixedUpdate()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || PhotonNetwork.Time >= _end) return;
        foreach (var victim in _victims.Values)
        {
            // Kinematic bodies are left alone since forces would not move them.
            if (victim.Player == null || Dead(victim.Player) || victim.Rb == null || victim.Rb.isKinematic) continue;
            // The stun is kept at no less than 0.3 seconds for as long as the player is held.
            StunTimer(victim.Body) = Mathf.Max(StunTimer(victim.Body), .3f);
            Vector3 anchor = _ceiling - Vector3.up * 1.25f;
            Vector3 delta = anchor - victim.Rb.position;
            // If a 0.35-radius sphere would hit Default geometry on the way to the anchor, this
            // step applies no pull; within about 0.22 units of the anchor the cast is skipped.
            if (delta.sqrMagnitude > .05f && Physics.SphereCast(victim.Rb.position, .35f, delta.normalized,
                out _, delta.magnitude, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) continue;
            GravityTimer(victim.Body) = Mathf.Max(GravityTimer(victim.Body), .1f);
            // A spring and damper pull: six times the offset minus four times the velocity, capped
            // at 18; an offset of 2 up at rest gives 12 up.
            Vector3 force = Vector3.ClampMagnitude(delta * 6f - victim.Rb.velocity * 4f, 18f);
            // Subtracting gravity cancels it so the body can hang at the anchor.
            if (victim.Rb.useGravity) force -= Physics.gravity;
            victim.Rb.AddForce(force, ForceMode.Acceleration);
        }
    }

    private static void SetTumble(PlayerTumble body, bool active)
    {
        // TumbleSet takes three or two arguments depending on the signature found.
        Tumble.Invoke(body, Tumble.GetParameters().Length == 3
            ? new object[] { active, false, false } : new object[] { active, false });
    }
    private void OnDestroy()
    {
        // Statuses are released on every peer; on the host, living victims get a 2-second impact
        // time and leave tumbling only if they were not tumbling before capture and no other web
        // holds them.
        foreach (var item in _victims) ClientWebStatus.ReleaseMaskarn(item.Key);
        if (SemiFunc.IsMasterClientOrSingleplayer())
            foreach (var victim in _victims.Values)
                if (victim.Body != null && victim.Player != null && !Dead(victim.Player))
                {
                    Impact?.Invoke(victim.Body, new object[] { 2f, 0 });
                    if (!victim.WasTumbling && !ClientWebStatus.OtherWebActive(victim.Player.photonView.ViewID)) SetTumble(victim.Body, false);
                }
        // The material was created in Initialize, so it is destroyed with the web.
        if (_material != null) Destroy(_material);
    }

    private sealed class Victim
    {
        internal PlayerAvatar Player;
        internal PlayerTumble Body;
        internal Rigidbody Rb;
        internal LineRenderer Strand;
        internal int Health;
        /// <summary>
        /// Damage already dealt, compared with the cumulative budget each tick.
        /// </summary>
        internal int Applied;
        internal double Captured;
        internal double NextTick;
        internal bool WasTumbling;
    }
}
