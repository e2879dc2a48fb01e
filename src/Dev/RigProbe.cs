/*
 * Builds a text report on the player's Animator and writes it to dump/rig.txt beside the running
 * assembly, returning that file's path. Run collects Animator settings, parameters, clips, a bone
 * lookup done two ways side by side, then a depth-limited walk of the transform tree. Write is
 * shared by both exits of Run, so a file is produced even when no Animator exists.
 */
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Vorehalla.Dev
{
    /// <summary>
    /// Dumps what's actually readable about the player's rig: the Animator's
    /// parameters and clips, and the body's visual bone hierarchy.
    /// </summary>
    internal static class RigProbe
    {
        internal static string Run(Player player)
        {
            var sb = new StringBuilder();

            // GetComponentInChildren checks the player object itself and then its active
            // descendants, and takes the first Animator found.
            var animator = player.GetComponentInChildren<Animator>();
            sb.AppendLine("=== Animator ===");
            // Returning through Write keeps the contract that Run hands back a file path on every
            // path, with the report saying why it stops here.
            if (animator == null) { sb.AppendLine("Animator not found."); return Write(sb); }

            sb.AppendLine($"isHuman:          {animator.isHuman}");
            sb.AppendLine($"hasBoundPlayables:{animator.hasBoundPlayables}");
            sb.AppendLine($"applyRootMotion:  {animator.applyRootMotion}");
            sb.AppendLine($"updateMode:       {animator.updateMode}");
            sb.AppendLine($"cullingMode:      {animator.cullingMode}");
            sb.AppendLine($"avatar:           {(animator.avatar != null ? animator.avatar.name : "none")}");
            // The dash stands in where there is no avatar to ask, so the column never reads a
            // null.
            sb.AppendLine($"avatar.isHuman:   {(animator.avatar != null ? animator.avatar.isHuman.ToString() : "—")}");
            sb.AppendLine($"avatar.isValid:   {(animator.avatar != null ? animator.avatar.isValid.ToString() : "—")}");
            sb.AppendLine($"controller:       {(animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "none")}");
            sb.AppendLine($"layers:           {animator.layerCount}");

            sb.AppendLine();
            sb.AppendLine($"=== Animator parameters ({animator.parameterCount}) ===");
            foreach (var p in animator.parameters)
                sb.AppendLine($"  {p.type,-7} {p.name}");

            sb.AppendLine();
            sb.AppendLine("=== Controller clips ===");
            var controller = animator.runtimeAnimatorController;
            if (controller != null)
            {
                foreach (var clip in controller.animationClips)
                    sb.AppendLine($"  {clip.name}  ({clip.length:0.###}s, humanMotion={clip.humanMotion}, legacy={clip.legacy})");
            }

            sb.AppendLine();
            sb.AppendLine("=== Bones by HumanBodyBones ===");
            var roles = new[]
            {
                HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest,
                HumanBodyBones.Neck, HumanBodyBones.Head,
                HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
                HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand
            };
            foreach (var role in roles)
            {
                // Each role is looked up twice, once through Utils and once through the Animator
                // itself, and both answers print on one line for comparison.
                var mapped   = Utils.GetBoneTransform(animator, role);
                Transform viaHuman = null;
                // The Animator lookup is tried only on a humanoid rig, and any exception is
                // swallowed, so a failing role leaves "NONE" and the loop goes on.
                if (animator.isHuman)
                {
                    try { viaHuman = animator.GetBoneTransform(role); }
                    catch { }
                }
                sb.AppendLine($"  {role,-16} by_name={(mapped != null ? mapped.name : "NONE"),-16} " +
                              $"via_avatar={(viaHuman != null ? viaHuman.name : "NONE")}");
            }

            sb.AppendLine();
            sb.AppendLine("=== Visual hierarchy (up to 6 levels) ===");
            var armature = animator.transform;
            // The walk starts at depth 0 with a limit of 6, so it prints the Animator's object
            // plus six levels below it.
            DumpHierarchy(armature, sb, 0, 6);

            return Write(sb);
        }

        private static void DumpHierarchy(Transform t, StringBuilder sb, int depth, int maxDepth)
        {
            // The check comes before printing, so nodes at depth 6 still appear but none of their
            // children do.
            if (depth > maxDepth) return;
            // Two spaces of indent per level show nesting: a grandchild starts with four spaces.
            sb.AppendLine(new string(' ', depth * 2) + t.name);
            for (var i = 0; i < t.childCount; i++)
                DumpHierarchy(t.GetChild(i), sb, depth + 1, maxDepth);
        }

        private static string Write(StringBuilder sb)
        {
            var location = Assembly.GetExecutingAssembly().Location;
            // When the assembly reports no location, the process's current directory is used
            // instead.
            var dir = string.IsNullOrEmpty(location) ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(location);
            dir = Path.Combine(dir, "dump");
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(dir);

            var path = Path.Combine(dir, "rig.txt");
            // UTF8Encoding(true) writes a byte-order mark; each run replaces the previous rig.txt.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            VorehallaPlugin.Log.LogInfo($"Rig probe -> {path}");
            return path;
        }
    }
}
