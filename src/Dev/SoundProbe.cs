/*
 * Logs every AudioSource a creature can play, with the settings that decide how far it carries,
 * optionally followed by a reference creature for comparison. Collect gathers sources on the
 * creature's own hierarchy and in the prefabs of selected effect lists on its BaseAI, MonsterAI
 * and Character; Listed walks one list; Say, Plateau and Curve turn one source into text.
 * Everything goes into a single StringBuilder logged once at the end.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Vorehalla.Dev
{
    /// <summary>Stamps a creature's sounds with the circle they were capped to.</summary>
    internal sealed class SoundCap : MonoBehaviour
    {
        /// <summary>
        /// Set by SoundRange.Cap to the radius it applied; a value of zero or less there meant no
        /// radius, only bringing sounds to silence.
        /// </summary>
        public float Metres;
    }

    /// <summary>
    /// What a creature sounds like, as Unity sees it.
    /// </summary>
    internal static class SoundProbe
    {
        /// <summary>
        /// Lists a creature's sounds, and a reference creature's for comparison.
        /// </summary>
        public static void Describe(GameObject who, string title, GameObject reference, string referenceTitle)
        {
            // Both creatures' lines go into one builder and one log call, so the comparison
            // appears as a single entry.
            var report = new StringBuilder();
            report.AppendLine("Sound: listing '" + title + "'.");
            Collect(who, title, report);

            if (reference != null)
            {
                report.AppendLine("Sound: for comparison '" + referenceTitle + "'.");
                Collect(reference, referenceTitle, report);
            }
            else
            {
                // The missing reference is still named, so the log says which creature could not
                // be found.
                report.AppendLine("Sound: '" + referenceTitle + "' not found in scene — nothing to compare against.");
            }

            // TrimEnd drops the newline left by the last AppendLine.
            VorehallaPlugin.Log.LogInfo(report.ToString().TrimEnd());
        }

        private static void Collect(GameObject who, string title, StringBuilder report)
        {
            if (who == null) { report.AppendLine("  " + title + ": no prefab."); return; }
            var heard = 0;

            // What the body emits from its own objects.
            foreach (var source in who.GetComponentsInChildren<AudioSource>(true))
            {
                heard++;
                // Path is relative to the creature's root, so a source on the root itself prints
                // with no path.
                report.AppendLine("  " + title + " / on body: " + Say(source, Path(source.transform, who.transform)));
            }

            // Each component is fetched from the root object only, not from children.
            var ai = who.GetComponent<BaseAI>();
            if (ai != null)
            {
                heard += Listed(ai.m_idleSound,      "idle voice",   title, report);
                heard += Listed(ai.m_alertedEffects, "alert shout",  title, report);
            }

            var monster = who.GetComponent<MonsterAI>();
            if (monster != null)
            {
                heard += Listed(monster.m_wakeupEffects, "wakeup",      title, report);
                heard += Listed(monster.m_sleepEffects,  "falling asleep", title, report);
            }

            var character = who.GetComponent<Character>();
            if (character != null)
            {
                heard += Listed(character.m_hitEffects,   "hit taken", title, report);
                heard += Listed(character.m_deathEffects, "death",     title, report);
            }

            // heard counts AudioSources, not list entries, so prefabs that were reported with no
            // source don't prevent this line.
            if (heard == 0)
                report.AppendLine("  " + title + ": no sound sources found at all.");
        }

        /// <summary>
        /// Every prefab an effect list spawns, and what each of its sources says.
        /// </summary>
        private static int Listed(EffectList list, string what, string title, StringBuilder report)
        {
            // The null-conditional covers both a null list and a list with no prefab array.
            if (list?.m_effectPrefabs == null) return 0;
            var heard = 0;
            foreach (var data in list.m_effectPrefabs)
            {
                if (data?.m_prefab == null) continue;
                var sources = data.m_prefab.GetComponentsInChildren<AudioSource>(true);
                // A prefab without any source gets one line of its own, with its disabled state
                // noted there since no source line follows.
                if (sources.Length == 0)
                    report.AppendLine("  " + title + " / " + what + ": '" + data.m_prefab.name + "' — no sound source" + (data.m_enabled ? "" : ", and it's disabled"));
                foreach (var source in sources)
                {
                    heard++;
                    report.AppendLine("  " + title + " / " + what + ": '" + data.m_prefab.name + "' "
                        + Say(source, Path(source.transform, data.m_prefab.transform))
                        + (data.m_enabled ? "" : "  (entry disabled)")
                        + (data.m_attach  ? "  (attached to creature)" : ""));
                }
            }
            return heard;
        }

        private static string Say(AudioSource source, string path)
        {
            if (source == null) return "empty source";
            var where = string.IsNullOrEmpty(path) ? "" : "'" + path + "' ";
            // spatialBlend 0 is fully 2D and 1 fully 3D; at 0.5 half the sound ignores distance,
            // so range figures are left out of this branch.
            if (source.spatialBlend < 0.999f)
                return where + "spatial blend incomplete (spatialBlend " + source.spatialBlend.ToString("0.##")
                    + ") — the flat share is heard equally everywhere, volume " + source.volume.ToString("0.##") + ", "
                    + (source.loop ? "looping" : "one-shot") + (source.playOnAwake ? ", plays on its own" : "");
            // Distances print with one decimal at most: 40.5 stays "40.5", 1 prints as "1".
            return where + string.Format("{0:0.#}..{1:0.#} m, ", source.minDistance, source.maxDistance)
                + "falloff " + source.rolloffMode + Plateau(source) + Curve(source) + ", volume " + source.volume.ToString("0.##") + ", "
                + (source.loop ? "looping" : "one-shot") + (source.playOnAwake ? ", plays on its own" : "")
                + (source.clip != null ? ", clip '" + source.clip.name + "'" : "");
        }

        /// <summary>Logarithmic falloff never reaches silence: beyond maxDistance the volume plateaus.</summary>
        private static string Plateau(AudioSource source)
        {
            return source.rolloffMode == AudioRolloffMode.Logarithmic
                ? " — NEVER REACHES SILENCE: beyond the edge volume plateaus" : "";
        }

        /// <summary>
        /// What a Custom curve does: beyond maxDistance it is clamped to its last value,
        /// which is why the edge value is the whole story.
        /// </summary>
        private static string Curve(AudioSource source)
        {
            if (source.rolloffMode != AudioRolloffMode.Custom) return "";
            // The curve's time runs 0 to 1 across the source's range, so samples at 0.25, 0.5,
            // 0.75 and 1 show its shape out to the edge.
            var curve = source.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
            if (curve == null || curve.length == 0) return " (no curve)";
            var edge = curve.Evaluate(1f);
            return " [" + curve.Evaluate(0.25f).ToString("0.##") + "/" + curve.Evaluate(0.5f).ToString("0.##") + "/"
                + curve.Evaluate(0.75f).ToString("0.##") + "/" + edge.ToString("0.##") + "]"
                + (edge > 0.001f ? " — EDGE ISN'T SILENT (" + edge.ToString("0.##") + "): audible at any distance" : "");
        }

        private static string Path(Transform node, Transform root)
        {
            // A null node or the root itself yields an empty path.
            if (node == null || node == root) return "";
            var parts = new List<string>();
            // Names are collected walking up to the root, then reversed: Audio under Visual under
            // the root becomes "Visual/Audio".
            for (var step = node; step != null && step != root; step = step.parent) parts.Add(step.name);
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }
    }
}
