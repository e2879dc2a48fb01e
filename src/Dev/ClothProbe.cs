/*
 * Writes a text report of every vertex-driving component under the player's visual root and flags
 * skinned meshes that both a cloth simulation and the belly mesh claim. Run first records which
 * renderers MagicaCloth and Unity Cloth components drive, keyed by renderer instance ID, then
 * walks every skinned mesh and checks that map against the belly's ownership. Each mesh that
 * appears in both counts as a clash, and the clash count picks the closing verdict and whether the
 * log line is a warning. Write saves the report into the dump folder next to the assembly.
 */
using System;
using System.Linq;
using System.Text;
using MagicaCloth2;
using Vorehalla.Core;
using UnityEngine;

namespace Vorehalla.Dev;

/// <summary>
/// Lists everything that drives vertices on the player, and shows whether
/// any of it shares a mesh with the belly.
///
/// The belly deformer writes vertex offsets onto the mesh, and cape/skirt
/// cloth simulations write vertex positions onto the same mesh, each
/// considering itself sole owner. When both drive the same mesh the cape
/// alternates between its own simulation and the belly's values, which
/// reads as warping of the cape. So the question to answer is not "is there
/// a cloth simulation" but "are any of these meshes driven by both".
///
/// Both MagicaCloth2 and Unity's own Cloth count.
/// </summary>
internal static class ClothProbe
{
    /// <summary>Runs the probe and returns where the report was written.</summary>
    internal static string Run(Player player)
    {
        var sb = new StringBuilder();

        Animator animator = player.GetComponentInChildren<Animator>();
        // Searches start at the animator's object when there is one, otherwise at the player root.
        Transform visual = animator != null ? animator.transform : player.transform;
        VoreBelly belly = player.GetComponent<VoreBelly>();
        // Null when there is no belly or it runs without a mesh deformer; the verdict below treats
        // that case separately.
        VoreBellyMesh meshes = belly != null ? belly.Meshes : null;

        sb.AppendLine("=== Cloth on player ===");
        sb.AppendLine("Visual:          " + Path(visual));
        sb.AppendLine("Belly method:    " + (belly != null ? belly.Method : "no belly"));
        sb.AppendLine("Belly bulge:     " + (belly != null ? belly.CurrentBulge.ToString("0.###") : "—"));
        sb.AppendLine();

        // Everything that writes vertices, keyed by the renderer it writes.
        var owners = new System.Collections.Generic.Dictionary<int, string>();

        sb.AppendLine("=== MagicaCloth2 (player capes) ===");
        MagicaCloth[] magicaClothes = visual.GetComponentsInChildren<MagicaCloth>(true);
        if (magicaClothes.Length == 0) sb.AppendLine("  none");
        foreach (MagicaCloth cloth in magicaClothes)
        {
            if (cloth == null) continue;

            // Stays "?" when the serialized data is null; an exception text replaces it instead if
            // reading throws.
            string type = "?";
            System.Collections.Generic.List<Renderer> targets = null;
            try
            {
                ClothSerializeData data = cloth.SerializeData;
                if (data != null)
                {
                    type = data.clothType.ToString();
                    targets = data.sourceRenderers;
                }
            }
            catch (Exception ex)
            {
                type = "data unavailable: " + ex.Message;
            }

            sb.AppendLine("  " + Path(cloth.transform));
            sb.AppendLine($"     enabled={cloth.enabled} type={type}");
            if (targets == null || targets.Count == 0)
            {
                sb.AppendLine("     drives renderers: list is empty (or this is BoneCloth — it drives bones, not vertices)");
            }
            else foreach (Renderer r in targets)
            {
                sb.AppendLine("     drives: " + Name(r));
                // Keyed by instance ID so the later pass can match renderers; a later writer for
                // the same renderer replaces the label.
                if (r != null) owners[r.GetInstanceID()] = "Magica";
            }

            // Some cloth lists no renderers and instead sits on the same
            // object as the SkinnedMeshRenderer it simulates.
            foreach (SkinnedMeshRenderer smr in cloth.GetComponents<SkinnedMeshRenderer>())
                if (smr != null && !owners.ContainsKey(smr.GetInstanceID()))
                    owners[smr.GetInstanceID()] = "Magica(nearby)";
        }
        sb.AppendLine();

        sb.AppendLine("=== UnityEngine.Cloth ===");
        Cloth[] classic = visual.GetComponentsInChildren<Cloth>(true);
        if (classic.Length == 0) sb.AppendLine("  none");
        foreach (Cloth cloth in classic)
        {
            if (cloth == null) continue;
            SkinnedMeshRenderer smr = cloth.GetComponent<SkinnedMeshRenderer>();
            // -1 means no renderer or mesh was found, which also suppresses the mismatch check.
            int verts = smr != null && smr.sharedMesh != null ? smr.sharedMesh.vertexCount : -1;
            int pinned = 0;
            ClothSkinningCoefficient[] coeffs = cloth.coefficients;
            // Vertices whose allowed movement is zero or less are counted as pinned.
            if (coeffs != null) pinned = coeffs.Count(c => c.maxDistance <= 0f);
            sb.AppendLine("  " + Path(cloth.transform));
            sb.AppendLine($"     enabled={cloth.enabled} " +
                          $"coefficients={(coeffs != null ? coeffs.Length : -1)} " +
                          $"vertices_in_mesh={verts} " +
                          (coeffs != null && verts >= 0 && coeffs.Length != verts ? "<== MISMATCH, binding lost" : "matches"));
            sb.AppendLine($"     pinned_vertices={pinned} " +
                          $"capsules={Count(cloth.capsuleColliders)} spheres={Count(cloth.sphereColliders)}");
            // A Unity Cloth entry overwrites any Magica label for the same renderer.
            if (smr != null) owners[smr.GetInstanceID()] = "Cloth";
        }
        sb.AppendLine();

        sb.AppendLine("=== Skinned meshes under visual ===");
        sb.AppendLine("  (cloth + belly on one line = breakage)");
        sb.AppendLine();

        int clash = 0;
        foreach (SkinnedMeshRenderer smr in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr == null) continue;
            Mesh mesh = smr.sharedMesh;
            owners.TryGetValue(smr.GetInstanceID(), out string clothes);
            // Ownership is decided by the belly component itself, not by shape names.
            bool claimed = meshes != null && meshes.Owns(smr);
            // A clash needs both a cloth label and a belly claim on the same renderer.
            if (clothes != null && claimed) clash++;

            sb.AppendLine("  " + smr.name);
            sb.AppendLine("     path:    " + Path(smr.transform));
            sb.AppendLine("     mesh:    " + (mesh != null ? mesh.name : "none") + " " +
                          $"(instance {(mesh != null ? mesh.GetInstanceID() : 0)}) " +
                          $"vertices={(mesh != null ? mesh.vertexCount : 0)} " +
                          $"shapes={(mesh != null ? mesh.blendShapeCount : 0)}");
            sb.AppendLine("     cloth:   " + (clothes ?? "none"));
            sb.AppendLine("     belly:   " + (claimed ? "CLAIMED" : "not touched") + (clothes != null && claimed ? "   <=== THIS IS THE BREAKAGE" : ""));
            sb.AppendLine($"     drawn={smr.enabled} scale={smr.transform.lossyScale}");
        }
        sb.AppendLine();

