// Stand-in for the prefabs Valheim loads from its asset bundles (not the real game): each creature, item and
// effect the plug-in names is built here in plain code and parked under an inactive holder, so it never
// wakes or updates. Health and names are the game's public figures; bodies are a small bone hierarchy with
// the bone names the plug-in searches and a mesh of a few vertices per bone.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using F = Character.Faction;

/// <summary>
/// Builds the creature, item, effect, grave, valkyrie and player prefabs as children of one
/// inactive holder that is kept across scene loads. This happens the first time Build or
/// StatusEffects is used, and Build then returns the same list until that holder is gone. Prefab
/// records each direct child of the holder in the returned list and in a by-name lookup, which
/// later steps use to find objects made earlier. So the loot items and vfx_hit must be made before
/// the creature rows, and the valkyrie and tombstone before the player. Each table row becomes a
/// collider and a Character or Humanoid with its AI and drops. Each attack spec becomes an attack
/// item whose triggers and clips feed an animator controller, and the body is a bone rig skinned
/// with one small square per bone.
/// </summary>
public static class StandInPrefabs
{
    sealed class Creature
    {
        public string Name, Rig, Token, Group = "", Loot = "";
        public string[] Attacks, Clips = new string[0];
        public F Faction;
        public float Health, Radius, Height;
        public bool Plain, Flying, Boss;

        public Creature(string name, string rig, F faction, float health, float radius, float height, params string[] attacks)
        {
            Name = name; Rig = rig; Faction = faction; Health = health; Radius = radius; Height = height; Attacks = attacks;
            Token = "$enemy_" + name.ToLowerInvariant().Replace("_", "");
        }
    }

    // Rigs: chains "parent>bone,bone,..." (a chain without a parent hangs under the animator), "|" between chains,
    // "{S}"/"{s}"/"{Side}" repeat a chain for both sides (L/R, l/r, Left/Right); "^" marks an upright body.
    const string Quad = "Pelvis,Spine,Spine1,Spine2,Neck,Neck1,Head,Jaw|Spine2>{S} UpperArm,{S} Forearm,{S} Hand|Pelvis>{S} Thigh,{S} Calf,{S} HorseLink,{S} Foot|Pelvis>Tail1,Tail2";
    const string Drake = Quad + "|Spine2>{S} Wing1,{S} Wing2";
    const string Bear = "Hips,Abdomen,Chest,Neck,Head|Chest>Front_UpperLeg.{S},Front_LowerLeg.{S}|Hips>Back_UpperLeg.{S},Back_LowerLeg.{S}";
    const string Lizard = "Hips,Spine1,Spine2,Spine3,Neck,Head|Spine3>{S}.FrontUpperLeg1,{S}.FrontUpperLeg2,{S}.FrontLowerLeg,{S}.FrontFoot,{S}.FrontToe|Hips>{S}.BackUpperLeg,{S}.BackLowerLeg,{S}.BackFoot,{S}.BackToe|Hips>Tail1,Tail2";
    const string Moose = "DEF-spine,DEF-spine.001,DEF-spine.002,DEF-spine.003,DEF-spine.004,DEF-spine.005,DEF-neck,DEF-neck.001,DEF-neck.002,DEF-neck.003,DEF-neck.004,DEF-head" +
        "|DEF-spine.004>DEF-upper_arm.{S},DEF-upper_arm.{S}.001,DEF-forearm.{S},DEF-forearm.{S}.001,DEF-forefoot.{S},DEF-forefoot.{S}.001,DEF-f_toe.{S},DEF-f_hoof.{S}" +
        "|DEF-spine>DEF-thigh.{S},DEF-thigh.{S}.001,DEF-lower_leg.{S},DEF-lower_leg.{S}.001,DEF-hind_foot.{S},DEF-hind_foot.{S}.001,DEF-r_toe.{S},DEF-r_hoof.{S}";
    const string Human = "^Hips,Spine,Chest,UpperChest,Neck,Head|UpperChest>{Side}Shoulder,{Side}UpperArm,{Side}LowerArm,{Side}Hand|Hips>{Side}UpperLeg,{Side}LowerLeg,{Side}Foot,{Side}Toes";
    const string Troll = "^Hips,Spine0,Spine1,Spine2,Neck,Head|Spine2>{Side}Shoulder,{Side}Arm,{Side}ForeArm,{Side}Hand,{Side}HandMiddle1,{Side}HandMiddle2,{Side}HandMiddle3" +
        "|{Side}Hand>{Side}HandThumb1,{Side}HandThumb2|Hips>{Side}UpLeg,{Side}Leg,{Side}Foot";
    const string Brute = "^Hip,Spine,Spine1,Spine2,Neck,Head,Jaw|Hip>Hip2|Spine2>Shoulder.{s},Upperarm.{s},Lowerarm.{s},Hand.{s},finger1.{s},finger2.{s}" +
        "|Hip>uppoerleg.{s},lowerleg.{s},foot.{s},footmid.{s},footfront.{s}";
    const string Cultist = "^Hips,Spine,Spine1,Spine2,Neck,Head,Jaw|Spine2>{Side}Shoulder,{Side}Arm,{Side}ForeArm,{Side}Hand" +
        "|Hips>{Side}UpLeg,{Side}midleg,{Side}LowLeg,{Side}Foot,{Side}ToeBase|Hips>Tail1,Tail2,Tail3,Tail4";
    static readonly string Valk = "^spine0,spine1,spine2,neck,head|spine2>{s}_arm0,{s}_arm1,{s}_hand|spine2>{s}_wing0,{s}_wing1" +
        "|spine0>{s}_leg0,{s}_leg1,{s}_leg2,{s}_toe|spine0>" + Chain("spine0.", 15, "000") + ",tail";
    // The intro valkyrie's own rig: the names the plug-in reads on her look (trunk, arms, legs, toes, belt, tail) among
    // more of her own (hands, wing feathers, a braid), so that most of her bone names are not the fallen valkyrie's.
    static readonly string IntroValk = "^spine0,spine1,spine2,neck,head|head>" + Chain("ponytail", 10) +
        "|spine2>{s}_arm0,{s}_arm1,{s}_arm2,{s}_finger0,{s}_finger1|spine2>" + Chain("{s}_wingfeather", 10) +
        "|spine0>{s}_leg0,{s}_leg1,{s}_leg2,{s}_toe|spine0>" + Chain("spine0.", 15, "000") + ",tail";
    const string Insect = "root,body,thorax,neck,head,jaw|body>tail|thorax>{s}_arm0,{s}_arm1|thorax>{s}_leg0_0,{s}_leg0_1|body>{s}_leg1_0,{s}_leg1_1";
    const string Serpent = "Root,Spine1,Spine2,Spine3,Spine4,Neck,Head,Jaw|Root>Tail1,Tail2,Tail3";
    const string Blob = "Root,Body,Top";

