/*
 * Finds the attack animation a creature prefab bites with by matching words against each weapon
 * item's name or attack animation. Find scans the default items, random weapons, each random set
 * and the unarmed weapon in that order, and the first match across all of them wins. Each attack
 * seen is logged, with matches marked. An empty string comes back when the prefab has no Humanoid
 * or nothing matches.
 */
using System;
using UnityEngine;
namespace Vorehalla.Core
{
    /// <summary>
    /// Поиск атаки-укуса на prefab существа по словам в имени оружия или его анимации.
    /// </summary>
    internal static class BiteSearch
    {
        public static string Find(GameObject prefab, string[] words, string title)
        {
            var humanoid = prefab != null ? prefab.GetComponent<Humanoid>() : null;
            if (humanoid == null)
            {
                VorehallaPlugin.Log.LogWarning($"{title}: Humanoid not found — bite not identified.");
                return "";
            }

            string found = null;
            // found is passed by ref, so an earlier list takes priority; later scans still log
            // their attacks but keep the first hit.
            Scan(humanoid.m_defaultItems, words, title, ref found);
            Scan(humanoid.m_randomWeapon, words, title, ref found);
            if (humanoid.m_randomSets != null)
                foreach (var set in humanoid.m_randomSets)
                    if (set != null) Scan(set.m_items, words, title, ref found);
            if (humanoid.m_unarmedWeapon != null)
                Scan(new[] { humanoid.m_unarmedWeapon.gameObject }, words, title, ref found);

            if (string.IsNullOrEmpty(found))
            {
                VorehallaPlugin.Log.LogWarning($"{title}: no bite found in weapons — nothing to swallow with.");
                return "";
            }

            VorehallaPlugin.Log.LogInfo($"{title}: bite identified — animation '{found}'.");
            return found;
        }

        private static bool Matches(string what, string[] words)
        {
            if (string.IsNullOrEmpty(what) || words == null) return false;
            foreach (string w in words)
                if (what.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static void Scan(GameObject[] items, string[] words, string title, ref string found)
        {
            if (items == null) return;

            foreach (var item in items)
            {
                var attack = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
                // Items without an ItemDrop, attack or animation name are skipped without being
                // logged.
                if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) continue;

                bool hit = Matches(item.name, words) || Matches(attack.m_attackAnimation, words);
                VorehallaPlugin.Log.LogInfo($"  {title}: attack '{item.name}' animation '{attack.m_attackAnimation}'" + (hit ? "  <- bite" : ""));
                if (hit && found == null) found = attack.m_attackAnimation;
            }
        }
    }
}
