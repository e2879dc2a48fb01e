using HarmonyLib;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    // The stomach's contents are restored when the character spawns; for the local player the result is logged.
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class Player_OnSpawned_RestoreStomach
    {
        private static void Postfix(Player __instance)
        {
            var stomach = __instance.GetComponent<VoreStomach>();
            if (stomach == null) return;
            // Restored for every spawning player. Only a local, non-empty result is logged, e.g.
            // "Stomach on spawn: 2 creatures, volume 1.5, weight 12.3".
            stomach.RestoreOnSpawn();
            if (__instance == Player.m_localPlayer && stomach.Count > 0)
                VorehallaPlugin.Log.LogInfo(
                    string.Format("Stomach on spawn: {0} creatures, ", stomach.Count) +
                    string.Format("volume {0:0.##}, weight {1:0.#}", stomach.TotalVolume, stomach.TotalWeight));
        }
    }
}