    // One row per creature: name, rig, faction, health, collider radius and height, then its attacks, each
    // "trigger[#numbered triggers][>clip;clip][/clip length]:AI range:interval:damage[:max health share[:reach]]",
    // the reach (beyond the body, as the AI range) where the strike reaches farther than the AI range; Clips are
    // more clips, each "name[/length]".
    static readonly Creature[] Creatures =
    {
        new Creature("Boar", Quad, F.ForestMonsters, 10, 0.5f, 1f, "attack:1.5:2:10"),
        new Creature("Neck", Quad, F.ForestMonsters, 5, 0.4f, 0.8f, "attack:1.5:2:6"),
        new Creature("Greyling", Human, F.ForestMonsters, 20, 0.4f, 1.2f, "attack:1.5:2:6"),
        new Creature("Deer", Quad, F.AnimalsVeg, 10, 0.5f, 1.6f) { Plain = true },
        new Creature("Moose", Moose, F.AnimalsVeg, 200, 1f, 2.5f) { Plain = true },
        new Creature("Leech", Serpent, F.Undead, 60, 0.5f, 0.8f, "attack:1.5:2:20") { Loot = "Bloodbag:1:1" },
        new Creature("Deathsquito", Insect, F.PlainsMonsters, 10, 0.3f, 0.6f, "attack:1:2:30") { Flying = true },
        new Creature("Hatchling", Drake, F.MountainMonsters, 100, 0.8f, 1.5f, "attack_bite:2:3:20", "attack_spit:10:4:25") { Flying = true, Token = "$enemy_drake" },
        new Creature("Seeker", Insect, F.MistlandsMonsters, 180, 0.8f, 2f, "attack_bite:2:2:30", "attack_claw:2:2:30") { Loot = "Chitin:1:2,BugMeat:1:1" },
        new Creature("SeekerBrood", Insect, F.MistlandsMonsters, 40, 0.3f, 0.5f, "attack:1:2:10") { Loot = "BugMeat:1:1" },
        new Creature("SeekerBrute", Insect, F.MistlandsMonsters, 800, 1.2f, 3f, "attack_bite:2.5:3:60", "attack_ram:3:5:50") { Loot = "Chitin:2:4" },
        new Creature("SeekerQueen", Insect, F.Boss, 12500, 4f, 8f, "attack_bite:4:4:100:0.5", "attack_slam:5:4:80") { Boss = true },
        new Creature("Blob", Blob, F.Undead, 50, 0.6f, 1f, "attack:1:3:10") { Group = "blobs" },
        new Creature("BlobElite", Blob, F.Undead, 350, 1f, 2f, "attack:1.5:3:30") { Group = "blobs" },
        new Creature("BlobTar", Blob, F.PlainsMonsters, 450, 1f, 1.8f, "attack:1.5:3:30") { Group = "blobs" },
        new Creature("Draugr", Human, F.Undead, 100, 0.4f, 1.9f, "attack:2:2:40"),
        new Creature("Draugr_sleeping", Human, F.Undead, 100, 0.4f, 1.9f, "attack:2:2:40") { Token = "$enemy_draugr" },
        new Creature("Draugr_Ranged", Human, F.Undead, 100, 0.4f, 1.9f, "bow_fire:20:3:30") { Token = "$enemy_draugr" },
        new Creature("Draugr_Elite", Human, F.Undead, 200, 0.5f, 2.2f, "attack:2:2:60"),
        new Creature("Draugr_Elite_sleeping", Human, F.Undead, 200, 0.5f, 2.2f, "attack:2:2:60") { Token = "$enemy_draugrelite" },
        new Creature("Wolf", Quad, F.MountainMonsters, 80, 0.6f, 1.2f, "attack1:2:2:30", "attack2:2:3:35"),
        new Creature("Fenring", Cultist, F.MountainMonsters, 150, 0.5f, 2.5f, "attack_claw#2>Claw;Bite:2:2:40", "attack_jump:6:8:50"),
        new Creature("Fenring_Cultist", Cultist, F.MountainMonsters, 300, 0.5f, 2.4f, "attack_claw>ClawAttackCultist:2:2:50", "attack_flames:6:5:40"),
        new Creature("Fenring_Cultist_Hildir", Cultist, F.Boss, 2500, 0.6f, 2.8f, "attack_claw>ClawAttackCultist:2:2:70", "attack_flames:6:5:60")
            { Boss = true, Token = "$enemy_fenringcultist_hildir" },
        new Creature("Asksvin", Lizard, F.Demon, 250, 0.8f, 2f, "attack_bite:2.5:2:50:1:4.5", "attack_tail:3:4:40"),
        new Creature("Troll", Troll, F.ForestMonsters, 600, 1f, 4.5f, "punch>Zombie Attack2:2.5:2:70", "attack_throw:15:6:50")
            { Clips = new[] { "Idle_oooh a piece of Candy/7" } },
        new Creature("TrollFrost", Troll, F.MountainMonsters, 800, 1.1f, 5f, "swing_l>Attack Backhand L:2.5:2:80", "swing_r:2.5:2:80"),
        new Creature("Bjorn", Bear, F.ForestMonsters, 600, 1.2f, 2.2f, "attack_bite:2.5:2:60:1:4", "attack_swipe:2.5:2:60"),
        new Creature("Unbjorn", Bear, F.PlainsMonsters, 1200, 1.3f, 2.4f, "attack_bite:2.5:2:80:1:4", "attack_swipe:2.5:2:80"),
        new Creature("Lox", Quad, F.PlainsMonsters, 1000, 1.6f, 3.5f, "attack_bite:3:3:80", "attack_stomp:3:4:90"),
        new Creature("GoblinBrute", Brute, F.PlainsMonsters, 800, 0.9f, 3f, "attack#2>attack0;attack1:2.5:2:90"),
        new Creature("GoblinBrute_Hildir", Brute, F.Boss, 2500, 1f, 3.3f, "attack#2>attack0;attack1:2.5:2:110")
            { Boss = true, Token = "$enemy_goblinbrute_hildir" },
        new Creature("FallenValkyrie", Valk, F.Demon, 3000, 1f, 3f, "attack_claw:3:2:80", "attack_dive:12:8:100") { Flying = true },
        new Creature("Serpent", Serpent, F.SeaMonsters, 800, 2f, 2f, "attack:4:3:70", "taunt:20:10:0") { Group = "sea_serpents", Loot = "SerpentScale:3:5" },
        new Creature("BonemawSerpent", Serpent, F.SeaMonsters, 2500, 2.5f, 2.5f, "attack_bite:5:3:100", "attack_breath:15:6:60", "taunt:20:10:0")
            { Group = "sea_serpents" },
        new Creature("Eikthyr", Quad, F.Boss, 500, 1.2f, 3.5f, "attack1:3:3:20", "attack2:12:6:20") { Boss = true },
        new Creature("Bonemass", Troll, F.Boss, 5000, 2.5f, 7f, "punch:4:2:100", "aoe/6:6:6:60") { Boss = true },
        new Creature("Dragon", Drake, F.Boss, 7500, 3f, 6f, "attack_bite:4:3:120", "attack_breath:20:6:80", "attack_spit:25:8:60") { Boss = true },
        new Creature("Fader", Drake, F.Boss, 20000, 5f, 10f, "attack_bite:5:3:150", "attack_fireball:25:6:100", "attack_stomp:6:5:120") { Boss = true },
    };

