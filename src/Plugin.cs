/*
 * Bootstraps the mod when BepInEx loads it. Awake loads the texts, then binds every config entry
 * and copies some values into static settings of other classes. Only if the mod is enabled does it
 * go on to load the data tables, register prefab aliases and apply Harmony patches one class at a
 * time. A language change refreshes the texts and relabels two panels. OnDestroy unhooks that
 * handler and removes this plugin's patches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Vorehalla.Core;
using Vorehalla.Data;
using Vorehalla.Dev;
using Vorehalla.Patches;
using Vorehalla.UI;

namespace Vorehalla;

[BepInPlugin("com.calnelia.vorehalla", "Vorehalla", "1.0.0")]
[BepInProcess("valheim.exe")]
public class VorehallaPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Null until Awake runs, despite the null-forgiving initializer; Trace checks for that case.
    /// </summary>
    public static VorehallaPlugin Instance { get; private set; } = null!;
    /// <summary>
    /// Assigned from the plugin's own Logger in Awake; other classes log through it.
    /// </summary>
    public static ManualLogSource Log { get; private set; } = null!;

    /// <summary>
    /// All entries are assigned in Awake before the Enabled check, so they exist and appear in the
    /// config file even when the mod is disabled.
    /// </summary>
    internal ConfigEntry<bool> CfgEnabled = null!;
    internal ConfigEntry<bool> CfgVerbose = null!;
    internal ConfigEntry<bool> CfgAutoDump = null!;
    internal ConfigEntry<KeyCode> CfgSwallowKey = null!;
    internal ConfigEntry<KeyCode> CfgReleaseKey = null!;
    /// <summary>
    /// The only key bound as an Input System Key; the other keys use the legacy KeyCode.
    /// </summary>
    internal ConfigEntry<Key> CfgAutoPickupKey = null!;
    internal ConfigEntry<KeyCode> CfgStrokeKey = null!;
    internal ConfigEntry<bool> CfgDropOnDigest = null!;
    internal ConfigEntry<float> CfgSwallowRange = null!;
    internal ConfigEntry<float> CfgMaxSwallowVolume = null!;
    internal ConfigEntry<float> CfgStomachCapacity = null!;
    internal ConfigEntry<float> CfgBellySize = null!;
    internal ConfigEntry<float> CfgBellySmoothSeconds = null!;
    internal ConfigEntry<float> CfgBellyCounterScale = null!;
    internal ConfigEntry<float> CfgBellyForwardToSideRatio = null!;
    internal ConfigEntry<bool> CfgBellyMeshDeform = null!;
    internal ConfigEntry<float> CfgPurgeHealthPercent = null!;
    internal ConfigEntry<bool> CfgRemoveDigested = null!;
    internal ConfigEntry<bool> CfgWeightAffectsCarry = null!;
    internal ConfigEntry<bool> CfgNutrition = null!;
    internal ConfigEntry<float> CfgNutritionCap = null!;
    internal ConfigEntry<float> CfgNutritionBurnTime = null!;
    internal ConfigEntry<bool> CfgNutritionStacking = null!;
    internal ConfigEntry<bool> CfgBorrowSkills = null!;
    internal ConfigEntry<float> CfgBorrowSkillsShare = null!;
    internal ConfigEntry<float> CfgGrabAnimScale = null!;
    internal ConfigEntry<bool> CfgVorekyrieSpawns = null!;
    internal ConfigEntry<bool> CfgDeerSpawns = null!;
    internal ConfigEntry<float> CfgDeerSpawnScale = null!;

    /// <summary>
    /// Stays null when the mod is disabled, because Awake returns before creating it.
    /// </summary>
    private Harmony? _harmony;

    /// <summary>
    /// Where the per-language texts live: <c>BepInEx/config/Vorehalla/lang</c>.
    /// </summary>
    internal static string LangFolder => Path.Combine(Paths.ConfigPath, "Vorehalla", "lang");

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        // Runs before any Config.Bind because each entry's description is fetched through L.Get.
        L.Refresh();
        TextTable.Load(LangFolder);

        CfgEnabled = Config.Bind("General", "Enabled", true, L.Get("vorehalla_cfg_general_enabled_desc"));
        CfgVerbose = Config.Bind("General", "VerboseLogging", true, L.Get("vorehalla_cfg_general_verboselogging_desc"));
        CfgAutoDump = Config.Bind("Dev", "AutoDumpCreatures", true, L.Get("vorehalla_cfg_dev_autodumpcreatures_desc"));
        CfgVorekyrieSpawns = Config.Bind("Vorekyrie", "NaturalSpawns", true, L.Get("vorehalla_cfg_vorekyrie_naturalspawns_desc"));
        // The bool is copied at this point, so the static setting holds the value read at startup.
        VorekyrieSpawns.Enabled = CfgVorekyrieSpawns.Value;
        CfgDeerSpawns = Config.Bind("Deer", "NaturalSpawns", true, L.Get("vorehalla_cfg_deer_naturalspawns_desc"));
        // Defaults to 0.5 and is copied into DeerSpawns.MemberChance just below.
        CfgDeerSpawnScale = Config.Bind("Deer", "PredatorPerDeerChance", 0.5f, L.Get("vorehalla_cfg_deer_predatorperdeerchance_desc"));
        DeerSpawns.Enabled = CfgDeerSpawns.Value;
        DeerSpawns.MemberChance = CfgDeerSpawnScale.Value;
        CfgSwallowKey = Config.Bind("Vore", "SwallowKey", KeyCode.V, L.Get("vorehalla_cfg_vore_swallowkey_desc"));
        CfgReleaseKey = Config.Bind("Vore", "ReleaseKey", KeyCode.B, L.Get("vorehalla_cfg_vore_releasekey_desc"));
        CfgAutoPickupKey = Config.Bind("Vore", "AutoPickupKey", Key.Delete, L.Get("vorehalla_cfg_vore_autopickupkey_desc"));
        CfgStrokeKey = Config.Bind("Vore", "StrokeKey", KeyCode.H, L.Get("vorehalla_cfg_vore_strokekey_desc"));
        CfgDropOnDigest = Config.Bind("Vore", "DropOnDigest", true, L.Get("vorehalla_cfg_vore_dropondigest_desc"));
        CfgSwallowRange = Config.Bind("Vore", "SwallowRange", 2.5f, L.Get("vorehalla_cfg_vore_swallowrange_desc"));
        CfgMaxSwallowVolume = Config.Bind("Vore", "MaxSwallowVolume", 35f, L.Get("vorehalla_cfg_vore_maxswallowvolume_desc"));
        CfgStomachCapacity = Config.Bind("Vore", "StomachCapacity", 40f, L.Get("vorehalla_cfg_vore_stomachcapacity_desc"));
        // RoomCap takes StomachCapacity (default 40) and PreyCap takes MaxSwallowVolume (default
        // 35).
        VoreSkill.RoomCap = CfgStomachCapacity.Value;
        VoreSkill.PreyCap = CfgMaxSwallowVolume.Value;
        CfgBellySize = Config.Bind("Vore", "BellySize", 1f, L.Get("vorehalla_cfg_vore_bellysize_desc"));
        CfgBellySmoothSeconds = Config.Bind("Vore", "BellySmoothSeconds", 0.6f, L.Get("vorehalla_cfg_vore_bellysmoothseconds_desc"));
        CfgBellyCounterScale = Config.Bind("Vore", "BellyCounterScale", 1f, L.Get("vorehalla_cfg_vore_bellycounterscale_desc"));
        CfgBellyForwardToSideRatio = Config.Bind("Vore", "BellyForwardToSideRatio", 2.5f, L.Get("vorehalla_cfg_vore_bellyforwardtosideratio_desc"));
        CfgBellyMeshDeform = Config.Bind("Vore", "BellyMeshDeform", true, L.Get("vorehalla_cfg_vore_bellymeshdeform_desc"));
        CfgPurgeHealthPercent = Config.Bind("Vore", "PurgeHealthPercent", 0.2f, L.Get("vorehalla_cfg_vore_purgehealthpercent_desc"));
        CfgRemoveDigested = Config.Bind("Vore", "RemoveFullyDigested", true, L.Get("vorehalla_cfg_vore_removefullydigested_desc"));
        CfgWeightAffectsCarry = Config.Bind("Vore", "WeightAffectsCarry", true, L.Get("vorehalla_cfg_vore_weightaffectscarry_desc"));
        CfgNutrition = Config.Bind("Vore", "Nutrition", true, L.Get("vorehalla_cfg_vore_nutrition_desc"));
        CfgNutritionCap = Config.Bind("Vore", "NutritionCap", 3f, L.Get("vorehalla_cfg_vore_nutritioncap_desc"));
        CfgNutritionBurnTime = Config.Bind("Vore", "NutritionBurnTime", 1200f, L.Get("vorehalla_cfg_vore_nutritionburntime_desc"));
        CfgNutritionStacking = Config.Bind("Vore", "NutritionStacking", true, L.Get("vorehalla_cfg_vore_nutritionstacking_desc"));
        CfgBorrowSkills = Config.Bind("Vore", "BorrowSkills", true, L.Get("vorehalla_cfg_vore_borrowskills_desc"));
        CfgBorrowSkillsShare = Config.Bind("Vore", "BorrowSkillsShare", 0.75f, L.Get("vorehalla_cfg_vore_borrowskillsshare_desc"));
        VoreBorrowedSkills.Enabled = CfgBorrowSkills.Value;
        VoreBorrowedSkills.Share = CfgBorrowSkillsShare.Value;
        CfgGrabAnimScale = Config.Bind("Vore", "GrabAnimationScale", 1f, L.Get("vorehalla_cfg_vore_grabanimationscale_desc"));

        // When disabled, the mod returns here after binding config and loading texts. No tables,
        // aliases, patches or language handler are set up.
        if (!CfgEnabled.Value)
        {
            Log.LogWarning("Vorehalla disabled in config, patches are not applied.");
            return;
        }

        CreatureTable.Load();
        BonusTable.Load();
        PrefabAliases.Register("Vorekyrie", "FallenValkyrie", Vorekyrie.DisplayName, 1f);
        // Deep Terror and Mist Serpent are the base game's Leech under another name; their volume is their size cubed.
        PrefabAliases.Register("DeepTerror", "Leech", DeepTerror.DisplayName, DeepTerror.Size * DeepTerror.Size * DeepTerror.Size);
        // Same cube rule as Deep Terror: a Size of 2 would give a volume of 8.
        PrefabAliases.Register("MistSerpent", "Leech", MistSerpent.DisplayName, MistSerpent.Size * MistSerpent.Size * MistSerpent.Size);
        // No volume argument is passed here, unlike the three aliases above.
        PrefabAliases.Register(Deer.PrefabName, Deer.SourceName, "$enemy_deer");

        // The Harmony id matches the plugin GUID; OnDestroy unpatches by this id, so it removes
        // only patches made under it.
        _harmony = new Harmony("com.calnelia.vorehalla");
        // Patches class by class instead of with PatchAll, so one failing class is logged while
        // the rest still apply.
        PatchEach(Assembly.GetExecutingAssembly());

        GameWords.PushNow();
        GameWords.WriteReadme(LangFolder);

        // Subscribed only on the enabled path; OnDestroy removes it.
        Localization.OnLanguageChange += OnLanguageChanged;

        // Counts every method patched under this Harmony instance's id.
        Log.LogInfo("Vorehalla v1.0.0 loaded. " +
                    $"Patched methods: {_harmony.GetPatchedMethods().Count()}");
    }

    /// <summary>
    /// Refreshes the texts first, so both panels relabel with the new language.
    /// </summary>
    private static void OnLanguageChanged()
    {
        L.Refresh();
        VoreHud.Relabel();
        VorePacePanel.Relabel();
        Log.LogInfo($"Texts: language switched to '{L.Language}'.");
    }

    /// <summary>
    /// Runs a class processor for each type marked with HarmonyPatch. It counts classes that
    /// patched at least one method, along with their methods. An exception from one class is
    /// caught, logged and remembered, so the loop carries on.
    /// </summary>
    private void PatchEach(Assembly assembly)
    {
        int classes = 0;
        int methods = 0;
        List<string> failed = [];
        foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
        {
            // Lib.Harmony 2.4 also runs a plain class's Prepare(...) as a patch hook: only patch classes are processed.
            if (!Attribute.IsDefined(type, typeof(HarmonyPatch))) continue;
            try
            {
                List<MethodInfo>? patched = _harmony!.CreateClassProcessor(type).Patch();
                // A null or empty result adds nothing to either count and is not treated as a
                // failure.
                if (patched is null || patched.Count == 0)
                {
                    continue;
                }

                classes++;
                methods += patched.Count;
            }
            catch (Exception e)
            {
                // Names are collected for the summary error after the loop.
                failed.Add(type.Name);
                Log.LogError($"Patch '{type.Name}' failed: {e.Message}");
            }
        }

        Log.LogInfo($"Patches applied: {classes} classes, {methods} methods.");
        // The summary error appears only when at least one class threw.
        if (failed.Count > 0)
            Log.LogError($"PATCHES FAILED: {string.Join(", ", failed)}. " +
                         "The game probably updated and signatures shifted — regenerate the reference (decompile.ps1) and check.");
    }

    private void OnDestroy()
    {
        Localization.OnLanguageChange -= OnLanguageChanged;
        // The null-conditional covers the disabled path, where no Harmony instance was created.
        _harmony?.UnpatchAll(_harmony.Id);
    }

    /// <summary>
    /// Logs the message only when VerboseLogging is on (default true). It stays silent if called
    /// before Awake has set Instance.
    /// </summary>
    internal static void Trace(string message)
    {
        if (Instance != null && Instance.CfgVerbose.Value)
            Log.LogInfo(message);
    }
}
