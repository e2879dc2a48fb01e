// Stand-in for Valheim's SpawnSystem (not the real game): lists of spawn entries filled at Awake with
// stock creatures, and a plain spawn step near the local player that calls the methods the game has.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public float m_groupRadius = 3f;
    public float m_countRange = 80f;
    readonly Dictionary<SpawnData, float> m_lastSpawn = new Dictionary<SpawnData, float>();

    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public bool m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 100f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 35f;
        public bool m_inForest = true;
        public bool m_outsideForest = true;
        public bool m_insidePlayerBase;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public bool m_huntPlayer;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_levelUpMinCenterDistance;
        public float m_minDistanceFromCenter;
        public float m_maxDistanceFromCenter;

        public SpawnData Clone()
        {
            var copy = (SpawnData)MemberwiseClone();
            copy.m_requiredEnvironments = new List<string>(m_requiredEnvironments);
            return copy;
        }
    }

    /// <summary>Fills one list with the stock entries whose prefab the scene holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        // The entries come from a fixed table of prefab names looked up in ZNetScene, unlike the
        // game, whose spawn lists are set on the spawn system's prefab and are not built in Awake;
        // a name the scene lacks is skipped, so the list can end up empty.
        var list = gameObject.AddComponent<SpawnSystemList>();
        m_spawnLists.Add(list);
        void Add(string prefab, Heightmap.Biome biome, float chance, float interval, int max, int groupMax = 1,
            bool day = true, float maxAltitude = 1000f)
        {
            GameObject go = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (go == null) return;
            list.m_spawners.Add(new SpawnData
            {
                m_name = prefab, m_prefab = go, m_biome = biome, m_spawnChance = chance, m_spawnInterval = interval,
                m_maxSpawned = max, m_groupSizeMax = groupMax, m_spawnAtDay = day, m_maxAltitude = maxAltitude,
            });
        }
        Add("Deer", Heightmap.Biome.Meadows, 50f, 100f, 3, 2);
        Add("Deer", Heightmap.Biome.BlackForest, 30f, 200f, 2);
        Add("Boar", Heightmap.Biome.Meadows, 50f, 100f, 3, 3);
        Add("Neck", Heightmap.Biome.Meadows, 30f, 100f, 2, 2);
        Add("Greyling", Heightmap.Biome.BlackForest, 50f, 100f, 3);
        Add("Troll", Heightmap.Biome.BlackForest, 5f, 1000f, 1);
        Add("Leech", Heightmap.Biome.Swamp, 30f, 200f, 2, 1, true, -0.5f);
        Add("Draugr", Heightmap.Biome.Swamp, 40f, 150f, 3, 2);
        Add("Blob", Heightmap.Biome.Swamp, 20f, 300f, 2);
        Add("Wolf", Heightmap.Biome.Mountain, 30f, 300f, 3, 3);
        Add("Fenring", Heightmap.Biome.Mountain, 5f, 1000f, 1, 1, false);
        Add("Hatchling", Heightmap.Biome.Mountain, 10f, 200f, 1);
        Add("Deathsquito", Heightmap.Biome.Plains, 10f, 150f, 2);
        Add("Lox", Heightmap.Biome.Plains, 20f, 400f, 3, 3);
        Add("Serpent", Heightmap.Biome.Ocean, 10f, 1000f, 1, 1, true, -5f);
        Add("BonemawSerpent", Heightmap.Biome.AshLands | Heightmap.Biome.Ocean, 10f, 1000f, 1, 1, true, -5f);
        Add("Asksvin", Heightmap.Biome.AshLands, 20f, 200f, 2, 2);
    }

    /// <summary>Each enabled entry gets one attempt every m_spawnInterval seconds while there is a local player.</summary>
    void Update()
    {
        // Attempts here run on any machine that has a local player, with last-spawn times kept
        // only in memory, unlike the game, where spawning happens only on the owner of the spawn
        // system's network view.
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (SpawnSystemList list in m_spawnLists)
        for (int i = 0; i < list.m_spawners.Count; i++)
        {
            SpawnData spawn = list.m_spawners[i];
            if (!spawn.m_enabled || spawn.m_devDisabled || spawn.m_prefab == null) continue;
            if (!m_lastSpawn.TryGetValue(spawn, out float last)) { m_lastSpawn[spawn] = Time.time; continue; }
            if (Time.time - last < spawn.m_spawnInterval) continue;
            m_lastSpawn[spawn] = Time.time;
            TrySpawn(spawn, player);
        }
    }

    void TrySpawn(SpawnData spawn, Player player)
    {
        if (EnvMan.IsNight() ? !spawn.m_spawnAtNight : !spawn.m_spawnAtDay) return;
        if (spawn.m_requiredEnvironments.Count > 0)
        {
            EnvMan.EnvSetup env = EnvMan.instance != null ? EnvMan.instance.m_currentEnv : null;
            if (env == null || !spawn.m_requiredEnvironments.Contains(env.m_name)) return;
        }
        if (!string.IsNullOrEmpty(spawn.m_requiredGlobalKey) &&
            (ZoneSystem.instance == null || !ZoneSystem.instance.m_globalKeys.Contains(spawn.m_requiredGlobalKey))) return;
        if (Random.Range(0f, 100f) > spawn.m_spawnChance) return;
        if (!FindBaseSpawnPoint(spawn, new List<Player> { player }, out Vector3 center, out Player _)) return;
        var zdos = new List<ZDO>();
        ZDOMan.instance?.FindObjects(center, m_countRange, zdos);
        if (GetNrOfZDOInstances(spawn.m_prefab, zdos, false) >= spawn.m_maxSpawned) return;
        if (spawn.m_spawnDistance > 0f && HaveInstanceInRange(spawn.m_prefab, center, spawn.m_spawnDistance)) return;
        int count = Random.Range(spawn.m_groupSizeMin, spawn.m_groupSizeMax + 1);
        for (int i = 0; i < count; i++)
        {
            Vector2 offset = i == 0 ? Vector2.zero : Random.insideUnitCircle * m_groupRadius;
            var point = new Vector3(center.x + offset.x, 0f, center.z + offset.y);
            point.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(point), ZoneSystem.instance.m_waterLevel);
            Spawn(spawn, point, false);
        }
    }

    /// <summary>A point around one of the players, within the entry's radius, whose ground fits the entry.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindBaseSpawnPoint(SpawnData spawn, List<Player> allPlayers, out Vector3 spawnCenter, out Player targetPlayer)
    {
        float min = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f;
        float max = spawn.m_spawnRadiusMax > 0f ? spawn.m_spawnRadiusMax : 80f;
        ZoneSystem zones = ZoneSystem.instance;
        for (int attempt = 0; attempt < 10 && zones != null; attempt++)
        {
            targetPlayer = allPlayers[Random.Range(0, allPlayers.Count)];
            float angle = Random.Range(0f, Mathf.PI * 2f);
            Vector3 p = targetPlayer.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Random.Range(min, max);
            float fromCenter = Utils.LengthXZ(p);
            if (fromCenter < spawn.m_minDistanceFromCenter) continue;
            if (spawn.m_maxDistanceFromCenter > 0f && fromCenter > spawn.m_maxDistanceFromCenter) continue;
            zones.GetGroundData(ref p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea area, out Heightmap _);
            if ((spawn.m_biome & biome) == 0 || (spawn.m_biomeArea & area) == 0) continue;
            float altitude = p.y - zones.m_waterLevel;
            if (altitude < spawn.m_minAltitude || altitude > spawn.m_maxAltitude) continue;
            if (spawn.m_minOceanDepth != spawn.m_maxOceanDepth && (-altitude < spawn.m_minOceanDepth || -altitude > spawn.m_maxOceanDepth)) continue;
            float tilt = Vector3.Angle(normal, Vector3.up);
            if (tilt < spawn.m_minTilt || tilt > spawn.m_maxTilt) continue;
            bool forest = WorldGenerator.GetForestFactor(p) < 1.15f;
            if (forest ? !spawn.m_inForest : !spawn.m_outsideForest) continue;
            spawnCenter = p;
            return true;
        }
        spawnCenter = Vector3.zero;
        targetPlayer = null;
        return false;
    }

    /// <summary>How many of the ZDOs are instances of the prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetNrOfZDOInstances(GameObject prefab, List<ZDO> ZDOs, bool eventCreaturesOnly)
    {
        int hash = prefab.name.GetStableHashCode();
        int count = 0;
        foreach (ZDO zdo in ZDOs)
            if (zdo.GetPrefab() == hash && (!eventCreaturesOnly || zdo.GetBool(ZDOVars.s_eventCreature))) count++;
        return count;
    }

    /// <summary>Whether a creature of the prefab is closer than <paramref name="minDistance"/> on the ground plane.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveInstanceInRange(GameObject prefab, Vector3 centerPoint, float minDistance)
    {
        foreach (BaseAI ai in BaseAI.BaseAIInstances)
            if (ai && Utils.GetPrefabName(ai.gameObject) == prefab.name &&
                Utils.DistanceXZ(ai.transform.position, centerPoint) < minDistance) return true;
        return false;
    }

    /// <summary>Makes one creature of the entry at the point, with a level in the entry's range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject go = Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        ZNetView view = go.GetComponent<ZNetView>();
        if (eventSpawner && view && view.IsValid()) view.GetZDO().Set(ZDOVars.s_eventCreature, true);
        BaseAI ai = go.GetComponent<BaseAI>();
        if (ai && critter.m_huntPlayer) ai.SetHuntPlayer(true);
        Character character = go.GetComponent<Character>();
        if (character && Utils.LengthXZ(spawnPoint) >= critter.m_levelUpMinCenterDistance)
        {
            int level = Random.Range(critter.m_minLevel, critter.m_maxLevel + 1);
            if (level > 1) character.SetLevel(level);
        }
    }
}
