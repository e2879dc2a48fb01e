/*
 * Keeps alias prefab names, keyed by stable hash, each pointing at the source prefab whose
 * creature and bonus rows it borrows, with a bulk multiplier for volume and weight. Register adds
 * or replaces an entry, and CreatureTable and BonusTable call TryGet when a hash has no row of its
 * own.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Vorehalla.Data
{
    /// <summary>
    /// Names with which a prefab must be accepted for swallowing, but whose
    /// table entry belongs to another prefab.
    /// </summary>
    internal static class PrefabAliases
    {
        public static void Register(string prefab, string sourcePrefab, string displayName, float bulk = 1f)
        {
            if (string.IsNullOrEmpty(prefab) || string.IsNullOrEmpty(sourcePrefab)) return;

            var alias = new Alias
            {
                Prefab = prefab,
                PrefabHash = prefab.GetStableHashCode(),
                SourcePrefab = sourcePrefab,
                SourcePrefabHash = sourcePrefab.GetStableHashCode(),
                DisplayName = displayName,
                Bulk = bulk > 0f ? bulk : 1f,
            };
            // Registering the same prefab again replaces the entry, though CreatureTable keeps any
            // info it already built from the earlier one.
            _byHash[alias.PrefabHash] = alias;
            VorehallaPlugin.Log.LogInfo($"Alias: '{prefab}' takes creature data from '{sourcePrefab}'"
                + (Mathf.Abs(alias.Bulk - 1f) > 0.001f ? $", volume and weight ×{alias.Bulk:0.#}." : "."));
        }

        public static bool TryGet(int prefabHash, out Alias alias)
        {
            alias = null;
            return _byHash.Count > 0 && _byHash.TryGetValue(prefabHash, out alias);
        }

        private static readonly Dictionary<int, Alias> _byHash = new Dictionary<int, Alias>();

        internal sealed class Alias
        {
            public string Prefab;
            public int PrefabHash;
            public string SourcePrefab;
            public int SourcePrefabHash;
            public string DisplayName;
            public float Bulk = 1f;
        }
    }
}
