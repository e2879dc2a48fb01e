/*
 * Sets up the Moder as a predator that swallows with a bite but does not digest, and finds which
 * attack animation counts as that bite. Prepare searches the prefab's Humanoid weapons, in order
 * default items, random weapon, random sets, then unarmed weapon, and stores the first bite-like
 * animation in the static Bite, shared by all instances; Choose later hands Bite and BiteChance to
 * AttackFavour.
 */
using System;
using UnityEngine;
using Vorehalla.Data;

namespace Vorehalla.Core
{
    internal sealed class ModerStomach : PredatorStomach
    {
        public override string Title => "Moder";
        public override bool Female => true;
        public override string SwallowAnimation => Bite;
        public override Character.Faction? Faction => null; // no faction of her own

        /// <summary>
        /// Fits only prey of volume 8 or less, with no cap on total load.
        /// </summary>
        public override bool Fits(float volume) => volume <= MaxPrey;
        public override float MaxPrey => 8f;
        public override float MaxLoad => float.MaxValue; // no load limit
        public override float EscapeShare => 0.05f;
        public override float FrostDose => 3f;
        public override bool Digests => false;

        // The bite is identified from the prefab's own weapons.
        public override void Prepare(GameObject prefab, ZNetScene scene) => Find(prefab);

        // Cold and blue-lit, with icy water, a quarter turn off her front.
        public override VoreStomachRoom.Style Style => new VoreStomachRoom.Style
        {
            Turn = 90f,
            Tint = new UnityEngine.Color(0.30f, 0f, 0.80f),
            WaterTint = new UnityEngine.Color(0.35f, 0.88f, 1f),
            WaterDepth = 0.5f,
            Ambient = new UnityEngine.Color(0.18f, 0.52f, 0.95f),
            Sun = new UnityEngine.Color(0.14f, 0.34f, 0.62f),
            LightColor = new UnityEngine.Color(0.55f, 0.88f, 1f),
        };

        private static void Find(GameObject prefab)
        {
            Humanoid h = prefab.GetComponent<Humanoid>();
            if (h == null)
            {
                VorehallaPlugin.Log.LogWarning("Moder: Humanoid not found — bite not identified.");
                return;
            }
            // The ?? chain stops at the first source that yields a name, so a default item wins
            // over any later match.
            string pick = Look(h.m_defaultItems)
                ?? Look(h.m_randomWeapon)
                ?? LookSets(h)
                ?? Look(h.m_unarmedWeapon != null ? new[] { h.m_unarmedWeapon.gameObject } : null);
            // On failure Bite keeps its earlier value, empty unless set before.
            if (string.IsNullOrEmpty(pick))
            {
                VorehallaPlugin.Log.LogWarning("Moder: no bite found in her weapons — nothing to swallow with. Name can be set manually: vorehalla_moder_bite <animation>.");
                return;
            }
            Bite = pick;
            VorehallaPlugin.Log.LogInfo("Moder: bite identified — animation '" + Bite + "', share " + BiteChance.ToString("P0") + ".");
        }

        private static readonly string[] Words = { "bite", "укус" };

        /// <summary>
        /// Returns the match from the first random set that has one; null sets are skipped.
        /// </summary>
        private static string LookSets(Humanoid humanoid)
        {
            if (humanoid.m_randomSets == null) return null;
            foreach (Humanoid.ItemSet set in humanoid.m_randomSets)
            {
                string pick = set == null ? null : Look(set.m_items);
                if (pick != null) return pick;
            }
            return null;
        }

        /// <summary>
        /// Returns the attack animation of the first item whose object name or animation name
        /// contains any entry of Words, ignoring case; items lacking an ItemDrop, item data, shared
        /// data, attack or animation name are skipped.
        /// </summary>
        private static string Look(GameObject[] items)
        {
            if (items == null) return null;
            foreach (GameObject obj in items)
            {
                ItemDrop.ItemData.SharedData shared = obj == null ? null : obj.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                Attack attack = shared == null ? null : shared.m_attack;
                if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) continue;
                foreach (string word in Words)
                {
                    bool named = obj.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
                    bool animated = attack.m_attackAnimation.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (named || animated) return attack.m_attackAnimation;
                }
            }
            return null;
        }

        // The bite is preferred only with this chance, not always.
        public static string Bite = "";
        public static float BiteChance = 0.9f;

        public static void Choose(Humanoid who) => AttackFavour.Prefer(who, Bite, BiteChance);
    }
}
