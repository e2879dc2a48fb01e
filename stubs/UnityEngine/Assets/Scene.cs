// Stand-in for Unity's UnityEngine (not the real engine): lights, render settings, LOD groups, particles, cloth and audio hold their settings; nothing is drawn or heard.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class RenderSettings
    {
        public static Color ambientLight { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static Material skybox { get; set; }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        LOD[] _lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
        /// <summary>The group's culling bounds are not held by the stand-in; nothing to recompute.</summary>
        public void RecalculateBounds() { }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] _colorKeys = new GradientColorKey[0];
        GradientAlphaKey[] _alphaKeys = new GradientAlphaKey[0];
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])_colorKeys.Clone(); set => _colorKeys = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_alphaKeys.Clone(); set => _alphaKeys = (GradientAlphaKey[])value.Clone(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    /// <summary>Holds the module settings the modules' structs read and write; emits nothing.</summary>
    public class ParticleSystem : Component
    {
        MinMaxGradient _startColor = Color.white, _lifetimeColor = Color.white;
        bool _playOnAwake = true, _emitting = true, _lifetimeEnabled;

        /// <summary>True once <see cref="Stop"/> has been called.</summary>
        public bool isStopped { get; private set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        /// <summary>
        /// The stop behaviour is ignored and isStopped turns true at once, whereas in Unity
        /// StopEmittingAndClear also removes live particles and, after StopEmitting, the system
        /// counts as stopped only once they have died; no call ever sets isStopped back to false.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (!withChildren) { isStopped = true; return; }
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) ps.isStopped = true;
        }

        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) => _ps = ps;
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) => _ps = ps;
            public bool enabled { get => _ps._emitting; set => _ps._emitting = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) => _ps = ps;
            public bool enabled { get => _ps._lifetimeEnabled; set => _ps._lifetimeEnabled = value; }
            public MinMaxGradient color { get => _ps._lifetimeColor; set => _ps._lifetimeColor = value; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMax;
            public Gradient gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }

            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public struct ClothSkinningCoefficient
    {
        public float maxDistance;
    }

    public struct ClothSphereColliderPair
    {
        public SphereCollider second;
    }

    public class Cloth : Component
    {
        ClothSkinningCoefficient[] _coefficients = new ClothSkinningCoefficient[0];
        public bool enabled { get; set; } = true;
        public ClothSkinningCoefficient[] coefficients { get => (ClothSkinningCoefficient[])_coefficients.Clone(); set => _coefficients = (ClothSkinningCoefficient[])value.Clone(); }
        public CapsuleCollider[] capsuleColliders { get; set; } = new CapsuleCollider[0];
        public ClothSphereColliderPair[] sphereColliders { get; set; } = new ClothSphereColliderPair[0];
    }

    public class AudioClip : Object { }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public class AudioSource : Behaviour
    {
        AnimationCurve[] _curves = new AnimationCurve[4];

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying { get; private set; }
        public void Stop() => isPlaying = false;

        /// <summary>A copy of the curve of that type (an empty curve if none was set).</summary>
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) =>
            new AnimationCurve(_curves[(int)type]?.keys ?? new Keyframe[0]);

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            var curves = (AnimationCurve[])_curves.Clone();
            curves[(int)type] = new AnimationCurve(curve.keys);
            _curves = curves;
        }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
    }

    /// <summary>Keys sorted by time; evaluated by cubic Hermite between keys and clamped outside them.</summary>
    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public Keyframe[] keys
        {
            get => (Keyframe[])_keys.Clone();
            set { _keys = (Keyframe[])value.Clone(); Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time)); }
        }

        public int length => _keys.Length;
        public Keyframe this[int index] => _keys[index];

        /// <summary>Replaces the key at <paramref name="index"/> and returns its place after re-sorting.</summary>
        public int MoveKey(int index, Keyframe key)
        {
            var list = keys;
            list[index] = key;
            keys = list;
            return Array.IndexOf(_keys, key);
        }

        /// <summary>
        /// Outside the keys the value is always clamped; Unity's curves also have preWrapMode and
        /// postWrapMode, which can loop or ping-pong instead, and weighted tangents, which this key
        /// type lacks.
        /// </summary>
        public float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            var last = _keys[_keys.Length - 1];
            if (time >= last.time) return last.value;
            var i = 0;
            while (_keys[i + 1].time < time) i++;
            Keyframe a = _keys[i], b = _keys[i + 1];
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float dt = b.time - a.time, t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * dt * a.outTangent
                 + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }
    }
}
