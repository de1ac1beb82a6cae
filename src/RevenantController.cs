/*
 * Runs a hostile creature as a phase machine that, on the host, each Update picks between
 * patrolling, listening for running players, warning, hunting, slapping, a grab followed by a
 * ground slam, a kick at players under tables, and death. It moves through a NavMeshAgent, and
 * uses sphere, capsule and ray casts for sight, strike clearance, tabletops and floors. When the
 * navmesh route fails near a narrow gap, it shrinks its collider and model and walks a
 * hand-planned trail instead. The host times every phase on a shared clock and broadcasts phase,
 * start time, yaw, health, grab data and squeeze scale as Photon events; other clients apply these
 * in Receive and only animate in LateUpdate. Authority follows the master client through
 * SetAuthority. Players grabbing the creature trigger a timed hold-then-resist cycle in
 * TickPlayerGrip.
 */
using System;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;

using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using NavMeshAgent = UnityEngine.AI.NavMeshAgent;
using NavMesh = UnityEngine.AI.NavMesh;
using NavMeshHit = UnityEngine.AI.NavMeshHit;
using NavMeshPath = UnityEngine.AI.NavMeshPath;
using NavMeshQueryFilter = UnityEngine.AI.NavMeshQueryFilter;
using NavMeshPathStatus = UnityEngine.AI.NavMeshPathStatus;

namespace MonsterLure;

internal sealed class RevenantController : MonoBehaviour
{
    /// <summary>
    /// One event code carries both state snapshots and sound cues. Receive tells its own messages
    /// apart by the revision string and the view ID in the payload.
    /// </summary>
    const byte StateEvent = 189;
    /// <summary>
    /// Times are seconds measured from _phaseAt on Clock. SlapRange is a horizontal distance in
    /// metres that InReach compares squared.
    /// </summary>
    const float WakeDelay = 1.35f, WindupTime = .6f, SwingTime = .25f, ContactTime = .11f, SlapRange = 2.05f;
    const int SlapDamage = 28;
    const float WalkSpeed = 1.65f, RunSpeed = 4.05f, GrabMinRange = 2.45f, GrabMaxRange = 5.5f;
    const float GrabWindupTime = .74f, GrabExtendTime = .28f, GrabRetractTime = .58f;
    const float GrabCooldown = 13f, GroundSlapRange = 2.2f;
    const float GroundSlapStart = .45f, GroundSlapEnd = .63f, GroundComboDuration = .91f;
    const float TableKickRange = 1.9f;
    const float KickWindupTime = .52f, KickImpactTime = .13f, KickSwingTime = .26f;
    const float KickRecoverTime = .39f;
    /// <summary>
    /// SqueezeScale is the smallest body scale allowed. The trail advances SqueezeStep metres per
    /// node, so 20 steps reach at most 3.6 m from the start.
    /// </summary>
    const float SearchMemory = 6.5f, SqueezeScale = .34f, SqueezeStep = .18f;
    const int SqueezeSteps = 20;
    const float SqueezeSpeed = 2.35f, FloorTolerance = .26f, PlayerGripHoldTime = 1.6f, PlayerGripResistanceTime = 2.8f;
    /// <summary>
    /// Looks up PlayerTumble.TumbleSet by reflection, trying the three-bool overload before the
    /// two-bool one. The field is null if neither exists, and ApplyTumble then logs a single
    /// warning.
    /// </summary>
    static readonly MethodInfo TumbleSet = AccessTools.Method(typeof(PlayerTumble), "TumbleSet", new[] { typeof(bool), typeof(bool), typeof(bool) })
        ?? AccessTools.Method(typeof(PlayerTumble), "TumbleSet", new[] { typeof(bool), typeof(bool) });
    /// <summary>
    /// The argument array matches whichever overload was found: the first argument is true and the
    /// rest are false. The same array is reused on every call.
    /// </summary>
    static readonly object[] TumbleArguments = TumbleSet?.GetParameters().Length == 3 ? new object[] { true, false, false } : new object[] { true, false };
    /// <summary>
    /// TumbleStunTime is optional; ApplyTumble skips the stun when this lookup is null.
    /// </summary>
    static readonly MethodInfo TumbleStun = AccessTools.Method(typeof(PlayerTumble), "TumbleStunTime", new[] { typeof(float) });
    /// <summary>
    /// Local shoulder offset of the grabbing arm. ReachEnd and TryBeginGrab turn it into world
    /// space with TransformPoint.
    /// </summary>
    static readonly Vector3 GrabShoulder = new(-.27f, 1.79f, .08f);
    /// <summary>
    /// Yaw offsets in degrees, tried in order: straight ahead first, then alternating sides at
    /// growing angles.
    /// </summary>
    static readonly float[] SearchTurns = { 0, 42, -42, 85, -85 }, SqueezeAngles = { 0, -14, 14, -29, 29 };
    /// <summary>
    /// Shared buffer for the combat casts. A query that fills all 16 slots is treated as blocked,
    /// because further hits could be missing.
    /// </summary>
    readonly RaycastHit[] _combatHits = new RaycastHit[16];
    readonly NavMeshPath _patrolPath = new(), _chasePath = new();
    /// <summary>
    /// Clock stamps start at negative infinity, so the first snapshot, search and slap comparisons
    /// always pass.
    /// </summary>
    double _lastSnapshot = double.NegativeInfinity, _lastSearch = double.NegativeInfinity, _lastSlap = double.NegativeInfinity;
    /// <summary>
    /// _remoteScale is the squeeze scale last received on a client, and LateUpdate eases toward it.
    /// A value of -1 in _playerGripHeldUntil means no hold is running.
    /// </summary>
    float _remoteScale = 1f, _playerGripHeldUntil = -1f;

    /// <summary>
    /// Phase values travel over the network as ints. Receive rejects anything outside 0 to 13, so
    /// host and clients rely on this 14-member order.
    /// </summary>
    static bool IsKickPhase(Phase phase) => phase is Phase.KickWindup or Phase.KickSwing or Phase.KickRecover;
    enum Phase { Dormant, Warning, Hunt, Windup, Swing, Recover, Dead, GrabWindup, GrabExtend, GrabRetract, GroundCombo,
                 KickWindup, KickSwing, KickRecover }
    Enemy _enemy; EnemyHealth _health; EnemyNavMeshAgent _nav; EnemyStateStunned _stun; NavMeshAgent _agent;
    RevenantModel _model; RevenantElectricAura _electricAura; AudioSource _searchAudio, _slapAudio; PhotonView _view;
    Phase _phase = Phase.Dormant;
    /// <summary>
    /// _slapResolved makes each strike land at most once per phase. Enter re-arms it for Swing,
    /// GroundCombo and KickSwing.
    /// </summary>
    bool _host, _subscribed, _slapResolved, _reportedProjectionError;
    PlayerAvatar _target;
    /// <summary>
    /// _walls is the vision-obstruction mask without the Player layer. _grabWalls also drops the
    /// Enemy layer, so other players and enemies never block strikes or sight.
    /// </summary>
    int _walls, _grabWalls;
    Vector3 _lastSeenPosition, _previousPosition;
    double _phaseAt, _nextSnapshot, _nextSearch;
    float _speed, _nextThink, _lastSeenAt, _nextPatrol, _nextNavRecovery, _nextAttack;
    float _nextTableKick, _nextGrab;
    Vector3 _grabPoint;
    PlayerAvatar _caughtPlayer;
    StaticGrabObject _playerGrip;
    CapsuleCollider _playerGripCollider;
    Vector3 _playerGripCenter;
    float _playerGripHeight, _playerGripRadius, _playerGripResistsUntil, _nextPlayerGripRelease;
    Vector3 _observedVelocity, _lastMotionSample, _chaseGoal;
    bool _followingPath, _investigatingNoise;
    int _searchStage;
    float _nextRoute, _motionSampleAt, _nextListen, _heardUntil;

    /// <summary>
    /// Returns false when another targetable player within 14 m (196 is 14 squared) is also
    /// visible. TryBeginAttack uses it to decide whether to prefer a grab, and TryCatch uses it to
    /// decide whether a catch is clean.
    /// </summary>
    bool IsLoneSighting(PlayerAvatar target)
    {
        foreach (var player in SemiFunc.PlayerGetList())
            if (CanTarget(player) && player != target
                && (player.transform.position - transform.position).sqrMagnitude < 196f && Visible(player)) return false;
        return true;
    }
    // A downed or tumbled player has visibly dropped below the ordinary chest marker.
    static Vector3 LowTarget(PlayerAvatar player) => player.tumble is { isTumbling: true } tumble
        ? tumble.transform.position + Vector3.up * .18f : player.transform.position + Vector3.up * .28f;

