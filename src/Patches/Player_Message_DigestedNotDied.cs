using HarmonyLib;
using UnityEngine;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    // Shows a digestion message instead of "You have died" when the character died inside a predator.
    [HarmonyPatch(typeof(Player), nameof(Player.Message))]
    internal static class Player_Message_DigestedNotDied
    {
        // The game message to replace.
        private const string Died = "$msg_youdied";

        private static void Prefix(Player __instance, MessageHud.MessageType type, ref string msg)
        {
            // Only the centre-screen death text is replaced; every other message passes through.
            if (type != MessageHud.MessageType.Center) return;
            if (msg != Died) return;
            // Other players' messages are left as they are.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            // Only a death inside a predator's stomach gets the replacement.
            if (VoreStomachRoom.Predator == ZDOID.None) return;
            var stomach = __instance.GetComponent<VoreStomach>();
            // Without a stomach component, the non-female form is used.
            msg = L.Gendered("vorehalla_msg_digested", stomach != null && stomach.Female);
        }
    }
}
