/*
 * Spawns a creature through PredatorProbe.Spawn and, if deep enough water lies ahead of the
 * player, moves it onto the water at its swim depth; otherwise it stays where spawned. Water
 * samples the ground along the player's flat facing and takes the first spot whose depth below the
 * water level covers the creature's draft plus a spare metre. The where string tells the caller
 * which case happened.
 */
using UnityEngine;

namespace Vorehalla.Dev
{
    /// <summary>Sea spawn.</summary>
    internal static class SeaProbe
    {
        /// <summary>
        /// Samples run from 12 m to 60 m in 4 m steps: 12, 16, ... 60, thirteen points in all.
        /// </summary>
        private const float Near  = 12f;
        private const float Far   = 60f;
        private const float Step  = 4f;
        /// <summary>
        /// Extra water demanded beyond the draft, so the creature does not end up touching the
        /// ground.
        /// </summary>
        private const float Spare = 1f;

        /// <summary>null + a reason when nobody answers. The reason says "no water in sight", not just "failed".</summary>
        public static GameObject Spawn(string prefabName, Player player, bool still, out string error, out string where)
        {
            where = null;
            var scene = ZNetScene.instance;
            // The prefab is looked up here only to read its swim depth; the spawn itself happens
            // in PredatorProbe.
            var prefab = scene != null ? scene.GetPrefab(prefabName) : null;
            var creature = prefab != null ? prefab.GetComponent<Character>() : null;

            var dummy = PredatorProbe.Spawn(prefabName, player, still, out error);
            // On a failed spawn, error carries PredatorProbe's reason and where stays null.
            if (dummy == null) return null;

            // With no Character on the prefab the draft defaults to 2 m, so Water then needs at
            // least 3 m of water.
            var depth = creature != null ? creature.m_swimDepth : 2f;
            if (Water(player, depth + Spare, out var spot, out var water))
            {
                // The spot sits at the water level, so lowering it by the draft puts the creature
                // under the surface: level 30, draft 2 gives y 28.
                spot.y -= depth;
                dummy.transform.position = spot;
                where = $"water, depth {water:0.#} m, draft {depth:0.#} m";
                VorehallaPlugin.Log.LogInfo($"{prefabName}: moved onto water at {spot}.");
            }
            else
            {
                where = "no water in line of sight — lying on land";
            }
            return dummy;
        }

        /// <summary>A spot looked down the player's facing.</summary>
        private static bool Water(Player player, float need, out Vector3 spot, out float depth)
        {
            spot = Vector3.zero;
            depth = 0f;

            var zones = ZoneSystem.instance;
            if (zones == null || player == null) return false;

            var level = zones.m_waterLevel;
            var forward = player.transform.forward;
            forward.y = 0f;
            // Facing straight up or down leaves almost no horizontal part, and normalizing that
            // would give no usable direction.
            if (forward.sqrMagnitude < 1e-4f) return false;
            forward.Normalize();

            for (var reach = Near; reach <= Far; reach += Step)
            {
                var point = player.transform.position + forward * reach;
                // Points whose ground height can't be read are skipped, not counted as water.
                if (!zones.GetGroundHeight(point, out var ground)) continue;
                // Ground above the water level gives a negative depth, which always fails the
                // check; the nearest qualifying point wins.
                var water = level - ground;
                if (water < need) continue;
                point.y = level;
                spot = point;
                depth = water;
                return true;
            }
            return false;
        }
    }
}
