using HarmonyLib;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    internal static class VoreWarmth
    {
        /// <summary>
        /// True only when a stomach room exists and the local player stands inside it.
        /// </summary>
        internal static bool Inside()
        {
            if (!VoreStomachRoom.Exists) return false;
            var player = Player.m_localPlayer;
            return player != null && VoreStomachRoom.IsInside(player.transform.position);
        }
    }

    /// <summary>The stomach is warm. Force the answer only when it would be yes — outside the room this
    /// changes nothing, and what vanilla decides there stands.</summary>
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsCold))]
    internal static class EnvMan_IsCold_Warm
    {
        private static void Postfix(ref bool __result)
        {
            // A false answer is never turned true. IsFreezing below follows the same rule.
            if (__result && VoreWarmth.Inside()) __result = false;
        }
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsFreezing))]
    internal static class EnvMan_IsFreezing_Warm
    {
        private static void Postfix(ref bool __result)
        {
            if (__result && VoreWarmth.Inside()) __result = false;
        }
    }
}
