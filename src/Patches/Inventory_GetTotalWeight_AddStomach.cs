using HarmonyLib;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    // Carry weight picks up the stomach load (mod setting).
    // Every caller of GetTotalWeight on the local player's inventory gets the stomach load.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetTotalWeight))]
    internal static class Inventory_GetTotalWeight_AddStomach
    {
        private static void Postfix(Inventory __instance, ref float __result)
        {
            var plugin = VorehallaPlugin.Instance;
            if (plugin == null || !plugin.CfgWeightAffectsCarry.Value) return;
            var player = Player.m_localPlayer;
            // Only the local player's inventory gets the stomach load. Chests and other
            // inventories report their own weight.
            if (player == null || __instance != player.GetInventory()) return;
            var stomach = player.GetComponent<VoreStomach>();
            // An empty stomach adds nothing.
            if (stomach == null || stomach.Count == 0) return;
            __result += stomach.TotalWeight;
        }
    }
}