    // A table kick needs a clear path to the player and a tabletop above them.
    bool CanTableKickTarget(PlayerAvatar player)
    {
        var point = LowTarget(player);
        var offset = point - transform.position;
        // Compares squared horizontal distance with 1.9 squared, which is 3.61. The vertical
        // offset of the low point must lie between -0.18 m and 0.6 m of the revenant's feet.
        float horizontal = offset.x * offset.x + offset.z * offset.z;
        if (horizontal > TableKickRange * TableKickRange || offset.y is < -.18f or > .6f) return false;
        var shoulder = transform.position + Vector3.up * .23f;
        if (!ClearStrike(shoulder, point, player, .09f)) return false;
        // Casts straight up for 1.16 m from just above the player's low point. A hit counts only
        // if it is at least 0.58 m above the revenant's feet, faces downward (normal.y at most
        // -0.55, the underside of a top) and passes Tabletop. Example: a player crouched under a
        // desk whose underside is 0.75 m up gets a hit 0.75 m above the feet, which passes.
        int count = Physics.RaycastNonAlloc(point + Vector3.up * .06f, Vector3.up, _combatHits, 1.16f, _grabWalls, QueryTriggerInteraction.Ignore);
        for (int index = 0; index < count; index++)
        {
            var hit = _combatHits[index];
            if (IgnoreStrikeCollider(hit.collider, player) || hit.point.y - transform.position.y < .58f
                || hit.normal.y > -.55f || !Tabletop(hit.collider)) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// A tabletop needs a footprint of at least 0.55 m on both x and z. A name containing "table"
    /// or "desk" on the collider or its first three parents accepts it at once. Otherwise the shape
    /// must be thin (at most 0.29 m tall), at least 0.7 m on both sides, and under 4 m on its
    /// longest side.
    /// </summary>
    static bool Tabletop(Collider collider)
    {
        var size = collider.bounds.size;
        if (size.x < .55f || size.z < .55f) return false;
        var transform = collider.transform;
        for (int depth = 0; transform != null && depth < 4; depth++, transform = transform.parent)
            if (transform.name.IndexOf("table", StringComparison.OrdinalIgnoreCase) >= 0
                || transform.name.IndexOf("desk", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return size.y <= .29f && size.x >= .7f && size.z >= .7f && Mathf.Max(size.x, size.z) < 4f;
    }

    // The revenant owns its grab collider and model; everything else, including props, is blocking.
    bool IgnoreStrikeCollider(Collider collider, PlayerAvatar player) => collider == null
        || collider.transform.IsChildOf(transform) || collider.transform.IsChildOf(player.transform)
        || player.tumble != null && collider.transform.IsChildOf(player.tumble.transform);

    /// <summary>
    /// Sweeps a sphere of the given radius from 'from' to 'point'. Any collider that belongs to
    /// neither the revenant nor the target blocks the strike. Points within 0.06 m count as clear,
    /// and a full hit buffer counts as blocked.
    /// </summary>
    bool ClearStrike(Vector3 from, Vector3 point, PlayerAvatar player, float radius)
    {
        var offset = point - from;
        float distance = offset.magnitude;
        if (distance <= .06f) return true;
        int count = Physics.SphereCastNonAlloc(from, radius, offset / distance, _combatHits, distance,
            _grabWalls, QueryTriggerInteraction.Ignore);
        if (count == _combatHits.Length) return false;
        for (int index = 0; index < count; index++)
            if (!IgnoreStrikeCollider(_combatHits[index].collider, player)) return false;
        return true;
    }

    /// <summary>
    /// The 5.5 s cooldown is set before the kick starts. The kick
    /// point is locked to the player's low point, and only the early part of the windup refines it.
    /// </summary>
    bool TryBeginTableKick(PlayerAvatar player)
    {
        if (Time.time < _nextTableKick || !CanTableKickTarget(player)) return false;
        _nextTableKick = Time.time + 5.5f;
        _grabPoint = LowTarget(player);
        Stop();
        Enter(Phase.KickWindup);
        return true;
    }

    /// <summary>
    /// Stop runs every tick, so the agent stays halted throughout the kick.
    /// </summary>
    void ThinkTableKick(float elapsed)
    {
        Stop();
        switch (_phase)
        {
            case Phase.KickWindup:
                // The kick point tracks the target only during the first 64% of the windup (about
                // 0.33 s). After that it stays fixed, and TryTableKick lands only if the player is
                // still within 0.65 m of it.
                if (elapsed < KickWindupTime * .64f && CanTarget(_target) && CanTableKickTarget(_target))
                    _grabPoint = LowTarget(_target);
                Face(_grabPoint);
                if (elapsed >= KickWindupTime) Enter(Phase.KickSwing);
                break;
            case Phase.KickSwing:
                // Contact is resolved once, 0.13 s into the 0.26 s swing.
                if (!_slapResolved && elapsed >= KickImpactTime)
                {
                    _slapResolved = true;
                    TryTableKick();
                }
                if (elapsed >= KickSwingTime) Enter(Phase.KickRecover);
                break;
            case Phase.KickRecover:
                if (elapsed >= KickRecoverTime)
                {
                    _nextAttack = Time.time + .55f;
                    Enter(Phase.Hunt);
                }
                break;
        }
    }

    /// <summary>
    /// Re-checks the whole table-kick geometry at contact. A hit tumbles the player horizontally
    /// away from the revenant with a slight lift, applies a 0.64 s stun and deals 18 damage.
    /// </summary>
    void TryTableKick()
    {
        if (!CanTarget(_target)) return;
        var player = _target;
        var point = LowTarget(player);
        if ((point - _grabPoint).sqrMagnitude > .65f * .65f || !CanTableKickTarget(player)) return;
        var horizontal = Vector3.ProjectOnPlane(point - transform.position, Vector3.up).normalized;
        ApplyTumble(player.tumble, horizontal * 6.4f + Vector3.up * .3f, .64f);
        player.playerHealth?.HurtOther(18, point, true, -1, false);
    }

    /// <summary>
    /// Mathf.SmoothStep clamps its input. The pose therefore goes 0 to -1 over the windup, swings
    /// from -1 to 1 in the first 0.13 s of the swing and holds at 1 for the rest of it, then
    /// returns from 1 to 0 over the recovery.
    /// </summary>
    float ReadTableKickPose(float elapsed) => _phase switch
    {
        Phase.KickWindup => -Mathf.SmoothStep(0, 1, elapsed / KickWindupTime),
        Phase.KickSwing => Mathf.SmoothStep(-1, 1, elapsed / KickImpactTime),
        Phase.KickRecover => 1 - Mathf.SmoothStep(0, 1, elapsed / KickRecoverTime),
        _ => 0,
    };

    /// <summary>
    /// Runs after a clean catch. The revenant faces the player until 0.45 s. Between 0.45 and 0.63
    /// s it can strike once, and only while the player is still tumbling. The phase ends at 0.91 s
    /// whether or not the strike landed.
    /// </summary>
    void ThinkGroundCombo(float elapsed)
    {
        if (CanTarget(_caughtPlayer) && !_slapResolved)
        {
            var player = _caughtPlayer;
            var point = LowTarget(player);
            if (elapsed < GroundSlapStart) Face(point);
            if (elapsed >= GroundSlapStart && elapsed <= GroundSlapEnd
                && player.tumble is { isTumbling: true })
            {
                var offset = point - transform.position;
                var horizontal = Vector3.ProjectOnPlane(offset, Vector3.up);
                var center = transform.TransformPoint(.34f, 1.66f, .06f);
                // The strike needs the low point between -0.2 and 0.72 m above the feet, within
                // 2.2 m horizontally, and either in front (a dot product over 0.35) or almost
                // directly under the revenant. The clearance sphere starts from a point at its
                // upper right, with a radius of 0.11.
                bool height = offset.y is >= -.2f and <= .72f;
                bool range = horizontal.sqrMagnitude <= GroundSlapRange * GroundSlapRange;
                bool angle = horizontal.sqrMagnitude < .06f || Vector3.Dot(transform.forward, horizontal.normalized) > .35f;
                if (height && range && angle && ClearStrike(center, point, player, .11f))
                {
                    _slapResolved = true;
                    // The impact point is stored so AnimateGroundCombo can keep the hand there
                    // after the strike. The reliable snapshot hands that point to clients.
                    _grabPoint = point;
                    PlaySlapImpact();
                    ApplyTumble(player.tumble, horizontal.normalized * 8.8f + Vector3.up * .62f, .83f);
                    player.playerHealth?.HurtOther(24, point, true, -1, false);
                    if (PhotonNetwork.InRoom) SendState(true);
                }
            }
        }
        // The next attack waits 0.72 s after the combo, whether the strike hit or missed.
        if (elapsed >= GroundComboDuration)
        {
            _nextAttack = Time.time + .72f;
            Enter(Phase.Hunt);
        }
    }

    // Continuous, backward-only tension. Magnitude is capped and the player immediately
    // becomes free after the 1.12 m clearance is removed or the slap ends.
    void FixedUpdate()
    {
        // Pulls only on the host, only between 0.12 s and the end of the strike window, and only
        // before the strike lands.
        if (!_host || _phase != Phase.GroundCombo || _slapResolved || !CanTarget(_caughtPlayer)) return;
        double elapsed = Clock - _phaseAt;
        if (elapsed is < .12 or > GroundSlapEnd) return;
        var player = _caughtPlayer;
        var tumble = player.tumble;
        // A kinematic or missing tumble body is left alone, because forces would have no effect on
        // it.
        if (tumble == null || !tumble.isTumbling || tumble.rb == null || tumble.rb.isKinematic) return;

        var rigidbody = tumble.rb;
        var offset = Vector3.ProjectOnPlane(transform.position - rigidbody.position, Vector3.up);
        float distance = offset.magnitude;
        // Gives up when the player is within 1 cm or farther than 5.75 m horizontally, or more
        // than 0.85 m off vertically.
        if (distance < .01f || distance > 5.75f
            || Mathf.Abs(rigidbody.position.y - transform.position.y) > .85f) return;

        const float ClearanceAtStart = 1.12f, Clearance = .8f;
        // The target speed grows 7.5 m/s per metre beyond 1.12 m and is capped at 10.5. Example:
        // at 2.5 m it is (2.5 - 1.12) × 7.5 = 10.35 m/s. At 1.12 m or closer it is 0, so the force
        // only brakes the player's horizontal velocity.
        float speed = Mathf.Clamp((distance - ClearanceAtStart) * 7.5f, 0, 10.5f);
        var target = offset * (speed / distance);
        var from = rigidbody.position + Vector3.up * .15f;
        // Pulls only if a 0.14 m sphere can travel from the player to 0.8 m short of the revenant
        // without hitting anything else.
        if (speed > 0 && !ClearStrike(from, from + offset.normalized * (distance - Clearance), player, .14f)) return;

        var velocity = Vector3.ProjectOnPlane(rigidbody.velocity, Vector3.up);
        // Each physics step closes 58% of the gap between desired and current horizontal velocity,
        // with the change capped at 2.8 m/s.
        rigidbody.AddForce(Vector3.ClampMagnitude((target - velocity) * .58f, 2.8f),
            ForceMode.VelocityChange);
    }

    void AnimateGroundCombo(float elapsed)
    {
        if (_model == null || _phase != Phase.GroundCombo) return;
        // Aims at the live player until a slap is recorded in this phase (_lastSlap at or after
        // _phaseAt). From then on it holds the stored impact point.
        var target = _lastSlap < _phaseAt && CanTarget(_caughtPlayer)
            ? LowTarget(_caughtPlayer) : _grabPoint;
        // The extension goes from 0 to -1 over the first 0.3 s, then swings to 1 over 0.16 s, then
        // fades to 0 over 0.28 s after GroundSlapEnd. Example: at 0.38 s the swing is halfway,
        // which gives 0.
        float extension = elapsed < .3f
            ? -Mathf.SmoothStep(0, 1, elapsed / .3f)
            : Mathf.SmoothStep(-1, 1, (elapsed - .3f) / .16f)
              * (1 - Mathf.SmoothStep(0, 1, (elapsed - GroundSlapEnd) / .28f));
        _model.PoseGroundSlap(target, extension);
    }

    /// <summary>
    /// In a room this is Photon's shared time, so stamps from the host compare correctly on every
    /// client. Offline it is local time.
    /// </summary>
    static double Clock => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;
    void Start()
    {
        _enemy = GetComponent<Enemy>(); _health = GetComponent<EnemyHealth>(); _nav = GetComponent<EnemyNavMeshAgent>();
        _stun = GetComponent<EnemyStateStunned>(); _agent = GetComponent<NavMeshAgent>();
        // The PhotonView sits on the EnemyParent, and its ViewID identifies this revenant in every
        // message.
        _view = GetComponentInParent<EnemyParent>().GetComponent<PhotonView>();
        _walls = (int)SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player");
        _grabWalls = _walls & ~LayerMask.GetMask("Enemy");
        _previousPosition = transform.position;
        var presentation = new GameObject("Revenant presentation"); presentation.transform.SetParent(transform, false);
        _model = presentation.AddComponent<RevenantModel>();
        // If the model cannot be built, the enemy is removed. Offline it is destroyed; the master
        // destroys it across the network; any other client deactivates it. The early return skips
        // authority setup and the event subscription.
        try { _model.Build(); }
        catch (Exception exception)
        {
            MonsterLure.Logger.LogError($"Revenant : modèle indisponible. {exception.Message}");
            var parent = _view.gameObject;
            if (!PhotonNetwork.InRoom) Destroy(parent);
            else if (PhotonNetwork.IsMasterClient) PhotonNetwork.Destroy(parent);
            else parent.SetActive(false);
            return;
        }
        _electricAura = presentation.AddComponent<RevenantElectricAura>();
        _phaseAt = Clock;
        SetAuthority(SemiFunc.IsMasterClientOrSingleplayer());
        // Receives every Photon event and leaves filtering to Receive. _subscribed lets OnDestroy
        // unhook the handler only when it was attached.
        if (PhotonNetwork.InRoom) { PhotonNetwork.NetworkingClient.EventReceived += Receive; _subscribed = true; }
    }

    // AI runs on the master client; a new master takes it over.
    void SetAuthority(bool host)
    {
        bool hadAuthority = _host;
        _host = host; _enemy.MasterClient = host; _agent.enabled = host;
        if (!host)
        {
            // A client losing authority mid-squeeze hands motion back to the agent. Copying the
            // current scale keeps LateUpdate from snapping it.
            if (hadAuthority) RelinquishSqueezeAuthority();
            _remoteScale = _squeezeScale;
            return;
        }
        // A new host that inherits a shrunken body first tries to leave the squeeze. Otherwise it
        // snaps the agent onto the navmesh within 1.5 m; the agent is disabled while the transform
        // moves.
        if (_squeezeScale < 1) RecoverSqueezeAuthority();
        else if (!_agent.isOnNavMesh && NavMesh.SamplePosition(transform.position, out var hit, 1.5f, -1))
        {
            _agent.enabled = false; transform.position = hit.position; _agent.enabled = true;
        }
        _target = null; _nextThink = _nextPatrol = _nextNavRecovery = 0;
        // The first search voice under the new authority comes at least 2.5 s from now and at
        // least 12 s after the last one.
        _nextSearch = Math.Max(Clock + 2.5, _lastSearch + 12);
        ResetPursuit();
        // If authority changes mid-grab, the full 13 s grab cooldown applies. Otherwise at least
        // 1.5 s must pass.
        _nextGrab = Mathf.Max(_nextGrab, Time.time + (IsGrabPhase(_phase) ? GrabCooldown : 1.5f));
        // Attacks cannot resume across an authority change. Grabs and kicks drop back to Hunt, and
        // a slap windup or swing goes to Recover.
        if (IsGrabPhase(_phase) || IsKickPhase(_phase))
        {
            _nextAttack = Time.time + .72f;
            Enter(Phase.Hunt);
        }
        else if (_phase is Phase.Windup or Phase.Swing) Enter(Phase.Recover);
    }
    void Update()
    {
        if (_model == null) return;
        // Authority is checked every frame, so a master-client switch is picked up at once.
        // Clients stop here and get all behaviour from Receive and LateUpdate.
        bool host = SemiFunc.IsMasterClientOrSingleplayer();
        if (host != _host) SetAuthority(host);
        double now = Clock; if (!host) return;
        if (_health.dead && _phase != Phase.Dead)
        {
            // Death first cancels the squeeze immediately and releases any player grip. Enter then
            // sends the Dead snapshot.
            CancelSqueeze(true); ReleasePlayerGrip(); Enter(Phase.Dead);
            if (GetComponent<Collider>() is { } collider) collider.enabled = false;
        }
        if (_phase != Phase.Dead) Think(now);
        // The periodic unreliable snapshot runs between the reliable ones that Enter sends.
        // SendState sets the interval.
        if (PhotonNetwork.InRoom && now >= _nextSnapshot) SendState(false);
    }
    void Think(double now)
    {
        // The grip is ticked first, so its hold and resist timers advance even on frames when the
        // revenant is stunned or pulled.
        bool gripped = TickPlayerGrip();
        bool stunned = _enemy.IsStunned() || _stun.stunTimer > 0 || _enemy.FreezeTimer > 0;
        bool pulled = MonsterLure.Instance.IsPullingEnemy(_nav);
        if (gripped | stunned | pulled)
        {
            InterruptAttack();
            CancelSqueeze();
            // While held, stunned or pulled, an active squeeze keeps backtracking until the body
            // reaches full size again, and only then is the agent halted.
            if (TickSqueeze() || _squeezeScale < 1) return;
            // A pull alone calls only _nav.Stop(0). Stop would also set isStopped and turn off
            // agent rotation.
            if (pulled && !gripped && !stunned && _agent.enabled && _agent.isOnNavMesh) { _nav.Stop(0); return; }
            Stop(); return;
        }
        if (TickSqueeze()) return;
        // Leftover shrink, for example after an authority change, must be resolved before any AI
        // runs.
        if (_squeezeScale < 1)
        {
            RecoverSqueezeAuthority();
            return;
        }
        // Off the navmesh, attacks are interrupted and a snap within 1.5 m is retried at most once
        // per second.
        if (!_agent.enabled || !_agent.isOnNavMesh)
        {
            InterruptAttack();
            if (Time.time < _nextNavRecovery) return;
            _nextNavRecovery = Time.time + 1;
            if (NavMesh.SamplePosition(transform.position, out var hit, 1.5f, -1)) { _agent.enabled = false; transform.position = hit.position; _agent.enabled = true; }
            return;
        }
        var elapsed = now - _phaseAt;
        switch (_phase)
        {
            case Phase.Dormant:
                if (Time.time < _nextThink) break; _nextThink = Time.time + .15f;
                // The dormant scan runs every 0.15 s and covers players within 8 m. If none is
                // found, it investigates noise, and failing that it patrols.
                if (FindVisible(8) is { } sighted) { RememberSighting(sighted); Stop(); Enter(Phase.Warning); }
                else if (!InvestigateNoise()) Patrol();
                break;
            case Phase.Warning:
                Stop();
                if (CanTarget(_target) && (Visible(_target) || CanTableKickTarget(_target))) RememberSighting(_target);
                // The revenant stands and faces the last seen point for 1.35 s, refreshing the
                // sighting, then hunts with 0.4 s before its first attack.
                Face(_lastSeenPosition); if (elapsed >= WakeDelay) { Enter(Phase.Hunt); _nextAttack = Time.time + .4f; }
                break;
            case Phase.Hunt:
                Hunt();
                break;
            case Phase.Windup:
                // Turns toward the target until 0.27 s before the swing (0.33 s into the 0.6 s
                // windup).
                Stop(); if (elapsed < WindupTime - .27f && CanTarget(_target) && Visible(_target)) Face(_target.transform.position); if (elapsed >= WindupTime) Enter(Phase.Swing);
                break;
            case Phase.Swing:
                // The slap resolves once, 0.11 s into the 0.25 s swing.
                Stop(); if (!_slapResolved && elapsed >= ContactTime) { _slapResolved = true; TrySlap(); }
                if (elapsed >= SwingTime) Enter(Phase.Recover);
                break;
            case Phase.Recover:
                // Recovery lasts 0.9 s, followed by a further 0.6 s before the next attack.
                Stop(); if (elapsed >= WindupTime + .3f) { _nextAttack = Time.time + WindupTime; Enter(Phase.Hunt); }
                break;
            case Phase.GrabWindup:
            case Phase.GrabExtend:
            case Phase.GrabRetract:
            case Phase.GroundCombo:
                ThinkGrab((float)elapsed);
                break;
            case Phase.KickWindup:
            case Phase.KickSwing:
            case Phase.KickRecover:
                ThinkTableKick((float)elapsed);
                break;
        }
    }
    /// <summary>
    /// A swing whose slap has already been resolved plays out normally. Only unresolved slaps are
    /// cut short.
    /// </summary>
    void InterruptAttack()
    {
        if (IsGrabPhase(_phase) || IsKickPhase(_phase))
        {
            _nextAttack = Time.time + .65f; Enter(Phase.Hunt);
        }
        else if (_phase is Phase.Windup || (_phase == Phase.Swing && !_slapResolved)) Enter(Phase.Recover);
    }
    void Patrol()
    {
        TryPlaySearch(); _enemy.CurrentState = EnemyState.Roaming; _agent.speed = WalkSpeed;
        _agent.updateRotation = true;
        // A recent, unfinished patrol path is kept. Re-picking only happens once _nextPatrol has
        // passed, or when the path is done or lost.
        if (_agent.pathPending || (Time.time < _nextPatrol && _agent.hasPath && _agent.remainingDistance > _agent.stoppingDistance + .1f))
        { _nav.Stop(0); return; }
        if (_agent.isStopped && Time.time < _nextPatrol) return;
        _nextPatrol = Time.time + 1.5f;
        // Tries up to 20 level path points, starting at a random index. It skips truck rooms and
        // points closer than 3 m or farther than 18 m (9 and 324 are the squared limits). After
        // that come five random spots within 5.5 m, and if all fail the revenant stops.
        var points = LevelGenerator.Instance?.LevelPathPoints;
        if (points is { Count: > 0 })
        {
            int start = UnityEngine.Random.Range(0, points.Count);
            for (int offset = 0; offset < Mathf.Min(points.Count, 20); offset++)
            {
                var point = points[(start + offset) % points.Count];
                if (point == null || point.Room is { Truck: true }) continue;
                float square = (point.transform.position - transform.position).sqrMagnitude;
                if (square < 9 || square > 324) continue;
                if (TryPatrolTo(point.transform.position, 1.3f)) return;
            }
        }
        for (int attempt = 0; attempt < 5; attempt++)
        {
            var offset = UnityEngine.Random.insideUnitCircle * 5.5f;
            if (TryPatrolTo(transform.position + new Vector3(offset.x, 0, offset.y), 1.5f)) return;
        }
        _agent.ResetPath(); Stop();
    }
    bool TryPatrolTo(Vector3 position, float sampleRadius)
    {
        var filter = new NavMeshQueryFilter { agentTypeID = _agent.agentTypeID, areaMask = _agent.areaMask };
        // The destination is sampled within the given radius, must be at least 2 m away, and needs
        // a complete path. On success _nextPatrol is pushed 8 s ahead, so Patrol does not re-pick
        // mid-route.
        if (!NavMesh.SamplePosition(position, out var hit, sampleRadius, filter)
            || (hit.position - transform.position).sqrMagnitude < 4
            || !_agent.CalculatePath(hit.position, _patrolPath) || _patrolPath.status != NavMeshPathStatus.PathComplete) return false;
        _nav.Stop(0); _nav.SetDestination(hit.position); _nextPatrol = Time.time + 8; return true;
    }
    static bool CanTarget(PlayerAvatar player) => player != null && !player.deadSet && !player.isDisabled && player.isActiveAndEnabled;
    /// <summary>
    /// Sight is a 0.012 m sphere cast from 1.15 m above the revenant's feet to 0.85 m above the
    /// player's, against _grabWalls.
    /// </summary>
    bool Visible(PlayerAvatar player) => ClearStrike(transform.position + Vector3.up * 1.15f,
        player.transform.position + Vector3.up * .85f, player, .012f);
    bool InReach(PlayerAvatar player, bool requireFacing = true)
    {
        var offset = player.transform.position - transform.position;
        float height = offset.y; offset.y = 0;
        // Requires at most 1.15 m of height difference and 2.05 m of horizontal distance. Unless
        // requireFacing is false, the player must also be in front (a dot product over 0.18).
        // TryBeginAttack skips the facing check, but TrySlap enforces it at contact.
        if (Mathf.Abs(height) > 1.15f || offset.sqrMagnitude > SlapRange * SlapRange) return false;
        return (!requireFacing || offset.sqrMagnitude < .01f || Vector3.Dot(transform.forward, offset.normalized) > .18f) && Visible(player);
    }
    void TrySlap()
    {
        if (!CanTarget(_target) || !InReach(_target)) return;
        var player = _target;
        var direction = player.transform.position - transform.position; direction.y = 0;
        // A player standing exactly on the revenant is knocked along its forward direction.
        if (direction.sqrMagnitude < .01f) direction = transform.forward; direction.Normalize();
        PlaySlapImpact();
        // The knockback is 12.5 horizontally and 3.8 upward, with a 1.15 s stun, followed by 28
        // damage.
        ApplyTumble(player.tumble, direction * 12.5f + Vector3.up * 3.8f, 1.15f);
        var health = player.playerHealth;
        if (health != null) health.HurtOther(SlapDamage, player.transform.position, true, -1, false);
    }

    bool ApplyTumble(PlayerTumble tumble, Vector3 velocity, float stun)
    {
        if (tumble == null) return false;
        try
        {
            if (TumbleSet == null) throw new MissingMethodException(nameof(PlayerTumble), "TumbleSet");
            TumbleSet.Invoke(tumble, TumbleArguments);
            var body = tumble.GetComponent<Rigidbody>();
            // The requested velocity is multiplied by the body's mass clamped to 0.5–12, or by 1
            // when there is no Rigidbody.
            float mass = body == null ? 1 : Mathf.Clamp(body.mass, .5f, 12f);
            tumble.TumbleForce(velocity * mass);
            TumbleStun?.Invoke(tumble, new object[] { stun });
            return true;
        }
        catch (Exception exception)
        {
            // Reflection failures are logged once per controller. The false result makes TryCatch
            // abandon the catch.
            if (!_reportedProjectionError)
            {
                _reportedProjectionError = true;
                MonsterLure.Logger.LogWarning($"Revenant : projection indisponible. {exception.GetBaseException().Message}");
            }
            return false;
        }
    }
    void TryPlaySearch()
    {
        double now = Clock;
        // The search voice never interrupts a playing slap. The next one is scheduled 12 to 18 s
        // later.
        if (now < _nextSearch || _slapAudio != null && _slapAudio.isPlaying) return;
        _lastSearch = now; _nextSearch = now + UnityEngine.Random.Range(12f, 18f);
        PlaySearch(0);
        SendSound("search", now);
    }
    void SendSound(string action, double stamp)
    {
        // Sound cues are four-element messages (revision, view ID, action, stamp) sent reliably to
        // the other clients.
        if (PhotonNetwork.InRoom) PhotonNetwork.RaiseEvent(StateEvent, new object[] { "MonsterLure.Revenant.2", _view.ViewID, action, stamp },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }
    void PlaySearch(float offset)
    {
        StopSound(ref _searchAudio);
        // The offset lets a late client start partway into the clip. Volume is 0.45
        // and range is 22 m.
        _searchAudio = PlayVoice("Revenant_Search", .45f, 22, offset);
    }
    void PlaySlap()
    {
        StopSound(ref _searchAudio); StopSound(ref _slapAudio);
        _slapAudio = PlayVoice("Revenant_Slap", .72f, 28f, 0);
    }
    void PlaySlapImpact()
    {
        // _lastSlap on Clock drives the impact mark in LateUpdate and the slap tests in the grab
        // animations.
        _lastSlap = Clock;
        PlaySlap();
        SendSound("slap", _lastSlap);
    }
    AudioSource PlayVoice(string clip, float volume, float range, float offset)
    {
        if (_model == null) return null;
        // The voice is placed 1.75 m above the feet, fully 3D, with a 3 m minimum distance. It
        // returns null when there is no model or the clip does not play.
        var audio = SpellAudio.Play(_model.gameObject, clip, transform.position + Vector3.up * 1.75f, false, volume, 0, offset);
        if (audio == null) return null;
        audio.spatialBlend = 1;
        audio.minDistance = 3;
        audio.maxDistance = range;
        return audio;
    }
    void StopSound(ref AudioSource source)
    {
        // Destroys the whole audio object and clears the reference, so repeated calls do nothing.
        if (source == null) return;
        source.Stop();
        Destroy(source.gameObject);
        source = null;
    }
    void Stop()
    {
        // Does nothing off the navmesh, where the agent cannot be driven.
        if (!_agent.enabled || !_agent.isOnNavMesh) return;
        _agent.updateRotation = false;
        _nav.Stop(SwingTime);
        _agent.isStopped = true;
    }
    void Face(Vector3 position)
    {
        var direction = position - transform.position; direction.y = 0;
        if (direction.sqrMagnitude < .01f) return;
        // Turns at up to 320° per second and ignores targets within 0.1 m horizontally.
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(direction), Time.deltaTime * 320);
    }
    void Enter(Phase next)
    {
        // Every phase change goes through here. Leaving the grab phases forgets the caught player,
        // and Warning clears the patrol timer. The strike phases re-arm _slapResolved, and attacks
        // and death silence the search voice.
        _phase = next;
        if (!IsGrabPhase(next)) _caughtPlayer = null;
        if (next == Phase.Warning) _nextPatrol = 0;
        if (next is Phase.Swing or Phase.GroundCombo or Phase.KickSwing) _slapResolved = false;
        if (next is Phase.Windup or Phase.Dead or Phase.GrabWindup or Phase.KickWindup) StopSound(ref _searchAudio);
        // The host sends a reliable snapshot on every phase change, so clients never miss a
        // transition. Death halts the agent after that snapshot.
        _phaseAt = Clock; if (_host && PhotonNetwork.InRoom) SendState(true);
        if (next == Phase.Dead) Stop();
    }
    void SendState(bool reliable)
    {
        // Snapshots go every 0.1 s while squeezing and every 0.3 s otherwise.
        double stamp = Clock; _nextSnapshot = stamp + (_squeezing ? .1 : .3);
        // Grab and kick snapshots have 11 elements, adding the grab point and the caught player's
        // ViewID (0 when none). All other snapshots have 9. Both lengths are odd, which Receive
        // uses to find the scale as the last element.
        object[] data = IsGrabPhase(_phase) || IsKickPhase(_phase)
            ? new object[] { "MonsterLure.Revenant.2", _view.ViewID, "state", stamp, (int)_phase, _phaseAt,
                transform.eulerAngles.y, _health.healthCurrent, _grabPoint, _caughtPlayer?.photonView?.ViewID ?? 0,
                _squeezeScale }
            : new object[] { "MonsterLure.Revenant.2", _view.ViewID, "state", stamp, (int)_phase, _phaseAt,
                transform.eulerAngles.y, _health.healthCurrent, _squeezeScale };
        PhotonNetwork.RaiseEvent(StateEvent, data, new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
    }
    void Receive(EventData packet)
    {
        // Accepts only messages from the current master client, and only while not hosting. The
        // revision string and ViewID must both match this revenant.
        if (_view == null || packet.Code != StateEvent || _host
            || packet.Sender != PhotonNetwork.MasterClient?.ActorNumber
            || packet.CustomData is not object[] data || data.Length < 4
            || data[0] is not string revision || revision != "MonsterLure.Revenant.2"
            || data[1] is not int id || id != _view.ViewID) { return; }

        // Rejects stamps that are not finite or that lie more than 2 s ahead of or more than 5 s
        // behind the local clock.
        if (data[2] is not string action || data[3] is not double stamp
            || double.IsNaN(stamp) || double.IsInfinity(stamp) || stamp > Clock + 2 || stamp < Clock - 5) return;
        // A slap cue plays only if it is newer than the last slap and at most 2 s old.
        if (action == "slap") { if (stamp <= _lastSlap || stamp < Clock - 2) return; _lastSlap = stamp; PlaySlap(); return; }
        // A search cue must be newer than both the last search and the last slap, at most 2 s old,
        // and arrive while the local phase is Dormant or Hunt. It starts as far into the clip as
        // the message has aged.
        if (action == "search") { if (stamp <= _lastSearch || stamp <= _lastSlap || stamp < Clock - 2 || _phase is not (Phase.Dormant or Phase.Hunt)) return;
            _lastSearch = stamp; PlaySearch(Mathf.Max(0, (float)(Clock - stamp))); return; }
        // Snapshots older than the last one are dropped. One with the same stamp is still applied.
        if (action != "state" || data.Length is not (>= 8 and <= 11) || stamp < _lastSnapshot) return;
        if (data[4] is not int phase || phase is < 0 or >= 14) return;
        if (data[5] is not double phaseAt || double.IsNaN(phaseAt) || double.IsInfinity(phaseAt) || phaseAt > stamp) return;
        if (data[6] is not float yaw || yaw is < 0 or >= 360) return;
        if (data[7] is not int health || health is < 0 or > 650) return;
        bool grabState = IsGrabPhase((Phase)phase) || IsKickPhase((Phase)phase);
        float remoteScale = 1;
        // An odd length means the last element is the squeeze scale, which must lie between 0.34
        // and 1. An even length leaves the scale at 1.
        if (data.Length % 2 != 0)
        {
            if (data[data.Length - 1] is not float snapshotScale || float.IsNaN(snapshotScale)
                || snapshotScale < SqueezeScale || snapshotScale > 1) return;
            remoteScale = snapshotScale;
        }
        if (grabState)
        {
            // Grab and kick snapshots need at least 10 elements, a finite grab point and a
            // non-negative caught ID. An ID of 0, or a view that cannot be found, leaves no caught
            // player.
            if (data.Length < 10
                || data[8] is not Vector3 grab || float.IsNaN(grab.sqrMagnitude) || float.IsInfinity(grab.sqrMagnitude)
                || data[9] is not int caughtId || caughtId < 0) return;
            _grabPoint = grab; _caughtPlayer = caughtId > 0 ? PhotonView.Find(caughtId)?.GetComponent<PlayerAvatar>() : null;
        }
        else _caughtPlayer = null;
        // Position is not part of this message; only yaw is applied from it.
        _lastSnapshot = stamp; _phase = (Phase)phase; _phaseAt = phaseAt; _remoteScale = remoteScale; _health.healthCurrent = health;
        transform.rotation = Quaternion.Euler(0, yaw, 0);
        if (grabState || _phase is Phase.Windup or Phase.Swing or Phase.Dead) StopSound(ref _searchAudio);
        // A client that sees death also drops the player grip and the collider, as the host does.
        if (_phase == Phase.Dead)
        {
            ReleasePlayerGrip();
            var collider = GetComponent<Collider>(); if (collider != null) collider.enabled = false;
        }
    }
    void LateUpdate()
    {
        if (_model == null) return;
        // Only horizontal movement drives the gait.
        var movement = transform.position - _previousPosition; _previousPosition = transform.position;
        movement.y = 0;
        float dt = Mathf.Max(.001f, Time.deltaTime);
        // A client eases toward the received scale at 4.4 per second. Going from 0.34 back to 1
        // takes about 0.15 s.
        if (!_host && _remoteScale != _squeezeScale)
            ApplySqueezeScale(Mathf.MoveTowards(_squeezeScale, _remoteScale, dt * 4.4f));
        // The speed is capped at 6 m/s and smoothed exponentially at a rate of 10 per second,
        // independent of frame time.
        _speed = Mathf.Lerp(_speed, Mathf.Min(6, movement.magnitude / dt), 1 - Mathf.Exp(-dt * 10));
        float elapsed = Mathf.Max(0, (float)(Clock - _phaseAt));
        // Depth ramps up over the warning, pulses around 0.66 in every active phase, and is 0 when
        // dormant or dead. Glow follows the warning ramp and is full otherwise.
        float depth = _phase switch
        {
            Phase.Dormant => 0,
            Phase.Warning => Mathf.SmoothStep(0, 1, elapsed / WakeDelay),
            Phase.Dead => 0,
            _ => .66f + .09f * Mathf.Sin(Time.time * 3f),
        }, glow = _phase switch { Phase.Dormant => 0, Phase.Warning => depth, Phase.Dead => 0, _ => 1 };
        float windup = _phase switch
        {
            Phase.Windup => -Mathf.SmoothStep(0, 1, elapsed / WindupTime),
            Phase.Swing => Mathf.SmoothStep(-1, 1, elapsed / ContactTime),
            Phase.Recover => 1 - Mathf.SmoothStep(0, 1, elapsed / WindupTime),
            _ => 0,
        };
        float impactAge = (float)(Clock - _lastSlap);
        // The impact mark rises over 0.07 s after a slap, then fades from 0.14 s over 0.55 s.
        // Example: 0.3 s after a slap it is 1 × (1 - SmoothStep(0.29)), about 0.8.
        float mark = Mathf.SmoothStep(0, 1, impactAge / .07f) * (1 - Mathf.SmoothStep(0, 1, (impactAge - .14f) / .55f));
        bool downed = _phase == Phase.Dead;
        _model.Animate(_speed, depth, _phase is Phase.Dormant or Phase.Hunt, _enemy.IsStunned() || _stun.stunTimer > 0 || _enemy.FreezeTimer > 0,
            downed, glow, windup, downed ? 0 : mark);
        AnimateGrab(elapsed, out float reach, out float ready);
        AnimateGroundCombo(elapsed);
        if (IsKickPhase(_phase)) _model.PoseTableKick(_grabPoint, ReadTableKickPose(elapsed));
        // Emergence peaks mid-warning: it rises from 30% to 68% of the 1.35 s delay and falls back
        // to 0 by the end.
        float emergence = _phase == Phase.Warning
            ? Mathf.SmoothStep(0, 1, (elapsed / WakeDelay - .3f) / .38f) * (1 - Mathf.SmoothStep(0, 1, (elapsed / WakeDelay - .68f) / .32f)) : 0;
        // Attack energy goes from 0.28 at no glow to 1 at full glow.
        float attackEnergy = downed ? 0 : Mathf.Lerp(.28f, 1, glow);
        _electricAura?.Render(attackEnergy, ready, reach, emergence, _model.LeftShoulderPosition, _model.LeftHandPosition, Vector3.ClampMagnitude(movement / dt, 6));
        if (downed)
            _model.transform.localRotation = Quaternion.Euler(Mathf.SmoothStep(0, 86, elapsed / GroundSlapStart), 0, 0);
    }
    void OnDestroy() { if (_subscribed && PhotonNetwork.NetworkingClient != null) PhotonNetwork.NetworkingClient.EventReceived -= Receive; }


    static bool IsGrabPhase(Phase phase) => phase is Phase.GrabWindup or Phase.GrabExtend or Phase.GrabRetract or Phase.GroundCombo;
    /// <summary>
    /// Aims at 0.62 m above the feet for a crouching player and 0.92 m otherwise.
    /// </summary>
    static Vector3 GrabAim(PlayerAvatar player) => player.transform.position + Vector3.up * (player.isCrouching ? .62f : .92f);

    // The hand reaches until it hits geometry or its maximum range.
    Vector3 ReachEnd(Vector3 target)
    {
        var shoulder = transform.TransformPoint(GrabShoulder);
        // The reach is clamped to 5.5 m from the shoulder. A 0.095 m sphere then stops 0.05 m
        // short of the first collider that is not part of the revenant.
        var desired = Vector3.ClampMagnitude(target - shoulder, GrabMaxRange);
        float length = desired.magnitude;
        if (length <= .05f) return shoulder + desired;
        var direction = desired / length;
        int count = Physics.SphereCastNonAlloc(shoulder, .095f, direction, _combatHits, length,
            _grabWalls, QueryTriggerInteraction.Ignore);
        // A full hit buffer counts as fully blocked, so the hand stays at the shoulder.
        if (count == _combatHits.Length) return shoulder;
        for (int index = 0; index < count; index++)
        {
            var hit = _combatHits[index];
            if (hit.collider != null && !hit.collider.transform.IsChildOf(transform))
                length = Mathf.Min(length, Mathf.Max(0, hit.distance - .05f));
        }
        return shoulder + direction * length;
    }
    /// <summary>
    /// A table kick is tried first. A grab is preferred when it is off cooldown and the player is
    /// the only one in view, and it is then allowed from just 1.25 m. Next comes a slap if in
    /// reach, without the facing check. Only when a grab was not preferred is one tried from 2.45
    /// m. Example: a lone player 1.8 m from the shoulder is grabbed rather than slapped.
    /// </summary>
    bool TryBeginAttack(PlayerAvatar player)
    {
        if (Time.time < _nextAttack) return false;
        if (TryBeginTableKick(player)) return true;
        bool preferGrab = Time.time >= _nextGrab && IsLoneSighting(player);
        if (preferGrab && TryBeginGrab(player, 1.25f)) return true;
        if (InReach(player, false)) { Stop(); Enter(Phase.Windup); return true; }
        return !preferGrab && TryBeginGrab(player, GrabMinRange);
    }
    bool TryBeginGrab(PlayerAvatar player, float minRange)
    {
        if (Time.time < _nextGrab) return false;
        // A player more than 1.45 m above or below is out of grab range.
        float verticalGap = Mathf.Abs(player.transform.position.y - transform.position.y);
        if (verticalGap > 1.45f) return false;
        var aim = GrabAim(player);
        // sqrDistance is squared, matching the squared range limits. The arm must also reach to
        // within about 0.19 m of the aim point (0.035 squared) before the grab starts.
        float sqrDistance = (aim - transform.TransformPoint(GrabShoulder)).sqrMagnitude;
        if (sqrDistance < minRange * minRange || sqrDistance > GrabMaxRange * GrabMaxRange || (ReachEnd(aim) - aim).sqrMagnitude > .035f) return false;
        // The 13 s cooldown starts when the windup begins, so a missed grab uses it up too.
        Stop(); _nextGrab = Time.time + GrabCooldown;
        _caughtPlayer = null;
        _grabPoint = aim; Enter(Phase.GrabWindup); return true;
    }
    void ThinkGrab(float elapsed)
    {
        Stop();
        switch (_phase)
        {
            case Phase.GrabWindup:
                if (elapsed < GrabWindupTime * .76f && CanTarget(_target) && Visible(_target))
                {
                    RememberSighting(_target);
                    // During the first 76% of the windup (about 0.56 s) the aim leads the player
                    // by their observed velocity over 0.28 s. That lead is capped at 1.35 m
                    // and clipped by ReachEnd.
                    var targetHand = GrabAim(_target) + Vector3.ClampMagnitude(_observedVelocity * GrabExtendTime, 1.35f);
                    Face(targetHand); _grabPoint = ReachEnd(targetHand);
                }
                if (elapsed >= GrabWindupTime) { _grabPoint = ReachEnd(_grabPoint); Enter(Phase.GrabExtend); }
                break;
            case Phase.GrabExtend:
                if (elapsed < GrabExtendTime) break;
                // The catch is tested once, after the 0.28 s extension. Only a clean catch leads
                // to the ground combo; everything else retracts.
                _grabPoint = ReachEnd(_grabPoint); Enter(TryCatch() ? Phase.GroundCombo : Phase.GrabRetract);
                break;
            case Phase.GrabRetract:
                // The retraction takes 0.58 s, and the next attack waits a further 0.65 s.
                if (elapsed >= GrabRetractTime) { _nextAttack = Time.time + .65f; Enter(Phase.Hunt); }
                break;
            case Phase.GroundCombo:
                ThinkGroundCombo(elapsed);
                break;
        }
    }
    bool TryCatch()
    {
        if (!CanTarget(_target)) return false; var player = _target;
        var aim = GrabAim(player); float height = Mathf.Abs(player.transform.position.y - transform.position.y);
        // The hand must be within 0.64 m of the player's aim point, with the arm clear to within
        // about 0.25 m and the player visible. The player must also be no more than 1.45 m off
        // vertically and at least 0.8 m away horizontally.
        bool aimed = (aim - _grabPoint).sqrMagnitude <= .64f * .64f
            && (ReachEnd(aim) - aim).sqrMagnitude <= .06f
            && Visible(player);
        if (height > 1.45f || !aimed) return false;
        var direction = transform.position - player.transform.position; direction.y = 0;
        if (direction.sqrMagnitude < .64f) return false;
        bool clean = IsLoneSighting(player);
        // A clean pull uses (d - 1) × 4.2 clamped to 1.4–12; at 3 m that gives 8.4. A crowded pull
        // uses (d - 1.35) × 3.2 clamped to 3.5–11, with more lift and a shorter stun.
        float speed = clean ? Mathf.Clamp((direction.magnitude - 1) * 4.2f, 1.4f, 12) : Mathf.Clamp((direction.magnitude - 1.35f) * 3.2f, 3.5f, 11);
        if (!ApplyTumble(player.tumble, direction.normalized * speed + Vector3.up * (clean ? .28f : 1.05f), clean ? 1.23f : .78f)) return false;
        // A crowded catch still pulls the player and keeps them as caught, but returns false. The
        // revenant then retracts with its hand following the player instead of slamming.
        _caughtPlayer = player; return clean;
    }
    void AnimateGrab(float elapsed, out float reach, out float ready)
    {
        ready = reach = 0;
        if (_model == null || !IsGrabPhase(_phase)) return;
        bool combo = _phase == Phase.GroundCombo, held = (_phase == Phase.GrabRetract || combo) && CanTarget(_caughtPlayer);
        bool slapping = combo && _lastSlap >= _phaseAt;
        // contactAt is when the hand starts to withdraw. In the combo it is the slap time clamped
        // to 0.45–0.63 s, or 0.63 s with no slap. For a held retraction it is 0.24 s; otherwise it
        // is 0. Example: for a held retraction, reach stays 1 until 0.24 s and reaches 0 at 0.58
        // s.
        float contactAt = combo
            ? (slapping ? Mathf.Clamp((float)(_lastSlap - _phaseAt), GroundSlapStart, GroundSlapEnd) : GroundSlapEnd)
            : held ? .24f : 0f;
        reach = _phase switch
        {
            Phase.GrabExtend => Mathf.SmoothStep(0, 1, elapsed / GrabExtendTime),
            Phase.GrabRetract => 1 - Mathf.SmoothStep(0, 1, (elapsed - contactAt) / (GrabRetractTime - contactAt)),
            Phase.GroundCombo => 1 - Mathf.SmoothStep(0, 1, (elapsed - contactAt) / (GroundComboDuration - contactAt)),
            _ => 0,
        };
        ready = _phase switch
        {
            Phase.GrabWindup => Mathf.SmoothStep(0, 1, elapsed / (GrabWindupTime * .8f)),
            Phase.GrabRetract or Phase.GroundCombo => Mathf.SmoothStep(0, 1, reach / .5f),
            _ => 1,
        };
        var target = _grabPoint;
        if (held && !slapping)
        {
            // The hand follows the caught player's tumbling body.
            var player = _caughtPlayer;
            var tumble = player.tumble;
            var tumbleCenter = tumble != null && tumble.isTumbling
                ? tumble.transform.position + Vector3.up * .18f
                : GrabAim(player);
            // The hand moves from the grab point onto the caught body over 0.16 s.
            target = Vector3.Lerp(_grabPoint, tumbleCenter, Mathf.SmoothStep(0, 1, elapsed / .16f));
        }
        _model.PoseGrab(target, reach, ready);
    }
    bool CachePlayerGrip()
    {
        // The unscaled capsule size is stored once, so ScalePlayerGrip always scales from full
        // size.
        if (_playerGrip != null && _playerGripCollider != null) return true;
        _playerGrip = GetComponent<StaticGrabObject>();
        _playerGripCollider = _playerGrip != null && _playerGrip.colliderTransform != null
            ? _playerGrip.colliderTransform.GetComponent<CapsuleCollider>() : null;
        if (_playerGripCollider == null) return false;
        _playerGripCenter = _playerGripCollider.center;
        _playerGripHeight = _playerGripCollider.height;
        _playerGripRadius = _playerGripCollider.radius;
        return true;
    }

    void ScalePlayerGrip(float scale)
    {
        if (!CachePlayerGrip()) return;
        _playerGripCollider.radius = _playerGripRadius * scale;
        _playerGripCollider.height = _playerGripHeight * scale;
        _playerGripCollider.center = _playerGripCenter * scale;
    }

    bool TickPlayerGrip()
    {
        if (!CachePlayerGrip()) return false;
        var grip = _playerGrip;
        bool grabbed = false;
        // The grip counts only for a grabber holding this revenant's collider transform who is
        // targetable and within 10 m.
        foreach (var grabber in grip.playerGrabbing)
            if (grabber != null && grabber.grabbed
                && grabber.grabbedObjectTransform == grip.colliderTransform
                && CanTarget(grabber.playerAvatar)
                && (grabber.playerAvatar.transform.position - transform.position).sqrMagnitude <= 100f)
            { grabbed = true; break; }

        if (!grabbed)
        {
            // Letting go during a hold still starts the 2.8 s resistance window.
            if (_playerGripHeldUntil >= 0) _playerGripResistsUntil = Time.time + PlayerGripResistanceTime;
            _playerGripHeldUntil = -1;
            return false;
        }

        float now = Time.time;
        // A grab after resistance has ended starts a 1.6 s hold, and Think interrupts everything
        // while this returns true. When the hold expires, 2.8 s of resistance start, and any grip
        // is broken at most every 0.3 s. Example: a grab at 0 s holds until 1.6 s, is resisted
        // until 4.4 s, and a new grab at 5 s starts another hold.
        if (_playerGripHeldUntil < 0 && now >= _playerGripResistsUntil) _playerGripHeldUntil = now + PlayerGripHoldTime;
        if (now >= _playerGripResistsUntil && now < _playerGripHeldUntil) return true;
        if (now >= _playerGripResistsUntil) _playerGripResistsUntil = now + PlayerGripResistanceTime;
        _playerGripHeldUntil = -1;
        if (now >= _nextPlayerGripRelease)
        {
            _nextPlayerGripRelease = now + .3f;
            BreakPlayerGrip(grip);
        }
        return false;
    }

    static void BreakPlayerGrip(StaticGrabObject grip)
    {
        int viewId = grip.photonView != null ? grip.photonView.ViewID : 0;
        // In a room a grip is broken only when the object has a valid ViewID. Releases go through
        // a copy of the list.
        if (PhotonNetwork.InRoom && viewId <= 0) return;
        foreach (var grabber in grip.playerGrabbing.ToArray())
            if (grabber != null && grabber.grabbed
                && grabber.grabbedObjectTransform == grip.colliderTransform)
                grabber.OverrideGrabRelease(viewId, .22f);
    }

    void ReleasePlayerGrip()
    {
        if (!CachePlayerGrip()) return;
        var grip = _playerGrip;
        // At death the host breaks every grip, and each client releases its own local one. The
        // collider and component are then disabled, so no new grab can start.
        if (SemiFunc.IsMasterClientOrSingleplayer()) BreakPlayerGrip(grip);
        var localGrabber = PlayerAvatar.instance?.physGrabber;
        if (localGrabber != null && localGrabber.grabbedStaticGrabObject == grip)
            localGrabber.ReleaseObject(-1, .1f);
        _playerGripCollider.enabled = false;
        grip.enabled = false;
    }
    void ResetPursuit()
    {
        _observedVelocity = Vector3.zero; _lastSeenAt = float.NegativeInfinity; _motionSampleAt = float.NegativeInfinity;
        _nextRoute = _nextListen = 0; _investigatingNoise = _followingPath = false; _searchStage = 0;
    }
    void RememberSighting(PlayerAvatar player)
    {
        var position = player.transform.position;
        float now = Time.time, dt = now - _motionSampleAt;
        // The velocity estimate is resampled at most every 0.07 s. It blends 60% toward the new
        // sample, capped at 8 m/s, but only for the same target with a previous sample under 0.55
        // s old; otherwise it resets to zero. Example: 0.5 m moved in 0.1 s gives a 5 m/s sample.
        if (dt >= .07f || _target != player)
        {
            var horizontal = position - _lastMotionSample; horizontal.y = 0;
            _observedVelocity = _target == player && dt < .55f
                ? Vector3.Lerp(_observedVelocity, Vector3.ClampMagnitude(horizontal / dt, 8f), .6f)
                : Vector3.zero;
            _lastMotionSample = position; _motionSampleAt = now;
        }
        // Seeing a player ends any noise investigation and resets the search stage.
        if (_investigatingNoise)
        {
            _investigatingNoise = false; _followingPath = false; _nextRoute = 0;
        }
        _lastSeenPosition = position; _lastSeenAt = now; _target = player; _searchStage = 0;
    }
    void Hunt()
    {
        if (Time.time < _nextThink) return; _nextThink = Time.time + .14f;
        // Scans 14 m every 0.14 s. A player found this way is pursued and attacked even when seen
        // only by the table-kick test.
        if (FindVisible(14) is { } player)
        {
            RememberSighting(player);
            if (TryBeginAttack(player)) return;
            RunTowardsSighting(); return;
        }
        // An unseen target is searched for until 6.5 s after the last sighting. After that the
        // target is dropped for noise or patrol.
        if (CanTarget(_target) && Time.time - _lastSeenAt <= SearchMemory && SearchLastSighting())
        { TryPlaySearch(); return; }

        _target = null; if (!InvestigateNoise()) { _followingPath = false; Patrol(); }
    }
    void RunTowardsSighting()
    {
        SetChaseMotion();
        // Within 5 m a squeeze is tried first. TryBeginSqueeze accepts only trails that pass
        // through a spot too narrow for the full body, so open ground falls through to normal
        // routing.
        if ((_lastSeenPosition - transform.position).sqrMagnitude < 25 && TryBeginSqueeze(_lastSeenPosition)) return;
        if (Time.time < _nextRoute && _followingPath) return;
        _nextRoute = Time.time + .32f;
        // Routes toward a point ahead of the player: 23% of their velocity, capped at 1.5 m, used
        // only when that lead exceeds about 0.35 m and no wall lies between.
        var lead = Vector3.ClampMagnitude(_observedVelocity * .23f, 1.5f);
        if (lead.sqrMagnitude > .12f
            && !Physics.Linecast(_lastSeenPosition + Vector3.up * .85f,
                _lastSeenPosition + lead + Vector3.up * .85f, _walls, QueryTriggerInteraction.Ignore)
            && RouteTo(_lastSeenPosition + lead, .9f)) return;
        if (!RouteTo(_lastSeenPosition, 1.4f)) TryBeginSqueeze(_lastSeenPosition);
    }
    bool SearchLastSighting()
    {
        SetChaseMotion();
        // Stage 0 first walks or squeezes to the last seen point if farther than about 1.45 m. On
        // arrival it picks a point 4 m along the last heading, trying the yaw offsets in order and
        // requiring at least 1.5 m of travel.
        if (_searchStage == 0)
        {
            if ((transform.position - _lastSeenPosition).sqrMagnitude > 2.1f
                && (RouteTo(_lastSeenPosition, 1.3f) || TryBeginSqueeze(_lastSeenPosition))) return true;
            _searchStage = 1;
            var motion = _observedVelocity.sqrMagnitude > .5f ? _observedVelocity.normalized : transform.forward;
            foreach (float angle in SearchTurns)
            {
                var candidate = _lastSeenPosition + Quaternion.Euler(0, angle, 0) * motion * 4;
                if (RouteTo(candidate, 1.1f, 1.5f)) return true;
            }
            _searchStage = 2;
        }
        // Stage 1 lasts while the route has distance left. Stage 2 ends the search, and Hunt then
        // drops the target.
        if (_searchStage == 1 && HasTravelRemaining()) return true;
        _searchStage = 2; return false;
    }
    bool InvestigateNoise()
    {
        float now = Time.time;
        // An investigation continues for up to 4.5 s while its route still has distance left.
        if (_investigatingNoise && now < _heardUntil && HasTravelRemaining()) { AdvanceNoiseSearch(); return true; }
        if (_investigatingNoise) { _investigatingNoise = false; _followingPath = false; }
        if (now < _nextListen) return false;
        _nextListen = now + 1;
        // Once per second, listens for the nearest sprinting or sliding player within 7.5 m and
        // 1.5 m vertically. A successful route must be at least 1.6 m long, and listening then
        // pauses for 6 s.
        var origin = transform.position; var destination = origin; float nearest = 7.5f * 7.5f;
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (!CanTarget(player) || !(player.isSprinting || player.isSliding)) continue;
            var offset = player.transform.position - origin; float square = offset.sqrMagnitude;
            if (Mathf.Abs(offset.y) <= 1.5f && square < nearest) { nearest = square; destination = player.transform.position; }
        }
        if (destination == origin || !RouteTo(destination, 1.2f, 1.6f)) return false;
        _investigatingNoise = true; _heardUntil = now + 4.5f; _nextListen = now + 6; AdvanceNoiseSearch(); return true;
    }
    void AdvanceNoiseSearch()
    {
        _enemy.CurrentState = EnemyState.Roaming; _nextPatrol = 0;
        // The revenant investigates at 2.2 m/s, faster than its 1.65 m/s patrol walk and slower
        // than its 4.05 m/s chase.
        _agent.speed = 2.2f;
        _agent.updateRotation = true;
        _nav.Stop(0); TryPlaySearch();
    }
    void SetChaseMotion()
    {
        _enemy.CurrentState = EnemyState.Chase; _nextPatrol = 0;
        _agent.speed = RunSpeed;
        _agent.updateRotation = true;
        _nav.Stop(0);
    }
    bool HasTravelRemaining() => _agent.pathPending || (_agent.hasPath && !_agent.isPathStale
        && _agent.remainingDistance > _agent.stoppingDistance + .12f);
    bool RouteTo(Vector3 point, float sampleRadius, float minTravel = 0)
    {
        // Keeps the current route when the new goal lies within 0.6 m of the previous one and
        // travel remains, so repeated calls do not recompute paths. The raw point, not the sampled
        // one, is stored as the goal.
        if (_followingPath && (_chaseGoal - point).sqrMagnitude < .36f && HasTravelRemaining()) return true;
        var filter = new NavMeshQueryFilter { agentTypeID = _agent.agentTypeID, areaMask = _agent.areaMask };
        if (!NavMesh.SamplePosition(point, out var hit, sampleRadius, filter)
            || (hit.position - transform.position).sqrMagnitude < minTravel * minTravel
            || !_agent.CalculatePath(hit.position, _chasePath) || _chasePath.status != NavMeshPathStatus.PathComplete) return false;
        _chaseGoal = point; _followingPath = true; _nav.SetDestination(hit.position); return true;
    }
    PlayerAvatar FindVisible(float range)
    {
        float maxSquare = range * range; PlayerAvatar best = null;
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (!CanTarget(player)) continue;
            float square = (player.transform.position - transform.position).sqrMagnitude;
            // The current target's squared distance is weighted by 0.72. Example: a target 5 m
            // away scores 18 and beats a newcomer 4.5 m away, who scores 20.25.
            float weighted = player == _target ? square * .72f : square;
            if (square < range * range && weighted < maxSquare
                && (Visible(player) || CanTableKickTarget(player))) { maxSquare = weighted; best = player; }
        }
        return best;
    }

    /// <summary>
    /// The trail holds the start plus up to 20 steps. Full query buffers are treated as blocked,
    /// and the _full fields keep the unscaled sizes that every scaling starts from.
    /// </summary>
    readonly Vector3[] _squeezeTrail = new Vector3[SqueezeSteps + 1];
    readonly Collider[] _squeezeOverlaps = new Collider[24];
    readonly RaycastHit[] _squeezeHits = new RaycastHit[24];
    CapsuleCollider _squeezeBody;
    Vector3 _fullCenter, _fullVisualScale, _fullHitCenter;
    float _fullHeight, _fullRadius, _squeezeScale = 1;
    int _squeezeMask, _squeezeFloorMask;
    float _nextSqueeze, _nextEscapeCheck;
    bool _squeezing, _squeezeBacktrack, _squeezeCancelled, _normalUpdatePosition, _normalUpdateRotation;
    int _squeezeNode, _squeezeEnd;

    bool TryBeginSqueeze(Vector3 towards)
    {
        if (!_host || _squeezing || Time.time < _nextSqueeze || !_agent.enabled || !_agent.isOnNavMesh
            || !CacheSqueezeBody()) return false;
        // Once the basic checks pass, the 0.68 s throttle is set even if no trail is found.
        _nextSqueeze = Time.time + .68f;
        var delta = towards - transform.position;
        // Only squeeze towards targets at roughly the same height.
        if (Mathf.Abs(delta.y) > 1.6f) return false;
        delta.y = 0;
        // The goal must be more than about 1.12 m away horizontally, and the full-size body must
        // fit where it stands now.
        if (delta.sqrMagnitude < 1.25f || !CanSqueezeOccupy(transform.position, 1)) return false;
        delta.Normalize();
        foreach (float angle in SqueezeAngles)
            if (PlanSqueeze(Quaternion.Euler(0, angle, 0) * delta, towards, false))
            {
                StartSqueeze();
                return true;
            }
        return false;
    }

    bool PlanSqueeze(Vector3 direction, Vector3 towards, bool recovering)
    {
        var start = transform.position;
        _squeezeTrail[0] = start;
        var previous = start;
        bool narrowed = recovering;
        float initialDistance = (towards - start).sqrMagnitude;
        for (int index = 1; index <= SqueezeSteps; index++)
        {
            var next = previous + direction * SqueezeStep;
            // Each 0.18 m step needs a floor within 0.55 m of the start height and must be
            // passable at the smallest scale.
            if (!TrySqueezeFloor(next, out float floorY) || Mathf.Abs(floorY - start.y) > .55f) break;
            next.y = floorY;
            if (!CanSqueezeStep(previous, next, SqueezeScale)) break;
            // narrowed records that some step is too tight for the full body. Recovery mode starts
            // it as true, because it only needs any exit.
            narrowed |= !CanSqueezeStep(previous, next, 1);
            _squeezeTrail[index] = next;
            // closer requires the squared distance to the goal to have dropped by more than 1. In
            // recovery this is always true.
            bool closer = recovering || (towards - next).sqrMagnitude < initialDistance - 1;
            // The trail succeeds at the first node, at least 3 steps (0.54 m) in, where a
            // full-size navmesh anchor is found. The anchor replaces that node as the end point.
            if (narrowed && closer && index >= 3 && TrySqueezeAnchor(next, out var anchor)
                && CanSqueezeStep(previous, anchor, SqueezeScale))
            {
                _squeezeTrail[index] = anchor;
                _squeezeEnd = index;
                return true;
            }
            previous = next;
        }
        return false;
    }

    void StartSqueeze()
    {
        // The agent's update flags are saved so the squeeze can move the transform directly.
        // RelinquishSqueezeAuthority restores them.
        _normalUpdatePosition = _agent.updatePosition;
        _normalUpdateRotation = _agent.updateRotation;
        if (_agent.enabled && _agent.isOnNavMesh)
        {
            _agent.ResetPath();
            _nav.Stop(.2f);
        }
        _agent.updatePosition = false;
        _agent.updateRotation = false;
        _squeezeNode = 1;
        _squeezeBacktrack = false;
        _squeezeCancelled = false;
        _nextEscapeCheck = 0;
        _squeezing = true;
    }

    bool TickSqueeze()
    {
        if (!_squeezing) return false;
        // Steps are capped at 0.055 s, so a long frame cannot carry the body through geometry.
        float step = Mathf.Min(Time.deltaTime, .055f);
        if (step <= 0) return true;
        int end = _squeezeBacktrack ? 0 : _squeezeEnd;
        var destination = _squeezeTrail[end];
        var offset = transform.position - destination;
        // At the end node, or at node 0 when backtracking, the body grows at 3.8 per second while
        // it fits. It finishes when full size is reached; if no anchor fits there, it looks for
        // another exit.
        if (offset.sqrMagnitude < .02f * .02f)
        {
            if (TrySqueezeAnchor(destination, out var anchor) && CanSqueezeStep(transform.position, anchor, SqueezeScale))
            {
                float expansion = Mathf.MoveTowards(_squeezeScale, 1, step * 3.8f);
                if (CanSqueezeStep(transform.position, anchor, expansion)) ApplySqueezeScale(expansion);
                if (_squeezeScale >= 1) FinishSqueeze(anchor);
            }
            else TryAlternateExit();
            return true;
        }
        // The body first shrinks to 0.34 at 4.2 per second (about 0.16 s from full size) before
        // moving at all.
        if (_squeezeScale > SqueezeScale)
        {
            ApplySqueezeScale(Mathf.MoveTowards(_squeezeScale, SqueezeScale, step * 4.2f));
            return true;
        }
        var next = _squeezeTrail[_squeezeNode];
        var current = transform.position;
        var candidate = Vector3.MoveTowards(current, next, step * SqueezeSpeed);
        // A blocked or floorless step starts a reversal, or a retry while already reversing.
        if (!TrySqueezeFloor(candidate, out _) || !CanSqueezeStep(current, candidate, SqueezeScale))
        {
            TryAlternateExit();
            return true;
        }
        var heading = candidate - current; heading.y = 0;
        if (heading.sqrMagnitude > .0001f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(heading),
                step * 440);
        transform.position = candidate;
        // Node indices are clamped to 0 and _squeezeEnd, so overshooting either end is impossible.
        if (candidate == next)
            _squeezeNode = _squeezeBacktrack ? Mathf.Max(0, _squeezeNode - 1)
                : Mathf.Min(_squeezeEnd, _squeezeNode + 1);
        return true;
    }

    void CancelSqueeze(bool immediate = false)
    {
        if (!_squeezing || (_squeezeCancelled && !immediate)) return;
        // Normally the squeeze reverses toward the start. An immediate cancel first tries to exit
        // directly, backward and then forward, at the current scale. If neither works, it still
        // reverses.
        int start = _squeezeBacktrack ? _squeezeNode : Mathf.Max(0, _squeezeNode - 1);
        int second = _squeezeBacktrack ? Mathf.Min(_squeezeEnd, _squeezeNode + 1) : _squeezeNode;
        if (immediate && (TryExitSqueeze(start, 0, -1) || TryExitSqueeze(second, _squeezeEnd, 1))) return;
        _squeezeCancelled = true;
        _squeezeNode = start;
        _squeezeBacktrack = true;
    }

    void TryAlternateExit()
    {
        // The first blockage reverses direction. While reversing, the forward route is re-checked
        // every 0.4 s and resumed if clear.
        if (!_squeezeBacktrack)
        {
            _squeezeBacktrack = true;
            _squeezeNode = Mathf.Max(0, _squeezeNode - 1);
            return;
        }
        if (Time.time < _nextEscapeCheck) return;
        _nextEscapeCheck = Time.time + .4f;
        int forward = Mathf.Min(_squeezeEnd, _squeezeNode + 1);
        if (!CheckSqueezeRoute(forward, _squeezeEnd, 1, out _)) return;
        _squeezeBacktrack = false;
        _squeezeNode = forward;
    }

    bool TryExitSqueeze(int first, int end, int step)
    {
        if (!CheckSqueezeRoute(first, end, step, out var anchor)) return false;
        FinishSqueeze(anchor);
        return true;
    }

    bool CheckSqueezeRoute(int first, int end, int step, out Vector3 anchor)
    {
        anchor = default;
        var current = transform.position;
        // Walks the nodes from first to end inclusive in the given direction. Each needs a floor
        // and must be passable at the current scale, and the last must have a full-size anchor.
        for (int index = first; ; index += step)
        {
            var candidate = _squeezeTrail[index];
            if (!TrySqueezeFloor(candidate, out _) || !CanSqueezeStep(current, candidate, _squeezeScale)) return false;
            current = candidate;
            if (index == end) break;
        }
        return TrySqueezeAnchor(current, out anchor) && CanSqueezeStep(current, anchor, _squeezeScale);
    }

    void RecoverSqueezeAuthority()
    {
        // Throttled to 0.75 s. If the full body fits on the navmesh here, the squeeze finishes at
        // once. Otherwise a recovery trail is planned forward or backward around the current
        // facing.
        if (!_host || _squeezing || _squeezeScale >= 1 || Time.time < _nextSqueeze || !CacheSqueezeBody()) return;
        _nextSqueeze = Time.time + .75f;
        var position = transform.position;
        if (TrySqueezeAnchor(position, out var anchor) && CanSqueezeStep(position, anchor, _squeezeScale))
        {
            StartSqueeze();
            FinishSqueeze(anchor);
            return;
        }
        var forward = transform.forward; forward.y = 0;
        foreach (float angle in SqueezeAngles)
        {
            var direction = Quaternion.Euler(0, angle, 0) * forward.normalized;
            if (PlanSqueeze(direction, position, true) || PlanSqueeze(-direction, position, true))
            {
                StartSqueeze();
                return;
            }
        }
    }

    /// <summary>
    /// Only the squeeze flag and the agent flags are restored here; the scale stays where it is.
    /// </summary>
    void RelinquishSqueezeAuthority()
    {
        if (!_squeezing) return;
        _squeezing = false;
        _agent.updatePosition = _normalUpdatePosition;
        _agent.updateRotation = _normalUpdateRotation;
    }

    void FinishSqueeze(Vector3 anchor)
    {
        transform.position = anchor;
        // If the warp fails, the agent is toggled off and on to reattach it. The path is then
        // cleared, and thinking and routing resume on the next tick.
        if (_agent.enabled && (!_agent.isOnNavMesh || !_agent.Warp(anchor)))
        {
            _agent.enabled = false;
            _agent.enabled = true;
        }
        if (_agent.enabled && _agent.isOnNavMesh) _agent.ResetPath();
        RelinquishSqueezeAuthority();
        ApplySqueezeScale(1);
        _followingPath = false;
        _nextSqueeze = Time.time + 1.6f;
        _nextRoute = _nextThink = 0;
    }

    bool TrySqueezeAnchor(Vector3 position, out Vector3 anchor)
    {
        var filter = new NavMeshQueryFilter { agentTypeID = _agent.agentTypeID, areaMask = _agent.areaMask };
        // An anchor is navmesh within 0.23 m whose floor ray agrees to within 0.12 m, and where
        // the full-size body fits.
        if (NavMesh.SamplePosition(position, out var hit, .23f, filter) && TrySqueezeFloor(hit.position, out float y)
            && Mathf.Abs(hit.position.y - y) < .12f && CanSqueezeOccupy(hit.position, 1))
        {
            anchor = hit.position;
            return true;
        }
        anchor = default;
        return false;
    }

    bool TrySqueezeFloor(Vector3 position, out float y)
    {
        // Casts down 0.52 m from 0.26 m above the point. It keeps the nearest upward-facing
        // surface (normal.y at least 0.76) that is static or kinematic. The floor mask excludes
        // the physics-prop layers.
        int count = Physics.RaycastNonAlloc(position + Vector3.up * .26f, Vector3.down, _squeezeHits,
            .52f, _squeezeFloorMask, QueryTriggerInteraction.Ignore);
        float distance = float.PositiveInfinity;
        y = position.y;
        if (count >= _squeezeHits.Length) return false;
        for (int index = 0; index < count; index++)
        {
            var hit = _squeezeHits[index];
            if (hit.distance >= distance || hit.normal.y < .76f || IgnoreSqueezeCollider(hit.collider)) continue;
            var rigidbody = hit.rigidbody;
            if (rigidbody != null && !rigidbody.isKinematic) continue;
            distance = hit.distance;
            y = hit.point.y;
        }
        return distance < float.PositiveInfinity;
    }

    bool CanSqueezeStep(Vector3 from, Vector3 to, float scale)
    {
        // The destination must fit first. A capsule then sweeps from the origin, ignoring walkable
        // hits at most 0.1 m above the higher foot, so resting on the floor does not count as
        // blocked.
        if (!CanSqueezeOccupy(to, scale)) return false;
        var motion = to - from;
        float distance = motion.magnitude;
        if (distance < .002f) return true;
        SqueezeCapsule(from, scale, out var bottom, out var top, out float radius);
        int count = Physics.CapsuleCastNonAlloc(bottom, top, radius, motion / distance, _squeezeHits,
            distance, _squeezeMask, QueryTriggerInteraction.Ignore);
        if (count >= _squeezeHits.Length) return false;
        for (int index = 0; index < count; index++)
        {
            var hit = _squeezeHits[index];
            bool walkableOverlap = hit.normal.y >= .76f
                && hit.point.y <= Mathf.Max(from.y, to.y) + .1f;
            if (!IgnoreSqueezeCollider(hit.collider) && !walkableOverlap) return false;
        }
        return true;
    }

    bool CanSqueezeOccupy(Vector3 position, float scale)
    {
        // Any overlap outside the revenant blocks, including players and enemies, which
        // _squeezeMask adds back.
        SqueezeCapsule(position, scale, out var bottom, out var top, out float radius);
        int count = Physics.OverlapCapsuleNonAlloc(bottom, top, radius, _squeezeOverlaps, _squeezeMask,
            QueryTriggerInteraction.Ignore);
        if (count >= _squeezeOverlaps.Length) return false;
        for (int index = 0; index < count; index++)
            if (!IgnoreSqueezeCollider(_squeezeOverlaps[index])) return false;
        return true;
    }

    bool IgnoreSqueezeCollider(Collider collider) => collider == null || collider.transform.IsChildOf(transform);

    void SqueezeCapsule(Vector3 position, float scale, out Vector3 bottom, out Vector3 top, out float radius)
    {
        // The center offset is scaled and then rotated. The bottom sphere is raised 0.018 m so the
        // capsule does not overlap the floor it stands on.
        var center = position + transform.rotation * (_fullCenter * scale);
        radius = _fullRadius * scale;
        float half = _fullHeight * scale * .5f - radius;
        bottom = center + Vector3.up * (-half + .018f);
        top = center + Vector3.up * half;
    }

    bool CacheSqueezeBody()
    {
        if (_squeezeBody != null) return true;
        // Needs the revenant's own CapsuleCollider and a built model. The unscaled sizes are
        // recorded once, on first success.
        if (GetComponent<CapsuleCollider>() is not { } collider || _model == null) return false;
        _squeezeBody = collider;
        _fullCenter = _squeezeBody.center;
        _fullHeight = _squeezeBody.height;
        _fullRadius = _squeezeBody.radius;
        _fullVisualScale = _model.transform.localScale;
        _fullHitCenter = _enemy.CenterTransform.localPosition;
        _squeezeMask = _walls | LayerMask.GetMask("Enemy", "Player");
        _squeezeFloorMask = _walls & ~LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart",
            "PhysGrabObjectHinge");
        return true;
    }

    void ApplySqueezeScale(float scale)
    {
        if (!CacheSqueezeBody()) return;
        // The scale is clamped to 0.34–1. The body collider, hit center, model and grip collider
        // are all scaled together, so they stay consistent.
        _squeezeScale = Mathf.Clamp(scale, SqueezeScale, 1);
        _squeezeBody.radius = _fullRadius * _squeezeScale;
        _squeezeBody.height = _fullHeight * _squeezeScale;
        _squeezeBody.center = _fullCenter * _squeezeScale;
        _enemy.CenterTransform.localPosition = _fullHitCenter * _squeezeScale;
        _model.transform.localScale = _fullVisualScale * _squeezeScale;
        ScalePlayerGrip(_squeezeScale);
    }
}
