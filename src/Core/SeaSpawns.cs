/*
 * Adds and retunes sea-serpent spawn entries in the game's spawn lists. Attach records each list
 * of a spawn system and runs Apply on it. For each of the four plans, Apply finds that prefab's
 * entries in that biome and makes sure there is one entry for each weather kind, cloning a
 * template where one is missing. Each entry is tuned from the settings. Before its first change,
 * its interval, chance and cap are saved in Touched, so Refresh can either retune from those
 * numbers or, when Enabled is off, restore them and remove the clones kept in Added.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Vorehalla.Core
{

    /// <summary>
    /// Extra sea-serpent spawns: adds or retunes spawn entries for the serpent, the Bonemaw and the
    /// Deep Terror beside the world's own, one each for any time of day, night only and storms.
    /// </summary>
    internal static class SeaSpawns
    {
        /// <summary>
        /// Prefab names, compared exactly with each entry's prefab object name.
        /// </summary>
        private const string Serpent = "Serpent";
        private const string Bonemaw = "BonemawSerpent";
        private const string Terror = "DeepTerror";

        /// <summary>
        /// Gates Attach and Rival, and picks which branch Refresh takes.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Percentages, clamped to 0..100 by Tune. The Chance values go to anytime entries; the
        /// Bonus values go to night-only and storm entries.
        /// </summary>
        public static float SerpentChance = 60f;
        public static float SerpentBonus = 85f;
        public static float BonemawChance = 10f;
        public static float BonemawBonus = 35f;

        public static float TerrorChance = 5f;
        public static float TerrorBonus = 15f;

        /// Highest altitude for the Terror's entries (below the water line), and its spacing to its own.
        public static float TerrorDepth = -12f;
        /// <summary>
        /// Written into each Deep Terror entry's spawn distance by Fit, on every pass.
        /// </summary>
        public static float TerrorDistance = 500f;

        /// <summary>
        /// Interval in seconds for anytime entries; BonusTime is used for night and storm entries.
        /// Tune raises anything below 1 to 1.
        /// </summary>
        public static float BaseTime = 500f;
        public static float BonusTime = 300f;

        /// Multiplies each of those entries' cap on nearby serpents (>1 for more at once).
        public static float Denser = 1f;

        /// <summary>
        /// One prefab and biome pair; Apply runs one Ensure pass for each.
        /// </summary>
        private struct Plan
        {
            public readonly string Prefab;
            /// <summary>
            /// Matched as a flag with &amp;, so an entry that covers several biomes including this
            /// one counts.
            /// </summary>
            public readonly Heightmap.Biome Biome;

            public Plan(string prefab, Heightmap.Biome biome)
            {
                Prefab = prefab;
                Biome = biome;
            }
        }

        /// <summary>
        /// The numbers an entry had before its first Tune, which Refresh restores and Add starts a
        /// clone from.
        /// </summary>
        private struct Original
        {
            public float Interval;
            public float Chance;
            public int MaxSpawned;
        }

        /// <summary>
        /// Kind reads this back from an entry: any required environment makes Storm, night without
        /// day makes Night, and anything else is Anytime.
        /// </summary>
        private enum Weather
        {
            Anytime,
            Night,
            Storm
        }

        /// Serpent in the ocean; the Bonemaw in the Ashlands and the ocean; the Deep Terror in the ocean.
        private static readonly Plan[] Plans =
        {
            new Plan(Serpent, Heightmap.Biome.Ocean),
            new Plan(Bonemaw, Heightmap.Biome.AshLands),
            new Plan(Bonemaw, Heightmap.Biome.Ocean),
            new Plan(Terror, Heightmap.Biome.Ocean),
        };

        /// <summary>
        /// Each new storm entry gets its own copy of this list, so entries never share it.
        /// </summary>
        private static readonly List<string> Storms = new List<string>() { "ThunderStorm", "Rain" };

        /// <summary>
        /// Keyed by entry reference. The first Tune stores the entry and later Tunes reuse it, so
        /// the game's numbers survive repeated refreshes. Holds both game entries and clones.
        /// </summary>
        private static readonly Dictionary<SpawnSystem.SpawnData, Original> Touched =
            new Dictionary<SpawnSystem.SpawnData, Original>();

        /// <summary>
        /// Clones made by Add; when switched off, Refresh removes them from every remembered list.
        /// </summary>
        private static readonly List<SpawnSystem.SpawnData> Added = new List<SpawnSystem.SpawnData>();
        /// <summary>
        /// Every list Attach has seen, without duplicates, so Refresh can reach them later.
        /// </summary>
        private static readonly List<SpawnSystemList> Lists = new List<SpawnSystemList>();

        /// Whether Rival names the other serpent kind.
        public static bool Rivals = true;

        /// The other serpent kind for a serpent or a Bonemaw, or null.
        public static string Rival(string prefab)
        {
            // Off, unset or blank input gives null, the same as an unknown prefab.
            if (!Enabled || !Rivals || string.IsNullOrEmpty(prefab))
            {
                return null;
            }

            if (prefab == Serpent)
            {
                return Bonemaw;
            }
            if (prefab == Bonemaw)
            {
                return Serpent;
            }
            return null;
        }

        /// <summary>The spawn entries tuned so far.</summary>
        public static IEnumerable<SpawnSystem.SpawnData> Attached => Touched.Keys;

        /// <summary>Adds the entries to a spawn system's table of spawns (once or again).</summary>
        public static void Attach(SpawnSystem system)
        {
            // Nothing to do without a system or lists; null lists and null spawner tables inside
            // are skipped one by one.
            if (!Enabled || system == null || system.m_spawnLists == null)
            {
                return;
            }

            foreach (SpawnSystemList list in system.m_spawnLists)
            {
                if (list == null || list.m_spawners == null)
                {
                    continue;
                }

                // A repeat Attach still runs Apply, but Ensure finds the entries it made before,
                // so it adds nothing twice.
                if (!Lists.Contains(list))
                {
                    Lists.Add(list);
                }
                Apply(list);
            }
        }

        /// <summary>Re-reads the settings into the entries already made; switched off, puts the tuned entries back
        /// as they were and takes the added ones out.</summary>
        public static void Refresh()
        {
            if (!Enabled)
            {
                // Game entries stay in Touched after this, so a later enable tunes from the same
                // originals.
                foreach (KeyValuePair<SpawnSystem.SpawnData, Original> was in Touched)
                {
                    was.Key.m_spawnInterval = was.Value.Interval;
                    was.Key.m_spawnChance = was.Value.Chance;
                    was.Key.m_maxSpawned = was.Value.MaxSpawned;
                }
                // Removes clones from every remembered list, not only the list that received them.
                foreach (SpawnSystemList list in Lists) list?.m_spawners?.RemoveAll(Added.Contains);
                // Drops the clones' saved numbers along with them.
                foreach (SpawnSystem.SpawnData entry in Added) Touched.Remove(entry);
                Added.Clear();
                return;
            }
            // Enabled: reapplies the current settings, and re-adds clones if an earlier switch-off
            // removed them.
            foreach (SpawnSystemList list in Lists)
            {
                if (list?.m_spawners != null)
                {
                    Apply(list);
                }
            }
        }

        private static void Apply(SpawnSystemList list)
        {
            // The Serpent plan comes first, but Borrowed uses the first Serpent ocean entry, and
            // clones are appended to the end, so the game's own entry stays the template.
            foreach (Plan plan in Plans)
            {
                Ensure(list, plan);
            }
        }

        private static void Ensure(SpawnSystemList list, Plan plan)
        {
            List<SpawnSystem.SpawnData> mine = Records(list, plan.Prefab, plan.Biome);

            // With no entry of its own, the ocean serpent's entry serves as the template.
            SpawnSystem.SpawnData source = mine.FirstOrDefault() ?? Borrowed(list, plan);
            // No entry of its own and no serpent to borrow from: this plan adds nothing to this
            // list.
            if (source == null)
            {
                return;
            }

            Weather[] kinds = { Weather.Anytime, Weather.Night, Weather.Storm };
            foreach (Weather kind in kinds)
            {
                // An existing entry of this kind is reused. A game serpent entry with no weather
                // that spawns by day and night counts as Anytime, so only the night and storm
                // clones get added beside it.
                SpawnSystem.SpawnData entry = mine.FirstOrDefault(e => Kind(e) == kind)
                    ?? Add(list, plan, source, kind);
                if (entry == null)
                {
                    // Add gives null when the prefab is not in the scene; that kind is skipped.
                    continue;
                }

                // Every matched entry is tuned, including the game's own, not only the clones.
                Tune(entry, Chance(plan.Prefab, kind), Time(kind));
                Fit(entry, plan);
            }
        }

        /// <summary>
        /// Only Deep Terror entries get the altitude cap and the spacing.
        /// </summary>
        private static void Fit(SpawnSystem.SpawnData entry, Plan plan)
        {
            if (plan.Prefab != Terror)
            {
                return;
            }

            entry.m_maxAltitude = TerrorDepth;
            entry.m_spawnDistance = TerrorDistance;
        }

        private static List<SpawnSystem.SpawnData> Records(SpawnSystemList list, string prefab, Heightmap.Biome biome)
        {
            // Skips null entries and prefabs; the biome test passes for any overlap of flags.
            return list.m_spawners
                .Where(s => s != null && s.m_prefab != null && s.m_prefab.name == prefab && (s.m_biome & biome) != 0)
                .ToList();
        }

        /// <summary>The ocean serpent's entry, as template for the Bonemaw and the Deep Terror in the
        /// ocean.</summary>
        private static SpawnSystem.SpawnData Borrowed(SpawnSystemList list, Plan plan)
        {
            // The Ashlands Bonemaw plan gets no template here, so it needs a game entry of its own
            // in that list.
            if (plan.Biome != Heightmap.Biome.Ocean)
            {
                return null;
            }
            if (plan.Prefab != Bonemaw && plan.Prefab != Terror)
            {
                return null;
            }

            return Records(list, Serpent, Heightmap.Biome.Ocean).FirstOrDefault();
        }

        private static Weather Kind(SpawnSystem.SpawnData entry)
        {
            // Weather wins over time of day; a day-only entry counts as Anytime.
            if (entry.m_requiredEnvironments != null && entry.m_requiredEnvironments.Count > 0)
            {
                return Weather.Storm;
            }
            return entry.m_spawnAtNight && !entry.m_spawnAtDay ? Weather.Night : Weather.Anytime;
        }

        private static float Time(Weather kind)
        {
            return kind == Weather.Anytime ? BaseTime : BonusTime;
        }

        private static float Chance(string prefab, Weather kind)
        {
            // Any prefab other than the serpent or the Terror gets the Bonemaw numbers; for
            // example, a night-only Terror entry gets TerrorBonus, 15.
            bool bonus = kind != Weather.Anytime;
            if (prefab == Serpent)
            {
                return bonus ? SerpentBonus : SerpentChance;
            }
            return prefab == Terror
                ? (bonus ? TerrorBonus : TerrorChance)
                : (bonus ? BonemawBonus : BonemawChance);
        }

        private static SpawnSystem.SpawnData Add(SpawnSystemList list, Plan plan, SpawnSystem.SpawnData template,
            Weather kind)
        {
            // Looked up by name in the current scene; without a scene or the prefab, the clone is
            // not made.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(plan.Prefab) : null;
            if (prefab == null)
            {
                VorehallaPlugin.Log.LogWarning("Sea spawn: prefab '" + plan.Prefab + "' not found in scene.");
                return null;
            }

            SpawnSystem.SpawnData entry = template.Clone();

            // The template may already be tuned: start from its original numbers.
            Original original;
            // Undoes earlier tuning on the template, so Tune multiplies the game's cap once. With
            // Denser 2 and a game cap of 1, the template is tuned to 2; without this step the
            // clone would store 2 as its original and get 4.
            if (Touched.TryGetValue(template, out original))
            {
                entry.m_spawnInterval = original.Interval;
                entry.m_spawnChance = original.Chance;
                entry.m_maxSpawned = original.MaxSpawned;
            }

            entry.m_prefab = prefab;
            entry.m_biome = plan.Biome;
            entry.m_enabled = true;
            entry.m_devDisabled = false;

            // Reuses the name of an existing entry of the same prefab and biome, otherwise the
            // prefab name.
            SpawnSystem.SpawnData same = Records(list, plan.Prefab, plan.Biome).FirstOrDefault();
            entry.m_name = same != null ? same.m_name : plan.Prefab;

            Shape(entry, kind);

            // Appended at the end, so Records and Borrowed still find the game's entries first.
            list.m_spawners.Add(entry);
            Added.Add(entry);
            VorehallaPlugin.Log.LogInfo("Sea spawn: entry added — " + Describe(entry));
            return entry;
        }

        private static void Shape(SpawnSystem.SpawnData entry, Weather kind)
        {
            // Anytime and storm entries spawn by day and night, night entries by night only. A
            // non-storm entry gets an empty weather list, so Kind classifies it by time of day.
            entry.m_spawnAtDay = kind != Weather.Night;
            entry.m_spawnAtNight = true;
            entry.m_requiredEnvironments = kind == Weather.Storm ? new List<string>(Storms) : new List<string>();
        }

        private static void Tune(SpawnSystem.SpawnData entry, float chance, float seconds)
        {
            Original original = Remember(entry);

            // Always worked out from the saved original, so repeated refreshes never compound.
            // With a cap of 2 and Denser 1.5 the cap is 3. With Denser 0, the multiplier is raised
            // to 0.01 and the ceiling gives 1.
            entry.m_spawnInterval = Mathf.Max(1f, seconds);
            entry.m_spawnChance = Mathf.Clamp(chance, 0f, 100f);
            entry.m_maxSpawned = Mathf.CeilToInt(original.MaxSpawned * Mathf.Max(0.01f, Denser));
        }

        private static Original Remember(SpawnSystem.SpawnData entry)
        {
            Original original;
            // Stores only on the first call for an entry.
            if (!Touched.TryGetValue(entry, out original))
            {
                original = new Original
                {
                    Interval = entry.m_spawnInterval,
                    Chance = entry.m_spawnChance,
                    MaxSpawned = entry.m_maxSpawned
                };
                Touched[entry] = original;
            }
            return original;
        }

        /// <summary>A readable line for one spawn entry: biome, timing, conditions, altitude, distance.</summary>
        public static string Describe(SpawnSystem.SpawnData entry)
        {
            Original original;
            // For tuned entries, each changed value shows as "original -> current", such as
            // "interval 1000 -> 500 s".
            bool tuned = Touched.TryGetValue(entry, out original);

            // Turns the two time-of-day flags into a word; an entry with neither flag reads
            // "never".
            string when = entry.m_spawnAtDay && entry.m_spawnAtNight ? "always"
                : (entry.m_spawnAtNight ? "NIGHT ONLY" : (entry.m_spawnAtDay ? "day only" : "never"));

            string interval = tuned && !Mathf.Approximately(original.Interval, entry.m_spawnInterval)
                ? string.Format("{0:0.#} -> ", original.Interval) : "";
            string chance = tuned && !Mathf.Approximately(original.Chance, entry.m_spawnChance)
                ? string.Format("{0:0.#} -> ", original.Chance) : "";
            string max = tuned && original.MaxSpawned != entry.m_maxSpawned
                ? string.Format("{0} -> ", original.MaxSpawned) : "";

            return (entry.m_prefab != null ? entry.m_prefab.name : "?")
                + " " + string.Format("in {0} ({1}{2}), ", entry.m_biome, Kind(entry), Added.Contains(entry) ? ", ours" : "")
                + string.Format("interval {0}{1:0.#} s, ", interval, entry.m_spawnInterval)
                + string.Format("chance {0}{1:0.#}%, ", chance, entry.m_spawnChance)
                + string.Format("per spawn {0}..{1}, ", entry.m_groupSizeMin, entry.m_groupSizeMax)
                + string.Format("no more than {0}{1} nearby, {2}, ", max, entry.m_maxSpawned, when)
                + string.Format("altitude {0:0.#}..{1:0.#}, ", entry.m_minAltitude, entry.m_maxAltitude)
                + string.Format("no closer than {0:0.#} m to its own", entry.m_spawnDistance)
                + (entry.m_requiredEnvironments != null && entry.m_requiredEnvironments.Count > 0
                    ? ", weather: " + string.Join("/", entry.m_requiredEnvironments.ToArray()) : "")
                + (!string.IsNullOrEmpty(entry.m_requiredGlobalKey)
                    ? ", needs key '" + entry.m_requiredGlobalKey + "'" : "")
                + (!Mathf.Approximately(entry.m_minOceanDepth, entry.m_maxOceanDepth)
                    ? string.Format(", depth {0:0.#}..{1:0.#}", entry.m_minOceanDepth, entry.m_maxOceanDepth) : "")
                + (entry.m_minLevel != 1 || entry.m_maxLevel != 1
                    ? string.Format(", stars {0}..{1}", entry.m_minLevel, entry.m_maxLevel) : "")
                + (entry.m_huntPlayer ? ", hunts the player" : "")
                + (entry.m_devDisabled || !entry.m_enabled ? ", ENTRY DISABLED" : "");
        }
    }
}
