using System;
using System.Collections.Generic;
using UnityEngine;

namespace Vorehalla.Core
{
    /// The wild-predator framework. A prefab gains a stomach + vore moves by carrying a
    /// small marker component (e.g. <see cref="LoxStomach"/>); <see cref="Register"/> walks the
    /// known creature prefabs once the ZNetScene is up and puts that behaviour on the matching
    /// ones — the same marker-based, name-agnostic approach used for POI mobs.
    internal static class Predators
    {
        /// Character.Faction value of "Predator" (extends vanilla's 0..7 enum).
        public const Character.Faction Predator = (Character.Faction)100;

        /// <summary>
        /// False for null as well as for any character whose faction was never set to the Predator
        /// value.
        /// </summary>
        public static bool IsPredator(Character who)
            => who != null && who.m_faction == Predator;

        // Prefab name -> marker type. Add a creature by adding its "<Name>Stomach" class, then a row here.
        private static readonly Dictionary<string, Type> Kinds = new Dictionary<string, Type>
        {
            { "Lox", typeof(LoxStomach) },
            { "Bjorn", typeof(BearStomach) },
            { "Unbjorn", typeof(UnbjornStomach) },
            { "Wolf", typeof(WolfStomach) },
            { "Eikthyr", typeof(EikthyrStomach) },
            { "Troll", typeof(TrollStomach) },
            { "Blob", typeof(BlobGreenStomach) },
            { "BlobElite", typeof(BlobEliteStomach) },
            { "BlobTar", typeof(BlobTarStomach) },
            { "Fenring", typeof(FenringStomach) },
            { "Fenring_Cultist_Hildir", typeof(GeirrhafaStomach) },
            { "Fenring_Cultist", typeof(CultistStomach) },
            { "GoblinBrute", typeof(BruteStomach) },
            { "GoblinBrute_Hildir", typeof(ThungrStomach) },
            { "FallenValkyrie", typeof(FallenValkyrieStomach) },
            { "Bonemass", typeof(BonemassStomach) },
            { "Dragon", typeof(ModerStomach) },
            { "SeekerQueen", typeof(SeekerQueenStomach) },
            { "Serpent", typeof(SerpentStomach) },
            { "BonemawSerpent", typeof(BonemawStomach) },
            { "DeepTerror", typeof(DeepTerrorStomach) },
            { "MistSerpent", typeof(MistSerpentStomach) },
            { "Draugr", typeof(DraugrCommonStomach) },
            { "Draugr_sleeping", typeof(DraugrCommonStomach) },
            { "Draugr_Elite", typeof(DraugrEliteStomach) },
            { "Draugr_Elite_sleeping", typeof(DraugrEliteStomach) },
            { "SeekerBrute", typeof(SeekerStomach) },
            { "Asksvin", typeof(AsksvinStomach) },
            { "Moose", typeof(MooseStomach) },
            { "TrollFrost", typeof(TrollFrostStomach) },
            { "Fader", typeof(FaderStomach) },
        };

