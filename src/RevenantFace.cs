/*
 * Deforms a face mesh between three expressions: blink, snarl and jaw. The constructor samples a
 * fixed field of smooth elliptical regions at each vertex and keeps only the vertices that field
 * moves. For each kept vertex it stores the full-weight displacement and normal change of every
 * expression, with the normal change found from finite-difference derivatives. Pose then blends
 * those stored deltas linearly by three weights and writes the whole vertex and normal arrays back
 * into the same mesh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MonsterLure;

sealed class RevenantFace
{
    /// <summary>
    /// Converts between mesh metres and the reference pixel frame that all of Sample's region
    /// centres and radii are written in.
    /// </summary>
    const float MetersPerPixel = 0.002292733f;
    const float ReferenceCenter = 512f;
    const float ReferenceGround = 990f;
    /// <summary>
    /// Finite-difference step for normals, equal to three quarters of one reference pixel.
    /// </summary>
    const float NormalSampleStep = 0.75f * MetersPerPixel;
    /// <summary>
    /// Minimum length of change in the clamped pose vector below which Pose skips rebuilding the
    /// mesh.
    /// </summary>
    const float PoseEpsilon = 0.008f;
    readonly Mesh _mesh;
    readonly Vector3[] _positions;
    readonly Vector3[] _normals;
    readonly VertexPose[] _vertices;
    /// <summary>
    /// Last pose written to the mesh; it starts at zero, which matches the untouched rest arrays.
    /// </summary>
    Vector3 _lastPose;

    internal RevenantFace(Mesh mesh,
                          List<Vector3> vertices,
                          List<Vector3> normals,
                          Vector3 pivot)
    {
        _mesh = mesh;
        // Working copies of the rest data; entries of vertices that Sample never moves keep their
        // rest values, because Pose only overwrites deformed indices.
        _positions = vertices.ToArray();
        _normals = normals.ToArray();

        List<VertexPose> deformed = new();
        for (int i = 0; i < vertices.Count; i++)
        {
            // Sample works in the pivot-shifted frame, so the vertex lists are treated as relative
            // to the pivot.
            Vector3 point = vertices[i] + pivot;
            FaceDeltas deltas = Sample(point);
            // Vertices whose summed squared displacement is below 1e-14 are left out, so the
            // per-frame loop covers only the moving part of the face.
            if (deltas.Blink.sqrMagnitude +
                deltas.Snarl.sqrMagnitude +
                deltas.Jaw.sqrMagnitude < 1e-14f)
                continue;
            // Derivatives of each expression's displacement along the three axes describe how the
            // neighbourhood is sheared, and DeformNormal uses them to bend the normal.
            FaceDeltas horizontal = SampleDerivative(point, Vector3.right);
            FaceDeltas vertical = SampleDerivative(point, Vector3.up);
            FaceDeltas depth = SampleDerivative(point, Vector3.forward);
            Vector3 normal = normals[i];
            // Stored as differences from the rest normal so Pose can add weighted sums; Pose
            // renormalizes the blended result rather than deriving it again.
            FaceDeltas normalDeltas = new(
                DeformNormal(normal, horizontal.Blink, vertical.Blink, depth.Blink) - normal,
                DeformNormal(normal, horizontal.Snarl, vertical.Snarl, depth.Snarl) - normal,
                DeformNormal(normal, horizontal.Jaw, vertical.Jaw, depth.Jaw) - normal);
            deformed.Add(new(i, vertices[i], normal, deltas, normalDeltas));
        }
        _vertices = deformed.ToArray();
        // Pose skips bound recalculation, so the stored bounds grow in size by 0.18 on each axis
        // to keep displaced vertices inside.
        mesh.MarkDynamic();
        Bounds margin = mesh.bounds;
        margin.Expand(0.18f);
        mesh.bounds = margin;
    }

    internal void Pose(float blink, float snarl, float jaw)
    {
        blink = Mathf.Clamp01(blink);
        // Blink damps snarl: at blink 1 only 55% of the snarl weight remains, so snarl 0.8 becomes
        // 0.44.
        Vector3 pose = new(
            blink,
            Mathf.Clamp01(snarl) * (1f - 0.45f * blink),
            Mathf.Clamp01(jaw));
        float delta = (pose - _lastPose).sqrMagnitude;
        // Changes shorter than PoseEpsilon are skipped, except when the new pose is exactly
        // neutral, so the face can settle fully back to rest; an identical pose never redraws.
        if (delta == 0f || (delta < PoseEpsilon * PoseEpsilon && pose != Vector3.zero))
            return;
        foreach (VertexPose vertex in _vertices)
        {
            _positions[vertex.Index] = vertex.Position + vertex.Displacement.Evaluate(pose);
            _normals[vertex.Index] = (vertex.Normal + vertex.NormalDelta.Evaluate(pose)).normalized;
        }
        _mesh.SetVertices(_positions,
                          0,
                          _positions.Length,
                          MeshUpdateFlags.DontRecalculateBounds);
        _mesh.SetNormals(_normals,
                         0,
                         _normals.Length,
                         MeshUpdateFlags.DontRecalculateBounds);
        _lastPose = pose;
    }

    static FaceDeltas Sample(Vector3 point)
    {
        // Maps metres to reference pixels with y flipped: a point at x 0, y 0 lands at (512, 990).
        float x = point.x / MetersPerPixel + ReferenceCenter;
        float y = ReferenceGround - point.y / MetersPerPixel;
        // Depth gate: 0 at z ≤ 0.185, where nothing moves, and 1 at z ≥ 0.275, smooth in between;
        // it also scales every result below.
        float depthLimit = SmoothRange(0.185f, 0.275f, point.z);
        if (depthLimit == 0f)
            return default;

        float leftEye = Region(x, y, 478f, 100f, 16f, 13f);
        float rightEye = Region(x, y, 519f, 92f, 16f, 13f);
        // Each eye region drives a vertical offset that grows linearly with y past its centre,
        // plus a push along negative z.
        Vector3 blink = new(0f,
                            leftEye * ((y - 100f) * 0.82f - 1.1f) +
                            rightEye * ((y - 92f) * 0.82f - 1.1f),
                            -0.65f * (leftEye + rightEye));

        float innerBrow = Region(x, y, 483f, 81f, 22f, 15f);
        float glabella = Region(x, y, 512f, 73f, 19f, 15f);
        float outerBrow = Region(x, y, 466f, 122f, 24f, 22f);
        float outerEye = Region(x, y, 529f, 115f, 21f, 24f);
        float leftNose = Region(x, y, 482f, 143f, 16f, 16f);
        float rightNose = Region(x, y, 522f, 138f, 16f, 16f);
        Vector3 snarl = new(-3f * outerBrow + 3f * outerEye - 4f * leftNose + 4f * rightNose,
                            -6f * innerBrow - 4f * glabella + 4f * outerBrow +
                            6f * outerEye + 4f * leftNose + 8f * rightNose,
                            2f * (innerBrow + glabella) +
                            4f * (outerBrow + outerEye));

        // Chin weight rises over y 134–175, falls over 184–205, and fades with horizontal distance
        // from x 503 between 24 and 52 pixels.
        float chin = SmoothRange(134f,
                                 175f,
                                 y) * (1f - SmoothRange(184f, 205f, y)) *
            (1f - SmoothRange(24f, 52f, Mathf.Abs(x - 503f)));
        float lowerLip = Region(x, y, 502f, 148f, 25f, 12f);
        float upperLip = Region(x, y, 502f, 133f, 21f, 10f);
        Vector3 jaw = new(0f,
                          -21f * chin - 5f * lowerLip + 2f * upperLip,
                          9f * chin + 3f * lowerLip);
        // Offsets are built in pixels, so multiplying by MetersPerPixel turns them back into
        // metres, weighted by the depth gate.
        float scale = depthLimit * MetersPerPixel;
        return new(new Vector3(0f, blink.y, blink.z) * scale,
                   snarl * scale,
                   jaw * scale);
    }

    static FaceDeltas SampleDerivative(Vector3 point, Vector3 axis)
    {
        // Central difference: (f(p+h) − f(p−h)) / 2h, with h = NormalSampleStep.
        const float divisor = 0.5f / NormalSampleStep;
        Vector3 delta = axis * NormalSampleStep;
        FaceDeltas plus = Sample(point + delta);
        FaceDeltas minus = Sample(point - delta);
        return new((plus.Blink - minus.Blink) * divisor,
                   (plus.Snarl - minus.Snarl) * divisor,
                   (plus.Jaw - minus.Jaw) * divisor);
    }

    static Vector3 DeformNormal(Vector3 normal, Vector3 dx, Vector3 dy, Vector3 dz)
    {
        // Tangents of the deformed space are the axes plus the displacement derivatives; crossing
        // pairs of them gives the cofactor terms that carry a normal through the deformation.
        Vector3 tangentX = Vector3.right + dx;
        Vector3 tangentY = Vector3.up + dy;
        Vector3 tangentZ = Vector3.forward + dz;
        Vector3 deformed = Vector3.Cross(tangentY, tangentZ) * normal.x +
            Vector3.Cross(tangentZ, tangentX) * normal.y +
            Vector3.Cross(tangentX, tangentY) * normal.z;
        // Near-degenerate results fall back to the rest normal instead of normalizing a tiny
        // vector.
        return deformed.sqrMagnitude > 1e-4f ? deformed.normalized : normal;
    }

    static float Region(float x, float y, float centerX, float centerY,
                        float radiusX, float radiusY)
    {
        float normalizedX = (x - centerX) / radiusX;
        float normalizedY = (y - centerY) / radiusY;
        // Ellipse falloff: 1 while the normalized squared distance is at most 0.14 and 0 at or
        // beyond the edge (1), smoothstepped between; at half radius on one axis (0.25) it is
        // about 0.955.
        return 1f - SmoothRange(0.14f, 1f, normalizedX * normalizedX +
                                          normalizedY * normalizedY);
    }

    static float SmoothRange(float start, float end, float value)
    {
        // InverseLerp clamps to 0–1, so values outside the range give flat 0 or 1; the cubic
        // flattens both ends.
        float t = Mathf.InverseLerp(start, end, value);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Rest position and normal of one deformed vertex plus its per-expression deltas; Index points
    /// back into the full mesh arrays.
    /// </summary>
    readonly struct VertexPose
    {
        internal readonly int Index;
        internal readonly Vector3 Position;
        internal readonly Vector3 Normal;
        internal readonly FaceDeltas Displacement;
        internal readonly FaceDeltas NormalDelta;

        internal VertexPose(int index, Vector3 position, Vector3 normal,
                            FaceDeltas displacement, FaceDeltas normalDelta)
        {
            Index = index;
            Position = position;
            Normal = normal;
            Displacement = displacement;
            NormalDelta = normalDelta;
        }
    }

    readonly struct FaceDeltas
    {
        internal readonly Vector3 Blink;
        internal readonly Vector3 Snarl;
        internal readonly Vector3 Jaw;

        internal FaceDeltas(Vector3 blink, Vector3 snarl, Vector3 jaw)
        {
            Blink = blink;
            Snarl = snarl;
            Jaw = jaw;
        }

        /// <summary>
        /// The pose vector components are the blink, snarl and jaw weights, in that order.
        /// </summary>
        internal Vector3 Evaluate(Vector3 pose) =>
            Blink * pose.x + Snarl * pose.y + Jaw * pose.z;
    }
}
