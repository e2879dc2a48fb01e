using UnityEngine;

namespace Vorehalla.Dev
{
    /// <summary>
    /// Reads a texture's pixels, also from a non-readable texture. A temporary render
    /// texture and a blit are the read path a sealed game's assets offer.
    /// </summary>
    internal static class TextureRead
    {
        /// <summary>Originals by renderer instance — read once, before any copy is swapped in.</summary>
        private static readonly System.Collections.Generic.Dictionary<int, Texture> _originals
            = new System.Collections.Generic.Dictionary<int, Texture>();

        /// <summary>
        /// The texture a body renders with before this mod touched it. Remembered on first read.
        /// </summary>
        public static Texture Original(Renderer renderer)
        {
            if (renderer == null) return null;
            // Keyed by renderer instance id. An entry whose texture has since been destroyed is
            // dropped and read again.
            var id = renderer.GetInstanceID();
            if (_originals.TryGetValue(id, out var held))
            {
                if (held != null) return held;
                _originals.Remove(id);
            }
            // sharedMaterial is read so no per-renderer material instance is created.
            var found = MainTexture(renderer.sharedMaterial);
            // A miss is not cached, so the next call tries again.
            if (found == null) return null;
            _originals[id] = found;
            return found;
        }

        private static readonly string[] Names = { "_MainTex", "_BaseMap", "_MainTexture" };

        /// <summary>
        /// The material's main texture first, then the usual texture property names.
        /// </summary>
        public static Texture MainTexture(Material material)
        {
            if (material == null) return null;
            if (material.mainTexture != null) return material.mainTexture;
            foreach (var name in Names)
                if (material.HasProperty(name) && material.GetTexture(name) != null)
                    return material.GetTexture(name);
            return null;
        }

        /// <summary>Pixels of <paramref name="source"/>, blitted to a read-friendly RGBA texture, optionally capped in size.</summary>
        public static Color[] Pixels(Texture source, out int width, out int height, int cap = 0)
        {
            width = height = 0;
            if (source == null) return null;

            // Each side is capped on its own. With a cap of 512, a 2048x1024 texture reads as
            // 512x512, and the blit squashes it to fit.
            width  = cap > 0 ? Mathf.Min(source.width,  cap) : source.width;
            height = cap > 0 ? Mathf.Min(source.height, cap) : source.height;

            var tmp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            // The previously active render texture is restored in finally, even if the read
            // throws.
            var prev = RenderTexture.active;
            Texture2D read = null;
            try
            {
                Graphics.Blit(source, tmp);
                RenderTexture.active = tmp;
                read = new Texture2D(width, height, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                read.Apply();
                return read.GetPixels();
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(tmp);
                // The returned Color array outlives the destroyed Texture2D.
                if (read != null) UnityEngine.Object.Destroy(read);
            }
        }
    }
}
