// Stand-in for the host game's own classes: not the real game. Only the members MonsterLure calls,
// with just enough behaviour for a small level built by the host program: players with health,
// tumble and a grabber, valuables, enemies with a nav agent, vision, stun and health, the level,
// run and game directors, and the map. Methods the plug-in patches are kept out of inlining.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Object = UnityEngine.Object;

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player's avatar.</summary>
    public static PlayerAvatar instance;
    public bool deadSet, isDisabled, isCrouching, isSprinting, isSliding;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PhysGrabber physGrabber;
    void Awake()
    {
        photonView = GetComponent<PhotonView>(); playerHealth = GetComponent<PlayerHealth>();
        tumble = GetComponent<PlayerTumble>(); physGrabber = GetComponent<PhysGrabber>();
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100, maxHealth = 100;
    public PlayerAvatar playerAvatar;
    void Awake() => playerAvatar = GetComponent<PlayerAvatar>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool unblockable = false)
    {
        if (damage <= 0 || playerAvatar.deadSet) return;
        health = Math.Max(0, health - damage);
        if (health == 0) playerAvatar.deadSet = true;
    }
    /// <summary>Hurt from another client's side: the stand-in hurts the one local copy.</summary>
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool unblockable) => Hurt(damage, savingGrace, enemyIndex, unblockable);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(int amount, bool effect = true)
    {
        if (amount <= 0 || playerAvatar.deadSet) return;
        health = Math.Min(maxHealth, health + amount);
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float EnergySprintDrain = 1f, SprintSpeed = 3f, sprintRechargeAmount = 2f, JumpForce = 17f, CrouchSpeed = 1f;
    public float EnergyStart = 40f, EnergyCurrent = 40f, MoveSpeed = 2f;
    /// <summary>Input the host program sets; the results below are what one step made of it.</summary>
    public bool sprinting, jumping;
    public float SpeedCurrent, JumpImpulse, InputDisableTimer;
    void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => EnergyCurrent = EnergyStart;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        bool crouching = PlayerAvatar.instance != null && PlayerAvatar.instance.isCrouching;
        if (sprinting && EnergyCurrent > 0f && !crouching) { SpeedCurrent = SprintSpeed; EnergyCurrent = Math.Max(0f, EnergyCurrent - EnergySprintDrain); }
        else { SpeedCurrent = crouching ? CrouchSpeed : MoveSpeed; EnergyCurrent = Math.Min(EnergyStart, EnergyCurrent + sprintRechargeAmount * Time.fixedDeltaTime); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (InputDisableTimer > 0f) { InputDisableTimer -= Time.deltaTime; JumpImpulse = 0f; return; }
        JumpImpulse = jumping ? JumpForce : 0f;
    }
    public void InputDisable(float time) => InputDisableTimer = Math.Max(InputDisableTimer, time);
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Rigidbody rb;
    public bool isTumbling;
    public float tumbleStunTimer, customGravityOverrideTimer, impactHurtTimer;
    public int impactHurtDamage;
    void Awake() { playerAvatar = GetComponent<PlayerAvatar>(); rb = GetComponent<Rigidbody>(); }
    public void TumbleSet(bool _isTumbling, bool _playerInput) => isTumbling = _isTumbling;
    public void TumbleStunTime(float time) => tumbleStunTimer = Math.Max(tumbleStunTimer, time);
    public void ImpactHurtSet(float time, int damage) { impactHurtTimer = time; impactHurtDamage = damage; }
    public void TumbleForce(Vector3 force) { if (rb != null) rb.AddForce(force, ForceMode.Impulse); }
    /// <summary>The player struggles out of a tumble once the stun is over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakFree() { if (isTumbling && tumbleStunTimer <= 0f) TumbleSet(false, false); }
    /// <summary>A tumbling player hits something: the impact hurts while its timer runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakImpact() { if (impactHurtTimer > 0f && impactHurtDamage > 0) playerAvatar.playerHealth.Hurt(impactHurtDamage, true); }
    void Update()
    {
        float dt = Time.deltaTime;
        tumbleStunTimer = Math.Max(0f, tumbleStunTimer - dt); customGravityOverrideTimer = Math.Max(0f, customGravityOverrideTimer - dt); impactHurtTimer = Math.Max(0f, impactHurtTimer - dt);
    }
}

