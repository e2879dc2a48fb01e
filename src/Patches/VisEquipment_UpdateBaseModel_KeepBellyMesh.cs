using HarmonyLib;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    // When the base model is rebuilt, the belly is told so it can re-attach to the new body.
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateBaseModel))]
    internal static class VisEquipment_UpdateBaseModel_KeepBellyMesh
    {
        private static void Postfix(VisEquipment __instance)
        {
            // Searched from this object upward, so a belly higher on the character is found. A
            // missing belly is ignored.
            var belly = __instance.GetComponentInParent<VoreBelly>();
            if (belly != null) belly.OnBaseModelUpdated(__instance);
        }
    }
}
