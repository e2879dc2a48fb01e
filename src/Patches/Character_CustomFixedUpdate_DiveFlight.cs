using HarmonyLib;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    // The dive: while diving, the creature's animation is kept in flight at the dive speed.
    [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
    internal static class Character_CustomFixedUpdate_DiveFlight
    {
        /// <summary>
        /// Postfix, so these values overwrite what the game set this update; when not diving, or
        /// without the sync component, the game's own values stand.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (__instance == null) return;
            var swallow = __instance.GetComponent<VorekyrieSwallow>();
            if (swallow == null || !swallow.Diving) return;
            var sync = __instance.GetComponent<ZSyncAnimation>();
            if (sync == null) return;
            sync.SetFloat("forward_speed", swallow.DiveSpeed);
            sync.SetBool("flying", true);
        }
    }
}
