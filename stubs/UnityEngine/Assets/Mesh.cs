// Stand-in for Unity's UnityEngine (not the real engine): a mesh holds its vertex, index, skinning and blend-shape data and draws nothing.
// Arrays are copied in and out as in Unity, so a mesh copied field by field never shares a buffer that is later written.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        int[][] _subMeshes = new int[0][];
        BoneWeight[] _boneWeights = new BoneWeight[0];
        Matrix4x4[] _bindposes = new Matrix4x4[0];
        BlendShape[] _shapes = new BlendShape[0];

        sealed class BlendShape
        {
            public string Name;
            public float[] Weights = new float[0];
            public Vector3[][] Positions = new Vector3[0][], Normals = new Vector3[0][], Tangents = new Vector3[0][];
        }

        /// <summary>False for a read-locked game mesh: its data reads back empty, as in Unity. Set by the game stand-in.</summary>
        public bool isReadable { get; internal set; } = true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        public int subMeshCount => _subMeshes.Length;
        public int blendShapeCount => _shapes.Length;

        T[] Read<T>(T[] data) => isReadable ? (T[])data.Clone() : new T[0];

        public Vector3[] vertices { get => Read(_vertices); set => _vertices = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => Read(_uv); set => _uv = (Vector2[])value.Clone(); }
        public BoneWeight[] boneWeights { get => Read(_boneWeights); set => _boneWeights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bindposes.Clone(); set => _bindposes = (Matrix4x4[])value.Clone(); }

        /// <summary>All sub-meshes' triangles in order; setting makes one sub-mesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                if (isReadable) foreach (var part in _subMeshes) all.AddRange(part);
                return all.ToArray();
            }
            set { _subMeshes = new[] { (int[])value.Clone() }; RecalculateBounds(); }
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        /// <summary>
        /// Every channel other than 0 is silently dropped here, whereas Unity stores channels 1 to
        /// 7 as the mesh's further UV sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);

        public void SetTriangles(int[] triangles, int submesh)
        {
            // A sub-mesh index past the end grows the sub-mesh list here, filling the gap with
            // empty index arrays; Unity reports an error for an index that is not below
            // subMeshCount.
            var parts = new int[Math.Max(_subMeshes.Length, submesh + 1)][];
            for (var i = 0; i < parts.Length; i++) parts[i] = i < _subMeshes.Length ? _subMeshes[i] : new int[0];
            parts[submesh] = (int[])triangles.Clone();
            _subMeshes = parts;
            RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => Read(_subMeshes[submesh]);
        /// <summary>
        /// Only the index count is filled in; Unity's descriptor also gives the index start, base
        /// vertex, topology, bounds and vertex range.
        /// </summary>
        public SubMeshDescriptor GetSubMesh(int index) => new SubMeshDescriptor { indexCount = _subMeshes[index].Length };

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Per-vertex normals: the sum of the adjoining triangles' area-weighted face normals.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[_vertices.Length];
            foreach (var part in _subMeshes)
                for (var i = 0; i + 2 < part.Length; i += 3)
                {
                    var face = Vector3.Cross(_vertices[part[i + 1]] - _vertices[part[i]], _vertices[part[i + 2]] - _vertices[part[i]]);
                    sums[part[i]] += face; sums[part[i + 1]] += face; sums[part[i + 2]] += face;
                }
            for (var i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            _normals = sums;
        }

        /// <summary>Tangents are not held by the stand-in; nothing reads them back.</summary>
        public void RecalculateTangents() { }

        public void ClearBlendShapes() => _shapes = new BlendShape[0];

        /// <summary>Adds a frame to the shape of that name (the last shape), or a new shape.</summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            // Delta array lengths are not checked against vertexCount and frame weights need not
            // rise, though Unity requires both; a frame is also appended to any existing shape,
            // not only the last.
            var index = GetBlendShapeIndex(shapeName);
            var shapes = (BlendShape[])_shapes.Clone();
            if (index < 0)
            {
                Array.Resize(ref shapes, shapes.Length + 1);
                index = shapes.Length - 1;
                shapes[index] = new BlendShape { Name = shapeName };
            }
            var old = shapes[index];
            var shape = new BlendShape
            {
                Name = old.Name,
                Weights = Append(old.Weights, frameWeight),
                Positions = Append(old.Positions, (Vector3[])deltaVertices?.Clone()),
                Normals = Append(old.Normals, (Vector3[])deltaNormals?.Clone()),
                Tangents = Append(old.Tangents, (Vector3[])deltaTangents?.Clone()),
            };
            shapes[index] = shape;
            _shapes = shapes;
        }

        static T[] Append<T>(T[] items, T item)
        {
            var more = new T[items.Length + 1];
            items.CopyTo(more, 0);
            more[items.Length] = item;
            return more;
        }

        public int GetBlendShapeIndex(string blendShapeName) => Array.FindIndex(_shapes, s => s.Name == blendShapeName);
        public string GetBlendShapeName(int shapeIndex) => _shapes[shapeIndex].Name;
        public int GetBlendShapeFrameCount(int shapeIndex) => _shapes[shapeIndex].Weights.Length;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => _shapes[shapeIndex].Weights[frameIndex];

        /// <summary>Copies the frame's deltas into the given arrays (null ones are skipped; missing deltas read as zero).</summary>
        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var shape = _shapes[shapeIndex];
            Copy(shape.Positions[frameIndex], deltaVertices);
            Copy(shape.Normals[frameIndex], deltaNormals);
            Copy(shape.Tangents[frameIndex], deltaTangents);
        }

        static void Copy(Vector3[] from, Vector3[] to)
        {
            if (to == null) return;
            for (var i = 0; i < to.Length; i++) to[i] = from != null && i < from.Length ? from[i] : Vector3.zero;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public struct SubMeshDescriptor
    {
        public int indexCount;
    }
}
