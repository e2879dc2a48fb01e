using System.Collections.Generic;
using UnityEngine;

namespace Vorehalla.Core;

// Deer come in herds, and one member of a herd may be swapped for the predator: the herd is one
// SpawnData shared by every member, so the swap happens per member around each spawn (Before /
// After) and is undone right after. Before member #Forced each member rolls MemberChance; from
// #Forced on the swap is certain. At most one predator per herd. Attach also sets the herd size,
// the spawn chance and the local cap of the stock deer entries.
internal static class DeerSpawns {
  private const string Template = "Deer";   // the prefab the stock entries name
  public static bool Enabled = true;
  public static float MemberChance = 0.5f;  // roll per member before the Forced one
  public static int Forced = 3;             // from this member on the swap is certain
  public static int HerdSize = 4;           // 0 = keep the stock entries untouched
  public static float DeerChance = 1.5f;    // multiplier on the stock spawn chance
  public static float DeerCap = 2f;         // multiplier on the stock local cap

  public static int Herds, Seen;   // herds with a predator / herds seen — inspector readouts
  public static readonly Dictionary<SpawnSystem.SpawnData, (int HerdSize, float Chance, int Cap)> Was = new();   // each entry's own size, spawn chance and local cap before

  public static void Attach(SpawnSystem system) {
    if (HerdSize <= 0 || system?.m_spawnLists == null) return;
    foreach (var list in system.m_spawnLists) {
      if (list?.m_spawners == null) continue;
      foreach (var entry in list.m_spawners) {
        if (entry?.m_prefab == null || entry.m_prefab.name != Template) continue;
        // Stock values are recorded only on first sight, so attaching again never compounds the
        // multipliers.
        if (!Was.TryGetValue(entry, out var was)) Was[entry] = was = (entry.m_groupSizeMax, entry.m_spawnChance, entry.m_maxSpawned);
        entry.m_groupSizeMax = HerdSize;
        entry.m_spawnChance = was.Chance * Mathf.Max(0.01f, DeerChance);
        // For example, a cap of 2 times 2 gives 4. CeilToInt rounds any fraction up, and the Max
        // keeps the multipliers above zero.
        entry.m_maxSpawned = Mathf.CeilToInt(was.Cap * Mathf.Max(0.01f, DeerCap));
        VorehallaPlugin.Log.LogInfo("Deer spawn: " + Describe(entry) + ". Predator: roll " + MemberChance.ToString("P0") + " per deer, guaranteed from #" + Forced + ".");
      }
    }
  }

  /// <summary>One stock entry's herd, chance and local cap, before -> after.</summary>
  public static string Describe(SpawnSystem.SpawnData entry) {
    var was = Was[entry];
    return entry.m_biome + " — herd " + entry.m_groupSizeMin + ".." + was.HerdSize + " -> "
      + entry.m_groupSizeMin + ".." + entry.m_groupSizeMax + ", chance " + was.Chance.ToString("0.#") + " -> " + entry.m_spawnChance.ToString("0.#") + ", local cap " + was.Cap + " -> " + entry.m_maxSpawned;
  }

  public static void Opened(SpawnSystem.SpawnData spawner) {   // a new herd starts
    if (spawner?.m_prefab == null || spawner.m_prefab.name != Template) return;
    // Resetting here is what limits a herd to one predator and starts the member count at one.
    _member = 0; _taken = false;
  }

  public static void Before(SpawnSystem.SpawnData critter) {
    // Cleared first so After undoes only this member's swap.
    _restore = null;
    if (!Enabled || critter?.m_prefab == null || critter.m_prefab.name != Template) return;
    _member++;
    if (_member == 1) Seen++;
    if (_taken) return;
    // With Forced 3, members 1 and 2 roll MemberChance and member 3 is swapped if none was. A herd
    // smaller than Forced may get none.
    if (_member < Forced && Random.value >= Mathf.Clamp01(MemberChance)) return;
    var predator = Vorehalla.Dev.Deer.Ensure(ZNetScene.instance);   // the predator prefab
    // No prefab means no swap and _taken stays false, so the next member tries again.
    if (predator == null) return;
    _taken = true; Herds++;
    // Every member shares this SpawnData, so After must put the deer back before the next member
    // spawns.
    _restore = critter.m_prefab; critter.m_prefab = predator;
    VorehallaPlugin.Log.LogInfo("Deer spawn: in the " + critter.m_biome + " herd, deer #" + _member + " swapped for a predator.");
  }
  public static void After(SpawnSystem.SpawnData critter) {
    if (_restore == null || critter == null) return;
    critter.m_prefab = _restore; _restore = null;
  }
  private static int _member;
  private static bool _taken;
  private static GameObject _restore;
}
