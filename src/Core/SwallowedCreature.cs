using Vorehalla.Data;

namespace Vorehalla.Core
{
    /// <summary>
    /// One creature in a predator's stomach, identified by its prefab's hash; its almanac entry
    /// (CreatureTable) states its health, volume and weight.
    /// </summary>
    internal sealed class SwallowedCreature
    {
        public int PrefabHash;

        /// <summary>Current health (0–MaxHealth).</summary>
        public float Health;

        /// <summary>Its level (1 = no star).</summary>
        public int Level;

        /// <summary>The stomach room it is held in.</summary>
        public ZDOID RoomId;

        /// <summary>The prey's maximum health, so the bar's fraction matches the number below it.</summary>
        public float MaxHealth;

        public CreatureInfo Info
        {
            get
            {
                // An unknown hash leaves info null, and the properties below fall back.
                CreatureTable.TryGet(PrefabHash, out CreatureInfo info);
                return info;
            }
        }

        public float HealthFraction
        {
            get
            {
                // A MaxHealth of 0 or less falls back to the almanac's base health. If neither is
                // known, the fraction reads 1 (full).
                float max = MaxHealth > 0f ? MaxHealth : (Info?.BaseHealth ?? 0f);
                return max > 0f ? UnityEngine.Mathf.Clamp01(Health / max) : 1f;
            }
        }

        public float Volume => Info?.Volume ?? 0f;

        public float Weight => Info?.Weight ?? 0f;

        /// <summary>
        /// Without an almanac entry, the hash as text stands in as the name.
        /// </summary>
        public string Prefab => Info?.Prefab ?? PrefabHash.ToString();

        public string NameToken => Info?.NameToken ?? "";
    }
}
