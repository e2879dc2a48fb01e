// Stand-in for Valheim's smaller components (not the real game): the data they hold, a grave with its owner,
// a container, and a creature spawner that spawns its creature near the local player and again after a death.
using System.Collections.Generic;
using UnityEngine;

public class LevelEffects : MonoBehaviour
{
    [System.Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f, m_hue, m_saturation, m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor = Color.white;
    }

    public Renderer m_mainRender;
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
}

public class Tail : MonoBehaviour
{
    public List<Transform> m_tailJoints = new List<Transform>();
    public float m_gravity = 2f, m_gravityInWater = 0.1f, m_tailRadius, m_smoothness = 0.1f, m_maxAngle = 80f;
}

public class FootStep : MonoBehaviour
{
    [System.Serializable]
    public class StepEffect
    {
        public string m_name = "";
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public List<StepEffect> m_effects = new List<StepEffect>();
}

public class ZSFX : MonoBehaviour
{
    public float m_minDelay, m_maxDelay;
}

public class TombStone : MonoBehaviour
{
    public string m_text = "$piece_tombstone";
    public string m_ownerName = "";
    public long m_owner;

    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName;
        m_owner = ownerUID;
    }

    public string GetHoverName() => m_ownerName.Length > 0 ? m_ownerName : m_text;
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 8, m_height = 4;
    public Inventory m_inventory;

    public void Awake() => m_inventory = new Inventory(m_name, null, m_width, m_height);

    public Inventory GetInventory() => m_inventory;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
}

public class Ragdoll : MonoBehaviour { }

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

/// <summary>What an attack can hit besides characters.</summary>
public interface IDestructible
{
    void Damage(HitData hit);
}
public class WearNTear : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class Valkyrie : MonoBehaviour { }
public class ZSyncTransform : MonoBehaviour { }

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 20f, m_triggerDistance = 60f;
    public bool m_spawnAtDay = true, m_spawnAtNight = true, m_spawnInPlayerBase, m_setPatrolSpawnPoint;
    public int m_minLevel = 1, m_maxLevel = 1;
    public Character m_spawned;
    public bool m_hasSpawned;
    public float m_nextSpawn;

    /// <summary>Spawns when none of its creatures lives, the time of day allows, the respawn time after the last
    /// one's death has passed and the local player is within the trigger distance.</summary>
    public void Update()
    {
        if (m_creaturePrefab == null || (m_spawned != null && !m_spawned.IsDead())) return;
        if (m_hasSpawned)
        {
            m_hasSpawned = false;
            m_nextSpawn = Time.time + m_respawnTimeMinuts * 60f;
        }
        Player player = Player.m_localPlayer;
        if (Time.time < m_nextSpawn || !(EnvMan.IsDay() ? m_spawnAtDay : m_spawnAtNight)) return;
        if (player == null || Vector3.Distance(player.transform.position, transform.position) > m_triggerDistance) return;
        GameObject go = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        m_spawned = go.GetComponent<Character>();
        m_hasSpawned = true;
        if (m_spawned != null && m_maxLevel > 1) m_spawned.SetLevel(Random.Range(m_minLevel, m_maxLevel + 1));
        ZNetView view = go.GetComponent<ZNetView>();
        if (m_setPatrolSpawnPoint && view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_spawnPoint, transform.position);
    }
}
