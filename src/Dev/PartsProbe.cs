/*
 * Builds a text report of a creature's hierarchy that lists the renderers, lights and particle
 * systems on each node, their mesh sizes and material colours, and a per-slot breakdown of
 * multi-slot meshes. While it writes the tree, it also collects every colour that passes a pink
 * test. Run starts the recursive Walk at the root. Walk asks Describe for each node's line and
 * goes deeper only where a renderer, light or particle system lies below. Describe adds its pink
 * hits to a list shared by the whole walk, so that list is complete once the tree is written. The
 * full report is saved to a file, and the caller gets a short summary plus the file's path.
 */
namespace Vorehalla.Dev;

using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

using UnityEngine;

/// <summary>
/// Prints the model's whole hierarchy (names and what sits on each),
/// plus the pink it finds.
///
/// Bones are skipped — the body has dozens and they are not the
/// part in question.
/// </summary>
internal static class PartsProbe
{
    internal static IEnumerable<string> Run(GameObject who, out string path)
    {
        // The out parameter is set first, so the early return on a missing creature still leaves
        // it assigned and writes no file.
        path = null;
        if (who == null) return ["no creature"];

        var sb = new StringBuilder();
        var pink = new List<string>();
        sb.AppendLine($"=== {who.name} ===");
        sb.AppendLine();
        sb.AppendLine("--- tree (bones skipped) ---");
        // The root is passed as both node and root, so every pink entry's path is relative to the
        // creature, and depth 0 keeps the root's own line unindented.
        Walk(who.transform, who.transform, 0, sb, pink);

        sb.AppendLine();
        sb.AppendLine("--- pink ---");
        if (pink.Count == 0) sb.AppendLine("  no pink found");
        else foreach (var p in pink) sb.AppendLine("  " + p);

        // Write returns the full path of the file it creates, and that path is handed back through
        // the out parameter.
        path = Write(sb, who.name);

        var shown = new List<string>();
        shown.Add(pink.Count == 0
            ? "no pink found — check the whole tree"
            : $"pink ({pink.Count}):");
        // The summary is capped at six entries, and the full list is only in the file; with 9 hits
        // it shows "pink (9):" and the first six.
        for (var i = 0; i < pink.Count && i < 6; i++) shown.Add("  " + pink[i]);
        return shown;
    }

    // Walk and describe, indented by depth.
    private static void Walk(
        Transform node, Transform root, int depth, StringBuilder sb, List<string> pink)
    {
        if (node == null) return;

        // Describe is called for every visited node, including ones it has nothing to print for,
        // because it also records pink hits as a side effect.
        var line = Describe(node, root, pink);
        var interesting = Interesting(node);

        // A node with its own components prints its description, and a node that only leads to
        // them prints as "name/". The root never prints as a folder, since the header already
        // names it.
        if (line != null)
        {
            sb.Append(' ', depth * 2);
            sb.AppendLine(line);
        }
        else if (interesting && depth > 0)
        {
            sb.Append(' ', depth * 2);
            sb.AppendLine(node.name + "/");
        }

        // Stop at pure bone chains — they are most of the body and
        // none of it is what we are here to find.
        if (!interesting) return;

        // Each level indents two more spaces, because the depth passed down is multiplied by two
        // when appending.
        for (var i = 0; i < node.childCount; i++)
            Walk(node.GetChild(i), root, depth + 1, sb, pink);
    }

    // Descends only where something visible lives.
    private static bool Interesting(Transform node)
    {
        // GetComponentInChildren includes the node itself, and passing true also finds inactive
        // objects, so hidden parts are still reached.
        return node.GetComponentInChildren<Renderer>(true) != null
            || node.GetComponentInChildren<Light>(true) != null
            || node.GetComponentInChildren<ParticleSystem>(true) != null;
    }

