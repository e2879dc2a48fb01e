using HarmonyLib;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    // One place knows every animation trigger any character plays. Our own attacks hang off the
    // trigger that names them.
    [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.RPC_SetTrigger))]
    internal static class ZSyncAnimation_RPC_SetTrigger_OwnMoves
    {
        private static void Postfix(ZSyncAnimation __instance, string name)
        {
            if (__instance == null || string.IsNullOrEmpty(name)) return;
            var eikthyr = __instance.GetComponent<EikthyrSwing>();
            if (eikthyr != null) eikthyr.Began(name);
            var draugr = __instance.GetComponent<GrabAttack>();
            if (draugr != null) draugr.Began(name);
            var hatchling = __instance.GetComponent<BruteMirror>();
            if (hatchling != null) hatchling.Began(name);
            var abomination = __instance.GetComponent<BonemassSpit>();
            if (abomination != null) abomination.Began(name);
        }
    }
}
