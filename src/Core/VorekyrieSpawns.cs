using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vorehalla.Dev;

namespace Vorehalla.Core
{
    /// <summary>
    /// Where the Vorekyrie shows up, and how often.
    /// Everything is a SpawnSystem.SpawnData, which is what the game itself loops over for biome
    /// creatures — so this uses their logic, their conditions and their validity checks, and nothing
    /// of its own. The entries are cloned off the Deathsquito rather than built from nothing, because
    /// everything to do with where one is allowed to be — days, minimum distance — is already decided
    /// in the game and there is no reason to write it down a second time.
    /// </summary>
    internal static class VorekyrieSpawns
    {
        /// <summary>
        /// Grows with every list that gets entries, and Tune and Restore act on all of them.
        /// </summary>
        public static readonly List<SpawnSystem.SpawnData> Attached = new List<SpawnSystem.SpawnData>();
        /// <summary>
        /// Tune changes only the live entries, never these copies, which is what lets Restore undo
        /// any number of Tune calls.
        /// </summary>
        private static readonly List<AsBuilt> _asBuilt = new List<AsBuilt>();
        private struct AsBuilt
        {
            public readonly SpawnSystem.SpawnData Entry;
            public readonly float Chance;
            public readonly float Interval;
            public readonly int Max;

            public AsBuilt(SpawnSystem.SpawnData entry)
            {
                Entry = entry;
                Chance = entry.m_spawnChance;
                Interval = entry.m_spawnInterval;
                Max = entry.m_maxSpawned;
            }
        }

        private const string Template = "Deathsquito";

        /// <summary>
        /// One entry per biome. The chance is a fraction of another creature's chance in that biome,
        /// and the level is fixed.
        /// </summary>
        private struct Plan
        {
            public readonly Heightmap.Biome Biome;
            public readonly string ChanceFrom;
            public readonly float ChanceScale;
            public readonly int Level;

            public Plan(Heightmap.Biome biome, string chanceFrom, float chanceScale, int level)
            {
                Biome = biome;
                ChanceFrom = chanceFrom;
                ChanceScale = chanceScale;
                Level = level;
            }
        }

        /// <summary>
        /// Checked only in Attach; turning it off later leaves entries already added in place.
        /// </summary>
        public static bool Enabled = true;

        private static readonly Plan[] Plans =
        {
            new Plan(Heightmap.Biome.Plains, "Deathsquito", 1f, 3),
            new Plan(Heightmap.Biome.Mountain, "Hatchling", 0.25f, 2),
        };

        public static void Attach(SpawnSystem system)
        {
            if (!Enabled || system == null) return;
            if (system.m_spawnLists == null) return;

            // Without the prefab nothing is attached to any list.
            var prefab = Vorekyrie.Ensure(ZNetScene.instance);
            if (prefab == null) return;

            foreach (var list in system.m_spawnLists)
            {
                if (list == null || list.m_spawners == null) continue;
                // A list that already holds the prefab is skipped, so calling Attach again on the
                // same system adds no second set of entries.
                if (list.m_spawners.Any(s => s != null && s.m_prefab == prefab)) continue;

                var template = Find(list, Template, Heightmap.Biome.Plains);
                if (template == null)
                {
                    VorehallaPlugin.Log.LogWarning(
                        $"Vorekyrie spawn: template '{Template}' not found in the list.");
                    continue;
                }

                foreach (var plan in Plans)
                {
                    // Each plan gets its own clone, so changing one entry never touches the
                    // template or the other biome's entry.
                    var entry = template.Clone();
                    var chance = Find(list, plan.ChanceFrom, plan.Biome);

                    // A missing source only warns; the entry is still added, using the template's
                    // chance.
                    if (chance == null)
                        VorehallaPlugin.Log.LogWarning(
                            $"Vorekyrie spawn: nowhere to take a chance for {plan.Biome} from — " +
                            $"'{plan.ChanceFrom}' not in the list, using the template's chance.");

                    entry.m_name = $"Vorekyrie_{plan.Biome}";
                    entry.m_prefab = prefab;
                    entry.m_biome = plan.Biome;
                    // Forced on so that a disabled template still yields a live entry.
                    entry.m_enabled = true;
                    entry.m_devDisabled = false;

                    // Scaled from the chance of the named creature in this biome, or the template's
                    // when that one is missing.
                    entry.m_spawnChance = (chance ?? template).m_spawnChance * plan.ChanceScale;

                    // One at a time.
                    entry.m_groupSizeMin = 1;
                    entry.m_groupSizeMax = 1;
                    entry.m_minLevel = plan.Level;
                    entry.m_maxLevel = plan.Level;
                    // With the minimum and maximum level equal, every spawn is exactly plan.Level.
                    entry.m_levelUpMinCenterDistance = 0f;

                    list.m_spawners.Add(entry);
                    Attached.Add(entry);
                    // The snapshot is taken after the scaled chance is set, so Restore returns to
                    // that chance and not to the template's.
                    _asBuilt.Add(new AsBuilt(entry));
                    VorehallaPlugin.Log.LogInfo(
                        $"Vorekyrie spawn: {Describe(entry)} — logic '{Template}', chance '{plan.ChanceFrom}'.");
                }
            }
        }

