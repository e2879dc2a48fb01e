using System;
using UnityEngine;
using Vorehalla.Dev;

namespace Vorehalla.Core
{
    // A Mist Serpent: slow and patient.
    internal sealed class MistSerpentStomach : SerpentStomach
    {
        public override string Title => "Mist Serpent";
        public override float MaxPrey => 10f;
        public override bool Fits(float volume) => volume <= MaxPrey;
        public override Type BellyKind => typeof(MistSerpentBelly);

        public static float HealthPerSecond = 1f;
        /// <summary>
        /// The floor keeps a zero or negative HealthPerSecond from dividing by zero; such a value
        /// gives 1000 seconds per point. HealthPerSecond 2 gives 0.5.
        /// </summary>
        public override float SecondsPerHealthPoint => 1f / Mathf.Max(0.001f, HealthPerSecond);

        public override float EscapeShare => 0.1f;

        // How much narrower the chamber is than a serpent's.
        public static float NarrowerThanSerpent = 0.25f;

        public static float Light = 3f;
        // How far the water comes up, in metres.
        public static float Wading = 0.9f;

        public override VoreStomachRoom.Style Style
        {
            get
            {
                VoreStomachRoom.Style s = base.Style;
                // This is subtracted from whatever radius the serpent style returns, so changes
                // there carry over.
                s.Radius = s.Radius - NarrowerThanSerpent;
                s.Tint = new Color(0.09f, 0.011f, 0.011f);
                s.LightIntensity = Light;

                // Resolved against the chamber this actually builds: the floor is lower by the
                // same fraction the tube is narrower by, so an absolute depth would wade kneedeep
                // in one and float in the other.
                float half = VoreStomachRoom.HalfHeight(s.Radius, s.Stretch, s.Turn);
                // For example, a half-height of 1.5 with FloorDepth 0.2 gives 0.9 / 1.5 − 0.2 =
                // 0.4. The result is kept between 0.02 and 0.98.
                s.WaterLevel = Mathf.Clamp(Wading / Mathf.Max(0.01f, half) - s.FloorDepth, 0.02f, 0.98f);
                return s;
            }
        }
    }
}
