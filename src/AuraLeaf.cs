/*
 * Creates a curved leaf mesh and a leaf texture from scratch on each call, with no shared state
 * between calls. The mesh is one grid sampled from a width profile and a bend formula, built twice
 * as front and back faces. The texture paints pigment, noise, slanted veins and a midrib into a
 * mipmapped image.
 */
using UnityEngine;
using System.Collections.Generic;
namespace MonsterLure;
/// <summary>Mesh et texture d’une feuille pleine, avec une face avant et une face arrière distinctes.</summary>
internal static class AuraLeaf
{
    internal static Mesh BuildMesh()
    {
        var vertices = new List<Vector3>();
        var uvs = new List<Vector2>();
        var triangles = new List<int>();
        // Each side adds its own 225-vertex grid, so the faces share no vertices and
        // RecalculateNormals gives each face its own normals.
        for (var side = 0; side < 2; side++)
        {
            var offset = vertices.Count;
            for (var row = 0; row <= 24; row++)
            {
                var v = row / 24f;
                // Width is zero at both tips (v = 0 and 1) and .52 at v = .5; the next line adds a
                // 2.5% ripple of 24 waves along the length.
                var halfWidth = Mathf.Pow(Mathf.Sin(v * Mathf.PI), .8f) * .52f;
                halfWidth *= 1f + .025f * Mathf.Sin(v * 48f * Mathf.PI);
                for (var columnIndex = 0; columnIndex <= 8; columnIndex++)
                {
                    var u = columnIndex / 8f;
                    var ux = u * 2f - 1f;
                    var x = ux * halfWidth;
                    var z = .15f * Mathf.Abs(ux) * Mathf.Sin(v * Mathf.PI) + .24f * v * v
                        + .05f * Mathf.Sin(v * Mathf.PI * 2f) * ux;
                    // The back face sits .004 further along z so the two faces never occupy the
                    // same depth.
                    vertices.Add(new Vector3(x, v * 2f - 1f, z + side * .004f));
                    uvs.Add(new Vector2(u, v));
                }
            }
            for (var row = 0; row < 24; row++)
                for (var column = 0; column < 8; column++)
                {
                    // Each row holds 9 vertices, so +9 is the same column one row up; side 0, row
                    // 0, column 0 gives the quad 0, 9, 1, 10.
                    var index = offset + row * 9 + column;
                    var up = index + 9;
                    var topRight = up + 1;
                    var right = index + 1;
                    // The back face reverses the winding so it faces the other way.
                    if (side == 0) triangles.AddRange(new[] { index, up, right, right, up, topRight });
                    else triangles.AddRange(new[] { index, right, up, right, topRight, up });
                }
        }
        var mesh = new Mesh { name = "Curved leaf with separate front and back" };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
    internal static Texture2D BuildTexture()
    {
        var texture = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = "Leaf pigment and veins", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 2 };
        var pixels = new Color[256 * 256];
        for (var y = 0; y < 256; y++)
        {
            for (var x = 0; x < 256; x++)
            {
                var u = x / 255f;
                var v = y / 255f;
                var edge = Mathf.Abs(u - .5f) * 2f;
                var cells = Mathf.PerlinNoise(u * 70f, v * 110f);
                var smooth = Mathf.PerlinNoise(u * 9f, v * 13f);
                var distance = Mathf.Abs(Mathf.Repeat(v * 9f - edge * 1.7f, .999f) - .5f);
                var veins = Mathf.Exp(-distance * distance * 2200f) * .35f;
                // Midrib is 1 on the centre column and falls fast: at u = .51 it is about .41.
                var midrib = Mathf.Exp(-Mathf.Pow((u - .5f) * 95f, 2f));
                var color = Color.Lerp(new Color(.045f, .13f, .018f), new Color(.20f, .39f, .045f), .35f + smooth * .5f);
                color *= .8f + cells * .2f - edge * .12f;
                color = Color.Lerp(color, new Color(.32f, .46f, .10f), Mathf.Max(veins, midrib * .8f));
                pixels[y * 256 + x] = color;
            }
        }
        // Apply(true, true) rebuilds the mipmaps and makes the texture unreadable, so its pixels
        // cannot be changed afterwards.
        texture.SetPixels(pixels); texture.Apply(true, true);
        return texture;
    }
}
