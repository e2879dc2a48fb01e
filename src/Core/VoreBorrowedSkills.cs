using System.Collections.Generic;
using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// Skills borrowed from the people one holds. A player swallowed by another player lays
    /// its skill levels out on its own network record; the local player, while digesting its
    /// guests, takes a share of whatever the best of them stands above it.
    /// </summary>
    internal static class VoreBorrowedSkills
    {
        /// <summary>The key on a player's record that holds the levels it offers.</summary>
        public const string LevelsKey = "VH_lent";

        public static bool Enabled = true;
        /// <summary>The share of another's level taken at full digestion pace.</summary>
        public static float Share = 0.75f;

        /// <summary>
        /// How much of another's level the local player takes right now: Share, scaled by the
        /// pace it digests at against its full pace. Nothing while off or not digesting.
        /// </summary>
        public static float Fraction
        {
            get
            {
                var stomach = Mine;
                if (!Enabled || stomach == null || !stomach.Digests) return 0f;
                var full = stomach.Ceiling;
                // Example: Share 0.75 at half the full pace gives 0.375. A ceiling of zero or less
                // lends nothing instead of being divided by.
                return full > 0f ? Share * stomach.PaceNow / full : 0f;
            }
        }

        /// <summary>Per skill, how far the best of the guests stands above the local player.</summary>
        public static IEnumerable<KeyValuePair<Skills.SkillType, float>> Raw => Spread();

        /// <summary>The whole levels lent to this skill now: the spread times the fraction.</summary>
        public static float Level(Skills.SkillType skill)
        {
            var f = Fraction;
            // A spread of 10 at fraction 0.375 lends 3.75, floored to 3 whole levels.
            return f > 0f && Spread().TryGetValue(skill, out var raw) ? Mathf.Floor(raw * f) : 0f;
        }

        /// <summary>All the levels lent now, summed.</summary>
        public static float Total
        {
            get
            {
                var f = Fraction;
                float sum = 0f;
                if (f <= 0f) return sum;
                // Each skill is floored before summing, so Total equals the sum of Level over all
                // skills. Spreads of 3.75 and 2.5 give 5, not 6.
                foreach (var kv in Spread()) sum += Mathf.Floor(kv.Value * f);
                return sum;
            }
        }

        /// <summary>A player arriving inside another player lays its levels out for the holder.</summary>
        public static void Offer(Player player, ZDOID predator)
        {
            if (player == null || !(VoreHost.For(predator) is VoreStomach)) return;
            var view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;

            var levels = Levels(player);
            var pkg = new ZPackage();
            // Spread reads this layout back: a count, then per skill its int id and float level.
            pkg.Write(levels.Count);
            foreach (var kv in levels)
            {
                pkg.Write((int)kv.Key);
                pkg.Write(kv.Value);
            }
            view.GetZDO().Set(LevelsKey, pkg.GetArray());
            VorehallaPlugin.Trace($"[borrow] {player.GetPlayerName()} offers {levels.Count} skills to {predator}");
        }

        /// <summary>A player leaving a stomach takes its levels back.</summary>
        public static void Withdraw(Player player)
        {
            var view = player != null ? player.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            // Spread skips an empty array, so a withdrawn guest lends nothing.
            view.GetZDO().Set(LevelsKey, new byte[0]);
        }

        static VoreStomach Mine =>
            Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<VoreStomach>() : null;

        // The stored levels, read past GetSkillLevel so that nothing borrowed is counted.
        static Dictionary<Skills.SkillType, float> Levels(Player player)
        {
            var levels = new Dictionary<Skills.SkillType, float>();
            foreach (var skill in player.GetSkills().GetSkillList())
                levels[skill.m_info.m_skill] = skill.m_level;
            return levels;
        }

        static Dictionary<Skills.SkillType, float> Spread()
        {
            var spread = new Dictionary<Skills.SkillType, float>();
            var stomach = Mine;
            if (stomach == null || stomach.Guests == 0 || ZDOMan.instance == null) return spread;

            // Compared with the stored levels, not the boosted ones, so what is already borrowed
            // doesn't shrink the spread.
            var own = Levels(Player.m_localPlayer);
            foreach (var id in stomach.GuestIds)
            {
                var bytes = ZDOMan.instance.GetZDO(id)?.GetByteArray(LevelsKey);
                if (bytes == null || bytes.Length == 0) continue;
                var pkg = new ZPackage(bytes);
                for (int i = pkg.ReadInt(); i > 0; i--)
                {
                    var skill = (Skills.SkillType)pkg.ReadInt();
                    // A skill the local player lacks leaves mine at 0, so the guest's whole level
                    // counts.
                    own.TryGetValue(skill, out var mine);
                    var above = pkg.ReadSingle() - mine;
                    // Guests don't add up. Per skill only the largest margin over the local player
                    // is kept, so guests at 30 and 25 over a local 20 lend from 10, not 15.
                    if (above > 0f && (!spread.TryGetValue(skill, out var best) || above > best))
                        spread[skill] = above;
                }
            }
            return spread;
        }
    }
}
