using HarmonyLib;
using UnityEngine;
using Vorehalla.UI;

namespace Vorehalla.Patches
{
    // After SnapTo scrolls the skills list, the digestion panel gets its chance to adjust the scroll.
    [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.SnapTo))]
    internal static class SkillsDialog_SnapTo_KeepVoreVisible
    {
        private static void Postfix(SkillsDialog __instance, RectTransform target)
        {
            // Runs after the game's own snap, so the panel's adjustment has the last word. Errors
            // are logged, not thrown.
            try { VorePacePanel.KeepTop(__instance, target); }
            catch (System.Exception ex) { VorehallaPlugin.Log.LogError("Vore skill: scroll adjustment failed — " + ex); }
        }
    }
}
