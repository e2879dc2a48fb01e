using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Vorehalla.Core;

namespace Vorehalla.Dev;

/// <summary>The serpent is built by CLONING the game's Leech prefab rather
/// than loading a bundle. The clone is then grown by formula from one
/// multiplier, and the rest of her numbers derive from that multiplier.</summary>
internal static class MistSerpent
{
    /// <summary>
    /// PrefabName is both the clone's name and the source of Hash, so renaming it changes the
    /// registered hash and the names of the item copies.
    /// </summary>
    public const string PrefabName = "MistSerpent";
    public const string SourceName = "Leech";
    public const int CoatLevel = 3;

    /// <summary>The size dial: the factor the clone's scale and every length
    /// are multiplied by.</summary>
    public static float Size = 3f;

    /// <summary>Health in the game's own unit. One number plus the size dial.</summary>
    public static float Health = 300f;

    /// <summary>The multiplier applied to every damage type of her bite.</summary>
    public static float BiteScale = 3f;

    /// <summary>How much faster the bite plays than the overall animation pace.</summary>
    public static float Strike = 1.5f;

    /// <summary>The stable hash the prefab is registered under in the scene.</summary>
    public static readonly int Hash = PrefabName.GetStableHashCode();

    /// <summary>
    /// Read once in Build and copied into m_name, so the clone keeps whatever the token resolved to
    /// at build time.
    /// </summary>
    public static string DisplayName => L.Token("vorehalla_creature_mistserpent");

    /// <summary>Square root of the size factor: speeds, turn rates, timers and
    /// animation pace scale by it rather than by the size itself.</summary>
    public static float Root => Mathf.Sqrt(Mathf.Max(0.0001f, Size));

    /// <summary>What the assembled serpent came out as, for a status line.</summary>
    public static string Summary { get; private set; } = "";

    /// <summary>
    /// Set only at the end of a successful Build. While it is null, each Ensure call tries to build
    /// again.
    /// </summary>
    private static GameObject _prefab;
    /// <summary>
    /// Created once and kept across scene loads. The serpent and her item copies are all parented
    /// under it.
    /// </summary>
    private static GameObject _holder;

    /// <summary>Built once, lives in an inactive holder the way every vanilla
    /// prefab lives, so spawning the real thing is just Instantiate + SetActive.
    /// Idempotent: the hash already being present is treated as registered.</summary>
    public static GameObject Ensure(ZNetScene scene)
    {
        if (scene == null) return null;
        // Builds only while no prefab exists. A failed build, such as a missing donor, returns
        // null and is retried on the next call.
        if (_prefab == null && Build(scene) == null) return null;
        // Called even after a Build that already registered, because a later scene may not hold
        // the hash yet. Register returns early when the hash is present.
        Register(scene);
        return _prefab;
    }

    public static GameObject Prefab => _prefab;

