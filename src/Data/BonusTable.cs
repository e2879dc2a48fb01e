/*
 * Loads per-creature eating bonuses from the embedded bonuses.csv into a dictionary keyed by the
 * stable hash of the prefab name. TryGet looks a hash up directly and otherwise through a
 * registered prefab alias, taking the bonus of the alias's source prefab. Load must run before any
 * lookup succeeds, and each Load replaces the whole table.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Globalization;

namespace Vorehalla.Data
{
    internal static class BonusTable
    {
        private const string ResourceName = "Vorehalla.bonuses.csv";

        /// <summary>
        /// Null until Load runs, and TryGet returns false while it is.
        /// </summary>
        private static Dictionary<int, CreatureBonus> _byHash;

        public static int Count => _byHash?.Count ?? 0;

        public static void Load()
        {
            // Created before the resource check, so a missing resource leaves an empty table
            // rather than null.
            _byHash = new Dictionary<int, CreatureBonus>();

            using (var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    VorehallaPlugin.Log.LogError(
                        $"Resource '{ResourceName}' not found in assembly — no eating bonuses will apply.");
                    return;
                }

                using (var reader = new StreamReader(stream))
                    Parse(reader);
            }

            VorehallaPlugin.Log.LogInfo($"Bonus table loaded: {_byHash.Count} entries.");
        }

        private static void Parse(TextReader reader)
        {
            // The first line is taken as the header and not parsed; lineNo starts at 1 so warnings
            // count from the file's first line.
            string header = reader.ReadLine();
            string line;
            int lineNo = 1;

            while ((line = reader.ReadLine()) != null)
            {
                lineNo++;
                if (string.IsNullOrEmpty(line)) continue;

                string[] c = line.Split(';');
                // Rows need at least five columns; the sixth and seventh are optional and default
                // to the prefab and icon names.
                if (c.Length < 5)
                {
                    VorehallaPlugin.Log.LogWarning(
                        $"bonuses.csv line {lineNo}: {c.Length} columns, expected 7 — skipped.");
                    continue;
                }

                string prefab = c[0].Trim();
                string icon   = c[1].Trim();

                // Rows without a prefab or icon name are dropped without a warning.
                if (prefab.Length == 0 || icon.Length == 0) continue;

                var bonus = new CreatureBonus
                {
                    Prefab         = prefab,
                    IconPrefab     = icon,
                    IconPrefabHash = icon.GetStableHashCode(),

                    Health    = ParseFloat(c[2], lineNo, "health"),
                    Stamina   = ParseFloat(c[3], lineNo, "stamina"),
                    BurnTime  = ParseFloat(c[4], lineNo, "burn_time"),

                    CreatureName = c.Length > 5 ? c[5].Trim() : prefab,
                    IconName     = c.Length > 6 ? c[6].Trim() : icon,
                };

                // A later row for the same prefab replaces the earlier one.
                _byHash[prefab.GetStableHashCode()] = bonus;
            }
        }

        /// <summary>
        /// Invariant culture — must not depend on the OS number format.
        /// </summary>
        private static float ParseFloat(string raw, int lineNo, string column)
        {
            if (float.TryParse(raw.Trim(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out float v))
                return v;

            VorehallaPlugin.Log.LogWarning(
                $"bonuses.csv line {lineNo}: failed to parse number in '{column}' ('{raw}') — using 0.");
            return 0f;
        }

        public static bool TryGet(int prefabHash, out CreatureBonus bonus)
        {
            bonus = null;
            if (_byHash == null) return false;
            if (_byHash.TryGetValue(prefabHash, out bonus)) return true;
            // An alias with no row of its own gets its source prefab's bonus exactly as stored;
            // Bulk does not change it.
            return PrefabAliases.TryGet(prefabHash, out var alias)
                && _byHash.TryGetValue(alias.SourcePrefabHash, out bonus);
        }
    }
}
