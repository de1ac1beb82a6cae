/*
 * Builds the red web visuals for a lure: a small web that wraps a valuable item and hides the
 * item's own renderers, and a larger ceiling web whose outline is stretched out to the surrounding
 * walls. Both start from the same mesh asset through LoadMesh. Each created object gets a
 * CursedWebVisual component, and its OnDestroy destroys the ceiling mesh copy or restores the
 * item's hidden renderers. Every item web shares one static mesh and material, while each ceiling
 * web gets its own readable mesh copy.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace MonsterLure;

internal sealed class CursedWebVisual : MonoBehaviour
{
    /// <summary>
    /// Shared by every item web; it is created on the first Attach and reused afterwards.
    /// </summary>
    private static Mesh _mesh;
    private static Material _material;
    /// <summary>
    /// LoadMesh overwrites this copy of the asset's vertices on every call, and Attach passes it on
    /// to BloodWebEffect.
    /// </summary>
    private static Vector3[] _sourceVertices = System.Array.Empty<Vector3>();
    private Renderer[] _originals;
    private bool[] _originalVisibility;
    private Mesh _ceilingMesh;

    internal static Transform CreateCeilingVisual(Transform parent, Material material)
    {
        var go = new GameObject("Toile Maudite - Deploiement");
        go.transform.SetParent(parent, false);
        go.transform.localRotation = Quaternion.Euler(90, 0, 0);
        var mesh = LoadMesh(true);
        var vertices = mesh.vertices;
        // 48 horizontal rays, one every 7.5 degrees, measure how far the web may spread before it
        // meets Default-layer geometry. A hit at 5 units gives a limit of 4.85, no hit within 12
        // units gives 12, and very close hits are floored at 0.15.
        var limits = new float[48];
        for (var l = 0; l < limits.Length; l++)
        {
            var angle = l * Mathf.PI * 2 / limits.Length;
            limits[l] = Physics.Raycast(parent.position, new Vector3(Mathf.Cos(angle), 0.0f, Mathf.Sin(angle)), out var hit,
                12, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore) ? Mathf.Max(0.15f, hit.distance - 0.15f) : 12f;
        }
        for (var i = 0; i < vertices.Length; i++)
        {
            var point = vertices[i];
            var angle = Mathf.Repeat(Mathf.Atan2(point.y, point.x), Mathf.PI * 2);
            // For example, a vertex at 10 degrees gives a cursor of 1.33, so its limit is two
            // thirds of limits[1] plus one third of limits[2]; the modulo wraps the last sector
            // back to limits[0].
            var cursor = angle / (Mathf.PI * 2) * limits.Length;
            var index = Mathf.FloorToInt(cursor) % limits.Length;
            var limit = Mathf.Lerp(limits[index], limits[(index + 1) % limits.Length], cursor - Mathf.Floor(cursor));
            // A vertex at radius 1.3 in the asset lands at the measured limit distance; the depth
            // (z) is left unchanged.
            vertices[i] = new Vector3(point.x * limit / 1.3f, point.y * limit / 1.3f, point.z);
        }
        mesh.vertices = vertices;
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        // Passing true releases the CPU copy of the mesh, so the vertices are written before this
        // call, and BloodWebEffect receives the local array instead.
        mesh.UploadMeshData(true);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        // Stored so that OnDestroy destroys this per-ceiling mesh copy.
        go.AddComponent<CursedWebVisual>()._ceilingMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        BloodWebEffect.Attach(go, vertices, true);
        return go.transform;
    }

    internal static void Attach(ValuableObject item)
    {
        var collider = item.GetComponentInChildren<Collider>();
        // Without a collider or a usable shader, the item is left untouched.
        var shader = Shader.Find("Standard") ?? Shader.Find("Unlit/Color");
        if (collider == null || shader == null)
        {
            return;
        }
        // The renderers are collected before the web object exists, so the web's own renderer is
        // not hidden.
        var originals = item.GetComponentsInChildren<Renderer>(true);
        var weave = new GameObject("Toile Maudite - Soie rouge sang");
        weave.transform.SetParent(item.transform, false);
        weave.transform.position = collider.bounds.center;
        // This clamped size, 0.55 of the collider diagonal, is only a first guess; the renderer
        // bounds below set the final scale.
        var size = Mathf.Clamp(collider.bounds.size.magnitude * 0.55f, 0.12f, 0.32f);
        weave.transform.localScale = Vector3.one * size;
        weave.AddComponent<MeshFilter>().sharedMesh = _mesh ??= LoadMesh();
        var renderer = weave.AddComponent<MeshRenderer>();
        if (_material == null)
        {
            _material = new Material(shader)
            {
                color = new Color(0.49f, 0.018f, 0.045f),
            };
            if (_material.HasProperty("_EmissionColor"))
            {
                _material.EnableKeyword("_EMISSION");
                _material.SetColor("_EmissionColor", new Color(0.2f, 0.002f, 0.022f));
            }
        }
        renderer.sharedMaterial = _material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        var bounds = renderer.bounds;
        // The scale is multiplied so the largest world extent becomes 1.10. Bounds of 0.25 give a
        // factor of 4.4, and near-zero bounds are skipped to avoid dividing by zero.
        var largest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        if (largest > 0.001f)
        {
            weave.transform.localScale *= 1.10f / largest;
        }
        BloodWebEffect.Attach(weave, _sourceVertices, false);
        var visual = weave.AddComponent<CursedWebVisual>();
        visual._originals = originals;
        visual._originalVisibility = new bool[originals.Length];
        // Each renderer's previous forceRenderingOff is saved, so OnDestroy restores its exact
        // earlier state rather than forcing it visible.
        for (var i = 0; i < originals.Length; i++)
        {
            visual._originalVisibility[i] = originals[i].forceRenderingOff;
            originals[i].forceRenderingOff = true;
        }
    }

    private void OnDestroy()
    {
        if (_ceilingMesh != null)
        {
            Destroy(_ceilingMesh);
        }
        // Ceiling webs never set these arrays, so they stop here.
        if (_originals == null || _originalVisibility == null)
        {
            return;
        }
        for (var i = 0; i < _originals.Length; i++)
        {
            if (_originals[i] != null)
            {
                _originals[i].forceRenderingOff = _originalVisibility[i];
            }
        }
    }

    private static Mesh LoadMesh(bool readable = false)
    {
        var source = MonsterLureContent.Load<Mesh>("Assets/MonsterLure/ToileMaudite.asset");
        // The asset is copied, so vertex edits and the upload do not touch the loaded asset.
        var mesh = Instantiate(source);
        var vertices = mesh.vertices;
        _sourceVertices = (Vector3[])vertices.Clone();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // With readable set to true, the CPU data is kept so that CreateCeilingVisual can still
        // read and rewrite the vertices.
        mesh.UploadMeshData(!readable);
        return mesh;
    }
}
