/*
 * Draws pulsing blood veins from an object's origin out to up to ten tips taken from a set of mesh
 * vertices, each vein with a falling droplet. Attach adds the component once per object and keeps
 * the farthest vertex in each of ten angular sectors of the local XY plane. It then creates one
 * vein line and one drop line per sector. LateUpdate refreshes every line at most once per 0.05 s.
 * OnDestroy frees the shared material.
 */
using UnityEngine;

namespace MonsterLure;

internal sealed class BloodWebEffect : MonoBehaviour
{
    /// <summary>
    /// A sector that receives no vertex keeps Vector3.zero, so its vein collapses onto the origin.
    /// </summary>
    private readonly Vector3[] _tips = new Vector3[10];
    private readonly LineRenderer[] _veins = new LineRenderer[10];
    private readonly LineRenderer[] _drops = new LineRenderer[10];
    private Material? _material;
    private float _nextUpdate;
    private bool _ceiling;

    internal static void Attach(GameObject target, Vector3[] vertices, bool ceiling)
    {
        // A second Attach on the same object does nothing, and its vertices are ignored.
        if (target.GetComponent<BloodWebEffect>() != null) return;
        var shader = Shader.Find("Sprites/Default");
        if (shader == null) return;
        var effect = target.AddComponent<BloodWebEffect>();
        effect._ceiling = ceiling;
        effect._material = new Material(shader);
        for (var i = 0; i < vertices.Length; i++)
        {
            var p = vertices[i];
            var angle = Mathf.Repeat(Mathf.Atan2(p.y, p.x), Mathf.PI * 2);
            // Sectors are centred on multiples of 36 degrees. A point at (-1, 0) lands in sector
            // 5, and an angle just under 2π rounds to 10, which wraps back to 0.
            var index = Mathf.RoundToInt(angle * 10f / (Mathf.PI * 2)) % 10;
            // Keeps the vertex farthest from the origin; on a tie the earlier vertex stays.
            if (p.sqrMagnitude > effect._tips[index].sqrMagnitude) effect._tips[index] = p;
        }
        for (var i = 0; i < 10; i++)
        {
            effect._veins[i] = effect.CreateLine("Veine de sang", 5);
            effect._drops[i] = effect.CreateLine("Goutte de sang", 2);
        }
    }

    private LineRenderer CreateLine(string name, int points)
    {
        var child = new GameObject(name);
        child.transform.SetParent(transform, false);
        var line = child.AddComponent<LineRenderer>();
        line.sharedMaterial = _material;
        line.positionCount = points;
        // Positions are in world space and recomputed from the transform on each refresh.
        line.useWorldSpace = true;
        line.numCapVertices = 2;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }

    private void LateUpdate()
    {
        if (Time.time < _nextUpdate) return;
        _nextUpdate = Time.time + .05f;
        for (var index = 0; index < 10; index++)
        {
            var start = transform.position;
            var end = transform.TransformPoint(_tips[index]);
            var distance = Vector3.Distance(start, end);
            // Width is 2.5% of the vein length, kept between 0.009 and 0.14; a 2 m vein is 0.05
            // wide.
            var width = Mathf.Clamp(distance * .025f, .009f, .14f);
            // Pulse from 0 to 1, shifted per vein index so the beat travels around the web.
            var beat = .5f + .5f * Mathf.Sin(Time.time * 5 - index);
            var vein = _veins[index];
            vein.startWidth = width * (.7f + beat);
            vein.endWidth = width * .35f;
            vein.startColor = new Color(.7f + beat * .3f, .006f, .025f, .95f);
            vein.endColor = new Color(.28f, .001f, .025f, .8f);
            for (var i = 0; i < 5; i++)
            {
                var t = i / 4f; var p = Vector3.Lerp(start, end, t);
                // Sags downward, most at the middle, and deeper on the beat.
                p += Vector3.down * (.02f + Mathf.Sin(t * Mathf.PI) * (.02f + beat * .03f));
                vein.SetPosition(i, p);
            }
            // Phase loops every 1/0.65 s, about 1.54 s. Squaring it makes the drop accelerate, and
            // alpha fades as 1 - phase.
            var phase = Mathf.Repeat(Time.time * .65f + index * .137f, 1); var gravity = phase * phase;
            // The drop starts 45%, 67% or 89% of the way along the vein, chosen by index % 3.
            var dropStart = Vector3.Lerp(start, end, .45f + (index % 3) * .22f);
            // On a ceiling a drop falls 30% of the vein length, clamped to 0.4 to 1.8; otherwise
            // it falls 0.18.
            var travel = _ceiling ? Mathf.Clamp(distance * .3f, .4f, 1.8f) : .18f;
            var drop = dropStart + Vector3.down * (gravity * travel);
            var line = _drops[index]; line.SetPosition(0, drop); line.SetPosition(1, drop + Vector3.down * width * 3f);
            line.startWidth = width * .9f; line.endWidth = width * .15f;
            line.startColor = new Color(.85f, .005f, .015f, 1 - phase); line.endColor = new Color(.4f, 0, .015f, 1 - phase);
        }
    }

    private void OnDestroy()
    {
        if (_material != null) Destroy(_material);
    }
}
