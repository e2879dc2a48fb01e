// Stand-in for Unity's UnityEngine (not the real engine): renderers hold their mesh, materials and settings and draw nothing.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        Material _instance;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                var list = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                list[0] = value;
                _materials = list;
            }
        }

        /// <summary>This renderer's own copy of its first material, made on first use, as in Unity.</summary>
        public Material material
        {
            get
            {
                var shared = sharedMaterial;
                if (shared == null || ReferenceEquals(shared, _instance)) return shared;
                _instance = new Material(shared) { name = shared.name + " (Instance)" };
                sharedMaterial = _instance;
                return _instance;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] _bones = new Transform[0];
        float[] _weights = new float[0];

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }
        public Transform[] bones { get => (Transform[])_bones.Clone(); set => _bones = (Transform[])value.Clone(); }

        public float GetBlendShapeWeight(int index) => index < _weights.Length ? _weights[index] : 0f;

        /// <summary>
        /// Any index from zero up is stored, and the array grows to fit it, with no check against
        /// sharedMesh's blend shape count, which Unity does check.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value)
        {
            var weights = new float[Math.Max(_weights.Length, index + 1)];
            _weights.CopyTo(weights, 0);
            weights[index] = value;
            _weights = weights;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
