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
            // Every attack component on the object hears every trigger name in turn, and none of
            // them stops the others from hearing it.
            if (__instance == null || string.IsNullOrEmpty(name)) return;
            // A character may carry any mix of these, so each lookup stands on its own.
            var swing = __instance.GetComponent<EikthyrSwing>();
            if (swing != null) swing.Began(name);
            var grip = __instance.GetComponent<GrabAttack>();
            if (grip != null) grip.Began(name);
            var mirror = __instance.GetComponent<BruteMirror>();
            if (mirror != null) mirror.Began(name);
            var spit = __instance.GetComponent<BonemassSpit>();
            if (spit != null) spit.Began(name);
        }
    }
}
