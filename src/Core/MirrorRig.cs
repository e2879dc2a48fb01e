/*
 * Mirrors an animated skeleton left to right after the animator has posed it, blending by a
 * weight. Build collects the bones that skinned meshes use, pairs each with its opposite by name
 * or, failing that, by position, marks skipped bones and writes a summary. Apply snapshots the
 * current pose and then gives each unfrozen bone its mate's reflected local pose; Release puts
 * back bones the animation has not rewritten. Axis, Shift and Skip are static, so every rig shares
 * them.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Vorehalla.Core
{
    internal sealed class MirrorRig
    {
        // The left→right axis. Humanoids are X; set this when a rig turns up that isn't built
        // the same way.
        public static Side Axis = Side.X;

        // Whether bone positions are mirrored along with rotations, so offsets in the pose are
        // reflected too.
        public static bool Shift = true;

        // Comma-separated name fragments, case-insensitive; matching bones are left as animated.
        public static string Skip = "Weapon";

        private struct Gathering
        {
            public HashSet<Transform> seen;
            public List<Transform> known;
            public Transform root;
        }

        /// <summary>
        /// Walks from a bone up through its parents, stopping before the animator root, so
        /// in-between transforms that no mesh lists are collected too; seen drops repeats, and
        /// known keeps first-seen order, which becomes each bone's index.
        /// </summary>
        private static void Gather(Transform bone, ref Gathering c)
        {
            for (Transform t = bone; t != null && t != c.root; t = t.parent)
                if (c.seen.Add(t)) c.known.Add(t);
        }

        /// <summary>
        /// Parallel arrays indexed by bone: _mate is the index whose pose a bone takes (its own
        /// when unpaired, so it is reflected in place), _was is the last captured animated pose,
        /// and _set is what Apply last left on the transform.
        /// </summary>
        private Transform[] _bones;
        private int[] _mate;
        private bool[] _frozen;
        private Vector3[] _wasPos;
        private Quaternion[] _wasRot;
        private Vector3[] _setPos;
        private Quaternion[] _setRot;
        private bool _on;
        private string _report = "mirror not built";

        public bool Ready => _bones != null && _bones.Length > 0;
        /// <summary>
        /// Counts bones that found a mate, so each left/right pair adds two.
        /// </summary>
        public int Pairs { get; private set; }
        public string Report() => _report;

        public bool Build(Animator animator)
        {
            // Cleared before any check so a failed build leaves Ready false; a null animator
            // returns without changing the report.
            _bones = null;
            _on = false;
            Pairs = 0;
            if (animator == null) return false;
            var c = new Gathering { root = animator.transform, known = new List<Transform>(), seen = new HashSet<Transform>() };
            foreach (SkinnedMeshRenderer r in animator.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r == null) continue;
                if (r.rootBone != null) Gather(r.rootBone, ref c);
                var bones = r.bones;
                if (bones != null)
                    foreach (Transform bone in bones)
                        if (bone != null) Gather(bone, ref c);
            }
            if (c.known.Count == 0) { _report = "model has no bones"; return false; }
            _bones = c.known.ToArray();
            int n = _bones.Length;
            _mate = new int[n];
            _frozen = new bool[n];
            _wasPos = new Vector3[n]; _wasRot = new Quaternion[n];
            _setPos = new Vector3[n]; _setRot = new Quaternion[n];
            var byName = new Dictionary<string, int>();
            // Every bone starts as its own mate; with duplicate names, lookups find the first
            // index.
            for (int i = 0; i < n; i++) { _mate[i] = i; if (!byName.ContainsKey(_bones[i].name)) byName[_bones[i].name] = i; }
            for (int i = 0; i < n; i++)
            {
                string pair = Mate(_bones[i].name);
                if (pair != null && byName.TryGetValue(pair, out int j) && j != i) { _mate[i] = j; Pairs++; }
            }
            // Placement pairing runs only when no name produced a pair.
            if (Pairs == 0) PairByPlace(c.root);
            // Freezing comes after pairing, so a frozen bone can still be a mate: its pose is
            // captured and reflected onto its partner while the bone itself stays as animated.
            Freeze();
            _report = Describe(c.root);
            return true;
        }

        public void Apply(float weight)
        {
            if (!Ready) return;
            weight = Mathf.Clamp01(weight);
            // A weight of zero or less switches mirroring off and restores the animated pose
            // instead of blending.
            if (weight <= 0f) { Release(); return; }
            for (int i = 0; i < _bones.Length; i++)
            {
                Transform t = _bones[i];
                if (t == null) continue;
                Quaternion rot = t.localRotation;
                Vector3 pos = t.localPosition;
                // The pose is re-captured unless the bone still holds exactly what the last Apply
                // wrote, which means the animation has not written it since; capturing then would
                // take the mirrored pose as source and flip it back. Frozen bones, and all bones
                // on the first call, are always captured.
                if (!(!_frozen[i] && _on) || !Same(rot, _setRot[i])) _wasRot[i] = rot;
                if (!(!_frozen[i] && _on) || !Same(pos, _setPos[i])) _wasPos[i] = pos;
            }
            // Writing is a second pass because each bone reads its mate's captured pose, which a
            // single pass could already have overwritten.
            for (int i = 0; i < _bones.Length; i++)
            {
                Transform t = _bones[i];
                if (t == null) continue;
                if (!_frozen[i])
                {
                    int j = _mate[i];
                    Quaternion r = Reflect(_wasRot[j]);
                    // At weight 0.5 the bone ends halfway between its own animated rotation and
                    // its mate's reflected one.
                    t.localRotation = weight >= 1f ? r : Quaternion.Slerp(_wasRot[i], r, weight);
                    if (Shift)
                    {
                        Vector3 at = Reflect(_wasPos[j]);
                        t.localPosition = weight >= 1f ? at : Vector3.Lerp(_wasPos[i], at, weight);
                    }
                }
                // Read back from the transform so the exact comparisons match what the transform
                // really stores.
                _setRot[i] = t.localRotation;
                _setPos[i] = t.localPosition;
            }
            _on = true;
        }

        private void Release()
        {
            if (!_on) return;
            _on = false;
            for (int i = 0; i < _bones.Length; i++)
            {
                Transform t = _bones[i];
                if (t == null || _frozen[i]) continue;
                if (Same(t.localRotation, _setRot[i])) t.localRotation = _wasRot[i];
                if (Same(t.localPosition, _setPos[i])) t.localPosition = _wasPos[i];
            }
        }

        private static bool Same(Quaternion a, Quaternion b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        private static bool Same(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;

        /// <summary>
        /// The first segment one character long, between '.', '_', ' ' or the ends, that is L, R, l
        /// or r is flipped: 'DEF-forearm.L' gives 'DEF-forearm.R', 'l_hand' gives 'r_hand'.
        /// Otherwise a Left/Right word in one of three casings is swapped; null if nothing matches.
        /// </summary>
        private static string Mate(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var chars = name.ToCharArray();
            int seg = 0;
            for (int k = 0; k <= chars.Length; k++)
            {
                if (k < chars.Length && chars[k] != '.' && chars[k] != '_' && chars[k] != ' ')
                    continue;
                if (k - seg == 1 && Flip(chars[seg]) != chars[seg])
                {
                    chars[seg] = Flip(chars[seg]);
                    return new string(chars);
                }
                seg = k + 1;
            }
            return Swap(name, "Left", "Right") ?? Swap(name, "left", "right") ?? Swap(name, "LEFT", "RIGHT");
        }

        /// <summary>
        /// Replaces only the first occurrence, trying here before there, so 'LeftArm' becomes
        /// 'RightArm' and 'Arm_Right' becomes 'Arm_Left'.
        /// </summary>
        private static string Swap(string name, string here, string there)
        {
            int i = name.IndexOf(here, System.StringComparison.Ordinal);
            if (i >= 0) return name.Substring(0, i) + there + name.Substring(i + here.Length);
            i = name.IndexOf(there, System.StringComparison.Ordinal);
            if (i >= 0) return name.Substring(0, i) + here + name.Substring(i + there.Length);
            return null;
        }

        private static char Flip(char c)
        {
            switch (c) { case 'L': return 'R'; case 'R': return 'L'; case 'l': return 'r'; case 'r': return 'l'; default: return c; }
        }

        /// <summary>
        /// Each bone, in the root's space, picks the closest other bone within 0.02 units of its
        /// mirrored position; only mutual picks become mates, so a bone chosen by two others pairs
        /// with at most one.
        /// </summary>
        private void PairByPlace(Transform root)
        {
            int n = _bones.Length;
            var p = new Vector3[n];
            for (int i = 0; i < n; i++) p[i] = root.InverseTransformPoint(_bones[i].position);
            var pair = new int[n];
            for (int i = 0; i < n; i++)
            {
                pair[i] = -1;
                Vector3 mirrored = Reflect(p[i]);
                float best = 0.02f;
                for (int k = 0; k < n; k++)
                {
                    if (k == i) continue;
                    float d = (p[k] - mirrored).sqrMagnitude;
                    if (d <= best * best) { best = Mathf.Sqrt(d); pair[i] = k; }
                }
            }
            for (int i = 0; i < n; i++)
            {
                int j = pair[i];
                if (j < 0 || pair[j] != i) continue;
                _mate[i] = j;
                Pairs++;
            }
        }

        /// <summary>
        /// Skip is split on commas and semicolons; a bone is frozen when its name contains any
        /// non-blank fragment, ignoring case, so the default freezes any bone with 'weapon' in its
        /// name.
        /// </summary>
        private void Freeze()
        {
            string[] parts = (Skip ?? string.Empty).Split(new[] { ',', ';' });
            for (int i = 0; i < _bones.Length; i++)
                foreach (string part in parts)
                {
                    string word = part.Trim();
                    if (word.Length == 0) continue;
                    if (_bones[i].name.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    _frozen[i] = true;
                    break;
                }
        }

        /// <summary>
        /// Negates the component along Axis, mirroring across the plane through the origin
        /// perpendicular to it.
        /// </summary>
        private static Vector3 Reflect(Vector3 v)
        {
            switch (Axis)
            {
                case Side.Y: return new Vector3(v.x, -v.y, v.z);
                case Side.Z: return new Vector3(v.x, v.y, -v.z);
                default: return new Vector3(-v.x, v.y, v.z);
            }
        }

        /// <summary>
        /// Keeps the quaternion component on the axis and negates the other two, e.g. for X (x, y,
        /// z, w) becomes (x, -y, -z, w).
        /// </summary>
        private static Quaternion Reflect(Quaternion q)
        {
            switch (Axis)
            {
                case Side.Y: return new Quaternion(-q.x, q.y, -q.z, q.w);
                case Side.Z: return new Quaternion(-q.x, -q.y, q.z, q.w);
                default: return new Quaternion(q.x, -q.y, -q.z, q.w);
            }
        }

        /// <summary>
        /// Lists counts, up to four mate links, and up to six unpaired, unfrozen bones lying more
        /// than 0.05 units off the root's centre plane.
        /// </summary>
        private string Describe(Transform root)
        {
            var sb = new StringBuilder();
            int untouched = 0;
            foreach (bool f in _frozen) if (f) untouched++;
            sb.Append("bones " + _bones.Length + ", pairs " + Pairs + ", untouched " + untouched + " (" + Skip + "), "
                + "axis " + Axis + ", offsets " + (Shift ? "yes" : "no"));
            int shown = 0;
            for (int i = 0; i < _bones.Length && shown < 4; i++)
            {
                if (_mate[i] == i) continue;
                sb.Append("; " + _bones[i].name + " <- " + _bones[_mate[i]].name);
                shown++;
            }
            var sides = new List<string>();
            for (int i = 0; i < _bones.Length && sides.Count < 6; i++)
            {
                if (_mate[i] != i || _frozen[i]) continue;
                float amount = Mathf.Abs(Off(root.InverseTransformPoint(_bones[i].position)));
                if (amount > 0.05f) sides.Add(_bones[i].name + " (" + amount.ToString("0.00") + ")");
            }
            if (sides.Count > 0) sb.Append("; unpaired off-center: " + string.Join(", ", sides.ToArray()));
            return sb.ToString();
        }

        private static float Off(Vector3 v)
        {
            switch (Axis) { case Side.Y: return v.y; case Side.Z: return v.z; default: return v.x; }
        }

        public enum Side { X, Y, Z }
    }
}
