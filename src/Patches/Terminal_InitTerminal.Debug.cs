/*
 * Debug console helpers in the partial Terminal_InitTerminal class: belly tuning on living
 * creatures, skeleton dumps and a self-test for the text system. BellyCommand parses a size, reads
 * further arguments through ReadBelly into the tuning set, makes sure bellies exist, applies the
 * size through CreatureBelly.SetAll and prints a summary of the settings and their results. The
 * Bones commands find a creature by belly type, stomach type or prefab name, and print the
 * ModelProbe description to both the console and the log. TextsSelftest runs fixed strings through
 * TextTable.Parse, ParseLoose and the L helpers, and Check collects the names of the checks that
 * fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vorehalla.Core;
using Vorehalla.Dev;
using Vorehalla.UI;

namespace Vorehalla.Patches
{
    /// <summary>Debug commands.</summary>
    internal static partial class Terminal_InitTerminal
    {
        /// <summary>One handler per kind of creature — only the references differ.</summary>
        private static void BellyCommand<TStomach, TBelly>(
            Terminal.ConsoleEventArgs args, Dev.BellyTuning set, string who)
            where TStomach : PredatorStomach
            where TBelly : CreatureBelly
        {
            // args[0] is the command word itself, so a size needs at least two entries.
            if (args.Length < 2)
            {
                args.Context?.AddString("Vorehalla: need a size, e.g. 8");
                return;
            }

            float size;

            // Invariant culture makes "8.5" parse the same on every machine locale, while "8,5" is
            // rejected everywhere.
            if (!float.TryParse(args[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out size))
            {
                args.Context?.AddString("Vorehalla: didn't understand the number — " + args[1]);
                return;
            }

            // ReadBelly reads the arguments from index 2 onward into set. Its returned flag is
            // passed to SetAll unchanged.
            bool mended = ReadBelly(args, 2, set);

            // Make sure the living creature has one before we size it.
            int made  = AttachBellies<TStomach, TBelly>();

            if (made > 0)
            {
                args.Context?.AddString(string.Format("Vorehalla: belly set up on {0}", made));
            }

            // SetAll returns how many bellies took the size and reports through total how many
            // bellies of TBelly are alive. A total of 0 means there is nothing to report on.
            int ready = CreatureBelly.SetAll<TBelly>(size, mended, out int total);

            if (total == 0)
            {
                args.Context?.AddString("Vorehalla: no living " + who);
                return;
            }

            // Distinct collapses shared anchors, so three creatures on the same anchor print it
            // once. A belly that is not Ready is listed with "(didn't take)", which can list the
            // same anchor twice if only some of them took.
            var anchors = string.Join(", ",
                CreatureBelly.Live.OfType<TBelly>()
                                  .Select(b => b.Ready ? b.AnchorName
                                                          : b.AnchorName + " (didn't take)")
                                  .Distinct());

            // Sag values are slopes and are shown as degrees through Degrees. The closing "set
            // {ready} of {total}" reads, for example, "set 2 of 3" when one creature out of three
            // did not take the size.
            args.Context?.AddString(
                string.Format("Vorehalla: belly {0:0.##}, pose {1}, region x{2:0.##}, ", size, set.Pose, set.Region) +
                string.Format("anchor {0} x{1:0.##}, second {2} ", anchors, set.AnchorShare, string.IsNullOrEmpty(set.Second) ? "none" : set.Second) +
                string.Format("x{0:0.##}, third {1} ", set.SecondShare, string.IsNullOrEmpty(set.Third) ? "none" : set.Third) +
                string.Format("x{0:0.##}, back {1:0.##} down {2:0.##}, ", set.ThirdShare, set.Back, set.Down) +
                "tilt " + (set.SagOn ? "on" : "OFF") + " " +
                string.Format("{0:0.#}°/{1:0.#}°/{2:0.#}°, ",
                    Degrees(set.Sag), Degrees(set.SecondSag), Degrees(set.ThirdSag)) +
                string.Format("top x{0:0.##}, ", set.UpperSag) +
                string.Format("bone {0:0.#}°/lean {1:0.#}° ", set.BoneTilt, set.BoneLean) +
                string.Format("at {0:0.#}, ", set.TiltAtFull) +
                string.Format("bone toward belly {0:0.##} sideways {1:0.##} along {2:0.##}, ", set.BoneBelly, set.BoneSide, set.BoneAlong) +
                string.Format("drop {0:0.###}, neighbors {1}, ", set.BoneDrop, set.BoneAlone ? "in place" : "growing") +
                string.Format("strength {0:0.##}/{1:0.###}, ends x{2:0.##}, ", set.Growth, set.BoneGrowth, set.EndTaper) +
                string.Format("ball {0:0.##}, pitch {1:0.#}°, scale x{2:0.##} — ", set.Ball, set.Pitch, set.BulgeScale) +
                string.Format("set {0} of {1}", ready, total));

            var methods = string.Join(", ",
                CreatureBelly.Live.OfType<TBelly>()
                                  .Select(b => b.Method)
                                  .Distinct());

            args.Context?.AddString("Vorehalla: method — " + methods);

            // SelectMany flattens each belly's list of deformed meshes into one list before
            // duplicates are removed.
            var shaped = string.Join(", ",
                CreatureBelly.Live.OfType<TBelly>()
                                  .SelectMany(b => b.Deformed)
                                  .Distinct());

            // An empty join means no belly changed any mesh, and that case prints "none".
            args.Context?.AddString("Vorehalla: deformed meshes — " +
                (string.IsNullOrEmpty(shaped) ? "none" : shaped));
        }

        /// <summary>Skeleton report for the nearest living creature of a class.</summary>
        private static void BonesCommand<TStomach, TBelly>(
            Terminal.ConsoleEventArgs args, string who)
            where TStomach : PredatorStomach
            where TBelly : CreatureBelly
        {
            // Attaching first lets a creature that has no belly yet appear in Live. FirstOrDefault
            // then takes the first entry, with no distance test.
            AttachBellies<TStomach, TBelly>();

            var creature = CreatureBelly.Live.OfType<TBelly>().FirstOrDefault();

            if (creature == null)
            {
                args.Context?.AddString("Vorehalla: no living " + who);
                return;
            }

            Bones(args, creature.DescribeModel(), who);
        }

        /// <summary>Skeleton report for the nearest living creature of a stomach class.</summary>
        private static void BonesCommand<TStomach>(Terminal.ConsoleEventArgs args, string who)
            where TStomach : PredatorStomach
        {
            // FindFirstObjectByType returns whichever matching object Unity finds, not one chosen
            // by distance.
            var stomach = UnityEngine.Object.FindFirstObjectByType<TStomach>();

            if (stomach == null)
            {
                args.Context?.AddString("Vorehalla: no living " + who);
                return;
            }

            Bones(args, ModelProbe.Describe(stomach.transform), who);
        }

        /// <summary>Skeleton report for the nearest living instance of a prefab.</summary>
        private static void BonesCommand(
            Terminal.ConsoleEventArgs args, string prefabName, string who)
        {
            // When nothing is found, the message names the spawn command with this prefab, so the
            // user can create one and retry.
            var creature = NearestOf(prefabName);

            if (creature == null)
            {
                args.Context?.AddString("Vorehalla: no living " + who +
                    " nearby — spawn one with the command vorehalla_creature " + prefabName);
                return;
            }

            Bones(args, ModelProbe.Describe(creature.transform), who);
        }

        /// <summary>
        /// Each line goes to the console and to the log, where the "[bones: who]" prefix keeps
        /// reports from different creatures apart.
        /// </summary>
        private static void Bones(
            Terminal.ConsoleEventArgs args, IEnumerable<string> lines, string who)
        {
            foreach (string line in lines)
            {
                args.Context?.AddString(line);
                VorehallaPlugin.Log.LogInfo("[bones: " + who + "] " + line);
            }
        }

        /// <summary>A slope written in degrees, because numbers nobody can picture are useless.</summary>
        private static float Degrees(float slope) => UnityEngine.Mathf.Atan(slope) * UnityEngine.Mathf.Rad2Deg;

        /// <summary>
        /// Checking the index before args[index] avoids an out-of-range read. value stays 0 and
        /// false is returned both when the argument is missing and when it does not parse.
        /// </summary>
        private static bool Number(Terminal.ConsoleEventArgs args, int index, out float value)
        {
            value = 0f;
            return index < args.Length &&
                   float.TryParse(args[index], NumberStyles.Float,
                       CultureInfo.InvariantCulture, out value);
        }

        /// <summary>The crossing of the two langfile formats, run on the strings themselves.</summary>
        private static void TextsSelftest(Terminal.ConsoleEventArgs args)
        {
            // The probe uses the three-column format. Only four keys should survive: vh_plain,
            // vh_semi, vh_wrap and vh_ru_only. The header and the # line are dropped, and
            // vh_plain's two rows, in two languages, merge under one key.
            var failures = new List<string>();

            const string probe =
                "key;language;text\n" +
                "# vh_commented;English;this line must be skipped entirely\n" +
                "vh_plain;Russian;простая строка\n" +
                "vh_plain;English;a plain line\n" +
                "vh_semi;English;kept; and this too\n" +
                "vh_wrap;English;first\\nsecond\n" +
                "vh_ru_only;Russian;только по-русски\n";

            using (var reader = new System.IO.StringReader(probe))
            {
                var table = Data.TextTable.Parse(reader);

                Check("header row is not a key", !table.ContainsKey("key"), failures);
                Check("a commented line is skipped whole", !table.ContainsKey("vh_commented"), failures);
                Check("nothing but the real keys got in", table.Count == 4, failures);
                // Only the first two semicolons split the line, so "kept; and this too" comes back
                // whole.
                Check("semicolon inside text survives",
                    Data.TextTable.Resolve(table, "vh_semi", "English") == "kept; and this too", failures);
                Check("\\n becomes a real newline",
                    Data.TextTable.Resolve(table, "vh_wrap", "English") == "first\nsecond", failures);
                Check("own language wins",
                    Data.TextTable.Resolve(table, "vh_plain", "Russian") == "простая строка", failures);
                // German has no vh_plain row, so the English one is used. vh_ru_only has no
                // English row, so the next check expects the Russian one.
                Check("falls back to English",
                    Data.TextTable.Resolve(table, "vh_plain", "German") == "a plain line", failures);
                Check("falls back to Russian",
                    Data.TextTable.Resolve(table, "vh_ru_only", "German") == "только по-русски", failures);
                Check("unknown key returns itself",
                    Data.TextTable.Resolve(table, "vh_missing", "German") == "vh_missing", failures);

                // The loose path fills the same table, so an
                // override and a new word both have to land.
                const string loose = "vh_plain;overridden\nvh_new;brand new\n";

                using (var looseReader = new System.IO.StringReader(loose))
                {
                    // The loose format has two columns. The language comes from the argument, here
                    // German, and the rows are written into the same table the probe filled.
                    Data.TextTable.ParseLoose(looseReader, "German", table, null);
                }

                // German now has its own vh_plain entry, which wins over the English fallback seen
                // earlier.
                Check("loose file overrides the built-in",
                    Data.TextTable.Resolve(table, "vh_plain", "German") == "overridden", failures);
                Check("loose file adds a new key",
                    Data.TextTable.Resolve(table, "vh_new", "German") == "brand new", failures);
            }

            Check("substitution replaces a named hole",
                L.Fill("swallowed: {name}", ("name", "troll")) == "swallowed: troll", failures);
            Check("substitution leaves an unknown hole alone",
                L.Fill("{a} and {b}", ("a", "one")) == "one and {b}", failures);
            Check("a token carries a dollar",
                L.Token("vorehalla_creature_vorekyrie") == "$vorehalla_creature_vorekyrie", failures);

            // Whatever language the machine happens to run in, these have to
            // reach for the pair rather than assume one of them.
            Check("the masculine half is the masculine one",
                Data.TextTable.Resolve("vorehalla_msg_digested_m", "Russian") == "Переварен", failures);
            // These two resolve Russian explicitly so they hold whatever the current language is.
            // The Gendered checks below compare against L.Language instead.
            Check("the feminine half is the feminine one",
                Data.TextTable.Resolve("vorehalla_msg_digested_f", "Russian") == "Переварена", failures);
            Check("gendered picks the feminine half",
                L.Gendered("vorehalla_msg_digested", feminine: true) ==
                    Data.TextTable.Resolve("vorehalla_msg_digested_f", L.Language), failures);
            Check("gendered picks the masculine half",
                L.Gendered("vorehalla_msg_digested", feminine: false) ==
                    Data.TextTable.Resolve("vorehalla_msg_digested_m", L.Language), failures);
            // Both conditions are needed: the name must appear, and the {name} hole must be gone,
            // so a key that comes back unfilled or as the bare key fails.
            Check("a key with holes comes back filled",
                L.Get("vorehalla_msg_swallowed", ("name", "vh_probe")).Contains("vh_probe") &&
                    !L.Get("vorehalla_msg_swallowed", ("name", "vh_probe")).Contains("{name}"), failures);

            // The success message states a fixed count of 19, one for each Check call above, so it
            // has to be updated whenever a check is added or removed.
            if (failures.Count == 0)
            {
                args.Context?.AddString(
                    "Vorehalla texts selftest: 19 checks passed");
            }
            else
            {
                args.Context?.AddString(
                    $"Vorehalla texts selftest: {failures.Count} FAILED");

                foreach (string line in failures)
                {
                    args.Context?.AddString("  " + line);
                }
            }
        }

        /// <summary>
        /// As a static field it keeps its value from one console command to the next for the rest
        /// of the session.
        /// </summary>
        private static VorekyriePalette _painting = VorekyriePalette.Plain;

        /// <summary>
        /// Null and empty values are both treated as missing. The message names the option word so
        /// the user can see which one lacked its value.
        /// </summary>
        private static bool NeedValue(Terminal.ConsoleEventArgs args, string word, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                return true;
            }

            args.Context?.AddString($"Vorehalla: '{word}' needs a value after it");
            return false;
        }

        /// <summary>
        /// The "[stroke]" prefix marks these lines in the log. The console shows them without it.
        /// </summary>
        private static void Log(Terminal.ConsoleEventArgs args, string line)
        {
            args.Context?.AddString(line);

            VorehallaPlugin.Log.LogInfo("[stroke] " + line);
        }

        /// <summary>
        /// Same output as Log with the arguments in the other order. The ref parameter is only
        /// passed through, never changed.
        /// </summary>
        private static void Show(string line, ref Terminal.ConsoleEventArgs args) => Log(args, line);

        /// <summary>
        /// Only failures are recorded, by name, so an empty list at the end means every check
        /// passed.
        /// </summary>
        private static void Check(string what, bool ok, List<string> failures)
        {
            if (!ok)
            {
                failures.Add(what);
            }
        }
    }
}