        // With no clashes the message depends on whether a mesh deformer exists at all.
        if (clash > 0)
            sb.AppendLine($"RESULT: {clash} meshes taken from cloth by belly — that's why the cape is warped.");
        else if (meshes == null)
            sb.AppendLine("RESULT: belly runs on the fallback method (bone scale), it doesn't take over any meshes at all. No clashes for that reason, not because cloth is intact.");
        else
            sb.AppendLine("RESULT: no clashes. Belly doesn't touch cloth, so the warping isn't from here.");

        return Write(sb, clash);
    }

    private static int Count<T>(T[] array) => array != null ? array.Length : 0;
    private static string Name(UnityEngine.Object thing) =>
        thing == null ? "(empty)" : $"{thing.name} (instance {thing.GetInstanceID()})";

    private static string Path(Transform t)
    {
        if (t == null) return "(none)";
        var parts = new System.Collections.Generic.List<string>();
        // Climbs to the top of the hierarchy, then reverses, giving a root-first slash path.
        for (Transform current = t; current != null; current = current.parent) parts.Add(current.name);
        parts.Reverse();
        return string.Join("/", parts.ToArray());
    }

    /// <summary>Writes the report and logs where it went.</summary>
    private static string Write(StringBuilder sb, int clash)
    {
        string location = System.Reflection.Assembly.GetExecutingAssembly().Location;
        string folder = System.IO.Path.Combine(
            string.IsNullOrEmpty(location) ? System.IO.Directory.GetCurrentDirectory() : System.IO.Path.GetDirectoryName(location),
            "dump");
        System.IO.Directory.CreateDirectory(folder);
        string path = System.IO.Path.Combine(folder, "cloth.txt");
        // Overwrites cloth.txt on every run, with a UTF-8 byte-order mark.
        System.IO.File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));

        // Logs a warning only when clashes were found, otherwise an info line; both carry the file
        // path.
        if (clash > 0) VorehallaPlugin.Log.LogWarning($"Cloth probe: {clash} meshes taken from cloth by belly -> {path}");
        else VorehallaPlugin.Log.LogInfo("Cloth probe: no clashes -> " + path);
        return path;
    }
}
