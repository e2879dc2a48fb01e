using System.Collections.Generic;
using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// Places the Vorekyrie's nest in meadow zones that are open enough. A zone
    /// is sampled on a grid; if enough of it is open meadow, a roll seeded from
    /// the world seed and the zone decides whether it gets one, so every client
    /// and session gets the same answer. The nest goes on the most open sample.
    /// </summary>
    internal static class VorekyrieClearings
    {
        /// <summary>Spacing of the sample grid over a zone, in metres.</summary>
        private const float Step = 8f;

        /// <summary>How many qualifying meadow zones end up with one.</summary>
        public static float Chance = 0.33f;

        /// <summary>How much of a zone has to be open meadow.</summary>
        public static float OpenShare = 0.6f;

        /// <summary>No nest closer than this to the world centre.</summary>
        public static float MinDistanceFromCenter = 250f;

        /// <summary>How long the nest takes to bring the creature back.</summary>
        public static float RespawnMinutes = 20f;

        /// <summary>How close the player has to come for the nest to wake.</summary>
        public static float TriggerDistance = 100f;
        /// <summary>How many zones it was weighed against, and how many were open
        /// enough.</summary>
        public static int Placed, Seen, Found;

        public static void Consider(Vector2s zoneID, Vector3 centre, ZoneSystem.SpawnMode mode, List<GameObject> spawned)
        {
            if (!VorekyrieSpawns.Enabled) return;
            // Only the Full and Ghost spawn modes place anything.
            if (mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost) return;
            WorldGenerator wg = WorldGenerator.instance;
            ZoneSystem zs = ZoneSystem.instance;
            if (wg == null || zs == null) return;
            // A zone that already holds a location is left alone.
            if (zs.m_locationInstances.ContainsKey(zoneID)) return;
            // Horizontal distance from the world origin.
            if (Utils.LengthXZ(centre) < MinDistanceFromCenter) return;

            float half = zs.m_zoneSize * 0.5f;
            int samples = 0;
            int open = 0;
            Vector3 best = centre;
            float mostOpen = -1f;
            // The grid runs from -half to +half inclusive. A 64 m zone would give 9 × 9 = 81
            // samples.
            for (float x = -half; x <= half; x += Step)
            for (float z = -half; z <= half; z += Step)
            {
                samples++;
                Vector3 p = new Vector3(centre.x + x, 0f, centre.z + z);
                // Sampling is on the x/z plane only; y stays 0 until the nest is placed.
                if (wg.GetBiome(p.x, p.z, 0.02f, false) != Heightmap.Biome.Meadows) continue;
                float f = WorldGenerator.GetForestFactor(p);
                // Samples below 1.15 are not counted as open.
                if (f < 1.15f) continue;
                open++;
                // A strict > keeps the first of equally open samples.
                if (f > mostOpen) { mostOpen = f; best = p; }
            }
            if (samples == 0 || open == 0) return;
            // This counts zones with at least one open meadow sample.
            Seen++;
            // For example, 49 open of 81 gives 0.605, which passes 0.6.
            float share = (float)open / samples;

            // The nest goes on the most open sample, but only in a zone that is
            // open enough overall.
            if (share < OpenShare) return;
            Found++;

            // The zone's own roll — every client, every session gets the same
            // answer.
            Random.State prior = Random.state;
            // The same seed, zone and hash always give the same sum. If the int sum wraps, it
            // wraps the same way everywhere.
            Random.InitState(wg.GetSeed() + zoneID.x * 4271 + zoneID.y * 9187 + Dev.Vorekyrie.Hash);
            bool chosen = Random.value < Chance;
            // This is drawn right after the roll, from the same seeded sequence. Changing the
            // order of draws changes which zones get nests.
            Quaternion yaw = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            Random.state = prior;
            if (!chosen)
            {
                VorehallaPlugin.Trace($"[clearing] zone {zoneID}: open {share:P0}, roll failed");
                return;
            }
            if (Dev.Vorekyrie.Ensure(ZNetScene.instance) == null) return;
            GameObject prefab = Dev.Vorekyrie.Roost;
            if (prefab == null) return;

            // The ground height at the chosen point.
            best.y = wg.GetHeight(best.x, best.z);
            bool ghost = mode == ZoneSystem.SpawnMode.Ghost;
            // A ghost instance is handed back through spawned, as ZoneSystem
            // does for its own.
            if (ghost) ZNetView.StartGhostInit();
            GameObject instance = Object.Instantiate(prefab, best, yaw);
            if (ghost)
            {
                spawned.Add(instance);
                ZNetView.FinishGhostInit();
            }
            Placed++;
            VorehallaPlugin.Log.LogInfo($"Vorekyrie spawn: clearing in zone {zoneID}, open {share:P0} — nest placed at {best}" + (ghost ? " (ghost)" : "") + ".");
        }
        public static string Describe()
        {
            return $"Meadows: at least {OpenShare:P0} of zone must be open meadow, chance {Chance:P0} "
                 + $"on zone birth, no closer than {MinDistanceFromCenter:0} m to world centre, "
                 + $"nest returns it after {RespawnMinutes:0.#} min and wakes within {TriggerDistance:0} m; "
                 + $"this session: zones checked {Seen}, clearings {Found}, nests placed {Placed}.";
        }
    }
}
