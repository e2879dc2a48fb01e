using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Vorehalla.Patches
{
    // Auto-pickup ships on V, which this mod uses for grab, so its keyboard binding moves to the configured key.
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.AddButton), typeof(string), typeof(string), typeof(bool),
        typeof(bool), typeof(bool), typeof(float), typeof(float))]
    internal static class ZInput_AddButton_MoveAutoPickup
    {
        /// <summary>
        /// Prefix, so the default path is swapped before the button is created. Other buttons pass
        /// unchanged.
        /// </summary>
        private static void Prefix(string name, ref string path)
        {
            if (name != "AutoPickup") return;
            var plugin = VorehallaPlugin.Instance;
            if (plugin == null) return;
            var key = plugin.CfgAutoPickupKey.Value;
            // Key.None turns the rebind off.
            if (key == Key.None) return;
            // Only the add-time default changes here. Bindings loaded later are handled after
            // ZInput.Load.
            path = ZInput.KeyToPath(key);
            VorehallaPlugin.Log.LogInfo(string.Format("Auto-pickup moved from V to {0}: conflicted with grab.", key));
        }
    }
}