public class PhysGrabber : MonoBehaviour
{
    public float grabStrength = 1f, grabRange = 4f, grabReleaseDistance = 8f;
    public PlayerAvatar playerAvatar;
    public bool grabbed;
    public Transform grabbedObjectTransform;
    public PhysGrabObject grabbedPhysGrabObject;
    public StaticGrabObject grabbedStaticGrabObject;
    /// <summary>Outcome of the last steps, read by the host program.</summary>
    public float pullForce, turnSpeed, climbForce, grabDisableTimer;
    void Awake() => playerAvatar = GetComponent<PlayerAvatar>();
    /// <summary>Looks for the nearest grabbable within grabRange; with grab set, takes hold of it.</summary>
    public void RayCheck(bool grab)
    {
        if (!grab || grabbed || grabDisableTimer > 0f) return;
        Vector3 from = transform.position;
        float reach = grabRange; // read here, in the method's own body, as the host game does
        PhysGrabObject target = Object.FindObjectsOfType<PhysGrabObject>().Where(o => !o.dead && Vector3.Distance(o.transform.position, from) <= reach)
            .OrderBy(o => Vector3.Distance(o.transform.position, from)).FirstOrDefault();
        StaticGrabObject fixedTarget = Object.FindObjectsOfType<StaticGrabObject>().Where(o => o.colliderTransform != null && Vector3.Distance(o.colliderTransform.position, from) <= reach)
            .OrderBy(o => Vector3.Distance(o.colliderTransform.position, from)).FirstOrDefault();
        if (fixedTarget != null && (target == null || Vector3.Distance(fixedTarget.colliderTransform.position, from) < Vector3.Distance(target.transform.position, from)))
        { grabbedStaticGrabObject = fixedTarget; grabbedObjectTransform = fixedTarget.colliderTransform; fixedTarget.playerGrabbing.Add(this); grabbed = true; return; }
        if (target == null) return;
        grabbedPhysGrabObject = target; grabbedObjectTransform = target.transform; grabbed = true;
        target.playerGrabbing.Add(this); target.grabbed = true; target.grabbedLocal = playerAvatar == PlayerAvatar.instance;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysGrabLogic()
    {
        if (!grabbed || grabbedObjectTransform == null) return;
        if (Vector3.Distance(grabbedObjectTransform.position, transform.position) > grabReleaseDistance) { ReleaseObject(-1, 0.1f); return; }
        pullForce = grabStrength * 10f;
        if (grabbedStaticGrabObject != null) GrabStateClimb();
        else ObjectTurning();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStateClimb() => climbForce = grabStrength * 5f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ObjectTurning() => turnSpeed = grabStrength * 2f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (grabDisableTimer > 0f) grabDisableTimer -= Time.deltaTime;
        if (grabbed) PhysGrabLogic();
    }
    /// <summary>Lets go when holding the object with this view id, and blocks grabbing for a while.</summary>
    public void OverrideGrabRelease(int photonViewId, float time)
    {
        PhotonView held = grabbedObjectTransform != null ? grabbedObjectTransform.GetComponentInParent<PhotonView>() : null;
        if (held != null && held.ViewID == photonViewId) ReleaseObject(photonViewId, time);
    }
    public void ReleaseObject(int photonViewId, float disableTimer = 0.1f)
    {
        if (grabbedPhysGrabObject != null)
        {
            grabbedPhysGrabObject.playerGrabbing.Remove(this);
            grabbedPhysGrabObject.grabbed = grabbedPhysGrabObject.playerGrabbing.Count > 0;
            grabbedPhysGrabObject.grabbedLocal = grabbedPhysGrabObject.playerGrabbing.Any(g => g.playerAvatar == PlayerAvatar.instance);
        }
        grabbedStaticGrabObject?.playerGrabbing.Remove(this);
        grabbed = false; grabbedObjectTransform = null; grabbedPhysGrabObject = null; grabbedStaticGrabObject = null;
        grabDisableTimer = disableTimer;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbedLocal, grabbed, dead;
    public List<PhysGrabber> playerGrabbing = new();
    public Rigidbody rb;
    public float grabForce, grabTorque;
    void Awake() => rb = GetComponent<Rigidbody>();
    void FixedUpdate() { if (grabbed) PhysicsGrabbingManipulation(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysicsGrabbingManipulation()
    {
        float strength = 0f;
        foreach (PhysGrabber grabber in playerGrabbing) strength += grabber.grabStrength;
        grabForce = strength; grabTorque = GrabTorqueGet();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GrabTorqueGet()
    {
        float torque = 0f;
        foreach (PhysGrabber grabber in playerGrabbing) torque += grabber.grabStrength * 0.5f;
        return torque;
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    /// <summary>Breaks the object: it is marked dead and removed.</summary>
    public void DestroyObject(bool effects)
    {
        PhysGrabObject grab = GetComponent<PhysGrabObject>();
        if (grab != null) { foreach (PhysGrabber g in grab.playerGrabbing.ToList()) g.ReleaseObject(-1); grab.dead = true; }
        Destroy(gameObject);
    }
}

public class StaticGrabObject : MonoBehaviour
{
    public Transform colliderTransform;
    public List<PhysGrabber> playerGrabbing = new();
    public PhotonView photonView => GetComponent<PhotonView>();
}

public class CosmeticWorldObject : MonoBehaviour
{
    public bool exploding;
    public SemiFunc.Rarity rarity;
    public bool extracted;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
    /// <summary>Extracts the cosmetic while the level's extraction limit allows one more.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractRPC()
    {
        ValuableDirector director = ValuableDirector.instance;
        if (extracted || director == null) return;
        if (director.cosmeticWorldObjectsExtracted < director.CosmeticWorldObjectLevelLoopsClampedGet()) { director.cosmeticWorldObjectsExtracted++; extracted = true; }
    }
}

public class PrefabRef { public GameObject Prefab; public string ResourcePath; }
public class CosmeticWorldObjectSetup { public SemiFunc.Rarity rarity; public PrefabRef prefab; }

public class Durability { public float fragility = 50f, durability = 100f; }

public class ValuableObject : MonoBehaviour
{
    public int dollarValueOverride;
    public float dollarValueOriginal = 100f, dollarValueCurrent;
    public bool dollarValueSet;
    public Durability durabilityPreset = new();
    void Start()
    {
        if (dollarValueSet) return;
        dollarValueOriginal = dollarValueOverride != 0 ? dollarValueOverride : dollarValueOriginal;
        dollarValueCurrent = dollarValueOriginal; dollarValueSet = true;
    }
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
    public Type VolumeType;
    public Collider[] OverlapBoxCheck(LayerMask mask) => Physics.OverlapBox(transform.position, Vector3.one * 0.25f, transform.rotation, mask);
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    /// <summary>Set by the host program: the valuables a level may hold, one per volume in turn.</summary>
    public List<GameObject> valuablePrefabs = new();
    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new();
    public int cosmeticWorldObjectLevelLoops = 1, cosmeticWorldObjectsExtracted;
    public List<ValuableObject> spawned = new();
    void Awake() => instance = this;
    public int CosmeticWorldObjectLevelLoopsClampedGet() => Mathf.Clamp(cosmeticWorldObjectLevelLoops, 0, 3);
    /// <summary>The host fills the level's volumes with valuables, one per frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator SetupHost()
    {
        int next = 0;
        foreach (ValuableVolume volume in FindObjectsOfType<ValuableVolume>())
        {
            if (valuablePrefabs.Count == 0) break;
            GameObject prefab = valuablePrefabs[next++ % valuablePrefabs.Count];
            GameObject item = PhotonNetwork.InRoom
                ? PhotonNetwork.InstantiateRoomObject(prefab.name, volume.transform.position, Quaternion.identity)
                : Instantiate(prefab, volume.transform.position, Quaternion.identity);
            if (item != null) { item.SetActive(true); spawned.Add(item.GetComponent<ValuableObject>()); } // active, as the room spawn's copy
            yield return null;
        }
    }
}

public enum EnemyState { Spawn, Idle, Roaming, Investigate, ChaseBegin, Chase, ChaseSlow, ChaseEnd, Recovering, LookUnder, Stunned, Leave, Despawn }

public class Enemy : MonoBehaviour
{
    public EnemyHealth Health;
    public bool HasStateInvestigate;
    public EnemyStateInvestigate StateInvestigate;
    public EnemyStateStunned StateStunned;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyState CurrentState = EnemyState.Roaming;
    public Transform CenterTransform, KillLookAtTransform;
    public float FreezeTimer;
    /// <summary>Whether this machine runs the enemy's AI.</summary>
    public bool MasterClient;
    void Awake()
    {
        MasterClient = SemiFunc.IsMasterClientOrSingleplayer();
        Health = GetComponent<EnemyHealth>(); StateStunned = GetComponent<EnemyStateStunned>(); NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        StateInvestigate = GetComponent<EnemyStateInvestigate>(); HasStateInvestigate = StateInvestigate != null;
    }
    void Update() { if (FreezeTimer > 0f) FreezeTimer -= Time.deltaTime; }
    public bool IsStunned() => StateStunned != null && StateStunned.stunTimer > 0f;
    public void EnemyTeleported(Vector3 position) { if (NavMeshAgent != null && NavMeshAgent.Agent != null) NavMeshAgent.Agent.Warp(position); else transform.position = position; }
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public Vector3 onInvestigateTriggeredPosition;
    /// <summary>Sends the enemy to look at a point it heard.</summary>
    public void Set(Vector3 position, bool majorEvent)
    {
        Enemy enemy = GetComponent<Enemy>();
        onInvestigateTriggeredPosition = position;
        enemy.CurrentState = EnemyState.Investigate;
        enemy.NavMeshAgent?.SetDestination(position);
    }
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    public UnityEvent onStunnedStart = new(), onStunnedEnd = new();
    public void Set(float time)
    {
        if (stunTimer <= 0f) onStunnedStart?.Invoke();
        stunTimer = Math.Max(stunTimer, time);
        GetComponent<Enemy>().CurrentState = EnemyState.Stunned;
    }
    void Update()
    {
        if (stunTimer <= 0f) return;
        stunTimer -= Time.deltaTime;
        if (stunTimer > 0f) return;
        stunTimer = 0f; GetComponent<Enemy>().CurrentState = EnemyState.Roaming; onStunnedEnd?.Invoke();
    }
}

public class EnemyStateDespawn : MonoBehaviour
{
    public void Despawn() { EnemyParent parent = GetComponentInParent<EnemyParent>(); (parent != null && parent.EnableObject != null ? parent.EnableObject : gameObject).SetActive(false); }
}

public class EnemyStateRoaming : MonoBehaviour { }

public class EnemyHealth : MonoBehaviour
{
    public int health = 100, healthCurrent;
    public bool dead, spawnValuable = true;
    public UnityEvent onHurt = new(), onDeathStart = new(), onDeath = new(), onObjectHurt = new();
    void Awake() => healthCurrent = health;
    /// <summary>A hit from a player or a thrown object; at zero the enemy dies and its body hides 2 s later.</summary>
    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead || damage <= 0) return;
        healthCurrent = Math.Max(0, healthCurrent - damage);
        onHurt?.Invoke();
        if (healthCurrent > 0) return;
        dead = true; onDeathStart?.Invoke(); onDeath?.Invoke();
        StartCoroutine(HideAfterDeath());
    }
    /// <summary>The body falls, then hides.</summary>
    IEnumerator HideAfterDeath() { yield return new WaitForSeconds(2f); gameObject.SetActive(false); }
}

/// <summary>Marks which players this enemy sees: near enough and not hidden behind the level.</summary>
public class EnemyVision : MonoBehaviour
{
    public float VisionDistance = 12f;
    public Dictionary<int, bool> VisionTriggered = new();
    void Update()
    {
        Vector3 eye = transform.position + Vector3.up * 1.5f;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (player.photonView == null) continue;
            Vector3 target = player.transform.position + Vector3.up;
            VisionTriggered[player.photonView.ViewID] = !player.isDisabled && Vector3.Distance(eye, target) <= VisionDistance &&
                !(Physics.Linecast(eye, target, out RaycastHit hit, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore) &&
                  !hit.collider.transform.IsChildOf(player.transform)); // the player's own body does not hide them
        }
    }
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName = "", enemyNameLocalized = "";
    public GameObject EnableObject;
    public Enemy Enemy;
    public bool SetupDone;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        Enemy = GetComponentInChildren<Enemy>(true);
        if (string.IsNullOrEmpty(enemyNameLocalized)) enemyNameLocalized = enemyName;
        SetupDone = true;
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public float positionSpeedIdle = 1f, positionSpeedChase = 2f, idleTimer;
    public Transform followTarget;
    public PhysGrabObject physGrabObject;
    void Awake() => physGrabObject = GetComponent<PhysGrabObject>();
    public void IdleSet(float time) => idleTimer = time;
    void Update() { if (idleTimer > 0f) idleTimer -= Time.deltaTime; }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public bool updateRotation;
    public float StopTimer;
    void Awake() => Agent = GetComponent<NavMeshAgent>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDestination(Vector3 position) { if (Agent != null && Agent.enabled && StopTimer <= 0f) Agent.SetDestination(position); }
    public void Stop(float time) { StopTimer = time; if (Agent != null) Agent.isStopped = true; }
    public void UpdateAgent(float speed, float acceleration) { if (Agent == null) return; Agent.speed = speed; Agent.acceleration = acceleration; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (Agent == null) return;
        Agent.updateRotation = updateRotation;
        if (StopTimer <= 0f || (StopTimer -= Time.deltaTime) <= 0f) Agent.isStopped = false; // a stop lasts its time, then the agent goes on
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new();
    void Awake() => instance = this;
    public void FirstSpawnPointAdd(EnemyParent parent) { if (!enemiesSpawned.Contains(parent)) enemiesSpawned.Add(parent); }
}

public class LevelPoint : MonoBehaviour { public RoomVolume Room; }

public class RoomVolume : MonoBehaviour { public bool Truck; }

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new();
    void Awake() => Instance = this;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End, EndWait, Death }
    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    void Awake() => instance = this;
}

/// <summary>A level of the run, by name; IsRunLevel is false for the lobby and the shop.</summary>
public class Level : Object { public bool IsRunLevel = true; }

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public int levelsCompleted;
    void Awake() => instance = this;
}

public class Map : MonoBehaviour
{
    public static Map Instance;
    public bool Active;
    public Transform OverLayerParent;
    public GameObject CustomObject;
    public float Scale = 0.1f;
    void Awake() => Instance = this;
    /// <summary>Places a map icon where its world object stands, on the map's scale.</summary>
    public void CustomPositionSet(Transform mapObject, Transform worldObject) =>
        mapObject.localPosition = new Vector3(worldObject.position.x, 0f, worldObject.position.z) * Scale;
}

public class MapCustomEntity : MonoBehaviour { }

public class RenderTextureMain : MonoBehaviour
{
    public static RenderTextureMain instance;
    void Awake() => instance = this;
}

public static class SemiFunc
{
    public enum Rarity { Common, Uncommon, Rare, UltraRare }
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent.IsRunLevel;
    public static List<PlayerAvatar> PlayerGetList() => Object.FindObjectsOfType<PlayerAvatar>().OrderBy(p => p.GetInstanceID()).ToList();
    public static LayerMask LayerMaskGetPhysGrabObject() => LayerMask.GetMask("PhysGrabObject");
    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default");
    /// <summary>A level path point between the two distances from the position, or null.</summary>
    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoomOnly = false)
    {
        List<LevelPoint> points = LevelGenerator.Instance == null ? new() : LevelGenerator.Instance.LevelPathPoints
            .Where(p => p != null && Vector3.Distance(p.transform.position, position) is float d && d >= minDistance && d <= maxDistance).ToList();
        return points.Count == 0 ? null : points[UnityEngine.Random.Range(0, points.Count)];
    }
}
