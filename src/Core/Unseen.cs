using HarmonyLib;

namespace Vorehalla.Core
{
    /// <summary>
    /// Who is not really there: a player in debug-fly or ghost mode.
    /// </summary>
    internal static class Unseen
    {
        public static bool Is(Character one)
        {
            // The null check uses Unity's overload, so a destroyed Player counts as seen.
            return one is Player person && person != null && (person.InDebugFlyMode() || person.InGhostMode());
        }
    }
}