    /// <summary>
    /// Returns null when the node has no renderer, light or particle system. Otherwise it returns
    /// the node's line, with its descriptions joined by "; ".
    /// </summary>
    private static string Describe(Transform node, Transform root, List<string> pink)
    {
        var bits = new List<string>();

        var renderer = node.GetComponent<Renderer>();
        var light = node.GetComponent<Light>();
        var particles = node.GetComponent<ParticleSystem>();

        if (renderer != null)
        {
            // A skinned renderer holds its own mesh, while any other renderer relies on a
            // MeshFilter on the same node.
            var skin = renderer as SkinnedMeshRenderer;
            var filter = node.GetComponent<MeshFilter>();
            var mesh = skin != null ? skin.sharedMesh
                     : filter != null ? filter.sharedMesh : null;

            bits.Add(skin != null ? "skin" : "mesh");

            // How big it is and over how many slots.
            if (mesh != null)
            {
                // The size comes from the mesh's own bounds, before any transform, and "parts" is
                // the submesh count.
                bits.Add($"vertices {mesh.vertexCount}, "
                       + $"size {mesh.bounds.size.x:0.##}x"
                       + $"{mesh.bounds.size.y:0.##}x{mesh.bounds.size.z:0.##}, "
                       + $"parts {mesh.subMeshCount}");
            }

            if (!renderer.enabled) bits.Add("DISABLED");

            foreach (var mat in renderer.sharedMaterials)
            {
                if (mat == null) continue;
                var cs = new List<string>();
                // Only these four property names are read, so a material that uses other colour
                // names is listed with no colour list.
                foreach (var prop in new[] { "_Color", "_EmissionColor", "_TintColor", "_RimColor" })
                {
                    if (!mat.HasProperty(prop)) continue;
                    var c = mat.GetColor(prop);
                    cs.Add($"{prop} {Say(c)}");
                    if (Pinkish(c))
                        pink.Add($"{Path(node, root)} — material '{mat.name}', {prop} {Say(c)}");
                }
                bits.Add($"material '{mat.name}'"
                    + (cs.Count > 0 ? " (" + string.Join(", ", cs.ToArray()) + ")" : ""));
            }
        }

        if (light != null)
        {
            bits.Add($"LIGHT {Say(light.color)}, intensity {light.intensity:0.##}, "
                   + $"range {light.range:0.##}" + (light.enabled ? "" : ", DISABLED"));
            if (Pinkish(light.color)) pink.Add($"{Path(node, root)} — light {Say(light.color)}");
        }

        if (particles != null)
        {
            // Only the single colour of startColor is read.
            var start = particles.main.startColor;
            var c = start.color;
            bits.Add($"particles {Say(c)}");
            if (Pinkish(c)) pink.Add($"{Path(node, root)} — particles {Say(c)}");
        }

        // Null tells Walk to print this node as a folder, or not at all.
        if (bits.Count == 0) return null;

        var smr = renderer as SkinnedMeshRenderer;
        var mesh2 = smr != null ? smr.sharedMesh
            : node.GetComponent<MeshFilter>()?.sharedMesh;

        // A mesh with several slots usually holds several parts —
        // head and neck, the bone plates down the back.
        if (mesh2 != null && mesh2.subMeshCount > 1 && mesh2.isReadable)
        {
            // The renderer is passed as skinned or null, so only skinned meshes get a main bone;
            // the readable check above is needed because vertex data can't be read otherwise.
            foreach (var line in Slices(mesh2, smr)) bits.Add(line);
        }

        var scale = node.localScale;
        // Scale is flagged when the summed distance from 1 on all axes exceeds 0.01: (1, 1, 1.02)
        // sums to 0.02 and is shown, while (1.005, 1, 1) is not.
        var scaled = Mathf.Abs(scale.x - 1f) + Mathf.Abs(scale.y - 1f)
                   + Mathf.Abs(scale.z - 1f) > 0.01f
            ? $" [scale {scale.x:0.##} {scale.y:0.##} {scale.z:0.##}]"
            : string.Empty;

        // activeSelf is only the node's own flag, so a child under a hidden parent is not marked
        // hidden.
        return node.name
            + (node.gameObject.activeSelf ? "" : " (hidden)")
            + scaled + ": " + string.Join("; ", bits.ToArray());
    }

