/*
 * When the HUD wakes, a VoreHud is added to its root object. If one is already there, or there is
 * no root, nothing is added.
 */
using HarmonyLib;
using UnityEngine;
using Vorehalla.UI;

namespace Vorehalla.Patches
{
    [HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
    internal static class Hud_Awake_AttachStomachPanel
    {
        private static void Postfix(Hud __instance)
        {
            var root = __instance.m_rootObject;
            if (root == null) return;
            if (root.GetComponent<VoreHud>() != null) return;
            root.AddComponent<VoreHud>();
        }
    }
}
