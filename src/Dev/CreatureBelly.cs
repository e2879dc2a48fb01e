using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Vorehalla.Dev
{
    /// <summary>
    /// The shared part of everything whose body can show it is full.
    ///
    /// Most creatures show their belly by DEFORMING: a region of their skin is pushed out while the bones under it
    /// are left where they were. Those whose meshes cannot be read, or whose data asks for it, show it instead by
    /// scaling the anchor bone, which also affects everything hanging on that bone.
    ///
    /// The anchor is the bone named in the creature's data, matched exactly; when none is named or it is not found,
    /// one is picked from the mesh.
    /// </summary>
    internal abstract class CreatureBelly : MonoBehaviour
    {
        private readonly Core.VoreBellyMesh _mesh = new Core.VoreBellyMesh();
        private UnityEngine.Transform[] _kids = Array.Empty<UnityEngine.Transform>();
        private Vector3[] _kidSize = Array.Empty<Vector3>();
        private static readonly List<CreatureBelly> _live = new List<CreatureBelly>();

        /// <summary>How quickly a belly settles when its target changes: a decay time, so the gap closes by the same fraction each moment however far it has to move.</summary>
        public static float Smooth = 0.6f;

        private Transform                 _anchor;
        private float                     _bulge;
        private UnityEngine.Transform _bone;
        private Vector3                   _boneBase;
        private Vector3                   _bonePlace;
        private float                     _wanted;

        /// <summary>What this surface is called in the log lines.</summary>
        protected abstract string Title { get; }

        /// <summary>Where the anchor is looked for on the model, and how it is posed.</summary>
        protected abstract BellyTuning Set { get; }

        /// <summary>The thing to look for the anchor on: by default the component's own tree.</summary>
        protected virtual UnityEngine.Transform Model => transform;

        private string                     Anchor => Set.Anchor;
        private string                     Pose => Set.Pose;
        private static Core.BellyAxes Axes(string pose)
        {
            switch (pose)
            {
                case "prone": return Core.BellyAxes.Prone;
                case "zup":   return Core.BellyAxes.ZUp;
                default:      return Core.BellyAxes.Upright;
            }
        }

        /// <summary>How broad the region of skin that shows fullness is.</summary>
        private float                      Region => Set.Region;

        /// <summary>How much the region widens sideways.</summary>
        private float                      Lateral => Set.Lateral;

        /// <summary>How much further the region carries along the body when bulging.</summary>
        private float                      AlongScale => Set.Along;

        /// <summary>How far the region is moved along the body: the data's Back setting moves it the other way.</summary>
        private float                      ShiftAlong => -Set.Back;

        /// <summary>How far the region is moved toward the belly.</summary>
        private float                      ShiftBelly => Set.Down;

        private string                     SecondAnchor => Set.Second;
        private float                      SecondShare => Set.SecondShare;

        /// <summary>The third bone the region grows around.</summary>
        private string                     ThirdAnchor => Set.Third;

        private float                      Growth => Set.Growth;
        private float                      Sag => Set.Sag;

        /// <summary>How quickly this belly settles; a derived belly may override it.</summary>
        protected virtual float            Smoothing => Smooth;

        /// <summary>Whether this belly ended up anchored on a bone that it scales instead of one it can deform.</summary>
        public bool           ByBone   => _bone != null;
        public string         Method   => Ready ? "vertices" : ByBone ? "bone scale" : "none";
        public string         AnchorName => _anchor != null ? _anchor.name : "";
        public bool                        Ready { get; private set; }

        private void Start()
        {
            Rebuild();
        }

        /// <summary>Look for the bone and (re)build from the model's current state.</summary>
        public bool Rebuild()
        {
            if (Model == null) { VorehallaPlugin.Log.LogWarning($"Belly {Title}: model not found."); return false; }

            _mesh.Restore();
            Ready    = false;
            _anchor = FindOverride(Model) ?? PickAnchor(Model);
            if (_anchor == null)
            {
                ReleaseBone();
                VorehallaPlugin.Log.LogWarning($"Belly {Title}: no bone found suitable as anchor — no deformation will happen.");
                return false;
            }

            var axes = Axes(Pose);
            if (Set.Backwards) axes.Belly = -axes.Belly;

            _mesh.Axes         = axes;
            _mesh.RegionScale  = Region;
            _mesh.LateralScale = Lateral;
            _mesh.AlongScale   = AlongScale;
            _mesh.Skip         = Set.Skip;
            _mesh.ShiftAlong   = ShiftAlong;
            _mesh.ShiftBelly   = ShiftBelly;
            _mesh.Sag          = Set.SagOn ? Sag : 0f;
            _mesh.SecondSag    = Set.SagOn ? Set.SecondSag : 0f;
            _mesh.ThirdSag     = Set.SagOn ? Set.ThirdSag : 0f;
            _mesh.EndTaper     = Set.EndTaper;
            _mesh.AnchorShare  = Set.AnchorShare;
            _mesh.UpperSagFraction = Set.SagOn ? Set.UpperSag : 0f;
            _mesh.Ball         = Set.Ball;
            _mesh.Pitch        = Set.Pitch;
            _mesh.SecondShare  = SecondShare;
            _mesh.Growth       = Growth;
            _mesh.SideGrowth   = Set.SideGrowth;
            _mesh.Second       = ResolveBone(SecondAnchor);
            _mesh.Third        = ResolveBone(ThirdAnchor);
            _mesh.ThirdShare   = Set.ThirdShare;
            if (!string.IsNullOrEmpty(SecondAnchor) && _mesh.Second == null)
                VorehallaPlugin.Log.LogWarning($"Belly {Title}: second bone '{SecondAnchor}' not found — growing around one.");
            if (!string.IsNullOrEmpty(ThirdAnchor) && _mesh.Third == null)
                VorehallaPlugin.Log.LogWarning($"Belly {Title}: third bone '{ThirdAnchor}' not found — growing without it.");
            Ready = !Set.BoneOnly && _mesh.Initialize(Model, _anchor, transform);
            ReleaseBone();

            if (!Ready)
            {
                _bone     = _anchor;
                _boneBase  = _bone.localScale;
                _bonePlace = _bone.localPosition;
                _kids     = new UnityEngine.Transform[_bone.childCount];
                _kidSize  = new Vector3[_bone.childCount];
                for (var i = 0; i < _bone.childCount; i++) { _kids[i] = _bone.GetChild(i); _kidSize[i] = _kids[i].localScale; }
            }

            if (Ready) _mesh.SetBulge(_bulge * Mathf.Max(0f, Set.BulgeScale));
            VorehallaPlugin.Log.LogInfo(Ready
                ? $"Belly {Title}: anchor '{_anchor.name}'" + (_mesh.Second != null ? $" + '{_mesh.Second.name}' x{SecondShare:0.##}" : "")
                    + (_mesh.Third != null ? $" + '{_mesh.Third.name}' x{Set.ThirdShare:0.##}" : "")
                    + $", pose '{Pose}'"
                    + (Set.Backwards ? " facing backwards" : "")
                    + $", region x{Region:0.##}, " +
                      $"shift along {ShiftAlong:0.##} / toward belly {ShiftBelly:0.##}, deformation ready."
                : $"Belly {Title}: anchor '{_anchor.name}' — by bone scale" + (Set.BoneOnly ? " (deliberate)" : ", meshes unreadable")
                    + $", hanging on it: {(_kids.Length == 0 ? "nothing" : string.Join(", ", _kids.Select(k => k != null ? k.name : "?")))}.");

            return Ready;
        }

        /// <summary>A bone of the model with exactly this name, or none when no name is given.</summary>
        private Transform ResolveBone(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return Model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        }

        private void OnEnable()
        {
            _live.Add(this);
            if (_anchor != null && !Ready) Rebuild();   // the bone given back on disable is taken again
        }

        private void OnDisable()
        {
            _live.Remove(this);
            ReleaseBone();
        }

        private void ReleaseBone()
        {
            if (_bone != null) { _bone.localScale = _boneBase; _bone.localPosition = _bonePlace; }
            for (var i = 0; i < _kids.Length; i++)
                if (_kids[i] != null) _kids[i].localScale = _kidSize[i];
            _kids  = new UnityEngine.Transform[0];
            _kidSize = new Vector3[0];
            _bone  = null;
        }

        private void LateUpdate()
        {
            if (_bone == null) return;
            var bulge = Mathf.Max(0f, _bulge);

            // The weight is shared between the belly, side and along axes as the creature's tuning asks.
            var weight    = bulge * Set.BoneGrowth;
            var axes      = Axes(Pose);
            if (Set.Backwards) axes.Belly = -axes.Belly;
            var belly     = transform.TransformDirection(axes.Belly);
            var side      = transform.TransformDirection(axes.Side);
            var along     = transform.TransformDirection(axes.Along);

            // The lean grows with how full the belly is.
            var standing  = Mathf.Clamp01(bulge / Mathf.Max(0.01f, Set.TiltAtFull));
            var pitch     = Set.BoneLean * standing;
            if (!Mathf.Approximately(pitch, 0f)) belly = Quaternion.AngleAxis(pitch, transform.right) * belly;

            // The three directions are expressed in the bone's own space, and the scale falls out of them directly.
            var toBone    = Quaternion.Inverse(_bone.rotation);
            var fromBelly = toBone * belly;
            var fromSide  = toBone * side;
            var fromAlong = toBone * along;
            var scale     = new Vector3(1f + weight * Share(fromBelly.x, fromSide.x, fromAlong.x),
                                        1f + weight * Share(fromBelly.y, fromSide.y, fromAlong.y),
                                        1f + weight * Share(fromBelly.z, fromSide.z, fromAlong.z));

            // When only the bone is to grow, what hangs on it is recorded first so it can be given back exactly.
            var hold  = Set.BoneAlone && _kids.Length != 0;
            var spots = hold ? new Vector3[_kids.Length] : null;
            var turns = hold ? new Quaternion[_kids.Length] : null;
            if (hold) for (var i = 0; i < _kids.Length; i++) { if (_kids[i] == null) continue; spots[i] = _kids[i].position; turns[i] = _kids[i].rotation; }

            _bone.localScale = Vector3.Scale(_boneBase, scale);

            // The bone is moved toward the belly as it fills.
            var wanted = belly * (bulge * Set.BoneDrop);
            _bone.localPosition = _bonePlace + (_bone.parent != null ? _bone.parent.InverseTransformVector(wanted) : wanted);

            var arch = Set.BoneTilt * standing;
            if (!Mathf.Approximately(arch, 0f)) _bone.rotation = Quaternion.AngleAxis(arch, transform.right) * _bone.rotation;
            if (!hold) return;

            for (var i = 0; i < _kids.Length; i++)
            {
                var kid = _kids[i];
                if (kid == null) continue;

                // The bone's scale is taken back out of the child, through the child's own rotation so the
                // compensation does not shear it, and the child is put back where it was.
                kid.localScale = Divide(_kidSize[i], Through(kid.localRotation, scale));
                kid.position   = spots[i];
                kid.rotation   = turns[i];
            }
        }

        /// <summary>The share of the weight that lands on one bone axis, given how much of that axis lies along the belly, side and along directions; each part counts squared.</summary>
        private float Share(float belly, float side, float along)
        {
            return Set.BoneBelly * belly * belly + Set.BoneSide * side * side + Set.BoneAlong * along * along;
        }

        /// <summary>How the given scale is felt along each axis of a rotated frame.</summary>
        internal static Vector3 Through(Quaternion turn, Vector3 scale)
        {
            var x = turn * Vector3.right;
            var y = turn * Vector3.up;
            var z = turn * Vector3.forward;
            return new Vector3(Along(x, scale), Along(y, scale), Along(z, scale));
        }

        private static float Along(Vector3 axis, Vector3 scale)
        {
            return axis.x * axis.x * scale.x + axis.y * axis.y * scale.y + axis.z * axis.z * scale.z;
        }

        internal static Vector3 Divide(Vector3 what, Vector3 by)
        {
            return new Vector3(what.x / Mathf.Max(0.001f, by.x), what.y / Mathf.Max(0.001f, by.y), what.z / Mathf.Max(0.001f, by.z));
        }

        /// <summary>On the skinned mesh with the most vertices, pick the bone whose bind-pose origin lies inside the mesh's bounds and closest to their centre.</summary>
        private Transform PickAnchor(Transform look)
        {
            var renderer = look.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.sharedMesh != null && r.bones != null && r.bones.Length > 0)
                .OrderByDescending(r => r.sharedMesh.vertexCount)
                .FirstOrDefault();
            if (renderer == null) return null;

            var mesh  = renderer.sharedMesh;
            var poses = mesh.bindposes;
            if (poses == null || poses.Length == 0) return null;

            var centre = mesh.bounds.center;
            Transform best          = null;
            var      bestDistance   = float.MaxValue;
            var      placed         = new List<(string name, float distance, Vector3 spot)>();
            for (var i = 0; i < renderer.bones.Length && i < poses.Length; i++)
            {
                var bone = renderer.bones[i];
                if (bone == null) continue;

                // Where the bone's origin sits in the mesh's bind pose.
                var spot     = poses[i].inverse.MultiplyPoint3x4(Vector3.zero);
                if (!mesh.bounds.Contains(spot)) continue;

                var distance = Vector3.Distance(spot, centre);
                var fraction = new Vector3(
                    Mathf.InverseLerp(mesh.bounds.min.x, mesh.bounds.max.x, spot.x),
                    Mathf.InverseLerp(mesh.bounds.min.y, mesh.bounds.max.y, spot.y),
                    Mathf.InverseLerp(mesh.bounds.min.z, mesh.bounds.max.z, spot.z));
                placed.Add((bone.name, distance, fraction));
                if (distance < bestDistance) { bestDistance = distance; best = bone; }
            }

            // The bounds are in bind-pose local units; the bones are listed as fractions of those bounds.
            var size = mesh.bounds.size;
            VorehallaPlugin.Log.LogInfo($"Belly {Title}: mesh '{mesh.name}', bounds in bind pose " +
                $"X={size.x:0.##} Y={size.y:0.##} Z={size.z:0.##}, bones inside {placed.Count}.");
            VorehallaPlugin.Log.LogInfo("  closest to center (in bounds fraction, 0..1): " + string.Join("; ",
                placed.OrderBy(c => c.distance).Take(8).Select(c => $"{c.name} [{c.spot.x:0.00} {c.spot.y:0.00} {c.spot.z:0.00}]")));
            return best;
        }

        /// <summary>
        /// The bone this creature's data asks for, matched exactly by name; none, so that picking applies, when no
        /// bone is named or the named one is not found.
        /// </summary>
        private Transform FindOverride(Transform look)
        {
            if (string.IsNullOrEmpty(Anchor)) return null;

            var found = look.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == Anchor);
            if (found == null) VorehallaPlugin.Log.LogWarning($"Belly {Title}: bone '{Anchor}' not found, picking automatically.");
            return found;
        }

        public void SetBulge(float bulge)
        {
            _bulge = Mathf.Max(0f, bulge);
            _wanted = _bulge;
            if (Ready) _mesh.SetBulge(_bulge * Mathf.Max(0f, Set.BulgeScale));
        }

        /// <summary>Where the belly is heading: it eases there over time instead of jumping.</summary>
        public void Aim(float bulge)
        {
            _wanted = Mathf.Max(0f, bulge);
        }

        private void Update()
        {
            if (!(Ready || ByBone) || Mathf.Approximately(_bulge, _wanted)) return;
            _bulge = Mathf.Lerp(_bulge, _wanted, 1f - Mathf.Exp(-Time.deltaTime / Mathf.Max(0.01f, Smoothing)));
            if (Mathf.Abs(_wanted - _bulge) < 0.001f) _bulge = _wanted;
            if (Ready) _mesh.SetBulge(_bulge * Mathf.Max(0f, Set.BulgeScale));
        }

        /// <summary>Set every living belly of one kind to the same fullness right away, rebuilding them if asked; returns how many of them are showing it by deformation, and how many there are.</summary>
        public static int SetAll<T>(float bulge, bool rebuild, out int total)
            where T : CreatureBelly
        {
            var live = _live.Where(b => b is T).ToArray();
            total = live.Length;
            int ready = 0;
            foreach (var b in live)
            {
                b._bulge = Mathf.Max(0f, bulge);
                b._wanted = b._bulge;
                if (rebuild) b.Rebuild(); else b.SetBulge(bulge);
                if (b.Ready) ready++;
            }
            return ready;
        }

        /// <summary>The ones currently alive.</summary>
        public static IEnumerable<CreatureBelly> Live => _live;

        /// <summary>What changed and in which shape (diagnostics).</summary>
        public IEnumerable<string> Deformed => _mesh.TargetNames;

        /// <summary>The model's bones and meshes present right now (diagnostics).</summary>
        public IEnumerable<string> DescribeModel() => ModelProbe.Describe(Model);
    }
}
