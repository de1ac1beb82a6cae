/*
 * Builds an 80x80 icon by projecting the mesh from AuraElements.CreateMesh flat onto its XY plane
 * and filling each triangle with interpolated vertex colours, or with a vertical rainbow for aura
 * 15. The temporary mesh is destroyed afterwards, and pixels that no triangle covers stay
 * transparent black. Triangles are drawn in index order without depth testing, so later ones
 * overwrite earlier ones.
 */
using UnityEngine;

namespace MonsterLure;

/// <summary>
/// Render the aura's native mesh into a small icon texture.
/// </summary>
internal static class AuraIcon
{
    /// <summary>
    /// Each call allocates a new mipmapped, non-readable texture.
    /// </summary>
    internal static Texture2D Create(int aura)
    {
        const int size = 80;
        var mesh = AuraElements.CreateMesh(aura);
        var vertices = mesh.vertices;
        // Except for aura 15, the mesh must carry one colour per vertex for the barycentric blend.
        var colors = mesh.colors;
        var triangles = mesh.triangles;
        var pixels = new Color[size * size];

        // Orthographic front-on projection of the mesh bounds,
        // centred in the icon.
        const float scale = 34f;
        const float centre = 40f;
        // The larger bounds side spans 2 × .6 halfWidths, leaving a margin. Example: a mesh 2
        // units wide gives halfWidth 1.2, and a vertex 1 unit right of centre lands at 1 / 1.2 ×
        // 34 + 40 ≈ 68.3.
        float halfWidth = Mathf.Max(mesh.bounds.size.x,
            mesh.bounds.size.y) * .6f;
        var boundsCenter = mesh.bounds.center;
        for (int i = 0; i < vertices.Length; i++)
            vertices[i] = new Vector3((vertices[i].x - boundsCenter.x) /
                    halfWidth * scale + centre,
                (vertices[i].y - boundsCenter.y) / halfWidth *
                    scale + centre, 0);

        // Rasterise each triangle and blend its vertex colours
        // with barycentric weights.
        for (int t = 0; t < triangles.Length; t += 3)
        {
            int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
            var p0 = (Vector2)vertices[a];
            var p1 = (Vector2)vertices[b];
            var p2 = (Vector2)vertices[c];
            // Twice the triangle's signed area; degenerate triangles near zero are skipped to
            // avoid dividing by it.
            float denominator = (p1.y - p2.y) * (p0.x - p2.x) +
                (p2.x - p1.x) * (p0.y - p2.y);
            if (Mathf.Abs(denominator) < 1e-5f) continue;
            // The triangle's bounding box is clamped to the pixel grid, so off-icon geometry costs
            // nothing.
            int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(p0.x, p1.x, p2.x)), 0, size - 1);
            int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(p0.x, p1.x, p2.x)), 0, size - 1);
            int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(p0.y, p1.y, p2.y)), 0, size - 1);
            int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(p0.y, p1.y, p2.y)), 0, size - 1);
            for (int yy = minY; yy <= maxY; yy++)
            for (int xx = minX; xx <= maxX; xx++)
            {
                // Samples pixel centres; a pixel counts only when all three barycentric weights
                // are non-negative.
                var p = new Vector2(xx + .5f, yy + .5f);
                float wa = ((p1.y - p2.y) * (p.x - p2.x) +
                    (p2.x - p1.x) * (p.y - p2.y)) / denominator;
                float wb = ((p2.y - p0.y) * (p.x - p2.x) +
                    (p0.x - p2.x) * (p.y - p2.y)) / denominator;
                float wc = 1f - wa - wb;
                if (wa < 0 || wb < 0 || wc < 0) continue;
                Color colour;
                if (aura == 15)
                {
                    // Hue follows the row, e.g. row 40 gives hue .5.
                    colour = Color.HSVToRGB(yy / (float)size, .75f, 1f);
                }
                else
                {
                    var vertexColour = colors[a] * wa + colors[b] * wb +
                        colors[c] * wc;
                    // Keep the inner glow luminous without washing the
                    // per-vertex aura gradient into a white square.
                    colour = Color.Lerp(vertexColour, Color.white, .12f);
                }
                colour.a = 1f;
                pixels[yy * size + xx] = colour;
            }
        }
        Object.Destroy(mesh);

        var texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
                      { wrapMode = TextureWrapMode.Clamp };
        texture.SetPixels(pixels);
        // Builds the mip chain, then drops the CPU copy.
        texture.Apply(true, true);
        return texture;
    }
}
