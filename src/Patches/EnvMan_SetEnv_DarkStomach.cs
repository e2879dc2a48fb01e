/*
 * After EnvMan.SetEnv writes the environment, the stomach room's style overwrites that frame's
 * ambient light, and optionally reflections, fog and sun. This only happens while the local player
 * stands inside the room; elsewhere vanilla's values stand.
 */
using HarmonyLib;
using UnityEngine;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    // SetEnv writes the environment look, so the stomach override is re-applied after the original has run.
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
    internal static class EnvMan_SetEnv_DarkStomach
    {
        /// <summary>
        /// Incremented only when a call gets past every early return and actually applies the
        /// style.
        /// </summary>
        internal static int Hits;   // counts the real overrides

        /// <summary>
        /// Shader property IDs are resolved once here rather than by name on every call.
        /// </summary>
        private static readonly int AmbientColor = Shader.PropertyToID("_AmbientColor");
        private static readonly int SunColor = Shader.PropertyToID("_SunColor");
        private static readonly int SunFogColor = Shader.PropertyToID("_SunFogColor");

        private static void Postfix(EnvMan __instance)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // Inside the stomach room its style applies.
            if (!VoreStomachRoom.Exists) return;
            if (!VoreStomachRoom.IsInside(player.transform.position)) return;
            Hits++;
            var style = VoreStomachRoom.Here;
            var ambient = style.Ambient;
            RenderSettings.ambientLight = ambient;
            Shader.SetGlobalColor(AmbientColor, ambient);
            if (style.BlockReflections) RenderSettings.reflectionIntensity = 0f;
            if (style.BlockFog)
            {
                // With fog blocked, density is zeroed and the colour is 15% of the ambient:
                // ambient (0.4, 0.2, 0.2) gives fog (0.06, 0.03, 0.03).
                RenderSettings.fogDensity = 0f;
                RenderSettings.fogColor = ambient * 0.15f;
            }
            // Only a sun-blocking style touches the directional light and sun colours; otherwise
            // SetEnv's sun stays.
            if (!style.BlockSun) return;
            if (__instance.m_dirLight != null) __instance.m_dirLight.intensity = 0f;
            var sun = style.Sun;
            Shader.SetGlobalColor(SunColor, sun);
            // The sun fog colour is half the style's sun colour.
            Shader.SetGlobalColor(SunFogColor, sun * 0.5f);
        }
    }
}
