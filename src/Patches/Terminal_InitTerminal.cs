/*
 * Patches Terminal.InitTerminal through Harmony, holding one static registration flag.
 */
using HarmonyLib;

namespace Vorehalla.Patches {
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    static partial class Terminal_InitTerminal {
        /// <summary>
        /// Static, so it starts false and is shared by all terminals.
        /// </summary>
        static bool _registered;
    }
}
