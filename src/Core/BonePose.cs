using UnityEngine;

namespace Vorehalla.Core;

/// <summary>Aiming helpers for manual IK: bones are written in world space on top of the animator's pose.</summary>
internal static class BonePose
{
    /// <summary>The rest rotation in world terms, through the bone's parent.</summary>
    public static Quaternion Basis(Transform bone, Quaternion rest) =>
        bone != null && bone.parent != null ? bone.parent.rotation * rest : rest;

    /// <summary>Turns a bone off its rest by an angle in degrees around an axis, at the given weight.</summary>
    public static void Turn(Transform bone, Quaternion rest, Vector3 axis, float angle, float weight) =>
        Bend(bone, rest, Quaternion.AngleAxis(angle, axis), weight);

    /// <summary>Sets a bone to the spin on top of its rest basis, blended over its current pose by the weight; a weight
    /// near one writes the full spin, a weight near zero or below leaves the bone alone.</summary>
    public static void Bend(Transform bone, Quaternion rest, Quaternion spin, float weight)
    {
        if (bone == null || weight <= 0.001f) return;

        // The spin goes on after the parent's rotation, so its axis is in world space.
        Quaternion point = spin * Basis(bone, rest);
        // A weight near one writes the aim exactly, with no blend over the animator's pose.
        bone.rotation = weight >= 0.999f ? point : Quaternion.Slerp(bone.rotation, point, weight);
    }

    /// <summary>Two-bone IK by the law of cosines: turns the upper bone so the elbow folds toward the pole, then turns the
    /// lower bone so the hand points at the target. A target out of reach is clamped to the reach of the limb.</summary>
    public static void Reach(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 pole)
    {
        if (upper == null || lower == null || hand == null) return;

        Vector3 shoulder = upper.position;
        float up = Vector3.Distance(shoulder, lower.position);
        float fore = Vector3.Distance(lower.position, hand.position);
        if (up < 0.0001f || fore < 0.0001f) return;
        Vector3 to = target - shoulder;
        if (to.sqrMagnitude < 0.000001f) return;

        // The distance is held where a triangle exists: with 0.3 and 0.25 bones, between 0.051 and
        // 0.549.
        float len = Mathf.Clamp(to.magnitude, Mathf.Abs(up - fore) + 0.001f, up + fore - 0.001f);
        Vector3 dir = to.normalized;

        // Law of cosines: the angle at the shoulder between the line to the target and the upper
        // bone.
        float cos = Mathf.Clamp((up * up + len * len - fore * fore) / (2f * up * len), -1f, 1f);
        float lift = Mathf.Acos(cos) * Mathf.Rad2Deg;

        // The bend is toward the pole; without one it falls back to the vertical.
        Vector3 fold = Vector3.Cross(dir, pole);
        if (fold.sqrMagnitude < 0.000001f) fold = Vector3.Cross(dir, Vector3.up);
        // A straight-up reach with a pole along it leaves no plane to fold in, so nothing moves.
        if (fold.sqrMagnitude < 0.000001f) return;
        fold.Normalize();
        Vector3 want = Quaternion.AngleAxis(lift, fold) * dir;

        // The upper bone turns its whole chain around its own position.
        Vector3 u = (lower.position - shoulder).normalized;
        // A turn from where the upper bone points now, which moves the elbow and hand along with
        // it.
        if (u.sqrMagnitude > 0.000001f) upper.rotation = Quaternion.FromToRotation(u, want) * upper.rotation;

        // The lower bone does the same around the elbow, from where the hand is now.
        Vector3 elbow = lower.position;
        Vector3 hold = (hand.position - elbow).normalized;
        // The lower bone aims the hand at the real target, not the clamped one, so an out-of-reach
        // limb points straight at it.
        Vector3 needs = (target - elbow).normalized;
        if (hold.sqrMagnitude > 0.000001f && needs.sqrMagnitude > 0.000001f)
            lower.rotation = Quaternion.FromToRotation(hold, needs) * lower.rotation;
    }
}
