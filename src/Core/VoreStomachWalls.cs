using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// The stomach's wall, the only way out: it takes the swallowed player's hits, and once
    /// they add up to the holder's escape share of the holder's health, the player breaks through.
    /// </summary>
    internal sealed class VoreStomachWalls : MonoBehaviour, IDestructible
    {
        /// <summary>The share for holders that give none of their own: the predators' default.</summary>
        public static float EscapeShare
        {
            // Writes go through to the predators' default, so setting this changes every holder
            // that has no share of its own.
            get => PredatorStomach.DefaultEscapeShare;
            set => PredatorStomach.DefaultEscapeShare = value;
        }

        /// <summary>Whose stomach this wall belongs to.</summary>
        public ZDOID Owner { get; set; }

        // Damage the local player has dealt to the wall since arriving.
        static float _dealt;

        /// <summary>Starts the tally anew: whoever just arrived has not struck yet.</summary>
        public static void Forget() => _dealt = 0f;

        public DestructibleType GetDestructibleType() => DestructibleType.Default;

        public void Damage(HitData hit)
        {
            // Only the wall of the stomach the local player is held in: another room may lie within reach.
            var player = Player.m_localPlayer;
            // Only the local player's own hits count, and only on the wall of the room it is held
            // in; hits from anyone else, or on another predator's wall, add nothing.
            if (player == null || hit.GetAttacker() != player || Owner != VoreStomachRoom.Predator) return;
            _dealt += hit.GetTotalDamage();

            // With no body around the room there is no health to get through.
            var holder = VoreHost.For(Owner);
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(Owner) : null;
            var body = go != null ? go.GetComponent<Character>() : null;
            // With a share of 0.25 and a body of 400 max health, need is 100. A holder's own share
            // overrides the default.
            float need = (holder?.EscapeShare ?? EscapeShare) * (body != null ? body.GetMaxHealth() : 0f);
            VorehallaPlugin.Trace($"[stomach] wall struck for {hit.GetTotalDamage():0.#}: {_dealt:0.#} of {need:0.#}");
            // The Approximately check lets a float sum that lands a hair short, such as 99.99999
            // against 100, still break through.
            if (_dealt < need && !Mathf.Approximately(_dealt, need)) return;

            // If the escape fails, the tally is kept, so the next hit tries again.
            if (!VoreStomachRoom.Escape(player, out var why))
            {
                VorehallaPlugin.Log.LogWarning($"Stomach: failed to break through — {why}");
                return;
            }
            // The tally is cleared only after a successful escape.
            Forget();
        }
    }
}
