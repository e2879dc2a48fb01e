/*
 * Defines the Gammeltroll's stomach. It swallows through its own grab move, takes prey of any
 * volume with no limit on load, and has a cold, blue-lit room with a pool.
 */
namespace Vorehalla.Core
{
    /// <summary>
    /// The Gammeltroll's stomach: a cold pool, with no limit on prey or load.
    /// </summary>
    internal sealed class TrollFrostStomach : PredatorStomach
    {
        public override string Title => "Gammeltroll";

        public override float SecondsPerHealthPoint => 0.33333334f;

        public override float MaxPrey => float.MaxValue;

        public override bool Fits(float volume) => true;

        public override float MaxLoad => float.MaxValue;

        /// <summary>
        /// Read from the grab's tuning, so changing that animation changes both the grab and the
        /// swallow.
        /// </summary>
        public override string SwallowAnimation => TrollFrostGrab.Setup.Animation;

        /// <summary>
        /// The grab move this stomach brings with it.
        /// </summary>
        public override System.Type[] OwnMoves => new[] { typeof(TrollFrostGrab) };

        public override bool SwallowHarmless => true;

        public override VoreStomachRoom.Style Style => new VoreStomachRoom.Style
        {
            Radius = 2.5f,
            Water = true,
            WaterLevel = -0.6f,
            Tint = new UnityEngine.Color(0.5f, 0.5f, 0.5f, 1f),
            WaterTint = new UnityEngine.Color(0.35f, 0.88f, 1f, 1f),
            WaterDepth = 0.5f,
            Ambient = new UnityEngine.Color(0.45f, 0.55f, 0.72f, 1f),
            Sun = new UnityEngine.Color(0.28f, 0.34f, 0.45f, 1f),
            LightColor = new UnityEngine.Color(0.78f, 0.88f, 1f, 1f),
        };
    }
}
