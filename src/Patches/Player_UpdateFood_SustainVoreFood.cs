using HarmonyLib;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    /// <summary>
    /// Creatures in the stomach keep feeding the carrier: before the food update runs, the stomach's
    /// sustained foods are applied while at least one creature is inside.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
    internal static class Player_UpdateFood_SustainVoreFood
    {
        /// <summary>
        /// Prefix, so the sustained foods are applied before the game's food update runs. An empty
        /// stomach sustains nothing.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            var stomach = __instance.GetComponent<VoreStomach>();
            if (stomach == null || stomach.Count == 0) return;
            VoreNutrition.Sustain(__instance, stomach.SustainedFoods);
        }
    }
}