    // Each slot of a mesh, with the bone its vertices lean on most.
    // Where a slot's centre and main bone are is what names a part.
    private static IEnumerable<string> Slices(Mesh mesh, SkinnedMeshRenderer skin)
    {
        var vertices = mesh.vertices;
        var weights = skin != null ? mesh.boneWeights : null;
        var bones = skin != null ? skin.bones : null;
        // The whole mesh's bounds are the frame for each slot's 0-to-1 place.
        var whole = mesh.bounds;

        for (var part = 0; part < mesh.subMeshCount; part++)
        {
            var indices = mesh.GetTriangles(part);
            // Empty slots are skipped, which also keeps the centre from dividing by zero.
            if (indices.Length == 0) continue;

            // The set removes duplicate indices, so a vertex shared by many triangles counts once
            // in the centre and in the bone weights.
            var used = new HashSet<int>(indices);
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            var sum = Vector3.zero;
            var pull = new Dictionary<int, float>();

            foreach (var i in used)
            {
                var v = vertices[i];
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
                sum += v;

                if (weights == null || i >= weights.Length) continue;
                var w = weights[i];
                Add(pull, w.boneIndex0, w.weight0);
                Add(pull, w.boneIndex1, w.weight1);
                Add(pull, w.boneIndex2, w.weight2);
                Add(pull, w.boneIndex3, w.weight3);
            }

            // The centre is the mean of the slot's vertices, not the middle of its box.
            var centre = sum / used.Count;
            var size = max - min;

            // Where in the whole model, from 0 to 1 on each axis, so two
            // slots of the same mesh read as what they are.
            var where = new Vector3(
                Mathf.InverseLerp(whole.min.x, whole.max.x, centre.x),
                Mathf.InverseLerp(whole.min.y, whole.max.y, centre.y),
                Mathf.InverseLerp(whole.min.z, whole.max.z, centre.z));

            // The bone stays "?" for non-skinned meshes or when no vertex carries a positive
            // weight.
            var owner = "?";
            if (bones != null && pull.Count > 0)
            {
                var best = -1; float most = 0;
                // Only a strictly greater total replaces the best, so on a tie the bone found
                // first in the dictionary wins.
                foreach (var pair in pull) if (pair.Value > most) { most = pair.Value; best = pair.Key; }
                // The figure after the bone name is its average weight per vertex: a total of 80
                // over 100 vertices reads 0.8.
                if (best >= 0 && best < bones.Length && bones[best] != null)
                    owner = $"{bones[best].name} ({most / used.Count:0.##})";
            }

            yield return $"part {part}: triangles {indices.Length / 3}, vertices {used.Count}, "
                       + $"size {size.x:0.###}x{size.y:0.###}x{size.z:0.###}, "
                       + $"place {where.x:0.##} {where.y:0.##} {where.z:0.##}, bone {owner}";
        }
    }

    private static void Add(Dictionary<int, float> pull, int bone, float weight)
    {
        // Zero weights are dropped, so unused influence slots (usually bone 0 with weight 0) add
        // no key.
        if (weight <= 0f) return;
        pull.TryGetValue(bone, out var had);
        pull[bone] = had + weight;
    }

    private static bool Pinkish(Color c)
    {
        // Pink means red at least 0.35, blue at least a quarter of red, and green at most three
        // quarters of red. (0.9, 0.4, 0.7) passes; (0.9, 0.8, 0.9) fails on green; pure red fails
        // on blue.
        if (c.r < 0.35f) return false;
        if (c.b < c.r * 0.25f) return false;
        if (c.g > c.r * 0.75f) return false;
        return true;
    }

    private static string Path(Transform node, Transform root)
    {
        var parts = new List<string>();
        // Walks up to the root, excluding it, and inserts at the front so the path reads from root
        // to node.
        for (var t = node; t != null && t != root; t = t.parent)
            parts.Insert(0, t.name);
        // A node that is the root itself gets its own name.
        return parts.Count == 0 ? node.name : string.Join("/", parts.ToArray());
    }

    private static string Say(Color c)
        => $"{c.r:0.##} {c.g:0.##} {c.b:0.##}";

    private static string Write(StringBuilder sb, string who)
    {
        // When Location is empty, the current directory is used instead.
        var location = Assembly.GetExecutingAssembly().Location;
        var directory = System.IO.Path.Combine(
            string.IsNullOrEmpty(location)
                ? Directory.GetCurrentDirectory()
                : System.IO.Path.GetDirectoryName(location),
            "dump");
        Directory.CreateDirectory(directory);
        var file = System.IO.Path.Combine(directory, $"parts_{Utils.GetPrefabName(who)}.txt");
        // Overwrites any earlier dump for the same creature, written as UTF-8 with a byte-order
        // mark.
        File.WriteAllText(file, sb.ToString(), new UTF8Encoding(true));
        VorehallaPlugin.Log.LogInfo($"Parts probe -> {file}");
        return file;
    }
}