    /// <summary>"name1,name2,...": a chain of numbered bones.</summary>
    static string Chain(string name, int count, string format = "0") =>
        string.Join(",", Enumerable.Range(1, count).Select(i => name + i.ToString(format)));

    /// <summary>An attack clip's length, unless its spec gives one, and the time of its hit, in seconds.</summary>
    const float SwingLength = 1.5f, SwingHit = 0.6f;

    static GameObject s_holder;
    static readonly List<GameObject> s_prefabs = new List<GameObject>();
    static readonly List<StatusEffect> s_statusEffects = new List<StatusEffect>();
    static readonly Dictionary<string, GameObject> s_named = new Dictionary<string, GameObject>();
    static Shader s_shader;
    static Texture2D s_iconTexture;

    /// <summary>The status effects the host knows by name: Poison, Burning, Tared.</summary>
    public static List<StatusEffect> StatusEffects
    {
        get { Build(); return s_statusEffects; }
    }

    /// <summary>Every creature, item and effect prefab; built once while their holder lives.</summary>
    public static List<GameObject> Build()
    {
        if (s_holder != null) return s_prefabs;
        s_prefabs.Clear();
        s_named.Clear();
        s_statusEffects.Clear();
        s_holder = new GameObject("StandInPrefabs");
        s_holder.SetActive(false);
        Object.DontDestroyOnLoad(s_holder);
        s_shader = new Shader("Custom/Creature", ("_Color", ShaderPropertyType.Color), ("_TintColor", ShaderPropertyType.Color),
            ("_EmissionColor", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
        s_iconTexture = new Texture2D(4, 4, TextureFormat.RGBA32, mipChain: false) { name = "icons" };

        foreach (string loot in new[] { "Bloodbag", "Chitin", "Feathers", "SerpentScale" }) Item(loot, ItemDrop.ItemData.ItemType.Material);
        Food("ChickenMeat", 20f, 5f, 1200f);
        Food("BugMeat", 30f, 10f, 1500f);
        Effect("vfx_hit", particles: true);
        Effect("fx_tar_bubbles", particles: true);
        GameObject burning = Effect("vfx_burning", particles: true, light: true);
        s_statusEffects.Add(new SE_Poison { m_name = "Poison", m_ttl = 10f });
        s_statusEffects.Add(new SE_Burning { m_name = "Burning", m_ttl = 5f, m_startEffects = List(burning) });
        s_statusEffects.Add(new StatusEffect { m_name = "Tared", m_ttl = 6f });

        GameObject wall = Prefab("CreepProp_wall01", s_holder.transform);
        wall.AddComponent<ZNetView>();
        wall.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "creep_wall", vertices = new Vector3[3], triangles = new[] { 0, 1, 2 } };
        wall.AddComponent<MeshRenderer>().sharedMaterial = Mat("creep_wall", new Color(0.5f, 0.3f, 0.3f));

        foreach (Creature row in Creatures) Build(row);
        BuildPlayer(Valkyrie(), Tombstone());
        return s_prefabs;
    }

    static GameObject Prefab(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        if (parent == s_holder.transform) { s_prefabs.Add(go); s_named[name] = go; }
        return go;
    }

    static Material Mat(string name, Color color)
    {
        var mat = new Material(s_shader) { name = name };
        mat.SetColor("_Color", color);
        return mat;
    }

    static EffectList List(params GameObject[] prefabs) =>
        new EffectList { m_effectPrefabs = prefabs.Select(p => new EffectList.EffectData { m_prefab = p }).ToArray() };

    static GameObject Effect(string name, bool particles = false, bool light = false, float sound = 0f)
    {
        GameObject go = Prefab(name, s_holder.transform);
        GameObject part = particles ? Prefab("particles", go.transform) : null;
        if (particles)
        {
            part.AddComponent<ParticleSystem>();
            part.AddComponent<ParticleSystemRenderer>().sharedMaterial = Mat(name + "_mat", Color.white);
        }
        if (light) part.AddComponent<Light>().color = new Color(1f, 0.6f, 0.2f);
        if (sound > 0f)
        {
            var audio = go.AddComponent<AudioSource>();
            audio.spatialBlend = 1f;
            audio.maxDistance = sound;
            go.AddComponent<ZSFX>();
        }
        return go;
    }

    static ItemDrop.ItemData.SharedData Item(string name, ItemDrop.ItemData.ItemType type, float weight = 1f)
    {
        GameObject go = Prefab(name, s_holder.transform);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type;
        shared.m_weight = weight;
        Sprite icon = Sprite.Create(s_iconTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        icon.name = name;
        shared.m_icons = new[] { icon };
        return shared;
    }

    static void Food(string name, float health, float stamina, float burnTime)
    {
        ItemDrop.ItemData.SharedData food = Item(name, ItemDrop.ItemData.ItemType.Consumable, 0.5f);
        food.m_food = health;
        food.m_foodStamina = stamina;
        food.m_foodBurnTime = burnTime;
    }

    /// <summary>An attack item from its spec; adds the animation triggers it fires and the clips they play. The
    /// strike starts at mid-body and reaches the ground at its reach beyond the body.</summary>
    static GameObject AttackItem(Creature row, string spec, GameObject sound, Dictionary<string, string> moves, List<AnimationClip> swings)
    {
        string[] p = spec.Split(':');
        string head = p[0];
        string[] clips = null;
        float length = SwingLength;
        int random = 0, at = head.IndexOf('/');
        if (at >= 0) { length = float.Parse(head.Substring(at + 1), CultureInfo.InvariantCulture); head = head.Substring(0, at); }
        if ((at = head.IndexOf('>')) >= 0) { clips = head.Substring(at + 1).Split(';'); head = head.Substring(0, at); }
        if ((at = head.IndexOf('#')) >= 0) { random = int.Parse(head.Substring(at + 1)); head = head.Substring(0, at); }
        float Num(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
        string name = row.Name + "_" + head;
        float height = row.Height * 0.5f, reach = (p.Length > 5 ? Num(5) : Num(1)) + row.Radius;
        ItemDrop.ItemData.SharedData s = Item(name, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        s.m_attack = new Attack
        {
            m_attackAnimation = head,
            m_attackRandomAnimations = random,
            m_attackHeight = height,
            m_attackRange = Mathf.Sqrt(reach * reach + height * height) + 0.5f,
            m_attackType = head.StartsWith("taunt") ? Attack.AttackType.None : Attack.AttackType.Horizontal,
        };
        s.m_aiAttackRange = Num(1);
        s.m_aiAttackInterval = Num(2);
        s.m_damages.m_slash = Num(3);
        if (p.Length > 4) s.m_aiMaxHealthPercentage = Num(4);
        s.m_startEffect = List(sound);
        s.m_triggerEffect = List(sound);
        string[] triggers = random > 1 ? Enumerable.Range(0, random).Select(i => head + i).ToArray() : new[] { head };
        for (int i = 0; i < triggers.Length; i++)
        {
            moves[triggers[i]] = clips != null && i < clips.Length ? clips[i] : triggers[i];
            swings.Add(Swing(moves[triggers[i]], length, sound));
        }
        return s_named[name];
    }

    /// <summary>An attack clip: its hit event, at the same share of every swing, and, with a sound, the effect event
    /// that plays it on the swing.</summary>
    static AnimationClip Swing(string name, float length, GameObject sound)
    {
        var hit = new AnimationEvent { time = SwingHit / SwingLength * length, functionName = "OnAttackTrigger" };
        var effect = new AnimationEvent { time = hit.time * 0.5f, functionName = "Effect", objectReferenceParameter = sound };
        return new AnimationClip { name = name, length = length, events = sound != null ? new[] { effect, hit } : new[] { hit } };
    }

    /// <summary>A controller of the clips named, the attack clips given, and a clip for each other move.</summary>
    static RuntimeAnimatorController Controller(string name, Dictionary<string, string> moves, IEnumerable<string> clips, params AnimationClip[] swings)
    {
        var all = new List<AnimationClip>();
        void Clip(string clip, float length)
        {
            if (!all.Exists(c => c.name == clip)) all.Add(new AnimationClip { name = clip, length = length });
        }
        foreach (string[] clip in clips.Select(c => c.Split('/')))
            Clip(clip[0], clip.Length > 1 ? float.Parse(clip[1], CultureInfo.InvariantCulture) : 2f);
        var parameters = new List<AnimatorControllerParameter>
        {
            new AnimatorControllerParameter { name = "forward_speed", type = AnimatorControllerParameterType.Float },
            new AnimatorControllerParameter { name = "flying", type = AnimatorControllerParameterType.Bool },
        };
        foreach (string trigger in new[] { "stagger", "jump" }.Concat(moves.Keys))
            parameters.Add(new AnimatorControllerParameter { name = trigger, type = AnimatorControllerParameterType.Trigger });
        foreach (AnimationClip swing in swings)
            if (!all.Exists(c => c.name == swing.name)) all.Add(swing);
        foreach (string clip in moves.Values) Clip(clip, 1f);
        var controller = new RuntimeAnimatorController
        {
            name = name,
            Clips = all.ToArray(),
            Parameters = parameters.ToArray(),
        };
        foreach (KeyValuePair<string, string> move in moves) controller.TriggerStates[move.Key] = move.Value;
        return controller;
    }

    /// <summary>The "Visual" child: animator, animation events, the bones of the rig and the skinned body.</summary>
    static SkinnedMeshRenderer Visual(GameObject root, string rig, float height, Material mat, RuntimeAnimatorController controller, out List<Transform> bones)
    {
        GameObject visual = Prefab("Visual", root.transform);
        Animator animator = visual.AddComponent<Animator>();
        animator.runtimeAnimatorController = controller;
        visual.AddComponent<CharacterAnimEvent>();
        visual.AddComponent<AnimationEffect>().m_effectRoot = root.transform;
        bool upright = rig.StartsWith("^");
        bones = new List<Transform>();
        foreach (string chain in rig.TrimStart('^').Split('|'))
            foreach (string side in chain.Contains("{") ? new[] { "L", "R" } : new[] { "" })
            {
                string text = chain.Replace("{Side}", side == "L" ? "Left" : "Right").Replace("{S}", side).Replace("{s}", side.ToLowerInvariant());
                int gt = text.IndexOf('>');
                Transform parent = gt < 0 ? visual.transform : bones.Find(b => b.name == text.Substring(0, gt));
                foreach (string bone in text.Substring(gt + 1).Split(','))
                {
                    Transform t = Prefab(bone, parent).transform;
                    t.localPosition = parent == visual.transform ? Vector3.up * (height * 0.5f) : Offset(bone, upright) * (height * 0.25f);
                    bones.Add(t);
                    parent = t;
                }
            }
        SkinnedMeshRenderer body = Prefab("body", visual.transform).AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = Skin(root.name + "_body", body.transform, bones, height * 0.08f);
        body.bones = bones.ToArray();
        body.rootBone = bones[0];
        body.sharedMaterial = mat;
        return body;
    }

    /// <summary>Where a bone sits from its parent, by what its name says: limbs out to the side or down, the tail
    /// back, the trunk up (upright) or forward.</summary>
    static Vector3 Offset(string bone, bool upright)
    {
        string n = bone.ToLowerInvariant();
        bool Has(params string[] words) => words.Any(n.Contains);
        float side = n.StartsWith("l ") || n.StartsWith("l.") || n.StartsWith("l_") || n.StartsWith("left") || n.EndsWith(".l") || n.Contains(".l.") ? -1f
            : n.StartsWith("r ") || n.StartsWith("r.") || n.StartsWith("r_") || n.StartsWith("right") || n.EndsWith(".r") || n.Contains(".r.") ? 1f : 0f;
        if (Has("tail")) return new Vector3(0f, upright ? -0.1f : 0f, -0.3f);
        if (Has("jaw")) return new Vector3(0f, -0.1f, 0.15f);
        if (Has("wing")) return new Vector3(side * 0.4f, 0.1f, 0f);
        bool arm = Has("arm", "hand", "finger", "thumb", "middle", "shoulder");
        // An upright body stands with its upper arms out and its forearms and hands held before it.
        if (upright && arm) return Has("fore", "lower", "hand", "finger", "thumb", "middle") ? new Vector3(0f, 0f, 0.3f) : new Vector3(side * 0.3f, 0f, 0f);
        if (arm || Has("leg", "thigh", "calf", "foot", "horselink", "hoof", "toe")) return new Vector3(side * 0.15f, -0.35f, 0f);
        return upright ? new Vector3(0f, 0.3f, 0f) : new Vector3(0f, 0.05f, 0.3f);
    }

    /// <summary>A square of four vertices at each bone, each skinned wholly to its bone and mapped to its own cell of the UV grid.</summary>
    static Mesh Skin(string name, Transform space, List<Transform> bones, float size)
    {
        var vertices = new List<Vector3>();
        var uvs = new List<Vector2>();
        int cols = Mathf.CeilToInt(Mathf.Sqrt(bones.Count));
        var triangles = new List<int>();
        var weights = new BoneWeight[bones.Count * 4];
        var bindposes = new Matrix4x4[bones.Count];
        for (int i = 0; i < bones.Count; i++)
        {
            Vector3 at = space.InverseTransformPoint(bones[i].position);
            int first = vertices.Count;
            vertices.Add(at + new Vector3(-size, 0f, -size));
            vertices.Add(at + new Vector3(size, 0f, -size));
            vertices.Add(at + new Vector3(size, 0f, size));
            vertices.Add(at + new Vector3(-size, 0f, size));
            var cell = new Vector2(i % cols, i / cols) / cols;
            foreach (Vector2 corner in new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up }) uvs.Add(cell + corner / cols);
            triangles.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            for (int k = 0; k < 4; k++) weights[first + k] = new BoneWeight { boneIndex0 = i, weight0 = 1f };
            bindposes[i] = bones[i].worldToLocalMatrix * space.localToWorldMatrix;
        }
        var mesh = new Mesh { name = name };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.SetUVs(0, uvs);
        mesh.boneWeights = weights;
        mesh.bindposes = bindposes;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    static void Build(Creature row)
    {
        GameObject go = Prefab(row.Name, s_holder.transform);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        var collider = go.AddComponent<CapsuleCollider>();
        collider.radius = row.Radius;
        collider.height = row.Height;
        collider.center = Vector3.up * (row.Height * 0.5f);
        Character ch = row.Plain ? go.AddComponent<Character>() : go.AddComponent<Humanoid>();
        ch.m_name = row.Token;
        ch.m_group = row.Group;
        ch.m_faction = row.Faction;
        ch.m_health = row.Health;
        ch.m_flying = row.Flying;
        ch.m_boss = row.Boss;
        MonsterAI ai = go.AddComponent<MonsterAI>();
        go.AddComponent<ZSyncAnimation>();
        CharacterDrop drop = go.AddComponent<CharacterDrop>();

        GameObject sound = Effect("sfx_" + row.Name.ToLowerInvariant(), sound: 20f + row.Height * 5f);
        ai.m_alertedEffects = List(sound);
        ai.m_idleSound = List(sound);
        var moves = new Dictionary<string, string>();
        var swings = new List<AnimationClip>();
        var items = row.Attacks.Select(a => AttackItem(row, a, sound, moves, swings)).ToArray();
        if (ch is Humanoid humanoid) humanoid.m_defaultItems = items;

        Material mat = Mat(row.Name == "Bonemass" ? "mud" : row.Name.ToLowerInvariant(), Color.gray);
        RuntimeAnimatorController controller = Controller(row.Name, moves, new[] { "Idle", "Walk", "Run" }.Concat(row.Clips), swings.ToArray());
        SkinnedMeshRenderer body = Visual(go, row.Rig, row.Height, mat, controller, out List<Transform> bones);
        ch.m_eye = bones.Find(b => b.name.ToLowerInvariant() == "head");
        ch.m_hitEffects = List(s_named["vfx_hit"], sound);
        ch.m_deathEffects = List(Ragdoll(row.Name, body));

        var levels = go.AddComponent<LevelEffects>();
        levels.m_mainRender = body;
        levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.1f, m_hue = 0.05f, m_saturation = 0.1f, m_value = 0.1f });
        levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.2f, m_hue = -0.05f, m_saturation = 0.2f, m_value = 0.2f, m_setEmissiveColor = true });
        if (row.Rig == Serpent) go.AddComponent<Tail>().m_tailJoints = bones.Where(b => b.name.StartsWith("Tail")).ToList();

        Item("Trophy" + row.Name, ItemDrop.ItemData.ItemType.Trophy, 2f);
        drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_named["Trophy" + row.Name], m_chance = row.Boss ? 1f : 0.1f, m_levelMultiplier = false });
        foreach (string[] loot in row.Loot.Split(',').Where(l => l.Length > 0).Select(l => l.Split(':')))
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_named[loot[0]], m_amountMin = int.Parse(loot[1]), m_amountMax = int.Parse(loot[2]) });
    }

    /// <summary>The body left on death: a ragdoll with the creature's mesh and materials.</summary>
    static GameObject Ragdoll(string owner, SkinnedMeshRenderer body)
    {
        GameObject go = Prefab(owner + "_ragdoll", s_holder.transform);
        go.AddComponent<ZNetView>();
        go.AddComponent<Ragdoll>();
        SkinnedMeshRenderer corpse = Prefab("body", go.transform).AddComponent<SkinnedMeshRenderer>();
        corpse.sharedMesh = body.sharedMesh;
        corpse.sharedMaterials = body.sharedMaterials;
        return go;
    }

    /// <summary>The intro valkyrie model the player's m_valkyrie refers to, on a rig of its own.</summary>
    static GameObject Valkyrie()
    {
        GameObject go = Prefab("Valkyrie", s_holder.transform);
        go.AddComponent<ZNetView>();
        go.AddComponent<Valkyrie>();
        go.AddComponent<ZSyncTransform>();
        // Its look, read-locked as the game's: a few red accent, gold tunic and dark body texels over the whole UV range.
        var look = new Texture2D(16, 16, TextureFormat.RGBA32, mipChain: false) { name = "valkyrie_d" };
        for (int i = 0; i < 256; i++)
            look.SetPixel(i % 16, i / 16, (i % 16 + i / 16) % 4 == 0 ? new Color(0.7f, 0.08f, 0.06f)
                : (i % 16 + i / 16) % 4 == 1 ? new Color(0.62f, 0.45f, 0.18f) : new Color(0.12f, 0.11f, 0.13f));
        look.isReadable = false;
        Material mat = Mat("valkyrie", Color.white);
        mat.mainTexture = look;
        Visual(go, IntroValk, 3f, mat, Controller("Valkyrie", new Dictionary<string, string>(), new[] { "Fly", "Glide" }), out _);
        return go;
    }

    static GameObject Tombstone()
    {
        GameObject go = Prefab("Player_tombstone", s_holder.transform);
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Rigidbody>();
        go.AddComponent<TombStone>();
        go.AddComponent<Container>();
        return go;
    }

    static void BuildPlayer(GameObject valkyrie, GameObject tombstone)
    {
        GameObject go = Prefab("Player", s_holder.transform);
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Rigidbody>();
        var collider = go.AddComponent<CapsuleCollider>();
        collider.radius = 0.4f;
        collider.height = 1.85f;
        collider.center = Vector3.up * 0.925f;
        Player player = go.AddComponent<Player>();
        player.m_name = "Human";
        player.m_faction = F.Players;
        player.m_health = 25f;
        player.m_swimDepth = 1.4f;   // swims with its head above the water
        Skills skills = go.AddComponent<Skills>();
        foreach (Skills.SkillType type in System.Enum.GetValues(typeof(Skills.SkillType)))
            if (type != Skills.SkillType.None && type != Skills.SkillType.All) skills.m_skills.Add(new Skills.SkillDef { m_skill = type });
        VisEquipment vis = go.AddComponent<VisEquipment>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<ZSyncTransform>();

        var moves = new Dictionary<string, string> { ["emote_kneel"] = "Kneel", ["emote_stop"] = "Idle", ["unarmed_attack"] = "unarmed_attack" };
        SkinnedMeshRenderer body = Visual(go, Human, 1.85f, Mat("player_body", new Color(0.8f, 0.6f, 0.5f)),
            Controller("Player", moves, new[] { "Idle", "Walk", "Run" }, Swing("unarmed_attack", SwingLength, null)), out List<Transform> bones);
        var avatar = new Avatar { name = "PlayerAvatar" };
        foreach (HumanBodyBones bone in System.Enum.GetValues(typeof(HumanBodyBones)))
            if (bones.Exists(b => b.name == bone.ToString())) avatar.HumanBones[bone] = bone.ToString();
        body.transform.parent.GetComponent<Animator>().avatar = avatar;
        Mesh female = Object.Instantiate(body.sharedMesh);
        female.name = "body_female";
        vis.m_bodyModel = body;
        vis.m_models = new[]
        {
            new VisEquipment.PlayerModel { m_mesh = body.sharedMesh, m_baseMaterial = body.sharedMaterial },
            new VisEquipment.PlayerModel { m_mesh = female, m_baseMaterial = body.sharedMaterial },
        };
        player.m_head = player.m_eye = bones.Find(b => b.name == "Head");
        player.m_valkyrie = new SoftReference<GameObject>(valkyrie);
        player.m_tombstone = tombstone;
        player.m_deathEffects = List(Ragdoll("Player", body));
        ItemDrop.ItemData.SharedData fists = Item("PlayerUnarmed", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0f);
        fists.m_attack = new Attack { m_attackAnimation = "unarmed_attack" };
        fists.m_damages.m_blunt = 5f;
        fists.m_timedBlockBonus = 2f;
        player.m_unarmedWeapon = s_named["PlayerUnarmed"].GetComponent<ItemDrop>();
    }
}
