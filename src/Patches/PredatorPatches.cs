/*
 * Harmony hooks that route game AI, death and spawning through this mod's stomach and spawn code.
 * Weapon choice goes to the Choose method for the creature's stomach kind, and death calls the
 * stomach's Died before the game handles it. The IsEnemy prefix decides hostility for any pair
 * that involves a predator. Two patches hide targets that sit inside a stomach from sensing and
 * targeting. The SpawnSystem and ZoneSystem postfixes add spawn entries, bracket each spawn for
 * the deer helpers, log Vorekyrie and Deep Terror spawns, and pass placed zones to the clearing
 * check.
 */
using System.Collections.Generic;
using HarmonyLib;
using Vorehalla.Core;
using Vorehalla.Dev;
using UnityEngine;

namespace Vorehalla.Patches;

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipBestWeapon))]
internal static class Humanoid_EquipBestWeapon_Choice
{
    [HarmonyPrefix]
    static void Prefix(Humanoid __instance)
    {
        if (__instance == null) return;
        var stomach = __instance.GetComponent<PredatorStomach>();
        if (stomach == null) return;

        // The swallow-animation test runs first, so a stomach whose SwallowAnimation is
        // "attack_claw1" uses FenringBite even when it is a Brute, Moder or Fader stomach.
        if (stomach.SwallowAnimation == "attack_claw1") FenringBite.Choose(__instance);
        else if (stomach is BruteStomach) BruteStomach.Choose(__instance);
        else if (stomach is ModerStomach) ModerStomach.Choose(__instance);
        else if (stomach is FaderStomach) FaderStomach.Choose(__instance);
        else
        {
            // The two seeker tests do not exclude each other, so a stomach that matches both types
            // gets both Choose calls, queen first.
            if (stomach is SeekerQueenStomach) SeekerQueenStomach.Choose(__instance);
            if (stomach is SeekerStomach) SeekerStomach.Choose(__instance);
        }
    }
}

