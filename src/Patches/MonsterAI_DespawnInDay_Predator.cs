using HarmonyLib;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    // Creatures carrying a predator stomach are not despawned by day and are not treated as event
    // creatures — ordinary creatures are unchanged.
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.DespawnInDay))]
    internal static class MonsterAI_DespawnInDay_Predator
    {
        private static void Postfix(MonsterAI __instance, ref bool __result)
        {
            // Only a true answer is overridden, so creatures the game keeps anyway are not logged.
            if (!__result || __instance == null) return;
            if (__instance.GetComponent<PredatorStomach>() == null) return;
            __result = false;
            Despawn.Told(__instance, "dawn");
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.IsEventCreature))]
    internal static class MonsterAI_IsEventCreature_Predator
    {
        private static void Postfix(MonsterAI __instance, ref bool __result)
        {
            // Same rule as the daytime check: only predator-stomach holders lose the event flag.
            if (!__result || __instance == null) return;
            if (__instance.GetComponent<PredatorStomach>() == null) return;
            __result = false;
            Despawn.Told(__instance, "event creature flag");
        }
    }

    /// <summary>Logs each suppressed despawn once per creature name and reason, so many instances of one
    /// form never log copies of the same line.</summary>
    internal static class Despawn
    {
        /// <summary>
        /// Keys are "name/reason". The set only grows, so each pair is logged once per session.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _told =
            new System.Collections.Generic.HashSet<string>();

        public static void Told(MonsterAI who, string what)
        {
            // The clone suffix is stripped so every instance of one prefab shares a key.
            var name = who.gameObject.name.Replace("(Clone)", "");
            if (!_told.Add(name + "/" + what)) return;
            VorehallaPlugin.Log.LogInfo(name + ": marked for despawn (" + what + ") — despawn suppressed, creature stays in the world and unloads like any other.");
        }
    }
}
