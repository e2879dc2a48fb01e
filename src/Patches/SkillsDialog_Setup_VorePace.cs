using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Vorehalla.UI;

namespace Vorehalla.Patches
{
    /// <summary>The digestion slider goes into the skills window itself.</summary>
    [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
    internal static class SkillsDialog_Setup_VorePace
    {
        private static void Postfix(SkillsDialog __instance)
        {
            // Failures are logged instead of escaping the window's setup.
            try { VorePacePanel.Attach(__instance); }
            catch (System.Exception ex) { VorehallaPlugin.Log.LogError("Digestion slider failed to embed — " + ex); }
        }
    }

    /// <summary>Captures the skills window's rows when it is set up.</summary>
    [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
    internal static class SkillsDialog_Setup_CatchRows
    {
        /// <summary>
        /// This is a separate patch on the same Setup, so a failure capturing rows does not stop
        /// the slider, and vice versa.
        /// </summary>
        private static void Postfix(SkillsDialog __instance)
        {
            try { VoreSkillRows.Catch(__instance); }
            catch (System.Exception ex) { VorehallaPlugin.Log.LogError("Loan: skills window rows not captured — " + ex); }
        }
    }

    /// <summary>Runs after the dialog's own Update: borrowed bonuses are redrawn while the window is open.</summary>
    [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Update))]
    internal static class SkillsDialog_Update_RedrawBorrowed
    {
        private static void Postfix(SkillsDialog __instance)
        {
            // Runs on each dialog update, so a persistent failure logs every time.
            try { VoreSkillRows.Tick(__instance); }
            catch (System.Exception ex) { VorehallaPlugin.Log.LogError("Loan: bonuses in skills window not updated — " + ex); }
        }
    }

    [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.OnClose))]
    internal static class SkillsDialog_OnClose_ForgetRows
    {
        /// <summary>
        /// Captured rows are dropped on close, so the next Setup captures them afresh.
        /// </summary>
        private static void Postfix() { VoreSkillRows.Forget(); }
    }
}
