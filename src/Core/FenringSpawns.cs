using System.Collections.Generic;
using System;
using Object = UnityEngine.Object;
using UnityEngine;
using System.Linq;

namespace Vorehalla.Core;

/// <summary>
/// Fenring's spawn entries, taken over in every spawn list of a spawn system.
/// Two choices. Denser — more of him may stand nearby at once.
/// Faster — a shorter interval between spawns, and no longer only by night.
/// The original values are remembered per entry, so the settings can be applied again.
/// </summary>
internal static class FenringSpawns
{
	private const string Target = "Fenring";

	/// <summary>Off — no entry is taken over.</summary>
	public static bool Enabled = true;

	/// <summary>Times faster — 2 is twice as often.</summary>
	public static float Faster = 3f;

	/// <summary>Times denser — how many may stand nearby at once.</summary>
	public static float Denser = 3f;

	/// <summary>Not the night only.</summary>
	public static bool AnyTime = true;

	/// <summary>
	/// The originals are kept, so every Apply scales from them and never from its own result.
	/// Faster 3 applied twice still gives interval / 3.
	/// </summary>
	private struct Original
	{
		public float Interval;
		public int MaxSpawned;
		public bool AtDay;
		public bool AtNight;
	}

	/// <summary>
	/// Keyed by the entry object itself. It is never cleared, so once an entry is recorded it
	/// stays.
	/// </summary>
	private static readonly Dictionary<SpawnSystem.SpawnData, Original> Touched = new Dictionary<SpawnSystem.SpawnData, Original>();

	public static IEnumerable<SpawnSystem.SpawnData> Attached => Touched.Keys;

	/// <summary>
	/// The game reads the entry's fields anew at every query, so changing them suffices.
	/// </summary>
	public static void Attach(SpawnSystem system)
	{
		// While disabled, no entry is recorded at all, so a later Refresh cannot reach the entries
		// skipped here.
		if (!Enabled || system == null || system.m_spawnLists == null) return;

		// Every list the system holds, every Fenring entry in it.
		foreach (var list in system.m_spawnLists)
		{
			if (list == null || list.m_spawners == null) continue;
			foreach (var data in list.m_spawners)
			{
				// The prefab name must be exactly "Fenring", case included.
				if (data == null || data.m_prefab == null || data.m_prefab.name != Target) continue;
				Apply(data);
			}
		}
	}

	public static void Refresh()
	{
		// Copied first, so a write into Touched during Apply cannot break the loop.
		foreach (var data in Touched.Keys.ToList()) Apply(data, log: true);
	}

	private static void Apply(SpawnSystem.SpawnData data, bool log = false)
	{
		if (!Touched.TryGetValue(data, out var was))
		{
			// The first sight of an entry is always logged.
			log = true;
			was = new Original
			{
				Interval    = data.m_spawnInterval,
				MaxSpawned  = data.m_maxSpawned,
				AtDay       = data.m_spawnAtDay,
				AtNight     = data.m_spawnAtNight,
			};
			Touched[data] = was;
		}

		// Switched off: the entry as it was.
		if (!Enabled) { data.m_spawnInterval = was.Interval; data.m_maxSpawned = was.MaxSpawned; data.m_spawnAtDay = was.AtDay; data.m_spawnAtNight = was.AtNight; return; }
		// 300 s with Faster 3 gives 100 s. The factor is floored at 0.01 so it never divides by
		// zero.
		data.m_spawnInterval = was.Interval / Mathf.Max(0.01f, Faster);
		// Rounded up: 1 × 3 = 3, and Denser 0.5 on 3 gives ceil(1.5) = 2. A MaxSpawned of 0 stays
		// 0.
		data.m_maxSpawned    = Mathf.CeilToInt(was.MaxSpawned * Mathf.Max(0.01f, Denser));
		// AnyTime only adds hours. When false, the entry keeps its original day and night flags.
		data.m_spawnAtDay    = AnyTime || was.AtDay;
		data.m_spawnAtNight  = AnyTime || was.AtNight;

		if (!log) return;
		VorehallaPlugin.Log.LogInfo($"Fenring spawn ({Touched.Count} entries): " +
			Describe(data, was.Interval, was.MaxSpawned, was.AtDay, was.AtNight));
	}

	public static string Describe(SpawnSystem.SpawnData entry,
		float? original = null, int? wasMax = null, bool? wasDay = null, bool? wasNight = null)
	{
		// The remembered originals are used only when the caller passed none.
		if (original == null && Touched.TryGetValue(entry, out var was))
		{
			original = was.Interval;
			wasMax   = was.MaxSpawned;
			wasDay   = was.AtDay;
			wasNight = was.AtNight;
		}

		string Hours(bool day, bool night) => day && night ? "always"
			: night ? "NIGHT ONLY"
			: day ? "day only"
			: "never";

		string time = Hours(entry.m_spawnAtDay, entry.m_spawnAtNight);
		if (wasDay != null && wasNight != null)
		{
			string wasTime = Hours(wasDay.Value, wasNight.Value);
			// The change is shown only when the hours actually differ.
			if (wasTime != time) time = wasTime + " -> " + time;
		}

		return $"{entry.m_biome}, interval " +
			(original != null ? $"{original.Value:0.#} -> " : "") +
			$"{entry.m_spawnInterval:0.#} s, chance {entry.m_spawnChance:0.#}%, " +
			$"per spawn {entry.m_groupSizeMin}..{entry.m_groupSizeMax}, " +
			$"no more than " + (wasMax != null ? $"{wasMax.Value} -> " : "") +
			$"{entry.m_maxSpawned} nearby, {time}, " +
			$"altitude {entry.m_minAltitude:0.#}..{entry.m_maxAltitude:0.#}, " +
			$"slope up to {entry.m_maxTilt:0.#}°, " +
			$"no closer than {entry.m_spawnDistance:0.#} m to its own" +
			(entry.m_huntPlayer ? ", hunts the player" : "") +
			((entry.m_devDisabled || !entry.m_enabled) ? ", ENTRY DISABLED" : "");
	}
}
