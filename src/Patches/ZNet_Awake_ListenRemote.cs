/*
 * Each time ZNet wakes, VoreRemote starts listening; an exception is logged rather than escaping
 * into ZNet.Awake.
 */
using HarmonyLib;
using System;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    internal static class ZNet_Awake_ListenRemote
    {
        private static void Postfix()
        {
            try { VoreRemote.Listen(); }
            catch (Exception ex) { VorehallaPlugin.Log.LogError("Failed to set up destroy request listener — " + ex); }
        }
    }
}
