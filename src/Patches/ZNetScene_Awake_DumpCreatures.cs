using System;
using HarmonyLib;
using Vorehalla.Dev;

namespace Vorehalla.Patches
{
    /// <summary>
    ///     Runs the creature dump once, on the first scene start, when the config asks for it.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_DumpCreatures
    {
        private static bool _done;

        private static void Postfix()
        {
            if (_done)
            {
                return;
            }

            var instance = VorehallaPlugin.Instance;
            // With the option off the flag stays unset, so the check repeats on every scene start.
            if (instance == null || !instance.CfgAutoDump.Value)
            {
                return;
            }

            // Set before running, so a dump that throws is logged once and never retried.
            _done = true;
            try
            {
                CreatureDumper.Run();
            }
            catch (Exception e)
            {
                VorehallaPlugin.Log.LogError($"Creature auto-dump failed: {e}");
            }
        }
    }
}