        public static void Register(ZNetScene scene)
        {
            // Kinds is walked in full on every call, so each row costs one prefab lookup even when
            // re-registering.
            if (scene == null) return;
            int added = 0;
            foreach (KeyValuePair<string, Type> kv in Kinds)
            {
                GameObject prefab = scene.GetPrefab(kv.Key);
                if (prefab == null)
                {
                    VorehallaPlugin.Log.LogWarning($"Predators: prefab '{kv.Key}' not found in scene.");
                    continue;
                }
                // A prefab that already has a stomach is skipped whole, so a second Register on
                // the same scene adds no duplicate stomach, VoreSync or move, and does not run
                // Prepare again.
                if (prefab.GetComponent<PredatorStomach>() != null) continue; // already wired (re-register)
                // The cast holds only while every type in Kinds derives from PredatorStomach; any
                // other type throws here.
                var stomach = (PredatorStomach)prefab.AddComponent(kv.Value);
                added++;
                if (prefab.GetComponent<VoreSync>() == null) prefab.AddComponent<VoreSync>(); // replicate its state to clients
                // A distinctive move of its own beyond the shared gulp/hug (e.g. Fader's summon):
                // give it to this species instead of to every stomach's predators.
                foreach (Type own in stomach.OwnMoves ?? new Type[0])
                {
                    // Null entries are ignored, and a move the prefab already carries is not added
                    // twice.
                    if (own == null || prefab.GetComponent(own) != null) continue;
                    prefab.AddComponent(own);
                    VorehallaPlugin.Log.LogInfo($"Predators: '{kv.Key}' got its own move {own.Name}.");
                }
                // Runs after the moves are attached and before Disarm, the group and the faction
                // change, so it sees the prefab with its new components but its original damage.
                stomach.Prepare(prefab, scene); // e.g. build a generated form of this prey
                if (stomach.SwallowHarmless)
                    Disarm(prefab, stomach, kv.Key);
                Character character = prefab.GetComponent<Character>();
                // The group is rewritten only when the stomach names one and it differs; an empty
                // Group keeps the prefab's own band.
                if (!string.IsNullOrEmpty(stomach.Group) && character != null && character.m_group != stomach.Group)
                {
                    VorehallaPlugin.Log.LogInfo($"Predators: '{kv.Key}' changed group '{(string.IsNullOrEmpty(character.m_group) ? "none" : character.m_group)}' -> '{stomach.Group}'.");
                    character.m_group = stomach.Group; // belongs to another band -> fights it
                }
                if (stomach.Faction.HasValue && character != null)
                {
                    VorehallaPlugin.Log.LogInfo($"Predators: '{kv.Key}' changed faction {character.m_faction} -> {stomach.Faction.Value}.");
                    character.m_faction = stomach.Faction.Value;
                }
                VorehallaPlugin.Log.LogInfo($"Predators: '{kv.Key}' got {kv.Value.Name}.");
            }
            // Counts only prefabs wired by this call, so a re-register that finds everything
            // already set up logs nothing here.
            if (added > 0)
                VorehallaPlugin.Log.LogInfo($"Predators: set up {added} of {Kinds.Count}.");
        }

        // Clear the attack damage of EVERY item (weapon or equipment - worn gear can carry an attack)
        // bearing the stomach's swallow animation, so the predator deals no harm during the
        // gulp. Damage-only edit - no change to the swing, sound, VFX or cooldown. Runs once at
        // registration on the prefab's own damage data.
        private static void Disarm(GameObject prefab, PredatorStomach stomach, string who)
        {
            // The edit goes into the item prefabs' shared data, so every character carrying the
            // same item prefab loses that attack's damage too.
            Humanoid h = prefab.GetComponent<Humanoid>();
            // Without a Humanoid or an animation name there is nothing to match, and nothing is
            // logged.
            if (h == null || string.IsNullOrEmpty(stomach.SwallowAnimation)) return;
            // Raised inside Bare for each item whose damage was cleared.
            int touched = 0;
            BareAll(h.m_defaultItems);
            BareAll(h.m_randomWeapon);            // most creatures wield their weapon at random
            if (h.m_randomSets != null) foreach (Humanoid.ItemSet set in h.m_randomSets) if (set != null) BareAll(set.m_items);
            if (h.m_unarmedWeapon != null) Bare(h.m_unarmedWeapon.gameObject); // bare-handed attack
            VorehallaPlugin.Log.LogInfo(touched > 0
                ? $"Predators: '{who}' swallow '{stomach.SwallowAnimation}' disarmed — items {touched}."
                : $"Predators: '{who}' has no item with attack '{stomach.SwallowAnimation}' — damage not stripped.");

            void Bare(GameObject item)
            {
                // An item with no ItemDrop, or no item data, gives null and is left alone.
                ItemDrop.ItemData.SharedData shared = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared == null || shared.m_attack == null) return;
                // Strip only THE swallow attack (by its animation name) - the other hand weapon
                // keeps its own damage. m_damages are per-swing totals; leave m_attack as it is.
                if (shared.m_attack.m_attackAnimation != stomach.SwallowAnimation) return;
                // default zeroes every damage field at once, for level one and for each further
                // level.
                shared.m_damages = default;
                shared.m_damagesPerLevel = default;
                touched++;
            }

            void BareAll(GameObject[] items)
            {
                if (items == null) return;
                foreach (GameObject item in items) Bare(item);
            }
        }
    }
}