    /// <summary>Everything the serpent owns, applied to her clone of the
    /// leech: identity, size, speed, the tail, coat, bite, senses and loot.
    /// Every length is derived from <see cref="Size"/>.</summary>
    private static GameObject Build(ZNetScene scene)
    {
        var donor = scene.GetPrefab(SourceName);
        if (donor == null)
        {
            VorehallaPlugin.Log.LogError($"Mist Serpent: prefab '{SourceName}' not in scene.");
            return null;
        }

        if (_holder == null)
        {
            _holder = new GameObject("VH_MistSerpentHolder");
            // The holder is deactivated before anything is instantiated under it. A clone parented
            // to an inactive object gets no Awake, so the templates stay dormant.
            _holder.SetActive(false);
            // Keeps the holder, and with it _prefab and the item copies, alive across scene loads.
            Object.DontDestroyOnLoad(_holder);
        }

        var clone = Object.Instantiate(donor, _holder.transform);
        clone.name = PrefabName;

        var report = new StringBuilder();
        report.AppendLine("=== Mist Serpent: creature assembly ===");
        report.AppendLine();
        report.AppendLine($"Donor: '{SourceName}'. Growth ×{Size:0.###}, growth root ×{Root:0.###}.");

        var ch = clone.GetComponent<Character>();
        if (ch != null)
        {
            ch.m_name = DisplayName;
            // The old health is read for the report before it is overwritten, so these two lines
            // must stay in this order.
            report.AppendLine($"Health: was {ch.m_health:0.#} for the leech, now {Health:0.#}.");
            ch.m_health = Health;
        }
        else report.AppendLine("Character not found — this isn't a creature, nothing further to check.");

        var znv = clone.GetComponent<ZNetView>();
        if (znv != null)
        {
            report.AppendLine($"Persistence: was {znv.m_persistent}, now True.");
            znv.m_persistent = true;
        }

        // Guards against a second VoreSync when the donor already carries one.
        if (clone.GetComponent<VoreSync>() == null) clone.AddComponent<VoreSync>();

        // Reach and Senses read Size and Root directly, not the grown scale. Only the body length
        // in the summary depends on Grow having run first.
        Grow(clone, report);
        Paint(clone, report);
        Reach(clone, report);
        Senses(clone, report);
        CreatureLoot.Set(clone, scene, report, "Mist Serpent",
            ("BugMeat", 1, 2), ("SerpentScale", 5, 7));

        // Assigned before Register, because Register returns early while _prefab is null.
        _prefab = clone;
        Register(scene);

        // With Size 3, Root is about 1.732, so the animation pace reads ×0.577.
        Summary = $"growth ×{Size:0.##}, body {Length(clone):0.#} m, " +
                  $"swim {(ch != null ? ch.m_swimSpeed : 0f):0.##} m/s, " +
                  $"animation pace ×{1f / Root:0.###}";

        report.AppendLine();
        report.AppendLine($"Registered in ZNetScene as '{PrefabName}' (hash {Hash}).");

        // Write catches its own IO errors, so a failed report never undoes the build.
        Write(report);
        VorehallaPlugin.Log.LogInfo($"Mist Serpent: prefab assembled from '{SourceName}' — {Summary}.");
        return _prefab;
    }

    // ------------------------------------------------------------------ identity: size

    /// <summary>One dial. The mesh and everything attached to it scale by
    /// Size; speeds, turn rates, tail and animation pace derive from Root =
    /// sqrt(Size).</summary>
    private static void Grow(GameObject clone, StringBuilder report)
    {
        report.AppendLine();
        report.AppendLine("=== Size ===");

        // Collider and hit volumes are computed from scale.
        clone.transform.localScale *= Size;
        report.AppendLine(
            $"Scale ×{Size:0.###}: body {Length(clone):0.#} m long. " +
            "Hit capsule and sphere grow with it — Unity computes them from scale.");

        // Level star tiers set their own scale at spawn, so size lives on
        // each tier record too.
        foreach (var level in clone.GetComponentsInChildren<LevelEffects>(true))
        {
            // Only a LevelEffects on the root is grown. Ones on child objects are skipped.
            if (level.transform != clone.transform) continue;
            if (level.m_levelSetups == null) continue;
            // Tiers apply their own scale at spawn, so each tier is multiplied too: a tier scale
            // of 1.1 becomes 3.3 at Size 3.
            foreach (var setup in level.m_levelSetups) setup.m_scale *= Size;
            report.AppendLine($"LevelEffects star tiers grew too: {level.m_levelSetups.Count} pcs.");
        }

        var character = clone.GetComponent<Character>();
        if (character != null)
        {
            // Speeds multiply by Root, while acceleration and turn rates divide by it. At Size 3 a
            // run speed of 6 becomes about 10.4, and a turn rate of 300 becomes about 173 deg/s.
            float r = Root;
            character.m_speed          *= r;
            character.m_walkSpeed      *= r;
            character.m_runSpeed       *= r;
            character.m_crouchSpeed    *= r;
            character.m_swimSpeed      *= r;
            character.m_acceleration   /= r;
            character.m_swimAcceleration /= r;
            character.m_turnSpeed      /= r;
            character.m_runTurnSpeed   /= r;
            character.m_swimTurnSpeed  /= r;
            // Draft is a length, so it takes Size, not Root.
            character.m_swimDepth      *= Size;

            report.AppendLine(
                $"Speeds: walk {character.m_speed:0.##}, run {character.m_runSpeed:0.##}, " +
                $"swim {character.m_swimSpeed:0.##} m/s — all by formula.");
            report.AppendLine(
                $"Acceleration: land {character.m_acceleration:0.###}, water {character.m_swimAcceleration:0.####}.");
            report.AppendLine(
                $"Turn rates: land {character.m_turnSpeed:0.#}, run {character.m_runTurnSpeed:0.#}, " +
                $"water {character.m_swimTurnSpeed:0.#} degrees per second.");
            report.AppendLine($"Draft: {character.m_swimDepth:0.##} m.");
        }

        foreach (var tail in clone.GetComponentsInChildren<Tail>(true))
        {
            // Tail drift follows Root like the speeds do. Radius is a length and takes Size.
            // Smoothing is divided by Root.
            tail.m_gravity      *= Root;
            tail.m_gravityInWater *= Root;
            tail.m_tailRadius   *= Size;
            tail.m_smoothness   /= Root;
            report.AppendLine(
                $"Tail ({tail.m_tailJoints.Count} bones): drift {tail.m_gravity:0.###} " +
                $"and {tail.m_gravityInWater:0.###} in water, smoothing {tail.m_smoothness:0.####}, " +
                $"max angle {tail.m_maxAngle:0.#} untouched.");
        }

        var pace = clone.GetComponent<AnimationPace>();
        if (pace == null) pace = clone.AddComponent<AnimationPace>();
        // At Size 3 the pace is about 0.577, and the bite plays at 0.577 × 1.5 ≈ 0.866 of the
        // game's speed.
        pace.Pace = 1f / Root;
        pace.Striking = Strike;
        report.AppendLine(
            $"Animation pace ×{pace.Pace:0.###} — clips play slower by exactly the same factor " +
            "that speeds grew by.");
        report.AppendLine(
            $"Strike is faster than the overall pace by {pace.Striking:0.##}x, " +
            $"i.e. ×{pace.Pace * pace.Striking:0.###} of the game's.");
    }