        /// <summary>
        /// Changes chance, interval and maximum on every attached entry at runtime.
        /// </summary>
        public static string Tune(float? chance, float? interval, int? max)
        {
            if (Attached.Count == 0)
                return "no entries yet — they appear with the first zone";
            foreach (var spawn in Attached)
            {
                if (chance.HasValue) spawn.m_spawnChance = chance.Value;
                if (interval.HasValue) spawn.m_spawnInterval = interval.Value;
                if (max.HasValue) spawn.m_maxSpawned = max.Value;
            }
            // The chance is stored as a percentage; with a scale of 0.25, a source chance of 20
            // gives 5%.
            return $"tuned {Attached.Count} entries"
                + (chance.HasValue ? $", chance {chance.Value:0.#}%" : "")
                + (interval.HasValue ? $", interval {interval.Value:0.#} s" : "")
                + (max.HasValue ? $", at most {max.Value} at once" : "");
        }

        /// <summary>Puts every entry back to the chance, interval and maximum it was built with.</summary>
        public static string Restore()
        {
            foreach (var spawn in _asBuilt)
            {
                // The count below still includes any entry skipped here.
                if (spawn.Entry == null) continue;
                spawn.Entry.m_spawnChance = spawn.Chance;
                spawn.Entry.m_spawnInterval = spawn.Interval;
                spawn.Entry.m_maxSpawned = spawn.Max;
            }
            return $"restored {_asBuilt.Count} entries to the numbers they were built with";
        }

        // A prefab can have several entries in a list; the one in the preferred biome is taken
        // if there is one, otherwise the first.
        private static SpawnSystem.SpawnData Find(SpawnSystemList list, string prefabName, Heightmap.Biome prefer)
        {
            var matches = list.m_spawners
                .Where(s => s != null && s.m_prefab != null && s.m_prefab.name == prefabName).ToList();
            if (matches.Count == 0) return null;
            // Biome is a flag set, so an entry covering several biomes, such as Plains together
            // with another, still counts as being in the preferred one.
            return matches.FirstOrDefault(s => (s.m_biome & prefer) != 0) ?? matches[0];
        }

        public static string Describe(SpawnSystem.SpawnData s)
        {
            string time =
                s.m_spawnAtDay && s.m_spawnAtNight ? "day and night" :
                s.m_spawnAtDay ? "day only" :
                s.m_spawnAtNight ? "night only" : "never";
            string area = s.m_biomeArea == Heightmap.BiomeArea.Everything ? "all" : s.m_biomeArea.ToString();
            // Both bounds at zero or below mean no limit; only a maximum at zero or below is shown
            // as ∞.
            string fromCentre = s.m_minDistanceFromCenter <= 0f && s.m_maxDistanceFromCenter <= 0f
                ? "any"
                : $"{s.m_minDistanceFromCenter:0}..{(s.m_maxDistanceFromCenter > 0f ? s.m_maxDistanceFromCenter.ToString("0") : "∞")}";
            // The 40 and 80 fallbacks are used only in this text and are never written to the
            // entry.
            string placement =
                $"{(s.m_spawnRadiusMin > 0f ? s.m_spawnRadiusMin : 40f):0}..{(s.m_spawnRadiusMax > 0f ? s.m_spawnRadiusMax : 80f):0}";

            return $"{s.m_biome} ({s.m_name}): chance {s.m_spawnChance:0.#}% every {s.m_spawnInterval:0.#} s, " +
                   $"no more than {s.m_maxSpawned} at once, level {s.m_minLevel} " +
                   $"(level-up min centre distance {s.m_levelUpMinCenterDistance:0}), {time}, biome area {area}, " +
                   $"altitude {s.m_minAltitude:0.#}..{s.m_maxAltitude:0.#}, slope {s.m_minTilt:0.#}..{s.m_maxTilt:0.#}, " +
                   $"from world centre {fromCentre}, from player {placement} m" +
                   (s.m_spawnDistance > 0f ? $", no closer than {s.m_spawnDistance:0} m to its own" : "") +
                   $", {(s.m_inForest && s.m_outsideForest ? "forest doesn't matter" : s.m_inForest ? "in forest" : "outside forest")}" +
                   (s.m_requiredEnvironments != null && s.m_requiredEnvironments.Count > 0 ? $", weather {string.Join("/", s.m_requiredEnvironments)}" : "") +
                   (string.IsNullOrEmpty(s.m_requiredGlobalKey) ? "" : $", needs key {s.m_requiredGlobalKey}") +
                   (s.m_insidePlayerBase ? "" : ", not in base") +
                   (s.m_huntPlayer ? ", hunts immediately" : "");
        }
    }
}
