using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// The player's belly: it grows with what the stomach holds, easing to its new size, and
    /// shows it on the body by deforming the mesh, or by scaling the spine bone where the mesh
    /// cannot be read. The owner publishes the bulge through VoreSync; other peers show that.
    /// </summary>
    internal sealed class VoreBelly : MonoBehaviour
    {
        /// <summary>Bulge per unit of volume at BellySize 1: a bulge of 1.6 at volume 5.</summary>
        public const float BulgePerVolume = 0.32f;
        /// <summary>How much the spine bone grows forward per unit of bulge on bone scale.</summary>
        const float BoneGrowth = 0.25f;
        /// <summary>Seconds between looks for new gear to deform.</summary>
        const float RescanSeconds = 2f;

        VoreStomach _stomach;
        VoreSync _sync;
        ZNetView _nview;
        VoreBellyMesh _mesh;
        Transform _bone;
        Vector3 _boneBase;
        Transform[] _kids = new Transform[0];
        Vector3[] _kidSize = new Vector3[0];
        bool _built;
        float _rescan;

        /// <summary>The bulge shown now.</summary>
        public float CurrentBulge { get; private set; }

        /// <summary>Below zero: off; otherwise the bulge is locked at this value.</summary>
        public float DebugOverride { get; set; } = -1f;

        public string Method => _mesh != null ? "vertices" : _bone != null ? "bone scale" : "none";

        /// <summary>The deformed meshes, null while the belly runs on bone scale.</summary>
        public VoreBellyMesh Meshes => _mesh;

        void Awake()
        {
            _stomach = GetComponent<VoreStomach>();
            _sync = GetComponent<VoreSync>();
            _nview = GetComponent<ZNetView>();
        }

        /// <summary>Where the belly is heading: the lock, the owner's contents, or what the owner published.</summary>
        float Target()
        {
            if (DebugOverride >= 0f) return DebugOverride;
            // Other peers never read their own copy of the stomach; they follow the bulge the
            // owner published, or stay flat without a VoreSync.
            if (_nview != null && _nview.IsValid() && !_nview.IsOwner()) return _sync != null ? _sync.Bulge : 0f;
            if (_stomach == null) return 0f;
            var size = VorehallaPlugin.Instance.CfgBellySize.Value;
            // Volume is capped at RoomCap before scaling; at volume 5 and BellySize 1 this gives 5
            // × 0.32 = 1.6.
            return Mathf.Max(0f, Mathf.Min(_stomach.TotalVolume, VoreSkill.RoomCap) * BulgePerVolume * size);
        }

        /// <summary>Jumps to the target at once, without easing.</summary>
        public void SnapToTarget()
        {
            CurrentBulge = Target();
            Show();
        }

        /// <summary>Eases toward the target and poses the belly; called after the animator.</summary>
        public void Tick(float deltaTime)
        {
            var wanted = Target();
            if (_sync != null) _sync.Bulge = wanted;   // only the owner's write is kept
            if (!Mathf.Approximately(CurrentBulge, wanted))
            {
                var smooth = Mathf.Max(0.01f, VorehallaPlugin.Instance.CfgBellySmoothSeconds.Value);
                // Easing by 1 - e^(-dt/smooth) keeps the speed the same at any frame rate: after
                // smooth seconds about 63% of the gap is closed. The 0.01 floor keeps a zero
                // setting from dividing by zero.
                CurrentBulge = Mathf.Lerp(CurrentBulge, wanted, 1f - Mathf.Exp(-deltaTime / smooth));
                // Snapping the last 0.001 lets the easing finish instead of creeping toward the
                // target forever.
                if (Mathf.Abs(wanted - CurrentBulge) < 0.001f) CurrentBulge = wanted;
            }
            // Only the mesh path looks for new gear, at most once every RescanSeconds.
            if (_mesh != null && (_rescan -= deltaTime) <= 0f)
            {
                _rescan = RescanSeconds;
                _mesh.Rescan();
            }
            Show();
        }

        /// <summary>The game rebuilt the body model: put the bulge copy back on it.</summary>
        public void OnBaseModelUpdated(VisEquipment visEquipment)
        {
            if (_mesh != null) _mesh.OnBaseModelUpdated(visEquipment);
        }

        void Show()
        {
            // Build waits for the first visible bulge. If no spine is found it is tried again on
            // every later Show.
            if (!_built && CurrentBulge > 0f) Build();
            if (_mesh != null) _mesh.SetBulge(CurrentBulge);
            else if (_bone != null) Scale();
        }

        /// <summary>Finds the spine and opens the meshes the first time there is something to show.</summary>
        void Build()
        {
            var animator = GetComponentInChildren<Animator>();
            var spine = animator != null ? animator.GetBoneTransform(HumanBodyBones.Spine) : null;
            if (spine == null) return;
            _built = true;
            if (VorehallaPlugin.Instance.CfgBellyMeshDeform.Value)
            {
                var mesh = new VoreBellyMesh();
                if (mesh.Initialize(animator.transform, spine, transform)) _mesh = mesh;
            }
            if (_mesh == null)
            {
                _bone = spine;
                // The rest scales are kept so each frame scales from them instead of compounding,
                // and OnDisable can restore them.
                _boneBase = spine.localScale;
                _kids = new Transform[spine.childCount];
                _kidSize = new Vector3[spine.childCount];
                for (var i = 0; i < spine.childCount; i++) { _kids[i] = spine.GetChild(i); _kidSize[i] = _kids[i].localScale; }
            }
            VorehallaPlugin.Log.LogInfo($"Belly {name}: on '{spine.name}' by {Method}.");
        }

        /// <summary>
        /// Grows the spine bone forward and, by the ratio less, sideways; what hangs on it is
        /// shrunk back by the counter-scale share so arms and legs keep their size.
        /// </summary>
        void Scale()
        {
            var plugin = VorehallaPlugin.Instance;
            // A bulge of 1.6 grows the bone by 0.4 along the body's forward direction.
            var forward = Mathf.Max(0f, CurrentBulge) * BoneGrowth;
            // With a ratio of 2, forward 0.4 becomes 0.2 sideways. The 0.01 floor keeps a zero
            // ratio from dividing by zero.
            var side = forward / Mathf.Max(0.01f, plugin.CfgBellyForwardToSideRatio.Value);
            var toBone = Quaternion.Inverse(_bone.rotation);
            var f = toBone * transform.forward;
            var s = toBone * transform.right;
            // The squared parts of the body's forward and right, in bone space, share the growth
            // across the bone's own axes. If forward lies along bone z, only z grows, by 1 +
            // forward.
            var scale = new Vector3(1f + forward * f.x * f.x + side * s.x * s.x,
                                    1f + forward * f.y * f.y + side * s.y * s.y,
                                    1f + forward * f.z * f.z + side * s.z * s.z);
            _bone.localScale = Vector3.Scale(_boneBase, scale);

            // 0 lets children grow with the bone; 1 applies the full compensation.
            var counter = Mathf.Clamp01(plugin.CfgBellyCounterScale.Value);
            for (var i = 0; i < _kids.Length; i++)
            {
                var kid = _kids[i];
                if (kid == null) continue;
                var back = Dev.CreatureBelly.Divide(_kidSize[i], Dev.CreatureBelly.Through(kid.localRotation, scale));
                kid.localScale = Vector3.Lerp(_kidSize[i], back, counter);
            }
        }

        void OnDisable()
        {
            // This puts back the scales saved in Build, so a disabled belly leaves no bulge on the
            // skeleton.
            if (_bone != null) _bone.localScale = _boneBase;
            for (var i = 0; i < _kids.Length; i++)
                if (_kids[i] != null) _kids[i].localScale = _kidSize[i];
        }
    }
}
