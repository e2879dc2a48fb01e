/*
 * When GetPrefab by hash finds nothing for the Vorekyrie or its roost, the prefab is built on the
 * spot and returned instead of null.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Vorehalla.Core;
using Vorehalla.Dev;

namespace Vorehalla.Patches
{
    // Fallback: the prefab is built at ZNetScene Awake. If that did not happen, the patch
    // builds it on scene request.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.GetPrefab), typeof(int))]
    internal static class ZNetScene_GetPrefab_Vorekyrie
    {
        private static void Postfix(ZNetScene __instance, int hash, ref GameObject __result)
        {
            // A prefab that was already found, or any other hash, leaves the result untouched.
            if (__result != null) return;
            if (hash != Vorekyrie.Hash && hash != Vorekyrie.RoostHash) return;
            try
            {
                Vorekyrie.Ensure(__instance);
                // The roost hash returns Roost and the other hash returns Prefab; the warning is
                // logged only if something was produced, otherwise null stays the answer.
                __result = hash == Vorekyrie.RoostHash ? Vorekyrie.Roost : Vorekyrie.Prefab;
                if (__result != null) VorehallaPlugin.Log.LogWarning("Vorekyrie: prefab built on scene request — Awake registration failed.");
            }
            catch (Exception ex)
            {
                // A failed build is logged and the caller still receives null.
                VorehallaPlugin.Log.LogError("Vorekyrie: failed to build prefab on request — " + ex);
            }
        }
    }
}
