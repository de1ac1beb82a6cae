/*
 * Draws three animated rings of line segments around an object, each with its own speed, tilt,
 * size and pulsing colour. Attach builds the line renderers and one material they share.
 * LateUpdate recomputes their world-space points at most every 0.05 seconds, and OnDestroy
 * destroys the material. Ceiling auras use wider lines and keep the rings level instead of tilted
 * and spinning.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MonsterLure;

internal sealed class MagicAura : MonoBehaviour
{
    private const int RingCount = 3;
    /// <summary>
    /// With 25 points, the angle step divides by 24, so the last point coincides with the first and
    /// the loop closes.
    /// </summary>
    private const int PointCount = 25;

    private readonly LineRenderer[] _rings = new LineRenderer[RingCount];
    private readonly Vector3[] _points = new Vector3[PointCount];
    private Material _material;
    private Color _color;
    private float _radius;
    private float _nextUpdate;
    private bool _ceiling;

    internal static void Attach(GameObject target, Color color, float radius, bool ceiling = false)
    {
        // When the Sprites/Default shader is missing, no aura is added.
        var shader = Shader.Find("Sprites/Default");
        if (shader == null)
        {
            return;
        }
        var aura = target.AddComponent<MagicAura>();
        aura._color = color;
        aura._radius = radius;
        aura._ceiling = ceiling;
        aura._material = new Material(shader);
        for (var ring = 0; ring < RingCount; ring++)
        {
            var filament = new GameObject("Filament magique");
            filament.transform.SetParent(target.transform, false);
            var renderer = filament.AddComponent<LineRenderer>();
            renderer.sharedMaterial = aura._material;
            renderer.positionCount = PointCount;
            // Points are written in world space, so the rings follow the target only because
            // LateUpdate reads transform.position each time.
            renderer.useWorldSpace = true;
            renderer.startWidth = renderer.endWidth = ceiling ? 0.035f : 0.012f;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            aura._rings[ring] = renderer;
        }
    }

    private void LateUpdate()
    {
        if (Time.time < _nextUpdate)
        {
            return;
        }
        _nextUpdate = Time.time + 0.05f;
        for (var ring = 0; ring < RingCount; ring++)
        {
            // Rings 0, 1 and 2 animate at 0.7, 0.9 and 1.1 times the game time.
            var cycle = Time.time * (0.7f + ring * 0.2f);
            var rotation = _ceiling ? Quaternion.identity : Quaternion.Euler(30f + ring * 55f, cycle * 35f, ring * 40f);
            // The base radii are 0.8, 0.9 and 1.0 of _radius, breathing by plus or minus 4
            // percent.
            var scale = _radius * (0.8f + ring * 0.1f + Mathf.Sin(cycle * 2f) * 0.04f);
            for (var point = 0; point < PointCount; point++)
            {
                var angle = point * Mathf.PI * 2f / (PointCount - 1) + cycle;
                var local = new Vector3(
                    Mathf.Cos(angle) * scale,
                    Mathf.Sin(angle * 3f + cycle) * scale * 0.08f,
                    Mathf.Sin(angle) * scale);
                _points[point] = transform.position + rotation * local;
            }
            _rings[ring].SetPositions(_points);
            // Brightness swings between 45 and 100 percent of the colour, alpha stays at 0.85, and
            // the end colour fades 40 percent toward a translucent purple.
            var pulse = Color.Lerp(_color * 0.45f, _color, 0.5f + 0.5f * Mathf.Sin(cycle * 3f));
            pulse.a = 0.85f;
            _rings[ring].startColor = pulse;
            _rings[ring].endColor = Color.Lerp(pulse, new Color(0.25f, 0.025f, 0.4f, 0.5f), 0.4f);
        }
    }

    private void OnDestroy()
    {
        if (_material != null)
        {
            Destroy(_material);
        }
    }
}