    /// <summary>Colour comes from the leech's own LevelEffects record: the
    /// second tier's hue, saturation, value and emission are written once into
    /// a copy of the main renderer's material.</summary>
    private static void Paint(GameObject clone, StringBuilder report)
    {
        report.AppendLine();
        report.AppendLine("=== Coat ===");

        int painted = 0;
        foreach (var level in clone.GetComponentsInChildren<LevelEffects>(true))
        {
            if (level == null || level.m_mainRender == null) continue;
            // Index 1 is read below, so at least two tiers are required.
            if (level.m_levelSetups == null || level.m_levelSetups.Count < 2) continue;
            var tier = level.m_levelSetups[1];

            var shared = level.m_mainRender.sharedMaterials;
            // A renderer with no first material is skipped and not counted.
            if (shared == null || shared.Length == 0 || shared[0] == null) continue;

            // Her own material copy, tinted by the record's own numbers:
            // _Hue, _Saturation and _Value, then emission.
            var tinted = new Material(shared[0]);
            tinted.SetFloat("_Hue", tier.m_hue);
            tinted.SetFloat("_Saturation", tier.m_saturation);
            tinted.SetFloat("_Value", tier.m_value);
            if (tier.m_setEmissiveColor) tinted.SetColor("_EmissionColor", tier.m_emissiveColor);

            // sharedMaterials returns a copy of the array, so the edited array must be assigned
            // back for the renderer to use the tinted material. The donor's material object is
            // never modified.
            shared[0] = tinted;
            level.m_mainRender.sharedMaterials = shared;
            painted++;

            report.AppendLine(
                $"'{level.m_mainRender.name}': hue {tier.m_hue:0.###}, " +
                $"saturation {tier.m_saturation:0.###}, value {tier.m_value:0.###}"
                + (tier.m_setEmissiveColor ? $", glow {tier.m_emissiveColor}" : ", no glow")
                + " — via its own material copy.");
        }

        report.AppendLine(painted > 0
            ? $"Wearing tier {CoatLevel} coat (two stars), renderers {painted}. " +
              "Level stayed at one: no stars in the UI, no health/damage multipliers either."
            : $"No LevelEffects tier {CoatLevel} found — coat stayed the leech's.");
    }
    // ------------------------------------------------------------------ identity: reach

