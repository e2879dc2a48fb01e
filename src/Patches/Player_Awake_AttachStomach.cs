/*
 * On every Player Awake, the mod's vore components are added to the player object and an RPC
 * handler is registered on its network view.
 */
using HarmonyLib;
using UnityEngine;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    internal static class Player_Awake_AttachStomach
    {
        private static void Postfix(Player __instance)
        {
            // Each component is added only if absent, so a repeated Awake never stacks duplicates.
            if (__instance.GetComponent<VoreSync>() == null)
                __instance.gameObject.AddComponent<VoreSync>();
            if (__instance.GetComponent<VoreGrabAnimation>() == null)
                __instance.gameObject.AddComponent<VoreGrabAnimation>();
            if (__instance.GetComponent<VoreStomach>() == null)
                __instance.gameObject.AddComponent<VoreStomach>();
            if (__instance.GetComponent<VoreBelly>() == null)
                __instance.gameObject.AddComponent<VoreBelly>();
            if (__instance.GetComponent<VoreBellyStroke>() == null)
                __instance.gameObject.AddComponent<VoreBellyStroke>();
            if (__instance.GetComponent<VorePairStroke>() == null)
                __instance.gameObject.AddComponent<VorePairStroke>();
            if (__instance.GetComponent<VoreGut>() == null)
                __instance.gameObject.AddComponent<VoreGut>();
            // Registered on every player instance, not only on the local one.
            var view = __instance.GetComponent<ZNetView>();
            // The handler ignores the sender and passes this player, the predator ZDOID and the
            // int move on to VorekyrieSwallow.Swallowed. A player without a ZNetView gets no
            // handler.
            if (view != null)
                view.Register<ZDOID, int>("VH_Swallowed",
                    (sender, predator, move) => VorekyrieSwallow.Swallowed(__instance, predator, move));
        }
    }
}
