using HarmonyLib;
using UnityEngine;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    // While the player is inside the stomach room, the camera position is confined to it.
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
    internal static class GameCamera_GetCameraPosition_KeepInside
    {
        private static void Postfix(ref Vector3 pos)
        {
            if (!VoreStomachRoom.Exists) return;
            var player = Player.m_localPlayer;
            if (player == null) return;
            if (!VoreStomachRoom.IsInside(player.transform.position)) return;
            // Runs after the game computed the position, so its result is clamped. Outside the
            // room it passes unchanged.
            pos = VoreStomachRoom.Confine(pos, VoreStomachRoom.CameraWithin);
        }
    }
}
