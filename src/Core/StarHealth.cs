/*
 * Rescales a starred creature's health on the client that owns it. The health grows by PerStar for
 * each star over the base and is refilled to full.
 */
using System;
using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// Sets a starred creature's health on its owner to its base health times PerStar for each star,
    /// whenever its level is set.
    /// </summary>
    internal sealed class StarHealth : MonoBehaviour
    {
        public static float PerStar = 1.5f;

        private void Start()
        {
            Character character = GetComponent<Character>();
            if (character == null)
            {
                return;
            }

            // Handles later level changes, then the level the creature already has.
            character.m_onLevelSet += OnLevel;
            OnLevel(character.GetLevel());
        }

        private void OnLevel(int level)
        {
            Character character = GetComponent<Character>();
            ZNetView nview = GetComponent<ZNetView>();
            // Only the owner writes health, and only while its network view is valid.
            if (character == null || nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            if (level <= 1)
            {
                return;
            }

            // For example, base 100 at level 3 (two stars) with PerStar 1.5 gives 100 × 1.5² =
            // 225, where the log quotes the game's 300.
            float max = character.GetMaxHealthBase() * Mathf.Pow(PerStar, level - 1);
            // Already at this value: health is not refilled again.
            if (Mathf.Approximately(character.GetMaxHealth(), max))
            {
                return;
            }

            character.SetMaxHealth(max);
            character.SetHealth(max);

            VorehallaPlugin.Log.LogInfo(character.m_name + ": " + (level - 1) + " star(s) — health " + max.ToString("0")
                + " instead of the game's " + (character.GetMaxHealthBase() * level).ToString("0") + ".");
        }
    }
}
