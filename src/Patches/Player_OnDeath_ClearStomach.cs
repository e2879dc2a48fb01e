/*
 * When a player dies, its VoreStomach, if it has one, is told to clear itself.
 */
using HarmonyLib;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class Player_OnDeath_ClearStomach
    {
        private static void Postfix(Player __instance)
        {
            __instance.GetComponent<VoreStomach>()?.ClearOnDeath();
        }
    }
}
