using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Vorehalla.Patches
{
    // Loading the saved bindings can put auto-pickup back on V after the add-time Prefix ran.
    // This runs after every ZInput.Load and re-asserts the configured key, but only while the
    // action is still on V — anyone's own rebind is preserved.
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.Load))]
    internal static class ZInput_Load_MoveAutoPickup
    {
        private static void Postfix(ZInput __instance)
        {
            var plugin = VorehallaPlugin.Instance;
            if (plugin == null) return;
            Key key = plugin.CfgAutoPickupKey.Value;
            if (key == Key.None) return;
            // Nothing happens without the plugin, with Key.None, or when the button table or its
            // AutoPickup entry is missing.
            if (__instance.m_buttons == null) return;
            if (!__instance.m_buttons.TryGetValue("AutoPickup", out var def) || def == null) return;

            var old = ZInput.KeyToPath(Key.V);
            var now = def.GetActionPath(true);
            // Compared against V's path, so a binding set to any other key is never moved.
            if (now != old)
                VorehallaPlugin.Trace("[input] auto-pickup is no longer on V (" + now + ") — leaving it alone.");
            else
            {
                def.Rebind(ZInput.KeyToPath(key));
                VorehallaPlugin.Log.LogInfo(string.Format("Auto-pickup moved from V to {0} after settings loaded.", key));
            }
        }
    }
}
