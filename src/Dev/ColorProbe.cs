/*
 * Lists, for each distinct material on a GameObject's renderers, its name, shader and the mesh it
 * was first seen on, then the colour properties it has and, when a main texture is set, that
 * texture's alpha-weighted average colour. Describe walks the renderers; Properties and Average
 * inspect one material each; Say formats every colour. Results are lazy, so nothing is read until
 * the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Vorehalla.Dev
{
    /// <summary>
    /// Answers, from the materials something is actually drawn with, what colours it is rendered in.
    /// It reads the materials of the rendered meshes themselves, and the average of the texture each one shows.
    /// </summary>
    internal static class ColorProbe
    {
        /// <summary>
        /// Side of the square target the texture is shrunk into: 32 by 32 gives 1024 pixels to
        /// average.
        /// </summary>
        private const int Size = 32;

        internal static IEnumerable<string> Describe(GameObject who)
        {
            if (who == null) { yield return "no creature"; yield break; }
            // Inactive children are included, so hidden parts are reported too.
            var meshes = who.GetComponentsInChildren<Renderer>(true).Where(r => r.sharedMaterials != null).ToArray();
            if (meshes.Length == 0) { yield return "no meshes found"; yield break; }
            var seen = new HashSet<Material>();
            foreach (var r in meshes)
            foreach (var m in r.sharedMaterials)
            {
                // A material shared by several renderers is reported once, under the first
                // renderer met.
                if (m == null || !seen.Add(m)) continue;
                yield return $"material '{m.name}' ({(m.shader != null ? m.shader.name : "no shader")}), mesh '{r.name}'";
                foreach (var line in Properties(m)) yield return "    " + line;
                var average = Average(m);
                if (average != null) yield return "    average texture color: " + Say(average.Value);
            }
        }

        private static IEnumerable<string> Properties(Material m)
        {
            string[] names = { "_Color", "_BaseColor", "_TintColor", "_EmissionColor", "_EmissiveColor", "_SpecColor",
                "_RimColor", "_MossColor", "_AddColor", "_Hue" };
            foreach (var name in names)
            {
                if (!m.HasProperty(name)) continue;
                yield return $"{name} = {Say(m.GetColor(name))}";
            }
        }

        /// <summary>The plain average of what the material draws, before lighting, alpha weighted so that a texture elsewhere transparent never drags the answer down.</summary>
        private static Color? Average(Material m)
        {
            Texture source = null;
            // The first of these slots holding a texture wins; without one, no average line is
            // yielded.
            foreach (var name in new[] { "_MainTex", "_BaseMap", "_MainTexture" })
                if (m.HasProperty(name) && m.GetTexture(name) != null) { source = m.GetTexture(name); break; }
            if (source == null) return null;

            var small = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.ARGB32);
            // Kept so the finally block restores the previous render target even if reading fails.
            var before = RenderTexture.active;
            try
            {
                // The GPU copy scales the whole texture down to Size by Size, whatever its own
                // size.
                Graphics.Blit(source, small);
                RenderTexture.active = small;
                var sample = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                sample.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                sample.Apply();
                var pixels = sample.GetPixels();
                UnityEngine.Object.Destroy(sample);

                float r = 0, g = 0, b = 0, weight = 0;
                foreach (var p in pixels)
                {
                    // A pixel (1, 0, 0, 0.5) adds 0.5 to r and to weight, so alone it still
                    // averages to pure red.
                    float a = p.a;
                    r += p.r * a; g += p.g * a; b += p.b * a; weight += a;
                }
                // With a fully transparent texture the weight stays near zero, and no average is
                // given instead of dividing by it.
                if (weight < 0.001f) return null;
                return new Color(r / weight, g / weight, b / weight, 1f);
            }
            finally
            {
                RenderTexture.active = before;
                RenderTexture.ReleaseTemporary(small);
            }
        }

        /// <summary>
        /// Alpha is only shown below 0.999, so an opaque colour reads as three numbers.
        /// </summary>
        private static string Say(Color color) =>
            $"{color.r:0.###} {color.g:0.###} {color.b:0.###}" + (color.a < 0.999f ? $" (alpha {color.a:0.##})" : "");
    }
}
