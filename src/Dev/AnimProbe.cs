/*
 * Builds a plain-text report of every Animator on a creature and can save it to disk. The public
 * Describe finds all animators with All, hands each to the private overload and then adds the
 * MonsterAI food list when that component is present. The private overload emits, in order, a
 * header, the controller, avatar and update settings, the parameters, the clips in rows of four,
 * and the clip playing on each layer. Write gathers those lines into one file. All lines come from
 * iterators, so no animator is read until the sequence is enumerated.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Vorehalla.Dev;

// the animator dump: everything a creature's animators do, as text
internal static class AnimProbe
{
    internal static IEnumerable<string> Describe(GameObject who)
    {
        // A null creature yields one message and ends the sequence, so callers always get at least
        // one line.
        if (who == null) { yield return "no creature"; yield break; }
        var animators = All(who);
        if (animators.Length == 0) { yield return "Animator not found"; yield break; }
        for (int i = 0; i < animators.Length; i++)
            foreach (var line in Describe(animators[i], i + 1, animators.Length)) yield return line;
        var ai = who.GetComponent<MonsterAI>();
        if (ai != null)
        {
            var food = ai.m_consumeItems;
            // Null entries are dropped before names are joined, so a list holding only nulls
            // prints an empty name list rather than "none".
            yield return "AI food items: " + (food == null || food.Count == 0
                ? "none — the eating gesture won't trigger on its own"
                : string.Join(", ", food.Where(f => f != null).Select(f => f.name).ToArray()));
        }
    }

    internal static Animator[] All(GameObject who) =>               // the creature's, recursively, inactive ones included
        who != null ? who.GetComponentsInChildren<Animator>(true) : new Animator[0];

    /// <summary>
    /// Builds a slash path from the root down, e.g. Body under Visual under Wolf gives
    /// "Wolf/Visual/Body"; a null component gives "?".
    /// </summary>
    internal static string Where(Component what)
    {
        if (what == null) return "?";

        var path = what.name;
        // Each step prepends the parent's name and moves up a level, stopping once the root is
        // passed.
        for (var parent = what.transform.parent; parent != null; parent = parent.parent) path = parent.name + "/" + path;
        return path;
    }

    private static IEnumerable<string> Describe(Animator animator, int no, int total)
    {
        var rac = animator.runtimeAnimatorController;
        yield return $"--- animator {no} of {total}: '{Where(animator)}' ---";
        bool live = animator.isActiveAndEnabled;
        yield return "controller " + (rac != null ? rac.name : "none")
            + ", avatar " + (animator.avatar != null ? animator.avatar.name : "none")
            + ", " + (live ? "active" : "disabled")
            + $", layers {animator.layerCount}, mode {animator.updateMode}, culling {animator.cullingMode}";
        yield return $"parameters ({animator.parameterCount}): " + (animator.parameterCount == 0
            ? "none — no triggers to pull, state-driven only"
            : string.Join(", ", animator.parameters.Select(p => $"{p.name} [{p.type}]").ToArray()));
        if (rac != null)
        {
            // A null clip array is treated as empty, so the header then reads "clips (0):".
            var clips = rac.animationClips ?? new AnimationClip[0];
            yield return $"clips ({clips.Length}):";
            // Prints clips four to a row, so 10 clips give rows of 4, 4 and 2; a null clip shows
            // as a dash.
            for (int i = 0; i < clips.Length; i += 4)
                yield return "  " + string.Join("   ", clips.Skip(i).Take(4)
                    .Select(c => c != null ? $"{c.name} ({c.length:0.##}s)" : "—").ToArray());
        }
        for (int layer = 0; layer < animator.layerCount; layer++)
        {
            // Lists the clips blending on each layer with their weights to two decimals, e.g.
            // "Idle x0.75, Walk x0.25".
            var playing = animator.GetCurrentAnimatorClipInfo(layer);
            yield return $"now, layer {layer} ({animator.GetLayerName(layer)}): "
                + (playing.Length == 0 ? "nothing"
                    : string.Join(", ", playing.Select(c => $"{(c.clip != null ? c.clip.name : "?")} x{c.weight:0.##}").ToArray()));
        }
    }

    internal static string Write(GameObject who, string name)
    {
        // The dump folder sits beside the mod's assembly, with "." as the base when no directory
        // name can be taken from the location.
        string folder = Path.Combine(Path.GetDirectoryName(typeof(AnimProbe).Assembly.Location) ?? ".", "dump");
        Directory.CreateDirectory(folder);
        // The name goes into the file name unchanged, so writing the same name again overwrites
        // the earlier dump.
        string path = Path.Combine(folder, "anim_" + name + ".txt");
        var text = new StringBuilder();
        foreach (var line in Describe(who)) text.AppendLine(line);
        // UTF8Encoding(true) writes a byte-order mark at the start of the file.
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
        return path;
    }
}
