/*
 * Drives a two-segment skinned limb from a root transform through a hinge bone to a tip bone. The
 * constructor builds the bones, bind poses, height-based bone weights and a SkinnedMeshRenderer on
 * the root. Pose sets plain joint rotations and undoes any stretch left by a reach, so Reach or
 * PlaceContact must come after Pose to take effect. Those two methods choose a tip position and
 * rotation and pass them to Solve, a stretchy two-bone solver. Solve only works when a contact
 * offset was given, because only then do the stretchable segment bones exist.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MonsterLure;

sealed class RevenantLimb
{
    readonly Transform _root;
    readonly Transform _hinge;
    readonly Transform _tip;
    /// <summary>
    /// Segment bones exist only with a non-zero contact offset; they are siblings of the joint
    /// chain, so scaling them stretches the skin without scaling the hinge or tip.
    /// </summary>
    readonly Transform _upperSkin;
    readonly Transform _lowerSkin;
    readonly Vector3 _upperOffset;
    readonly Vector3 _lowerOffset;
    readonly Vector3 _contactOffset;
    readonly SkinnedMeshRenderer _renderer;
    /// <summary>
    /// Bounds used at rest; Solve replaces them with larger ones while reaching, and Pose restores
    /// them.
    /// </summary>
    readonly Bounds _restBounds;
    /// <summary>
    /// Set by Solve and cleared by Pose, which then restores rest lengths and bounds.
    /// </summary>
    bool _reaching;
    internal Vector3 RootPosition => _root.position;
    /// <summary>
    /// World position of the contact offset carried by the tip bone.
    /// </summary>
    internal Vector3 ContactPosition => _tip.TransformPoint(_contactOffset);

    internal RevenantLimb(Transform root,
                          Mesh mesh,
                          Material[] materials,
                          List<Vector3> vertices,
                          Vector3 pivot,
                          Vector3 hinge,
                          Vector3 tip,
                          bool leg,
                          Vector3 contactOffset = default)
    {
        _root = root;
        // Mesh vertices are taken as relative to the pivot, while hinge and tip share the pivot's
        // space; these offsets place the hinge under the root and the tip under the hinge.
        _upperOffset = hinge - pivot;
        _lowerOffset = tip - hinge;
        _contactOffset = contactOffset;
        _hinge = CreateBone(root, leg ? "Knee" : "Elbow", _upperOffset);
        _tip = CreateBone(_hinge, leg ? "Ankle" : "Wrist", _lowerOffset);
        Transform supportingRoot = root;
        Transform supportingHinge = _hinge;
        if (contactOffset != Vector3.zero)
        {
            _upperSkin = CreateBone(root, "Upper segment", Vector3.zero);
            // Rotated so each segment bone's local up runs along its segment; this lets Solve
            // align up with a new direction and stretch along local y.
            _upperSkin.localRotation = Quaternion.FromToRotation(Vector3.up, _upperOffset);
            _lowerSkin = CreateBone(_hinge, "Lower segment", Vector3.zero);
            _lowerSkin.localRotation = Quaternion.FromToRotation(Vector3.up, _lowerOffset);
            supportingRoot = _upperSkin;
            supportingHinge = _lowerSkin;
        }

        // Bind poses are taken now, while every bone is at rest, and map root-space vertices into
        // each bone's space; their order must match renderer.bones: 0 upper, 1 hinge side, 2 tip.
        mesh.bindposes = new[]
        {
            supportingRoot.worldToLocalMatrix * root.localToWorldMatrix,
            supportingHinge.worldToLocalMatrix * root.localToWorldMatrix,
            _tip.worldToLocalMatrix * root.localToWorldMatrix
        };

        BoneWeight[] weights = new BoneWeight[vertices.Count];
        float upperBlend = leg ? 0.11f : 0.085f;
        float lowerBlend = leg ? 0.10f : 0.065f;
        for (int i = 0; i < weights.Length; i++)
        {
            // Vertices above the tip zone blend bone 0 into bone 1 around the hinge, and the rest
            // blend bone 1 into bone 2 around the tip; for a leg with hinge.y 0.5, y 0.61 is fully
            // bone 0, 0.5 is half and half, and 0.39 is fully bone 1.
            float y = vertices[i].y + pivot.y;
            if (y > tip.y + lowerBlend)
                weights[i] = Blend(0, 1, Mathf.InverseLerp(hinge.y + upperBlend,
                                                            hinge.y - upperBlend,
                                                            y));
            else
                weights[i] = Blend(1, 2, Mathf.InverseLerp(tip.y + lowerBlend,
                                                            tip.y - lowerBlend,
                                                            y));
        }
        mesh.boneWeights = weights;

        _renderer = root.gameObject.AddComponent<SkinnedMeshRenderer>();
        _renderer.rootBone = root;
        _renderer.bones = new[] { supportingRoot, supportingHinge, _tip };
        _renderer.sharedMesh = mesh;
        _renderer.sharedMaterials = materials;
        _renderer.quality = SkinQuality.Bone4;
        _renderer.shadowCastingMode = ShadowCastingMode.On;
        // Rest bounds are a cube centred on the root; its half-size is the farther of the mesh
        // bounds' min and max corners from the origin, plus 0.18 m.
        float radius = Mathf.Max(mesh.bounds.min.magnitude, mesh.bounds.max.magnitude) + 0.18f;
        _restBounds = new(Vector3.zero, Vector3.one * (radius * 2f));
        _renderer.localBounds = _restBounds;
    }

    static Transform CreateBone(Transform parent, string name, Vector3 offset)
    {
        Transform bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.localPosition = offset;
        return bone;
    }

    static BoneWeight Blend(int parent, int child, float factor)
    {
        // Smoothstep eases the weight, the heavier bone is listed first, and the two weights sum
        // to 1.
        float weight = Mathf.SmoothStep(0f, 1f, factor);
        return weight <= 0.5f
            ? new BoneWeight { boneIndex0 = parent, weight0 = 1f - weight,
                               boneIndex1 = child, weight1 = weight }
            : new BoneWeight { boneIndex0 = child, weight0 = weight,
                               boneIndex1 = parent, weight1 = 1f - weight };
    }

    internal void Pose(Vector3 root, float hinge, Vector3 tip)
    {
        if (_reaching)
        {
            // Undoes a previous Solve: unit scale and rest offsets restore the original segment
            // lengths before the new rotations apply.
            _upperSkin.localScale = _lowerSkin.localScale = Vector3.one;
            _hinge.localPosition = _upperOffset;
            _tip.localPosition = _lowerOffset;
            _renderer.localBounds = _restBounds;
            _reaching = false;
        }
        _root.localRotation = Quaternion.Euler(root);
        // The hinge bends only about its local x axis.
        _hinge.localRotation = Quaternion.Euler(hinge, 0f, 0f);
        _tip.localRotation = Quaternion.Euler(tip);
    }

    internal void Reach(Vector3 target, float extension, float anticipation)
    {
        // When both weights are zero or negative, nothing happens and the Pose result stays.
        if (extension <= 0f && anticipation <= 0f)
            return;
        Vector3 root = _root.position;
        Vector3 delta = target - root;
        // A target within 0.1 m of the root falls back to the parent's forward direction; this
        // requires the root to have a parent.
        if (delta.sqrMagnitude < 0.01f)
            delta = _root.parent.forward;
        Vector3 away = delta.normalized;
        Vector3 currentContact = _tip.position;
        // aim mixes both weights, so anticipation 0.5 and extension 0.2 give 0.58; it sets how far
        // the tip turns to point its contact offset toward the target.
        float aim = Mathf.Clamp01(anticipation * 0.76f + extension);
        Quaternion aimedRotation = Quaternion.FromToRotation(
            _tip.rotation * _contactOffset, away) * _tip.rotation;
        Quaternion tipRotation = Quaternion.Slerp(_tip.rotation, aimedRotation, aim);
        Vector3 bodySide = -_root.parent.right;
        // Wind-up tip position: 0.45 m toward the target, 0.19 m to the parent's left and 0.11 m
        // down from the root.
        Vector3 preparedContact = root + away * 0.45f + bodySide * 0.19f
            - _root.parent.up * 0.11f;
        // Tip position that puts the contact point on the target, with the reach capped at 6.5 m
        // from the root.
        Vector3 reachedContact = root + Vector3.ClampMagnitude(delta, 6.5f)
            - tipRotation * _contactOffset;
        // Moves from the current tip toward the wind-up by anticipation, then toward the reached
        // position by extension.
        Vector3 contact = Vector3.Lerp(
            Vector3.Lerp(currentContact, preparedContact, anticipation),
            reachedContact,
            extension);
        // The solver blend saturates quickly, since extension 0.25 alone already gives full blend;
        // the bend is guided toward the side and downward.
        Solve(contact, tipRotation,
              bodySide - _root.parent.up * 0.55f,
              Mathf.Clamp01(anticipation + 4f * extension));
    }

    internal void PlaceContact(Vector3 target, Quaternion rotation,
                               Vector3 bendGuide, float weight,
                               float reachLimit)
    {
        Quaternion desiredRotation = Quaternion.Slerp(_tip.rotation, rotation, weight);
        // The target is kept within reachLimit of the root, and the contact point then moves
        // toward it by weight; subtracting the rotated contact offset turns that contact into the
        // tip position Solve expects.
        Vector3 clampedTarget = _root.position + Vector3.ClampMagnitude(
            target - _root.position, reachLimit);
        Vector3 desiredContact = Vector3.Lerp(ContactPosition, clampedTarget,
                                              weight);
        Solve(desiredContact - desiredRotation * _contactOffset,
              desiredRotation, bendGuide, weight);
    }

    void Solve(Vector3 tipPosition, Quaternion tipRotation,
               Vector3 bendGuide, float blend)
    {
        // Without segment bones there is nothing to stretch, so limbs built with a zero contact
        // offset ignore reaching.
        if (_upperSkin == null || _lowerSkin == null)
            return;
        Vector3 root = _root.position;
        Vector3 delta = tipPosition - root;
        float distance = delta.magnitude;
        if (distance < 0.02f)
            return;
        Vector3 axis = delta / distance;
        // The bend direction is the guide made perpendicular to the root-to-tip axis; when the
        // guide is almost parallel, it falls back to a direction across the axis taken from the
        // parent's forward.
        Vector3 bend = Vector3.ProjectOnPlane(bendGuide, axis);
        if (bend.sqrMagnitude < 0.01f)
            bend = Vector3.Cross(axis, _root.parent.forward);
        bend.Normalize();

        float upper = _upperOffset.magnitude;
        float lower = _lowerOffset.magnitude;
        // Stretch is the distance beyond 0.997 of full length, split 31% to the upper segment and
        // 69% to the lower.
        float stretch = Mathf.Max(0f, distance / 0.997f - upper - lower);
        float reach = upper + 0.31f * stretch;
        float foreReach = lower + 0.69f * stretch;
        // The law of cosines locates the hinge: with upper and lower 0.4 m, distance 0.5 m and no
        // stretch, along is 0.25 m and across about 0.31 m.
        float along = (reach * reach - foreReach * foreReach + distance * distance)
            / (2f * distance);
        float across = Mathf.Sqrt(Mathf.Max(0f, reach * reach - along * along));
        Vector3 desiredHinge = Vector3.Lerp(_hinge.position,
                                            root + axis * along + bend * across,
                                            blend);
        Vector3 upperDelta = desiredHinge - root;
        Vector3 lowerDelta = tipPosition - desiredHinge;
        // Segments shorter than about 3 cm drop the solve rather than producing near-zero scales.
        if (upperDelta.sqrMagnitude < 0.001f || lowerDelta.sqrMagnitude < 0.001f)
            return;

        _reaching = true;
        // The root turns first because the hinge's world rotation and position depend on it; each
        // segment bone's up is then aligned with its new segment, and its y scale is set to the
        // new length over the rest length.
        _root.rotation = Quaternion.FromToRotation(_upperSkin.up,
                                                   upperDelta) * _root.rotation;
        float upperScale = upperDelta.magnitude / upper;
        _hinge.localPosition = _upperOffset * upperScale;
        _upperSkin.localScale = new Vector3(1f, upperScale, 1f);
        _hinge.rotation = Quaternion.FromToRotation(_lowerSkin.up,
                                                    lowerDelta) * _hinge.rotation;
        float lowerScale = lowerDelta.magnitude / lower;
        _tip.localPosition = _lowerOffset * lowerScale;
        _lowerSkin.localScale = new Vector3(1f, lowerScale, 1f);
        // Tip rotation is set last, after both parents have moved, so it ends at the requested
        // world rotation.
        _tip.rotation = tipRotation;

        // Bounds grow to hold the new hinge and tip in root space, plus 0.9 m, so the stretched
        // limb stays inside them.
        Bounds extendedBounds = _restBounds;
        extendedBounds.Encapsulate(_root.InverseTransformPoint(desiredHinge));
        extendedBounds.Encapsulate(_root.InverseTransformPoint(tipPosition));
        extendedBounds.Expand(0.9f);
        _renderer.localBounds = extendedBounds;
    }
}
