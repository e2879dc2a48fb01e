/*
 * Adds Mist Serpent rows to a spawn system by copying the Leech row, preferably its Swamp one, and
 * moving the copy to the Mistlands with a scaled chance. Attach runs per SpawnSystem and skips any
 * list already holding the serpent prefab, so repeated calls add no duplicates; each added row is
 * also kept in Attached.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vorehalla.Dev;

namespace Vorehalla.Core
{
    // The Mist Serpent spawns in the Mistlands as its own rows in the game's spawn system,
    // cloned from the Leech's Swamp row.
    internal static class MistSerpentSpawns
    {
        private const string Template = "Leech";
        private const Heightmap.Biome Home = Heightmap.Biome.Mistlands;
        private const Heightmap.Biome TemplateHome = Heightmap.Biome.Swamp;

        public static bool Enabled = true;
        // The multiple of the Leech's chance this row is worth. The game rolls a row's chance
        // itself, per attempt per biome, so this is where "somewhat rare" lives.
        public static float Rarity = 0.5f;

        /// <summary>
        /// Collects every row Attach adds, across all spawn systems.
        /// </summary>
        public static readonly List<SpawnSystem.SpawnData> Attached = new List<SpawnSystem.SpawnData>();

        public static void Attach(SpawnSystem system)
        {
            if (!Enabled || system == null || system.m_spawnLists == null) return;
            GameObject prefab = MistSerpent.Ensure(ZNetScene.instance);
            if (prefab == null) return;

            foreach (SpawnSystemList list in system.m_spawnLists)
            {
                if (list == null || list.m_spawners == null) continue;
                if (list.m_spawners.Any(s => s != null && s.m_prefab == prefab)) continue; // already ours

                SpawnSystem.SpawnData template = Find(list, Template, TemplateHome);
                if (template == null)
                {
                    VorehallaPlugin.Log.LogWarning("Mist Serpent spawn: template '" + Template + "' not found in the list.");
                    continue;
                }

                SpawnSystem.SpawnData row = template.Clone();
                row.m_prefab = prefab;
                row.m_biome = Home;
                row.m_enabled = true;
                row.m_devDisabled = false;
                // The chance is relative to the Leech's: a 10% template with Rarity 0.5 gives 5%;
                // a negative Rarity gives 0 rather than a negative chance.
                row.m_spawnChance = template.m_spawnChance * Mathf.Max(0f, Rarity);
                // Forced to a single level-1 serpent whatever group size and levels the template
                // allowed.
                row.m_groupSizeMin = 1;
                row.m_groupSizeMax = 1;
                row.m_minLevel = 1;
                row.m_maxLevel = 1;

                list.m_spawners.Add(row);
                Attached.Add(row);
                VorehallaPlugin.Log.LogInfo("Mist Serpent spawn: " + VorekyrieSpawns.Describe(row)
                    + " — logic from '" + Template + "', " + ("its own chance ×" + Rarity.ToString("0.##") + " (was " + template.m_spawnChance.ToString("0.#") + "%)."));
            }
        }

        /// <summary>
        /// Takes rows whose prefab name is exactly prefabName, then the first whose biome mask
        /// includes prefer, else the first of them; null when none match.
        /// </summary>
        private static SpawnSystem.SpawnData Find(SpawnSystemList list, string prefabName, Heightmap.Biome prefer)
        {
            var hits = list.m_spawners
                .Where(s => s != null && s.m_prefab != null && s.m_prefab.name == prefabName)
                .ToList();
            if (hits.Count == 0) return null;
            return hits.FirstOrDefault(s => (s.m_biome & prefer) != 0) ?? hits[0];
        }
    }
}
