/*
 * Defines the Unbjorn's stomach. It swallows with its bite, takes prey up to volume 20, and uses a
 * turned, dark red room with water at floor level.
 */
namespace Vorehalla.Core
{
    /// <summary>
    /// The Unbjorn's stomach.
    /// </summary>
    internal sealed class UnbjornStomach : PredatorStomach
    {
        public override string Title => "Vile";

        public override float MaxPrey => 20f;

        /// <summary>
        /// The bound is inclusive: volume 20 fits.
        /// </summary>
        public override bool Fits(float volume) => volume <= MaxPrey;

        public override float SecondsPerHealthPoint => 0.6666667f;

        /// Swallows with its bite.
        public override string SwallowAnimation => "attack_bite";

        public override System.Type BellyKind => typeof(Vorehalla.Dev.UnbjornBelly);

        public override VoreStomachRoom.Style Style => new VoreStomachRoom.Style
        {
            Radius = 1.7f,
            Stretch = 0.8f,
            Turn = 90f,
            Water = true,
            WaterLevel = 0f,
            Tint = new UnityEngine.Color(0.42f, 0.17f, 0.16f, 1f),
            WaterTint = new UnityEngine.Color(0.16f, 0.05f, 0.04f, 1f),
            Ambient = new UnityEngine.Color(0.45f, 0f, 0f, 1f),
            Sun = new UnityEngine.Color(0.16f, 0.05f, 0.05f, 1f),
        };
    }
}
