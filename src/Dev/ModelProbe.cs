using System.Linq;
using System.Text;
using UnityEngine;

namespace Vorehalla.Dev;

/// <summary>Reads structure off a loaded model: its meshes, their part counts
/// (submeshes, counted per entry), their bounds, and every bone's position as a
/// fraction of the mesh's own bounds. A fraction outside 0..1 marks a bone that
/// sits outside the mesh's box.</summary>
internal static class ModelProbe
{
    /// <summary>Yields report lines for a model's Transform, or one line if the
    /// Transform is null.</summary>
    public static System.Collections.Generic.IEnumerable<string> Describe(Transform look)
    {
        // A null model yields exactly this one line and then stops.
        if (look == null) { yield return "model not found"; yield break; }

        // Biggest mesh first.
        var meshes = look.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .Where(r => r.sharedMesh != null)
            .OrderByDescending(r => r.sharedMesh.vertexCount)
            .ToArray();
        yield return $"meshes: {meshes.Length}";

        foreach (var smr in meshes)
        {
            var mesh = smr.sharedMesh;
            var size = mesh.bounds.size;
            yield return $"  {smr.name}: vertices {mesh.vertexCount}, bones " +
                         $"{smr.bones?.Length ?? 0}, bounds {size.x:0.##} x {size.y:0.##} x {size.z:0.##}";
            for (int i = 0; i < mesh.subMeshCount; i++)
            {
                // A submesh without a matching material entry is reported as "none".
                var part = smr.sharedMaterials.Length > i ? smr.sharedMaterials[i] : null;
                yield return $"    part {i}: triangles " +
                             $"{mesh.GetSubMesh(i).indexCount / 3}, material " +
                             $"{(part != null ? part.name : "none")}";
            }
        }

        // Bone inventory on the biggest mesh that has bones. Each bone's
        // position is given as a fraction of the mesh's own bounds
        // (0 = low edge, 1 = high edge).
        var body = meshes.FirstOrDefault(r => r.bones != null && r.bones.Length > 0);
        if (body == null) yield break;
        yield return $"bones of mesh '{body.name}' — bounds fraction [side up forward]:";
        var poses = body.sharedMesh.bindposes;
        var bounds = body.sharedMesh.bounds;
        var line = new StringBuilder("  ");
        // The loop is bounded by both bones and bind poses, so on a mismatch only the shared
        // prefix is read.
        for (int i = 0; i < body.bones.Length && i < (poses?.Length ?? 0); i++)
        {
            if (body.bones[i] == null) continue;
            // The bind pose maps model space to bone space, so its inverse
            // carries a bone's origin into model space.
            var at = poses[i].inverse.MultiplyPoint3x4(Vector3.zero);
            // Unity's InverseLerp clamps to 0..1, so an out-of-box bone shows up through the
            // Contains check rather than through its fraction. For example, x 0.5 within bounds
            // -1..1 gives 0.75.
            var f = new Vector3(
                Mathf.InverseLerp(bounds.min.x, bounds.max.x, at.x),
                Mathf.InverseLerp(bounds.min.y, bounds.max.y, at.y),
                Mathf.InverseLerp(bounds.min.z, bounds.max.z, at.z));
            // A star marks a bone outside the mesh's box.
            bool inside = bounds.Contains(at);
            line.Append($"{body.bones[i].name}[{f.x:0.00} {f.y:0.00} {f.z:0.00}]" +
                        (inside ? "" : "*") + "  ");
            // Lines wrap once they pass 110 characters. Each new line starts with the two-space
            // indent.
            if (line.Length > 110) { yield return line.ToString(); line = new StringBuilder("  "); }
        }
        // Anything longer than the two-space indent still holds unflushed bones.
        if (line.Length > 2) yield return line.ToString();
        yield return "  asterisk — bone outside mesh bounds, unfit as anchor";
    }
}