    /// <summary>Each default item is replaced by a private copy whose attack
    /// ranges and lengths grow with Size, whose cooldown grows with Root and
    /// whose damage is multiplied by BiteScale.</summary>
    private static void Reach(GameObject clone, StringBuilder report)
    {
        report.AppendLine();
        report.AppendLine("=== Bite ===");

        var humanoid = clone.GetComponent<Humanoid>();
        // With no default items, the bite keeps the donor's numbers entirely.
        if (humanoid == null || humanoid.m_defaultItems == null || humanoid.m_defaultItems.Length == 0)
        {
            report.AppendLine("No equipment on the prefab — bite left as is.");
            return;
        }

        for (int i = 0; i < humanoid.m_defaultItems.Length; i++)
        {
            var item = humanoid.m_defaultItems[i];
            if (item == null) continue;

            // The items are the game's shared prefabs: she gets a private
            // copy, so the game's own items never change.
            var clawClone = Object.Instantiate(item, _holder.transform);
            clawClone.name = PrefabName + "_" + item.name;

            var drop = clawClone.GetComponent<ItemDrop>();
            var s = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
            // The slot is replaced even when no ItemDrop is found, so the serpent never points at
            // the game's own item.
            humanoid.m_defaultItems[i] = clawClone;
            if (s == null)
            {
                report.AppendLine($"'{item.name}': ItemDrop not found — numbers untouched.");
                continue;
            }

            var oldRange = s.m_aiAttackRange;
            // Captured before Stretch, so the report can show the before and after values.
            var oldCone  = s.m_attack?.m_attackRange ?? 0f;

            s.m_aiAttackRange *= Size;
            s.m_aiAttackRangeMin *= Size;
            // The interval is a time, so it takes Root: 2 s becomes about 3.46 s at Size 3.
            s.m_aiAttackInterval *= Root;
            // The blow's own geometry, and only that: offsets that aren't a
            // length stay the Leech's.
            Stretch(s.m_attack);
            Stretch(s.m_secondaryAttack);

            // Every damage type scales by the bite multiplier; poison is
            // left as it is.
            var oldD = s.m_damages;
            var d    = s.m_damages;
            // Poison is not in this list, so it keeps the donor's value. With BiteScale 3, a
            // pierce of 10 becomes 30.
            d.m_damage  *= BiteScale;
            d.m_blunt   *= BiteScale;
            d.m_slash   *= BiteScale;
            d.m_pierce  *= BiteScale;
            d.m_chop    *= BiteScale;
            d.m_pickaxe *= BiteScale;
            d.m_fire    *= BiteScale;
            d.m_frost   *= BiteScale;
            d.m_lightning *= BiteScale;
            d.m_spirit  *= BiteScale;
            // The scaled damages are written back to the item as a whole.
            s.m_damages = d;

            report.AppendLine(
                $"'{item.name}' became '{clawClone.name}': approach {oldRange:0.##} -> {s.m_aiAttackRange:0.#} m, " +
                $"strike {oldCone:0.##} -> {s.m_attack?.m_attackRange ?? 0f:0.#} m, " +
                $"cooldown {s.m_aiAttackInterval:0.##} s.");
            report.AppendLine(
                $"Damage: pierce {oldD.m_pierce:0.#} -> {d.m_pierce:0.#} (×{BiteScale:0.##}), " +
                $"poison {oldD.m_poison:0.#} -> {d.m_poison:0.#} — left untouched on purpose.");
        }
    }

    /// <summary>Everything in an Attack that is a length moves with the body;
    /// everything measured in degrees or times does not.</summary>
    private static void Stretch(Attack attack)
    {
        // A null attack, such as an item without a secondary, is left alone.
        if (attack == null) return;
        attack.m_attackRange   *= Size;
        attack.m_attackHeight  *= Size;
        attack.m_attackOffset  *= Size;
        attack.m_attackRayWidth *= Size;
    }

    // ------------------------------------------------------------------ identity: senses

