/*
 * Builds the creature at runtime from an embedded binary mesh and a PNG atlas, then poses its
 * joint hierarchy every frame. Build checks the data as it reads it and creates three materials.
 * It then parents six mesh groups under a hips and chest chain: four become RevenantLimb objects,
 * and group 0 and the head get their own renderer, the head also feeding a RevenantFace. Animate
 * assigns an absolute hip, chest, head, limb, face and eye pose from movement and mood values.
 * PoseGrab, PoseTableKick and PoseGroundSlap then layer onto that pose, so they belong after
 * Animate in the same frame. Every pose method does nothing until Build has finished, and
 * OnDestroy frees the meshes, materials and texture created here.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace MonsterLure
{
    internal sealed class RevenantModel : MonoBehaviour
    {
        /// <summary>
        /// Indices into _materials: the mesh data names each submesh's material by one of these
        /// numbers, and MakeMaterial stores each material at its index.
        /// </summary>
        private const int Textured = 0;
        private const int Signal = 1;
        private const int DarkJoint = 2;
        /// <summary>
        /// Largest accepted PNG width or height in pixels, checked against the header before the
        /// image is decoded.
        /// </summary>
        private const int MaxTextureSize = 2048;
        /// <summary>
        /// Every triangle corner gets its own vertex, so this per-group cap keeps each segment mesh
        /// under the 65,535-vertex limit of Unity's default 16-bit index format.
        /// </summary>
        private const int MaxGroupVertices = 60000;
        private const int MaxModelVertices = 105000;
        /// <summary>
        /// Groups are read in order 0 to HeadGroup, and groups 1 to 4 map to limb indices LeftArm
        /// to RightLeg by subtracting one.
        /// </summary>
        private const int HeadGroup = 5;
        private const int LeftArm = 0, RightArm = 1, LeftLeg = 2, RightLeg = 3;
        /// <summary>
        /// Model units per art pixel, used by ArtPoint.
        /// </summary>
        private const float ArtScale = 0.002292733f;
        private const uint Magic = 844254285u;
        /// <summary>
        /// Animate blends the signal material from SignalOff toward SignalColor.
        /// </summary>
        private static readonly Color SignalColor = new Color(0.72f, 0.88f, 1f);
        private static readonly Color SignalOff = new Color(0.025f, 0.038f, 0.053f);
        /// <summary>
        /// Per-limb points indexed by the limb constants. Build hands each RevenantLimb its hinge
        /// and tip, plus Contacts minus Tips as the offset from tip to contact.
        /// </summary>
        private static readonly Vector3[] Hinges =
        {
            ArtPoint(326f, 350f, 0.04f), ArtPoint(761f, 360f, 0.02f),
            ArtPoint(406f, 601f, 0.08f), ArtPoint(621f, 620f, 0.06f)
        };
        private static readonly Vector3[] Tips =
        {
            ArtPoint(257f, 518f, 0.115f), ArtPoint(764f, 548f, 0.107f),
            ArtPoint(365f, 894f, 0.032f), ArtPoint(674f, 893f, 0.016f)
        };
        private static readonly Vector3[] Contacts =
        {
            ArtPoint(265f, 565f, 0.17f), ArtPoint(748f, 591f, 0.2f),
            ArtPoint(345f, 948f, 0.31f), ArtPoint(691f, 948f, 0.25f)
        };
        /// <summary>
        /// These fall back to the object's own position until Build has created the limbs.
        /// </summary>
        internal Vector3 LeftShoulderPosition
            => _built ? _limbs[LeftArm].RootPosition : transform.position;
        internal Vector3 LeftHandPosition
            => _built ? _limbs[LeftArm].ContactPosition : transform.position;
        /// <summary>
        /// Filled by MakeMaterial during Build and destroyed in OnDestroy.
        /// </summary>
        private readonly Material[] _materials = new Material[3];
        private readonly RevenantLimb[] _limbs = new RevenantLimb[4];
        private Transform _hips, _chest, _head;
        private RevenantFace _face;
        private Texture2D _albedo;
        /// <summary>
        /// Every segment mesh created in Build, kept so OnDestroy can free them.
        /// </summary>
        private readonly List<Mesh> _meshes = new List<Mesh>();
        private bool _built;
        /// <summary>
        /// Walk cycle angle in radians, kept in [0, 2π) and advanced only while the gait weight is
        /// above zero.
        /// </summary>
        private float _walkPhase;

        /// <summary>
        /// Any failed check throws InvalidDataException before _built is set, so the pose methods
        /// and the position properties stay in their inactive fallbacks.
        /// </summary>
        internal void Build()
        {
            using Stream s = typeof(RevenantModel).Assembly
                .GetManifestResourceStream("MonsterLure.Revenant.meshbin")
                ?? throw new InvalidDataException("Modèle embarqué absent.");
            using var r = new BinaryReader(s);
            if (r.ReadUInt32() != Magic)
                throw new InvalidDataException("Format du Revenant inconnu.");
            // The materials must exist before the group loop, because each submesh's material
            // index is resolved through _materials as it is read.
            LoadAlbedo();
            Shader shader = FindShader();
            Material cloth = MakeMaterial(Textured, shader,
                "Revenant — tissu et bois", Color.white, 0.26f);
            // The atlas is set under both the URP and the Standard texture property, whichever the
            // chosen shader has.
            if (cloth.HasProperty("_BaseMap")) cloth.SetTexture("_BaseMap", _albedo);
            if (cloth.HasProperty("_MainTex")) cloth.SetTexture("_MainTex", _albedo);
            Material signal = MakeMaterial(Signal, shader,
                "Revenant — yeux et côte bleue", SignalOff, 0.34f);
            // The emission keyword lets the _EmissionColor written in Animate show on the Standard
            // shader.
            signal.EnableKeyword("_EMISSION");
            MakeMaterial(DarkJoint, shader, "Revenant — creux des articulations",
                new Color(0.054f, 0.043f, 0.04f), 0.18f);
            _hips = CreateJoint("Revenant hips", transform, Vector3.zero);
            // Art point (512, 453) gives (0, 537 × ArtScale ≈ 1.231, 0), the chest pivot in model
            // space.
            Vector3 chestPoint = ArtPoint(512f, 453f, 0f);
            _chest = CreateJoint("Revenant chest", _hips, chestPoint);
            int total = 0;
            bool sawSignal = false, sawTextured = false;
            for (int g = 0; g <= HeadGroup; g++)
            {
                // The pivot, like every vertex, must lie within 4 units of the origin (squared
                // length 16).
                Vector3 pivot = ReadVector(r);
                if (pivot.sqrMagnitude > 16f)
                    throw new InvalidDataException("Position d’articulation invalide.");
                // One submesh per material, so a group holds one to three submeshes.
                int submeshCount = r.ReadInt32();
                if (submeshCount < 1 || submeshCount > _materials.Length)
                    throw new InvalidDataException("Matériaux invalides.");
                var vertices = new List<Vector3>();
                var normals = new List<Vector3>();
                var uvs = new List<Vector2>();
                var triangles = new int[submeshCount][];
                var segmentMaterials = new Material[submeshCount];
                for (int m = 0; m < submeshCount; m++)
                {
                    int material = r.ReadInt32(), count = r.ReadInt32();
                    // Each cap is written as a subtraction from its limit so the sums cannot
                    // overflow. The last test requires 32 unread bytes per vertex (three position,
                    // three normal and two UV floats) before any array is allocated.
                    if (material < 0 || material >= _materials.Length
                        || count < 3 || count % 3 != 0
                        || count > MaxGroupVertices - vertices.Count
                        || count > MaxModelVertices - total
                        || (long)count * 32L > s.Length - s.Position)
                        throw new InvalidDataException("Géométrie invalide.");
                    sawSignal |= material == Signal;
                    sawTextured |= material == Textured;
                    total += count;
                    var indices = new int[count];
                    for (int v = 0; v < count; v++)
                    {
                        Vector3 point = ReadVector(r), normal = ReadVector(r);
                        float u = ReadFinite(r), vv = ReadFinite(r);
                        // Normals must be roughly unit length (squared length 0.9 to 1.1), and UVs
                        // must lie in [0, 1].
                        if (point.sqrMagnitude > 16f || normal.sqrMagnitude < 0.9f
                            || normal.sqrMagnitude > 1.1f || u < 0f || u > 1f
                            || vv < 0f || vv > 1f)
                            throw new InvalidDataException("Sommet ou coordonnées de texture invalides.");
                        // Triangles are unindexed: each vertex in the stream is a new corner, so
                        // indices count up across all submeshes of the group.
                        indices[v] = vertices.Count;
                        vertices.Add(point);
                        normals.Add(normal);
                        uvs.Add(new Vector2(u, vv));
                    }
                    segmentMaterials[m] = _materials[material];
                    triangles[m] = indices;
                }
                var mesh = new Mesh { name = "Revenant segment " + g };
                _meshes.Add(mesh);
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uvs);
                mesh.subMeshCount = submeshCount;
                for (int m = 0; m < submeshCount; m++)
                    mesh.SetTriangles(triangles[m], m, false);
                mesh.RecalculateBounds();
                // Groups 3 and 4 hang from the hips, whose origin is the model origin, so their
                // pivot is used as is. The others hang from the chest and are offset by the chest
                // point.
                bool lowerLimb = g == LeftLeg + 1 || g == RightLeg + 1;
                Transform part = CreateJoint(mesh.name, lowerLimb ? _hips : _chest,
                    lowerLimb ? pivot : pivot - chestPoint);
                // Groups 1 to 4 become limbs with index g − 1, and RevenantLimb receives the mesh
                // and materials instead of a renderer added here.
                if (g > LeftArm && g < HeadGroup)
                {
                    int limb = g - 1;
                    _limbs[limb] = new RevenantLimb(part, mesh, segmentMaterials,
                        vertices, pivot, Hinges[limb], Tips[limb], lowerLimb,
                        Contacts[limb] - Tips[limb]);
                }
                else
                {
                    part.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = part.gameObject.AddComponent<MeshRenderer>();
                    renderer.sharedMaterials = segmentMaterials;
                    renderer.shadowCastingMode = ShadowCastingMode.On;
                }
                // The head mesh stays readable while RevenantFace is built from its vertex and
                // normal lists. Every other mesh is uploaded with its CPU copy released.
                if (g == HeadGroup)
                {
                    _head = part;
                    _face = new RevenantFace(mesh, vertices, normals, pivot);
                }
                else mesh.UploadMeshData(true);
            }
            // The whole stream must be consumed, and at least one submesh must use the textured
            // material and one the signal material.
            if (s.Position != s.Length || !sawSignal || !sawTextured)
                throw new InvalidDataException("Modèle texturé ou signal lumineux incomplet.");
            _built = true;
        }

        /// <summary>
        /// Art x is centred on 512 and art y is flipped so 990 sits at height 0, both scaled by
        /// ArtScale, while depth passes through unscaled.
        /// </summary>
        private static Vector3 ArtPoint(float x, float y, float depth)
            => new Vector3((x - 512f) * ArtScale, (990f - y) * ArtScale, depth);

        private static Transform CreateJoint(string name, Transform parent, Vector3 offset)
        {
            var joint = new GameObject(name).transform;
            // false keeps the local values, so the offset below is relative to the parent.
            joint.SetParent(parent, false);
            joint.localPosition = offset;
            return joint;
        }

        private void LoadAlbedo()
        {
            using Stream s = typeof(RevenantModel).Assembly
                .GetManifestResourceStream("MonsterLure.Revenant.albedo.png")
                ?? throw new InvalidDataException("Texture du Revenant absente.");
            // 33 bytes is the smallest file that holds the 8-byte signature plus a full IHDR chunk
            // (4 length, 4 type, 13 data and 4 CRC bytes).
            if (s.Length < 33L || s.Length > 24L * 1024L * 1024L)
                throw new InvalidDataException("Taille de texture invalide.");
            using var r = new BinaryReader(s);
            byte[] png = r.ReadBytes((int)s.Length);
            if (png.Length < 33 || png[0] != 137 || png[1] != 80 || png[2] != 78
                || png[3] != 71)
                throw new InvalidDataException("Texture PNG invalide.");
            // Width and height are the first two IHDR fields, at offsets 16 and 20, after the
            // signature, chunk length and chunk type.
            int width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4));
            int height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4));
            if (width < 1 || width > MaxTextureSize || height < 1
                || height > MaxTextureSize)
                throw new InvalidDataException("Dimensions de texture invalides.");
            // LoadImage replaces the 2×2 size with the PNG's own size, and its true argument
            // releases the CPU copy.
            _albedo = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = "Revenant — atlas de couleur"
            };
            _albedo.wrapMode = TextureWrapMode.Clamp;
            _albedo.filterMode = FilterMode.Trilinear;
            _albedo.anisoLevel = 4;
            if (!_albedo.LoadImage(png, true))
                throw new InvalidDataException("Chargement de la texture du Revenant impossible.");
        }

        /// <summary>
        /// URP Lit is tried only when a render pipeline asset is active. Otherwise, or if that
        /// shader is missing or unsupported, Standard and then Sprites/Default are tried.
        /// </summary>
        private static Shader FindShader()
        {
            if (GraphicsSettings.currentRenderPipeline != null)
            {
                Shader urp = Shader.Find("Universal Render Pipeline/Lit");
                if (urp != null && urp.isSupported) return urp;
            }
            Shader standard = Shader.Find("Standard");
            if (standard != null && standard.isSupported) return standard;
            Shader sprite = Shader.Find("Sprites/Default");
            if (sprite != null && sprite.isSupported) return sprite;
            throw new InvalidOperationException("Matériau du Revenant indisponible.");
        }

        /// <summary>
        /// Smoothness is written under both the Standard and the URP property names, and properties
        /// the shader lacks are skipped.
        /// </summary>
        private Material MakeMaterial(int index, Shader shader, string name,
            Color color, float gloss)
        {
            var material = new Material(shader) { name = name };
            _materials[index] = material;
            SetColor(material, color);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", gloss);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", gloss);
            return material;
        }

        private static void SetColor(Material material, Color color)
        {
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        }

        /// <summary>
        /// NaN or infinite values abort the load, so no bad float reaches the range checks or the
        /// mesh.
        /// </summary>
        private static float ReadFinite(BinaryReader reader)
        {
            float value = reader.ReadSingle();
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw new InvalidDataException("Coordonnée de modèle invalide.");
            return value;
        }

        private static Vector3 ReadVector(BinaryReader reader)
            => new Vector3(ReadFinite(reader), ReadFinite(reader), ReadFinite(reader));

        /// <summary>
        /// Each call reassigns the hips position and every rotation instead of accumulating them. A
        /// negative slapPose weights the left side and a positive one the right.
        /// </summary>
        internal void Animate(float speed, float signal, bool canWalk, bool stunned,
            bool dead, float alert, float slapPose, float cry)
        {
            if (!_built) return;
            // For example, speed 3 gives gait 1 and hurried (3 − 2) / 2.05 ≈ 0.49, while speed 0.8
            // gives gait ≈ 0.48 and hurried 0.
            float gait = canWalk && !stunned ? Mathf.Clamp01(speed / 1.65f) : 0f;
            float hurried = Mathf.InverseLerp(2f, 4.05f, speed) * gait;
            if (gait > 0f)
                _walkPhase = Mathf.Repeat(_walkPhase + speed * Time.deltaTime
                    * Mathf.Lerp(3.25f, 2.8f, hurried), Mathf.PI * 2f);
            float cycle = Mathf.Sin(_walkPhase);
            float step = Mathf.Cos(_walkPhase);
            float stride = cycle * gait;
            // |cos| peaks twice per cycle, so the body bobs on every step.
            float bob = Mathf.Abs(step) * gait;
            float live = dead ? 0f : 1f;
            // Higher alert quickens breathing, and death zeroes it.
            float breathe = Mathf.Sin(Time.time * (1.9f + alert * 0.7f)) * live;
            float left = Mathf.Max(0f, -slapPose), right = Mathf.Max(0f, slapPose);
            float cross = left - right;
            _hips.localPosition = new Vector3(0.022f * stride + 0.045f * cross,
                bob * (0.035f + 0.04f * hurried) + 0.007f * breathe,
                0.025f * right);
            _hips.localRotation = Quaternion.Euler(0f, 4f * stride, 1.8f * stride);
            _chest.localRotation = Quaternion.Euler(3f * alert + 12f * hurried
                + 10f * right + breathe + (stunned ? 9f : 0f),
                -11f * stride + 22f * left - 31f * right,
                -3f * stride - 5f * cross);
            float shoulderSwing = (21f + 21f * hurried) * stride;
            _limbs[LeftArm].Pose(new Vector3(
                    -shoulderSwing - 7f * right + 1.4f * breathe,
                    -9f * left,
                    -3f * alert - 15f * right),
                -12f * gait - 27f * right - 8f * left,
                new Vector3(6f * stride, -6f * cross, 5f * right));
            _limbs[RightArm].Pose(new Vector3(
                    shoulderSwing + 27f * left - 71f * right - 1.4f * breathe,
                    30f * left - 44f * right,
                    3f * alert + 41f * left - 15f * right),
                -12f * gait - 42f * left - 9f * right,
                new Vector3(-6f * stride - 19f * left + 13f * right,
                    12f * left - 22f * right, 8f * right));
            float hipSwing = (22f + 40f * hurried) * gait;
            float legSwing = (23f + 15f * hurried) * stride;
            // The left knee bends while cos is negative and the right while it is positive, so the
            // legs alternate, and side mirrors the balance terms.
            PoseLeg(_limbs[LeftLeg], legSwing, hipSwing * Mathf.Max(0f, -step), cross, 1f);
            PoseLeg(_limbs[RightLeg], -legSwing, hipSwing * Mathf.Max(0f, step), cross, -1f);
            _head.localRotation = Quaternion.Euler(
                stunned ? 19f : -7f * alert - 4f * hurried + 3f * bob - breathe
                    + 7f * right,
                5f * stride - 13f * left + 11f * right + Mathf.Sin(Time.time * .85f) * 2.6f * (1f - alert) * live,
                -3f * stride + 4f * cross);
            // The world x offset puts several creatures out of step. The blink weight is 1 at
            // clock 0.13 and reaches 0 at 0.01 and 0.25, so it is nonzero for about 0.24 s every
            // 4.1 s.
            float blinkClock = Mathf.Repeat(Time.time + transform.position.x * .31f, 4.1f);
            float blink = 1f - Mathf.SmoothStep(0f, 1f,
                Mathf.Abs(blinkClock - .13f) / .12f);
            float mouth = Mathf.Clamp01(.34f * alert + .66f * left + .54f * right + .3f * cry);
            float mourn = Mathf.Clamp01(.26f * right + .84f * cry + .12f * alert * (breathe + 1f));
            // The first value is 1 when dead and at least 0.64 when stunned.
            _face?.Pose(dead ? 1f : Mathf.Max(blink, stunned ? 0.64f : 0f), mouth, mourn);
            Material eye = _materials[Signal];
            // Color.Lerp clamps signal to [0, 1], but the emission scale is not clamped.
            SetColor(eye, Color.Lerp(SignalOff, SignalColor, signal));
            if (eye.HasProperty("_EmissionColor"))
                eye.SetColor("_EmissionColor", SignalColor * (signal * 1.68f));
        }

        /// <summary>
        /// This multiplies onto rotations Animate assigned this frame, so without Animate running
        /// first the offsets would compound from frame to frame. Only the left arm reaches.
        /// </summary>
        internal void PoseGrab(Vector3 worldPoint, float extension, float anticipation)
        {
            if (!_built) return;
            extension = Mathf.Clamp01(extension);
            anticipation = Mathf.Clamp01(anticipation);
            _chest.localRotation *= Quaternion.Euler(10f * extension
                - 5f * anticipation, 13f * extension - 12f * anticipation,
                7f * anticipation - 4f * extension);
            // The target's offset from the head, in the model's local space.
            Vector3 local = transform.InverseTransformPoint(worldPoint)
                - transform.InverseTransformPoint(_head.position);
            // The head turns at most 26° sideways and 16° up or down, scaled by the larger of
            // anticipation and extension.
            float yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z)
                * Mathf.Rad2Deg, -26f, 26f);
            float pitch = Mathf.Clamp(-Mathf.Atan2(local.y, Mathf.Sqrt(local.x
                * local.x + local.z * local.z)) * Mathf.Rad2Deg, -16f, 16f);
            float strain = Mathf.Max(anticipation, extension);
            _head.localRotation *= Quaternion.Euler(pitch * strain,
                yaw * strain, -5f * anticipation);
            _limbs[LeftArm].Reach(worldPoint, extension, anticipation);
        }

        /// <summary>
        /// The hip and rotation changes add to Animate's pose for this frame, like PoseGrab.
        /// </summary>
        internal void PoseTableKick(Vector3 worldPoint, float pose)
        {
            if (!_built || pose == 0f) return;
            // A negative pose is the wind-up and a positive one the kick. At most one weight is
            // nonzero, so windup + kick equals |pose| clamped to 1.
            float windup = Mathf.Clamp01(-pose), kick = Mathf.Clamp01(pose);
            Vector3 local = transform.InverseTransformPoint(worldPoint);
            Vector3 flat = new Vector3(local.x, 0f, local.z);
            // A target within 0.1 horizontally gives no usable direction, so local forward is
            // used.
            flat = flat.sqrMagnitude < .01f ? Vector3.forward : flat.normalized;
            Vector3 forward = transform.TransformDirection(flat);
            Quaternion heading = Quaternion.LookRotation(forward, transform.up);
            // The left leg stays planted while the right one kicks.
            RevenantLimb rooted = _limbs[LeftLeg], struck = _limbs[RightLeg];
            Vector3 plant = rooted.ContactPosition;
            // The wind-up goal lies 0.22 back along the kick direction and 0.48 up from the
            // kicking foot's contact point.
            Vector3 above = struck.ContactPosition - forward * .22f + transform.up * .48f;

            _hips.localPosition += flat * (.46f * kick - .11f * windup)
                + new Vector3(-.13f * windup - .1f * kick, -.23f * windup - .31f * kick, 0f);
            _chest.localRotation *= Quaternion.Euler(22f * windup + 31f * kick,
                -8f * windup + 11f * kick, 12f * windup + 8f * kick);
            _head.localRotation *= Quaternion.Euler(15f * windup + 21f * kick, 0f, -4f * kick);
            _limbs[LeftArm].Pose(
                new Vector3(-10f * windup - 23f * kick, -8f * kick,
                    -14f * windup - 29f * kick),
                -24f * windup - 16f * kick, Vector3.zero);
            _limbs[RightArm].Pose(
                new Vector3(12f * windup + 28f * kick, 8f * kick,
                    17f * windup + 33f * kick),
                -26f * windup - 12f * kick, Vector3.zero);
            rooted.PlaceContact(plant, transform.rotation,
                transform.forward, 1f, 1.4f);

            // The kick height is held between 0.16 and 0.37 in local units.
            local.y = Mathf.Clamp(local.y, .16f, .37f);
            Vector3 target = transform.TransformPoint(local);
            Vector3 beside = forward + transform.right * .28f;
            struck.PlaceContact(pose < 0f ? above : target,
                heading * Quaternion.Euler(-18f * windup - 8f * kick, 0f, 0f),
                beside, windup + kick, 1.9f);
        }

        internal void PoseGroundSlap(Vector3 worldPoint, float pose)
        {
            if (!_built || pose == 0f) return;
            float windup = Mathf.Clamp01(-pose), plant = Mathf.Clamp01(pose);
            RevenantLimb limb = _limbs[RightArm];
            _head.localRotation *= Quaternion.Euler(-7f * windup
                + 20f * plant, 5f * windup + 9f * plant, 0f);
            // The wind-up uses a fixed arm pose and skips contact placement.
            if (windup > 0f)
            {
                limb.Pose(new Vector3(-98f * windup, 14f * windup,
                        36f * windup),
                    -65f * windup, new Vector3(28f * windup, 0f, -11f * windup));
                return;
            }
            Vector3 inward = worldPoint - limb.RootPosition;
            // Flattening onto the ground plane aims the hand horizontally, and a point within 0.1
            // of the shoulder falls back to forward.
            inward = Vector3.ProjectOnPlane(inward, transform.up);
            if (inward.sqrMagnitude < .01f) inward = transform.forward;
            Quaternion heading = Quaternion.LookRotation(inward, transform.up)
                * Quaternion.Euler(12f, 0f, -8f);
            limb.PlaceContact(worldPoint, heading,
                transform.right - transform.up * .25f, plant, 3.05f);
        }

        /// <summary>
        /// The third rotation counters swing and bend: swing 20 and bend 10 give −0.42 × 20 − 0.37
        /// × 10 = −12.1°.
        /// </summary>
        private static void PoseLeg(RevenantLimb limb, float swing, float bend,
            float balance, float side)
            => limb.Pose(new Vector3(swing - 5f * side * balance, 0f,
                    3f * side * Mathf.Abs(balance)),
                bend + (5f - 2f * side) * Mathf.Abs(balance),
                new Vector3(-.42f * swing - .37f * bend, 0f, 0f));

        /// <summary>
        /// Meshes, materials and textures created at runtime are not freed with the GameObject, so
        /// they are destroyed here, while the child joints go with the object.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Mesh mesh in _meshes) Destroy(mesh);
            foreach (Material material in _materials)
                if (material != null) Destroy(material);
            if (_albedo != null) Destroy(_albedo);
        }
    }
}
