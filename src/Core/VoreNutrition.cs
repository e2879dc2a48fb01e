/*
 * Turns swallowed prey into a food slot on the player and keeps that slot in step with later
 * events. Add looks the prey up in the bonus table and finds the item its meal is made of. If the
 * player has no slot of ours for that item yet, it eats a freshly built item. Otherwise, with
 * stacking on, it raises that slot's numbers up to a cap. Our slots are told apart by the Marker
 * key in item custom data plus the item's shared name token; Remove, Sustain, Snapshot and Restore
 * all find slots that way (Restore by slot name) to shrink them, hold their timers, or save and
 * rebuild them.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Vorehalla.Data;

namespace Vorehalla.Core
{
    internal static class VoreNutrition                                  // the single, capped, natural food effect
    {
        private const string Marker = "VH_vore";                        // on a food item, this means: ours

        /// <summary>
        /// Returns the player's message, or an empty string when nothing changed: nutrition
        /// switched off, an unknown prey, a bonus with neither health nor stamina, a missing item,
        /// a refused EatFood, or an existing slot while stacking is off.
        /// </summary>
        public static string Add(Player? player, int preyPrefabHash)     // called by Consume: the prey is swallowed, so the player grows
        {
            VorehallaPlugin? plugin = VorehallaPlugin.Instance;
            if (player == null || plugin == null || !plugin.CfgNutrition.Value)
                return "";

            if (!BonusTable.TryGet(preyPrefabHash, out CreatureBonus bonus))
                return "";
            if (bonus.Health <= 0 && bonus.Stamina <= 0)
                return "";

            ItemDrop? icon = FindIconItem(bonus);
            if (icon == null)
                return "";

            string token = icon.m_itemData.m_shared.m_name;                   // the item's name token
            Player.Food? mine = FindOurFood(player, token);
            // The cap multiplies one meal's bonus; a setting below 1 is raised to 1, so a slot
            // always holds at least one meal's worth.
            float cap = Mathf.Max(1f, plugin.CfgNutritionCap.Value);
            float burn = BurnTimeOf(bonus, plugin);

            if (mine == null)
            {
                ItemDrop.ItemData item = BuildFood(icon, bonus.Health, bonus.Stamina, burn);
                if (!player.EatFood(item))                                   // a free slot of its own; full means refused
                    return "";
            }
            else if (plugin.CfgNutritionStacking.Value)
            {
                ItemDrop.ItemData.SharedData shared = mine.m_item.m_shared;
                // Example: slot at 50 health, bonus 20, cap 3: Min(70, 60) gives 60, so further
                // meals of this prey add nothing until some is removed.
                shared.m_food        = Mathf.Min(shared.m_food        + bonus.Health,  bonus.Health  * cap);
                shared.m_foodStamina = Mathf.Min(shared.m_foodStamina + bonus.Stamina, bonus.Stamina * cap);
                // Burn time is replaced rather than extended, and the timer below restarts from
                // full on every stacked meal.
                shared.m_foodBurnTime = Mathf.Max(1f, burn);
                mine.m_time = shared.m_foodBurnTime;
                // Zero elapsed time with a forced update, so the changed numbers are applied
                // without running any timer down.
                player.UpdateFood(0f, forceUpdate: true);
            }
            else
                return "";
            // The logged total is the slot's current health after capping, which can be less than
            // the sum of meals.
            VorehallaPlugin.Trace($"[food] +{bonus.CreatureName}: {bonus.IconName} " +
                                 $"(+{bonus.Health:0.#} health, +{bonus.Stamina:0.#} stamina) " +
                                 $"-> total {Potency(player, token):0.#}");
            // The message names this meal's bonus, not the slot's total.
            return Describe(bonus);
        }

        // The message for the player, by which stats the meal raises.
        private static string Describe(CreatureBonus bonus)
        {
            // Add only calls this after ruling out a bonus where both stats are zero or less, so
            // one of the three messages always fits.
            if (bonus.Stamina <= 0) return L.Get("vorehalla_msg_food_health",  ("health",  bonus.Health .ToString("0.#")));
            if (bonus.Health  <= 0) return L.Get("vorehalla_msg_food_stamina", ("stamina", bonus.Stamina.ToString("0.#")));
            return                         L.Get("vorehalla_msg_food_both", ("health", bonus.Health.ToString("0.#")), ("stamina", bonus.Stamina.ToString("0.#")));
        }

        /// <summary>
        /// Takes away one meal's bonus whether or not stacking was on. Example: bonus 20, cap 3,
        /// four meals stacked to 60; three removals give 40, 20, 0 and the third deletes the slot.
        /// One stat can drop below zero while the other is still positive; the slot stays until
        /// both are at or below zero.
        /// </summary>
        public static void Remove(Player? player, int preyPrefabHash)    // called when that meal is spat out
        {
            VorehallaPlugin? plugin = VorehallaPlugin.Instance;
            if (player?.m_foods == null || plugin == null || !plugin.CfgNutrition.Value)
                return;

            if (!BonusTable.TryGet(preyPrefabHash, out CreatureBonus bonus))
                return;
            ItemDrop? icon = FindIconItem(bonus);
            if (icon == null)
                return;

            Player.Food? mine = FindOurFood(player, icon.m_itemData.m_shared.m_name);
            if (mine == null)
                return;

            ItemDrop.ItemData.SharedData shared = mine.m_item.m_shared;
            shared.m_food        -= bonus.Health;
            shared.m_foodStamina -= bonus.Stamina;

            if (shared.m_food <= 0f && shared.m_foodStamina <= 0f)
            {
                VorehallaPlugin.Trace($"[food] removed completely: {bonus.IconName}");
                // The slot is dropped from the list directly instead of being left to burn out.
                player.m_foods.Remove(mine);
            }
            else
            {
                VorehallaPlugin.Trace($"[food] -{bonus.CreatureName}: {shared.m_food:0.#} health left");
            }
            player.UpdateFood(0f, forceUpdate: true);
        }

        /// <summary>Keeps our food slots named by the caller burning at full time.</summary>
        public static void Sustain(Player? player, HashSet<string>? sustained)
        {
            // Each call resets the timers once, so a slot is held only while the caller keeps
            // calling this.
            if (player?.m_foods == null || sustained == null || sustained.Count == 0)
                return;

            foreach (Player.Food food in player.m_foods)
            {
                // Names are shared name tokens, the same ones CollectFoodNames gathers.
                if (!IsOurs(food) || !sustained.Contains(food.m_item.m_shared.m_name))
                    continue;
                food.m_time = food.m_item.m_shared.m_foodBurnTime;              // no drain for now
            }
        }

        /// <summary>Adds the name of the food made of this prey's bonus item.</summary>
        public static void CollectFoodNames(int preyPrefabHash, HashSet<string> into)
        {
            // Adds the token Add gives the slot, so a set built here matches what Sustain and
            // Restore test against.
            if (!BonusTable.TryGet(preyPrefabHash, out CreatureBonus bonus))
                return;

            ItemDrop? icon = FindIconItem(bonus);
            if (icon != null)
                into.Add(icon.m_itemData.m_shared.m_name);
        }

        /// <summary>The item a prey's meal is made of (0: the bonus table doesn't know the kind).</summary>
        public static int IconPrefabHash(int preyPrefabHash)
        {
            // Prey the bonus table doesn't know gives 0.
            return BonusTable.TryGet(preyPrefabHash, out CreatureBonus bonus) ? bonus.IconPrefabHash : 0;
        }

        /// <summary>Everything of our food still sitting in the player's slots.</summary>
        public static List<SavedFood> Snapshot(Player? player)
        {
            // Never null; a player without food slots gives an empty list.
            var list = new List<SavedFood>();
            if (player?.m_foods == null)
                return list;

            foreach (Player.Food food in player.m_foods)
            {
                if (!IsOurs(food))
                    continue;
                ItemDrop.ItemData.SharedData s = food.m_item.m_shared;
                // Icon stores the slot's name, which Restore hashes to find the item again.
                // BurnTime is the full burn time, not the time left.
                list.Add(new SavedFood { Icon = food.m_name, Health = s.m_food, Stamina = s.m_foodStamina, BurnTime = s.m_foodBurnTime });
            }
            return list;
        }

        /// <summary>Puts a snapshot back into the player's slots — replacing the item of a
        /// surviving slot, and adding a missing one only when it is sustained and a slot is free.</summary>
        public static void Restore(Player? player, List<SavedFood>? saved, HashSet<string>? sustained)
        {
            if (player?.m_foods == null || saved == null || saved.Count == 0)
                return;

            foreach (SavedFood s in saved)
            {
                // Entries without a name cannot be looked up and are skipped.
                if (string.IsNullOrEmpty(s.Icon))
                    continue;

                ItemDrop? icon = FindItem(s.Icon.GetStableHashCode());
                if (icon == null)
                {
                    VorehallaPlugin.Log.LogWarning($"Food: item '{s.Icon}' not found — food slot not restored.");
                    continue;
                }

                // Every entry gets a fresh item, so the restored numbers come from the snapshot
                // rather than from any item the slot already held.
                ItemDrop.ItemData item = BuildFood(icon, s.Health, s.Stamina, s.BurnTime);

                // A surviving slot is matched by its name alone, and only its item is swapped; its
                // remaining timer carries over.
                Player.Food? existing = FindByPrefabName(player, s.Icon);
                if (existing == null)
                {
                    // only a sustained food gets a new slot
                    if (sustained == null || !sustained.Contains(item.m_shared.m_name))
                        continue;
                    // Three slots are treated as full here.
                    if (player.m_foods.Count >= 3)
                    {
                        VorehallaPlugin.Log.LogWarning($"Food: no free slots — '{s.Icon}' not restored.");
                        continue;
                    }
                    // A newly added slot starts with its full burn time.
                    existing = new Player.Food { m_name = s.Icon, m_time = item.m_shared.m_foodBurnTime };
                    player.m_foods.Add(existing);
                }

                existing.m_item = item;
                // Example: a surviving timer of 500 against a burn time of 300 becomes 300; a
                // timer of 0 becomes 1.
                existing.m_time = Mathf.Clamp(existing.m_time, 1f, item.m_shared.m_foodBurnTime);
            }
            // One refresh after all entries have been applied.
            player.UpdateFood(0f, forceUpdate: true);
        }

        /// <summary>
        /// Returns the first slot with that name, or null.
        /// </summary>
        private static Player.Food? FindByPrefabName(Player player, string prefabName)
        {
            foreach (Player.Food food in player.m_foods)
                if (food.m_name == prefabName)
                    return food;
            return null;
        }

        private static float BurnTimeOf(CreatureBonus bonus, VorehallaPlugin plugin)
        {
            // The prey's own burn time wins when positive; otherwise the configured one applies.
            return bonus.BurnTime > 0f ? bonus.BurnTime : plugin.CfgNutritionBurnTime.Value;
        }

        public static bool IsOurs(Player.Food? food)
        {
            // Null-safe: a missing slot, item or custom data all count as not ours.
            return food?.m_item?.m_customData != null &&
                   food.m_item.m_customData.ContainsKey(Marker);
        }

        /// <summary>
        /// Returns the first marked slot with that token; Add's stacking keeps to one such slot per
        /// item.
        /// </summary>
        private static Player.Food? FindOurFood(Player player, string token)
        {
            if (player.m_foods == null) return null;
            foreach (Player.Food food in player.m_foods)
                if (IsOurs(food) && food.m_item.m_shared.m_name == token)
                    return food;
            return null;
        }

        private static float Potency(Player player, string token)
        {
            Player.Food? f = FindOurFood(player, token);
            // A slot that no longer exists reports 0.
            return f != null ? f.m_item.m_shared.m_food : 0f;
        }

        private static ItemDrop? FindIconItem(CreatureBonus bonus)
        {
            // The warning is logged on every failed lookup, not once.
            ItemDrop? icon = FindItem(bonus.IconPrefabHash);
            if (icon == null)
                VorehallaPlugin.Log.LogWarning($"Food: item '{bonus.IconPrefab}' for '{bonus.CreatureName}' not found — no bonus will apply.");
            return icon;
        }

        private static ItemDrop? FindItem(int prefabHash)
        {
            // The item database is asked first, and the network scene's prefabs only when that
            // finds nothing. The result is null unless an ItemDrop with item and shared data
            // exists.
            ObjectDB? db = ObjectDB.instance;
            GameObject? obj = db != null ? db.GetItemPrefab(prefabHash) : null;
            if (obj == null && ZNetScene.instance != null)
                obj = ZNetScene.instance.GetPrefab(prefabHash);
            ItemDrop? item = obj != null ? obj.GetComponent<ItemDrop>() : null;
            return item?.m_itemData?.m_shared != null ? item : null;
        }

        /// <summary>
        /// A food made of the icon item: a clone of the item with a copy of its shared data,
        /// set to the given numbers, so the source item keeps its own.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ShallowCopy =
            typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        private static ItemDrop.ItemData BuildFood(ItemDrop source, float health, float stamina, float burnTime)
        {
            // The clone is what gets eaten or put in a slot; the source prefab's item is never
            // handed out.
            ItemDrop.ItemData food = source.m_itemData.Clone();
            // A missing drop prefab is filled in with the source's object.
            if (food.m_dropPrefab == null)
                food.m_dropPrefab = source.gameObject;

            // MemberwiseClone is shallow: value fields such as the food numbers become
            // independent, while reference fields in the shared data still point at the source's
            // objects.
            ItemDrop.ItemData.SharedData? shared = ShallowCopy?.Invoke(source.m_itemData.m_shared, null)
                                                   as ItemDrop.ItemData.SharedData;
            if (shared != null)
                food.m_shared = shared;        // a copy: the source instance keeps its own numbers

            food.m_shared.m_food        = health;
            food.m_shared.m_foodStamina = stamina;
            food.m_shared.m_foodEitr    = 0f;
            // A burn time of 0 or less becomes 1.
            food.m_shared.m_foodBurnTime = Mathf.Max(1f, burnTime);
            food.m_shared.m_itemType    = ItemDrop.ItemData.ItemType.Consumable;
            food.m_customData[Marker] = "1";   // marks the food as ours
            return food;
        }

        /// <summary>One of our foods, as a snapshot remembers it.</summary>
        internal struct SavedFood
        {
            public string Icon;   // prefab name of the item the meal is made of
            public float  Health;
            public float  Stamina;
            /// <summary>
            /// The full burn time the meal was built with; Restore uses it as the upper limit for
            /// the slot's timer.
            /// </summary>
            public float  BurnTime;
        }
    }
}
