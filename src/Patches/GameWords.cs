/*
 * Hands the mod's text table to Valheim's Localization and adjusts a few game behaviours through
 * Harmony patches. When the game sets up a language, the postfix first calls L.Refresh and then
 * Push, which resolves every TextTable key for that language and adds it to the game's table.
 * WriteReadme writes a guide for translators that ends with each key and its English text. The two
 * spawn patches widen the game's instance count and its nearby-instance check so that a creature's
 * sea rival, as named by SeaSpawns.Rival, counts as well. The animation-effect prefix takes over
 * effect spawning for creatures that carry a SoundCap.
 */
using System;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Vorehalla.Core;
using Vorehalla.Data;
using Vorehalla.Dev;

namespace Vorehalla.Patches
{
    /// <summary>
    /// Hands our own words to the game's translation table, and writes the
    /// guide for anyone adding a language.
    /// </summary>
    internal static class GameWords
    {
        /// <summary>
        /// Resolve is called for each key in the requested language, so every key is handed over
        /// even when the language lacks it: the self-test shows a missing language falling back to
        /// English, then Russian, then to the key itself. The count only feeds the log line.
        /// </summary>
        public static void Push(Localization loc, string language)
        {
            // Without a Localization there is nothing to add words to, so nothing is logged
            // either.
            if (loc == null)
            {
                return;
            }

            int count = 0;

            foreach (string key in TextTable.Keys)
            {
                loc.AddWord(key, TextTable.Resolve(key, language));
                count++;
            }

            VorehallaPlugin.Log.LogInfo($"Texts: {count} words handed to the game for '{language}'.");
        }

        /// <summary>
        /// Re-sends the words to the live instance in the current language without waiting for
        /// SetupLanguage. Unlike the postfix it does not call L.Refresh, so it hands over whatever
        /// table is loaded right now. Before the game has created its Localization, m_instance is
        /// null and the call does nothing.
        /// </summary>
        public static void PushNow()
        {
            Localization loc = Localization.m_instance;

            if (loc == null)
            {
                return;
            }

            Push(loc, L.Language);
        }

        /// <summary>
        /// The README is overwritten on every call, so its key list follows the current table. Any
        /// IO failure, such as a read-only folder, is only logged as a warning and does not stop
        /// the caller.
        /// </summary>
        public static void WriteReadme(string langFolder)
        {
            try
            {
                Directory.CreateDirectory(langFolder);
                string path = Path.Combine(langFolder, "README.txt");
                File.WriteAllText(path, Readme());
            }
            catch (Exception ex)
            {
                VorehallaPlugin.Log.LogWarning("Language folder could not be prepared: " + ex.Message);
            }
        }

        private static string Readme()
        {
            var keys = new StringBuilder();

            // Newlines in the English text are written as the two characters \n. That keeps each
            // key on one line, in the same escaped form the README asks translators to use.
            foreach (string key in TextTable.Keys)
            {
                keys.Append("  ").Append(key).Append("   ")
                    .Append(TextTable.Resolve(key, "English").Replace("\n", "\\n"))
                    .Append('\n');
            }

            return
                "Vorehalla — adding a language\n" +
                "=============================\n" +
                "\n" +
                "Drop a file named after the language into this folder, for example\n" +
                "German.csv. The name must be the language as Valheim spells it:\n" +
                "English, Russian, German, French, Spanish, Portuguese_Brazilian,\n" +
                "Chinese, Japanese, Korean, Ukrainian, and so on.\n" +
                "\n" +
                "Format: one line per key, a semicolon, then the text.\n" +
                "\n" +
                "  vorehalla_hud_title;IM BAUCH\n" +
                "\n" +
                "The text is the whole rest of the line, so semicolons inside it are\n" +
                "safe. A line break inside the text is written as two characters, \\n.\n" +
                "Lines starting with # are ignored. Save the file as UTF-8.\n" +
                "\n" +
                "Holes in curly braces, such as {name} or {volume}, are filled in by\n" +
                "the mod. Keep every hole that the English line has; you may move it\n" +
                "anywhere in the sentence.\n" +
                "\n" +
                "Keys ending in _m and _f are the masculine and feminine forms of the\n" +
                "same line. A language that does not mark gender puts the same text in\n" +
                "both.\n" +
                "\n" +
                "A key you leave out falls back to English, then to Russian.\n" +
                "A file here also overrides a language the mod already ships.\n" +
                "Restart the game after editing. Run 'vorehalla_texts' in the console\n" +
                "to see what was picked up.\n" +
                "\n" +
                "Keys and their English text\n" +
                "---------------------------\n" +
                keys.ToString();
        }
    }

    /// <summary>
    /// Hands our own words to the game's translation table whenever the
    /// game sets up a language.
    /// </summary>
    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    internal static class Localization_SetupLanguage
    {
        /// <summary>
        /// As a postfix this runs after the game has finished setting up the language, so the mod's
        /// words are added on top of the game's own table.
        /// </summary>
        private static void Postfix(Localization __instance, string language)
        {
            // Our own file and our own build first, so Push below hands
            // over the current words.
            L.Refresh();

            GameWords.Push(__instance, language);
        }
    }

