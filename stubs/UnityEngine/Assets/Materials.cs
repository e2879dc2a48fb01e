// Stand-in for Unity's UnityEngine (not the real engine): shaders, materials and textures hold their property values and pixels; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly Dictionary<int, Color> GlobalColors = new Dictionary<int, Color>();

        readonly (string name, ShaderPropertyType type)[] _properties;

        /// <summary>Stand-in: a shader declaring these properties (Unity builds shaders from assets).</summary>
        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            _properties = properties;
        }

        public int GetPropertyCount() => _properties.Length;
        public string GetPropertyName(int propertyIndex) => _properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => _properties[propertyIndex].type;
        internal bool Declares(string propertyName) => Array.Exists(_properties, p => p.name == propertyName);

        /// <summary>A unique id per property name, handed out in order of first use.</summary>
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        public static void SetGlobalColor(int nameID, Color value) => GlobalColors[nameID] = value;
        public static Color GetGlobalColor(int nameID) => GlobalColors.TryGetValue(nameID, out var c) ? c : default;
        public static Color GetGlobalColor(string name) => GetGlobalColor(PropertyToID(name));
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            _values = new Dictionary<string, object>(source._values);
        }

        /// <summary>True if the shader declares the property or a value has been set for it.</summary>
        public bool HasProperty(string name) => _values.ContainsKey(name) || (shader != null && shader.Declares(name));

        T Get<T>(string name) => _values.TryGetValue(name, out var v) && v is T t ? t : default;

        public void SetColor(string name, Color value) => _values[name] = value;
        public Color GetColor(string name) => Get<Color>(name);
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    /// <summary>Holds width, height and the pixels (row by row from the bottom, as Unity orders them).</summary>
    public class Texture : Object
    {
        internal Color[] pixels = new Color[0];
        public int width { get; protected set; }
        public int height { get; protected set; }

        protected Texture() { }
        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; }

        /// <summary>False for a read-locked game texture: GetPixels then fails as in Unity. Set by the game stand-in.</summary>
        public bool isReadable { get; internal set; } = true;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) => format = textureFormat;

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();

        public Color[] GetPixels()
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
            return (Color[])pixels.Clone();
        }

        /// <summary>Copies a block of <see cref="RenderTexture.active"/> into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        /// <summary>Would upload to the GPU; the stand-in has none, the pixels are already in place.</summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : base(width, height) { }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the destination, scaled by sampling the nearest texel to each pixel's centre.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[(2 * y + 1) * source.height / (2 * dest.height) * source.width + (2 * x + 1) * source.width / (2 * dest.width)];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }
}
