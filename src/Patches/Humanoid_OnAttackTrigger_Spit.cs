using HarmonyLib;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    // While the spit is muting, the character's own animation attack trigger is skipped.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnAttackTrigger))]
    internal static class Humanoid_OnAttackTrigger_Spit
    {
        private static bool Prefix(Character __instance)
        {
            if (__instance == null) return true;
            var spit = __instance.GetComponent<BonemassSpit>();
            // The game's trigger is skipped only when a spit component exists and is muting.
            // Without the component it always runs.
            return spit == null || !spit.Muting;
        }
    }
}
