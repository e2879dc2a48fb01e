/*
 * After ZNetScene wakes, the mod's creature prefabs are ensured and predators and attack changes
 * are applied against that scene instance.
 */
using System;
using HarmonyLib;
using Vorehalla.Core;
using Vorehalla.Dev;

namespace Vorehalla.Patches
{
    // The prefabs and spawn registration are set up in scene Awake, not plugin Awake.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ZNetScene_Awake_BuildPrefabs
    {
        private static void Postfix(ZNetScene __instance)
        {
            // One try covers every step, so an exception skips the steps after it and is only
            // logged, letting ZNetScene.Awake itself finish.
            try
            {
                // A null from Ensure only skips the log line; the remaining steps still run.
                if (Vorekyrie.Ensure(__instance) != null)
                    VorehallaPlugin.Log.LogInfo("Vorekyrie: prefab set up together with the scene.");
                Deer.Ensure(__instance);
                DeepTerror.Ensure(__instance);
                MistSerpent.Ensure(__instance);
                Predators.Register(__instance);
                AttackFavour.Apply(__instance);
            }
            catch (Exception ex)
            {
                VorehallaPlugin.Log.LogError("Vorekyrie: failed to build prefab at scene start — " + ex);
            }
        }
    }
}
