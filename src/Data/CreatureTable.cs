/*
 * Loads creature stats from the embedded volumes.csv and indexes each row twice, by prefab name
 * without regard to case and by stable hash of the name. Hash lookups fall back to prefab aliases,
 * building an alias's info from its source row with volume and weight scaled by the alias's bulk
 * and caching the result. Load must run before lookups succeed; name lookups do not consult
 * aliases.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Vorehalla.Data
{
    /// <summary>
    /// Creature stats loaded from volumes.csv.
    /// </summary>
    internal static class CreatureTable
    {
        private const string ResourceName = "Vorehalla.volumes.csv";

        public const float DefaultSwallowLimit = 460f;

        private static Dictionary<int, CreatureInfo>    _byHash;
        private static Dictionary<string, CreatureInfo> _byName;
        /// <summary>
        /// Filled lazily by TryGetAliased; Load does not clear it.
        /// </summary>
        private static readonly Dictionary<int, CreatureInfo> _aliased = new Dictionary<int, CreatureInfo>();

        public static int Count => _byHash?.Count ?? 0;

        public static void Load()
        {
            // Recreated before the resource check, so a missing resource leaves both indexes empty
            // rather than null.
            _byHash = new Dictionary<int, CreatureInfo>();
            _byName = new Dictionary<string, CreatureInfo>(System.StringComparer.OrdinalIgnoreCase);

            using (var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    VorehallaPlugin.Log.LogError(
                        $"Resource '{ResourceName}' not found in assembly — volume table is empty, swallowing will not work.");
                    return;
                }

                using (var reader = new StreamReader(stream))
                    Parse(reader);
            }

            VorehallaPlugin.Log.LogInfo($"Creature table loaded: {_byHash.Count} entries.");
        }

        private static void Parse(TextReader reader)
        {
            string header = reader.ReadLine();     // the header is skipped, not checked

            string line;
            int lineNo = 1;

            while ((line = reader.ReadLine()) != null)
            {
                lineNo++;
                if (string.IsNullOrEmpty(line)) continue;

                string[] c = line.Split(';');
                // Rows with fewer than nine columns are skipped with a warning; extra columns are
                // ignored.
                if (c.Length < 9)
                {
                    VorehallaPlugin.Log.LogWarning(
                        $"volumes.csv line {lineNo}: {c.Length} columns, expected 9 — skipped.");
                    continue;
                }

                string prefab = c[0].Trim();
                if (prefab.Length == 0) continue;

                var info = new CreatureInfo
                {
                    Prefab   = prefab,
                    NameToken = c[2].Trim(),
                    Humanoid = c[3].Trim() == "1",
                    Volume   = ParseFloat(c[4], lineNo, "volume"),
                    Weight   = ParseFloat(c[5], lineNo, "weight"),
                    EdibleByTable = c[6].Trim() == "1",
                    Boss     = c[7].Trim() == "1",
                    BaseHealth    = ParseFloat(c[8], lineNo, "health"),
                };

                // A duplicate prefab overwrites the earlier row in both indexes, which share the
                // same info object.
                _byName[prefab] = info;
                _byHash[prefab.GetStableHashCode()] = info;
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
                $"volumes.csv line {lineNo}: failed to parse number in '{column}' ('{raw}') — using 0.");
            return 0f;
        }

        public static bool TryGet(int prefabHash, out CreatureInfo info)
        {
            info = null;
            if (_byHash == null) return false;
            // A prefab that has its own row is never treated as an alias.
            if (_byHash.TryGetValue(prefabHash, out info)) return true;

            return TryGetAliased(prefabHash, out info);
        }

        private static bool TryGetAliased(int prefabHash, out CreatureInfo info)
        {
            info = null;
            if (_aliased.TryGetValue(prefabHash, out info)) return true;
            if (!PrefabAliases.TryGet(prefabHash, out var alias)) return false;
            if (!_byHash.TryGetValue(alias.SourcePrefabHash, out var source)) return false;

            // Example: Bulk 2 over a source row with volume 30 and weight 50 gives volume 60 and
            // weight 100; the other fields are copied and the name token is the alias's display
            // name.
            info = new CreatureInfo
            {
                Prefab = alias.Prefab,
                NameToken = alias.DisplayName,
                Humanoid = source.Humanoid,
                Boss = source.Boss,
                Volume = source.Volume * alias.Bulk,
                Weight = source.Weight * alias.Bulk,
                EdibleByTable = source.EdibleByTable,
                BaseHealth = source.BaseHealth,
            };
            // Later lookups of this alias return this cached object without reading the source row
            // again.
            _aliased[prefabHash] = info;
            return true;
        }

        public static bool TryGet(string prefabName, out CreatureInfo info)
        {
            info = null;
            // A null or empty name, or a call before Load, returns false.
            return _byName != null
                && !string.IsNullOrEmpty(prefabName)
                && _byName.TryGetValue(prefabName, out info);
        }
    }

    /// <summary>
    /// One creature's row; numbers that failed to parse hold 0.
    /// </summary>
    internal sealed class CreatureInfo
    {
        public string Prefab;
        public string NameToken;
        public bool Humanoid;
        public bool Boss;
        public float Volume;
        public float Weight;
        public bool EdibleByTable;
        public float BaseHealth;
    }
}