[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class Character_OnDeath_Spill
{
    [HarmonyPrefix]
    static void Prefix(Character __instance)
    {
        if (__instance == null) return;
        var stomach = __instance.GetComponent<PredatorStomach>();
        // As a prefix, Died runs before the game's own death handling; creatures with no stomach
        // are skipped.
        stomach?.Died();
    }
}

[HarmonyPatch]
internal static class BaseAI_IsEnemy_Predator
{
    static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) });

    /// <summary>
    /// Returns the stomach's Group, or null when the creature has no stomach.
    /// </summary>
    static string? Ours(Character who) => who != null ? who.GetComponent<PredatorStomach>()?.Group : null;

    static bool Prefix(Character a, Character b, ref bool __result)
    {
        // Returning true lets the game's own IsEnemy decide, which is the case for null or self
        // pairs and for pairs with no predator.
        if (a == null || b == null || a == b) return true;
        if (!Predators.IsPredator(a) && !Predators.IsPredator(b)) return true;

        var groupA = a.GetGroup();
        // partyA is true only when both creatures have the same non-empty stomach Group.
        var oursA = Ours(a); bool partyA = !string.IsNullOrEmpty(oursA) && oursA == Ours(b);
        // A shared game group makes the pair friendly unless both are predators; two predators
        // need the same party as well, e.g. two predators with group "wolf" but parties "a" and
        // "b" fall through.
        if (!string.IsNullOrEmpty(groupA) && groupA == b.GetGroup() && (partyA
            || !(Predators.IsPredator(a) && Predators.IsPredator(b))))
        {
            __result = false; return false;
        }
        // Two instances of the same prefab are never enemies here.
        if (Utils.GetPrefabName(a.gameObject) == Utils.GetPrefabName(b.gameObject)) { __result = false; return false; }  // same creature type
        // Friendliness is checked in both directions, so either side's stomach can declare a
        // truce.
        if (Friends(a, b) || Friends(b, a)) { __result = false; return false; }

        // Tamed creatures are left to the game's rules; every other predator pairing is forced
        // hostile.
        if (a.IsTamed() || b.IsTamed()) return true;
        __result = true;
        return false;
    }

    static bool Friends(Character who, Character other) =>
        who.GetComponent<PredatorStomach>()?.Friendly(other) ?? false;
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSenseTarget), new[]
{
    typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(float),
    typeof(bool), typeof(bool), typeof(Character), typeof(bool), typeof(bool),
})]
internal static class BaseAI_CanSenseTarget_Swallowed
{
    // Skips the original and reports the target as unsensed whenever its position counts as
    // swallowed.
    static bool Prefix(Character target, ref bool __result)
    {
        if (target == null) return true;
        if (!VoreStomachRoom.Swallowed(target.transform.position)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
internal static class MonsterAI_UpdateTarget_Swallowed
{
    [HarmonyPostfix]
    static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
    {
        // After the game picks a target, a swallowed one is dropped, the alert state is cleared,
        // and the ref flags are reset so the caller sees neither hearing nor sight.
        var target = __instance.m_targetCreature;
        if (target == null) return;
        if (!VoreStomachRoom.Swallowed(target.transform.position)) return;
        __instance.m_targetCreature = null;
        __instance.SetAlerted(false);
        canHearTarget = false; canSeeTarget = false;
    }
}

[HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Awake))]
internal static class SpawnSystem_Awake_VorekyrieSpawns
{
    [HarmonyPostfix]
    static void Postfix(SpawnSystem __instance)
    {
        try
        {
            // One try covers every Attach call, so an exception logs an error and skips the Attach
            // calls after it, while the game's Awake still completes.
            VorekyrieSpawns.Attach(__instance);
            DeerSpawns.Attach(__instance);
            FenringSpawns.Attach(__instance);
            SeaSpawns.Attach(__instance);
            MistSerpentSpawns.Attach(__instance);
        }
        catch (System.Exception e) { VorehallaPlugin.Log.LogError("Vorekyrie spawn: failed to insert entries — " + e); }
    }
}

[HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
internal static class SpawnSystem_Spawn_DeerSwap
{
    /// <summary>
    /// Before and After wrap each Spawn call for the same spawn record.
    /// </summary>
    static void Prefix(SpawnSystem.SpawnData critter) => DeerSpawns.Before(critter);

    static void Postfix(SpawnSystem.SpawnData critter) => DeerSpawns.After(critter);
}

[HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.FindBaseSpawnPoint))]
internal static class SpawnSystem_FindBaseSpawnPoint_DeerHerd
{
    /// <summary>
    /// Only a successful base-point search notifies DeerSpawns.
    /// </summary>
    static void Postfix(SpawnSystem.SpawnData spawn, bool __result)
    {
        if (__result) DeerSpawns.Opened(spawn);
    }
}

[HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
internal static class SpawnSystem_Spawn_VorekyrieTrace
{
    /// <summary>
    /// A second postfix on Spawn that logs only Vorekyrie and Deep Terror spawns.
    /// </summary>
    static void Postfix(SpawnSystem.SpawnData critter, Vector3 spawnPoint)
    {
        if (critter == null || critter.m_prefab == null) return;
        string tag =
            critter.m_prefab == Vorekyrie.Prefab   ? "Vorekyrie"
          : critter.m_prefab == DeepTerror.Prefab  ? "Deep Terror"
          : null;
        if (tag == null) return;

        var biome = Heightmap.Biome.None;
        if (ZoneSystem.instance != null)
        {
            ZoneSystem.instance.GetGroundData(ref spawnPoint, out _, out biome, out _, out _);   // GetGroundData mutates the position in place
        }
        // The logged altitude is the ground height minus 30, so a ground y of 42 logs 12.
        VorehallaPlugin.Log.LogInfo(
            $"{tag} spawn: appeared via record {critter.m_name} at {spawnPoint} " +
            $"(biome there: {biome}, altitude {spawnPoint.y - 30f:0}).");
    }
}

[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceZoneCtrl))]
internal static class ZoneSystem_PlaceZoneCtrl_VorekyrieClearing
{
    [HarmonyPostfix]
    static void Postfix(Vector2s zoneID, Vector3 zoneCenterPos, ZoneSystem.SpawnMode mode,
                        List<GameObject> spawnedObjects)
    {
        // Exceptions are logged so that zone placement carries on.
        try { VorekyrieClearings.Consider(zoneID, zoneCenterPos, mode, spawnedObjects); }
        catch (System.Exception e) { VorehallaPlugin.Log.LogError("Vorekyrie spawn: failed to inspect clearing — " + e); }
    }
}
