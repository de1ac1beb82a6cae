/*
 * Draws the orb spell and the poison feedback with LineRenderers built at runtime. OrbSpellCable
 * replaces a two-point source line with a twisting 17-point cable. OrbSpellEffect spins eight
 * tilted rings around a bobbing core; when its duration ends it removes the core, fades the rings
 * out one after another, then destroys itself. PoisonBudget turns initial health and exposure time
 * into a capped damage total. PoisonFlash shows each hit as a brief red ring on the player, plus a
 * screen tint for the local player.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace MonsterLure;

internal sealed class OrbSpellCable : MonoBehaviour
{
    /// <summary>
    /// 17 samples along the cable, reused every refresh so no array is allocated per frame.
    /// </summary>
    private readonly Vector3[] _points = new Vector3[17];
    private LineRenderer _source;
    private LineRenderer _cable;
    private float _nextUpdate;

    private void Start()
    {
        _source = GetComponent<LineRenderer>();
        var cable = new GameObject("Cable cyan anime");
        cable.transform.SetParent(transform, false);
        _cable = cable.AddComponent<LineRenderer>();
        _cable.sharedMaterial = _source.sharedMaterial;
        _cable.positionCount = _points.Length;
        _cable.startWidth = 0.1f;
        _cable.endWidth = 0.055f;
        _cable.startColor = new Color(0.08f, 0.6f, 1f, 0.95f);
        _cable.endColor = new Color(0.3f, 1f, 1f);
        _cable.shadowCastingMode = ShadowCastingMode.Off;
        // The source line is hidden but still read each refresh, so its two positions keep driving
        // where the cable starts and ends.
        _source.enabled = false;
    }

    private void LateUpdate()
    {
        // Throttles the rebuild to roughly 30 times per second instead of every frame.
        if (Time.time < _nextUpdate) return;
        _nextUpdate = Time.time + 0.033f;
        var start = _source.GetPosition(0);
        // The end point bobs at the same 1.8 rate and 0.18 amplitude as the orb core in
        // OrbSpellEffect, so the cable's end rises and falls in step with the core.
        var end = _source.GetPosition(1) + Vector3.up * (1.43f + Mathf.Sin(Time.time * 1.8f) * 0.18f);
        var axis = (end - start).normalized;
        var side = Vector3.Cross(axis, Vector3.up);
        // When the axis is nearly vertical, its cross product with up is close to zero and cannot
        // be normalized reliably, so a fixed sideways vector is used instead.
        if (side.sqrMagnitude < 0.01f) side = Vector3.right;
        side.Normalize();
        var up = Vector3.Cross(axis, side);
        for (var i = 0; i < _points.Length; i++)
        {
            var amount = i / (float)(_points.Length - 1);
            // amount * 8π gives four full turns from start to end, and subtracting Time.time * 8
            // makes the twist travel along the cable.
            var angle = amount * Mathf.PI * 8f - Time.time * 8f;
            // The offset is scaled by sin(amount·π), which is 0 at both ends and 0.14 at the
            // midpoint (i = 8), so the helix stays pinned to the endpoints.
            _points[i] = Vector3.Lerp(start, end, amount)
                + Mathf.Sin(amount * Mathf.PI) * 0.14f * (side * Mathf.Cos(angle) + up * Mathf.Sin(angle));
        }

        _cable.SetPositions(_points);
    }
}

internal sealed class OrbSpellEffect : MonoBehaviour
{
    private readonly LineRenderer[] _orbits = new LineRenderer[8];
    private readonly Vector3[] _points = new Vector3[49];
    private GameObject _core;
    private Material _material;
    private float _endsAt;
    private float _nextFrame;
    private bool _ending;

    /// <summary>
    /// Must run before the first Update, because Update reads the ring renderers created here and
    /// the end time set here.
    /// </summary>
    internal void Initialize(GameObject core, float duration, Material material)
    {
        _core = core;
        SpellAudio.Play(gameObject, "Orb_Song", transform.position + Vector3.up * 2f, false);
        _endsAt = Time.time + duration;
        // The copy belongs to this effect and is destroyed in OnDestroy, so the shared material
        // passed in is never changed or destroyed.
        _material = new Material(material);
        for (var ring = 0; ring < _orbits.Length; ring++)
        {
            var orbit = new GameObject("Orbital cyan");
            orbit.transform.SetParent(transform, false);
            var line = orbit.AddComponent<LineRenderer>();
            line.sharedMaterial = _material;
            line.useWorldSpace = false;
            line.positionCount = _points.Length;
            line.startWidth = 0.035f + ring * 0.004f;
            line.endWidth = 0.012f;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            _orbits[ring] = line;
        }
    }

    private void Update()
    {
        var now = Time.time;
        if (now >= _endsAt && !_ending)
        {
            _ending = true;
            // Disparaît dès la fin de la durée.
            if (_core != null) Destroy(_core);
            // Restarts the fade clock at the moment the end is detected, so the stagger and the
            // 3.6 s removal both count from here.
            _endsAt = now; // assombrissement immédiat, pour visualiser la fin
            SpellAudio.Play(gameObject, "Orb_Despawning_Song", transform.position + Vector3.up * 2f, false);
        }

        if (now >= _endsAt + 3.6f) { Destroy(gameObject); return; }
        if (_core != null) _core.transform.localPosition = Vector3.up * (2f + Mathf.Sin(now * 1.8f) * 0.18f);
        // The core bobs every frame, but the rings are rebuilt only about every 0.033 s.
        if (now < _nextFrame) return;
        _nextFrame = now + 0.033f;

        for (var ring = 0; ring < _orbits.Length; ring++)
        {
            // Each ring starts fading 0.3 s after the previous one and takes 0.9 s. Ring 7 starts
            // at 2.1 s and is gone at 3.0 s, before the object is removed at 3.6 s.
            var extinction = _ending ? Mathf.Clamp01((now - _endsAt - ring * 0.3f) / 0.9f) : 0f;
            var line = _orbits[ring];
            line.enabled = extinction < 1f;
            if (!line.enabled) continue;
            var rotation = now * (0.7f + ring * 0.13f);
            // Radii run from 1.8 (ring 0) to 3.2 (ring 7) and grow by up to half while fading.
            var radius = (1.8f + ring * 0.2f) * (1f + extinction * 0.5f);
            var tilt = Quaternion.Euler(ring * 27f, rotation * 20f, ring * 33f);
            for (var point = 0; point < _points.Length; point++)
            {
                // 48 equals the point count minus one, so point 48 meets point 0 and closes the
                // circle. The (1 − extinction) factor shortens the arc to nothing as the ring
                // fades.
                var angle = point / 48f * Mathf.PI * 2f * (1f - extinction) + rotation;
                var local = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle * 3f + rotation) * 0.1f, Mathf.Sin(angle) * radius);
                _points[point] = Vector3.up * 2f + tilt * local;
            }

            line.SetPositions(_points);
            line.startColor = new Color(0.1f, 0.95f, 1f, 0.95f * (1f - extinction));
            line.endColor = new Color(0.05f, 0.35f, 1f, 0.6f * (1f - extinction));
        }
    }

    private void OnDestroy()
    {
        if (_material != null) Destroy(_material);
    }
}

internal static class PoisonBudget
{
    internal static int Total(int initialHealth, double exposureSeconds)
    {
        var cappedSeconds = Math.Min(15d, Math.Max(0d, exposureSeconds));
        // Exposure is clamped to 0–15 s, so the total never exceeds half of the initial health.
        // For example, 100 health with 9 s gives floor(30 + 1e-5) = 30, and 20 s is capped to give
        // 50. The 1e-5 keeps results such as 29.999… from flooring down to 29.
        return initialHealth <= 0 ? 0 : (int)Math.Floor(Math.Max(0, initialHealth) * cappedSeconds / 30d + 1e-5);
    }
}

internal sealed class PoisonFlash : MonoBehaviour
{
    private float _until;
    private Material _material;
    private LineRenderer _line;
    private PlayerAvatar _player;

    internal static void Show(PlayerAvatar player)
    {
        // Reuses one component per player, so a new hit only extends the 0.35 s window.
        var flash = player.GetComponent<PoisonFlash>() ?? player.gameObject.AddComponent<PoisonFlash>();
        flash._player = player;
        flash._until = Time.time + 0.35f;
        // The ring object and its material are built once per component; later hits skip this.
        if (flash._line != null) return;
        flash._material = new Material(Shader.Find("Sprites/Default"));
        var tick = new GameObject("Poison red tick");
        tick.transform.SetParent(player.transform, false);
        flash._line = tick.AddComponent<LineRenderer>();
        flash._line.sharedMaterial = flash._material;
        flash._line.positionCount = 25;
        flash._line.useWorldSpace = false;
        flash._line.startWidth = flash._line.endWidth = 0.06f;
        flash._line.shadowCastingMode = ShadowCastingMode.Off;
    }

    private void Update()
    {
        // Fades linearly from 1 to 0 over the 0.35 s after the last hit.
        var alpha = Mathf.Clamp01((_until - Time.time) / 0.35f);
        _line.enabled = alpha > 0f;
        if (alpha <= 0f) return;
        _line.startColor = _line.endColor = new Color(1f, 0f, 0.06f, alpha);
        for (var point = 0; point < 25; point++)
        {
            // Steps of π/12 make point 24 land at 2π, closing the loop. Sin(3·angle) gives the
            // ring three waves of ±0.2 around a height of 0.65.
            var angle = point * Mathf.PI / 12f;
            _line.SetPosition(point, new Vector3(Mathf.Cos(angle) * 0.5f, 0.65f + Mathf.Sin(angle * 3f) * 0.2f, Mathf.Sin(angle) * 0.5f));
        }
    }

    private void OnGUI()
    {
        // The full-screen tint is drawn only for the local player's avatar, peaking at alpha 0.13.
        if (_player != PlayerAvatar.instance || Time.time >= _until) return;
        var previous = GUI.color;
        GUI.color = new Color(0.8f, 0f, 0.02f, 0.13f * Mathf.Clamp01((_until - Time.time) / 0.35f));
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = previous;
    }

    private void OnDestroy()
    {
        if (_line != null) Destroy(_line.gameObject);
        if (_material != null) Destroy(_material);
    }
}