    /// <summary>
    /// Adds our mark to the start screen; see <see cref="UI.MenuMark"/>.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Start))]
    internal static class FejdStartup_Start_MenuMark
    {
        private static void Postfix(FejdStartup __instance)
        {
            Vorehalla.UI.MenuMark.Add(__instance);
        }
    }
    /// <summary>
    /// Counts the instances of a spawn's sea rival too, so the per-world
    /// cap spans both species.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.GetNrOfZDOInstances))]
    internal static class SpawnSystem_GetNrOfZDOInstances_SeaRivals
    {
        /// <summary>
        /// Adds the rival's instances to the count the game already produced. For example, if the
        /// game counted 3 of the spawn's own kind and the list holds 2 rival ZDOs, __result becomes
        /// 5, and the per-world cap is tested against 5.
        /// </summary>
        private static void Postfix(GameObject prefab, System.Collections.Generic.List<ZDO> ZDOs,
            bool eventCreaturesOnly, ref int __result)
        {
            if (ZDOs == null) return;

            // A null prefab passes a null name to Rival. A null answer means the spawn has no
            // rival, and the game's count stands unchanged.
            string rival = SeaSpawns.Rival(prefab != null ? prefab.name : null);
            if (rival == null) return;

            // ZDOs store their prefab as a hash of its name, so the rival's name is hashed once
            // before the loop and compared to each ZDO.
            int hash = rival.GetStableHashCode();
            int ev = ZDOVars.s_eventCreature;
            foreach (ZDO zdo in ZDOs)
            {
                if (zdo == null) continue;
                if (zdo.GetPrefab() != hash) continue;
                // When only event creatures are counted, a rival without the event flag is
                // skipped, so both species are filtered the same way.
                if (eventCreaturesOnly && !zdo.GetBool(ev, false)) continue;
                __result += 1;
            }
        }
    }

    /// <summary>
    /// A nearby instance of a spawn's sea rival refuses the spawn, as one
    /// of its own would. Matched by prefix on the instance's name, so a
    /// suffix such as (Clone) doesn't matter.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.HaveInstanceInRange))]
    internal static class SpawnSystem_HaveInstanceInRange_SeaRivals
    {
        private static void Postfix(GameObject prefab, Vector3 centerPoint, float minDistance,
            ref bool __result)
        {
            // If the game already found its own kind nearby, the spawn is refused anyway and the
            // scan can be skipped.
            if (__result) return;

            string rival = SeaSpawns.Rival(prefab != null ? prefab.name : null);
            if (rival == null) return;

            foreach (BaseAI ai in BaseAI.BaseAIInstances)
            {
                if (ai == null) continue;
                // Ordinal prefix matching on the object name means "Rival(Clone)" still matches
                // "Rival".
                if (!ai.gameObject.name.StartsWith(rival, StringComparison.Ordinal)) continue;

                // DistanceXZ ignores height. A rival 6 m away across the ground but 30 m below is
                // within a minDistance of 10 and blocks the spawn. The test is strict, so a rival
                // at exactly minDistance does not block it.
                if (Utils.DistanceXZ(ai.transform.position, centerPoint) < minDistance)
                {
                    __result = true;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Plays an animation's effect through <see cref="SoundRange"/>, held to
    /// the range its <see cref="SoundCap"/> allows. Creatures without a
    /// <see cref="SoundCap"/> are left alone.
    /// </summary>
    [HarmonyPatch(typeof(AnimationEffect), nameof(AnimationEffect.Effect))]
    internal static class AnimationEffect_Effect_Hush
    {
        /// <summary>
        /// Returning true lets the game's own Effect run, which happens only for objects with no
        /// SoundCap on them or on any parent. Every other path returns false and skips the
        /// original. When the event carries no GameObject, nothing is played at all.
        /// </summary>
        private static bool Prefix(AnimationEffect __instance, AnimationEvent e)
        {
            var hush = __instance.GetComponentInParent<SoundCap>();

            if (hush == null)
            {
                return true;
            }

            if (!(e.objectReferenceParameter is GameObject source))
            {
                return false;
            }

            // The object spawned below is the clip that SoundRange.Quiet returns for the capped
            // range, not the event's source object.
            var clip = SoundRange.Quiet(source, hush.Metres);

            Transform origin = null;

            // The origin is picked in order: a child named by the event's string, then
            // m_effectRoot, then the object's own transform. A name that FindChild cannot match
            // falls through to the later choices.
            if (!string.IsNullOrEmpty(e.stringParameter))
            {
                origin = Utils.FindChild(__instance.transform, e.stringParameter);
            }

            if (origin == null)
            {
                origin = __instance.m_effectRoot != null
                    ? __instance.m_effectRoot
                    : __instance.transform;
            }

            // The clip is created at the origin's position and rotation with no parent, so it does
            // not follow the creature afterwards.
            UnityEngine.Object.Instantiate(clip, origin.position, origin.rotation);

            return false;
        }
    }
}
