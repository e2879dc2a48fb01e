/*
 * Steers which attack a creature's AI picks by setting m_aiPrioritized on attack item data. Apply
 * runs over a scene's prefabs and marks, for each listed prefab, the first default item whose
 * attack animation matches its table entry, optionally overriding AI range and interval. Prefer
 * and Toss change the flag at runtime on a live Humanoid's inventory items, for one animation or
 * between two.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// Какую из своих атак существо предпочитает, когда на выбор их несколько.
    /// </summary>
    internal static class AttackFavour
    {
        /// <summary>
        /// Keys are prefab names resolved with ZNetScene.GetPrefab; entries without Range or
        /// Interval keep the prefab's own values.
        /// </summary>
        private static readonly Dictionary<string, Favour> Table = new Dictionary<string, Favour>
        {
            { "Bjorn",        new Favour { Animation = "attack_bite", Range = 4f } },
            { "Unbjorn",      new Favour { Animation = "attack_bite", Range = 4f } },
            { "Wolf",         new Favour { Animation = "attack2" } },
            { "Eikthyr",      new Favour { Animation = "attack1", Interval = 3.5f } },
            { "Fenring_Cultist_Hildir", new Favour { Animation = "attack_claw" } },
            { "Fenring_Cultist",      new Favour { Animation = "attack_claw" } },
            { "Asksvin",      new Favour { Animation = "attack_bite", Range = 4.5f } },
            { "TrollFrost",   new Favour { Animation = "swing_l" } },
        };

        internal sealed class Favour
        {
            public string Animation;
            /// <summary>Attack range. 0 — as in the prefab.</summary>
            public float Range;
            /// <summary>Interval between attacks. 0 — as in the prefab.</summary>
            public float Interval;
        }

        public static void Prefer(Humanoid who, string animation, float chance)
        {
            Inventory inventory = who != null ? who.GetInventory() : null;
            if (inventory == null || string.IsNullOrEmpty(animation)) return;

            // One roll covers the whole call: with chance 0.3, about 30% of calls mark the
            // matching items and the rest clear the flag on every item with an attack, matching
            // ones included.
            bool favoured = Random.value < Mathf.Clamp01(chance);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                Attack attack = item?.m_shared?.m_attack;
                if (attack == null) continue;
                item.m_shared.m_aiPrioritized = attack.m_attackAnimation == animation && favoured;
            }
        }

        public static void Toss(Humanoid who, string first, string second, float chance)
        {
            Inventory inventory = who != null ? who.GetInventory() : null;
            // With no first animation, or the same name twice, there is nothing to choose between
            // and the flags stay as they are.
            if (inventory == null || string.IsNullOrEmpty(first) || first == second) return;

            ItemDrop.ItemData one = null;
            ItemDrop.ItemData other = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                string animation = item?.m_shared?.m_attack?.m_attackAnimation;
                if (animation == first)
                {
                    // Only the first item per animation is picked; later items with the same
                    // animation keep their flags.
                    if (one == null) one = item;
                }
                else if (animation == second)
                {
                    if (other == null) other = item;
                }
            }
            if (one == null || other == null) return;

            // Example: chance 0.7 prioritises the first attack and clears the second in about 70%
            // of calls, otherwise the reverse; items with other animations are untouched.
            bool pickFirst = Random.value < Mathf.Clamp01(chance);
            one.m_shared.m_aiPrioritized = pickFirst;
            other.m_shared.m_aiPrioritized = !pickFirst;
        }

        public static void Apply(ZNetScene scene)
        {
            if (scene == null) return;

            foreach (var pair in Table)
            {
                GameObject prefab = scene.GetPrefab(pair.Key);
                Humanoid humanoid = prefab != null ? prefab.GetComponent<Humanoid>() : null;
                if (humanoid == null)
                {
                    VorehallaPlugin.Log.LogWarning($"Behaviour: '{pair.Key}' not found or without Humanoid.");
                    continue;
                }

                if (!Mark(humanoid, pair.Value, out string item))
                    VorehallaPlugin.Log.LogWarning($"Behaviour: '{pair.Key}' has no attack with animation '{pair.Value.Animation}'.");
                else VorehallaPlugin.Log.LogInfo($"Behaviour: '{pair.Key}' prefers '{item}' — range {pair.Value.Range:0.##}.");
            }
        }

        /// <summary>
        /// Only m_defaultItems are searched, and only the first item whose animation matches is
        /// marked; a null item list counts as empty and returns false.
        /// </summary>
        private static bool Mark(Humanoid humanoid, Favour favour, out string item)
        {
            item = null;

            foreach (var prefab in humanoid.m_defaultItems ?? new GameObject[0])
            {
                var shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared?.m_attack == null) continue;
                if (shared.m_attack.m_attackAnimation != favour.Animation) continue;

                shared.m_aiPrioritized = true;
                // A zero Range or Interval leaves the prefab's value in place.
                if (favour.Range > 0f) shared.m_aiAttackRange = favour.Range;
                if (favour.Interval > 0f) shared.m_aiAttackInterval = favour.Interval;
                item = prefab.name;
                return true;
            }

            return false;
        }
    }
}
