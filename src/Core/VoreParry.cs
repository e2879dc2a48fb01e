using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// Shield answers: a block turns the blow aside, and a block landing inside the
    /// timing window is a parry — the blocker gets the perfect block effects and skill,
    /// and the attacker is staggered and stunned.
    /// </summary>
    internal static class VoreParry
    {
        /// <summary>Seconds on the block timer within which a block counts as a parry.</summary>
        public static float Window = 0.25f;

        /// <summary>How long a parry stuns the attacker.</summary>
        public static float StunTime = 1.5f;

        private static readonly Dictionary<ZDOID, float> _stunned = new Dictionary<ZDOID, float>();

        public enum Guard { None, Block, Parry }

        /// <summary>What blocking says about a blow arriving along this direction — None
        /// when the shield isn't up, the blow comes from behind, nothing is worn that can
        /// block, or the body has no stamina left to hold it up.</summary>
        public static Guard Of(Character? who, Vector3 blow)
        {
            if (!(who is Humanoid guard)) return Guard.None;
            bool speak = who == Player.m_localPlayer;      // the verdict is traced once, by its owner
            if (!guard.IsBlocking()) return Guard.None;
            float facing = Vector3.Dot(blow, guard.transform.forward);
            // A blow travelling the same way the guard faces comes from behind, so only a positive
            // dot fails; a blow from straight to the side (dot 0) can still be blocked.
            if (facing > 0f)
            {
                if (speak) VorehallaPlugin.Trace($"[shield] hit from behind: dot {facing:0.##} (blow {blow}, " +
                                                 $"facing {guard.transform.forward})");
                return Guard.None;
            }
            ItemDrop.ItemData? shield = guard.GetCurrentBlocker();
            if (shield == null) { if (speak) VorehallaPlugin.Trace("[shield] nothing to block with: no blocking item"); return Guard.None; }
            if (!guard.HaveStamina()) { if (speak) VorehallaPlugin.Trace("[shield] no stamina to hold it"); return Guard.None; }
            // A timer of -1 never counts as a parry, and neither does a shield whose timing bonus
            // is 1 or less. With Window 0.25, a timer of 0.1 parries and 0.3 only blocks.
            bool parry = shield.m_shared.m_timedBlockBonus > 1f && guard.m_blockTimer != -1f &&
                         guard.m_blockTimer < Window;
            if (speak) VorehallaPlugin.Trace($"[shield] {(parry ? "PARRIED" : "blocked with shield")}: " +
                                             $"'{shield.m_shared.m_name}', timing bonus {shield.m_shared.m_timedBlockBonus:0.##}, " +
                                             $"timer {guard.m_blockTimer:0.###} within window {Window:0.##}");
            return parry ? Guard.Parry : Guard.Block;
        }

        // The shield's own cues.
        public static void Clang(Character? who, Vector3 at)
        {
            var blocker = who is Humanoid g ? g.GetCurrentBlocker() : null;
            blocker?.m_shared.m_blockEffect.Create(at, Quaternion.identity);
        }

        public static void Reward(Character? who, Character? attacker, Vector3 blow, Vector3 at)
        {
            if (!(who is Humanoid guard)) return;
            ItemDrop.ItemData? shield = guard.GetCurrentBlocker();
            shield?.m_shared.m_blockEffect.Create(at, Quaternion.identity);
            guard.m_perfectBlockEffect.Create(at, Quaternion.identity);
            guard.RaiseSkill(Skills.SkillType.Blocking, 2f);
            // The blocker's effects and skill gain still apply when there is no attacker.
            if (attacker == null) return;
            // The stagger runs along the reversed blow, back toward where the blow came from.
            if (attacker.m_staggerWhenBlocked) attacker.Stagger(-blow);
            Stun(attacker, StunTime);
        }

        /// <summary>Stuns a body for the given seconds, keyed by its ZDOID.</summary>
        public static void Stun(Character? who, float seconds)
        {
            ZDOID id = Id(who);
            if (id == ZDOID.None || seconds <= 0f) return;
            // A new stun replaces the old end time rather than adding to it.
            _stunned[id] = Time.time + seconds;
            // Pruning only drops expired entries, so if more than 32 stuns are live at once the
            // table keeps growing. Between prunes, Stunned clears each entry lazily.
            if (_stunned.Count > 32)                       // a long session of strangers: bin the expired
            {
                // The keys are copied to a list first because removing from a Dictionary while
                // enumerating it throws.
                var gone = _stunned.Where(p => p.Value < Time.time).Select(p => p.Key).ToList();
                foreach (ZDOID g in gone) _stunned.Remove(g);
            }
        }

        /// <summary>Reports — and clears once expired — whether this body is stunned.</summary>
        public static bool Stunned(Character? who)
        {
            if (who == null) return false;
            if (who.IsStaggering()) return true;            // the game's own stagger needs no second timer
            ZDOID id = Id(who);
            if (id == ZDOID.None || !_stunned.TryGetValue(id, out float until)) return false;
            if (Time.time < until) return true;
            _stunned.Remove(id);
            return false;
        }

        private static ZDOID Id(Character? who)
        {
            var view = who != null ? who.GetComponent<ZNetView>() : null;
            // Bodies without a valid ZDO get ZDOID.None, so Stun skips them and only their own
            // stagger makes them count as stunned.
            return view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
        }
    }
}
