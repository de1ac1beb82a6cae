/*
 * Builds aura visuals from data embedded in the assembly. TryLoad reads a binary mesh resource and
 * its matching PNG for an aura number, LoadTexture decodes a named PNG resource, and RibbonTexture
 * generates a white strip whose alpha fades toward its edges and ends. Load failures go to Report,
 * whose static flag lets only the first one be logged. TryLoad returns either both objects or
 * neither.
 */
using System;
using System.IO;
using UnityEngine;

namespace MonsterLure;

internal static class AuraArt
{
    private const string Prefix = "MonsterLure.AuraArt.";
    /// <summary>
    /// Set on the first logged failure and never cleared, so later failures stay silent.
    /// </summary>
    private static bool _reportedFailure;

    internal static bool TryLoad(int aura, out Mesh mesh, out Texture2D texture)
    {
        mesh = null;
        texture = null;
        // With the setting off, returns false without logging.
        if (!AuraVisualSettings.BlenderElements) return false;
        try
        {
            // Aura 7 reads "MonsterLure.AuraArt.07.meshbytes"; a missing resource is turned into
            // an exception so it reaches Report.
            using (Stream stream = typeof(AuraArt).Assembly.GetManifestResourceStream(
                Prefix + aura.ToString("00") + ".meshbytes") ??
                throw new InvalidDataException("Missing Blender mesh " + aura))
            using (BinaryReader r = new BinaryReader(stream))
            {
                // The first four bytes must equal a fixed tag before any counts are trusted.
                if (r.ReadUInt32() != 0x31414C4D)
                    throw new InvalidDataException("Invalid aura mesh header");
                int vertexCount = r.ReadInt32();
                int indexCount = r.ReadInt32();
                // Length must equal a 12-byte header plus 32 bytes per vertex (eight floats:
                // position, normal, UV) plus 4 per index; 4 vertices and 6 indices give 12 + 128 +
                // 24 = 164.
                if (vertexCount < 3 || vertexCount > 60000 || indexCount < 3 ||
                    indexCount > 180000 || indexCount % 3 != 0 ||
                    stream.Length != 12L + vertexCount * 32L + indexCount * 4L)
                    throw new InvalidDataException("Invalid aura mesh size");
                var verts = new Vector3[vertexCount];
                var normals = new Vector3[vertexCount];
                var uv = new Vector2[vertexCount];
                var tri = new int[indexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                }
                for (int i = 0; i < indexCount; i++)
                {
                    tri[i] = r.ReadInt32();
                    if (tri[i] < 0 || tri[i] >= vertexCount)
                        throw new InvalidDataException("Invalid aura mesh index");
                }
                // The texture loads before the mesh exists, so a missing PNG fails without
                // creating a mesh.
                texture = LoadTexture(aura.ToString("00") + ".png");
                if (texture == null) throw new InvalidDataException("Missing aura pigment " + aura);
                mesh = new Mesh { name = "Blender aura " + aura };
                mesh.vertices = verts;
                mesh.normals = normals;
                mesh.uv = uv;
                mesh.triangles = tri;
                mesh.RecalculateBounds();
                return true;
            }
        }
        catch (Exception ex)
        {
            // Destroys anything already created so failure leaves both outputs null.
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (texture != null) UnityEngine.Object.Destroy(texture);
            mesh = null;
            texture = null;
            Report(ex);
            return false;
        }
    }

    internal static Texture2D LoadTexture(string name)
    {
        Texture2D t = null;
        try
        {
            using (Stream stream = typeof(AuraArt).Assembly.GetManifestResourceStream(
                Prefix + name))
            {
                // A missing resource returns null without warning; only decode failures reach
                // Report.
                if (stream == null) return null;
                using (MemoryStream data = new MemoryStream())
                {
                    stream.CopyTo(data);
                    // LoadImage replaces the 2x2 placeholder size with the PNG's real size.
                    t = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                    {
                        name = "Blender " + name,
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Trilinear,
                        anisoLevel = 2
                    };
                    if (!ImageConversion.LoadImage(t, data.ToArray(), true))
                        throw new InvalidDataException("Invalid aura texture " + name);
                    return t;
                }
            }
        }
        catch (Exception ex)
        {
            if (t != null) UnityEngine.Object.Destroy(t);
            Report(ex);
            return null;
        }
    }

    internal static Texture2D RibbonTexture(float softness = 12f)
    {
        var t = new Texture2D(64, 16, TextureFormat.RGBA32, true)
        {
            name = "Soft energy filament",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear
        };
        var pixels = new Color[64 * 16];
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 64; x++)
            {
                // cross runs from -1 on row 0 to +1 on row 15; along is 0 at both ends and 1
                // mid-strip, and the 0.3 power makes it rise steeply.
                float cross = (y / 15f - 0.5f) * 2f;
                float along = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(x / 63f * Mathf.PI)), .3f);
                // With softness 12, outer rows get exp(-12), nearly transparent, while row 7
                // (cross about -0.067) gets about 0.95; softness below 1 counts as 1.
                float a = Mathf.Exp(-cross * cross * Mathf.Max(1f, softness));
                pixels[y * 64 + x] = new Color(1f, 1f, 1f, a * along);
            }
        t.SetPixels(pixels);
        // makeNoLongerReadable drops the CPU copy, so the pixels can't be changed later.
        t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return t;
    }

    private static void Report(Exception ex)
    {
        if (_reportedFailure) return;
        _reportedFailure = true;
        MonsterLure.Logger.LogWarning("Aura art fallback: " + ex.Message);
    }
}
