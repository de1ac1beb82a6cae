/*
 * Turns a spawned enemy into the Maskarn monster and drives it on every client. Start switches off
 * the source enemy's scripts, renderers, audio and effects, creates its own animated model, and
 * registers itself in MaskarnNetwork.Actors under its photon view id. On the host, Update calls
 * Think every 0.1 s to choose state 0 (rest/roam), 1 (chase) or 2 (cast). State changes and a 2 s
 * timer send snapshots, which other clients apply in ApplySnapshot. Voice lines get a shared
 * PhotonNetwork.Time start and are played locally and sent, while LateUpdate smooths the model
 * onto the physics body and picks the animation clip on every client.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace MonsterLure;

// Maskarn levant le bras : navigation originale du Walker, aucun contact ni projectile,
// durée de 1,8 s avant de tisser la toile entre le sol et le plafond.
internal sealed class MaskarnController : MonoBehaviour
{
    /// <summary>
    /// Reads EnemyHealth's private "dead" flag through a field reference. Update and LateUpdate
    /// check it every frame to hide the model and drop the web.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyHealth, bool> EnemyDead = AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");
    private Enemy _enemy;
    private EnemyHealth _health;
    private EnemyNavMeshAgent _nav;
    private Animation _animation;
    private GameObject _model;
    private EnemyRigidbody _body;
    private NavMeshAgent _agent;
    private Transform _visualAnchor;
    /// <summary>
    /// Position of the body's followTarget in this transform's local space, captured once in Start.
    /// LateUpdate applies the negated value through the body transform to find the feet.
    /// </summary>
    private Vector3 _feetOffset;
    private Vector3 _visualPosition;
    private Vector3 _lastBodyPosition;
    private Quaternion _visualRotation;
    private bool _presentationReady;
    private bool _moving;
    private float _displaySpeed;
    /// <summary>
    /// Starts at -1 so the SetState(0) in Start is not swallowed by SetState's equality check.
    /// Think uses 0 for resting or roaming, 1 for chasing and 2 for casting.
    /// </summary>
    private int _state = -1;
    /// <summary>
    /// PhotonNetwork.Time when the current state began. The cast timings, the 1.2 s delay before
    /// casting and the cast clip's seek time are all measured from it.
    /// </summary>
    private double _phase;
    /// <summary>
    /// Newest phase accepted from a snapshot. Negative infinity lets the first one through.
    /// </summary>
    private double _receivedPhase = double.NegativeInfinity;
    /// <summary>
    /// Earliest network time for the next cast. It starts at 0, so the first chase may cast as soon
    /// as its other conditions hold.
    /// </summary>
    private double _nextCast;
    private float _nextThink;
    private float _nextSnapshot;
    private float _nextRoam;
    private PlayerAvatar _target;
    /// <summary>
    /// Last known target position and local time. Think uses them to keep chasing for 4 s after
    /// sight is lost.
    /// </summary>
    private Vector3 _lastSeenPosition;
    private float _lastSeenAt;
    private Vector3 _floor;
    private Vector3 _ceiling;
    /// <summary>
    /// Clip last cross-faded by LateUpdate. Clearing it forces a fresh cross-fade on the next
    /// frame.
    /// </summary>
    private string _clip = "";
    private int _id;
    /// <summary>
    /// Start time of the newest accepted cast laugh. A request whose start is equal or earlier is
    /// ignored, so duplicate or late copies of an event do not restart the sound.
    /// </summary>
    private double _lastCastLaugh = double.NegativeInfinity;
    private AudioSource _laugh;
    private AudioSource _idleLaugh;
    private AudioSource _sightingAudio;
    private AudioSource _castLaughAudio;
    /// <summary>
    /// Keeps the sighting line to once per acquired target. It is cleared when the target is
    /// forgotten or the host role changes.
    /// </summary>
    private bool _sightingAnnounced;
    private double _lastSightingSound = double.NegativeInfinity;
    private double _lastIdleSound = double.NegativeInfinity;
    /// <summary>
    /// Zero means no idle roll is scheduled yet. TickIdleLaugh fills it in on first use.
    /// </summary>
    private double _nextIdleRoll;
    /// <summary>
    /// Host role seen on the previous frame, compared in Update to detect a change of host.
    /// </summary>
    private bool _wasMaster;
    /// <summary>
    /// Static, so every Maskarn shares one generated clip.
    /// </summary>
    private static AudioClip _laughClip;
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Dead =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");

    /// <summary>
    /// The host creates it in Think; other clients create it in ApplySnapshot from the snapshot's
    /// end time.
    /// </summary>
    internal MaskarnWeb Web { get; private set; }

    private void Start()
    {
        _enemy = GetComponent<Enemy>();
        _health = GetComponent<EnemyHealth>();
        _nav = GetComponent<EnemyNavMeshAgent>();
        // Falls back to 0 when there is no PhotonView. The id is the Actors key and is sent with
        // every event.
        _id = GetComponent<PhotonView>()?.ViewID ?? 0;
        if (MaskarnNetwork.Visual == null || _health == null || _nav == null)
        {
            MonsterLure.Logger.LogError("Maskarn: modele/sante/navigation indisponible.");
            enabled = false;
            return;
        }
        // Lets incoming network events find this controller by view id. A later registration with
        // the same id replaces the earlier one.
        MaskarnNetwork.Actors[_id] = this;
        var parent = GetComponentInParent<EnemyParent>();
        parent.enemyName = "Maskarn";
        parent.enemyNameLocalized = null;
        _body = parent.GetComponentInChildren<EnemyRigidbody>(true);
        _agent = GetComponent<NavMeshAgent>();
        if (_body != null)
        {
            _body.positionSpeedIdle = 2.2f;
            _body.positionSpeedChase = 5.5f;
            // Captured only when a body exists; otherwise LateUpdate uses transform.position as
            // the feet.
            _feetOffset = transform.InverseTransformPoint(_body.followTarget.position);
        }
        _health.health = 650;
        // The current health lives in a non-public field, so it is set through reflection to match
        // the 650 maximum.
        AccessTools.Field(typeof(EnemyHealth), "healthCurrent").SetValue(_health, 650);

        // Désactiver toute navigation, perception et attaque du Walker d'origine.
        foreach (var m in parent.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Matches by type name. The prefix test also catches every type whose name starts with
            // EnemySlowWalker.
            var name = m.GetType().Name;
            if (name.StartsWith("EnemySlowWalker", StringComparison.Ordinal) ||
                name == "HurtCollider" || name == "EnemyStateChase" ||
                name == "EnemyStateChaseBegin" || name == "EnemyStateLookUnder")
                m.enabled = false;
        }

        // Couper aussi les animations, rendus, audio et effets du Walker source.
        foreach (var animator in parent.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
        foreach (var renderer in parent.GetComponentsInChildren<Renderer>(true)) renderer.forceRenderingOff = true;
        foreach (var particle in parent.GetComponentsInChildren<ParticleSystem>(true)) particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        foreach (var source in parent.GetComponentsInChildren<AudioSource>(true))
        { source.Stop(); source.enabled = false; }

        // Anchor that LateUpdate moves each frame to the smoothed feet pose. It is placed under
        // parent.EnableObject rather than under this transform.
        _visualAnchor = new GameObject("Maskarn presentation").transform;
        _visualAnchor.SetParent(parent.EnableObject.transform, false);
        _model = Instantiate(MaskarnNetwork.Visual, _visualAnchor, false);
        _model.name = "Maskarn Visual";
        _animation = _model.GetComponentInChildren<Animation>();
        // The model's renderers are switched on explicitly, whatever their state in the prefab.
        foreach (var renderer in _model.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = true;
            renderer.forceRenderingOff = false;
        }
        _animation.Play("Idle");
        // Sample evaluates the Idle pose immediately instead of waiting for the next animation
        // update.
        _animation.Sample();
        MonsterLure.Logger.LogInfo(
            $"Maskarn: modele anime instancie, {_model.GetComponentsInChildren<SkinnedMeshRenderer>().Length} maillage, echelle {_model.transform.localScale}.");

        // Looping 3D laugh with linear falloff from 4 to 25 units. Update plays it only while
        // chasing.
        _laugh = gameObject.AddComponent<AudioSource>();
        _laugh.spatialBlend = 1f;
        _laugh.minDistance = 4f;
        _laugh.maxDistance = 25f;
        _laugh.rolloffMode = AudioRolloffMode.Linear;
        _laugh.volume = 0.7f;
        _laugh.loop = true;
        _laugh.dopplerLevel = 0f;
        _laugh.clip = LaughClip();
        // Records the role before the first Update, so that frame is not mistaken for a change of
        // host.
        _wasMaster = SemiFunc.IsMasterClientOrSingleplayer();
        SetState(0);
    }

    /// <summary>
    /// Synthesises a 3 s mono clip at 22050 Hz once, then returns the cached clip. The noise
    /// generator is seeded with 650, so every client builds identical samples.
    /// </summary>
    private static AudioClip LaughClip()
    {
        if (_laughClip != null) return _laughClip;
        const int rate = 22050;
        var data = new float[rate * 3];
        var random = new System.Random(650);
        for (var i = 0; i < data.Length; i++)
        {
            var time = i / (float)rate;
            // Pulses repeat every 0.42 s, and each is a half-sine envelope over its first 0.28 s.
            // At t = 0.14 s, phase 0.14 gives sin(pi*0.5) = 1. At t = 0.35 s, phase 0.35 exceeds
            // 0.28, so the sample is silent, and nothing sounds after 2.55 s.
            var phase = time % 0.42f;
            var pulse = Mathf.Sin(Mathf.PI * Mathf.Clamp01(phase / 0.28f));
            if (phase > 0.28f || time > 2.55f) pulse = 0f;
            // Pitch wobbles 22 Hz around 105 Hz at 5 rad/s and drops by up to 21 Hz (0.28*75)
            // within each pulse.
            var pitch = 105f + 22f * Mathf.Sin(time * 5f) - phase * 75f;
            var wave = 2f * Mathf.PI * pitch * time;
            var signal = 0.33f * Mathf.Sin(wave) + 0.13f * Mathf.Sin(wave * 2f) +
                         0.05f * ((float)random.NextDouble() * 2f - 1f);
            data[i] = pulse * signal;
        }
        _laughClip = AudioClip.Create("Maskarn original laugh", data.Length, 1, rate, false);
        _laughClip.SetData(data, 0);
        return _laughClip;
    }

    /// <summary>
    /// Repeating the current state is a no-op, so Think can call SetState(0) every tick without
    /// resetting the phase or flooding snapshots. The host sends a snapshot on each real change.
    /// </summary>
    private void SetState(int state)
    {
        if (_state == state) return;
        _state = state;
        _phase = PhotonNetwork.Time;
        _clip = "";
        if (SemiFunc.IsMasterClientOrSingleplayer()) Snapshot();
    }

    private void Update()
    {
        if (_enemy == null || _health == null) return;
        var master = SemiFunc.IsMasterClientOrSingleplayer();
        // On a change of host, both sides drop the local web, reset the sighting flag, push the
        // next cast 25 s out and return to state 0.
        if (master != _wasMaster)
        {
            _wasMaster = master;
            _sightingAnnounced = false;
            if (Web != null) { Destroy(Web.gameObject); Web = null; }
            _nextCast = PhotonNetwork.Time + 25d;
            SetState(0);
        }
        // While dead the model is hidden, all sounds stop and the web is destroyed. The host keeps
        // sending a snapshot every 2 s, and the return skips thinking.
        if (EnemyDead(_health))
        {
            StopIdleLaugh();
            StopSighting();
            StopCastLaugh();
            _model.SetActive(false);
            _laugh.Stop();
            if (Web != null) { Destroy(Web.gameObject); Web = null; } // Jamais de toile fantôme.
            if (master && Time.time >= _nextSnapshot)
            {
                _nextSnapshot = Time.time + 2f;
                Snapshot();
            }
            return;
        }
        _model.SetActive(true);
        if (master && Time.time >= _nextThink) { _nextThink = Time.time + 0.1f; Think(); }
        // Runs on every client, because each one must stop its own idle laugh when the monster
        // stops resting; only the host rolls new laughs.
        TickIdleLaugh(master);
        if (master && Time.time >= _nextSnapshot)
        {
            _nextSnapshot = Time.time + 2f;
            Snapshot();
        }

        // The looping laugh plays only while chasing and while neither the sighting line nor the
        // cast laugh is held, so the voices do not stack.
        var sourceActive = _state == 1 && _sightingAudio == null && _castLaughAudio == null;
        if (sourceActive && !_laugh.isPlaying) _laugh.Play();
        else if (!sourceActive && _laugh.isPlaying) _laugh.Stop();

        // Orienter le corps dans la direction de déplacement de l'agent.
        if (master && _state != 2 && !_enemy.IsStunned() && _agent != null && _agent.enabled && _agent.isOnNavMesh)
        {
            var direction = _agent.desiredVelocity;
            direction.y = 0f;
            if (direction.sqrMagnitude > 0.02f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(direction), 240f * Time.deltaTime);
        }
    }

    private void LateUpdate()
    {
        if (_model == null || _visualAnchor == null || _health == null || EnemyDead(_health)) return;

        // Le visuel suit l'EnemyRigidbody plutôt que le transform navigué par l'IA.
        // La géométrie est donc ancrée directement aux pieds.
        var feet = _body != null ? _body.transform.TransformPoint(-_feetOffset) : transform.position;
        var rotation = _body != null ? _body.transform.rotation : transform.rotation;
        var delta = Time.deltaTime;
        // A zero frame time would divide by zero in the speed estimate below, so the frame is
        // skipped.
        if (delta <= 0f) return;

        // Measure the body's own horizontal velocity rather than the NavMesh velocity.
        if (!_presentationReady || (feet - _lastBodyPosition).sqrMagnitude > 25f)
        {
            _visualPosition = feet;
            _visualRotation = rotation;
            _lastBodyPosition = feet;
            _displaySpeed = 0f;
            _moving = false;
            _presentationReady = true;
        }
        var actual = feet - _lastBodyPosition;
        actual.y = 0f;
        // Speed is capped at 6 m/s. For example, 0.05 m moved in 0.016 s measures about 3.1 m/s.
        var currentSpeed = Mathf.Min(6f, actual.magnitude / delta);
        // Smoothed with a 0.15 s time constant, which gives a blend factor of about 0.105 per
        // frame at 60 fps.
        _displaySpeed = Mathf.Lerp(_displaySpeed, currentSpeed, 1f - Mathf.Exp(-delta / 0.15f));
        _lastBodyPosition = feet;
        // Exponential damping follows the body; the horizontal lag is capped at 0.35 m.
        var visualLerp = 1f - Mathf.Exp(-delta / 0.065f);
        _visualPosition = Vector3.Lerp(_visualPosition, feet, visualLerp);
        _visualRotation = Quaternion.Slerp(_visualRotation, rotation, 1f - Mathf.Exp(-delta / 0.08f));
        _visualPosition = feet + Vector3.ClampMagnitude(_visualPosition - feet, 0.35f);
        // If the source enemy itself is physically grabbed, refuse to smooth across the jump.
        if (_body != null && _body.physGrabObject != null && _body.physGrabObject.grabbed)
        {
            _visualPosition = feet;
            _visualRotation = rotation;
        }
        _visualAnchor.SetPositionAndRotation(_visualPosition, _visualRotation);

        // Hysteresis: start moving above 0.25 m/s, stop only below 0.1 m/s.
        _moving = _moving ? _displaySpeed > 0.1f : _displaySpeed > 0.25f;
        // Priority order is stun, then cast, then moving while chasing, then moving, then idle. A
        // chasing monster that stands still therefore shows Idle.
        var clip = _enemy.IsStunned() ? "HitReaction" : _state == 2 ? "Stop_WebCast_CeilingLaugh" : _moving ? _state == 1 ? "Walk_SadisticLaugh" : "Walk" : "Idle";
        // A clip missing from the Animation leaves _clip unchanged, so the switch is retried each
        // frame.
        if (_clip != clip && _animation[clip] != null)
        {
            _clip = clip;
            _animation.CrossFade(clip, 0.22f);
            // Seeks the cast clip to the time elapsed since the cast began, clamped to 0–8 s. A
            // client that learns of the cast late joins it mid-animation.
            if (_state == 2) _animation[clip].time = Mathf.Clamp((float)(PhotonNetwork.Time - _phase), 0f, 8f);
        }

        // Match walking/running cadence to the actual monster speed. NavMesh corners
        // and wall sliding can change velocity without changing EnemyState, so cadence is
        // independent of the state boundary.
        if (_animation[clip] != null)
            _animation[clip].speed = clip == "Walk_SadisticLaugh"
                ? Mathf.Clamp(_displaySpeed / 2.5f, 0.75f, 1.8f)
                : clip == "Walk" ? Mathf.Clamp(_displaySpeed / 1.5f, 0.65f, 1.3f) : 1f;
    }

    private void TickIdleLaugh(bool master)
    {
        // Resting means state 0, not stunned, and the enemy roaming or investigating.
        var rest = _state == 0 && !_enemy.IsStunned() &&
                   (_enemy.CurrentState == EnemyState.Roaming ||
                    _enemy.CurrentState == EnemyState.Investigate);
        if (!rest) StopIdleLaugh();
        if (!master) return;
        var now = PhotonNetwork.Time;
        if (_nextIdleRoll <= 0.0)
            _nextIdleRoll = now + MaskarnNetwork.IdleInterval.Value;
        if (now < _nextIdleRoll) return;
        // One roll per IdleInterval seconds. If IdleChance is 25, Range(0, 100) returns 0–99, so
        // 25 of the 100 values trigger a laugh.
        _nextIdleRoll = now + MaskarnNetwork.IdleInterval.Value;
        if (rest && _idleLaugh == null &&
            GameDirector.instance.currentState == GameDirector.gameState.Main &&
            UnityEngine.Random.Range(0, 100) < MaskarnNetwork.IdleChance.Value &&
            MaskarnNetwork.IdleVolume.Value > 0f)
        {
            // Scheduled 0.3 s ahead so that remote clients can start it on time.
            var start = now + 0.3;
            PlayIdleLaugh(start, MaskarnNetwork.IdleVolume.Value);
            MaskarnNetwork.Send("idleLaugh", _id, start, MaskarnNetwork.IdleVolume.Value);
        }
    }

    /// <summary>
    /// Accepts only a start later than the last one played. Delay is how far the start lies
    /// ahead; both values passed are non-negative and at most one is nonzero. For example, if a
    /// client receives a laugh scheduled at now+0.3 half a second later, delay is -0.2, so the
    /// second value is 0.2 and the first is 0.
    /// </summary>
    internal void PlayIdleLaugh(double start, float volume)
    {
        if (!isActiveAndEnabled || _health == null || EnemyDead(_health) || start <= _lastIdleSound) return;
        _lastIdleSound = start;
        StopIdleLaugh();
        var delay = start - PhotonNetwork.Time;
        _idleLaugh = SpellAudio.Play(gameObject, "Maskarn_Idle_Echo", transform.position,
            true, volume, (float)Math.Max(0d, delay), (float)Math.Max(0d, -delay));
    }

    private void StopIdleLaugh()
    {
        if (_idleLaugh != null) Destroy(_idleLaugh.gameObject);
        _idleLaugh = null;
    }

    /// <summary>
    /// Same start-time gating as PlayIdleLaugh. It silences the idle laugh, any earlier sighting
    /// and the looping laugh, but leaves a cast laugh playing.
    /// </summary>
    internal void PlaySighting(double start, float volume)
    {
        if (!isActiveAndEnabled || _health == null || EnemyDead(_health) || start <= _lastSightingSound) return;
        _lastSightingSound = start;
        StopIdleLaugh();
        StopSighting();
        if (_laugh != null) _laugh.Stop();
        var delay = start - PhotonNetwork.Time;
        _sightingAudio = SpellAudio.Play(gameObject, "Maskarn_I_See_You", transform.position,
            false, volume, (float)Math.Max(0d, delay), (float)Math.Max(0d, -delay));
    }

    private void StopSighting()
    {
        if (_sightingAudio != null) Destroy(_sightingAudio.gameObject);
        _sightingAudio = null;
    }

    /// <summary>
    /// Same start-time gating. It stops every other voice, including a previous cast laugh.
    /// </summary>
    internal void PlayCastLaugh(double start, float volume)
    {
        if (!isActiveAndEnabled || _health == null || EnemyDead(_health) ||
            start <= _lastCastLaugh) return;
        _lastCastLaugh = start;
        StopIdleLaugh();
        StopSighting();
        StopCastLaugh();
        if (_laugh != null) _laugh.Stop();
        var delay = start - PhotonNetwork.Time;
        _castLaughAudio = SpellAudio.Play(gameObject, "Maskarn_Cast_Laugh", transform.position,
            false, volume, (float)Math.Max(0d, delay), (float)Math.Max(0d, -delay));
    }

    private void StopCastLaugh()
    {
        if (_castLaughAudio != null) Destroy(_castLaughAudio.gameObject);
        _castLaughAudio = null;
    }

    private void Think()
    {
        // Despawn phase, host only: hand over to EnemyStateDespawn.
        if (_enemy.CurrentState == EnemyState.Despawn)
        {
            SetState(0);
            _enemy.GetComponent<EnemyStateDespawn>()?.Despawn();
            return;
        }
        // A stun or spawn interrupts a cast and shortens the cooldown to 5 s, instead of the 25 s
        // set when the cast began.
        if (_enemy.IsStunned() || _enemy.CurrentState == EnemyState.Spawn)
        {
            if (_state == 2) _nextCast = PhotonNetwork.Time + 5d;
            SetState(0);
            return;
        }

        // Casting phase: stand still, spin the web after 1.8 s, finish after 8 s.
        if (_state == 2)
        {
            _nav.Stop(0.2f);
            var elapsed = PhotonNetwork.Time - _phase;
            // The web is built once, 1.8 s into the cast, and given a 15 s end. The immediate
            // snapshot lets clients build their copy, and the cast laugh is scheduled 0.15 s
            // ahead.
            if (elapsed >= 1.8 && Web == null)
            {
                Web = new GameObject("Maskarn Cursed Web").AddComponent<MaskarnWeb>();
                Web.Initialize(_id, _floor, _ceiling, PhotonNetwork.Time + 15d);
                Snapshot();
                if (MaskarnNetwork.CastLaughVolume.Value > 0f)
                {
                    var start = PhotonNetwork.Time + 0.15;
                    PlayCastLaugh(start, MaskarnNetwork.CastLaughVolume.Value);
                    MaskarnNetwork.Send("castLaugh", _id, start, MaskarnNetwork.CastLaughVolume.Value);
                }
            }
            if (elapsed >= 8d) SetState(0);   // End of the cast.
            return;
        }

        PlayerAvatar playerAvatar = null;
        var vision = _enemy.GetComponent<EnemyVision>();
        var sqrDistance = float.MaxValue;
        // Only players this enemy's vision currently triggers are considered. The current target
        // wins at once, even if farther away; otherwise the nearest by squared distance is taken.
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (player == null || Dead(player) || !player.isActiveAndEnabled || player.photonView == null ||
                vision == null ||
                !vision.VisionTriggered.TryGetValue(player.photonView.ViewID, out var triggered) || !triggered) continue;
            var d = (player.transform.position - transform.position).sqrMagnitude;
            if (player == _target) { playerAvatar = player; sqrDistance = d; break; }
            if (d < sqrDistance) { playerAvatar = player; sqrDistance = d; }
        }

        var visible = playerAvatar != null;
        if (visible)
        {
            if (!_sightingAnnounced)
            {
                _sightingAnnounced = true;
                if (MaskarnNetwork.SightingVolume.Value > 0f)
                {
                    var start = PhotonNetwork.Time + 0.3;
                    PlaySighting(start, MaskarnNetwork.SightingVolume.Value);
                    MaskarnNetwork.Send("sighting", _id, start, MaskarnNetwork.SightingVolume.Value);
                }
            }
            _target = playerAvatar;
            _lastSeenAt = Time.time;
            _lastSeenPosition = playerAvatar.transform.position;
        }
        else if (_target != null && _target.isActiveAndEnabled && !Dead(_target) && Time.time - _lastSeenAt < 4f)
        {
            playerAvatar = _target; sqrDistance = (_lastSeenPosition - transform.position).sqrMagnitude;
        }
        else { _target = null; _sightingAnnounced = false; }

        if (playerAvatar == null)
        {
            SetState(0);
            _enemy.CurrentState = EnemyState.Roaming;
            _body?.IdleSet(0.2f);
            // Without an EnemyStateRoaming component, a random level path point is picked at most
            // every 5 s. The roam values passed to UpdateAgent are 1.5 and 8, against 4.5 and 8
            // when chasing.
            if (GetComponent<EnemyStateRoaming>() == null && Time.time >= _nextRoam)
            {
                _nextRoam = Time.time + 5f;
                var pathPoints = LevelGenerator.Instance.LevelPathPoints;
                if (pathPoints.Count > 0)
                {
                    var point = pathPoints[UnityEngine.Random.Range(0, pathPoints.Count)];
                    if (point != null) _nav.SetDestination(point.transform.position);
                }
                _nav.UpdateAgent(1.5f, 8f);
            }
            return;
        }

        // Chase towards the last seen position.
        SetState(1);
        _enemy.CurrentState = EnemyState.Chase;
        _nav.UpdateAgent(4.5f, 8f);
        // The destination is snapped to the NavMesh within 2 units. If nothing is found there, the
        // previous destination stands.
        if (NavMesh.SamplePosition(_lastSeenPosition, out var hit, 2f, NavMesh.AllAreas)) _nav.SetDestination(hit.position);

        // With a close visible target and a solid ceiling at least 1.6 units above,
        // stop and raise the arm before spinning the web.
        if (visible && _sightingAudio == null &&
            PhotonNetwork.Time - _phase >= 1.2 && sqrDistance <= 64f && Web == null &&
            PhotonNetwork.Time >= _nextCast)
        {
            // The ray starts 0.6 up and reaches 12 units on the Default layer. The hit must face
            // mostly downward (normal y at most -0.65), must not belong to a rigidbody, and must
            // lie at least 1.6 from the ray origin, which is 2.2 above the transform.
            var origin = transform.position + Vector3.up * 0.6f;
            var mask = LayerMask.GetMask("Default");
            if (Physics.Raycast(origin, Vector3.up, out var ceiling, 12f, mask, QueryTriggerInteraction.Ignore) &&
                ceiling.normal.y <= -0.65f && ceiling.collider.attachedRigidbody == null &&
                ceiling.distance >= 1.6f &&
                NavMesh.SamplePosition(transform.position, out var floor, 2f, NavMesh.AllAreas))
            {
                _floor = floor.position;
                _ceiling = ceiling.point;
                // The 25 s cooldown is counted from the start of the cast.
                _nextCast = PhotonNetwork.Time + 25d;
                _nav.Stop(0.2f);
                SetState(2);
            }
        }
    }

    /// <summary>
    /// Sends state, phase, floor, ceiling, the web's end time (0 without a web) and its captures,
    /// in the order ApplySnapshot reads from indices 1 to 6.
    /// </summary>
    private void Snapshot() =>
        MaskarnNetwork.Send("snapshot", _id, _state, _phase, _floor, _ceiling,
            Web != null ? Web.End : 0d,
            Web != null ? Web.Captures() : Array.Empty<object>());

    internal void ApplySnapshot(object[] data)
    {
        // Refuse malformed events.
        if (data[1] is not int state || state is < 0 or > 2 ||
            data[2] is not double phase || data[3] is not Vector3 floor ||
            data[4] is not Vector3 ceiling || data[5] is not double end) return;
        // Phase timestamps only grow. Discard late packets instead of
        // replacing a newer snapshot with an older one.
        if (phase < _receivedPhase) return;
        // An equal phase is accepted, so the repeated 2 s snapshots of an unchanged state still
        // refresh the web and its captures.
        _receivedPhase = phase;
        if (_state != state) _clip = "";
        _state = state; _phase = phase; _floor = floor; _ceiling = ceiling;
        // Builds a local web only if its end lies ahead by at most 15.5 s, which is the 15 s
        // lifetime plus a margin. Example: a web created at T with end T+15 that reaches a client
        // at T+3 is accepted.
        if (end > PhotonNetwork.Time && end <= PhotonNetwork.Time + 15.5 && Web == null)
        {
            Web = new GameObject("Maskarn Cursed Web").AddComponent<MaskarnWeb>();
            Web.Initialize(_id, floor, ceiling, end);
        }
        if (end == 0d && Web != null) { Destroy(Web.gameObject); Web = null; } // La toile n'existe plus chez l'hôte.
        // Each capture must be a two-element array of a view id and a start time. Entries whose
        // view has no PlayerAvatar are skipped.
        if (Web == null || data[6] is not object[] captures) return;
        foreach (var entry in captures)
        {
            if (entry is object[] { Length: 2 } capture && capture[0] is int viewId && capture[1] is double start)
            {
                var victim = PhotonView.Find(viewId)?.GetComponent<PlayerAvatar>();
                if (victim != null) Web.CaptureRemote(victim, start);
            }
        }
    }

    private void OnDisable()
    {
        StopIdleLaugh();
        StopSighting();
        StopCastLaugh();
        // Clearing _presentationReady makes LateUpdate snap to the body when the component is
        // re-enabled. Resetting the idle roll schedules a new one from scratch.
        _sightingAnnounced = false; _nextIdleRoll = 0d;
        _presentationReady = false; _target = null;
        if (_laugh != null) _laugh.Stop();
        if (Web != null) { Destroy(Web.gameObject); Web = null; }
        // The host's snapshot now carries end 0, so clients remove their copy of the web.
        if (_enemy != null && SemiFunc.IsMasterClientOrSingleplayer()) Snapshot();
    }

    private void OnDestroy()
    {
        // Removes this controller from Actors and destroys the model, the anchor and the added
        // AudioSource.
        MaskarnNetwork.Actors.Remove(_id);
        if (_model != null) Destroy(_model);
        if (_visualAnchor != null) Destroy(_visualAnchor.gameObject);
        if (_laugh != null) Destroy(_laugh);
    }
}
