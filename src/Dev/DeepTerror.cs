/*
 * Builds the Deep Terror prefab once and keeps it registered. Ensure calls Build only when no
 * prefab is cached, then Register puts the cached prefab into whichever ZNetScene it is given.
 * Build clones the leech under a hidden holder, sets its name, health, poison immunity and
 * persistence, then runs Grow, Reach, Taunt and Senses in that order, sets fixed loot, registers
 * the result and writes a report of every change. The holder, the finished prefab and the cache of
 * delayed sound copies are static and shared by all these steps, so the holder must exist before
 * Reach, Taunt or Delayed instantiate anything under it.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using Vorehalla.Core;

namespace Vorehalla.Dev
{
    // Deep Terror: the leech at ten times its size, as a prefab of its own.
    //
    // Clone the donor, grow it, register it. Growth is the scene clone's local
    // scale, which Unity applies to meshes and colliders together — so the hit
    // volume grows with the body for free. Distances (bite reach, senses,
    // wander, draft) grow by the full factor; speeds, turn rates, cooldowns and
    // animation pace by its square root.
    //
    // What deliberately does NOT grow: chase and flee range — that's
    // temperament, not size.
    internal static class DeepTerror
    {
        public const string PrefabName = "DeepTerror";
        public const string SourceName = "Leech";

        // The growth factor.
        public static float Size = 10f;

        // Health is NOT scaled by Size: ten times the length is a thousand times
        // the volume.
        public static float Health = 2000f;

        // Fixed swim speed; the figure the formula would give goes to the log only.
        public static float SwimSpeed = 12f;

        // Bite damage, all slash.
        public static float BiteDamage = 200f;

        // The strike alone is allowed to be this many times faster than the
        // overall animation pace.
        public static float Strike = 1.5f;

        /// <summary>
        /// Key under which the prefab is stored in ZNetScene.m_namedPrefabs. It uses the game's
        /// stable string hash, so the same name gives the same number on every run and every peer.
        /// </summary>
        public static readonly int Hash = PrefabName.GetStableHashCode();

        // One line on the assembled creature, for the log.
        public static string Summary { get; private set; } = "";

        // How much earlier than the latest of them the taunt's voices all play.
        public static float Earlier = 1f;

        /// <summary>
        /// _holder is the inactive parent of every clone made here. _prefab stays null until Build
        /// has finished all its steps.
        /// </summary>
        private static GameObject _prefab, _holder;

        // Sound copies with a fixed delay, by prefab name and delay.
        private static readonly Dictionary<string, GameObject> _delayed = new Dictionary<string, GameObject>();

        // The taunt comes from a different creature than the body.
        public const string SourceTaunt = "Serpent";

        // ... and a second voice for it comes from this one.
        public const string SourceVoice = "BonemawSerpent";

        public static string DisplayName => L.Token("vorehalla_creature_deepterror");

        // The square root of the growth factor — what speeds, turn rates and
        // animation pace are taken through.
        public static float Root => Mathf.Sqrt(Mathf.Max(0.0001f, Size));

        public static GameObject Prefab => _prefab;

        /// <summary>
        /// Safe to call repeatedly. After the first success it only re-registers the cached prefab,
        /// which matters when a fresh ZNetScene appears and lacks the entry.
        /// </summary>
        public static GameObject Ensure(ZNetScene scene)
        {
            if (scene == null) return null;
            // A failed Build leaves _prefab null, so the next call tries again.
            if (_prefab == null && Build(scene) == null) return null;
            Register(scene);
            return _prefab;
        }

        // ----------------------------------------------------- the assembly

        private static GameObject Build(ZNetScene scene)
        {
            // Fails only when the leech is not in the scene. That happens before anything is
            // created, so nothing is left half-built.
            GameObject donor = scene.GetPrefab(SourceName);
            if (donor == null) { VorehallaPlugin.Log.LogError($"Deep Terror: prefab '{SourceName}' not in scene."); return null; }

            // The holder is created once and reused. Because it is inactive, clones under it stay
            // inactive in the hierarchy and don't run as live objects. DontDestroyOnLoad keeps it,
            // and the cached prefab with it, across scene loads.
            if (_holder == null)
            {
                _holder = new GameObject("VH_DeepTerrorHolder");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }

            // Only the clone is edited from here on, never the donor prefab itself.
            var clone = Object.Instantiate(donor, _holder.transform);
            clone.name = PrefabName;

            var report = new StringBuilder();
            report.AppendLine("=== Deep Terror: creature assembly ===");
            report.AppendLine();
            report.AppendLine($"Donor: '{SourceName}'. Growth ×{Size:0.###}, growth root ×{Root:0.###}.");

            // Name and health are data, not anatomy.
            var ch = clone.GetComponent<Character>();
            // Without a Character, name, health and immunity are skipped, and the Summary later
            // shows swim speed as 0.
            if (ch != null)
            {
                ch.m_name = DisplayName;
                report.AppendLine($"Health: was {ch.m_health:0.#} for the leech, now {Health:0.#}.");
                ch.m_health = Health;
                report.AppendLine($"Poison: was {ch.m_damageModifiers.m_poison}, now Immune — " +
                                  "sea urchins no longer poison it.");
                ch.m_damageModifiers.m_poison = HitData.DamageModifier.Immune;
            }
            else report.AppendLine("Character not found — this isn't a creature, nothing further to check.");

            // With m_persistent set, the creature's network object is kept in the world save
            // instead of being discarded.
            var netView = clone.GetComponent<ZNetView>();
            if (netView != null)
            {
                report.AppendLine($"Persistence: was {netView.m_persistent}, now True.");
                netView.m_persistent = true;
            }

            // Added only when missing, so the component is never doubled.
            if (clone.GetComponent<VoreSync>() == null) clone.AddComponent<VoreSync>();

            // The order matters. Reach copies the bite items before Taunt appends its own item, so
            // the taunt keeps the serpent's ranges and damage instead of being stretched by Size
            // and turned into slash.
            Grow(clone, report);
            Reach(clone, report);
            Taunt(clone, scene, report);
            Senses(clone, report);

            // The blood bag and chitin it leaves behind when it dies.
            CreatureLoot.Set(clone, scene, report, "Deep Terror", ("Bloodbag", 10, 10), ("Chitin", 25, 25));

            // Set only after every step has run, so Ensure never returns a half-built creature.
            // Register needs it set.
            _prefab = clone;
            Register(scene);

            // Measured after Grow, so the length already includes the growth, and the swim figure
            // is the fixed SwimSpeed, not the formula value.
            Summary =
                $"growth ×{Size:0.##}, body {Length(clone):0.#} m, " +
                $"swim {(ch != null ? ch.m_swimSpeed : 0f):0.##} m/s, " +
                $"animation pace ×{1f / Root:0.###}";

            report.AppendLine();
            report.AppendLine($"Registered in ZNetScene as '{PrefabName}' (hash {Hash}).");
            // The report is written before returning. A failed write is only logged, and the
            // prefab is still returned.
            Write(report);
            VorehallaPlugin.Log.LogInfo($"Deep Terror: prefab assembled from '{SourceName}' — {Summary}.");
            return _prefab;
        }

        // ----------------------------------------------------- the body

        private static void Grow(GameObject clone, StringBuilder report)
        {
            report.AppendLine();
            report.AppendLine("=== Size ===");
            // Multiplies whatever scale the donor had, e.g. 1 becomes 10.
            clone.transform.localScale *= Size;
            report.AppendLine($"Scale ×{Size:0.###}: body {Length(clone):0.#} m long. " +
                              "Hit capsule and sphere grow with it — Unity computes them from scale.");

            foreach (var fx in clone.GetComponentsInChildren<LevelEffects>(true))
            {
                // Only a LevelEffects on the root object is adjusted; any on child objects are
                // skipped.
                if (fx.transform != clone.transform) continue;
                if (fx.m_levelSetups == null) continue;
                // Each star tier's scale grows by the same factor, e.g. 1.1 becomes 11.
                foreach (var setup in fx.m_levelSetups) setup.m_scale *= Size;
                report.AppendLine($"LevelEffects star tiers grew too: {fx.m_levelSetups.Count} pcs.");
            }

            var ch = clone.GetComponent<Character>();
            if (ch != null)
            {
                // With Size 10, Root is about 3.162, so a run speed of 4 becomes about 12.65.
                ch.m_speed *= Root;
                ch.m_walkSpeed *= Root;
                ch.m_runSpeed *= Root;
                ch.m_crouchSpeed *= Root;
                // Kept only for the report. The value actually used is the fixed SwimSpeed.
                float byFormula = ch.m_swimSpeed * Root;
                ch.m_swimSpeed = SwimSpeed;
                // Acceleration and turn rates are divided, not multiplied, e.g. a turn rate of 300
                // becomes about 94.9 degrees per second.
                ch.m_acceleration /= Root;
                ch.m_swimAcceleration /= Root;
                ch.m_turnSpeed /= Root;
                ch.m_runTurnSpeed /= Root;
                ch.m_swimTurnSpeed /= Root;
                // Draft is a distance, so it takes the full factor.
                ch.m_swimDepth *= Size;
                report.AppendLine($"Speeds: walk {ch.m_speed:0.##}, run {ch.m_runSpeed:0.##}, " +
                                  $"swim {ch.m_swimSpeed:0.##} m/s (taken from Bonemaw, " +
                                  $"by formula it would be {byFormula:0.##}).");
                report.AppendLine($"Acceleration: land {ch.m_acceleration:0.###}, water {ch.m_swimAcceleration:0.####}.");
                report.AppendLine($"Turn rates: land {ch.m_turnSpeed:0.#}, run {ch.m_runTurnSpeed:0.#}, " +
                                  $"water {ch.m_swimTurnSpeed:0.#} degrees per second.");
                report.AppendLine($"Draft: {ch.m_swimDepth:0.##} m.");
            }

            foreach (var tail in clone.GetComponentsInChildren<Tail>(true))
            {
                // Drift speeds up by Root while smoothing is divided by it. Tail radius is a
                // length, so it takes Size, and m_maxAngle is left alone.
                tail.m_gravity *= Root;
                tail.m_gravityInWater *= Root;
                tail.m_tailRadius *= Size;
                tail.m_smoothness /= Root;
                report.AppendLine($"Tail ({tail.m_tailJoints.Count} bones): drift {tail.m_gravity:0.###} " +
                                  $"and {tail.m_gravityInWater:0.###} in water, smoothing {tail.m_smoothness:0.####}, " +
                                  $"max angle {tail.m_maxAngle:0.#} untouched.");
            }

            var pace = clone.GetComponent<AnimationPace>();
            if (pace == null) pace = clone.AddComponent<AnimationPace>();
            // 1 / Root is about 0.316 with Size 10. With Strike 1.5, the strike plays at about
            // 0.474 of the game's pace, the product the report prints.
            pace.Pace = 1f / Root;
            pace.Striking = Strike;
            report.AppendLine($"Animation pace ×{pace.Pace:0.###} — clips play slower by exactly the same factor " +
                              "that speeds grew by.");
            report.AppendLine($"Strike is faster than the overall pace by {pace.Striking:0.##}x, " +
                              $"i.e. ×{pace.Pace * pace.Striking:0.###} of the game's.");
        }

        // ----------------------------------------------------- the bite

        private static void Reach(GameObject clone, StringBuilder report)
        {
            report.AppendLine();
            report.AppendLine("=== Bite ===");
            var hum = clone.GetComponent<Humanoid>();
            // Without a Humanoid or its default items there is no bite to stretch.
            if (hum == null || hum.m_defaultItems == null || hum.m_defaultItems.Length == 0)
            {
                report.AppendLine("No equipment on the prefab — range left as is.");
                return;
            }

            for (int i = 0; i < hum.m_defaultItems.Length; i++)
            {
                var item = hum.m_defaultItems[i];
                if (item == null) continue;

                // The bite items are separate prefabs that the leech also uses, so they are copied
                // under the holder and the copy replaces the slot. Editing them in place would
                // change every ordinary leech.
                var copy = Object.Instantiate(item, _holder.transform);
                copy.name = "DeepTerror_" + item.name;
                var shared = Shared(copy);
                // The slot is swapped even when the copy has no ItemDrop, so the original item is
                // never referenced after this.
                hum.m_defaultItems[i] = copy;
                if (shared == null)
                {
                    report.AppendLine($"'{item.name}': ItemDrop not found — numbers untouched.");
                    continue;
                }

                float before = shared.m_aiAttackRange;
                float strikeBefore = shared.m_attack != null ? shared.m_attack.m_attackRange : 0f;
                // Approach ranges take the full factor, e.g. 2 m becomes 20 m. The AI cooldown
                // takes Root, e.g. 2 s becomes about 6.32 s.
                shared.m_aiAttackRange *= Size;
                shared.m_aiAttackRangeMin *= Size;
                shared.m_aiAttackInterval *= Root;
                Stretch(shared.m_attack);
                Stretch(shared.m_secondaryAttack);
                // The old damages are held only so the report can show the before values.
                var old = shared.m_damages;
                // A new DamageTypes with only slash set, so every other damage type, including the
                // donor's pierce and poison, ends up at zero.
                shared.m_damages = new HitData.DamageTypes { m_slash = BiteDamage };
                report.AppendLine($"'{item.name}' became '{copy.name}': approach {before:0.##} -> {shared.m_aiAttackRange:0.#} m, " +
                                  $"strike {strikeBefore:0.##} -> {(shared.m_attack != null ? shared.m_attack.m_attackRange : 0f):0.#} m, " +
                                  $"cooldown {shared.m_aiAttackInterval:0.##} s.");
                report.AppendLine($"Damage: was {old.m_pierce:0.#} pierce and {old.m_poison:0.#} poison, " +
                                  $"now {shared.m_damages.m_slash:0.#} slash. " +
                                  "Ship hulls don't resist slash, pierce would be halved.");
            }
        }

        /// <summary>
        /// Scales the attack's range, height, offset and ray width by Size. A null attack, such as
        /// a missing secondary, is ignored.
        /// </summary>
        private static void Stretch(Attack attack)
        {
            if (attack == null) return;
            attack.m_attackRange *= Size;
            attack.m_attackHeight *= Size;
            attack.m_attackOffset *= Size;
            attack.m_attackRayWidth *= Size;
        }

        // ----------------------------------------------------- the taunt

        private static void Taunt(GameObject clone, ZNetScene scene, StringBuilder report)
        {
            report.AppendLine();
            report.AppendLine("=== Taunt ===");
            var hum = clone.GetComponent<Humanoid>();
            if (hum == null || hum.m_defaultItems == null)
            {
                report.AppendLine("Humanoid not found — taunt not set up.");
                return;
            }

            // Takes the first default item whose attack has a non-empty animation name. After
            // Reach these are already the copied bite items.
            string clip = null;
            foreach (var item in hum.m_defaultItems)
            {
                var attack = Shared(item)?.m_attack;
                if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) continue;
                clip = attack.m_attackAnimation;
                break;
            }
            if (clip == null)
            {
                report.AppendLine("It has no attack animation at all — nothing to substitute, taunt not set up.");
                return;
            }

            // Looks for the serpent's item whose attack type is None. If the serpent is missing,
            // Taunting returns null and the setup stops here.
            var taunt = Taunting(scene.GetPrefab(SourceTaunt));
            if (taunt == null)
            {
                report.AppendLine($"'{SourceTaunt}' has no taunt — nothing to set up.");
                VorehallaPlugin.Log.LogWarning($"Deep Terror: '{SourceTaunt}' has no taunt attack.");
                return;
            }

            // The serpent's taunt item is copied, so renaming it and swapping its animation leave
            // the serpent untouched.
            var copy = Object.Instantiate(taunt, _holder.transform);
            copy.name = "DeepTerror_Taunt";
            var shared = Shared(copy);
            shared.m_name = "vorehalla_sea_taunt";
            // The taunt plays the leech's own attack clip found above.
            shared.m_attack.m_attackAnimation = clip;

            // Arrays can't grow in place, so a new array one longer is built, with the taunt in
            // the last slot and the bite items keeping their indices.
            var items = new GameObject[hum.m_defaultItems.Length + 1];
            hum.m_defaultItems.CopyTo(items, 0);
            items[items.Length - 1] = copy;
            hum.m_defaultItems = items;

            if (clone.GetComponent<SeaTaunt>() == null) clone.AddComponent<SeaTaunt>();

            report.AppendLine($"Taken from '{SourceTaunt}': approach {shared.m_aiAttackRangeMin:0.#}..{shared.m_aiAttackRange:0.#} m, " +
                              $"within {shared.m_aiAttackMaxAngle:0.#} degrees, " +
                              $"no more than once per {shared.m_aiAttackInterval:0.#} s, swimming only.");
            report.AppendLine($"Animation substituted with its own — '{clip}': state 'vorehalla_sea_taunt' doesn't exist " +
                              "in the leech's animator, it only has two clips. Taunt appearance is done by hand.");

            // Captured before merging, so the report can show what came with the serpent's item
            // alone.
            string sound = Effects(shared.m_triggerEffect);
            // Null when the second creature is missing, has no taunt item, or that item has no
            // ItemDrop. In that case only the serpent's sounds remain.
            var voice = Shared(Taunting(scene.GetPrefab(SourceVoice)));
            if (voice == null)
            {
                report.AppendLine($"'{SourceVoice}' has no taunt — second voice not added.");
                report.AppendLine($"Sound came with the item: {sound}.");
                return;
            }

            // The second voice's start and trigger effects both go into this item's trigger list;
            // prefabs already present are not added again.
            int added = Merge(shared.m_triggerEffect, voice.m_startEffect, voice.m_triggerEffect);
            report.AppendLine($"Sound with the serpent's item: {sound}.");
            report.AppendLine($"Added from '{SourceVoice}': {added}.");
            Together(shared.m_triggerEffect, report);
            report.AppendLine($"Total in trigger: {Effects(shared.m_triggerEffect)}.");
        }

        // Makes every voice in the list play at the same moment: the latest
        // one's delay, less Earlier.
        private static void Together(EffectList list, StringBuilder report)
        {
            if (list?.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0) return;

            // Only entries whose prefab has a ZSFX count. With delays of 0–0.5 s and 2–2.5 s,
            // latest is 2.5 and, with Earlier 1, every voice plays at 1.5 s. With no ZSFX at all,
            // at clamps to 0.
            float latest = 0f;
            foreach (var e in list.m_effectPrefabs)
            {
                var sfx = e?.m_prefab != null ? e.m_prefab.GetComponent<ZSFX>() : null;
                if (sfx != null) latest = Mathf.Max(latest, sfx.m_maxDelay);
            }
            float at = Mathf.Max(0f, latest - Earlier);

            int synced = 0;
            foreach (var e in list.m_effectPrefabs)
            {
                var sfx = e?.m_prefab != null ? e.m_prefab.GetComponent<ZSFX>() : null;
                if (sfx == null) continue;
                // An entry already fixed at exactly this delay needs no copy.
                if (Mathf.Approximately(sfx.m_minDelay, at) && Mathf.Approximately(sfx.m_maxDelay, at)) continue;
                var copy = Delayed(e.m_prefab, at);
                if (copy == null) continue;
                report.AppendLine($"'{e.m_prefab.name}': delay {sfx.m_minDelay:0.##}..{sfx.m_maxDelay:0.##} -> " +
                                  $"{at:0.##} s, via its own copy.");
                // The entry is pointed at the delayed copy instead of changing the shared sound
                // prefab, which other creatures may also play.
                e.m_prefab = copy;
                synced++;
            }

            report.AppendLine(synced > 0
                ? $"Voices synced at {at:0.##} s: the latest of them waited " +
                  $"{latest:0.##} s, minus a lead of {Earlier:0.##} s from that moment."
                : $"All sounds already wait {at:0.##} s — nothing to sync.");
        }

        // A copy of the sound prefab whose every ZSFX waits exactly this long.
        private static GameObject Delayed(GameObject prefab, float delay)
        {
            if (prefab == null || _holder == null) return null;

            string key = $"{prefab.name}@{delay:0.###}";
            // The extra null check also catches a cached copy that Unity has since destroyed,
            // which then gets rebuilt.
            if (_delayed.TryGetValue(key, out var cached) && cached != null) return cached;

            var copy = Object.Instantiate(prefab, _holder.transform);
            // Restores the plain prefab name, which Instantiate would otherwise suffix with
            // "(Clone)".
            copy.name = prefab.name;
            foreach (var sfx in copy.GetComponentsInChildren<ZSFX>(true))
            {
                if (sfx == null) continue;
                // Setting both bounds to the same value turns the random delay range into one
                // fixed delay. Inactive children are included.
                sfx.m_minDelay = delay;
                sfx.m_maxDelay = delay;
            }
            _delayed[key] = copy;
            return copy;
        }

        // Adds every effect from the other lists that the target doesn't have
        // yet; returns how many were added.
        private static int Merge(EffectList into, params EffectList[] from)
        {
            if (into == null) return 0;

            // Starts from the target's current entries. A null array is treated as empty.
            var list = new List<EffectList.EffectData>(into.m_effectPrefabs ?? new EffectList.EffectData[0]);
            var seen = new HashSet<GameObject>();
            // Duplicates are judged by prefab reference. The seen set covers both the target's own
            // entries and earlier sources, so the same sound listed in two sources is added once.
            foreach (var e in list) if (e?.m_prefab != null) seen.Add(e.m_prefab);

            int added = 0;
            foreach (var source in from)
            {
                if (source?.m_effectPrefabs == null) continue;
                foreach (var e in source.m_effectPrefabs)
                {
                    if (e?.m_prefab == null || !seen.Add(e.m_prefab)) continue;
                    // A fresh EffectData is built field by field, so later edits to the merged
                    // entry, such as Together's delay swap, don't touch the source list's entry.
                    list.Add(new EffectList.EffectData
                    {
                        m_prefab = e.m_prefab,
                        m_enabled = e.m_enabled,
                        m_variant = e.m_variant,
                        m_attach = e.m_attach,
                        m_follow = e.m_follow,
                        m_inheritParentRotation = e.m_inheritParentRotation,
                        m_inheritParentScale = e.m_inheritParentScale,
                        m_multiplyParentVisualScale = e.m_multiplyParentVisualScale,
                        m_randomRotation = e.m_randomRotation,
                        m_scale = e.m_scale,
                        m_childTransform = e.m_childTransform
                    });
                    added++;
                }
            }
            // The whole array is replaced rather than edited in place.
            into.m_effectPrefabs = list.ToArray();
            return added;
        }

        // The creature's item whose attack is a taunt (no attack type).
        private static GameObject Taunting(GameObject who)
        {
            var hum = who != null ? who.GetComponent<Humanoid>() : null;
            if (hum == null || hum.m_defaultItems == null) return null;

            foreach (var item in hum.m_defaultItems)
            {
                var attack = Shared(item)?.m_attack;
                // Returns the first item whose attack type is None; a creature with none yields
                // null.
                if (attack != null && attack.m_attackType == Attack.AttackType.None) return item;
            }
            return null;
        }

        private static ItemDrop.ItemData.SharedData Shared(GameObject item)
        {
            // Null-tolerant at each step: a missing item, ItemDrop or item data all give null.
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
        }

        private static string Effects(EffectList list)
        {
            // Returns "nothing" for a null or empty list and for a list whose entries all lack a
            // prefab.
            if (list?.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0) return "nothing";

            var names = new List<string>();
            foreach (var e in list.m_effectPrefabs)
                if (e != null && e.m_prefab != null) names.Add(e.m_prefab.name);
            return names.Count > 0 ? string.Join(", ", names.ToArray()) : "nothing";
        }

        // ----------------------------------------------------- the senses

        private static void Senses(GameObject clone, StringBuilder report)
        {
            report.AppendLine();
            report.AppendLine("=== Senses ===");
            var ai = clone.GetComponent<BaseAI>();
            if (ai == null)
            {
                report.AppendLine("BaseAI not found — ranges left as the game's.");
                return;
            }

            // View, hearing and alert ranges go through Far. Wander, wake-up, circling and consume
            // ranges are multiplied outright.
            ai.m_viewRange = Far(ai.m_viewRange);
            ai.m_hearRange = Far(ai.m_hearRange);
            ai.m_randomMoveRange *= Size;
            // The time between wanders takes Root, not Size, like the other time values.
            ai.m_randomMoveInterval *= Root;
            ai.m_serpentTurnRadius *= Size;
            report.AppendLine($"Sight {ai.m_viewRange:0.#} m, hearing {ai.m_hearRange:0.#} m, " +
                              $"wander {ai.m_randomMoveRange:0.#} m every {ai.m_randomMoveInterval:0.#} s.");

            var monster = ai as MonsterAI;
            if (monster == null)
            {
                report.AppendLine("MonsterAI not found — the rest left as the game's.");
                return;
            }

            monster.m_alertRange = Far(monster.m_alertRange);
            monster.m_wakeupRange *= Size;
            monster.m_maxNoiseWakeupRange *= Size;
            monster.m_circleTargetDistance *= Size;
            monster.m_consumeRange *= Size;
            monster.m_consumeSearchRange *= Size;
            // The old value is reported before it is overwritten.
            report.AppendLine($"Structures: was {monster.m_attackPlayerObjects}, now True — " +
                              "as with the serpent and Bonemaw.");
            monster.m_attackPlayerObjects = true;
            report.AppendLine($"Alert {monster.m_alertRange:0.#} m, wakeup {monster.m_wakeupRange:0.#} m, " +
                              $"circle around prey {monster.m_circleTargetDistance:0.#} m.");
            // Chase and flee ranges are only reported, never changed.
            report.AppendLine($"Chase {monster.m_maxChaseDistance:0.#} m and flee {ai.m_fleeRange:0.#} m " +
                              "left as the donor's — that's temperament, not size.");
        }

        // Ranges of a kilometre or more are already "everything" and stay.
        private static float Far(float range)
        {
            // With Size 10, 30 becomes 300 and 1000 stays 1000, but 999 becomes 9990, so values
            // just under the threshold jump past it.
            return range >= 1000f ? range : range * Size;
        }

        // ----------------------------------------------------- helpers

        // The longest side of the largest drawn mesh, in world units.
        private static float Length(GameObject clone)
        {
            // Mesh bounds are local and ignore rotation, so this is the longest axis of the
            // largest mesh box, not an exact body length.
            float longest = 0f;
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh = null;
                // A SkinnedMeshRenderer holds its mesh itself; other renderers need a MeshFilter.
                // Renderers with neither, such as particle renderers, are skipped.
                if (r is SkinnedMeshRenderer skin) mesh = skin.sharedMesh;
                else
                {
                    var filter = r.GetComponent<MeshFilter>();
                    if (filter != null) mesh = filter.sharedMesh;
                }
                if (mesh == null) continue;

                // lossyScale includes the clone's growth, which is why the report reads about ten
                // times the leech's length after Grow.
                var size = Vector3.Scale(mesh.bounds.size, r.transform.lossyScale);
                longest = Mathf.Max(longest, Mathf.Max(size.x, Mathf.Max(size.y, size.z)));
            }
            return longest;
        }

        private static void Register(ZNetScene scene)
        {
            // Nothing is done when the hash is already present, so an existing entry under that
            // hash is never overwritten and repeated calls are harmless.
            if (_prefab == null || scene == null || scene.m_namedPrefabs.ContainsKey(Hash)) return;

            scene.m_namedPrefabs[Hash] = _prefab;
            // Checks before adding, so repeated registrations never put the prefab into the list
            // twice.
            if (!scene.m_prefabs.Contains(_prefab)) scene.m_prefabs.Add(_prefab);
            VorehallaPlugin.Log.LogInfo($"Deep Terror: registered in scene (hash {Hash}).");
        }

        // The assembly report, next to the plugin's own file.
        private static void Write(StringBuilder sb)
        {
            try
            {
                // The report goes into a "dump" folder beside the plugin's assembly, with the
                // current directory used when no folder can be derived. Each build overwrites the
                // same file.
                string dir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".", "dump");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "deepterror.txt");
                File.WriteAllText(path, sb.ToString());
                VorehallaPlugin.Log.LogInfo($"Deep Terror: assembly report -> {path}");
            }
            catch (System.Exception e)
            {
                // Any I/O failure is only logged as a warning, so it never stops the creature from
                // being built.
                VorehallaPlugin.Log.LogWarning($"Deep Terror: failed to write report — {e.Message}");
            }
        }
    }
}
