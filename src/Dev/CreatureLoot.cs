using System.Collections.Generic;
using UnityEngine;
using Vorehalla.Core;

namespace Vorehalla.Dev
{
    // Make a creature spew a stack of things when it dies.
    //
    // Replaces the creature's CharacterDrop list with a fixed one: every line
    // drops with certainty, in the given amount range, not scaled by level.
    // What was there before is dropped and counted in the report.
    internal static class CreatureLoot
    {
        /// <summary>
        /// A null report is allowed and only skips the report lines. A line whose prefab can't be
        /// found is logged under who and left out, so the list can end up shorter than lines, or
        /// empty.
        /// </summary>
        public static void Set(GameObject creature, ZNetScene scene,
                               System.Text.StringBuilder report, string who,
                               params (string name, int min, int max)[] lines)
        {
            if (creature == null) return;

            report?.AppendLine();
            report?.AppendLine("=== Loot ===");

            // An existing CharacterDrop is reused, so the creature never carries two.
            var drops = creature.GetComponent<CharacterDrop>()
                     ?? creature.AddComponent<CharacterDrop>();

            // Counted before the list is replaced, for the closing report line.
            int old = drops.m_drops != null ? drops.m_drops.Count : 0;
            drops.m_drops = new List<CharacterDrop.Drop>();

            // A null lines array still clears the list, and the creature then drops nothing.
            foreach (var (name, min, max) in lines ?? new (string, int, int)[0])
            {
                GameObject prefab = scene != null ? scene.GetPrefab(name) : null;
                if (prefab == null)
                {
                    report?.AppendLine($"'{name}' not in scene — won't drop.");
                    VorehallaPlugin.Log.LogWarning($"{who}: prefab '{name}' not found — loot incomplete.");
                    continue;
                }
                // Order and sign are forgiven: (5, 2) gives 2..5, and (-3, -1) gives 0..0.
                int lo = Mathf.Clamp(Mathf.Min(min, max), 0, int.MaxValue);
                int hi = Mathf.Max(lo, Mathf.Max(min, max));

                // The stored maximum is one past hi, the largest amount the report states, so (10,
                // 10) is stored as 10..11.
                drops.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = prefab,
                    m_amountMin = lo,
                    m_amountMax = hi + 1,
                    m_chance = 1f,
                    m_onePerPlayer = false,
                    m_levelMultiplier = false,
                    m_dontScale = true
                });
                report?.AppendLine(lo == hi
                    ? $"{name}: exactly {lo}, always."
                    : $"{name}: from {lo} to {hi}, always.");
            }
            report?.AppendLine($"Previous entries removed: {old}.");
        }
    }
}
