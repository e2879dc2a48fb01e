/*
 * Builds a new flying creature prefab at runtime and registers it, plus a spawner prefab for it,
 * in the game's ZNetScene. Ensure and Build are the entry points. Build clones the donor prefab
 * found by SourceName into a hidden holder object and renames it. It then replaces the donor's
 * visuals with meshes from the player's intro valkyrie asset and tunes health, persistence, items,
 * loot, size, hitbox, sound range and AI. After that it adds the creature's own components. The
 * look-dependent steps find the grafted node by LookName, so they must run after SwapModel. Static
 * fields cache the built prefab, holder and roost, so later calls only re-register them. Each
 * build writes a text report of every step to a dump file beside the plugin assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Vorehalla.Core;
using Object = UnityEngine.Object;

namespace Vorehalla.Dev
{
    /// <summary>
    /// The vorekyrie — a winged predator cloned from the game's Fallen
    /// Valkyrie. It keeps the donor's flight and attack AI, wears the intro
    /// valkyrie's model, loses its weapons and is shrunk, then gets the
    /// creature's own swallowing components on top.
    /// </summary>
    internal static class Vorekyrie
    {
        /// <summary>Name under which the creature registers in ZNetScene.</summary>
        public const string PrefabName = "Vorekyrie";

        /// <summary>Prefab the creature is cloned from.</summary>
        public const string SourceName = "FallenValkyrie";

        /// <summary>If at least this share of the intro model's bones is found
        /// inside the fallen valkyrie's skeleton, the model is grafted onto
        /// that skeleton and the creature stays alive — animations, attacks
        /// and collisions all work. Below it, fall back to grafting the whole
        /// model as a decoration: it looks right, but a foreign skeleton has
        /// none of the parameters the game's animation layer drives it with.
        /// </summary>
        private const float BoneMatchThreshold = 0.9f;

        /// <summary>Overall size on top of the game's.</summary>
        public static float Scale = 1f / 1.5f;

        /// <summary>Starting health.</summary>
        public static float Health = 600f;

        /// <summary>Name of the grafted model node under the creature.</summary>
        public const string LookName = "VorekyrieLook";

        /// <summary>Name of the creature's spawner node.</summary>
        public const string RoostName = "VorekyrieRoost";

        /// <summary>
        /// Cached creature prefab. It is set only at the end of a successful Build, so while it is
        /// null every Ensure or Build call tries the whole assembly again.
        /// </summary>
        private static GameObject _prefab;
        /// <summary>
        /// Inactive container created once and kept across scene loads. Clones parented under it
        /// stay inactive, so they act as templates and their components do not run Awake or Start.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Spawner prefab. It is built only after _prefab and _holder exist, because BuildRoost
        /// returns early without them.
        /// </summary>
        private static GameObject _roost;

        /// <summary>
        /// Resolved through L.Token on every read rather than cached. Build copies the value into
        /// the character's m_name once, at build time.
        /// </summary>
        public static string DisplayName => L.Token("vorehalla_creature_vorekyrie");

        public static GameObject Prefab => _prefab;

        /// <summary>The creature's spawner prefab.</summary>
        public static GameObject Roost => _roost;

        /// <summary>
        /// Empty until Build finishes. It then holds the text returned by VorekyriePose.Describe.
        /// </summary>
        public static string Summary { get; private set; } = "";

        /// <summary>
        /// Stable hash of PrefabName, used as the key in ZNetScene.m_namedPrefabs. It is computed
        /// once, when the type is first used.
        /// </summary>
        public static readonly int Hash = PrefabName.GetStableHashCode();

        /// <summary>Hash of the spawner's prefab name.</summary>
        public static readonly int RoostHash = RoostName.GetStableHashCode();

        /// <summary>Factor on the measured Troll's sound range that caps this
        /// creature's sound range.</summary>
        public const float Louder = 1.5f;

        /// <summary>Screen-height cut for the look's distance cull when none
        /// of the clone's own LODGroups provides one.</summary>
        private const float SquitoCut = 0.0374f;

        /// <summary>
        /// Ensures prefabs exist and are registered in the given scene.
        /// </summary>
        public static GameObject Ensure(ZNetScene scene)
        {
            // With no scene there is nothing to register into, so the method returns null without
            // building anything.
            if (scene == null) return null;

            // Build needs a Player component only to reach its intro valkyrie reference. Here that
            // comes from the scene's "Player" prefab, so no live player has to exist yet.
            if (_prefab == null)
            {
                var playerPrefab = scene.GetPrefab("Player");
                var player = playerPrefab != null ? playerPrefab.GetComponent<Player>() : null;
                if (player == null)
                {
                    VorehallaPlugin.Log.LogError("Vorekyrie: player prefab not in scene — nothing to build from.");
                    return null;
                }

                // Build returns null on every failure path and leaves _prefab null, so a later
                // Ensure call retries.
                if (Build(player) == null) return null;
            }

            // The roost needs the finished creature prefab to point at, so it is built after Build
            // and only once.
            if (_roost == null) BuildRoost();
            // Runs on every call. The per-prefab Register skips hashes already present, so each
            // scene passed in receives both prefabs while repeated calls on the same scene change
            // nothing.
            Register(scene);
            return _prefab;
        }

        /// <summary>
        /// Builds the creature's spawner: a persistent <see cref="CreatureSpawner"/>
        /// that spawns one level-1 vorekyrie, by day or night, once a player
        /// comes within <see cref="VorekyrieClearings.TriggerDistance"/> metres,
        /// and respawns it after <see cref="VorekyrieClearings.RespawnMinutes"/>.
        /// </summary>
        private static void BuildRoost()
        {
            // Both the creature prefab and the holder are required. Without them the spawner would
            // have nothing to spawn and nowhere to live.
            if (_prefab == null || _holder == null) return;

            // Parented under the inactive holder, so the spawner exists only as a template and
            // does not start spawning by itself.
            var node = new GameObject(RoostName);
            node.transform.SetParent(_holder.transform, false);

            // Marked persistent so spawner instances are saved with the world, as the creature
            // itself is.
            var view = node.AddComponent<ZNetView>();
            view.m_persistent = true;

            var spawner = node.AddComponent<CreatureSpawner>();
            spawner.m_creaturePrefab = _prefab;
            // Respawn time and trigger distance come from VorekyrieClearings, so that class is the
            // single place to tune them.
            spawner.m_respawnTimeMinuts = VorekyrieClearings.RespawnMinutes;
            spawner.m_triggerDistance = VorekyrieClearings.TriggerDistance;
            spawner.m_spawnAtDay = true;
            spawner.m_spawnAtNight = true;
            // Minimum and maximum level are both 1, so every spawn is level 1.
            spawner.m_minLevel = 1;
            spawner.m_maxLevel = 1;
            spawner.m_spawnInPlayerBase = false;
            // The spawned creature patrols around its spawn point.
            spawner.m_setPatrolSpawnPoint = true;

            // Stored only after full setup, so Ensure sees either no roost or a finished one.
            _roost = node;
            VorehallaPlugin.Log.LogInfo(
                $"Vorekyrie: roost built — respawn in {spawner.m_respawnTimeMinuts:0.#} min, " +
                $"player wakes it at {spawner.m_triggerDistance:0} m.");
        }

        private static void Register(ZNetScene scene)
        {
            // Both prefabs are registered together. Whichever one is still null is skipped by the
            // overload below.
            if (scene == null) return;
            Register(scene, _prefab, Hash, "valkyrie");
            Register(scene, _roost, RoostHash, "roost");
        }

        private static void Register(ZNetScene scene, GameObject prefab, int hash, string what)
        {
            // The first registration under a hash wins. If the hash is already taken, even by a
            // different object, nothing changes here and m_prefabs is left alone.
            if (prefab == null || scene.m_namedPrefabs.ContainsKey(hash)) return;
            // Filling the hash dictionary is what lets the scene find the prefab by name hash, for
            // example when recreating saved instances.
            scene.m_namedPrefabs[hash] = prefab;
            // The Contains check keeps m_prefabs free of duplicate entries when the hash map was
            // cleared but the list was not.
            if (!scene.m_prefabs.Contains(prefab))
                scene.m_prefabs.Add(prefab);
            VorehallaPlugin.Log.LogInfo($"Vorekyrie: {what} registered in scene (hash {hash}).");
        }

        /// <summary>Builds the creature prefab. Call after scene data is up.</summary>
        public static GameObject Build(Player player)
        {
            // Repeat calls reuse the cache. Registration goes to ZNetScene.instance, and the
            // Register overload returns quietly if that is null.
            if (_prefab != null)
            {
                // Already built: just make sure it is registered.
                Register(ZNetScene.instance);
                return _prefab;
            }

            // The donor prefab and the sound reference both come from the live scene, so nothing
            // can be built before a world is loaded.
            var scene = ZNetScene.instance;
            if (scene == null)
            {
                VorehallaPlugin.Log.LogError("Vorekyrie: ZNetScene not ready yet — need to be in the world.");
                return null;
            }

            // Looked up by name and cloned below, so the donor prefab itself is never modified.
            var source = scene.GetPrefab(SourceName);
            if (source == null)
            {
                VorehallaPlugin.Log.LogError($"Vorekyrie: prefab '{SourceName}' not found in scene.");
                return null;
            }

            // A failed load has already been logged inside LoadIntroValkyrie, so this line only
            // aborts.
            var intro = LoadIntroValkyrie(player);
            if (intro == null) return null;

            // The report gathers every step's findings and is written to disk only at the end.
            // Early failures therefore leave no report file.
            var assembly = new StringBuilder();
            assembly.AppendLine("=== Vorekyrie: creature assembly ===");
            assembly.AppendLine();
            Describe(assembly, "Fallen Valkyrie (mechanics donor)", source);
            Describe(assembly, "Intro valkyrie (model donor)", intro);

            // The holder is created lazily once and reused by BuildRoost. DontDestroyOnLoad keeps
            // the templates alive across scene changes.
            if (_holder == null)
            {
                _holder = new GameObject("VH_PrefabHolder");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }

            // Instantiating under the inactive holder makes the clone inactive in the hierarchy,
            // so its AI and networking components do not wake while it is being edited.
            var clone = Object.Instantiate(source, _holder.transform);
            clone.name = PrefabName;

            // Name and health are set only when the donor carries a Character component. Otherwise
            // both stay as the donor had them.
            var character = clone.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = DisplayName;
                character.m_health = Health;
                assembly.AppendLine($"Health: {character.m_health:0.#}.");
            }

            // The ZNetView flags decide how the network layer handles instances. Both old values
            // go to the report and the log before they are overwritten.
            var netView = clone.GetComponent<ZNetView>();
            if (netView != null)
            {
                assembly.AppendLine($"Persistence: was {netView.m_persistent}, now True.");
                // Persistent, so the creature is saved with the world.
                VorehallaPlugin.Log.LogInfo($"Vorekyrie: record persistence was {netView.m_persistent}, setting True.");
                netView.m_persistent = true;

                // Distant loading is cleared, so this prefab is not flagged for the network view's
                // distant-loading mode.
                assembly.AppendLine($"Distant loading: was {netView.m_distant}, now False.");
                VorehallaPlugin.Log.LogInfo($"Vorekyrie: record distant loading was {netView.m_distant}, clearing.");
                netView.m_distant = false;
            }
            else
            {
                VorehallaPlugin.Log.LogWarning("Vorekyrie: ZNetView not found — there'll be nothing to persist.");
            }

            // SwapModel adds the LookName child that MuteLook, CullLook and Fit look up by name,
            // so they must follow it. SwapModel also disables the donor's own renderers, which is
            // why it runs before anything new is rendered.
            SwapModel(clone, intro, assembly);
            MuteLook(clone, assembly);
            CullLook(clone, assembly);
            Disarm(clone, assembly);
            Loot(clone, scene, assembly);
            Shrink(clone, assembly);
            Fit(clone, assembly);

            // The creature's sound range is capped relative to the measured Troll's.
            var troll = scene.GetPrefab("Troll");
            // The cap is the Troll's measured sound range multiplied by Louder. For example, a
            // measured 20 would give a cap of 30.
            SoundRange.Cap(clone, SoundRange.Measure(troll, "Troll") * Louder, PrefabName);
            SoundProbe.Describe(clone, PrefabName, troll, "Troll");

            // The creature's own components; VoreSync only if it is not there yet.
            clone.AddComponent<VorekyrieBelly>();
            // Added only when absent, so a donor that already carries VoreSync does not end up
            // with two.
            if (clone.GetComponent<VoreSync>() == null) clone.AddComponent<VoreSync>();
            clone.AddComponent<VorekyrieSwallow>();
            clone.AddComponent<VorekyriePosture>();
            var stomach = clone.AddComponent<VorekyrieStomach>();
            // The faction is overridden only if the stomach component reports one and the clone
            // has a Character. Otherwise the donor's faction stays.
            if (stomach.Faction.HasValue && character != null)
            {
                assembly.AppendLine($"Faction: was {character.m_faction}, now predator.");
                character.m_faction = stomach.Faction.Value;
            }
            clone.AddComponent<VorekyrieClaw>();
            clone.AddComponent<VorekyrieTrim>();
            clone.AddComponent<VorekyriePaint>();
            clone.AddComponent<StarHealth>();
            // Focus runs last among the edits, after the stomach has possibly set the faction. It
            // needs the donor's BaseAI, which the earlier steps leave in place.
            Focus(clone, assembly);

            // The cache is assigned only here, once every step has run, so Ensure never returns a
            // half-built prefab.
            _prefab = clone;
            Register(scene);

            // Summary takes the return value of VorekyriePose.Describe, which is given the report
            // built so far.
            Summary = VorekyriePose.Describe(assembly, clone);
            assembly.AppendLine();
            assembly.AppendLine($"Registered in ZNetScene as '{PrefabName}' " +
                $"(hash {Hash}).");
            // The report file is overwritten on each successful build.
            Write(assembly);

            return _prefab;
        }

        /// <summary>
        /// Returns the intro valkyrie asset that the Player prefab references, or null with a
        /// logged error.
        /// </summary>
        private static GameObject LoadIntroValkyrie(Player player)
        {
            if (player == null)
            {
                VorehallaPlugin.Log.LogError("Vorekyrie: need a player — the model reference lives on it.");
                return null;
            }
            // An invalid reference means there is no asset to load, so the method gives up before
            // trying.
            if (!player.m_valkyrie.IsValid)
            {
                VorehallaPlugin.Log.LogError("Vorekyrie: Player.m_valkyrie reference is empty.");
                return null;
            }

            // Load, then block until the load finishes, then hold a reference. The graft shares
            // this asset's meshes and materials, so the asset is held rather than released.
            player.m_valkyrie.Load();
            player.m_valkyrie.WaitForLoadToComplete();
            player.m_valkyrie.HoldReference();

            var asset = player.m_valkyrie.Asset;
            if (asset == null)
                VorehallaPlugin.Log.LogError($"Vorekyrie: asset '{player.m_valkyrie.Name}' failed to load.");
            return asset;
        }

        private static void SwapModel(GameObject clone, GameObject intro, StringBuilder report)
        {
            // Includes inactive children. Renderers without a mesh are dropped, because they have
            // nothing to graft.
            var introMeshes = intro.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.sharedMesh != null)
                .ToArray();

            report.AppendLine();
            report.AppendLine("=== Grafting ===");

            // Without meshes nothing is hidden or grafted, so the donor's own look stays visible.
            if (introMeshes.Length == 0)
            {
                report.AppendLine("The intro model has no skinned meshes — nothing to graft.");
                VorehallaPlugin.Log.LogError("Vorekyrie: intro model has no skinned meshes.");
                return;
            }

            // Name-to-Transform map of the whole clone hierarchy. It is used both to measure the
            // overlap and to rebind bones.
            var skeleton = BuildSkeletonIndex(clone);

            // Counts every non-null bone slot across all intro meshes. A bone used by two meshes
            // counts twice.
            int total = 0, matched = 0;
            foreach (var mesh in introMeshes)
            {
                if (mesh.bones == null) continue;
                foreach (var bone in mesh.bones)
                {
                    if (bone == null) continue;
                    total++;
                    // Matching is by name only, so a bone counts as found when the clone has any
                    // transform with the same name.
                    if (skeleton.ContainsKey(bone.name)) matched++;
                }
            }

            // Share of bone slots found, for example 92 of 100 gives 0.92. Zero slots gives 0,
            // which forces the whole-model path.
            float overlap = total > 0 ? (float)matched / total : 0f;
            report.AppendLine(
                $"Bones on intro model: {total}, found in fallen valkyrie's skeleton: {matched} " +
                $"({overlap:P0}).");

            // Runs before either graft. It disables every renderer in the clone, so running it
            // after grafting would hide the new look too.
            HideOriginalLook(clone, report);

            // At or above 0.9 the meshes are rebound onto the clone's own bones. Below that the
            // whole intro object is copied in.
            if (overlap >= BoneMatchThreshold)
            {
                report.AppendLine("Skeletons matched — meshes rigged onto the fallen valkyrie's bones.");
                report.AppendLine("The creature stays fully alive: animations and attacks are native.");
                GraftMeshes(clone, introMeshes, skeleton, report);
                VorehallaPlugin.Log.LogInfo(
                    $"Vorekyrie: skeletons matched at {overlap:P0} — meshes rigged, animations native.");
            }
            else
            {
                report.AppendLine("Skeletons differ — model grafted whole, with its own animator.");
                report.AppendLine("Looks correct, but game animations don't drive it: the foreign");
                report.AppendLine("controller has none of the parameters ZSyncAnimation drives the creature with.");
                GraftWholeModel(clone, intro, report);
                VorehallaPlugin.Log.LogWarning(
                    $"Vorekyrie: skeletons matched only {overlap:P0} — model grafted whole, " +
                    $"game animations won't drive it.");
            }
        }

        /// <summary>
        /// Covers every transform in the clone, including the root and inactive ones, not just
        /// bones. When names repeat, the first one the search returns wins.
        /// </summary>
        private static Dictionary<string, Transform> BuildSkeletonIndex(GameObject clone)
        {
            var index = new Dictionary<string, Transform>();
            foreach (var t in clone.GetComponentsInChildren<Transform>(true))
                if (!index.ContainsKey(t.name)) index[t.name] = t;
            return index;
        }

        /// <summary>
        /// Takes away everything that was the fallen valkyrie's own look: the
        /// LODGroups, the renderers, the particle systems and the continuous
        /// flight effect. The skeleton stays — bones and all.
        /// </summary>
        private static void HideOriginalLook(GameObject clone, StringBuilder report)
        {
            // These counters feed only the report line.
            int renderers = 0, effects = 0;

            // The LODGroups are disabled rather than removed, so CullLook can still read their
            // thresholds later.
            foreach (var lod in clone.GetComponentsInChildren<LODGroup>(true))
                lod.enabled = false;

            // Includes inactive renderers, so none of them come back when their objects activate.
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
                renderers++;
            }

            // Emission is turned off, play-on-awake is cleared and running particles are stopped
            // and cleared. This covers systems already playing and ones that would start later.
            foreach (var ps in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                var emission = ps.emission;
                emission.enabled = false;
                var main = ps.main;
                main.playOnAwake = false;
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                effects++;
            }

            // The continuous flight effect would keep spawning while flying.
            var character = clone.GetComponent<Character>();
            // The list is replaced with an empty EffectList instead of null, so code that plays
            // the list gets nothing to spawn.
            if (character != null)
                character.m_flyingContinuousEffect = new EffectList();

            report.AppendLine($"Own renderers disabled: {renderers}, particle systems stopped: {effects}.");
            report.AppendLine("Continuous flight effect removed — the flapping mist was made of it and wing particles.");
        }

        /// <summary>
        /// Silences the AudioSources on the look node and below. Sounds played
        /// through the creature's effect lists are untouched.
        /// </summary>
        /// <param name="clone">The finished prefab — the look is its child.</param>
        /// <param name="report">The dump.</param>
        private static void MuteLook(GameObject clone, StringBuilder report)
        {
            // Transform.Find with a plain name checks direct children only. The look must
            // therefore sit directly under the clone, as both graft methods place it.
            var look = clone.transform.Find(LookName);
            if (look == null)
            {
                report.AppendLine("Look mute: no look node — nothing to mute.");
                return;
            }

            int muted = 0;
            // Only sources under the look node are touched. The donor's own AudioSources elsewhere
            // in the clone stay as they are.
            foreach (var source in look.GetComponentsInChildren<AudioSource>(true))
            {
                if (source == null) continue;
                // Each source's clip, distance range, falloff, looping and play-on-awake settings
                // are recorded before being changed.
                report.AppendLine(
                    $"Muted sound on look: '{source.name}', clip '{(source.clip != null ? source.clip.name : "none")}', " +
                    $"{source.minDistance:0.#}..{source.maxDistance:0.#} m, " +
                    $"falloff {source.rolloffMode}" +
                    (source.loop ? ", looping" : "") +
                    (source.playOnAwake ? ", plays on its own" : "") + ".");
                // Play-on-awake and looping are cleared first, then the source is stopped and
                // disabled. This way nothing restarts when an instance wakes.
                source.playOnAwake = false;
                source.loop = false;
                source.Stop();
                source.enabled = false;
                muted++;
            }

            report.AppendLine(muted > 0
                ? $"Sounds muted on look: {muted}. Voice from effect lists untouched."
                : "The look has no sounds of its own.");
        }

        /// <summary>
        /// Makes the look disappear with distance: one LODGroup on the look
        /// node, cut at the deepest threshold of the first of the clone's own
        /// LODGroups that has levels, or at <see cref="SquitoCut"/> if none does.
        /// </summary>
        /// <param name="clone">The finished prefab — its LODGroups give the cut.</param>
        /// <param name="report">The dump.</param>
        private static void CullLook(GameObject clone, StringBuilder report)
        {
            // No look node means no graft happened, for example when the intro model had no
            // meshes.
            var look = clone.transform.Find(LookName);
            if (look == null)
            {
                report.AppendLine("Distance cull: no look node — nowhere to put it.");
                return;
            }

            // Collected before any LODGroup is added here. Inactive renderers are included, so
            // they are also culled once they activate.
            var renderers = look.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                report.AppendLine("Distance cull: look has no renderers — nothing to hide.");
                return;
            }

            // Fallback threshold used when none of the clone's own LODGroups supplies levels.
            float cut = SquitoCut;
            string source = "Deathsquito's";
            foreach (var lod in clone.GetComponentsInChildren<LODGroup>(true))
            {
                // Groups inside the look itself are skipped, such as those copied in by a
                // whole-model graft. Only the donor's groups set the cut.
                if (lod == null || lod.transform.IsChildOf(look)) continue;
                var levels = lod.GetLODs();
                if (levels == null || levels.Length == 0) continue;
                // Uses the last LOD level's threshold of the first usable group. For levels at
                // 0.5, 0.2 and 0.05, the cut is 0.05.
                cut = levels[levels.Length - 1].screenRelativeTransitionHeight;
                source = "fallen valkyrie's";
                break;
            }

            // Reuses a LODGroup already on the look node, otherwise adds one.
            var group = look.GetComponent<LODGroup>()
                        ?? look.gameObject.AddComponent<LODGroup>();
            // With a single level, all look renderers show while the object fills more than the
            // cut share of screen height and are culled below it.
            group.SetLODs(new[] { new LOD(cut, renderers) });
            // Bounds are recalculated because the group was just given a new renderer set.
            group.RecalculateBounds();
            group.enabled = true;

            report.AppendLine(
                $"Distance cull: look hides at {cut:P1} of screen height (threshold {source}), " +
                $"renderers under the cull {renderers.Length}.");
        }

        /// <summary>
        /// Rebinds each intro mesh onto the clone's skeleton. The mesh and material assets are
        /// shared, and bones are mapped from intro names to clone transforms.
        /// </summary>
        private static void GraftMeshes(
            GameObject clone,
            SkinnedMeshRenderer[] introMeshes,
            Dictionary<string, Transform> skeleton,
            StringBuilder report)
        {
            // A new empty node named LookName holds one child per grafted mesh.
            var look = new GameObject(LookName).transform;
            look.SetParent(clone.transform, false);

            int meshCount = 0;
            foreach (var source in introMeshes)
            {
                var holder = new GameObject(source.name);
                holder.transform.SetParent(look, false);

                // A fresh renderer copies the source's mesh, materials, quality and
                // offscreen-update setting.
                var smr = holder.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = source.sharedMesh;
                smr.sharedMaterials = source.sharedMaterials;
                smr.quality = source.quality;
                smr.updateWhenOffscreen = source.updateWhenOffscreen;

                // Same length and order as the source bones, so the mesh's bone weight indices
                // still point at the matching slots.
                var bones = new Transform[source.bones.Length];
                for (int b = 0; b < source.bones.Length; b++)
                {
                    var original = source.bones[b];
                    // Slots whose name is missing from the skeleton stay null.
                    if (original != null)
                        skeleton.TryGetValue(original.name, out bones[b]);
                }
                smr.bones = bones;

                // The root bone is set only when its name is found. Otherwise the new renderer
                // keeps the default.
                if (source.rootBone != null && skeleton.TryGetValue(source.rootBone.name, out var root))
                    smr.rootBone = root;

                meshCount++;
            }

            report.AppendLine($"Meshes rigged: {meshCount}.");
        }

        private static void GraftWholeModel(GameObject clone, GameObject intro, StringBuilder report)
        {
            // Copies the whole intro object, with its own animator and scripts, under the clone.
            // The transform is then reset so the copy sits at the clone's origin.
            var look = Object.Instantiate(intro, clone.transform);
            look.name = LookName;
            look.transform.localPosition = Vector3.zero;
            look.transform.localRotation = Quaternion.identity;
            // Keep the intro model at its own size; it shrinks with the creature.
            look.transform.localScale = Vector3.one;

            // Scripts of the intro model would try to drive it on their own.
            int stripped = 0;
            // DestroyImmediate removes the components within the call, so the animator loop below
            // no longer sees them. The four counts add up to the reported total.
            stripped += Strip<Valkyrie>(look);
            stripped += Strip<ZSyncAnimation>(look);
            stripped += Strip<ZSyncTransform>(look);
            stripped += Strip<ZNetView>(look);
            report.AppendLine($"Model grafted whole; extra components stripped: {stripped}.");

            // Animate even when off-screen.
            foreach (var animator in look.GetComponentsInChildren<Animator>(true))
            {
                // AlwaysAnimate keeps the animator updating even when none of its renderers are
                // visible.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                report.AppendLine(
                    $"Animator '{animator.name}': controller {(animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "none")}, " +
                    $"layers {animator.layerCount}.");
            }

            // VorekyriePose is added only on this fallback path, not when the meshes were rebound
            // onto native bones.
            clone.AddComponent<VorekyriePose>();
        }

        /// <summary>
        /// Takes away everything the fallen valkyrie was attacking with: its
        /// starting items, random weapons, shields, sets and items. The
        /// unarmed attack stays.
        /// </summary>
        private static void Disarm(GameObject clone, StringBuilder report)
        {
            var humanoid = clone.GetComponent<Humanoid>();
            report.AppendLine();
            report.AppendLine("=== Attacks ===");
            // Without a Humanoid the item lists do not exist, so the report says so and the
            // creature keeps whatever it had.
            if (humanoid == null)
            {
                report.AppendLine("Humanoid not found — nothing to strip.");
                return;
            }

            // Records what the donor carried before anything is cleared.
            report.AppendLine("Was: " +
                Listed("given at birth", humanoid.m_defaultItems) + "; " +
                Listed("random weapon", humanoid.m_randomWeapon) + "; " +
                Listed("shields", humanoid.m_randomShield) + "; " +
                $"unarmed attack — {(humanoid.m_unarmedWeapon != null ? humanoid.m_unarmedWeapon.name : "none")}.");

            // Each list is replaced with an empty array rather than null, leaving the unarmed
            // weapon as the only attack.
            humanoid.m_defaultItems = new GameObject[0];
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            // Random sets and random items are cleared too, though the report lines above do not
            // list them.
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];

            report.AppendLine(
                $"Items removed, unarmed attack kept: " +
                $"{(humanoid.m_unarmedWeapon != null ? humanoid.m_unarmedWeapon.name : "none")}. " +
                $"Its damage is stripped by a patch — otherwise the AI thinks the chase is hopeless.");
        }

        /// <summary>
        /// Sets this creature's drops: chicken meat and feathers
        /// (<c>CreatureLoot.Set</c>).
        /// </summary>
        private static void Loot(GameObject clone, ZNetScene scene, StringBuilder report)
        {
            // Each tuple passes a drop's prefab name and two counts: 5 and 5 for meat, 15 and 15
            // for feathers.
            CreatureLoot.Set(clone, scene, report, PrefabName, ("ChickenMeat", 5, 5), ("Feathers", 15, 15));
        }
        /// <summary>
        /// Raises the capsule's bottom to where the model starts, so the
        /// collider matches what the eye sees. Only the bottom moves — the
        /// top stays.
        /// </summary>
        /// <param name="clone">The finished prefab, with the look grafted on.</param>
        /// <param name="report">The dump.</param>
        private static void Fit(GameObject clone, StringBuilder report)
        {
            report.AppendLine();
            report.AppendLine("=== Hitbox ===");

            // Only a CapsuleCollider on the root is adjusted. Other colliders are left alone.
            var capsule = clone.GetComponent<CapsuleCollider>();
            if (capsule == null)
            {
                report.AppendLine("No capsule — nothing to trim.");
                return;
            }

            // The look node is needed to find where the model's visible bottom lies.
            var look = clone.transform.Find(LookName);
            if (look == null)
            {
                report.AppendLine("Look not found — capsule left as is.");
                return;
            }

            // Meshes only: particles and other effects in the node have no renderer worth their bounds.
            float lowest = float.MaxValue;
            // Multiplying this by each mesh's local-to-world matrix maps mesh space into the clone
            // root's space, where the capsule's center and height live.
            var cloneToLocal = clone.transform.worldToLocalMatrix;
            foreach (var smr in look.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null) continue;
                lowest = Mathf.Min(lowest, Lowest(smr.sharedMesh.bounds, cloneToLocal * smr.transform.localToWorldMatrix));
            }
            foreach (var mf in look.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                lowest = Mathf.Min(lowest, Lowest(mf.sharedMesh.bounds, cloneToLocal * mf.transform.localToWorldMatrix));
            }

            // float.MaxValue surviving both loops means no mesh was measured.
            if (lowest == float.MaxValue)
            {
                report.AppendLine("No meshes found in look — capsule left as is.");
                return;
            }

            // The top and bottom are taken along local y from center and height, treating the
            // capsule as upright.
            float top = capsule.center.y + capsule.height * 0.5f;
            float bottom = capsule.center.y - capsule.height * 0.5f;
            // The capsule is never extended downward. If the model reaches within 0.01 of the
            // capsule bottom, or below it, nothing changes.
            if (lowest <= bottom + 0.01f)
            {
                report.AppendLine($"Capsule doesn't stick out already: bottom {bottom:0.##}, model starts at {lowest:0.##}.");
                return;
            }

            // Example: center 1 and height 2 give top 2 and bottom 0. A model starting at 0.5
            // gives height 1.5 and center 1.25, with the top still at 2. If lowest is above top
            // minus 0.1, the 0.1 minimum puts the top at lowest plus 0.1 instead.
            float height = Mathf.Max(0.1f, top - lowest);
            capsule.height = height;
            capsule.center = new Vector3(capsule.center.x, lowest + height * 0.5f, capsule.center.z);

            report.AppendLine(
                $"Bottom trimmed: was {bottom:0.##}, now {lowest:0.##} (slack {lowest - bottom:0.##} removed). " +
                $"Height {height:0.##}, center {capsule.center.y:0.##}, top {top:0.##} untouched.");
            VorehallaPlugin.Log.LogInfo(
                $"Vorekyrie: hitbox trimmed from the bottom by {lowest - bottom:0.##} — " +
                $"capsule now {height:0.##} tall from {lowest:0.##} to {top:0.##}.");
        }

        /// <summary>Lowest height (node's own space) of a mesh's box, any pose.</summary>
        private static float Lowest(Bounds bounds, Matrix4x4 into)
        {
            // Checks all eight corners of the box, since after rotation any corner can be the
            // lowest.
            float lowest = float.MaxValue;
            var min = bounds.min;
            var max = bounds.max;
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of the index choose min or max on x, y and z. Corner 5 (binary
                // 101) is max.x, min.y, max.z.
                var point = new Vector3(
                    (corner & 1) == 0 ? min.x : max.x,
                    (corner & 2) == 0 ? min.y : max.y,
                    (corner & 4) == 0 ? min.z : max.z);
                // MultiplyPoint3x4 applies the affine part of the matrix, which is all a transform
                // matrix holds.
                lowest = Mathf.Min(lowest, into.MultiplyPoint3x4(point).y);
            }
            return lowest;
        }

        /// <summary>
        /// Makes the creature smaller — the body, the star tier scales on the
        /// root and the movement speeds. Turn rates are left as they are.
        /// </summary>
        /// <param name="clone">The finished prefab.</param>
        /// <param name="report">The dump.</param>
        private static void Shrink(GameObject clone, StringBuilder report)
        {
            report.AppendLine();
            report.AppendLine("=== Size ===");

            // Multiplies whatever scale the donor had. With Scale at 1/1.5, every axis shrinks to
            // about 0.667.
            clone.transform.localScale *= Scale;
            report.AppendLine(
                $"Scale: ×{Scale:0.###} ({1f / Scale:0.##}x smaller than the fallen valkyrie). " +
                $"Capsule shrinks with the body — Unity computes it from scale.");

            // Star tiers on the root carry their own scale.
            foreach (var le in clone.GetComponentsInChildren<LevelEffects>(true))
            {
                // Only the LevelEffects on the root itself is adjusted, because its per-level
                // scales apply to the root.
                if (le.transform != clone.transform) continue;
                if (le.m_levelSetups == null) continue;
                foreach (var setup in le.m_levelSetups)
                    setup.m_scale *= Scale;
                report.AppendLine($"LevelEffects star tiers shrunk too: {le.m_levelSetups.Count} pcs.");
            }

            var character = clone.GetComponent<Character>();
            if (character == null)
            {
                report.AppendLine("Character not found — speeds left as the game's.");
                return;
            }

            // Speeds are scaled by the same factor as the body, so a speed of 12 becomes 8.
            character.m_speed *= Scale;
            character.m_runSpeed *= Scale;
            character.m_flySlowSpeed *= Scale;
            character.m_flyFastSpeed *= Scale;
            character.m_acceleration *= Scale;

            report.AppendLine(
                $"Speeds: walk {character.m_speed:0.##}, run {character.m_runSpeed:0.##}, " +
                $"fly {character.m_flySlowSpeed:0.##}..{character.m_flyFastSpeed:0.##}, " +
                $"acceleration {character.m_acceleration:0.##}. " +
                $"Turn rates untouched: {character.m_turnSpeed:0.#} and {character.m_flyTurnSpeed:0.#}.");
        }

        /// <summary>
        /// Tunes the hunting behavior: wander range and flight altitude scaled
        /// to the body, fleeing removed, chase unlimited and circling around
        /// the target.
        /// </summary>
        /// <param name="clone">The finished prefab.</param>
        /// <param name="report">The dump.</param>
        private static void Focus(GameObject clone, StringBuilder report)
        {
            report.AppendLine();
            report.AppendLine("=== Behavior ===");

            var ai = clone.GetComponent<BaseAI>();
            if (ai == null)
            {
                report.AppendLine("BaseAI not found — behavior left as the game's.");
                return;
            }

            // Absolute values are set, not the donor's values scaled. With Scale at 1/1.5, wander
            // is 4 m and altitude runs from about 1.67 to 4.67 m.
            ai.m_randomMoveRange = 6f * Scale;
            ai.m_flyAltitudeMin = 2.5f * Scale;
            ai.m_flyAltitudeMax = 7f * Scale;
            report.AppendLine(
                $"Wander {ai.m_randomMoveRange:0.#} m, " +
                $"altitude {ai.m_flyAltitudeMin:0.#}..{ai.m_flyAltitudeMax:0.#} m.");

            // The flee and circling fields exist only on MonsterAI. A plain BaseAI keeps its donor
            // settings for them.
            if (ai is not MonsterAI monster)
            {
                report.AppendLine("MonsterAI not found — flee behavior left as the game's.");
                return;
            }

            monster.m_fleeIfHurtWhenTargetCantBeReached = false;
            monster.m_fleeIfNotAlerted = false;
            // A threshold of 0 turns off fleeing on low health.
            monster.m_fleeIfLowHealth = 0f;
            monster.m_fleeInLava = false;
            // The report describes a chase distance of 0 as unlimited.
            monster.m_maxChaseDistance = 0f;

            // Circling settings are applied every build: an interval of 4 and a duration of 3.
            monster.m_circleTargetInterval = 4f;
            monster.m_circleTargetDuration = 3f;
            // The circle radius scales with the body: 10 times 1/1.5 is about 6.7 m.
            monster.m_circleTargetDistance = 10f * Scale;

            report.AppendLine(
                $"Flee removed, chase unlimited, circles around prey " +
                $"at {monster.m_circleTargetDistance:0.#} m.");
        }

        /// <summary>
        /// A null or empty array reads as none. Null entries are skipped, so an array holding only
        /// nulls prints the label with an empty list.
        /// </summary>
        private static string Listed(string what, GameObject[] items)
        {
            if (items == null || items.Length == 0) return $"{what} — none";
            var names = items.Where(i => i != null).Select(i => i.name);
            return $"{what} — {string.Join(", ", names)}";
        }

        /// <summary>
        /// Searches inactive children too and returns how many components were found and destroyed.
        /// </summary>
        private static int Strip<T>(GameObject where) where T : Component
        {
            var found = where.GetComponentsInChildren<T>(true);
            foreach (var component in found) Object.DestroyImmediate(component);
            return found.Length;
        }

        /// <summary>Spawns the creature in front of the player, for testing.</summary>
        public static GameObject Spawn(Player player, bool still, float belly)
        {
            // Build reuses the cached prefab, so repeated spawns do not rebuild it.
            var prefab = Build(player);
            if (prefab == null) return null;

            // Places the creature 4 m ahead of the player and 1.5 m up, facing back toward the
            // player.
            var pos = player.transform.position + player.transform.forward * 4f + Vector3.up * 1.5f;
            var rot = Quaternion.LookRotation(-player.transform.forward);

            // Instantiated with no parent, outside the inactive holder, so this copy is active and
            // its components run.
            var instance = Object.Instantiate(prefab, pos, rot);
            if (still)
            {
                // A still creature has every BaseAI and the stomach disabled. Other components
                // keep running.
                foreach (var ai in instance.GetComponentsInChildren<BaseAI>(true)) ai.enabled = false;
                var stomach = instance.GetComponent<VorekyrieStomach>();
                if (stomach != null) stomach.enabled = false;
            }
            // A bulge is applied only for positive values, and only if the instance has a
            // VorekyrieBelly.
            if (belly > 0f) instance.GetComponent<VorekyrieBelly>()?.SetBulge(belly);
            VorehallaPlugin.Log.LogInfo($"Vorekyrie: {(still ? "frozen" : "alive")} spawned at {pos}.");
            return instance;
        }

        /// <summary>
        /// Appends a block about one prefab to the report: its Character stats, animators, skinned
        /// meshes and the top three levels of its hierarchy.
        /// </summary>
        private static void Describe(StringBuilder sb, string title, GameObject go)
        {
            sb.AppendLine($"--- {title} ---");
            sb.AppendLine($"prefab: {go.name}");

            var character = go.GetComponent<Character>();
            if (character != null)
                sb.AppendLine($"health: {character.m_health}, flying: {character.m_flying}, " +
                              $"faction: {character.m_faction}");

            foreach (var animator in go.GetComponentsInChildren<Animator>(true))
            {
                sb.AppendLine($"animator on '{animator.name}': " +
                              $"controller {(animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "none")}, " +
                              $"avatar {(animator.avatar != null ? animator.avatar.name : "none")}, " +
                              $"isHuman {animator.isHuman}");
                if (animator.runtimeAnimatorController != null)
                    sb.AppendLine($"  parameters: {animator.parameters.Length}");
            }

            foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                sb.AppendLine($"mesh '{smr.name}': " +
                              $"vertices {(smr.sharedMesh != null ? smr.sharedMesh.vertexCount : 0)}, " +
                              $"bones {(smr.bones != null ? smr.bones.Length : 0)}, " +
                              $"materials {smr.sharedMaterials.Length}, " +
                              $"root {(smr.rootBone != null ? smr.rootBone.name : "none")}");
                if (smr.sharedMesh != null)
                    sb.AppendLine($"  bounds: {smr.sharedMesh.bounds.size}");
            }

            sb.AppendLine("hierarchy:");
            // Starts at depth 1 with a limit of 3, so children, grandchildren and
            // great-grandchildren are listed.
            AppendTree(sb, go.transform, 1, 3);
            sb.AppendLine();
        }

        private static void AppendTree(StringBuilder sb, Transform t, int depth, int maxDepth)
        {
            // Deeper children are cut off, which keeps the dump readable for large rigs.
            if (depth > maxDepth) return;
            foreach (Transform child in t)
            {
                var comps = child.GetComponents<Component>()
                    .Where(c => c != null && !(c is Transform))
                    .Select(c => c.GetType().Name);
                // Indents two spaces per level and lists each child's component types, leaving out
                // Transform and null entries.
                sb.AppendLine($"{new string(' ', depth * 2)}{child.name}  [{string.Join(", ", comps)}]");
                AppendTree(sb, child, depth + 1, maxDepth);
            }
        }

        private static void Write(StringBuilder sb)
        {
            // The dump folder sits beside the plugin assembly. If that directory cannot be
            // resolved, it falls back to the current directory.
            var dir = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".",
                "dump");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "vorekyrie.txt");
            // WriteAllText replaces any earlier report at the same path.
            File.WriteAllText(path, sb.ToString());
            VorehallaPlugin.Log.LogInfo($"Vorekyrie: assembly report -> {path}");
        }
    }
}
