using HarmonyLib;
using UnityEngine;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    // Each digested creature's borrowed level is added to that skill's level for everything that asks.
    // Capped at 100 like the player's own.
    [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillLevel))]
    internal static class Skills_GetSkillLevel_AddBorrowed
    {
        private static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            // None is not a real skill and gets no share.
            if (skillType == Skills.SkillType.None) return;
            var player = Player.m_localPlayer;
            // Only the local player's skills.
            if (player == null || __instance != player.GetSkills()) return;
            var share = VoreBorrowedSkills.Level(skillType);
            if (share <= 0f) return;
            // The sum is capped at 100 and then floored, e.g. 37 + 12.6 = 49.6 becomes 49, and 95
            // + 10 becomes 100.
            __result = Mathf.Floor(Mathf.Min(100f, __result + share));   // matches the vanilla integer level sheet
        }
    }
}
