// Stand-in for the host game's classes: not the real game.
using UnityEngine;

public class CosmeticWorldObject : MonoBehaviour { }
public class Enemy : MonoBehaviour { }
public class EnemyHealth : MonoBehaviour { }
public class EnemyNavMeshAgent : MonoBehaviour { }
public class EnemyParent : MonoBehaviour { }
public class EnemyRigidbody : MonoBehaviour { }
public class EnemyStateStunned : MonoBehaviour { }
public class Map : MonoBehaviour { }
public class MapCustomEntity : MonoBehaviour { }
public class PhysGrabObject : MonoBehaviour { public void PhysicsGrabbingManipulation() { } public void GrabTorqueGet() { } }
public class PhysGrabObjectImpactDetector : MonoBehaviour { }
public class PhysGrabber : MonoBehaviour { public float grabStrength, grabRange, grabReleaseDistance; }
public class PlayerAvatar : MonoBehaviour { }
public class PlayerController : MonoBehaviour { public float EnergySprintDrain, SprintSpeed, sprintRechargeAmount, JumpForce, CrouchSpeed; public void FixedUpdate() { } public void Update() { } }
public class PlayerHealth : MonoBehaviour { public int health; public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool unblockable = false) { } public void Heal(int amount, bool effect = true) { } }
public class PlayerTumble : MonoBehaviour { public void BreakImpact() { } }
public class StaticGrabObject : MonoBehaviour { }
public class ValuableDirector : MonoBehaviour { public int CosmeticWorldObjectLevelLoopsClampedGet() => 0; }
public class ValuableObject : MonoBehaviour { }
public class RenderTextureMain : MonoBehaviour { }
public static class SemiFunc { public enum Rarity { Common, Uncommon, Rare, UltraRare } }