    /// <summary>Sight, hearing, wander and turn radius grow with the body;
    /// ranges of 1000 m or more are left as they are. For a MonsterAI the
    /// alert, wakeup, circling and consume ranges grow too, while chase
    /// distance, flee range and structure attacks stay the donor's.</summary>
    private static void Senses(GameObject clone, StringBuilder report)
    {
        report.AppendLine();
        report.AppendLine("=== Senses ===");

        var ai = clone.GetComponent<BaseAI>();
        if (ai == null) { report.AppendLine("BaseAI not found — ranges left as the game's."); return; }

        // Ranges below 1000 m are multiplied: a 30 m view becomes 90 m at Size 3. Ranges of 1000 m
        // or more are kept as they are.
        float Far(float range) => range >= 1000f ? range : range * Size;

        ai.m_viewRange          = Far(ai.m_viewRange);
        ai.m_hearRange          = Far(ai.m_hearRange);
        ai.m_randomMoveRange    *= Size;
        // The interval is a time, so it takes Root rather than Size.
        ai.m_randomMoveInterval *= Root;
        ai.m_serpentTurnRadius  *= Size;

        report.AppendLine(
            $"Sight {ai.m_viewRange:0.#} m, hearing {ai.m_hearRange:0.#} m, " +
            $"wander {ai.m_randomMoveRange:0.#} m every {ai.m_randomMoveInterval:0.#} s.");

        if (ai is MonsterAI monster)
        {
            monster.m_alertRange            = Far(monster.m_alertRange);
            monster.m_wakeupRange           *= Size;
            monster.m_maxNoiseWakeupRange   *= Size;
            monster.m_circleTargetDistance  *= Size;
            monster.m_consumeRange          *= Size;
            monster.m_consumeSearchRange    *= Size;
            report.AppendLine(
                $"Alert {monster.m_alertRange:0.#} m, wakeup {monster.m_wakeupRange:0.#} m, " +
                $"circle around prey {monster.m_circleTargetDistance:0.#} m.");
            report.AppendLine(
                $"Chase {monster.m_maxChaseDistance:0.#} m, flee {ai.m_fleeRange:0.#} m " +
                $"and structures ({monster.m_attackPlayerObjects}) left as the donor's.");
        }
        else report.AppendLine("MonsterAI not found — the rest left as the game's.");
    }

    // ------------------------------------------------------------------ reading

    /// <summary>The longest world-space extent of any mesh on the clone.</summary>
    private static float Length(GameObject clone)
    {
        float longest = 0f;
        foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
        {
            Mesh mesh = null;
            if (r is SkinnedMeshRenderer smr) mesh = smr.sharedMesh;
            else if (r.GetComponent<MeshFilter>() is { } mf) mesh = mf.sharedMesh;
            if (mesh == null) continue;
            // Mesh bounds are in local space and multiplied by lossyScale, so rotation is ignored.
            // For example, bounds of 1 × 0.2 × 0.3 at scale 3 give 3 m.
            var size = Vector3.Scale(mesh.bounds.size, r.transform.lossyScale);
            longest = Mathf.Max(longest, Mathf.Max(size.x, Mathf.Max(size.y, size.z)));
        }
        return longest;
    }

    private static void Register(ZNetScene scene)
    {
        // When the hash is already present, the existing entry is kept and nothing is added.
        if (_prefab == null || scene == null || scene.m_namedPrefabs.ContainsKey(Hash)) return;
        scene.m_namedPrefabs[Hash] = _prefab;
        // The list check keeps m_prefabs free of duplicates when the hash was removed but the
        // prefab stayed in the list.
        if (!scene.m_prefabs.Contains(_prefab)) scene.m_prefabs.Add(_prefab);
        VorehallaPlugin.Log.LogInfo($"Mist Serpent: registered in scene (hash {Hash}).");
    }

    /// <summary>Her own assembly report, written to dump/mistserpent.txt next
    /// to the plugin.</summary>
    private static void Write(StringBuilder sb)
    {
        try
        {
            // Falls back to the relative "." path when the assembly's directory cannot be
            // determined.
            var dir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".", "dump");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "mistserpent.txt");
            File.WriteAllText(path, sb.ToString());
            VorehallaPlugin.Log.LogInfo($"Mist Serpent: assembly report -> {path}");
        }
        catch (System.Exception e)
        {
            // A failure is only logged as a warning. The prefab stays built and registered.
            VorehallaPlugin.Log.LogWarning($"Mist Serpent: failed to write report — {e.Message}");
        }
    }
}
