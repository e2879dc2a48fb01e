// Stand-in for Valheim's Player, Skills and SoftReference (not the real game): the local player, foods that
// burn down and raise max health, skills that level up, messages printed through MessageHud, a grave on death
// and a respawn, the data its character file keeps.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    [System.Serializable]
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();

    public string m_playerName = "Stranger";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public List<Food> m_foods = new List<Food>();
    public Transform m_head;
    public VisEquipment m_visEquipment;
    public SoftReference<GameObject> m_valkyrie;
    public GameObject m_tombstone;
    public Skills m_skills;
    public bool m_pvp, m_debugFly, m_ghostMode, m_teleporting;
    public string m_emoteState = "";
    public float m_foodUpdateTimer;
    public float m_maxCarryWeight = 300f;
    public float m_timeSinceDeath;
    public EffectList m_skillLevelupEffects = new EffectList();

    /// <summary>Seconds from the local player's death to its respawn, as the game waits.</summary>
    public const float RespawnDelay = 10f;

    public static List<Player> GetAllPlayers() => s_players;

    /// <summary>The first player to wake in a world is the local one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        m_customData = new Dictionary<string, string>();
        m_foods = new List<Food>();
        m_skills = GetComponent<Skills>();
        m_visEquipment = GetComponent<VisEquipment>();
        s_players.Add(this);
        if (m_localPlayer == null) m_localPlayer = this;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>The local player walks forward while W is held, blocks while the secondary mouse button is held and
    /// attacks with the primary one, as the game's input does; dead, it spawns again after <see cref="RespawnDelay"/>.</summary>
    void Update()
    {
        if (this != m_localPlayer) return;
        if (IsDead())
        {
            m_timeSinceDeath += Time.deltaTime;
            if (m_timeSinceDeath >= RespawnDelay) StandInWorld.Respawn(afterDeath: true);
            return;
        }
        SetMoveDir(Input.GetKey(KeyCode.W) ? transform.forward : Vector3.zero);
        m_blocking = Input.GetKey(KeyCode.Mouse1);
        if (Input.GetKeyDown(KeyCode.Mouse0)) StartAttack(null, false);
    }

    /// <summary>Called when the player has entered the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie = false)
    {
        UpdateFood(0f, forceUpdate: true);
    }

    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public bool IsPVPEnabled() => m_pvp;
    public void SetPVP(bool enabled) => m_pvp = enabled;
    public bool TakeInput() => !IsDead() && !IsTeleporting();
    public Skills GetSkills() => m_skills;
    public bool InDebugFlyMode() => m_debugFly;
    public bool InGhostMode() => m_ghostMode;
    public bool IsTeleporting() => m_teleporting;
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    public void ResetCloth()
    {
        foreach (Cloth cloth in GetComponentsInChildren<Cloth>(true))
        {
            cloth.enabled = false;
            cloth.enabled = true;
        }
    }

    /// <summary>Moves the player there at once; refused while a teleport is under way.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        transform.position = pos;
        transform.rotation = rot;
        m_lookDir = rot * Vector3.forward;
        m_currentVel = Vector3.zero;
        m_airborne = false;
        if (m_body != null)
        {
            m_body.position = pos;
            m_body.linearVelocity = Vector3.zero;
        }
        return true;
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (!m_dead && this == m_localPlayer) UpdateFood(dt, false);
    }

    /// <summary>A food in a free slot, unless the same food is already eaten or all three slots are taken.</summary>
    public bool EatFood(ItemDrop.ItemData item)
    {
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        if (m_foods.Count >= 3 || m_foods.Exists(f => f.m_name == name)) return false;
        m_foods.Add(new Food { m_name = name, m_item = item, m_time = item.m_shared.m_foodBurnTime });
        UpdateFood(0f, forceUpdate: true);
        return true;
    }

    /// <summary>Burns the foods down by <paramref name="dt"/>, drops the spent ones and, once a second or when
    /// forced, sets max health to the base plus the foods' health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (Food food in m_foods) food.m_time -= dt;
        m_foods.RemoveAll(f => f.m_time <= 0f);
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer < 1f && !forceUpdate) return;
        m_foodUpdateTimer = 0f;
        float max = GetMaxHealthBase();
        foreach (Food food in m_foods)
            if (food.m_item != null) max += food.m_item.m_shared.m_food;
        SetMaxHealth(max);
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null) m_skills.RaiseSkill(skill, value);
    }

    /// <summary>The level-up effect at the head.</summary>
    public void OnSkillLevelup(Skills.SkillType skill, float level) =>
        m_skillLevelupEffects.Create(m_head.position, m_head.rotation, m_head);

    public bool InEmote() => m_emoteState.Length > 0;

    public void StartEmote(string emote, bool oneshot = true)
    {
        m_emoteState = oneshot ? "" : emote;
        if (m_zanim != null) m_zanim.SetTrigger("emote_" + emote);
    }

    public void StopEmote()
    {
        if (!InEmote()) return;
        m_emoteState = "";
        if (m_zanim != null) m_zanim.SetTrigger("emote_stop");
    }

    /// <summary>Shown (printed) on the local player's message HUD.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>The player's own death: effects, a grave holding what was carried, the foods gone, the message.
    /// The body stays, dead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        CreateTombStone();
        m_foods.Clear();
        m_timeSinceDeath = 0f;
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    /// <summary>What the character file keeps of the player: its custom data, foods and skills.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        pkg.Write(m_foods.Count);
        foreach (Food food in m_foods)
        {
            pkg.Write(food.m_name);
            pkg.Write(food.m_time);
        }
        m_skills.Save(pkg);
    }

    /// <summary>Reads what <see cref="Save"/> wrote; a food takes its item from the ObjectDB by name.</summary>
    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
        m_foods.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            var food = new Food { m_name = pkg.ReadString(), m_time = pkg.ReadSingle() };
            GameObject prefab = ObjectDB.instance.GetItemPrefab(food.m_name);
            if (prefab == null) continue;
            food.m_item = prefab.GetComponent<ItemDrop>().m_itemData;
            m_foods.Add(food);
        }
        m_skills.Load(pkg);
    }

    void CreateTombStone()
    {
        if (m_tombstone == null || m_inventory.GetAllItems().Count == 0) return;
        GameObject grave = Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        grave.GetComponent<TombStone>().Setup(GetPlayerName(), ZDOMan.GetSessionID());
        Container box = grave.GetComponent<Container>();
        if (box != null) box.GetInventory().m_inventory.AddRange(m_inventory.GetAllItems());
        m_inventory.m_inventory.Clear();
        m_rightItem = m_leftItem = null;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Ride = 110, All = 999,
    }

    [System.Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
        public Skill(SkillDef info) => m_info = info;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    public void Awake()
    {
        m_player = GetComponent<Player>();
        m_skillData = new Dictionary<SkillType, Skill>();
        foreach (SkillDef def in m_skills) m_skillData[def.m_skill] = new Skill(def);
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillLevel(SkillType skillType) => m_skillData.TryGetValue(skillType, out Skill skill) ? skill.m_level : 0f;

    /// <summary>Practice adds up; each level takes as much practice as the level it reaches, up to 100.</summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill) || skill.m_level >= 100f) return;
        skill.m_accumulator += factor * skill.m_info.m_increseStep;
        float need = skill.m_level + 1f;
        if (skill.m_accumulator < need) return;
        skill.m_accumulator -= need;
        skill.m_level += 1f;
        if (m_player == null) return;
        m_player.OnSkillLevelup(skillType, skill.m_level);
        m_player.Message(MessageHud.MessageType.TopLeft,
            "$msg_skillup $skill_" + skillType.ToString().ToLower() + ": " + (int)skill.m_level, 0, skill.m_info.m_icon);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (Skill skill in m_skillData.Values)
        {
            pkg.Write((int)skill.m_info.m_skill);
            pkg.Write(skill.m_level);
            pkg.Write(skill.m_accumulator);
        }
    }

    /// <summary>Reads what <see cref="Save"/> wrote into the skills this player has.</summary>
    public void Load(ZPackage pkg)
    {
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            var type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle(), accumulator = pkg.ReadSingle();
            if (!m_skillData.TryGetValue(type, out Skill skill)) continue;
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }
}

/// <summary>A reference to an asset loaded on demand: <see cref="Asset"/> is there once loaded.</summary>
[System.Serializable]
public struct SoftReference<T> where T : Object
{
    public T m_asset;
    public bool m_loaded;
    public int m_holds;

    public SoftReference(T asset)
    {
        m_asset = asset;
        m_loaded = false;
        m_holds = 0;
    }

    public bool IsValid => m_asset != null;
    public string Name => m_asset != null ? m_asset.name : "";
    public T Asset => m_loaded ? m_asset : null;
    public void Load() => m_loaded = IsValid;
    public void WaitForLoadToComplete() { }
    public void HoldReference() => m_holds++;
    public void Release() => m_holds--;
}
