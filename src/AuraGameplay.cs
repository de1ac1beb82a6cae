/*
 * Applies aura effects for the local player and draws their on-screen feedback. Tick runs the slow
 * regeneration on each call, and about once per second it rescans for nearby valuables, cosmetic
 * chests and the nearest living enemy. Draw then renders markers and a warning from that cached
 * scan. AmplifyHeal, ReduceDamage and RecordDamage adjust heal and damage amounts for a
 * PlayerHealth. They share timestamps with Tick: RecordDamage postpones regeneration, and
 * ReduceDamage's shield depends on the cooldown that RecordDamage(true) restarts.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MonsterLure;

internal sealed class AuraGameplay
{
    private float _lastDamage = float.NegativeInfinity;
    private float _lastShield = float.NegativeInfinity;
    private float _lastRegeneration;
    /// <summary>
    /// The remainder is passed by ref into AuraRules.AmplifyHeal on each heal, and only Clear
    /// resets it.
    /// </summary>
    private float _healRemainder;
    private readonly List<Component> _treasures = new();
    private readonly List<CosmeticWorldObject> _chests = new();
    /// <summary>
    /// Per-target marker anchors, cached in the target's local space and pruned on each scan.
    /// </summary>
    private readonly Dictionary<Component, Vector3> _markerAnchors = new();
    private float _nextScan;
    private float _dangerDistance = float.PositiveInfinity;
    private bool _regenerating;
    private bool _regenerationActive;
    private GUIStyle? _markerStyle, _warningStyle;

    internal void Clear()
    {
        _lastDamage = _lastShield = float.NegativeInfinity;
        // Setting this to now makes the first regeneration wait a full interval.
        _lastRegeneration = Time.time;
        _healRemainder = 0f;
        _regenerationActive = false;
        _nextScan = 0f;
        _treasures.Clear();
        _chests.Clear();
        _markerAnchors.Clear();
        _dangerDistance = float.PositiveInfinity;
    }

    internal void Tick(TeamAuras auras)
    {
        var player = PlayerAvatar.instance;
        // While the player is dead or missing, the timer is held at now and all scan results are
        // dropped, so nothing is drawn or healed.
        if (player == null || player.deadSet) { _lastRegeneration = Time.time; _regenerationActive = false; _treasures.Clear(); _chests.Clear(); _dangerDistance = float.PositiveInfinity; return; }
        var health = player.playerHealth;
        // When aura 3 turns on, the timer restarts so the first heal waits a full interval.
        if (auras.Active(3) && !_regenerationActive) _lastRegeneration = Time.time;
        _regenerationActive = auras.Active(3);
        // Regeneration heals 1 point every Amount(3) seconds, and only once 10 s have passed since
        // the last damage. With Amount(3) = 5, damage at t = 0 allows the first heal at t = 10. At
        // full health the timer stays pinned to now.
        if (!auras.Active(3) || health == null || health.health >= health.maxHealth)
            _lastRegeneration = Time.time;
        else if (Time.time - _lastDamage >= 10f && Time.time - _lastRegeneration >= auras.Amount(3))
        {
            _lastRegeneration = Time.time;
            // The flag makes AmplifyHeal return this heal unchanged if it is reached during the
            // call; finally clears the flag even if Heal throws.
            _regenerating = true;
            try { health.Heal(1, false); }
            finally { _regenerating = false; }
        }
        // Everything below runs at most once per second, so Draw may show results up to a second
        // old.
        if (Time.time < _nextScan) return;
        _nextScan = Time.time + 1f;
        var origin = player.transform.position;
        _treasures.Clear();
        if (auras.Active(10))
            _treasures.AddRange(ValuableObject.FindObjectsOfType<ValuableObject>()
                .Where(v => v.dollarValueCurrent > 0f && (v.transform.position - origin).sqrMagnitude <= auras.Amount(10) * auras.Amount(10))
                .OrderBy(v => (v.transform.position - origin).sqrMagnitude).Take(4));
        _chests.Clear();
        if (auras.Linked(15))
            _chests.AddRange(CosmeticWorldObject.FindObjectsOfType<CosmeticWorldObject>()
                .Where(c => !c.exploding && (c.transform.position - origin).sqrMagnitude <= 12f * 12f)
                .OrderBy(c => (c.transform.position - origin).sqrMagnitude).Take(4));
        // Anchors are dropped for destroyed targets and for targets no longer in either list, so
        // the cache cannot grow without bound.
        foreach (var target in _markerAnchors.Keys.ToArray())
            if (target == null || (!_treasures.Contains(target) && !_chests.Any(c => c == target)))
                _markerAnchors.Remove(target);
        _dangerDistance = float.PositiveInfinity;
        if (!auras.Active(9)) return;
        // Enemies without a Health component count as alive. The nearest one within Amount(9)
        // metres sets the warning distance.
        foreach (var enemy in Object.FindObjectsOfType<Enemy>())
            if (enemy.Health == null || !enemy.Health.dead)
            {
                var distance = Vector3.Distance(enemy.transform.position, origin);
                if (distance <= auras.Amount(9)) _dangerDistance = Mathf.Min(_dangerDistance, distance);
            }
    }

    internal int AmplifyHeal(int amount, PlayerHealth health, TeamAuras auras)
    {
        // Returns the amount untouched for the regeneration tick, non-positive amounts, other
        // players, an inactive aura 6, full health or a disabled avatar.
        if (_regenerating || amount <= 0 || !IsLocal(health) || !auras.Active(6)
            || health.health >= health.maxHealth || health.playerAvatar.isDisabled)
            return amount;
        return AuraRules.AmplifyHeal(amount, auras.Amount(6), ref _healRemainder);
    }

    internal int ReduceDamage(int damage, PlayerHealth health, TeamAuras auras,
        bool impact, out bool shield)
    {
        // The shield is ready when aura 7 is active and Amount(7) seconds have passed since the
        // last shield. The caller is told through the out value and should pass it to RecordDamage
        // so the cooldown restarts.
        shield = auras.Active(7) && Time.time - _lastShield >= auras.Amount(7);
        // The low-health case applies below the fraction Amount(14) of max health; impact hits
        // also add Amount(12).
        var low = auras.Active(14) && health.health < health.maxHealth * auras.Amount(14);
        var multiplier = AuraRules.DamageMultiplier(
            auras.Amount(4),
            shield,
            low,
            impact ? auras.Amount(12) : 0f);
        // Damage never drops below 1: 3 damage at a multiplier of 0.1 rounds to 0 and is raised to
        // 1.
        return Mathf.Max(1, Mathf.RoundToInt(damage * multiplier));
    }

    internal void RecordDamage(bool shield)
    {
        // Taking damage also resets the regeneration timer, on top of the 10 s damage delay.
        _lastDamage = _lastRegeneration = Time.time;
        if (shield) _lastShield = Time.time;
    }

    internal static bool IsLocal(PlayerHealth health)
        => PlayerAvatar.instance != null
            && PlayerAvatar.instance.playerHealth == health
            && !PlayerAvatar.instance.deadSet;

    internal void Draw(TeamAuras auras)
    {
        var player = PlayerAvatar.instance;
        if (player == null || player.deadSet) return;
        var camera = Camera.main;
        if (camera == null) return;
        // Styles are built on the first Draw because GUI.skin can only be read during GUI calls.
        _markerStyle ??= new(GUI.skin.box) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
        _warningStyle ??= new(GUI.skin.box) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
        var oldColor = GUI.color;
        try
        {
            if (auras.Active(10))
                foreach (var target in _treasures)
                    if (target != null && Vector3.Distance(target.transform.position, player.transform.position) <= auras.Amount(10))
                        DrawMarker(camera, target, "Précieux", new(1f, .8f, .25f));
            if (auras.Linked(15))
                foreach (var chest in _chests)
                    if (chest != null && !chest.exploding
                        && Vector3.Distance(chest.transform.position, player.transform.position) <= 12f)
                        DrawMarker(camera, chest, "Cosmétique · " + RarityName(chest.rarity),
                            RarityColor(chest.rarity));
            if (auras.Active(9) && _dangerDistance <= auras.Amount(9))
            {
                GUI.color = new(.75f, .65f, 1f);
                GUI.Box(new Rect(Screen.width / 2f - 150f, Screen.height * .78f, 300f, 30f),
                    $"Sixième sens · monstre à {Mathf.CeilToInt(_dangerDistance)} m", _warningStyle);
            }
        }
        finally { GUI.color = oldColor; }
    }

    private void DrawMarker(Camera camera, Component target, string label, Color color)
    {
        // Anchor near the geometric centre of the target's visible mesh, not
        // at its transform origin.
        if (!_markerAnchors.TryGetValue(target, out var localAnchor))
        {
            // Stored in local space, so TransformPoint keeps the anchor on the target as it moves
            // or rotates.
            localAnchor = AuraMarkerProjection.FindLocalCenter(target.transform);
            _markerAnchors[target] = localAnchor;
        }
        var world = target.transform.TransformPoint(localAnchor);
        // Nothing is drawn when the point cannot be projected onto the screen.
        if (!AuraMarkerProjection.TryProject(camera, world, out var point)) return;
        GUI.color = color;
        var distance = Mathf.CeilToInt(Vector3.Distance(world, PlayerAvatar.instance.transform.position));
        // A 4 px dot marks the anchor, a 1×6 px tick sits above it, and the 200×24 label box is
        // centred above that.
        GUI.DrawTexture(new Rect(point.x - 2, point.y - 2, 4, 4), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(point.x - .5f, point.y - 8f, 1f, 6f), Texture2D.whiteTexture);
        GUI.Box(new Rect(point.x - 100, point.y - 33f, 200f, 24f), $"{label} · {distance} m", _markerStyle);
    }

    private static string RarityName(SemiFunc.Rarity rarity)
        => rarity switch { SemiFunc.Rarity.Common => "Commun", SemiFunc.Rarity.Uncommon => "Peu commun",
            SemiFunc.Rarity.Rare => "Rare", SemiFunc.Rarity.UltraRare => "UltraRare", _ => rarity.ToString() };

    private static Color RarityColor(SemiFunc.Rarity rarity)
        => rarity switch { SemiFunc.Rarity.Common => Color.white, SemiFunc.Rarity.Uncommon => new(.4f, 1f, .6f),
            SemiFunc.Rarity.Rare => new(.4f, .7f, 1f), _ => new(1f, .65f, .25f) };
}
