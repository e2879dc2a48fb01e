/*
 * Bulges a character's skinned meshes by writing two blendshapes, a bulge and a sag, onto a
 * per-renderer copy of each mesh, then driving them by weight. Initialize stores the search root,
 * the spine bone and the axis root and calls Rescan, which passes each new renderer to Build.
 * Build computes per-vertex deltas around the spine's bind-pose anchor and the optional Second and
 * Third bones, and swaps the copy in. It rejects meshes that are cloth-driven, unreadable, or
 * whose touched share is zero or above 90%. SetBulge turns a bulge size into weights that
 * ApplyWeight pushes to every target, OnBaseModelUpdated reattaches copies after the body is
 * rebuilt, and Restore puts the source meshes back and clears all state.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Vorehalla.Dev;

namespace Vorehalla.Core
{
    // Second belly carrier. The bones in VoreBelly stretch the silhouette; this warps the
    // vertices of the predator's own mesh around the spine anchor, so the skin bulges
    // instead of the whole model growing. Touches only vertices inside a falloff around
    // the anchor, skips vertices skinned mostly to the bones listed in Skip, and draws
    // into a blendshape on a copy of the mesh. If the falloff covers too much of the
    // mesh the result is a bloat, not a bulge, and that mesh is left alone.
    internal sealed class VoreBellyMesh
    {
        /// <summary>
        /// Neutral defaults: every scale and growth factor is 1, the extra anchors get half
        /// strength, and an empty Skip marks no bones as forbidden.
        /// </summary>
        public VoreBellyMesh()
        {
            Axes = BellyAxes.Upright;
            RegionScale = 1f;
            LateralScale = 1f;
            AlongScale = 1f;
            Skip = "";
            ShiftAlong = 0f;
            ShiftBelly = 0f;
            SecondShare = 0.5f;
            ThirdShare = 0.5f;
            Growth = 1f;
            SideGrowth = 1f;
        }

        /// <summary>
        /// Root searched for renderers; _spine supplies the anchor and _root is the frame the Axes
        /// directions are given in.
        /// </summary>
        Transform _visual;
        Transform _spine;
        Transform _root;
        public Transform Second;
        public Transform Third;
        /// <summary>
        /// Set when MeshOpen fails; Rescan then returns at once until Restore clears it.
        /// </summary>
        bool _meshesUnreadable;
        readonly List<Target> _targets = new List<Target>();
        /// <summary>
        /// Instance IDs of renderers already tried, rejected ones included, so a failed build is
        /// not repeated on every Rescan; Forget removes an ID to allow a rebuild.
        /// </summary>
        readonly HashSet<int> _processed = new HashSet<int>();
        /// <summary>
        /// Filled anew by FindCloth on each Rescan from MagicaCloth source lists and the renderers
        /// on cloth objects.
        /// </summary>
        readonly HashSet<int> _clothDriven = new HashSet<int>();

        /// <summary>
        /// Set by Rescan when a target is added and cleared only by Restore.
        /// </summary>
        public bool Available { get; private set; }

        /// <summary>
        /// Destroyed renderers compare equal to null in Unity, so they are filtered out before
        /// their name is read.
        /// </summary>
        public IEnumerable<string> TargetNames => _targets.Where(t => t.Renderer != null).Select(t => t.Renderer.name);

        // Logs where the push landed: height of the segment, falloff, side reach and how
        // far the vertices got pushed, in axis meters.
        static void Measure(Mesh source, Vector3[] vertices, Vector3[] deltas, Vector3[] sagDeltas,
            Vector3 anchor, Vector3 up, Vector3 right, Vector3 forward,
            float top, float bottom, float spreadUp, float spreadDown,
            float spreadLateral, float maxLateral, float amount, float unit, float region)
        {
            // Converts mesh units back to axis meters: unit already includes RegionScale, so
            // multiplying by region undoes it; raw 100 units/m with RegionScale 1.5 gives unit
            // 150, and 30 units become 30/150*1.5 = 0.3 m.
            float Meters(float value) => value / Mathf.Max(1e-6f, unit) * Mathf.Max(0.01f, region);

            var inside = 0;
            var above = 0;
            var below = 0;
            // The extremes start inverted so the first moved vertex sets them.
            var height0 = float.MaxValue;
            var height1 = float.MinValue;
            var side0 = float.MaxValue;
            var side1 = float.MinValue;
            var deep0 = float.MaxValue;
            var deep1 = float.MinValue;
            // Starting at zero means sink only records downward moves and lift only upward ones.
            var sink = 0f;
            var lift = 0f;
            var push = 0f;
            var shove = 0f;
            for (var i = 0; i < vertices.Length; i++)
            {
                // Both shapes summed as they would appear at weight 100 each.
                var d = deltas[i] + sagDeltas[i];
                if (d.sqrMagnitude < 1e-10f) continue;   // never moved
                var rel = vertices[i] - anchor;
                var h = Vector3.Dot(rel, up);
                if (h > top) above++;
                else if (h < bottom) below++;
                else inside++;
                height0 = Mathf.Min(height0, h);
                height1 = Mathf.Max(height1, h);
                var s = Vector3.Dot(rel, right);
                side0 = Mathf.Min(side0, s);
                side1 = Mathf.Max(side1, s);
                var f = Vector3.Dot(rel, forward);
                deep0 = Mathf.Min(deep0, f);
                deep1 = Mathf.Max(deep1, f);
                var rise = Vector3.Dot(d, up);
                lift = Mathf.Max(lift, rise);
                sink = Mathf.Min(sink, rise);
                push = Mathf.Max(push, Mathf.Abs(Vector3.Dot(d, right)));
                shove = Mathf.Max(shove, Vector3.Dot(d, forward));
            }
            var total = inside + above + below;
            // No vertex moved, so there is nothing to report.
            if (total == 0) return;
            var log = VorehallaPlugin.Log;
            log.LogInfo($"[belly mesh] mesh '{source.name}', affected {total} vertices");
            log.LogInfo($"  core segment: {Meters(bottom):0.00} .. {Meters(top):0.00} from anchor, " +
                $"height {Meters(top - bottom):0.00} m");
            log.LogInfo($"  falloff: up {Meters(spreadUp):0.00}, down {Meters(spreadDown):0.00}, " +
                $"side {Meters(spreadLateral):0.00}, side limit {Meters(maxLateral):0.00} m");
            log.LogInfo($"  affected area: along body {Meters(height1 - height0):0.00}, " +
                $"side {Meters(side1 - side0):0.00}, forward {Meters(deep1 - deep0):0.00} m");
            log.LogInfo($"  offset at weight 100: forward {Meters(shove):0.000}, side {Meters(push):0.000}, " +
                $"up {Meters(lift):0.000}, down {Meters(-sink):0.000} m");
            // Forward offset along the height, in nine steps — the shape of the bulge
            // without the mesh open on screen.
            const int Bands = 9;
            var by = new float[Bands];
            var count = new int[Bands];
            var edge0 = height0;
            var edge1 = height1;
            for (var i = 0; i < vertices.Length; i++)
            {
                var d = deltas[i] + sagDeltas[i];
                if (d.sqrMagnitude < 1e-10f) continue;
                var h = Vector3.Dot(vertices[i] - anchor, up);
                // Normalised height times nine, clamped so the topmost vertex lands in band 8;
                // with edges -0.2 and 0.1, h = 0 gives (0.2/0.3)*9 = 6.
                var band = Mathf.Clamp((int)(((h - edge0) / Mathf.Max(1e-6f, edge1 - edge0)) * Bands), 0, Bands - 1);
                by[band] = Mathf.Max(by[band], Vector3.Dot(d, forward));
                count[band]++;
            }
            var profileMax = 0f;
            foreach (var v in by) profileMax = Mathf.Max(profileMax, v);
            log.LogInfo("  forward profile by height (bottom to top), share of the farthest:");
            for (var band = 0; band < Bands; band++)
            {
                var center = edge0 + (edge1 - edge0) * (band + 0.5f) / Bands;
                // Each band is shown relative to the farthest band, a full bar being forty marks.
                var share = profileMax > 1e-6f ? by[band] / profileMax : 0f;
                // A band is labelled core when its centre height lies inside the segment.
                var core = center >= bottom && center <= top;
                log.LogInfo($"    {Meters(center),6:0.00} m {(core ? "core" : "cap ")} " +
                    $"{count[band],4} vertices {new string('#', Mathf.RoundToInt(share * 40f))} {share:P0}");
            }
            var insideShare = (float)inside / total;
            log.LogInfo($"  vertices INSIDE segment {inside} ({insideShare:P0}), " +
                $"above {above}, below {below}");
            if (insideShare > 0.5f)
                log.LogWarning($"  SLAB: {insideShare:P0} of affected vertices lie inside the segment, and inside it " +
                    $"the push is STRICTLY HORIZONTAL — only the caps round out the belly. " +
                    $"Segment height {Meters(top - bottom):0.00} m against falloff {Meters(spreadUp):0.00} m: " +
                    $"the longer it is relative to falloff, the flatter the wall.");
        }

        /// <summary>
        /// Picks the bone with the largest of the four influences, ties keeping the earlier slot
        /// because the comparisons are strict, and reports whether its index is in the forbidden
        /// set.
        /// </summary>
        static bool Forbidden(BoneWeight weight, HashSet<int> forbidden)
        {
            var bone = weight.boneIndex0;
            var dominant = weight.weight0;
            if (weight.weight1 > dominant) { dominant = weight.weight1; bone = weight.boneIndex1; }
            if (weight.weight2 > dominant) { dominant = weight.weight2; bone = weight.boneIndex2; }
            if (weight.weight3 > dominant) { bone = weight.boneIndex3; }
            return forbidden.Contains(bone);
        }

        /// <summary>
        /// Maps an axis from _root's local space into the renderer's local space, where the mesh
        /// vertices live; it is normalised, so only direction survives and scale is measured
        /// separately in Build.
        /// </summary>
        Vector3 ToMesh(SkinnedMeshRenderer smr, Vector3 axis) =>
            smr.transform.InverseTransformDirection(_root.TransformDirection(axis)).normalized;

        /// <summary>
        /// Each cache entry is pointed back at Source before the clone is destroyed, so a later
        /// body build uses the game's mesh; renderers already gone are skipped, and the weights are
        /// zeroed so a fresh Initialize starts flat.
        /// </summary>
        public void Restore()
        {
            foreach (var t in _targets)
            {
                if (t.Patched != null && t.Patched.m_mesh == t.Clone) t.Patched.m_mesh = t.Source;
                if (t.Clone != null) UnityEngine.Object.Destroy(t.Clone);
                if (t.Renderer == null || t.Source == null) continue;
                t.Renderer.sharedMesh = t.Source;
            }
            _targets.Clear();
            _processed.Clear();
            _clothDriven.Clear();
            Available = false;
            _meshesUnreadable = false;
            _weight = 0f;
            _sagWeight = 0f;
        }

        /// <summary>
        /// Returns false when no renderer produced a target.
        /// </summary>
        public bool Initialize(Transform visual, Transform spine, Transform root)
        {
            _visual = visual;
            _spine = spine;
            _root = root;
            Rescan();
            return Available;
        }

        // Builds a bulge copy for every renderer not seen yet; called again to pick up
        // anything she put on since.
        public void Rescan()
        {
            // Once one mesh could not be opened, scanning stops entirely.
            if (_visual == null || _spine == null || _meshesUnreadable) return;
            FindCloth();
            // Inactive renderers are included so hidden pieces get a copy too.
            var renderers = _visual.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var smr in renderers)
            {
                if (smr == null || smr.sharedMesh == null) continue;
                // One mesh often renders as several renderers; build once, then look it up.
                if (!_processed.Add(smr.GetInstanceID())) continue;
                // Build returns null on any rejection; the ID stays in _processed, so that
                // renderer is not tried again.
                var target = Build(smr);
                if (target != null)
                {
                    _targets.Add(target);
                    Available = true;
                }
            }
            // Renderers that left the hierarchy are dropped here.
            _targets.RemoveAll(t => t.Renderer == null);
            // New copies get the current weights at once; at zero nothing needs setting.
            if (_weight > 0f) ApplyWeight();
        }

        /// <summary>
        /// Reading the serialized source list is wrapped in a try; any exception is swallowed, and
        /// only the renderers on the cloth object itself are then recorded for that cloth.
        /// </summary>
        void FindCloth()
        {
            _clothDriven.Clear();
            if (_visual == null) return;
            foreach (var cloth in _visual.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true))
            {
                if (cloth == null) continue;
                List<Renderer>? sources = null;
                try { sources = cloth.SerializeData?.sourceRenderers; }
                catch { }
                if (sources != null)
                    foreach (var r in sources) if (r != null) _clothDriven.Add(r.GetInstanceID());
                // A renderer on the cloth object itself is cloth-driven as well.
                foreach (var mirror in cloth.GetComponents<SkinnedMeshRenderer>())
                    if (mirror != null) _clothDriven.Add(mirror.GetInstanceID());
            }
        }

        // A renderer under cloth simulation: the simulation owns its vertices, and a blendshape
        // on it neither sticks nor follows. Two signals: a Cloth component, or the MagicaCloth
        // list of its source renderers.
        bool ClothDriven(SkinnedMeshRenderer smr) =>
            smr != null && (smr.GetComponent<Cloth>() != null || _clothDriven.Contains(smr.GetInstanceID()));

        /// <summary>
        /// Linear scan over the targets.
        /// </summary>
        internal bool Owns(SkinnedMeshRenderer smr) => smr != null && _targets.Any(t => t.Renderer == smr);

        Target Build(SkinnedMeshRenderer smr)
        {
            // Checked before the mesh is opened, so cloth pieces never cost a copy.
            if (ClothDriven(smr))
            {
                VorehallaPlugin.Log.LogInfo($"Belly: mesh '{smr.sharedMesh?.name}' skipped — cloth physics drives it. Blendshapes don't reach it, and swapping the mesh would tear the cloak off.");
                return null;
            }
            var original = smr.sharedMesh;
            // Game meshes ship un-readable; MeshOpen hands back a readable copy.
            var mesh = Dev.MeshOpen.For(original);
            if (mesh == null)
            {
                // Every later mesh would fail the same way, so stop trying.
                _meshesUnreadable = true;
                VorehallaPlugin.Log.LogWarning($"Belly: mesh '{original.name}' is read-locked, and opening it failed — falling back to bone scale.");
                return null;
            }
            // A renderer not skinned to the spine, or whose bind poses do not reach that index, is
            // rejected without setting any flag.
            var spine = System.Array.IndexOf(smr.bones, _spine);
            if (spine < 0 || mesh.bindposes == null || spine >= mesh.bindposes.Length) return null;

            // The bind pose gives the bone's rest position in mesh space.
            var anchor = mesh.bindposes[spine].inverse.MultiplyPoint3x4(Vector3.zero);
            // The anchor must lie inside the mesh bounds; a piece that lists the spine among its
            // bones but sits elsewhere on the body is skipped.
            if (!mesh.bounds.Contains(anchor))
            {
                VorehallaPlugin.Trace($"[belly] skipped '{mesh.name}': anchor {anchor} outside bounds {mesh.bounds}");
                return null;
            }

            // Three directions in mesh space; the vertex tests below project onto them.
            var up = ToMesh(smr, Axes.Along);
            var forward = ToMesh(smr, Axes.Belly);
            var right = ToMesh(smr, Axes.Side);

            // Mesh units per axis meter, so the tuning values stay in meters whatever
            // scale the mesh was baked at.
            var unitsPerAxisMeter = ((smr.transform.InverseTransformVector(_root.TransformDirection(Axes.Along))).magnitude);
            // A degenerate transform falls back to one unit per meter.
            if (unitsPerAxisMeter < 1e-5f) unitsPerAxisMeter = 1f;
            // ResolveExtra gives false when the bone is unset, its share is zero or less, it is
            // not in this renderer's bones, or its rest point lies outside the bounds.
            var hasSecond = ResolveExtra(Second, SecondShare, out var secondPlace);
            var hasThird = ResolveExtra(Third, ThirdShare, out var thirdPlace);

            // Shifts are applied before RegionScale enters, so they stay true meters however far
            // the region is scaled.
            anchor += up * (ShiftAlong * unitsPerAxisMeter) + forward * (ShiftBelly * unitsPerAxisMeter);
            if (hasSecond) secondPlace += up * (ShiftAlong * unitsPerAxisMeter) + forward * (ShiftBelly * unitsPerAxisMeter);
            if (hasThird) thirdPlace += up * (ShiftAlong * unitsPerAxisMeter) + forward * (ShiftBelly * unitsPerAxisMeter);
            // From here every meter constant scales with RegionScale (floor 0.01); with 100
            // units/m and RegionScale 2, CoreTop -0.04 becomes -8 units.
            unitsPerAxisMeter *= Mathf.Max(0.01f, RegionScale);
            // AlongScale stretches only the extents along the body, the core and the up/down
            // spreads, and is floored at 0.05.
            var along = Mathf.Max(0.05f, AlongScale);
            var coreTop = CoreTop * unitsPerAxisMeter * along;
            var coreBottom = CoreBottom * unitsPerAxisMeter * along;
            var spreadUp = SpreadUp * unitsPerAxisMeter * along;
            var spreadDown = SpreadDown * unitsPerAxisMeter * along;
            var spreadLateral = SpreadLateral * unitsPerAxisMeter;
            var maxLateral = MaxLateral * unitsPerAxisMeter * Mathf.Max(0.05f, LateralScale);
            var backCut = BackCut * unitsPerAxisMeter;
            var frontRange = FrontRange * unitsPerAxisMeter;
            // Delta length at weight 100; with 100 units/m and Growth 1 that is 14.3 units, and
            // Growth at or below zero gives no offset.
            var amount = AmountAtFull * unitsPerAxisMeter * Mathf.Max(0f, Growth);
            // Inverted: EndTaper 1 gives depth 0 and no taper, EndTaper 0 gives the full sine
            // taper.
            var taperDepth = 1f - Mathf.Clamp01(EndTaper);

            // What this mesh wears must not come along.
            var forbidden = new HashSet<int>();
            // Skip is a comma-separated list of bone names, trimmed and matched against this
            // renderer's own bones.
            if (!string.IsNullOrEmpty(Skip))
            {
                var names = new HashSet<string>();
                foreach (var n in Skip.Split(',')) names.Add(n.Trim());
                for (var b = 0; b < smr.bones.Length; b++)
                    if (smr.bones[b] != null && names.Contains(smr.bones[b].name)) forbidden.Add(b);
            }
            // Bone weights are read only when there is something to forbid.
            var weights = forbidden.Count > 0 ? mesh.boneWeights : null;

            var vertices = mesh.vertices;
            // Two deltas are kept separately: the bulge itself and the sag, which is
            // driven by its own weight.
            var deltas = new Vector3[vertices.Length];
            var sagDeltas = new Vector3[vertices.Length];
            var touched = 0;

            // Marks vertices already counted, so one reached by several pushes counts once.
            var seen = new bool[vertices.Length];
            // How far the extra anchors reach along the body, so the core segment spans
            // the anchor, Second and Third alike.
            var secondUp = hasSecond ? Vector3.Dot(secondPlace - anchor, up) : 0f;
            var thirdUp = hasThird ? Vector3.Dot(thirdPlace - anchor, up) : 0f;
            // lowest stays at or below 0 and highest at or above it; with Second 0.1 units above
            // the anchor and Third 0.05 below, the core spans coreBottom-0.05 to coreTop+0.1.
            var lowest = Mathf.Min(0f, Mathf.Min(secondUp, thirdUp));
            var highest = Mathf.Max(0f, Mathf.Max(secondUp, thirdUp));
            // All pushes add into the same two arrays, each with its own strength, clamped at
            // zero, and its own sag.
            Push(anchor, 0f, Mathf.Max(0f, AnchorShare), Sag);
            if (hasSecond) Push(secondPlace, secondUp, Mathf.Max(0f, SecondShare), SecondSag);
            if (hasThird) Push(thirdPlace, thirdUp, Mathf.Max(0f, ThirdShare), ThirdSag);

            // Pitch, in degrees, turns both shapes about the side axis after every push has been
            // summed.
            if (Mathf.Abs(Pitch) > 0.01f)
            {
                var tilted = Quaternion.AngleAxis(Pitch, right);
                for (var i = 0; i < deltas.Length; i++) { deltas[i] = tilted * deltas[i]; sagDeltas[i] = tilted * sagDeltas[i]; }
            }

            // This pass repeats PushBetween's tests against the main anchor only, to count why
            // vertices drop out for the log; it changes neither the deltas nor touched.
            var skippedForeign = 0;
            var skippedSide = 0;
            var skippedBack = 0;
            var skippedFar = 0;
            var used = 0;
            var topEdge = coreTop + highest;
            var bottomEdge = coreBottom + lowest;
            for (var i = 0; i < vertices.Length; i++)
            {
                if (weights != null && Forbidden(weights[i], forbidden)) { skippedForeign++; continue; }
                var rel = vertices[i] - anchor;
                var side = Vector3.Dot(rel, right);
                if (Mathf.Abs(side) > maxLateral) { skippedSide++; continue; }
                var height = Vector3.Dot(rel, up);
                // Zero inside the segment, positive above it, negative below.
                var off = height - Mathf.Clamp(height, bottomEdge, topEdge);
                var sRaw = off >= 0f ? off / spreadUp : off / spreadDown;
                var zRaw = side / spreadLateral;
                // The Gaussian falls under 0.01 once the normalised distance exceeds about 3.03
                // spreads.
                if (Mathf.Exp(-0.5f * (sRaw * sRaw + zRaw * zRaw)) < 0.01f) { skippedFar++; continue; }
                var depth = Vector3.Dot(rel, forward);
                if (Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((depth - backCut) / frontRange)) < 0.001f) { skippedBack++; continue; }
                used++;
            }

            VorehallaPlugin.Log.LogInfo($"[belly mesh] filtered out of {vertices.Length}: foreign skin {skippedForeign}, " +
                $"side past limit {skippedSide}, far from core {skippedFar}, behind {skippedBack}; " +
                $"kept {used}");
            // The main anchor's segment edges are passed as top and bottom.
            Measure(mesh, vertices, deltas, sagDeltas, anchor, up, right, forward, coreTop + highest, coreBottom + lowest, spreadUp, spreadDown, spreadLateral, maxLateral, amount, unitsPerAxisMeter, RegionScale);
            // Nothing touched, or nearly the whole mesh: either way not a belly.
            var yield = vertices.Length != 0 ? (float)touched / vertices.Length : 0f;
            // touched counts vertices any push reached; 9500 of 10000 gives 95% and the mesh is
            // skipped as a bloat.
            if (touched == 0 || yield > 0.9f)
            {
                VorehallaPlugin.Log.LogWarning($"Belly: mesh '{mesh.name}' skipped — affected {touched} of {vertices.Length} " +
                    $"({yield:P0}); units_per_meter={unitsPerAxisMeter:0.###} anchor={anchor} bounds={mesh.bounds.size}");
                return null;
            }

            // Existing shapes are re-added from the readable mesh first, so their indices hold and
            // the two new shapes come after them.
            var clone = UnityEngine.Object.Instantiate(mesh);
            clone.name = mesh.name + "_vh";
            clone.ClearBlendShapes();
            CopyBlendShapes(mesh, clone);

            AddShape(clone, ShapeName, deltas);
            AddShape(clone, SagShapeName, sagDeltas);

            smr.sharedMesh = clone;
            // The bulge reaches outside the renderer's bounds, which are sized for the
            // plain body; widen them so it is not culled.
            var grow = amount * 6f;
            var localBounds = smr.localBounds;
            localBounds.Expand(grow * 2f);
            smr.localBounds = localBounds;
            var bulgeIndex = clone.GetBlendShapeIndex(ShapeName);
            var sagIndex = clone.GetBlendShapeIndex(SagShapeName);
            // ApplyWeight needs both indices.
            if (bulgeIndex < 0 || sagIndex < 0) return null;
            VorehallaPlugin.Log.LogInfo($"Belly: blendshape on '{mesh.name}' — affected {touched} of {vertices.Length} " +
                $"({yield:P0}); units_per_meter={unitsPerAxisMeter:0.###} anchor={anchor} bounds={mesh.bounds.size}");
            // Patched stays null until OnBaseModelUpdated finds the cache entry.
            return new Target { Renderer = smr, Source = original, Clone = clone, ShapeIndex = bulgeIndex, SagIndex = sagIndex };

            // Same bind-pose rest point and bounds test as the main anchor, for Second or Third.
            bool ResolveExtra(Transform bone, float share, out Vector3 place)
            {
                place = Vector3.zero;
                if (bone == null || share <= 0f) return false;
                var index = System.Array.IndexOf(smr.bones, bone);
                if (index < 0 || mesh.bindposes == null || index >= mesh.bindposes.Length) return false;
                var at = mesh.bindposes[index].inverse.MultiplyPoint3x4(Vector3.zero);
                if (!mesh.bounds.Contains(at)) return false;
                place = at;
                return true;
            }

            // Subtracting offset keeps the segment on the same body heights for every anchor: an
            // anchor 0.1 units higher sees top and bottom 0.1 lower relative to itself.
            void Push(Vector3 at, float offset, float strength, float sag) =>
                PushBetween(at, strength, sag, coreTop + highest - offset, coreBottom + lowest - offset);

            // Per vertex, the weight is a Gaussian of the distance outside the segment along the
            // body and of the sideways distance, times a smooth fade front to back, times the end
            // taper; the push direction mixes forward and outward and is split between the bulge
            // and sag shapes.
            void PushBetween(Vector3 at, float strength, float sag, float top, float bottom)
            {
                for (var k = 0; k < vertices.Length; k++)
                {
                    if (weights != null && Forbidden(weights[k], forbidden)) continue;
                    var delta = vertices[k] - at;
                    var h = Vector3.Dot(delta, up);
                    var d = Vector3.Dot(delta, forward);
                    var s = Vector3.Dot(delta, right);
                    // Hard sideways limit, tested before the Gaussian.
                    if (Mathf.Abs(s) > maxLateral) continue;
                    var clamped = Mathf.Clamp(h, bottom, top);
                    var over = h - clamped;
                    var sr = over >= 0f ? over / spreadUp : over / spreadDown;
                    var lr = s / spreadLateral;
                    var fall = Mathf.Exp(-0.5f * (sr * sr + lr * lr));
                    if (fall < 0.01f) continue;
                    // Zero at backCut and one at backCut+frontRange; at the defaults the fade runs
                    // from 0.04 m behind the anchor to 0.12 m in front.
                    var fade = Mathf.Clamp01((d - backCut) / frontRange);
                    fade = Mathf.SmoothStep(0f, 1f, fade);
                    if (fade < 0.001f) continue;
                    fall *= fade;
                    if (taperDepth > 0f)
                    {
                        // t is 0 at the top edge and 1 at the bottom, so sin(t·π) is 0 at both
                        // ends and 1 midway; taperDepth 0.5 leaves the middle at full strength and
                        // the ends at half, and vertices past the edges keep 1-taperDepth.
                        var t = 1f - Mathf.Clamp01((top - h) / Mathf.Max(1e-6f, top - bottom));
                        fall *= 1f - taperDepth * (1f - Mathf.Sin(t * Mathf.PI));
                    }
                    // Ball: 0 pushes out from the vertex's own height, 1 from the segment middle.
                    var pin = Mathf.Lerp(clamped, (top + bottom) * 0.5f, Mathf.Clamp01(Ball));
                    // Removing up·pin leaves h-pin along the body, so with Ball 0 a vertex inside
                    // the segment is pushed purely horizontally.
                    var radial = delta - up * pin;
                    // A vertex exactly on the axis has no outward direction and is pushed forward.
                    var toward = radial.sqrMagnitude > 1e-12f ? radial.normalized : forward;
                    // Forward 0.55 plus outward 0.75, then an extra 0.3 of the outward direction's
                    // sideways part.
                    var dir = forward * ForwardShare + toward * RadialShare;
                    dir += right * (Vector3.Dot(toward, right) * LateralBoost);
                    if (dir.sqrMagnitude < 1e-12f) dir = forward;
                    // Tilts the direction down by sag times its own length; sag 0.33 gives a drop
                    // a third of the length.
                    var sagged = dir - up * (sag * dir.magnitude);
                    var push = dir.normalized;
                    // SideGrowth scales the sideways part of the unit push: 1 leaves it, 2 doubles
                    // it.
                    if (Mathf.Abs(SideGrowth - 1f) > 0.001f) push += right * (Vector3.Dot(push, right) * (SideGrowth - 1f));
                    var sagPush = sagged.sqrMagnitude > 1e-12f ? sagged.normalized : push;
                    // The difference between the sagged and plain unit directions, used as the
                    // downward share.
                    var downPush = sagPush - push;
                    // 0 at the top edge, 1 at the bottom; midway with UpperSagFraction 0.5, the
                    // bulge shape gets a quarter of downPush and the sag shape half.
                    var above = Mathf.Clamp01((top - h) / Mathf.Max(1e-6f, top - bottom));
                    var upperSag = downPush * (UpperSagFraction * (1f - above));
                    var mixedSag = downPush * above;
                    deltas[k] += (push + upperSag) * (fall * amount * strength);
                    sagDeltas[k] += mixedSag * (fall * amount * strength);

                    // A vertex is counted as soon as it passes the filters, whatever the size of
                    // its delta.
                    if (!seen[k]) { seen[k] = true; touched++; }
                }
            }
        }

        // Two frames so the shader interpolates linearly up to MaxFrameFactor times the
        // full delta.
        static void AddShape(Mesh mesh, string name, Vector3[] deltas)
        {
            // Weight 100 gives the deltas, 600 gives six times them; weight 300 lies 200/500 of
            // the way between frames, giving 1 + 0.4·5 = 3 times. Normals and tangents are passed
            // as null, so only positions move.
            var scaled = new Vector3[deltas.Length];
            for (var i = 0; i < deltas.Length; i++) scaled[i] = deltas[i] * MaxFrameFactor;
            mesh.AddBlendShapeFrame(name, 100f, deltas, null, null);
            mesh.AddBlendShapeFrame(name, 100f * MaxFrameFactor, scaled, null, null);
        }

        /// <summary>
        /// Every frame of every shape is added to the clone in order, keeping its name and frame
        /// weight.
        /// </summary>
        static void CopyBlendShapes(Mesh source, Mesh clone)
        {
            var shapeCount = source.blendShapeCount;
            if (shapeCount == 0) return;
            var vertexCount = source.vertexCount;
            var positions = new Vector3[vertexCount];
            var normals = new Vector3[vertexCount];
            var tangents = new Vector3[vertexCount];
            for (var shape = 0; shape < shapeCount; shape++)
            {
                var name = source.GetBlendShapeName(shape);
                var frames = source.GetBlendShapeFrameCount(shape);
                for (var frame = 0; frame < frames; frame++)
                {
                    source.GetBlendShapeFrameVertices(shape, frame, positions, normals, tangents);
                    clone.AddBlendShapeFrame(name, source.GetBlendShapeFrameWeight(shape, frame), positions, normals, tangents);
                }
            }
        }

        /// <summary>
        /// The cache entry is pointed back at Source before the clone is destroyed; removing the ID
        /// lets the next Rescan build this renderer again, and its current mesh is left in place.
        /// </summary>
        void Forget(Target t)
        {
            if (t.Patched != null && t.Patched.m_mesh == t.Clone) t.Patched.m_mesh = t.Source;
            if (t.Clone != null) UnityEngine.Object.Destroy(t.Clone);
            _targets.Remove(t);
            if (t.Renderer != null) _processed.Remove(t.Renderer.GetInstanceID());
        }

        /// <summary>
        /// Bulge blendshape weight, 100 at BulgeAtFullWeight; _sagWeight drives the sag shape.
        /// </summary>
        float _weight;
        float _sagWeight;
        /// <summary>
        /// Public tuning values, read when Build runs, so changes reach only copies built
        /// afterwards.
        /// </summary>
        public float UpperSagFraction = DefaultUpperSag;
        public float Ball = 0f;
        public float Pitch = 0f;
        public float Sag = DefaultSag;
        public float AnchorShare = 1f;
        public float SecondSag = 0f;
        public float ThirdSag = 0f;
        public float EndTaper = 1f;
        /// <summary>
        /// Bulge size at which the sag weight equals the bulge weight.
        /// </summary>
        const float SagReferenceBulge = 5f;
        const string ShapeName = "VH_Belly";
        const string SagShapeName = "VH_BellySag";
        const float BulgeAtFullWeight = 1.6f;
        /// <summary>
        /// Delta length at weight 100, in axis meters.
        /// </summary>
        const float AmountAtFull = 0.143f;
        const float ForwardShare = 0.55f;
        const float RadialShare = 0.75f;
        const float LateralBoost = 0.3f;
        const float MaxFrameFactor = 6f;
        /// <summary>
        /// The core segment runs from 0.04 m to 0.18 m below the anchor along the body.
        /// </summary>
        const float CoreTop = -0.04f;
        const float CoreBottom = -0.18f;
        const float SpreadUp = 0.1f;
        const float SpreadDown = 0.1f;
        const float SpreadLateral = 0.17f;
        const float MaxLateral = 0.26f;
        /// <summary>
        /// Forward fade limits, in axis meters.
        /// </summary>
        const float BackCut = -0.04f;
        const float FrontRange = 0.16f;
        public BellyAxes Axes;
        public float RegionScale;
        public float LateralScale;
        public float AlongScale;
        public string Skip;
        public float ShiftAlong;
        public float ShiftBelly;
        public float SecondShare;
        public float ThirdShare;
        public float Growth;
        public float SideGrowth;
        /// <summary>
        /// Read when an instance is created, so changing them affects only instances created
        /// afterwards.
        /// </summary>
        public static float DefaultUpperSag = 0.5f;
        public static float DefaultSag = 0.33f;

        void ApplyWeight()
        {
            // Walks backward so RemoveAt does not shift entries not yet visited.
            for (var i = _targets.Count - 1; i >= 0; i--)
            {
                var t = _targets[i];
                if (t.Renderer == null) { _targets.RemoveAt(i); continue; }
                var shared = t.Renderer.sharedMesh;
                // The sag shape was added after the bulge, so checking SagIndex covers both; a
                // renderer showing a mesh without these shapes is left alone.
                if (shared == null || t.SagIndex >= shared.blendShapeCount) continue;
                t.Renderer.SetBlendShapeWeight(t.ShapeIndex, _weight);
                t.Renderer.SetBlendShapeWeight(t.SagIndex, _sagWeight);
            }
        }

        /// <summary>
        /// Bulge 1.6 gives weight 100 and sag weight 100·1.6/5 = 32; bulge 3.2 gives 200 and 128; a
        /// negative bulge gives 0 for both.
        /// </summary>
        public void SetBulge(float bulge)
        {
            // The shape is linear in its weight: BulgeAtFullWeight maps to weight 100.
            _weight = Mathf.Max(0f, bulge / BulgeAtFullWeight * 100f);
            // The sag grows faster than the bulge: scaled by the bulge relative to the reference.
            _sagWeight = _weight * Mathf.Max(0f, bulge) / SagReferenceBulge;
            ApplyWeight();
        }

        // Called after the game rebuilds the body model: put the bulge copy back on the
        // body renderer and into the game's model cache, or rebuild when the body changed.
        public void OnBaseModelUpdated(VisEquipment visEquipment)
        {
            // Only the target on the body model renderer is handled; a renderer already showing
            // its clone needs nothing.
            if (visEquipment == null) return;
            for (var i = _targets.Count - 1; i >= 0; i--)
            {
                var t = _targets[i];
                if (t.Renderer == null || t.Renderer != visEquipment.m_bodyModel) continue;
                var current = t.Renderer.sharedMesh;
                if (current == t.Clone) continue;
                // The renderer shows a mesh that is neither source nor copy, so the copy is
                // dropped and rebuilt from the new mesh.
                if (current != null && current != t.Source)
                {
                    VorehallaPlugin.Log.LogInfo($"[belly] body changed: '{t.Source?.name}' -> '{current.name}', rebuilding copy.");
                    Forget(t);
                    Rescan();
                    // Forget and Rescan change _targets, so the loop stops here.
                    return;
                }
                // Reached when the renderer shows the source mesh or none.
                t.Renderer.sharedMesh = t.Clone;
                // The game caches this mesh; put the clone into the cache so the next body
                // build keeps the bulge.
                if (visEquipment.m_models != null)
                    foreach (var m in visEquipment.m_models)
                    {
                        // Only the first cache entry holding Source is replaced and remembered, so
                        // Restore and Forget can undo it.
                        if (m == null || m.m_mesh != t.Source) continue;
                        m.m_mesh = t.Clone;
                        t.Patched = m;
                        break;
                    }
                VorehallaPlugin.Trace("[belly] body mesh restored after UpdateBaseModel");
                ApplyWeight();
            }
        }

        /// <summary>
        /// One bulged renderer: Source is the game's mesh, not the readable copy, so putting it
        /// back restores the original; Clone carries both shapes at ShapeIndex and SagIndex.
        /// </summary>
        private sealed class Target
        {
            public SkinnedMeshRenderer Renderer;
            public Mesh Source;
            public Mesh Clone;
            public int ShapeIndex;
            public int SagIndex;
            public VisEquipment.PlayerModel? Patched;
        }
    }
}
