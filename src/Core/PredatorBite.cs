using UnityEngine;
using HarmonyLib;
using Vorehalla.Data;

namespace Vorehalla.Core
{
    internal static class PredatorBite
    {
        /// <summary>
        /// Reads Humanoid's private fields by name. The strings must match the game's field names.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> PreviousAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_previousAttack");

        // How much of a bite still lands when it's caught on a shield.
        public static float BlockedShare = 0.5f;

        // proceed: whether the game should carry on and do its normal attack.
        // Returns true if the hit was intercepted.
        public static bool Intercept(Character victim, HitData hit, out bool proceed)
        {
            // Every early false return below leaves proceed true, so the game's own attack goes
            // ahead untouched.
            proceed = true;
            if (victim == null || victim.IsDead()) return false;
            Character attacker = hit.GetAttacker();
            if (attacker == null) return false;

            PredatorStomach stomach = attacker.GetComponent<PredatorStomach>();
            if (stomach == null || !stomach.enabled || string.IsNullOrEmpty(stomach.SwallowAnimation)) return false;
            // A predator that is itself swallowed doesn't swallow.
            if (VoreStomachRoom.Swallowed(attacker.transform.position)) return false; // inside ourselves

            // Only a bite is a bite; a swing or a stone is just damage.
            if (!Biting(attacker, stomach)) return false;

            // A tame predator doesn't eat the player.
            if (attacker.IsTamed() && victim.IsPlayer()) return false;

            // A player in debug-fly or ghost mode is not really there (see Unseen).
            if (Unseen.Is(victim)) return false;

            // The direction of the bite, along the ground.
            Vector3 from = victim.transform.position - attacker.transform.position;
            from.y = 0f;

            // A predator with hands catches the player, or any prey it could eat, in its grip.
            BruteGrab grasp = attacker.GetComponent<BruteGrab>();
            // The grab is tried before parry and block, so a grab can't be parried.
            if (grasp != null)
            {
                bool fits = stomach.Edible(victim, out CreatureInfo caught);
                // Players are caught whether or not they fit. Other prey must be Edible.
                if ((victim.IsPlayer() || fits) && grasp.Catch(victim))
                {
                    VorehallaPlugin.Log.LogInfo(stomach.Title + ": " + (victim.IsPlayer() ? "the player" : caught?.Prefab ?? victim.name) + " caught in hand.");
                    proceed = false;
                    return true;
                }
            }

            switch (VoreParry.Of(victim, from.normalized))
            {
                case VoreParry.Guard.Parry:
                    VoreParry.Reward(victim, attacker, from.normalized, hit.m_point);
                    VorehallaPlugin.Trace("[" + stomach.Title + "] bite parried: no damage, no prey");
                    proceed = false;
                    return true;
                case VoreParry.Guard.Block:
                    // Clamped to 0..1. With 0.5, a 40-damage bite lands as 20.
                    hit.ApplyModifier(Mathf.Clamp01(BlockedShare));
                    hit.m_blockable = false; // already reduced — no need for the game to discount it again
                    VorehallaPlugin.Trace("[" + stomach.Title + "] bite blocked with shield: half damage");
                    // Intercepted but proceed stays true: the reduced hit lands, and a blocked
                    // bite never swallows.
                    return true;
            }

            // Prey that doesn't fit just takes the bite; the player always fits.
            if (!stomach.Edible(victim, out CreatureInfo prey) && !victim.IsPlayer())
            {
                VorehallaPlugin.Trace("[" + stomach.Title + "] prey doesn't fit — plain bite");
                return true;
            }
            // A refused swallow (fleeing, no room) still lands as plain damage, since proceed is
            // still true.
            if (!stomach.Take(victim)) return true;

            VorehallaPlugin.Log.LogInfo(stomach.Title + ": swallowed " + (victim.IsPlayer() ? "the player" : prey?.Prefab ?? victim.name) + " with a bite.");
            proceed = false;
            return true;
        }

        // Whether the attack in play is the one the stomach swallows with.
        private static bool Biting(Character attacker, PredatorStomach stomach)
        {
            var humanoid = attacker as Humanoid;
            if (humanoid == null) return false;
            // When there is no current attack, the previous one is checked instead.
            Attack attack = CurrentAttack(humanoid) ?? PreviousAttack(humanoid);
            return stomach.IsSwallow(attack);
        }
    }
}
