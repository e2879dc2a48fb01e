/*
 * After damage lands, the struck character's charge attack and swallow components, if it has them,
 * are handed the attacker.
 */
using HarmonyLib;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    // Hitting a creature provokes its charge attack and swallow against the attacker.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Character_Damage_Provoke
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null) return;
            var attacker = hit.GetAttacker();
            // A hit whose GetAttacker returns null provokes nothing.
            if (attacker == null) return;
            __instance.GetComponent<ChargeAttack>()?.Provoked(attacker);
            __instance.GetComponent<VorekyrieSwallow>()?.Provoked(attacker);
        }
    }
}
