using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>Finds whatever is holding a swallowed creature, and names it.</summary>
    internal static class VoreHost
    {
        /// <summary>The stomach on the object with this id: a predator's first,
        /// else a player's.</summary>
        public static IVoreHost For(ZDOID id)
        {
            if (id == ZDOID.None) return null;
            ZNetScene scene = ZNetScene.instance;
            // With no scene instance, nothing can be found, so the result is null.
            GameObject go = scene != null ? scene.FindInstance(id) : null;
            if (go == null) return null;
            // When one object carries both components, the predator stomach wins over the player
            // stomach.
            PredatorStomach predator = go.GetComponent<PredatorStomach>();
            if (predator != null) return predator;
            return go.GetComponent<VoreStomach>();
        }

        /// <summary>Whoever holds <paramref name="victim"/> right now, or null.</summary>
        public static IVoreHost Holder(ZDOID victim)
        {
            if (victim == ZDOID.None) return null;
            PredatorStomach predator = PredatorStomach.Holder(victim);
            if (predator != null) return predator;
            // Scans every loaded player stomach. FindObjectsSortMode.None leaves the order
            // unspecified, so if two held the same id, either could be returned.
            foreach (VoreStomach stomach in Object.FindObjectsByType<VoreStomach>(FindObjectsSortMode.None))
                if (stomach != null && stomach.HoldsId(victim)) return stomach;
            return null;
        }

        /// <summary>A readable name for the object with this id: the player's
        /// name, a creature's localised name, else the host's title.</summary>
        public static string NameOf(ZDOID id, IVoreHost host)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject go = scene != null ? scene.FindInstance(id) : null;
            Player player = go != null ? go.GetComponent<Player>() : null;
            if (player != null) return player.GetPlayerName();
            // Player is checked first so a player gets their player name rather than a localised
            // m_name.
            Character character = go != null ? go.GetComponent<Character>() : null;
            if (character != null) return Localization.instance.Localize(character.m_name);
            // If the object isn't loaded and there is no host, a localised placeholder is
            // returned.
            return host?.Title ?? L.Get("vorehalla_msg_someone");
        }
    }
}
