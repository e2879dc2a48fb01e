/*
 * Measures how far the belly mesh actually reaches at a series of bulge sizes and writes the
 * result both as a text report and as a semicolon-separated CSV. Run gathers every readable
 * skinned mesh with the belly blend shape into Piece records holding rest vertices, skinning data
 * and the last two frames of the belly and sag shapes. It takes the height range from the rest
 * pose, then for each size calls SetBulge, rebuilds each belly vertex in the player's local space
 * through Walk and bins it into height Bands with Measure. The bulge is zeroed before the range is
 * taken and restored afterwards, and humanoid bone positions are appended at the end.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Vorehalla.Core;
using UnityEngine;

namespace Vorehalla.Dev;

/// <summary>
/// How far the belly reaches at each scale, measured rather than guessed.
///
/// Sets the belly to each of several sizes and reports, per height, how far
/// its vertices stick out forward and to the side.
///
/// Reads the blend shapes themselves, so what it reports is exactly what gets
/// written. Restores the player's current bulge afterwards.
/// </summary>
internal static class BellyProbe
{
    /// <summary>Blend shape name, tooling-side only.</summary>
    private const string ShapeName = "VH_Belly";
    /// <summary>
    /// Optional second shape; pieces without it get Sag = -1 and no sag offset at all.
    /// </summary>
    private const string SagName = "VH_BellySag";

    /// <summary>Sizes sampled by default: nothing, a step, a full belly, then
    /// out into what a weak prey makes.</summary>
    public static readonly float[] DefaultSizes = { 0f, 0.5f, 1f, 1.6f, 2f, 3f, 4f, 5f, 7f, 9f, 12f, 16f, 20f };

    /// <summary>
    /// Semicolon between CSV columns; numbers are formatted with the invariant culture, so decimal
    /// points never collide with it.
    /// </summary>
    private const char Sep = ';';

    /// <summary>Vertices whose belly weight is below this are untouched.</summary>
    private const float Touched = 1e-5f;

    /// <summary>
    /// Measures every size, writes the bands into the dump folder and returns
    /// the report.
    /// </summary>
    public static List<string> Run(Player player, float[] sizes, int bands, out string path)
    {
        // Stays null on every early return, so a caller can tell that no CSV was written.
        path = null;
        var report = new List<string>();

        if (player == null)
        {
            report.Add("No player.");
            return report;
        }

        VoreBelly core = player.GetComponent<VoreBelly>();
        if (core == null)
        {
            report.Add("No belly component — nothing to measure.");
            return report;
        }

        VoreBellyMesh meshes = core.Meshes;
        if (meshes == null)
        {
            report.Add("Belly runs on bone scale, not vertices — can't measure this way. Enable the deformation (Vore/BellyMeshDeform) and try again.");
            return report;
        }

        // Pieces writes its own per-mesh lines into the report before any size is measured.
        List<Piece> pieces = Pieces(player, report);
        if (pieces.Count == 0)
        {
            report.Add("No mesh carries the 'VH_Belly' blend shape — the belly hasn't been built yet. Set it with the vorehalla_belly 2 command and try again.");
            return report;
        }

        // Negative sizes are allowed in the list but reach SetBulge as zero.
        if (sizes == null || sizes.Length == 0) sizes = DefaultSizes;
        // Keeps the band count between 4 and 200, e.g. 1 becomes 4 and 500 becomes 200.
        bands = Mathf.Clamp(bands, 4, 200);
        // Captured before the first SetBulge so the player's own bulge can be put back.
        float wasBulge = core.CurrentBulge;
        Transform root = player.transform;

        var csv = new StringBuilder();
        csv.AppendLine(string.Join(Sep.ToString(), new[] { "bulge", "band", "height", "front", "back", "half_width", "verts" }));

        // The belly's own height range, from the rest pose. Measuring every
        // band over the body's whole height threw most of them away.
        meshes.SetBulge(0f);
        // Extent reads the mesh with the bulge just set to zero, so the range is the rest shape's
        // and stays fixed for every size.
        if (!Extent(pieces, root, out float low, out float high))
        {
            report.Add("Belly region is empty — nothing to measure.");
            // Restores the bulge here too, since it was already zeroed two lines above.
            meshes.SetBulge(wasBulge);
            return report;
        }

        report.Add($"Belly region by height: from {low:0.###} to {high:0.###} m, bands {bands}.");
        report.Add("");
        report.Add("Size   | belly vertex               | at palm height");
        report.Add("       |  height  front   half-w.   |  height  front   half-w.");

        CultureInfo inv = CultureInfo.InvariantCulture;
        // One array reused across sizes; Measure clears it at the start of each call.
        var slice = new Band[bands];

        foreach (float size in sizes)
        {
            // Each size is applied through the mesh component before measuring, so Walk reads the
            // renderer weights this leaves.
            meshes.SetBulge(Mathf.Max(0f, size));
            Measure(pieces, root, low, high, slice);

            // Index of the band whose foremost vertex is furthest forward; stays -1 if every band
            // is empty, and the report then prints zeros.
            int front = -1;
            for (int i = 0; i < slice.Length; i++)
            {
                if (!slice[i].Any) continue;
                if (front < 0 || slice[i].Front > slice[front].Front) front = i;
            }

            for (int i = 0; i < slice.Length; i++)
            {
                // Empty bands get no CSV row, so band numbers in the file can have gaps.
                if (!slice[i].Any) continue;
                csv.AppendLine(string.Join(Sep.ToString(), new[]
                {
                    size.ToString("0.###", inv),
                    i.ToString(inv),
                    Height(low, high, bands, i).ToString("0.####", inv),
                    slice[i].Front.ToString("0.####", inv),
                    slice[i].Back.ToString("0.####", inv),
                    slice[i].Side.ToString("0.####", inv),
                    slice[i].Count.ToString(inv),
                }));
            }

            // The palm sits at roughly half height.
            int palm = Mathf.Clamp(bands / 2, 0, bands - 1);
            // One fixed-width row per size: the most forward band's height, reach and half-width,
            // then the same three at the middle band, e.g. band 10 of 20.
            report.Add(string.Format(inv, "{0,6:0.##} | {1,7:0.###} {2,7:0.###} {3,9:0.###} | {4,7:0.###} {5,7:0.###} {6,9:0.###}",
                size,
                front >= 0 ? Height(low, high, bands, front) : 0f,
                front >= 0 ? slice[front].Front : 0f,
                front >= 0 ? slice[front].Side : 0f,
                Height(low, high, bands, palm),
                slice[palm].Any ? slice[palm].Front : 0f,
                slice[palm].Any ? slice[palm].Side : 0f));
        }

        // Puts back the bulge read before measuring, after all sizes are done.
        meshes.SetBulge(wasBulge);

        report.Add("");
        report.AddRange(Bones(player));

        // The dump folder sits beside the plugin assembly and is created if absent; the CSV is
        // overwritten on each run.
        string folder = Path.Combine(PluginDirectory(), "dump");
        Directory.CreateDirectory(folder);
        path = Path.Combine(folder, "belly_probe.csv");
        // UTF8Encoding(true) writes a byte-order mark at the start of the file.
        File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
        return report;
    }

    /// <summary>
    /// One rendered mesh with the data needed to place its vertices.
    /// </summary>
    private sealed class Piece
    {
        public SkinnedMeshRenderer Renderer;
        public Mesh Mesh;
        public Vector3[] Rest;
        public BoneWeight[] Weights;
        public Matrix4x4[] Binds;
        public Transform[] Bones;
        public bool[] Belly;
        public int Count;
        public int Shape = -1;
        public int Sag = -1;
        public Vector3[] ShapeLow;
        public Vector3[] ShapeHigh;
        public Vector3[] SagLow;
        public Vector3[] SagHigh;
        public float ShapeLowW;
        public float ShapeHighW;
        public float SagLowW;
        public float SagHighW;
    }

    /// <summary>Every readable mesh with the belly shape on it.</summary>
    private static List<Piece> Pieces(Player player, List<string> report)
    {
        var pieces = new List<Piece>();
        report.Add("Meshes with the belly blend shape:");

        // Includes inactive renderers; only meshes that are CPU-readable and carry the belly shape
        // go on.
        foreach (SkinnedMeshRenderer renderer in player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Mesh mesh = renderer != null ? renderer.sharedMesh : null;
            if (mesh == null || !mesh.isReadable) continue;

            int shape = mesh.GetBlendShapeIndex(ShapeName);
            if (shape < 0) continue;

            var piece = new Piece
            {
                Renderer = renderer,
                Mesh = mesh,
                Rest = mesh.vertices,
                Weights = mesh.boneWeights,
                Binds = mesh.bindposes,
                Bones = renderer.bones,
                Shape = shape,
                Sag = mesh.GetBlendShapeIndex(SagName),
            };
            // Skips meshes whose skinning arrays are missing or whose weight count differs from
            // the vertex count, since Walk indexes both by the same vertex.
            if (piece.Rest == null || piece.Weights == null || piece.Binds == null || piece.Bones == null || piece.Rest.Length == 0 || piece.Weights.Length != piece.Rest.Length)
            {
                report.Add($"  {mesh.name}: data incomplete — skipped.");
                continue;
            }

            Frames(piece, piece.Shape, ref piece.ShapeLow, ref piece.ShapeHigh, ref piece.ShapeLowW, ref piece.ShapeHighW);
            if (piece.Sag >= 0)
                Frames(piece, piece.Sag, ref piece.SagLow, ref piece.SagHigh, ref piece.SagLowW, ref piece.SagHighW);

            piece.Belly = new bool[piece.Rest.Length];
            // A vertex counts as belly if the lower of the two frames (or the only frame) moves it
            // by more than Touched.
            Vector3[] reach = piece.ShapeLow ?? piece.ShapeHigh;
            if (reach != null)
            {
                for (int i = 0; i < piece.Rest.Length; i++)
                {
                    if (reach[i].sqrMagnitude <= Touched * Touched) continue;
                    piece.Belly[i] = true;
                    piece.Count++;
                }
            }

            report.Add($"  {mesh.name}: vertices {piece.Rest.Length}, of them in belly {piece.Count}" + (piece.Count > 0 ? ", main bones: " + TopBones(piece) : ""));
            // Meshes with no moved vertex are reported but not measured.
            if (piece.Count > 0) pieces.Add(piece);
        }

        if (pieces.Count == 0) report.Add("  none.");
        return pieces;
    }

    /// <summary>Names the bones that do most of the belly on one mesh.</summary>
    private static string TopBones(Piece piece)
    {
        var votes = new Dictionary<string, int>();
        for (int i = 0; i < piece.Rest.Length; i++)
        {
            if (!piece.Belly[i]) continue;
            int bone = piece.Weights[i].boneIndex0;
            if (bone < 0 || bone >= piece.Bones.Length) continue;
            Transform t = piece.Bones[bone];
            if (t == null) continue;
            votes.TryGetValue(t.name, out int n);
            votes[t.name] = n + 1;
        }
        return string.Join(", ", votes.OrderByDescending(p => p.Value).Take(5).Select(p => $"{p.Key} ({p.Value})"));
    }

    /// <summary>The two recorded frames a shape decides between, low then high.</summary>
    private static void Frames(Piece piece, int shape, ref Vector3[] low, ref Vector3[] high, ref float lowWeight, ref float highWeight)
    {
        int frames = piece.Mesh.GetBlendShapeFrameCount(shape);
        if (frames <= 0) return;

        high = new Vector3[piece.Rest.Length];
        piece.Mesh.GetBlendShapeFrameVertices(shape, frames - 1, high, null, null);
        highWeight = piece.Mesh.GetBlendShapeFrameWeight(shape, frames - 1);

        if (frames >= 2)
        {
            low = new Vector3[piece.Rest.Length];
            piece.Mesh.GetBlendShapeFrameVertices(shape, frames - 2, low, null, null);
            lowWeight = piece.Mesh.GetBlendShapeFrameWeight(shape, frames - 2);
        }
        else
        {
            low = null;
            lowWeight = 0f;
        }
    }

    /// <summary>Height of the middle of a band.</summary>
    private static float Height(float low, float high, int bands, int band) => low + (high - low) * (band + 0.5f) / bands;

    /// <summary>
    /// The shape's offset at <paramref name="weight"/>: up to the low keyframe
    /// it scales that frame, past it it runs from the low to the high frame.
    /// </summary>
    private static Vector3 Delta(Vector3[] low, Vector3[] high, float lowWeight, float highWeight, int i, float weight)
    {
        if (high == null || weight <= 0.0001f) return Vector3.zero;
        // Single frame: the offset scales linearly with weight over that frame's weight, so weight
        // past it grows beyond the frame.
        if (low == null) return high[i] * (highWeight > 0.0001f ? weight / highWeight : 1f);
        if (weight <= lowWeight)
            return low[i] * Mathf.Clamp01(lowWeight > 0.0001f ? weight / lowWeight : 1f);
        float t = highWeight - lowWeight > 0.0001f ? (weight - lowWeight) / (highWeight - lowWeight) : 1f;
        return Vector3.LerpUnclamped(low[i], high[i], t);
    }

    /// <summary>Heights of the body's lowest and highest belly-bound vertex.</summary>
    private static bool Extent(List<Piece> pieces, Transform root, out float low, out float high)
    {
        // Heights are the y of each belly vertex in the player's local space, as produced by Walk.
        float bottom = float.MaxValue, top = float.MinValue;
        bool any = false;
        Walk(pieces, root, each: v => { if (v.y < bottom) bottom = v.y; if (v.y > top) top = v.y; any = true; });

        // A degenerate range would strand the whole sample in one band.
        if (!any || top - bottom < 0.02f)
        {
            low = 0f;
            high = 1f;
            return false;
        }
        low = bottom;
        high = top;
        return true;
    }

    /// <summary>
    /// One height band of the belly solid, measured in place.
    /// </summary>
    private struct Band
    {
        public float Front;
        public float Back;
        public float Side;
        public int Count;
        public bool Any;
    }

    /// <summary>
    /// Rebuilds each belly vertex as rest position plus belly and sag offsets at the renderer's
    /// current weights, then places it with the transform of its first listed bone only and hands
    /// it to the callback in the player's local space.
    /// </summary>
    private static void Walk(List<Piece> pieces, Transform root, System.Action<Vector3> each)
    {
        foreach (Piece piece in pieces)
        {
            float weight = piece.Renderer.GetBlendShapeWeight(piece.Shape);
            float sag = piece.Sag >= 0 ? piece.Renderer.GetBlendShapeWeight(piece.Sag) : 0f;

            for (int i = 0; i < piece.Rest.Length; i++)
            {
                if (!piece.Belly[i]) continue;
                int bone = piece.Weights[i].boneIndex0;
                // Vertices whose first bone index falls outside the bone or bind-pose arrays, or
                // whose bone is gone, are left out.
                if (bone < 0 || bone >= piece.Bones.Length || bone >= piece.Binds.Length) continue;
                Transform t = piece.Bones[bone];
                if (t == null) continue;

                Vector3 pos = piece.Rest[i] +
                    Delta(piece.ShapeLow, piece.ShapeHigh, piece.ShapeLowW, piece.ShapeHighW, i, weight) +
                    Delta(piece.SagLow, piece.SagHigh, piece.SagLowW, piece.SagHighW, i, sag);

                // The bind pose takes the vertex into the bone's space and the bone's matrix takes
                // it to world space.
                Vector3 world = (t.localToWorldMatrix * piece.Binds[bone]).MultiplyPoint3x4(pos);
                each(root.InverseTransformPoint(world));
            }
        }
    }

    /// <summary>Fills the height bands from the belly's own extent, nothing outside it counts.</summary>
    private static void Measure(List<Piece> pieces, Transform root, float low, float high, Band[] slice)
    {
        for (int i = 0; i < slice.Length; i++) slice[i] = default;
        int bands = slice.Length;
        float span = Mathf.Max(0.0001f, high - low);
        Band[] local = slice;

        Walk(pieces, root, each: v =>
        {
            // E.g. low 0.8, high 1.2, 20 bands, y = 1.0 lands in band (0.2 / 0.4) × 20 = 10;
            // vertices above or below the rest range are clamped into the end bands rather than
            // dropped.
            int band = Mathf.Clamp(Mathf.FloorToInt((v.y - low) / span * bands), 0, bands - 1);
            float side = Mathf.Abs(v.x);
            // The first vertex of a band seeds all three extremes so they don't start from zero.
            if (!local[band].Any)
            {
                local[band].Front = v.z;
                local[band].Back = v.z;
                local[band].Side = side;
                local[band].Any = true;
            }
            else
            {
                if (v.z > local[band].Front) local[band].Front = v.z;
                if (v.z < local[band].Back) local[band].Back = v.z;
                if (side > local[band].Side) local[band].Side = side;
            }
            local[band].Count++;
        });
    }

    /// <summary>Bone centres in the body's own terms: X is out to the side, Z is in front.</summary>
    private static List<string> Bones(Player player)
    {
        var lines = new List<string> { "Bones in character axes (side; forward; height):" };
        Animator animator = player.GetComponentInChildren<Animator>();
        if (animator == null)
        {
            lines.Add("  no animator.");
            return lines;
        }

        Transform root = player.transform;
        Line(HumanBodyBones.Hips);
        Line(HumanBodyBones.Spine);
        Line(HumanBodyBones.Chest);
        Line(HumanBodyBones.UpperChest);
        Line(HumanBodyBones.Neck);
        Line(HumanBodyBones.Head);
        Line(HumanBodyBones.RightShoulder);
        Line(HumanBodyBones.RightUpperArm);
        Line(HumanBodyBones.RightLowerArm);
        Line(HumanBodyBones.RightHand);

        Transform shoulder = Get(animator, HumanBodyBones.RightUpperArm);
        Transform elbow = Get(animator, HumanBodyBones.RightLowerArm);
        Transform hand = Get(animator, HumanBodyBones.RightHand);
        if (shoulder != null && elbow != null && hand != null)
            lines.Add("  arm length: " +
                $"{Vector3.Distance(shoulder.position, elbow.position):0.###} + " +
                $"{Vector3.Distance(elbow.position, hand.position):0.###} = " +
                $"{Vector3.Distance(shoulder.position, elbow.position) + Vector3.Distance(elbow.position, hand.position):0.###} m");
        return lines;

        void Line(HumanBodyBones bone)
        {
            Transform t = Get(animator, bone);
            if (t == null)
            {
                lines.Add($"  {bone,-14} not found");
                return;
            }
            Vector3 p = root.InverseTransformPoint(t.position);
            lines.Add($"  {bone,-14} {p.x,7:0.###} {p.z,7:0.###} {p.y,7:0.###}   ({t.name})");
        }
    }

    /// <summary>
    /// Tries the humanoid lookup first and falls back to Utils.GetBoneTransform when the animator
    /// isn't humanoid, returns nothing, or throws.
    /// </summary>
    private static Transform Get(Animator animator, HumanBodyBones bone)
    {
        if (animator.isHuman)
        {
            try
            {
                Transform t = animator.GetBoneTransform(bone);
                if (t != null) return t;
            }
            catch { }
        }
        return Utils.GetBoneTransform(animator, bone);
    }

    private static string PluginDirectory()
    {
        // Falls back to the current working directory when the assembly has no location on disk.
        string location = Assembly.GetExecutingAssembly().Location;
        string dir = string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);
        return string.IsNullOrEmpty(dir) ? Directory.GetCurrentDirectory() : dir;
    }
}
