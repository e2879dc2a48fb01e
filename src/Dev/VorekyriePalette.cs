/*
 * Controls a replacement model that sits under the child named by Vorekyrie.LookName, beside the
 * rest of the object's own skeleton. VorekyriePose pairs the bones used by the model's skinned
 * meshes with same-named skeleton bones. With at least 80% paired, it disables the model's
 * animators and copies rotations, plus the root bone's position, from skeleton to model. Otherwise
 * the model's animators run, with Glide swapped for Fly. VorekyrieTrim swaps the model's largest
 * skinned mesh for a copy with triangles dropped by bone weight or texture colour, or with
 * colour-marked vertices smoothed; its settings are static fields shared by every instance.
 * VorekyriePalette holds hue and tint settings with three presets.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Vorehalla.Dev;

/// <summary>
/// Settings bag of hue, tint, kept-part, lift and warm values; the three presets below are shared
/// static instances, so changing a field on one changes it for every holder of that preset.
/// </summary>
internal sealed class VorekyriePalette
{
    /// <summary>
    /// Tint is off here, so Plain's tint, lift and warm fields keep their defaults; only Name, Hue
    /// and EyeHue are set.
    /// </summary>
    public static readonly VorekyriePalette Plain = new() { Name = "plain", Hue = 124f, Tint = false, EyeHue = 124f };
    /// <summary>
    /// Star turns Tint on but with TintSaturation 0, and keeps the default lift range 0.55..0.95.
    /// </summary>
    public static readonly VorekyriePalette Star = new()
    {
        Name = "star", Hue = 196f, Tint = true,
        LiftLow = 0.55f, LiftHigh = 0.95f, LiftSpan = 0.45f,
        TintHue = 0f, TintSaturation = 0f,
        WarmLow = 8f, WarmHigh = 60f, WarmFloor = 0.12f, WarmValue = 0.45f,
        EyeHue = 184f,
    };
    /// <summary>
    /// Plains differs from Star in Hue and EyeHue 0, a lower lift range 0.36..0.78 and a tint of
    /// hue 45 at saturation 0.3; warm values are the same.
    /// </summary>
    public static readonly VorekyriePalette Plains = new()
    {
        Name = "plains", Hue = 0f, Tint = true,
        LiftLow = 0.36f, LiftHigh = 0.78f, LiftSpan = 0.45f,
        TintHue = 45f, TintSaturation = 0.3f,
        WarmLow = 8f, WarmHigh = 60f, WarmFloor = 0.12f, WarmValue = 0.45f,
        EyeHue = 0f,
    };

    public string Name = "plain";

    public float Hue = 124f;
    public float Window = 25f;
    public float Edge = 8f;
    public float Floor = 0.5f;
    public float Saturation = 1f;
    public float Value = 1f;

    public bool Tint;
    public float TintHue;
    public float TintSaturation;

    /// <summary>
    /// Field initializers run per instance, so each palette gets its own list, and editing one Keep
    /// list leaves the others untouched.
    /// </summary>
    public List<string> Keep = ["leg2", "toe"];

    public float LiftLow = 0.55f;
    public float LiftHigh = 0.95f;
    public float LiftSpan = 0.45f;

    public float WarmLow = 8f;
    public float WarmHigh = 60f;
    public float WarmFloor = 0.12f;
    public float WarmValue = 0.45f;

    /// <summary>
    /// A palette built with no initializer matches Plain in Name and Hue 124 but has EyeHue 184,
    /// since Plain sets EyeHue to 124.
    /// </summary>
    public float EyeHue = 184f;
}

/// <summary>
/// Decided once in Start: either the model follows the skeleton through Tick, or the model's own
/// animators run; nothing in this class switches between the two later.
/// </summary>
internal sealed class VorekyriePose : MonoBehaviour
{
    // Share of the model's bones that must find a counterpart in the game skeleton.
    private const float MinimumMatch = 0.8f;

    /// <summary>
    /// Set to true only by a successful Bind and never cleared here; Tick does nothing while it is
    /// false.
    /// </summary>
    public bool Driving { get; private set; }

    /// <summary>
    /// Parallel with _target: _source[i] is the skeleton bone whose local rotation is copied onto
    /// the model bone _target[i].
    /// </summary>
    private Transform[] _source;
    private Transform[] _target;
    /// <summary>
    /// Only animators under the model that have a controller; animators without one are neither
    /// stopped nor restarted.
    /// </summary>
    private Animator[] _ownAnimators;
    /// <summary>
    /// When a CharacterAnimEvent exists below this object, LateUpdate does not call Tick, so the
    /// pose is copied only when the public Tick is called.
    /// </summary>
    private bool _hasAnimEvent;
    /// <summary>
    /// Index into both pair arrays of the bone whose local position is also copied; -1 means
    /// positions are never copied.
    /// </summary>
    private int _root = -1;

    /// <summary>
    /// Without the model child, Start leaves every field unset and Driving false, so Tick stays
    /// inert.
    /// </summary>
    private void Start()
    {
        Transform look = transform.Find(Vorekyrie.LookName);
        if (look == null) return;

        _ownAnimators = look.GetComponentsInChildren<Animator>(true)
            .Where(a => a.runtimeAnimatorController != null).ToArray();
        _hasAnimEvent = GetComponentInChildren<CharacterAnimEvent>(true) != null;

        // A failed Bind, whether from no skinned bones or too few matches, falls back to the
        // model's own animation.
        if (Bind(look)) StopOwnAnimation(); else StartOwnAnimation();
    }

    // Pairs every bone the model's meshes use with the game skeleton bone of the
    // same name, exact or simplified.
    private bool Bind(Transform look)
    {
        // Both maps index the skeleton outside the model; on duplicate names the first transform
        // in GetComponentsInChildren order wins.
        Dictionary<string, Transform> exact = new();
        Dictionary<string, Transform> loose = new();
        foreach (Transform bone in GetComponentsInChildren<Transform>(true))
        {
            // IsChildOf is also true for the look transform itself, so the model root is excluded
            // along with its subtree.
            if (bone.IsChildOf(look)) continue;
            if (!exact.ContainsKey(bone.name)) exact[bone.name] = bone;
            string key = Simplify(bone.name);
            // Names that simplify to nothing, such as pure punctuation, get no loose key.
            if (key.Length > 0 && !loose.ContainsKey(key)) loose[key] = bone;
        }

        // Distinct bones across all the model's skinned meshes; a bone shared by several meshes is
        // paired once.
        List<Transform> model = new();
        foreach (SkinnedMeshRenderer mesh in look.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (mesh.bones == null) continue;
            foreach (Transform bone in mesh.bones)
                if (bone != null && !model.Contains(bone)) model.Add(bone);
        }
        if (model.Count == 0) return false;

        List<Transform> pairedSource = new();
        List<Transform> pairedTarget = new();
        List<string> unpaired = new();
        foreach (Transform bone in model)
        {
            Transform counterpart;
            // Exact name first, then the simplified form: a model bone "rig:Spine1" simplifies to
            // "spine1" and pairs with a skeleton bone "Spine1".
            if (!exact.TryGetValue(bone.name, out counterpart))
                loose.TryGetValue(Simplify(bone.name), out counterpart);
            // Several model bones may pair with the same skeleton bone; each gets its own entry in
            // the arrays.
            if (counterpart != null) { pairedSource.Add(counterpart); pairedTarget.Add(bone); }
            else unpaired.Add(bone.name);
        }

        // Example: 40 of 50 bones gives 0.8, which is not below MinimumMatch and passes; 39 of 50
        // gives 0.78 and fails.
        float share = (float)pairedTarget.Count / model.Count;
        if (share < MinimumMatch)
        {
            // Lists at most 20 unpaired names to keep the log line bounded.
            VorehallaPlugin.Log.LogWarning($"Vorekyrie: pose not transferred — model bones {model.Count}, " +
                $"found in game skeleton {pairedTarget.Count} ({share:P0}). " +
                $"Not found: {string.Join(", ", unpaired.Take(20))}");
            return false;
        }

        _source = pairedSource.ToArray();
        _target = pairedTarget.ToArray();
        // Computed on model bones because positions are written to them; the same index addresses
        // the matching skeleton bone.
        _root = FindRoot(_target);
        Driving = true;

        // Lists at most 10 unpaired names when the transfer still succeeded.
        VorehallaPlugin.Log.LogInfo($"Vorekyrie: pose transferred from game skeleton, bones {pairedTarget.Count} " +
            $"of {model.Count} ({share:P0})." +
            (unpaired.Count > 0 ? $" Left without a pair: {string.Join(", ", unpaired.Take(10))}" : ""));
        return true;
    }

    // With the pose transferred, the model's own animators would fight it.
    private void StopOwnAnimation()
    {
        // Only reached from Start after _ownAnimators is filled.
        foreach (Animator animator in _ownAnimators) animator.enabled = false;
    }

    // Without a transferred pose, the model runs its own flying cycle.
    private void StartOwnAnimation()
    {
        // OnlyFly runs first so the animator is rebound and restarted with the swapped controller
        // already in place.
        foreach (Animator animator in _ownAnimators)
        {
            OnlyFly(animator);
            animator.enabled = true;
            animator.Rebind();
            animator.Play(0, 0, 0f);
        }
    }

    // Through an override controller the "Glide" clip is replaced by the "Fly" clip,
    // so the model keeps one flying cycle. Controllers without both clips are left alone.
    private const string FlyClip = "Fly";
    private const string GlideClip = "Glide";

    private static void OnlyFly(Animator animator)
    {
        RuntimeAnimatorController baked = animator.runtimeAnimatorController;
        // A controller that is already an override is left as is, so repeated calls never stack
        // overrides.
        if (baked == null || baked is AnimatorOverrideController) return;

        AnimationClip fly = null;
        bool hasGlide = false;
        // If several clips are named Fly, the last one seen is used.
        foreach (AnimationClip clip in baked.animationClips)
        {
            if (clip == null) continue;
            if (clip.name == FlyClip) fly = clip;
            else if (clip.name == GlideClip) hasGlide = true;
        }
        if (fly == null || !hasGlide)
        {
            VorehallaPlugin.Log.LogWarning($"Vorekyrie: controller {baked.name} has no pair of '{FlyClip}' and '{GlideClip}' — gliding will stay as it was.");
            return;
        }

        // The AnimatorOverrideController name indexer replaces the clip named Glide wherever the
        // base controller uses it.
        var overridden = new AnimatorOverrideController(baked) { [GlideClip] = fly };
        animator.runtimeAnimatorController = overridden;
        VorehallaPlugin.Log.LogInfo($"Vorekyrie: gliding discarded — '{GlideClip}' now plays clip '{FlyClip}'.");
    }

    /// <summary>
    /// Copies local rotations only, so the model keeps its own bone lengths; a pair with a
    /// destroyed bone on either side is skipped.
    /// </summary>
    public void Tick()
    {
        if (!Driving) return;
        for (int i = 0; i < _target.Length; i++)
        {
            Transform source = _source[i];
            Transform target = _target[i];
            if (source == null || target == null) continue;
            target.localRotation = source.localRotation;
        }
        // The root also follows the game skeleton's position.
        if (_root >= 0) _target[_root].localPosition = _source[_root].localPosition;
    }

    /// <summary>
    /// Returns the first bone that lies under no other paired bone. Example: for [Spine, Hips] with
    /// Spine under Hips, index 0 is inside and 1 is returned. With several unrelated top bones,
    /// only the first gets its position copied.
    /// </summary>
    private static int FindRoot(Transform[] bones)
    {
        for (int i = 0; i < bones.Length; i++)
        {
            bool inside = false;
            for (int j = 0; j < bones.Length && !inside; j++)
                if (i != j && bones[i].IsChildOf(bones[j])) inside = true;
            if (!inside) return i;
        }
        return -1;
    }

    // Drops a prefix up to the last ':' or '|' and keeps only lowercase letters and digits.
    private static string Simplify(string name)
    {
        // Null and empty names yield an empty key, which Bind never stores.
        if (string.IsNullOrEmpty(name)) return "";
        int cut = name.LastIndexOfAny([':', '|']);
        // Example: "Armature|Left_Leg.001" is cut to "Left_Leg.001" and then reduced to
        // "leftleg001".
        if (cut >= 0) name = name[(cut + 1)..];
        System.Text.StringBuilder sb = new(name.Length);
        foreach (char ch in name)
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString();
    }

    /// <summary>
    /// Runs after the frame's animation update, so the skeleton pose copied here is the current
    /// frame's.
    /// </summary>
    private void LateUpdate()
    {
        if (!_hasAnimEvent) Tick();
    }

    // Which of the model's bones have no counterpart in the game skeleton, and
    // whether the pose transfers.
    public static string Describe(System.Text.StringBuilder report, GameObject prefab)
    {
        Transform look = prefab.transform.Find(Vorekyrie.LookName);
        if (look == null) return "";
        // Holds raw and simplified skeleton names together, so a model name matches either way.
        HashSet<string> skeleton = new();
        foreach (Transform bone in prefab.GetComponentsInChildren<Transform>(true))
            if (!bone.IsChildOf(look)) { skeleton.Add(bone.name); skeleton.Add(Simplify(bone.name)); }
        // Counts distinct bone names, unlike Bind, which counts distinct transforms, so two model
        // bones with one name count once here.
        HashSet<string> model = new();
        foreach (SkinnedMeshRenderer mesh in look.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (mesh.bones == null) continue;
            foreach (Transform bone in mesh.bones) if (bone != null) model.Add(bone.name);
        }
        List<string> unpaired = model.Where(n => !skeleton.Contains(n) && !skeleton.Contains(Simplify(n))).ToList();

        report.AppendLine();
        report.AppendLine("=== Pose Transfer ===");
        report.AppendLine($"Bones bent by model meshes: {model.Count}, " +
            $"found in game skeleton: {model.Count - unpaired.Count}.");
        int matched = model.Count - unpaired.Count;
        // A model with no skinned bones gets share 0 and is reported as not transferring, as Bind
        // also refuses it.
        float share = model.Count > 0 ? (float)matched / model.Count : 0f;
        if (unpaired.Count > 0)
            report.AppendLine("Without a pair: " + string.Join(", ", unpaired));
        else
            report.AppendLine("All bones found a pair.");
        return share >= MinimumMatch
            ? $"pose transfers from game skeleton ({matched} of {model.Count} bones) — " +
              "model follows game animations"
            : $"pose does NOT transfer: matched {matched} of {model.Count} bones ({share:P0}), " +
              $"need at least {MinimumMatch:P0} — model lives on its own cycle";
    }
}

// Removes triangles from the model's largest skinned mesh: those weighted mostly to
// the listed bones (optionally only inside a box given as shares of the mesh bounds),
// and those whose texture colour lies near CutColor.
internal sealed class VorekyrieTrim : MonoBehaviour
{
    /// <summary>
    /// Static settings: every trim instance reads the same values, and CutByColor changes them for
    /// all later Apply calls.
    /// </summary>
    public static List<string> Bones = ["spine0.001", "spine0.002", "spine0.003", "spine0.004", "spine0.005",
        "spine0.006", "spine0.007", "spine0.009", "spine0.010", "spine0.011"];
    /// <summary>
    /// From and To are 0..1 shares of the mesh bounds per axis; their order does not matter, as
    /// Apply takes the per-axis min and max.
    /// </summary>
    public static Vector3 From = new(0.30f, 0.10f, 0.25f);
    public static Vector3 To = new(0.70f, 0.64f, 0.72f);
    /// <summary>
    /// Checked only in Start; later trims go through the public Apply or CutByColor.
    /// </summary>
    public static bool Enabled = true;
    /// <summary>
    /// Off by default, so bone marking ignores the box.
    /// </summary>
    public static bool UseBox;

    public static Color CutColor = new(0.8f, 0.65f, 0.25f);
    /// <summary>
    /// Compared with the summed channel differences: a texel (0.9, 0.6, 0.2) is 0.1 + 0.05 + 0.05 =
    /// 0.2 from CutColor and is marked.
    /// </summary>
    public static float ColorTolerance = 0.25f;
    // When set, colour-marked vertices are smoothed towards their neighbours instead of cut.
    public static bool PatchColor;
    /// <summary>
    /// Values below 1 still run one pass.
    /// </summary>
    public static int PatchPasses = 4;
    /// <summary>
    /// Minimum summed weight of the listed bones for a vertex to be marked.
    /// </summary>
    public static float Share = 0.5f;
    public static bool UseColor = true;

    private SkinnedMeshRenderer _renderer;
    /// <summary>
    /// Kept so every Apply starts from the unmodified mesh and Restore can put it back.
    /// </summary>
    private Mesh _original;

    private void Start()
    {
        // Among the model's renderers, the one with the most vertices is taken.
        Transform look = transform.Find(Vorekyrie.LookName);
        if (look == null) return;
        foreach (SkinnedMeshRenderer candidate in look.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (candidate.sharedMesh == null) continue;
            // On equal vertex counts the earlier renderer is kept.
            if (_renderer != null && candidate.sharedMesh.vertexCount <= _renderer.sharedMesh.vertexCount) continue;
            _renderer = candidate;
        }
        if (_renderer == null) return;

        _original = _renderer.sharedMesh;
        if (Enabled) Apply();
    }

    // Returns how many triangles were removed.
    public int Apply()
    {
        // Each call rebuilds from _original, so repeated calls replace the previous trim instead
        // of cutting further.
        if (_renderer == null || _original == null) return 0;
        if (!_original.isReadable)
        {
            VorehallaPlugin.Log.LogWarning("Vorekyrie trim: mesh closed to reading.");
            return 0;
        }

        bool[] cut = MarkedVertices(out int byBones);
        bool[] painted = new bool[_original.vertexCount];
        int byColor = UseColor ? MarkByColor(painted) : 0;
        // With nothing marked, the original mesh is put back, undoing any earlier trim.
        if (byBones + byColor == 0)
        {
            VorehallaPlugin.Log.LogWarning("Vorekyrie trim: not a single vertex was marked for cutting — not by bones, not by color.");
            _renderer.sharedMesh = _original;
            return 0;
        }

        // Unless patched, colour-marked vertices are cut together with the bone-marked ones.
        if (byColor > 0 && !PatchColor)
            for (int i = 0; i < cut.Length; i++) cut[i] |= painted[i];

        // When patching, only the bone marks are cut, and the colour marks are smoothed instead.
        int removed = Rebuild(cut, PatchColor ? painted : null);
        VorehallaPlugin.Log.LogInfo($"Vorekyrie trim: by bones {byBones}, by color {byColor}; " +
            $"triangles removed {removed} of {_original.triangles.Length / 3}. " +
            $"Bones: {string.Join(", ", Bones)}; color " +
            (UseColor ? $"{CutColor.r:0.##} {CutColor.g:0.##} {CutColor.b:0.##} ±{ColorTolerance:0.##}" : "not used")
            + $", {(PatchColor ? "patched" : "cut")}.");
        return removed;
    }

    // Per-vertex cut flags from the weights of the listed bones, limited to the box
    // when `UseBox` is set. `count` returns how many vertices were marked.
    private bool[] MarkedVertices(out int count)
    {
        count = 0;
        Mesh mesh = _original;
        bool[] result = new bool[mesh.vertexCount];
        HashSet<int> indices = BoneIndices();
        // The warning appears only when names were listed; an empty Bones list quietly marks
        // nothing.
        if (indices.Count == 0)
        {
            if (Bones.Count > 0)
                VorehallaPlugin.Log.LogWarning($"Vorekyrie trim: no bones with these names in the mesh — {string.Join(", ", Bones)}.");
            return result;
        }
        BoneWeight[] weights = mesh.boneWeights;
        if (weights == null || weights.Length == 0) return result;

        // The box is given as shares of the mesh bounds.
        Vector3[] vertices = mesh.vertices;
        Bounds bounds = mesh.bounds;
        Vector3 lo = Corner(bounds, Vector3.Min(From, To));
        // Example: bounds x from -1 to 1 with shares 0.3 and 0.7 give a box x range of -0.4 to
        // 0.4.
        Vector3 hi = Corner(bounds, Vector3.Max(From, To));

        // Bounded by both arrays in case the weights and vertex counts differ.
        for (int i = 0; i < weights.Length && i < result.Length; i++)
        {
            BoneWeight weight = weights[i];
            float share = 0f;
            if (indices.Contains(weight.boneIndex0)) share += weight.weight0;
            if (indices.Contains(weight.boneIndex1)) share += weight.weight1;
            if (indices.Contains(weight.boneIndex2)) share += weight.weight2;
            if (indices.Contains(weight.boneIndex3)) share += weight.weight3;
            // Example: 0.3 on spine0.002 plus 0.25 on spine0.003 gives 0.55, which meets the 0.5
            // default and is marked.
            if (share < Share) continue;
            if (UseBox && !Inside(vertices[i], lo, hi)) continue;
            result[i] = true;
            count++;
        }
        return result;
    }

    // A 0..1 share per axis gives a point from the bounds' min to max.
    private static Vector3 Corner(Bounds bounds, Vector3 share) =>
        new(Mathf.Lerp(bounds.min.x, bounds.max.x, share.x),
            Mathf.Lerp(bounds.min.y, bounds.max.y, share.y),
            Mathf.Lerp(bounds.min.z, bounds.max.z, share.z));

    /// <summary>
    /// Inclusive on every face, so vertices lying exactly on the box edge count as inside.
    /// </summary>
    private static bool Inside(Vector3 at, Vector3 lo, Vector3 hi) =>
        at.x >= lo.x && at.x <= hi.x && at.y >= lo.y && at.y <= hi.y && at.z >= lo.z && at.z <= hi.z;

    // Indices of the listed bones in this renderer.
    private HashSet<int> BoneIndices()
    {
        HashSet<int> indices = new();
        Transform[] bones = _renderer.bones;
        if (bones == null) return indices;
        for (int i = 0; i < bones.Length; i++)
            if (bones[i] != null && Bones.Contains(bones[i].name)) indices.Add(i);
        return indices;
    }

    // Names of the renderer's bones that contain a dot, tails excepted.
    public IEnumerable<string> Extras()
    {
        // Yields nothing when there is no renderer.
        if (_renderer == null || _renderer.bones == null) yield break;
        foreach (Transform bone in _renderer.bones)
        {
            if (bone == null || !bone.name.Contains(".")) continue;
            // The prefix test is case-sensitive, so a name starting "Tail" is still listed.
            if (bone.name.StartsWith("tail")) continue;
            yield return bone.name;
        }
    }

    // Puts the original mesh back.
    public void Restore()
    {
        if (_renderer != null && _original != null) _renderer.sharedMesh = _original;
    }

    /// <summary>
    /// Changes the shared static colour settings and turns colour marking on for every instance;
    /// bone marking still applies in the Apply it triggers.
    /// </summary>
    public int CutByColor(Color target, float tolerance)
    {
        CutColor = target;
        ColorTolerance = tolerance;
        UseColor = true;
        return Apply();
    }

    // Marks the vertices whose texture colour at their UV lies within ColorTolerance
    // of CutColor; returns how many were marked.
    private int MarkByColor(bool[] marked)
    {
        if (_renderer == null || _original == null || !_original.isReadable) return 0;
        Vector2[] uv = _original.uv;
        // A UV array shorter than the vertex count would leave vertices without a sample, so
        // colour marking is skipped.
        if (uv == null || uv.Length < _original.vertexCount)
        {
            VorehallaPlugin.Log.LogWarning("Vorekyrie trim: mesh has no UV map.");
            return 0;
        }
        Color[] pixels = ReadTexture(out int w, out int h);
        if (pixels == null) return 0;

        int count = 0;
        for (int i = 0; i < marked.Length && i < uv.Length; i++)
        {
            // Vertices already marked are not sampled again or counted twice.
            if (marked[i]) continue;
            if (Distance(Sample(pixels, w, h, uv[i]), CutColor) > ColorTolerance) continue;
            marked[i] = true;
            count++;
        }
        return count;
    }

    // The most common texture colours under the vertices' UVs.
    public IEnumerable<string> Colors()
    {
        // Messages are yielded as text lines instead of throwing, so the caller can print them
        // directly.
        if (_renderer == null || _original == null) { yield return "mesh unavailable"; yield break; }
        Color[] pixels = ReadTexture(out int w, out int h);
        if (pixels == null) { yield return "failed to read texture"; yield break; }
        Vector2[] uv = _original.uv;
        Dictionary<int, int> buckets = new();
        Dictionary<int, Color> sums = new();
        for (int i = 0; i < uv.Length; i++)
        {
            Color colour = Sample(pixels, w, h, uv[i]);
            // Three bits per channel.
            int key = ((int)(colour.r * 7) << 6) | ((int)(colour.g * 7) << 3) | (int)(colour.b * 7);
            buckets.TryGetValue(key, out int had);
            buckets[key] = had + 1;
            sums.TryGetValue(key, out Color total);
            sums[key] = total + colour;
        }
        yield return $"colors by vertex (total {uv.Length}):";
        // Only the 14 largest buckets are listed, each showing the mean of the real colours it
        // collected.
        foreach (var pair in buckets.OrderByDescending(b => b.Value).Take(14))
        {
            Color mean = sums[pair.Key] / pair.Value;
            yield return $"  {mean.r:0.00} {mean.g:0.00} {mean.b:0.00} — vertices {pair.Value}";
        }
    }

    private Color[] ReadTexture(out int width, out int height)
    {
        width = height = 0;
        Texture texture = TextureRead.Original(_renderer);
        if (texture == null) { VorehallaPlugin.Log.LogWarning("Vorekyrie trim: material has no main texture."); return null; }
        return TextureRead.Pixels(texture, out width, out height, 1024);
    }

    /// <summary>
    /// Nearest lower texel in a row-major array; Repeat wraps UVs, so u = 1.25 acts as 0.25 and, at
    /// width 1024, gives x = (int)(0.25 * 1023) = 255.
    /// </summary>
    private static Color Sample(Color[] pixels, int width, int height, Vector2 at)
    {
        int x = Mathf.Clamp((int)(Mathf.Repeat(at.x, 1f) * (width - 1)), 0, width - 1);
        int y = Mathf.Clamp((int)(Mathf.Repeat(at.y, 1f) * (height - 1)), 0, height - 1);
        return pixels[y * width + x];
    }

    // Manhattan distance over the channels.
    private static float Distance(Color a, Color b) =>
        Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b);

    // Works on a copy so the original mesh stays intact. Triangles whose three
    // vertices are all in `cut` are removed; `painted` vertices are smoothed
    // towards their neighbours.
    private int Rebuild(bool[] cut, bool[] painted)
    {
        // Vertices are left in the copy's vertex buffer; only the index lists shrink.
        Mesh copy = Object.Instantiate(_original);
        copy.name = _original.name + "_trim";

        List<int[]> parts = new();
        int removed = 0;
        for (int sub = 0; sub < _original.subMeshCount; sub++)
        {
            int[] source = _original.GetTriangles(sub);
            List<int> kept = new(source.Length);
            for (int i = 0; i + 2 < source.Length; i += 3)
            {
                // A triangle goes only when all three corners are cut; one with one or two cut
                // corners stays, so a cut region keeps a fringe along its edge.
                if (cut[source[i]] && cut[source[i + 1]] && cut[source[i + 2]])
                {
                    removed++;
                    continue;
                }
                kept.Add(source[i]); kept.Add(source[i + 1]); kept.Add(source[i + 2]);
            }
            // Kept index lists per submesh, passed to Patch so that neighbours come only from
            // surviving triangles.
            parts.Add(kept.ToArray());
            copy.SetTriangles(kept, sub);
        }

        if (painted != null) Patch(copy, parts, painted);
        _renderer.sharedMesh = copy;
        return removed;
    }

    // Each painted vertex, with its UV, moves to the mean of its unpainted
    // neighbours, over PatchPasses passes.
    private static void Patch(Mesh mesh, List<int[]> parts, bool[] painted)
    {
        // Vertices in no kept triangle keep a null list and are skipped.
        List<int>[] neighbours = new List<int>[mesh.vertexCount];
        void Link(int a, int b)
        {
            (neighbours[a] ??= []).Add(b);
            (neighbours[b] ??= []).Add(a);
        }
        foreach (int[] triangles in parts)
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                // An edge shared by two triangles is linked twice, so that neighbour weighs double
                // in the mean.
                Link(triangles[i], triangles[i + 1]);
                Link(triangles[i + 1], triangles[i + 2]);
                Link(triangles[i + 2], triangles[i]);
            }

        Vector3[] positions = mesh.vertices;
        Vector2[] uvs = mesh.uv;
        // Each pass reads the previous pass's positions and writes a fresh copy, so a pass's
        // result does not depend on vertex order.
        for (int pass = 0; pass < Mathf.Max(1, PatchPasses); pass++)
        {
            Vector3[] moved = (Vector3[])positions.Clone();
            // UVs are smoothed only when there is one per vertex; otherwise they are left
            // untouched.
            Vector2[] movedUvs = uvs != null && uvs.Length == positions.Length ? (Vector2[])uvs.Clone() : null;
            for (int v = 0; v < positions.Length; v++)
            {
                if (!painted[v] || neighbours[v] == null) continue;
                Vector3 mean = Vector3.zero;
                Vector2 meanUv = Vector2.zero;
                int count = 0;
                foreach (int n in neighbours[v])
                {
                    if (painted[n]) continue;
                    mean += positions[n];
                    if (movedUvs != null) meanUv += uvs[n];
                    count++;
                }
                // A painted vertex whose neighbours are all painted stays where it is.
                if (count == 0) continue;
                moved[v] = mean / count;
                if (movedUvs != null) movedUvs[v] = meanUv / count;
            }
            positions = moved;
            if (movedUvs != null) uvs = movedUvs;
        }
        mesh.vertices = positions;
        if (uvs != null && uvs.Length == positions.Length) mesh.uv = uvs;
        // Normals and bounds are recomputed because vertex positions have moved.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }

    // Vertex counts per bone, each vertex counted for its strongest bone.
    public IEnumerable<string> List()
    {
        Mesh mesh = _original;
        if (_renderer == null || _original == null || !_original.isReadable)
        { yield return "mesh unavailable"; yield break; }
        BoneWeight[] weights = mesh.boneWeights;
        Transform[] bones = _renderer.bones;
        if (weights == null || weights.Length == 0 || bones == null) { yield return "no bone weights"; yield break; }

        // Bucketized by the strongest of the four bones.
        int[] owned = new int[bones.Length];
        foreach (BoneWeight w in weights)
        {
            int best = w.boneIndex0; float top = w.weight0;
            // Strict comparisons give ties to the earlier weight slot.
            if (w.weight1 > top) { top = w.weight1; best = w.boneIndex1; }
            if (w.weight2 > top) { top = w.weight2; best = w.boneIndex2; }
            if (w.weight3 > top) { top = w.weight3; best = w.boneIndex3; }
            // Out-of-range bone indices are dropped instead of throwing.
            if (best >= 0 && best < owned.Length) owned[best]++;
        }

        yield return $"vertices total {weights.Length}, bones {bones.Length}:";
        List<string> rows = [];
        for (int i = 0; i < bones.Length; i++)
        {
            if (owned[i] == 0 || bones[i] == null) continue;
            rows.Add($"{bones[i].name}={owned[i]}");
        }
        // By vertices — the biggest pieces of coverage first, not alphabetical order.
        rows = rows.OrderByDescending(r => int.Parse(r.Split('=')[1])).ToList();
        for (int i = 0; i < rows.Count; i += 6)
            yield return "  " + string.Join("  ", rows.Skip(i).Take(6));
    }
}
