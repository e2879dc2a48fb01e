/*
 * Defines the Trolls' stomach. It swallows through the Troll grab with that grab's animation,
 * takes prey up to volume 20, and uses a small room with green water.
 */
namespace Vorehalla.Core
{
    /// <summary>
    /// The Trolls' stomach.
    /// </summary>
    internal sealed class TrollStomach : PredatorStomach
    {
        public override string Title => "Troll";

        public override float SecondsPerHealthPoint => 0.6666667f;

        public override float MaxPrey => 20f;

        /// <summary>
        /// Volume 20 fits; 20.1 does not.
        /// </summary>
        public override bool Fits(float volume) => volume <= MaxPrey;

        public override float MaxBulge => 9f;

        /// <summary>
        /// Follows the grab's tuning, so the two stay in step.
        /// </summary>
        public override string SwallowAnimation => TrollGrab.Setup.Animation;

        public override System.Type[] OwnMoves => new[] { typeof(TrollGrab) };

        public override bool SwallowHarmless => true;

        public override System.Type BellyKind => typeof(Vorehalla.Dev.TrollBelly);

        public override VoreStomachRoom.Style Style => new VoreStomachRoom.Style
        {
            Radius = 2f,
            Stretch = 0.6f,
            Water = true,
            WaterLevel = 0f,
            Tint = new UnityEngine.Color(0.9f, 1.3f, 0f, 1f),
            WaterTint = new UnityEngine.Color(0.16f, 0.34f, 0.09f, 1f),
            Ambient = new UnityEngine.Color(0.4f, 0.3f, 0.4f, 1f),
        };
    }
}
