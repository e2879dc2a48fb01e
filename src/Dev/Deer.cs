using UnityEngine;
using Vorehalla.Core;

namespace Vorehalla.Dev;

/// <summary>The predator deer: the game's Deer cloned as a prefab of its own,
/// with a stomach, the countered charge and the messenger. It has no spawn
/// entry of its own; DeerSpawns swaps it into one member of a herd.</summary>
internal static class Deer
{
    public const string PrefabName = "VoreDeer";
    public const string SourceName = "Deer";

    public static readonly int Hash = PrefabName.GetStableHashCode();

    private static GameObject _prefab;
    private static GameObject _holder;

    /// <summary>Built once, in an inactive holder like every vanilla prefab;
    /// registered again in each new scene.</summary>
    public static GameObject Ensure(ZNetScene scene)
    {
        if (scene == null) return null;
        if (_prefab == null && Build(scene) == null) return null;
        Register(scene);
        return _prefab;
    }

    private static GameObject Build(ZNetScene scene)
    {
        var donor = scene.GetPrefab(SourceName);
        if (donor == null)
        {
            VorehallaPlugin.Log.LogError($"VoreDeer: prefab '{SourceName}' not in scene.");
            return null;
        }

        if (_holder == null)
        {
            _holder = new GameObject("VH_DeerHolder");
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
        }

        var clone = Object.Instantiate(donor, _holder.transform);
        clone.name = PrefabName;

        var znv = clone.GetComponent<ZNetView>();
        if (znv != null) znv.m_persistent = true;

        var stomach = clone.AddComponent<DeerStomach>();
        clone.AddComponent<DeerCharge>();
        if (clone.GetComponent<VoreSync>() == null) clone.AddComponent<VoreSync>();

        // The predator faction, as Predators.Register gives every creature with a stomach.
        var ch = clone.GetComponent<Character>();
        if (stomach.Faction.HasValue && ch != null) ch.m_faction = stomach.Faction.Value;

        _prefab = clone;
        VorehallaPlugin.Log.LogInfo($"VoreDeer: prefab assembled from '{SourceName}'.");
        return _prefab;
    }

    private static void Register(ZNetScene scene)
    {
        if (_prefab == null || scene == null || scene.m_namedPrefabs.ContainsKey(Hash)) return;
        scene.m_namedPrefabs[Hash] = _prefab;
        if (!scene.m_prefabs.Contains(_prefab)) scene.m_prefabs.Add(_prefab);
        VorehallaPlugin.Log.LogInfo($"VoreDeer: registered in scene (hash {Hash}).");
    }
}
