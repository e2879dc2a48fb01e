// Stand-in for Valheim's world (not the real game): biomes in plain rings around the origin, flat land one
// metre above the water and a flat sea floor, the start temple at the origin with a sound of the sea just north
// of it, zones placed around the local player, and a day with an environment that sets the light.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512,
    }

    [System.Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}

public struct Vector2s : System.IEquatable<Vector2s>
{
    public int x;
    public int y;

    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => x * 92821 ^ y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    public const float LandHeight = 31f;
    public const float SeaFloorHeight = -10f;
    /// <summary>The sound's south and north shores, across the meadows north of the start.</summary>
    const float SoundSouth = 80f, SoundNorth = 160f;
    readonly int m_seed;

    public WorldGenerator(int seed) { m_seed = seed; instance = this; }

    public int GetSeed() => m_seed;

    /// <summary>Meadows within 1000 m, crossed by a sound of the sea from 80 to 160 m north; then rings: forest
    /// and swamp, a sea, mountains and plains, the Mistlands, Ash Lands in the south and the Deep North in the
    /// north, and the ocean beyond 10 km.
    /// Alternating rings are split into 45° sectors.</summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        bool even = Mathf.FloorToInt((Mathf.Atan2(wy, wx) * Mathf.Rad2Deg + 360f) / 45f) % 2 == 0;
        if (r < 1000f) return wy >= SoundSouth && wy < SoundNorth ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;
        if (r < 2000f) return even ? Heightmap.Biome.BlackForest : Heightmap.Biome.Swamp;
        if (r < 2400f) return Heightmap.Biome.Ocean;
        if (r < 4000f) return even ? Heightmap.Biome.Mountain : Heightmap.Biome.Plains;
        if (r < 6000f) return Heightmap.Biome.Mistlands;
        if (r < 10000f) return wy < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
        return Heightmap.Biome.Ocean;
    }

    public float GetHeight(float wx, float wy) =>
        GetBiome(wx, wy) == Heightmap.Biome.Ocean ? SeaFloorHeight : LandHeight;

    /// <summary>A smooth pattern of forest (below 1.15) and open ground.</summary>
    public static float GetForestFactor(Vector3 pos) =>
        1.15f + 0.5f * Mathf.Sin(pos.x * 0.02f) * Mathf.Cos(pos.z * 0.02f);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_zoneSize = 64f;
    public float m_waterLevel = 30f;
    public int m_activeArea = 1;
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();

    public enum SpawnMode { Full, Client, Ghost }

    public struct LocationInstance
    {
        public string m_name;
        public Vector3 m_position;
    }

    void Awake()
    {
        instance = this;
        Vector3 temple = Vector3.zero;
        GetGroundHeight(temple, out temple.y);
        m_locationInstances[GetZone(temple)] = new LocationInstance { m_name = "StartTemple", m_position = temple };
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Places the zones within the active area around the local player, each once.</summary>
    void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector2s here = GetZone(player.transform.position);
        for (int y = -m_activeArea; y <= m_activeArea; y++)
        for (int x = -m_activeArea; x <= m_activeArea; x++)
        {
            var zone = new Vector2s(here.x + x, here.y + y);
            if (m_generatedZones.Add(zone)) PlaceZoneCtrl(zone, GetZonePos(zone), SpawnMode.Full, new List<GameObject>());
        }
    }

    /// <summary>Puts the zone's control object at its centre; a ghost is handed back in the list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceZoneCtrl(Vector2s zoneID, Vector3 zoneCenterPos, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        var ctrl = new GameObject("_ZoneCtrl");
        ctrl.transform.position = zoneCenterPos;
        if (mode == SpawnMode.Ghost) spawnedObjects.Add(ctrl);
    }

    public Vector2s GetZone(Vector3 point) => new Vector2s(
        Mathf.FloorToInt((point.x + m_zoneSize / 2f) / m_zoneSize),
        Mathf.FloorToInt((point.z + m_zoneSize / 2f) / m_zoneSize));

    public Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * m_zoneSize, 0f, id.y * m_zoneSize);

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (LocationInstance location in m_locationInstances.Values)
            if (location.m_name == name) { pos = location.m_position; return true; }
        pos = Vector3.zero;
        return false;
    }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) => GetGroundHeight(p, out height);

    public bool FindFloor(Vector3 p, out float height) => GetGroundHeight(p, out height);

    /// <summary>Puts <paramref name="p"/> on the ground and tells the biome there; the ground is flat.</summary>
    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome,
        out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        p.y = GetGroundHeight(p);
        normal = Vector3.up;
        biome = WorldGenerator.instance.GetBiome(p.x, p.z);
        biomeArea = Heightmap.BiomeArea.Median;
        hmap = null;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Light m_dirLight;
    public float m_dayLengthSec = 1800f;
    public float m_startDayFraction = 0.3f;
    public string m_forceEnv = "";
    public EnvSetup m_currentEnv;
    public List<EnvSetup> m_environments = new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear" },
        new EnvSetup { m_name = "Rain", m_ambColor = new Color(0.3f, 0.3f, 0.35f), m_fogDensity = 0.02f, m_lightIntensity = 0.6f },
        new EnvSetup { m_name = "ThunderStorm", m_ambColor = new Color(0.2f, 0.2f, 0.25f), m_fogDensity = 0.03f, m_lightIntensity = 0.3f },
        new EnvSetup { m_name = "Snow", m_isCold = true, m_isFreezing = true, m_ambColor = new Color(0.45f, 0.5f, 0.6f), m_fogDensity = 0.02f },
    };

    public class EnvSetup
    {
        public string m_name;
        public bool m_isCold;
        public bool m_isFreezing;
        public Color m_ambColor = new Color(0.4f, 0.4f, 0.4f);
        public Color m_sunColor = new Color(1f, 0.95f, 0.85f);
        public Color m_fogColor = new Color(0.6f, 0.65f, 0.7f);
        public float m_fogDensity = 0.005f;
        public float m_lightIntensity = 1.2f;
    }

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Sets the environment (forced, or by the biome under the local player) each frame, as the game does.</summary>
    void Update()
    {
        EnvSetup env = GetEnv(m_forceEnv);
        if (env == null)
        {
            Player player = Player.m_localPlayer;
            Vector3 at = player != null ? player.transform.position : Vector3.zero;
            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at.x, at.z) : Heightmap.Biome.Meadows;
            env = GetEnv((biome & (Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth)) != 0 ? "Snow" : "Clear");
        }
        SetEnv(env, Time.deltaTime);
    }

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);
    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    /// <summary>Applies the environment's light and fog, dimmed at night.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env, float dt)
    {
        m_currentEnv = env;
        float light = IsNight() ? 0.25f : 1f;
        Color ambient = env.m_ambColor * light;
        RenderSettings.ambientLight = ambient;
        RenderSettings.fogColor = env.m_fogColor * light;
        RenderSettings.fogDensity = env.m_fogDensity;
        Shader.SetGlobalColor(Shader.PropertyToID("_AmbientColor"), ambient);
        Shader.SetGlobalColor(Shader.PropertyToID("_SunColor"), env.m_sunColor * light);
        Shader.SetGlobalColor(Shader.PropertyToID("_SunFogColor"), env.m_fogColor * light);
        if (m_dirLight != null)
        {
            m_dirLight.color = env.m_sunColor;
            m_dirLight.intensity = env.m_lightIntensity * light;
        }
    }

    public float GetDayFraction() => Mathf.Repeat(m_startDayFraction + Time.time / m_dayLengthSec, 1f);

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }

    public static bool IsDay() => !IsNight();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsCold() =>
        instance != null && instance.m_currentEnv != null && (instance.m_currentEnv.m_isCold || IsNight());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsFreezing() => instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isFreezing;
}
